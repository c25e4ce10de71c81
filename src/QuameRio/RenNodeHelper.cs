/*
 * Shapes a RenNode into a single quad of four vertexes and sets its positions, texture
 * coordinates, colours and texture flags. Vertex 0 is the corner (x, y), 1 is (x + w, y), 2 is (x
 * + w, y + h) and 3 is (x, y + h), and every setter keeps this order. The colour setters also
 * choose the node's blend colorspace: fully opaque or fully transparent colours use Linear and any
 * partial alpha switches to SRgb, with the same flag passed to the colour conversion.
 */
using System.Drawing;
namespace QuameRio
{
   public static class RenNodeHelper
   {
      public static void NewRectangle(RenNode node, Color color)
      {
         // Replaces the array, so earlier positions and texture coordinates reset to defaults
         // until SetRectangle and SetRectangleTexture are called.
         node.Vertexes = new Vertex[4];
         node.VertexesFilled = 4;
         // For example, alpha 128 gives SRgb, while alpha 255 or 0 gives Linear.
         var sA = color.A == 255 || color.A == 0;
         node.BlendColorspace = sA ? BlendColorspace.Linear : BlendColorspace.SRgb;
         var c = OGLColor.ToOGL(color, sA);
         node.Vertexes[0].c = c;
         node.Vertexes[1].c = c;
         node.Vertexes[2].c = c;
         node.Vertexes[3].c = c;
      }

      /// <summary>
      /// Moves the quad without resizing it: vertex 0 is set and the others shift by the same
      /// delta. For example, moving from (10,20) to (15,20) shifts vertexes 1 and 2 five units
      /// right.
      /// </summary>
      public static void SetRectangleLocation(RenNode node, float x, float y)
      {
         var ox = node.Vertexes[0].x;
         var oy = node.Vertexes[0].y;
         node.Vertexes[0].x = x;
         node.Vertexes[0].y = y;
         node.Vertexes[1].x += x - ox;
         node.Vertexes[1].y = y;
         node.Vertexes[2].x += x - ox;
         node.Vertexes[2].y += y - oy;
         node.Vertexes[3].x = x;
         node.Vertexes[3].y += y - oy;
      }

      /// <summary>
      /// Keeps vertex 0 fixed and measures the old size from the opposite corner. For example, x
      /// running from 10 to 50 with w 60 moves the right edge by 20, to 70.
      /// </summary>
      public static void SetRectangleSize(RenNode node, float w, float h)
      {
         var ow = node.Vertexes[2].x - node.Vertexes[0].x;
         var oh = node.Vertexes[2].y - node.Vertexes[0].y;
         node.Vertexes[1].x += w - ow;
         node.Vertexes[2].x += w - ow;
         node.Vertexes[2].y += h - oh;
         node.Vertexes[3].y += h - oh;
      }

      public static void SetRectangle(RenNode node, float x, float y, float w, float h)
      {
         var x2 = x + w;
         var y2 = y + h;
         node.Vertexes[0].x = x;
         node.Vertexes[0].y = y;
         node.Vertexes[1].x = x2;
         node.Vertexes[1].y = y;
         node.Vertexes[2].x = x2;
         node.Vertexes[2].y = y2;
         node.Vertexes[3].x = x;
         node.Vertexes[3].y = y2;
      }

      public static void SetRectangleTexture(RenNode node, float u1, float v1, float u2, float v2)
      {
         node.Vertexes[0].u = u1;
         node.Vertexes[0].v = v1;
         node.Vertexes[1].u = u2;
         node.Vertexes[1].v = v1;
         node.Vertexes[2].u = u2;
         node.Vertexes[2].v = v2;
         node.Vertexes[3].u = u1;
         node.Vertexes[3].v = v2;
      }

      public static void SetRectangleColor(RenNode node, Color color)
      {
         var sA = color.A == 255 || color.A == 0;
         var c = OGLColor.ToOGL(color, sA);
         node.BlendColorspace = sA ? BlendColorspace.Linear : BlendColorspace.SRgb;
         node.Vertexes[0].c = c;
         node.Vertexes[1].c = c;
         node.Vertexes[2].c = c;
         node.Vertexes[3].c = c;
      }

      public static void SetRectangleColors(RenNode node, Color ul, Color ur, Color ll, Color lr)
      {
         var aul = ul.A;
         var aur = ur.A;
         var all = ll.A;
         var alr = lr.A;
         // Linear only when all four alphas are 255 or all four are 0; a mix such as three at 255
         // and one at 0 gives SRgb.
         var sA = 
            (aul == 255 && aur == 255 && all == 255 && alr == 255)  ||
            (aul == 0 && aur == 0 && all == 0 && alr == 0);
         node.BlendColorspace = sA ? BlendColorspace.Linear : BlendColorspace.SRgb;
         node.Vertexes[0].c = OGLColor.ToOGL(ul, sA);
         node.Vertexes[1].c = OGLColor.ToOGL(ur, sA);
         // Lower-right goes to vertex 2 and lower-left to vertex 3, following the corner order.
         node.Vertexes[2].c = OGLColor.ToOGL(lr, sA);
         node.Vertexes[3].c = OGLColor.ToOGL(ll, sA);
      }

      public static void SetIcon(RenNode node, Icon img, Color? coloroverride = null)
      {
         // Reuses an existing four-vertex array, keeping its positions; any other array is
         // replaced. VertexesFilled is not set here.
         if(node.Vertexes == null)
            node.Vertexes = new Vertex[4];
         else if(node.Vertexes.Length != 4) 
            node.Vertexes = new Vertex[4];
         
         node.Texture = img.Texture.Id;
         node.SmoothTexture = img.Smooth ? Tri.Yes : Tri.No;
         node.Premultiplied = img.Premultiplied ? Tri.Yes : Tri.No;
         node.WrapTexture = img.Wrap ? Tri.Yes : Tri.No;

         // An override colour takes priority over the icon's colour; with neither, all four
         // colours are set to all-ones.
         if(coloroverride.HasValue)
            SetRectangleColor(node, coloroverride.Value);
         else if(img.Color.HasValue)
            SetRectangleColor(node, img.Color.Value);
         else
         {
            node.Vertexes[0].c = 0xFFFFFFFF;
            node.Vertexes[1].c = 0xFFFFFFFF;
            node.Vertexes[2].c = 0xFFFFFFFF;
            node.Vertexes[3].c = 0xFFFFFFFF;
         }

         node.Vertexes[0].u = img.U1;
         node.Vertexes[0].v = img.V1;
         node.Vertexes[1].u = img.U2;
         node.Vertexes[1].v = img.V1;
         node.Vertexes[2].u = img.U2;
         node.Vertexes[2].v = img.V2;
         node.Vertexes[3].u = img.U1;
         node.Vertexes[3].v = img.V2;
      }

      public static void SetTexture(RenNode node, DeviceTexture tx)
      {
         if(tx != null)
         {
            node.Texture = tx.Id;
            node.SmoothTexture = tx.Smooth ? Tri.Yes : Tri.No;
            node.Premultiplied = tx.Premultiplied ? Tri.Yes : Tri.No;
            node.WrapTexture = tx.Wrap ? Tri.Yes : Tri.No;
         }
         else
         {
            // A null texture clears the id to 0 and every flag to No.
            node.Texture = 0;
            node.SmoothTexture = Tri.No;
            node.Premultiplied = Tri.No;
            node.WrapTexture = Tri.No;
         }
      }
   }
}
