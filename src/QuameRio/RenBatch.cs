/*
 * Groups render nodes that share texture, shader, blend and scissor state into one batch, packs
 * their vertexes into pooled GPU buffers and issues the GL calls that draw them. A batch is built
 * from a seed node that fixes its state and shader. Adding or removing nodes marks it dirty, and
 * the next Render either refills its buffers or reuses cached ones, then applies only the GL state
 * that differs from the device's tracked state. Filled buffer lists are shared by all batches
 * through a static cache keyed by node set and guarded by reference counts, which
 * DiscardRenBufferCache prunes. CompareTo orders batches by Z and then by state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuameRio.OpenGL;

namespace QuameRio
{
   /// <summary>
   /// A RenBatch is a collection of nodes that should be rendered as a unit.
   /// </summary>
   public class RenBatch : System.IComparable<RenBatch>, IRenderable
   {
      // Occasionally discard RenBuffer cache
      public static void DiscardRenBufferCache()
      {
         // Iterates a snapshot because removing from the dictionary while enumerating it directly
         // would throw. Only lists with RefCount 0 are dropped. A batch sets its list's count to 1
         // in Render and back to 0 when it adds, removes or is discarded, so lists still in use
         // survive.
         var c = _rbufcache.ToList();
         foreach(var kvp in c)
            if(kvp.Value.RefCount == 0)
            {
               foreach(var b in kvp.Value) 
                  RenBuffer.Discard(b);
               _rbufcache.Remove(kvp.Key);
            }
      }

      /// <summary>
      /// Drawing depth of the batch, taken from the seed node; it is the first key in CompareTo.
      /// </summary>
      public float Z { get; set; }

      /// <summary>
      /// Creates an empty batch with no shader and no seed node. Render reads both BuiltFrom and
      /// Shader, so they must be set before drawing.
      /// </summary>
      public RenBatch(RenLayer layer)
      {
         // Each batch takes the next value of the static counter, which PrintableId shows, for
         // example B7.
         _id = __id++;
         this.Scissor = RectangleF.All;
         this.Layer = layer;
      }

      /// <summary>
      /// Copies the seed node's state. A Tri flag becomes true only for Tri.Yes, so any other value
      /// gives false. The node is kept in BuiltFrom so Render can reapply its transform.
      /// </summary>
      public RenBatch(RenLayer layer, RenNode n)
      {
         _id = __id++;
         this.Scissor = RectangleF.All;
         this.Layer = layer;
         this.BuiltFrom = n;
         this.Z = n.Z;
         this.Texture = n.Texture;
         this.SmoothTexture = n.SmoothTexture == Tri.Yes;
         this.Premultiplied = n.Premultiplied == Tri.Yes;
         this.WrapTexture = n.WrapTexture == Tri.Yes;
         this.Scissor = n.Scissor;
         this.BlendColorspace = n.BlendColorspace;
         // A custom shader is used as it is; otherwise a built-in shader is picked from the blend
         // colorspace and the node's colour adjustments.
         if(n.CustomShader != null)
         {
            var sd = (OpenGlShaderProgram)n.CustomShader;
            this.Shader = sd.GlShader;
            this.Shader.ModelView = n.Transform;
         }
         else
         {
            switch(n.BlendColorspace)
            {
               // Linear, and any colorspace not listed, gets either the alpha-mask shader or the
               // fast linear one; neither receives opacity or colour adjustments here.
               case BlendColorspace.Linear:
               default:
               {
                  if(n.AlphaMaskOnly)
                  {
                     var sd = new Shader_AlphaMask();
                     this.Shader = sd;
                     sd.ModelView = n.Transform;
                  }
                  else
                  {
                     var sd = new Shader_FastLinearBlend();
                     this.Shader = sd;
                     sd.ModelView = n.Transform;
                  }
                  break;
               }               
               case BlendColorspace.SRgb:
               {
                  // In sRGB the gradient map takes priority over everything. Otherwise, Saturation
                  // 0.5 with Hue 0 picks the saturation/value shader, and any non-zero Hue picks
                  // the hue shader whatever the saturation. Saturation 1 with Hue 0 falls through
                  // to the value/alpha shader.
                  if(n.GradientMap == Tri.Yes)
                  {
                     var sd = new Shader_GradientMap();
                     this.Shader = sd;
                     sd.ModelView = n.Transform;
                     sd.Opacity = n.Opacity;
                     sd.Color2Pos = n.GradientMapColor2Pos;
                     sd.Color1 = n.GradientMapColor1;
                     sd.Color2 = n.GradientMapColor2;
                     sd.Color3 = n.GradientMapColor3;
                  }
                  else if(n.Saturation != 1 && n.Hue == 0)
                  {
                     var sd = new Shader_SatValAlpha();
                     this.Shader = sd;
                     sd.ModelView = n.Transform;
                     sd.Opacity = n.Opacity;
                     sd.Value = n.Value;
                     sd.Saturation = n.Saturation;
                  }
                  else if(n.Hue != 0)
                  {
                     var sd = new Shader_HueSatValAlpha();
                     this.Shader = sd;
                     sd.ModelView = n.Transform;
                     sd.Opacity = n.Opacity;
                     sd.Value = n.Value;
                     sd.Saturation = n.Saturation;
                     sd.Hue = n.Hue;
                  }
                  else
                  {
                     var sd = new Shader_ValAlpha();
                     this.Shader = sd;
                     sd.ModelView = n.Transform;
                     sd.Opacity = n.Opacity;
                     sd.Value = n.Value;
                  }
                  break;
               }
            }
         }
      }

      public void AddNode(RenNode n)
      {
         // Nodes without a vertex array are ignored, so they never join the set.
         if(n.Vertexes == null) return;

         _n.Add(n);
         // DirtyGeometry forces Render to refill even when the node set matches a cached entry.
         if(n.DirtyGeometry) _dirtygeo = true;
         _dirty = true;

         // Releasing the buffer list lets the cache pruner discard it. It also keeps Render's
         // non-null check on _r from throwing on the next dirty render.
         if(_r != null)
         {
            _r.RefCount = 0;
            _r = null;
         }
      }

      public void RemoveNode(RenNode n)
      {
         if(n.Vertexes == null) return;

         // Removal only sets _dirty, so if the remaining set equals a cached set, its buffers are
         // reused without refilling.
         _n.Remove(n);
         _dirty = true;

         if(_r != null)
         {
            _r.RefCount = 0;
            _r = null;
         }
      }

      internal void Discard()
      {
         if(_r != null)
         {
            _r.RefCount = 0;
            _r = null;
         }

         // Clears each node's back-reference to this batch before the set is emptied.
         foreach(var b in _n)
         {
            b.Batch = null;
         }

         _dirty = true;
         _n.Clear();
      }



      /// <summary>
      /// Yields only the filled part of each node's array, in the set's current order, which Render
      /// sorts by Z.
      /// </summary>
      public IEnumerable<Vertex> Vertexes
      {
         get
         {
            foreach(var n in _n)
               for(var i = 0 ; i < n.VertexesFilled ; ++i)
                  yield return n.Vertexes[i];
         }
      }

      public int NodeCount { get { return _n.Count; } }



      /// <summary>
      /// Copies vcount vertexes from vbuf into rbuf and opens new buffers as needed. rbuf is passed
      /// by ref so consecutive nodes keep packing into the same buffer. Each new buffer is
      /// requested with the batch's total vertex count px and appended to _r, so _r must be set
      /// before this is called.
      /// </summary>
      private void _fill(Vertex[] vbuf, int vcount, ref RenBuffer rbuf)
      {
         var n = vcount;
         var pt = 0;

         var px = 0;
         foreach(var nn in _n)
            px += nn.VertexesFilled;

         while(n != 0)
         {
            if(rbuf == null)
            {
               rbuf = RenBuffer.Get(px);
               _r.Add(rbuf);
               GlStats.RenBuffers++;
            }
            // AddVertexes returns how many vertexes fitted. For example, with 10 to copy and 6
            // fitting, pt becomes 6 and n becomes 4, and the rest goes into a fresh buffer on the
            // next pass.
            var c = rbuf.AddVertexes(vbuf, pt, n);
            GlStats.FilledVertexes += c;
            
            pt += c;
            n -= c;

            if(n != 0) rbuf = null; // created anew on next iteration
         }
      }

      public void Render(DeviceTarget dev, GlMatrix projection)
      {
         // When the batch is dirty, _r must already have been released by AddNode, RemoveNode or
         // Discard; a list still held here throws.
         if(_dirty)
         {
            if(_r != null) throw new Exception("leaking _r");

            // Try to get a cached RenBatch and sort its nodes.
            // If we didn't find a cached RenBatch, or the RenBatch
            // geometry is dirty, we need to fill a new RenBuffer.
            if(!_rbufcache.TryGetValue(_n, out _r) || _dirtygeo)
            {
               // A cached list found while geometry is dirty holds stale vertexes, so its buffers
               // are discarded before refilling.
               if(_r != null)
               {
                  _r.RefCount = 0;
                  foreach(var b in _r) RenBuffer.Discard(b);
                  _r = null;
               }

               _r = new RefCountList<RenBuffer>();
               // Sorting by Z before filling puts lower-Z nodes earlier in the buffers, so they
               // are drawn first.
               _n.Sort((a, b) => a.Z.CompareTo(b.Z));

               RenBuffer rb = null;
               foreach(var n in _n) 
                  _fill(n.Vertexes, n.VertexesFilled, ref rb);

               // The key is a clone because _n keeps changing as nodes are added or removed, while
               // the cached key must stay as it was when filled.
               _rbufcache[_n.Clone()] = _r;
               GlStats.Fills++;
            }
            // Marks the list as in use so DiscardRenBufferCache keeps it.
            _r.RefCount = 1;

            _dirtygeo = false;
            _dirty = false;
         }

         // The device tracks the last applied state, so GL calls are made only where this batch
         // differs.
         if(dev.State.Texture != Texture)
         {
            // Texture parameters belong to the bound texture, so after binding a new one, every
            // setting is applied unconditionally. With Texture 0, nothing is bound and the tracked
            // state is left unchanged.
            if(Texture != 0)
            {
               dev.State.Texture = Texture;
               Gl.glActiveTexture(Gl.GL_TEXTURE0);
               Gl.glBindTexture(Gl.GL_TEXTURE_2D, Texture);
               if(dev.OpenGlCapabilities.HasEXT_texture_sRGB_decode)
               {
                  // With EXT_texture_sRGB_decode, skipping decode makes sampling return the stored
                  // values for sRGB blending, while the other colorspaces get sRGB texels decoded
                  // to linear.
                  if(this.BlendColorspace == BlendColorspace.SRgb)
                  {
                     Gl.glTexParameteri(Gl.GL_TEXTURE_2D, (uint)Gl.GL_TEXTURE_SRGB_DECODE_EXTEXT, Gl.GL_SKIP_DECODE_EXT);
                  }
                  else
                  {
                     Gl.glTexParameteri(Gl.GL_TEXTURE_2D, (uint)Gl.GL_TEXTURE_SRGB_DECODE_EXTEXT, Gl.GL_DECODE_EXT);
                  }
               }
               GlStats.Texture++;

               dev.State.Premultiplied = Premultiplied;
               // Premultiplied colour already carries its alpha, so its source factor is ONE;
               // otherwise the source is scaled by its alpha. The alpha channel uses ONE,
               // ONE_MINUS_SRC_ALPHA either way.
               if(Premultiplied)
                  Gl.glBlendFuncSeparate(Gl.GL_ONE, Gl.GL_ONE_MINUS_SRC_ALPHA, Gl.GL_ONE, Gl.GL_ONE_MINUS_SRC_ALPHA);
               else
                  Gl.glBlendFuncSeparate(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA, Gl.GL_ONE, Gl.GL_ONE_MINUS_SRC_ALPHA);
               GlStats.Premultiplied++;

               dev.State.SmoothTexture = SmoothTexture;
               if(SmoothTexture)
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_LINEAR);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_LINEAR);
               }
               else
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_NEAREST);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);
               }
               GlStats.SmoothTexture++;

               dev.State.WrapTexture = WrapTexture;
               if(WrapTexture)
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_S, Gl.GL_REPEAT);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_T, Gl.GL_REPEAT);
               }
               else
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_S, Gl.GL_CLAMP_TO_EDGE);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_T, Gl.GL_CLAMP_TO_EDGE);
               }
               GlStats.WrapTexture++;
            }
         }
         else
         {
            // With the same texture still bound, each setting is compared and applied on its own.
            if(dev.State.Premultiplied != Premultiplied)
            {
               dev.State.Premultiplied = Premultiplied;
               if(Premultiplied)
                  Gl.glBlendFuncSeparate(Gl.GL_ONE, Gl.GL_ONE_MINUS_SRC_ALPHA, Gl.GL_ONE, Gl.GL_ONE_MINUS_SRC_ALPHA);
               else
                  Gl.glBlendFuncSeparate(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA, Gl.GL_ONE, Gl.GL_ONE_MINUS_SRC_ALPHA);
               GlStats.Premultiplied++;
            }
            if(dev.State.SmoothTexture != SmoothTexture)
            {
               dev.State.SmoothTexture = SmoothTexture;
               if(SmoothTexture)
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_LINEAR);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_LINEAR);
               }
               else
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_NEAREST);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);
               }
               GlStats.SmoothTexture++;
            }
            if(dev.State.WrapTexture != WrapTexture)
            {
               dev.State.WrapTexture = WrapTexture;
               if(WrapTexture)
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_S, Gl.GL_REPEAT);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_T, Gl.GL_REPEAT);
               }
               else
               {
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_S, Gl.GL_CLAMP_TO_EDGE);
                  Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_WRAP_T, Gl.GL_CLAMP_TO_EDGE);
               }
               GlStats.WrapTexture++;
            }
         }

         if(dev.State.Scissor != Scissor)
         {
            // A new Scissor is being set
            dev.State.Scissor = Scissor;
            
            // A scissor covering everything is expressed by disabling the test rather than by
            // setting a full-size box.
            if(Scissor.IsAll)
            {
               Gl.glDisable(Gl.GL_SCISSOR_TEST);
            }
            else
            {
               Gl.glEnable(Gl.GL_SCISSOR_TEST);

               // Ren size
               var x = Scissor.X;
               // GL scissor boxes start at the bottom-left, so the top-based Y is flipped. For
               // example, viewport height 600, Y 100 and Height 50 give y 450.
               var y = dev.PeekViewportHeight() - (Scissor.Y + Scissor.Height); 
               var w = Scissor.Width;
               var h = Scissor.Height;

               // Scaled size
               int sx, sy, sw, sh;
               // Converts the rectangle into device pixels for glScissor.
               dev.TranslateRectToScreen(x, y, w, h, out sx, out sy, out sw, out sh);

               Gl.glScissor(sx, sy, sw, sh);
            }
            GlStats.Scissors++;
         }

         if(dev.OpenGlCapabilities.UseTextureBarrierNonlinearBlending)
         {
            // A texture barrier makes earlier draws' framebuffer writes visible to texture fetches
            // in the next draw, which sRGB blending on this path depends on. The ARB entry point
            // is preferred over the NV one.
            if(this.BlendColorspace == BlendColorspace.SRgb)
            {
               if(dev.OpenGlCapabilities.HasARB_texture_barrier)
               {
                  Gl.glTextureBarrier();
               }
               else if(dev.OpenGlCapabilities.HasNV_texture_barrier)
               {
                  Gl.glTextureBarrierNV();
               }
            }
         }

         Shader.ModelView = BuiltFrom.Transform; // a custom shader is shared by every batch that uses it
         Shader.Load(dev.State, projection);
         // Each buffer holds 20-byte vertexes: attribute 1 is two floats at offset 0, attribute 2
         // is four normalized bytes at offset 8, and attribute 0 is two floats at offset 12.
         foreach(var rb in _r)
         {
            Gl.glBindBuffer(Gl.GL_ARRAY_BUFFER, rb.Buffer);
            Gl.glVertexAttribPointer(1, 2, Gl.GL_FLOAT, Gl.GL_FALSE, 20, IntPtr.Zero);
            Gl.glVertexAttribPointer(2, 4, Gl.GL_UNSIGNED_BYTE, Gl.GL_TRUE, 20, new IntPtr(8));
            Gl.glVertexAttribPointer(0, 2, Gl.GL_FLOAT, Gl.GL_FALSE, 20, new IntPtr(12));
            // Six unsigned short indices per quad make two triangles, so a buffer of 10 quads
            // draws 60 indices.
            Gl.glDrawElements(Gl.GL_TRIANGLES, rb.Quads * 6, Gl.GL_UNSIGNED_SHORT, IntPtr.Zero);
            GlStats.DrawElements++;
            GlStats.DrawElementsQuads += rb.Quads;
         }
      }

      public string PrintableId { get { return "B" + _id.ToString(); } }

      public override string ToString()
      {
         var sb = new StringBuilder();
         sb.AppendFormat("RenBatch[{0}", PrintableId);
         sb.AppendFormat(", Z[{0}]", Z);

         // Counts only filled vertexes, matching what Render uploads.
         var v = 0;
         foreach(var n in _n)
            v += n.VertexesFilled;
         sb.AppendFormat(", Vertexes[{0}]", v);

         if(Shader != null)
         {
            sb.AppendFormat(", Shader[{0}]", Shader.ToString());
         }

         if(Texture != 0)
         {
            sb.AppendFormat(", Texture[{0}]", Texture);
         }

         if(SmoothTexture)
         {
            sb.AppendFormat(", SmoothTexture");
         }

         if(Premultiplied)
         {
            sb.AppendFormat(", Premultiplied");
         }

         if(WrapTexture)
         {
            sb.AppendFormat(", WrapTexture");
         }

         if(!Scissor.IsAll)
         {
            sb.AppendFormat(", Scissor[{0},{1} {2}x{3}]", Scissor.X, Scissor.Y, Scissor.Width, Scissor.Height);
         }
 
         sb.AppendFormat("]");
         return sb.ToString();
      }

      /// <summary>
      /// Orders by Z, then colorspace, shader hash, texture, filtering, wrap, premultiplication and
      /// scissor. Sorted batches with matching state therefore sit next to each other, and Render's
      /// state checks skip more GL calls. A null argument sorts first.
      /// </summary>
      public int CompareTo(RenBatch o)
      {
         if(o == null) return 1;

         var q = Z.CompareTo(o.Z);
         if(q != 0) return q;

         q = ((int)BlendColorspace) - ((int)o.BlendColorspace);
         if(q != 0) return q;

         q = Shader.GetHashCode().CompareTo(o.Shader.GetHashCode());
         if(q != 0) return q;

         q = Texture.CompareTo(o.Texture);
         if(q != 0) return q;

         q = SmoothTexture.CompareTo(o.SmoothTexture);
         if(q != 0) return q;

         q = WrapTexture.CompareTo(o.WrapTexture);
         if(q != 0) return q;

         q = Premultiplied.CompareTo(o.Premultiplied);
         if(q != 0) return q;

         q = Scissor.CompareTo(o.Scissor);
         if(q != 0) return q;

         return 0;
      }

      /// <summary>
      /// Each flag XORs in its own constant, so toggling one changes the hash. BlendColorspace is
      /// left out, which only widens buckets because Equals still compares it.
      /// </summary>
      public override int GetHashCode()
      {
         return
            Z.GetHashCode() ^
            Texture.GetHashCode() ^
            Shader.GetHashCode() ^
            Scissor.GetHashCode() ^ 
            (SmoothTexture ? 0x000154ED : 0) ^
            (Premultiplied ? 0x0000157D : 0) ^
            (WrapTexture ? 0x0000CFDB : 0);
      }

      public override bool Equals(object obj)
      {
         if(!(obj is RenBatch)) return false;
         var o = (RenBatch)obj;

         if(Z != o.Z) return false;

         if(Scissor != o.Scissor) return false;

         if(Texture != o.Texture) return false;

         if(!Shader.Equals(o.Shader)) return false;

         if(SmoothTexture != o.SmoothTexture) return false;

         if(Premultiplied != o.Premultiplied) return false;

         if(WrapTexture != o.WrapTexture) return false;

         if(BlendColorspace != o.BlendColorspace) return false;

         return true;
      }

      protected ulong _id;
      public uint Texture;
      public bool SmoothTexture;
      public bool Premultiplied;
      public bool WrapTexture;
      public RectangleF Scissor;
      public BlendColorspace BlendColorspace;
      public GlShader Shader;

      /// <summary>
      /// Shared by all batches, it maps a node set to the buffers filled for it, so batches with
      /// the same nodes reuse one upload.
      /// </summary>
      static Dictionary<FastSet<RenNode>, RefCountList<RenBuffer>> _rbufcache = new Dictionary<FastSet<RenNode>, RefCountList<RenBuffer>>();
      static ulong __id = 0;
      
      FastSet<RenNode> _n;
      RefCountList<RenBuffer> _r;
      /// <summary>
      /// _dirty means the node set changed since the last Render; _dirtygeo means some node's
      /// vertex data changed, so cached buffers cannot be reused.
      /// </summary>
      bool _dirtygeo, _dirty;

      public RenNode BuiltFrom;
      public RenLayer Layer;
   }
}
