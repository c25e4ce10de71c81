/*
 * Describes a scene node: its vertex geometry plus how that geometry is drawn (texture, scissor,
 * transform, color adjustments, blending), and its links to a parent and children. Changes travel
 * upward through MarkDirty, which flags the node and sets NeedsUpdate on its ancestors so a later
 * build pass can find it. The internal copy constructor, together with the value-based Equals and
 * GetHashCode, lets a node also act as an accumulated render-state key, so nodes with equal state
 * map to one batch. Remove and RemoveFromOldBatch keep batch membership in step with the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendazo;

namespace QuameRio
{
	public class RenNode
	{
		static ulong __id;

		protected ulong _id;
		public ulong Id { get { return _id; } }

		public uint Texture; // 0 for none

		public RectangleF Scissor = RectangleF.All;

		public GlMatrix Transform = GlMatrix.Identity;

		public float Opacity = 1.0f;

		public Tri GradientMap;

		public uint GradientMapColor1;
		public uint GradientMapColor2;
		public uint GradientMapColor3;
		public float GradientMapColor2Pos;

		public float Hue = 0.0f;
		public float Saturation = 1.0f;
		public float Value = 1.0f;
		public bool AlphaMaskOnly;
		public Tri SmoothTexture;
		public Tri Premultiplied;
		public Tri WrapTexture;

		public float ExtraZ;
		/// <summary>
		/// Set by the batch build pass rather than by callers, and compared in Equals, so states at
		/// different depths never share a batch.
		/// </summary>
		internal float Z;

		public BlendColorspace BlendColorspace = BlendColorspace.Linear;
		
		public DeviceShaderProgram CustomShader;

		/// <summary>
		/// Only the first VertexesFilled entries are live, read in groups of four. A zero count
		/// means the node draws nothing and joins no batch.
		/// </summary>
		public Vertex[] Vertexes;
		public int VertexesFilled;

		/// <summary>
		/// Extra quads used for hit testing and bounds but never batched for drawing. HitTestExtraZ
		/// raises only hits on these quads when hits are ranked.
		/// </summary>
		public Vertex[] HitTestVertexes;
		public int HitTestExtraZ;

		/// <summary>
		/// NeedsUpdate marks an ancestor of a changed node. Dirty marks a node whose own state must
		/// be collected again.
		/// </summary>
		internal bool NeedsUpdate;
		internal bool Dirty;
		internal bool DirtyGeometry;

		internal bool HiddenFromHitTest;

		internal RectangleF Bounds;

		internal List<RenNode> Children;
		
		/// <summary>
		/// Accumulated state from the last rebuild; reused when only a descendant changed.
		/// </summary>
		internal RenNode CollectedState;

		public void MarkDirtyGeometry()
		{
			this.DirtyGeometry = true;
			this.MarkDirty();
		}

		/// <summary>
		/// Returns at once if already dirty. Otherwise it walks up setting NeedsUpdate and stops at
		/// the first ancestor already flagged. Example: leaf C under unflagged B under flagged A
		/// sets B and stops at A.
		/// </summary>
		public void MarkDirty() 
		{
			if (this.Dirty)
			{
				return;
			}

			this.Dirty = true;
			var n = this.Parent;
			while (n != null)
			{
				if (n.NeedsUpdate)
				{
					break;
				}

				n.NeedsUpdate = true;
				n = n.Parent;
			}
		}

		internal RenNode Parent { get; private set; }

		/// <summary>
		/// Adding to the current parent does nothing. Otherwise the node is first removed from its
		/// old parent, which also pulls its subtree out of batches. Only the new parent is marked
		/// dirty; the build pass then recollects state for the whole subtree.
		/// </summary>
		public void Add(RenNode node)
		{
			if (node.Parent == this)
			{
				return;
			}

			if (node.Parent != null) 
			{
				node.Parent.Remove(node);
			}

			if (Children == null)
			{
				Children = new List<RenNode>();	
			}

			Children.Add(node);
			node.Parent = this;
			node.Parent.MarkDirty();
		}

		/// <summary>
		/// Throws if the node is not a child here. Batch removal is recursive because the detached
		/// subtree is no longer visited by the build pass.
		/// </summary>
		public void Remove(RenNode node)
		{
			if (node.Parent != this)
			{
				throw new Exception("removing node from not it's own parent");
			}

			for (var i = 0; i < Children.Count; i++)
			{
				if (node == Children[i])
				{
					Children.RemoveAt(i);
					break;
				}
			}

			node.Parent = null;
			
			node.RemoveFromOldBatch(true);
			MarkDirty();
		}

		public RenNode(Widget w)
		{
			_id = __id++;

			this.Widget = w;
		}

		/// <summary>
		/// Copies the drawing state and Widget but not geometry, children, flags or parent, and
		/// takes a fresh id. It starts an accumulated state from a parent's state.
		/// </summary>
		internal RenNode(RenNode n, float z)
		{
			_id = __id++;

			Z = z;

			this.Widget = n.Widget;

			Texture = n.Texture;
			Scissor = n.Scissor;
			Transform = n.Transform;

			ExtraZ = n.ExtraZ;

			Opacity = n.Opacity;
			Hue = n.Hue;
			Saturation = n.Saturation;
			Value = n.Value;
			
			GradientMap = n.GradientMap;
			GradientMapColor1 = n.GradientMapColor1;
			GradientMapColor2 = n.GradientMapColor2;
			GradientMapColor3 = n.GradientMapColor3;
			GradientMapColor2Pos = n.GradientMapColor2Pos;

			AlphaMaskOnly = n.AlphaMaskOnly;
			SmoothTexture = n.SmoothTexture;
			Premultiplied = n.Premultiplied;
			WrapTexture = n.WrapTexture;

			BlendColorspace = n.BlendColorspace;
			
			CustomShader = n.CustomShader;
		}

		internal RenBatch Batch;

		/// <summary>
		/// A batch left with no nodes is removed from its layer so it stops being drawn.
		/// </summary>
		public void RemoveFromOldBatch(bool recursive)
		{
			if (Batch != null)
			{
				Batch.RemoveNode(this);
				
				if (Batch.NodeCount == 0)
				{
					Batch.Layer.RemoveBatch(Batch);
					Batch = null;
				}
				Batch = null;
			}

			if (recursive && Children != null)
			{
				foreach (var ch in Children) 
				{
					ch.RemoveFromOldBatch(recursive);
				}
			}
		}

		/// <summary>
		/// Value equality over render state only; id, geometry, tree links and Widget are ignored.
		/// Gradient colors and position count only when GradientMap is Yes.
		/// </summary>
		public override bool Equals(object obj)
		{
			var o = (RenNode)obj;
			if (this.Z != o.Z)
				return false;
			if (this.ExtraZ != o.ExtraZ)
				return false;
			if (this.Texture != o.Texture)
				return false;
			if (this.Scissor != o.Scissor)
				return false;
			if (this.Transform != o.Transform)
				return false;
			if (this.Opacity != o.Opacity)
				return false;
			if (this.Hue != o.Hue)
				return false;
			if (this.Saturation != o.Saturation)
				return false;
			if (this.Value != o.Value)
				return false;
			if (this.GradientMap != o.GradientMap)
				return false;
			if (this.GradientMap == Tri.Yes && (this.GradientMapColor1 != o.GradientMapColor1 || this.GradientMapColor2 != o.GradientMapColor2 || this.GradientMapColor3 != o.GradientMapColor3 || this.GradientMapColor2Pos != o.GradientMapColor2Pos))
				return false;
			if (this.SmoothTexture != o.SmoothTexture)
				return false;
			if (this.Premultiplied != o.Premultiplied)
				return false;
			if (this.WrapTexture != o.WrapTexture)
				return false;
			if (this.AlphaMaskOnly != o.AlphaMaskOnly)
				return false;
			if (this.BlendColorspace != o.BlendColorspace)
				return false;
			if (this.CustomShader != o.CustomShader)
				return false;
			return true;
		}

		/// <summary>
		/// Mixes only fields that Equals compares, so equal states hash alike. Floats are scaled
		/// before truncation so their fractional parts still affect the hash. Gradient fields join
		/// only when GradientMap is Yes, which matches Equals.
		/// </summary>
		public override int GetHashCode()
		{
			var hash = Z.GetHashCode();
			hash = hash ^ (int)Texture;
			hash = hash ^  ExtraZ.GetHashCode();
			hash = hash ^ (int)(Opacity * 10000);
			hash = hash ^ (int)(Hue * 360000);
			hash = hash ^ (int)(Saturation * 100000);
			hash = hash ^ (int)(Value * 1000000);
			hash = hash ^ (SmoothTexture == Tri.No ? 87277 : 0);
			hash = hash ^ (Premultiplied == Tri.No ? 5501 : 0);
			hash = hash ^ (WrapTexture == Tri.No ? 87277 : 0);
			hash = hash ^  Scissor.GetHashCode();
			hash = hash ^  Transform.GetHashCode();
			if (this.GradientMap == Tri.Yes)
			{
				hash = hash ^ 57917;
				hash = hash ^ (int)this.GradientMapColor1 * 5;
				hash = hash ^ (int)this.GradientMapColor2 * 7;
				hash = hash ^ (int)(this.GradientMapColor3 * 11f);
				hash = hash ^ (int)(this.GradientMapColor2Pos * 4391);
			}
			hash = hash ^  AlphaMaskOnly.GetHashCode();
			hash = hash ^  (int)BlendColorspace;
			hash = hash ^  (CustomShader != null ? (int)CustomShader.Id : 0);
			return hash;
		}

		public string PrintableId
		{	
			get
			{
				return "N" + _id;
			}
		}

		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			sb.AppendFormat("RenNode[{0}", PrintableId);

			// Appends ancestor ids, nearest first.
			for (var n = Parent; n != null; n = n.Parent)
			{
				sb.AppendFormat(":{0}", n._id);
			}
			
			sb.AppendFormat(", ComputedZ:{0}", Z);
			if (ExtraZ != 0)
			{
				sb.AppendFormat(", ExtraZ:{0}", ExtraZ);
			}
			if (HitTestExtraZ != 0)
			{
				sb.AppendFormat(", HitTestExtraZ:{0}", HitTestExtraZ);
			}
			if (Texture != 0)
			{
				sb.AppendFormat(", Texture:{0}", Texture);
			}
			if (!Scissor.IsAll)
			{
				sb.AppendFormat(", Scissor:{0},{1}+{2}x{3}", Scissor.X, Scissor.Y, Scissor.Width, Scissor.Height);
			}
			if (!Transform.IsIdentity)
			{
				sb.AppendFormat(", Transform:{0}", Transform);
			}
			if (Opacity != 1.0f)
			{
				sb.AppendFormat(", Opacity:{0}", Opacity);
			}
			if (SmoothTexture == Tri.Yes)
			{
				sb.AppendFormat(", +SmoothTexture");
			}
			if (SmoothTexture == Tri.No)
			{
				sb.AppendFormat(", -SmoothTexture");
			}
			if (Premultiplied == Tri.Yes)
			{
				sb.AppendFormat(", +Premultiplied");
			}
			if (Premultiplied == Tri.No)
			{
				sb.AppendFormat(", -Premultiplied");
			}
			if (WrapTexture == Tri.Yes)
			{
				sb.AppendFormat(", +WrapTexture");
			}
			if (WrapTexture == Tri.No)
			{
				sb.AppendFormat(", -WrapTexture");
			}
			if (GradientMap == Tri.Yes)
			{
				sb.AppendFormat(", +GradientMap");
			}
			if (GradientMap == Tri.No)
			{
				sb.AppendFormat(", -GradientMap");
			}
			if (Hue != 0)
			{
				sb.AppendFormat(", Hue:{0}", Hue);
			}
			if (Saturation != 1.0f)
			{
				sb.AppendFormat(", Saturation:{0}", Saturation);
			}
			if (Value != 1.0f)
			{
				sb.AppendFormat(", Value:{0}", Value);
			}
			if (Vertexes != null)
			{
				sb.AppendFormat(", Vertexes:{0}", VertexesFilled);
			}
			if (Dirty)
			{
				sb.AppendFormat(", Dirty");
			}
			if (NeedsUpdate)
			{
				sb.AppendFormat(", NeedsUpdate");
			}
			
			if (Children != null)
			{
				sb.AppendFormat(", Children:{0}", Children.Count);
			}

			if (this.Widget != null)
			{
				sb.AppendFormat(", Widget:{0}", this.Widget.Name);
			}

			sb.AppendFormat("]");

			return sb.ToString();
		}

		internal Widget Widget;
	}
}
