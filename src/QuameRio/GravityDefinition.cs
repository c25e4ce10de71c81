/*
 * Builds the drawables that markup declares under the names gradientimagedrawable, imagedrawable,
 * gradientcolordrawable, solidcolordrawable, eightimagedrawable, horizontalthreeimagedrawable and
 * verticalthreeimagedrawable, and turns them into render nodes for a widget. Each drawable holds
 * its settings, which the loader fills through properties tagged with ZendazoProperty, and reports
 * an intrinsic size made of its margin plus its fixed parts. CreateNode makes a nested Node that
 * builds one or more RenNode quads in its constructor. Show then attaches those quads to a parent
 * through Rebase and lays them out inside the box it is given, fitted to the pixel grid. Rebase
 * with null detaches them again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Zendazo.Runtime;

namespace QuameRio
{
    /// <summary>
    /// Draws one quad that takes its color from Color1 and Color2, with an optional gradient
    /// direction, and is placed inside its box according to a gravity keyword. Subclasses only
    /// decide how those two colors are filled in.
    /// </summary>
    public class BaseSolidDrawable : Drawable
    {
        /// <summary>
        /// Content size without margin. It is read both by _IntrinsicSize and by every gravity
        /// other than "fill" in Node.Show.
        /// </summary>
        private SizeF _size = new SizeF(1, 1);
        /// <summary>
        /// Holds the first digit of the direction string. The default of 2 is the same value that
        /// "2-8" sets.
        /// </summary>
        private int _direction = 2;
        /// <summary>
        /// Always stored lowercased by the Gravity setter, because Node.Show compares it against
        /// lowercase literals.
        /// </summary>
        private string _gravity = "fill";

        public BaseSolidDrawable(LoadContext loadcontext) : base(loadcontext)
        {
        }

        /// <summary>
        /// Color1 and Color2 are read once, when a Node is built, so changing them later does not
        /// recolor nodes that already exist.
        /// </summary>
        public Color Color1 { get; set; }

        public Color Color2 { get; set; }

        /// <summary>
        /// The property is write-only. The parsed size replaces _size, and _size feeds both the
        /// intrinsic size and the gravity layout.
        /// </summary>
        [ZendazoProperty("size")]
        public SizeF _setsize { set { _size = value; } }

        /// <summary>
        /// Adds the margin around the content size. For example, with the default 1x1 size, a
        /// margin totalling 4 across and 2 down gives 5x3.
        /// </summary>
        protected override SizeF _IntrinsicSize 
		{
			get 
			{
				return new SizeF(_margin.TotalWidth + _size.Width,
					_margin.TotalHeight + _size.Height);
			}
		}

        /// <summary>
        /// Accepts only the eight strings listed below and keeps their leading digit in _direction,
        /// which selects the vertex color pattern in Node.
        /// </summary>
        [ZendazoProperty("direction")]
        public string Direction
        {
            set
            {
                switch(value)
                {
                    case "1-9":
                        _direction = 1;
                        break;
                    case "2-8":
                        _direction = 2;
                        break;
                    case "3-7":
                        _direction = 3;
                        break;
                    case "4-6":
                        _direction = 4;
                        break;
                    case "6-4":
                        _direction = 6;
                        break;
                    case "7-3":
                        _direction = 7;
                        break;
                    case "8-2":
                        _direction = 8;
                        break;
                    case "9-1":
                        _direction = 9;
                        break;
                    // Any other string lands here, including "5-5" or any casing other than the
                    // exact one shown. A null value lands here as well, because null matches no
                    // case.
                    default:
                        throw new Exception("invalid direction '" + value + "' -- pass '1-9', '2-8', '3-7', etc...");
                }
            }
        }

        /// <summary>
        /// Checks the value against a fixed list of keywords, ignoring case. Node.Show maps each
        /// keyword to a sub-rectangle of the box.
        /// </summary>
        [ZendazoProperty("gravity")]
        public string Gravity
        {
            set
            {
                _gravity = value;
                // A null value leaves _gravity null. Later, in Node.Show, null matches no case, so
                // the quad keeps the whole box, just as with "fill".
                if(_gravity == null)
                {
                    return;
                }
                // Lowercasing here makes "TopLeft" and "topleft" equivalent, and Show only ever
                // sees the lowercase form.
                _gravity = _gravity.ToLower();
                switch(_gravity)
                {
                    case "topleft":
                    case "topcenter":
                    case "topright":
                    case "middleleft":
                    case "middlecenter":
                    case "middleright":
                    case "bottomleft":
                    case "bottomcenter":
                    case "bottomright":
                    case "filltop":
                    case "fillmiddle":
                    case "fillbottom":
                    case "fillleft":
                    case "fillcenter":
                    case "fillright":
                    case "fill":
                        break;
                    default:
                        throw new Exception("invalid gravity value: " + value);                        
                }
            }
        }

        /// <summary>
        /// Each call returns a new Node with its own RenNode. Nodes made from the same drawable
        /// share its settings but not their geometry.
        /// </summary>
        public override DrawNode CreateNode(Widget w)
        {
            return new Node(this, w);
        }

        /// <summary>
        /// Holds a single four-vertex quad. Its colors are fixed in the constructor, and Show sets
        /// its rectangle each time it runs.
        /// </summary>
        public class Node : DrawNode
        {
            private BaseSolidDrawable _spec;
            private RenNode _op;
            public Node(BaseSolidDrawable spec,
                Widget w)
                : base(spec)
            {
                _spec = spec;
                // The quad counts as solid only when both alphas are equal and are 0 or 255. For
                // example, 255 with 255 is solid, but 255 with 128 is not. The flag is passed to
                // OGLColor.ToOGL and picks the blend colorspace.
                byte solid1 = spec.Color1.A;
                byte solid2 = spec.Color2.A;
                bool solid = solid1 == solid2 && (solid1 == 0 || solid1 == 255);
                uint clr1 = OGLColor.ToOGL(spec.Color1, solid);
                uint clr2 = OGLColor.ToOGL(spec.Color2, solid);
                _op = new RenNode(w);
                // When the drawable is marked Transparent, the quad is excluded from hit testing.
                _op.HiddenFromHitTest = spec.Transparent;
                _op.BlendColorspace = solid ? BlendColorspace.Premultiplied : BlendColorspace.Straight;
                _op.Vertexes = new Vertex[4];
                // All four texture coordinates point at one texel of the shared single-pixel
                // image. Texture sampling is therefore uniform across the quad, and only the
                // vertex colors vary.
                DeviceTexture t = spec.LoadContext.SolidSinglePixelImage.Texture;
				_op.Texture = t.Id;
                _op.SmoothTexture = spec.LoadContext.SolidSinglePixelImage.Smooth ? Tri.Yes : Tri.No;
                float u = t.SingleSolidPixelU;
                float v = t.SingleSolidPixelV;
				RenNodeHelper.SetRectangleTexture(_op, u, v, u, v);
                // The rectangle texture and the colors fill all four vertices, so all four are
                // marked as filled.
                _op.VertexesFilled = 4;
                // For 2, 4, 6 and 8, every vertex takes either clr1 or clr2, so the colors split
                // into pairs of two vertices each.
                switch (spec._direction)
                {
                    case 2:
                        _op.Vertexes[0].c = clr1;
                        _op.Vertexes[1].c = clr1;
                        _op.Vertexes[2].c = clr2;
                        _op.Vertexes[3].c = clr2;
                        break;
                    case 4:
                        _op.Vertexes[0].c = clr1;
                        _op.Vertexes[1].c = clr2;
                        _op.Vertexes[2].c = clr2;
                        _op.Vertexes[3].c = clr1;
                        break;
                    case 6:
                        _op.Vertexes[0].c = clr2;
                        _op.Vertexes[1].c = clr1;
                        _op.Vertexes[2].c = clr1;
                        _op.Vertexes[3].c = clr2;
                        break;
                    case 8:
                        _op.Vertexes[0].c = clr2;
                        _op.Vertexes[1].c = clr2;
                        _op.Vertexes[2].c = clr1;
                        _op.Vertexes[3].c = clr1;
                        break;
                    // Reached for 1, 3, 7 and 9, the only other values the Direction setter
                    // allows. Two vertices take the end colors, and the other two take clr3, the
                    // midpoint color.
                    default:
                        uint clr3;
                        // When both colors are equal, the average equals the color itself, so clr1
                        // is reused without recomputing it.
                        if (spec.Color1 == spec.Color2)
                        {
                            clr3 = clr1;
                        }
                        else
                        {
                            // Each channel is averaged separately. Math.Round rounds halves to
                            // even by default, so R values of 10 and 11 give 10.5, which becomes
                            // 10, while 25.5 becomes 26.
                            byte A = (byte)Math.Round((spec.Color1.A + spec.Color2.A) / 2.0f);
                            byte R = (byte)Math.Round((spec.Color1.R + spec.Color2.R) / 2.0f);
                            byte G = (byte)Math.Round((spec.Color1.G + spec.Color2.G) / 2.0f);
                            byte B = (byte)Math.Round((spec.Color1.B + spec.Color2.B) / 2.0f);
                            Color color = Color.FromArgb(A, R, G, B);
                            clr3 = OGLColor.ToOGL(color, solid);
                        }
                        // Handles only the four values that can reach the outer default case. Each
                        // places clr1 and clr2 on opposite vertices and clr3 on the remaining two.
                        switch (spec._direction)
                        {
                            case 1:
                                _op.Vertexes[0].c = clr1;
                                _op.Vertexes[1].c = clr3;
                                _op.Vertexes[2].c = clr2;
                                _op.Vertexes[3].c = clr3;
                                break;
                            case 7:
                                _op.Vertexes[0].c = clr3;
                                _op.Vertexes[1].c = clr2;
                                _op.Vertexes[2].c = clr3;
                                _op.Vertexes[3].c = clr1;
                                break;
                            case 9:
                                _op.Vertexes[0].c = clr2;
                                _op.Vertexes[1].c = clr3;
                                _op.Vertexes[2].c = clr1;
                                _op.Vertexes[3].c = clr3;
                                break;
                            case 3:
                                _op.Vertexes[0].c = clr3;
                                _op.Vertexes[1].c = clr1;
                                _op.Vertexes[2].c = clr3;
                                _op.Vertexes[3].c = clr2;
                                break;
                        }
                        break;
                }
            }
            public override int Thickness
            {
                get { return 1; }
            }

            /// <summary>
            /// Positions the quad inside the box (x, y, w, h) and gives it depth z. The parent must
            /// be non-null, because its widget's engine is read right after the attach.
            /// </summary>
            public override void Show(RenNode parent,
                float x,
                float y,
                float w,
                float h,
                float z)
            {
                // Attaching first means the quad belongs to the parent before its geometry is
                // marked dirty.
                Rebase(parent);
                var engine = parent.Widget.Engine;
                float scalefactor = engine.ScaleFactor;
                // The margin and the content size are both rounded to the pixel grid for the
                // engine's scale factor, so edges land on whole device pixels.
                Padding rounded = _spec._margin.GridFitClosest(scalefactor);
                SizeF roundedsize = _spec._size.GridFitClosest(scalefactor);
                // Shrinks the box by the margin. For example, a 100x50 box with a 5-unit margin on
                // every side becomes 90x40, starting 5 in from the left and top.
                w -= rounded.TotalWidth;
                h -= rounded.TotalHeight;
                x += rounded.Left;
                y += rounded.Top;
                // Each keyword keeps the whole margin-reduced box, or keeps one axis, or shrinks
                // to roundedsize and moves within the box. For example, "bottomright" with w=100,
                // h=50 and a 20x10 size moves x by 80 and y by 40.
                switch(_spec._gravity)
                {
                    case "fill":
                        //already set
                        break;
                    case "topleft":
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "topcenter":
                        // Here the centered x is rounded down to the grid, while the other
                        // centered cases round to the closest grid line.
                        x = engine.GridFitDown(x + (w - roundedsize.Width) / 2);
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "topright":
                        // Right-aligned cases subtract the content width from the right edge and
                        // do no further grid fitting.
                        x = x + w - roundedsize.Width;
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "middleleft":
                        y = engine.GridFitClosest(y + (h - roundedsize.Height) / 2);
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "middlecenter":
                        // For example, w=100 and a width of 20 give x + 40 before grid fitting.
                        // The same calculation on the vertical axis centers y.
                        x = engine.GridFitClosest(x + (w - roundedsize.Width) / 2);
                        y = engine.GridFitClosest(y + (h - roundedsize.Height) / 2);
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "middleright":
                        x = x + w - roundedsize.Width;
                        y = engine.GridFitClosest(y + (h - roundedsize.Height) / 2);
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "bottomleft":
                        y = y + h - roundedsize.Height;
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "bottomcenter":
                        x = engine.GridFitClosest(x + (w - roundedsize.Width) / 2);
                        y = y + h - roundedsize.Height;
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    case "bottomright":
                        x = x + w - roundedsize.Width;
                        y = y + h - roundedsize.Height;
                        w = roundedsize.Width;
                        h = roundedsize.Height;
                        break;
                    // Cases beginning with "fill" keep the full extent on one axis and size and
                    // align only the other axis.
                    case "filltop":
                        h = roundedsize.Height;
                        break;
                    case "fillmiddle":
                        y = engine.GridFitClosest(y + (h - roundedsize.Height) / 2);
                        h = roundedsize.Height;
                        break;
                    case "fillbottom":
                        y = y + h - roundedsize.Height;
                        h = roundedsize.Height;
                        break;
                    case "fillleft":
                        w = roundedsize.Width;
                        break;
                    case "fillcenter":
                        x = engine.GridFitClosest(x + (w - roundedsize.Width) / 2);
                        w = roundedsize.Width;
                        break;
                    case "fillright":
                        x = x + w - roundedsize.Width;
                        w = roundedsize.Width;
                        break;
                }
                // Writes the final rectangle into the quad's vertices. The colors set in the
                // constructor stay as they are.
                RenNodeHelper.SetRectangle(_op, x, y, w, h);
                // The z value is passed through unchanged as the quad's extra depth.
                _op.ExtraZ = z;
                // Flags the new geometry so the renderer picks up the changed vertex positions.
                _op.MarkDirtyGeometry();
            }

            /// <summary>
            /// A non-null parent adds the quad to it. A null parent detaches the quad from its
            /// current parent, if it has one, and does nothing otherwise.
            /// </summary>
            public override void Rebase(RenNode parent)
            {
                if (parent == null)
                {
                    if (_op.Parent != null)
                    {
                        _op.Parent.Remove(_op);
                    }
                }
                else
                {
                    parent.Add(_op);
                }
            }
        }        
    }

    /// <summary>
    /// The markup attributes color1 and color2 are both required, and each is parsed into Color1 or
    /// Color2 of the image base class.
    /// </summary>
    [ZendazoObject("gradientimagedrawable", Toplevel=true)]
    public class GradientImageDrawable : BaseImageDrawable
    {
        [ZendazoConstructor]
        public GradientImageDrawable(LoadContext loadcontext)
            : base(loadcontext)
        {
        }

        /// <summary>
        /// Parses the markup text through LoadContext.ParseColor and hands the result to the typed
        /// MyColor1 setter.
        /// </summary>
        [ZendazoProperty("color1", Required=true)]
        public string __brooonly_MyColor1 
		{ 
			set { MyColor1 = LoadContext.ParseColor(value, true); } 
		}
		/// <summary>
		/// The setter only forwards the value to Color1. There is no getter.
		/// </summary>
		public Color MyColor1 
		{ 
			set { Color1 = value; } 
		}

        [ZendazoProperty("color2", Required = true)]
        public string __brooonly_MyColor2
		{ 
			set { MyColor2 = LoadContext.ParseColor(value, true); } 
		}
        public Color MyColor2 
		{
			set { Color2 = value; } 
		}
    }

    /// <summary>
    /// Takes a single required color and writes it into both Color1 and Color2 of the image base
    /// class.
    /// </summary>
    [ZendazoObject("imagedrawable", Toplevel = true)]
    public class ImageDrawable : BaseImageDrawable
    {
        [ZendazoConstructor]
        public ImageDrawable(LoadContext loadcontext)
            : base(loadcontext)
        {
        }

        [ZendazoProperty("color", Required = true)]
        public string __brooonly_MyColor
		{ 
			set { MyColor = LoadContext.ParseColor(value, true); } 
		}
        /// <summary>
        /// Writing the same value to both colors means any gradient pattern collapses to one flat
        /// color.
        /// </summary>
        public Color MyColor
		{ 
			set 
			{ 
				Color1 = value; 
				Color2 = value; 
			} 
		}
    }

    /// <summary>
    /// The two-color subclass of BaseSolidDrawable. The gradient's orientation comes from the
    /// inherited direction property.
    /// </summary>
    [ZendazoObject("gradientcolordrawable", Toplevel = true)]
    public class GradientColorDrawable : BaseSolidDrawable
    {
        [ZendazoConstructor]
        public GradientColorDrawable(LoadContext loadcontext)
            : base(loadcontext)
        {
        }

        /// <summary>
        /// The string is parsed through LoadContext.ParseColor. Color2 is set the same way below.
        /// </summary>
        [ZendazoProperty("color1", Required = true)]
        public string __brooonly_MyColor1 
		{ 
			set { MyColor1 = LoadContext.ParseColor(value, true); } 
		}
		public Color MyColor1 
		{ 
			set { Color1 = value; } 
		}

        [ZendazoProperty("color2", Required = true)]
        public string __brooonly_MyColor2
		{ 
			set { MyColor2 = LoadContext.ParseColor(value, true); } 
		}
        public Color MyColor2 
		{
			set { Color2 = value; } 
		}
    }

    /// <summary>
    /// The single-color subclass of BaseSolidDrawable, which fills the quad with one color.
    /// </summary>
    [ZendazoObject("solidcolordrawable", Toplevel = true)]
    public class SolidColorDrawable : BaseSolidDrawable
    {
        [ZendazoConstructor]
        public SolidColorDrawable(LoadContext loadcontext)
            : base(loadcontext)
        {
        }

        [ZendazoProperty("color", Required = true)]
        public string __brooonly_MyColor
		{ 
			set { MyColor = LoadContext.ParseColor(value, true); } 
		}
        /// <summary>
        /// Setting both colors the same makes every direction produce a flat quad. For the
        /// directions handled by the inner switch, this also takes the clr3 = clr1 shortcut.
        /// </summary>
        public Color MyColor
		{ 
			set 
			{ 
				Color1 = value; 
				Color2 = value; 
			} 
		}
    }

    /// <summary>
    /// Draws a border made of up to eight edge and corner images around an optional middle. Each
    /// cell is a separate quad, tinted with topcolor and bottomcolor.
    /// </summary>
    [ZendazoObject("eightimagedrawable", Toplevel = true)]
    public class EightImageDrawable : Drawable
    {
        [ZendazoConstructor]
        public EightImageDrawable(LoadContext loadcontext) : base(loadcontext)
        {
        }

        /// <summary>
        /// Each image attribute is resolved through LoadContext.GetIcon. An image that is left
        /// unset produces no quad for its cell.
        /// </summary>
        [ZendazoProperty("topleftimage")]
        public string __brooonly_tl { set { tl = LoadContext.GetIcon(value); } }
        public Icon tl { get; set; }

        [ZendazoProperty("bottomleftimage")]
        public string __brooonly_bl { set { bl = LoadContext.GetIcon(value); } }
        public Icon bl { get; set; }

        [ZendazoProperty("toprightimage")]
        public string __brooonly_tr { set { tr = LoadContext.GetIcon(value); } }
        public Icon tr { get; set; }

        [ZendazoProperty("bottomrightimage")]
        public string __brooonly_br { set { br = LoadContext.GetIcon(value); } }
        public Icon br { get; set; }

        [ZendazoProperty("rightimage")]
        public string __brooonly_r { set { r = LoadContext.GetIcon(value); } }
        public Icon r { get; set; }

        [ZendazoProperty("leftimage")]
        public string __brooonly_l { set { l = LoadContext.GetIcon(value); } }
        public Icon l { get; set; }

        [ZendazoProperty("topimage")]
        public string __brooonly_t { set { t = LoadContext.GetIcon(value); } }
        public Icon t { get; set; }

        [ZendazoProperty("bottomimage")]
        public string __brooonly_b { set { b = LoadContext.GetIcon(value); } }
        public Icon b { get; set; }

        /// <summary>
        /// Sums the margin with the fixed border widths and heights, and the middle adds nothing.
        /// For example, zero margin, left and right widths of 8, and top and bottom heights of 6
        /// give 16x12.
        /// </summary>
        protected override SizeF _IntrinsicSize 
        {         
			get 
			{
				float w = (float)(_margin.TotalWidth + leftwidth + rightwidth);
				float h = (float)(_margin.TotalHeight + topheight + bottomheight);
				return new SizeF(w, h);
			}
		}

        /// <summary>
        /// When true, no middle quad is built, so only the border cells are drawn.
        /// </summary>
        [ZendazoProperty("nomiddle")]
        public bool nomiddle { get; set; }

        /// <summary>
        /// The four sizes below are in layout units. Show rounds them down to the grid and uses
        /// them as the cell sizes for the border rows and columns.
        /// </summary>
        [ZendazoProperty("topheight")]
        public double topheight { get; set; }

        [ZendazoProperty("bottomheight")]
        public double bottomheight { get; set; }

        [ZendazoProperty("leftwidth")]
        public double leftwidth { get; set; }

        [ZendazoProperty("rightwidth")]
        public double rightwidth { get; set; }

        /// <summary>
        /// An unset topcolor or bottomcolor compares equal to Color.Empty, and Node then falls back
        /// to white.
        /// </summary>
        [ZendazoProperty("topcolor")]
        public string __brooonly_topcolor { set { topcolor = LoadContext.ParseColor(value, true); } }
        public Color topcolor { get; set; }

        [ZendazoProperty("bottomcolor")]
        public string __brooonly_bottomcolor { set { bottomcolor = LoadContext.ParseColor(value, true); } }
        public Color bottomcolor { get; set; }

        /// <summary>
        /// Builds a fresh set of up to nine quads for the widget each time it is called.
        /// </summary>
        public override DrawNode CreateNode(Widget w)
        {
            return new Node(this, w);
        }

        /// <summary>
        /// Stores up to nine quads in reading order across three rows: _op1 to _op3 for the top
        /// row, _op4 to _op6 for the middle row, and _op7 to _op9 for the bottom row.
        /// </summary>
        public class Node : DrawNode
        {
            private EightImageDrawable _spec;
            private RenNode _op1;
            private RenNode _op2;
            private RenNode _op3;
            private RenNode _op4;
            private RenNode _op5;
            private RenNode _op6;
            private RenNode _op7;
            private RenNode _op8;
            private RenNode _op9;
            /// <summary>
            /// Builds one textured quad from an icon. Vertices 0 and 1 take clr1 and vertices 2 and
            /// 3 take clr2, so a cell can shade from one color to the other.
            /// </summary>
            private static RenNode CreateRenderNode(Widget w, EightImageDrawable spec,
                Color clr1, Color clr2, Icon img)
            {
                byte solid1 = clr1.A;
                byte solid2 = clr2.A;
                // The same rule as in BaseSolidDrawable.Node: the quad uses premultiplied blending
                // only when both alphas are equal and are 0 or 255.
                bool solid = solid1 == solid2 && (solid1 == 0 || solid1 == 255);
                uint oglclr1 = OGLColor.ToOGL(clr1, solid);
                uint oglclr2 = OGLColor.ToOGL(clr2, solid);
                RenNode op = new RenNode(w);
                op.HiddenFromHitTest = spec.Transparent;
                op.BlendColorspace = solid ? BlendColorspace.Premultiplied : BlendColorspace.Straight;
                op.Vertexes = new Vertex[4];
                op.Vertexes[0].c = oglclr1;
                op.Vertexes[1].c = oglclr1;
				op.Vertexes[2].c = oglclr2;
                op.Vertexes[3].c = oglclr2;
				op.Texture = img.Texture.Id;
				op.SmoothTexture = img.Smooth ? Tri.Yes : Tri.No;
                // The texture coordinates come from the icon's U1/V1 and U2/V2 region, so only
                // that part of the texture is drawn.
                RenNodeHelper.SetRectangleTexture(op, img.U1, img.V1, img.U2, img.V2);
                op.VertexesFilled = 4;
                return op;
            }
            /// <summary>
            /// Builds a quad only for the images that are set, plus the middle unless nomiddle is
            /// true. The decision is made once, when the node is built.
            /// </summary>
            public Node(EightImageDrawable spec, Widget w)
                : base(spec)
            {
                _spec = spec;
                // The icon for white stands in for the middle cell's image. The middle shows that
                // icon tinted by the vertex colors.
                var empty = spec.LoadContext.GetIcon(ColorCache.White);
                if (_spec.tl != null)
                {
                    // The top-row cells use topcolor on all four vertices, and white replaces an
                    // unset color.
                    _op1 = CreateRenderNode(w, spec, spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor,
                        spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor, spec.tl == null ? empty : spec.tl);
                }
                if (_spec.t != null)
                {
                    _op2 = CreateRenderNode(w, spec, spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor,
                        spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor, spec.t == null ? empty : spec.t);
                }
                if (_spec.tr != null)
                {
                    _op3 = CreateRenderNode(w, spec, spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor,
                        spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor, spec.tr == null ? empty : spec.tr);
                }
                if (_spec.l != null)
                {
                    // The middle-row cells use topcolor on vertices 0 and 1 and bottomcolor on
                    // vertices 2 and 3, which joins the two color bands.
                    _op4 = CreateRenderNode(w, spec, spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor,
                        spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor, spec.l == null ? empty : spec.l);
                }
                // The middle quad is the one cell that does not depend on an image being set.
                if (!_spec.nomiddle)
                {
					_op5 = CreateRenderNode(w, spec, spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor,
                        spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor, empty);
                }
                if (_spec.r != null)
                {
                    _op6 = CreateRenderNode(w, spec, spec.topcolor == Color.Empty ? ColorCache.White : spec.topcolor,
                        spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor, spec.r == null ? empty : spec.r);
                }
                if (_spec.bl != null)
                {
                    // The bottom-row cells use bottomcolor on all four vertices.
                    _op7 = CreateRenderNode(w, spec, spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor,
                        spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor, spec.bl == null ? empty : spec.bl);
                }
                if (_spec.b != null)
                {
                    _op8 = CreateRenderNode(w, spec, spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor,
                        spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor, spec.b == null ? empty : spec.b);
                }
                if (_spec.br != null)
                {
                    _op9 = CreateRenderNode(w, spec, spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor,
                        spec.bottomcolor == Color.Empty ? ColorCache.White : spec.bottomcolor, spec.br == null ? empty : spec.br);
                }
            }
            public override int Thickness
            {
                get { return 1; }
            }

            /// <summary>
            /// Splits the margin-reduced box into a three-by-three grid and sets the rectangle of
            /// every quad that exists. The parent must be non-null.
            /// </summary>
            public override void Show(RenNode parent, float x, float y, float w, float h, float z)
            {
                Rebase(parent);
                var engine = parent.Widget.Engine;
                Padding rounded = _spec._margin.GridFitClosest(engine.ScaleFactor);
                w -= rounded.TotalWidth;
                h -= rounded.TotalHeight;
                x += rounded.Left;
                y += rounded.Top;
                // The border sizes are rounded down to the grid, so they never exceed their
                // configured values.
                float leftwidth = engine.GridFitDown((float)_spec.leftwidth);
                float rightwidth = engine.GridFitDown((float)_spec.rightwidth);
                float topheight = engine.GridFitDown((float)_spec.topheight);
                float bottomheight = engine.GridFitDown((float)_spec.bottomheight);
                // Sets the inner bounds. For example, x=0, w=100, a left width of 10 and a right
                // width of 12 give middle columns from 10 to 88, which is 78 wide.
                float middlex1 = x + leftwidth;
                float middlex2 = x + w - rightwidth;
                float middley1 = y + topheight;
                float middley2 = y + h - bottomheight;
                // Each cell is placed at its fixed grid position whether or not its neighbors
                // exist. A missing corner leaves its cell empty, and the edges do not stretch into
                // it.
                if (_op1 != null)
                {
                    RenNodeHelper.SetRectangle(_op1, x, y, leftwidth, topheight);
                    _op1.ExtraZ = z;
                    _op1.MarkDirtyGeometry();
                }
                if (_op2 != null)
                {
                    RenNodeHelper.SetRectangle(_op2, middlex1, y, middlex2 - middlex1, topheight);
                    _op2.ExtraZ = z;
                    _op2.MarkDirtyGeometry();
                }
                if (_op3 != null)
                {
                    RenNodeHelper.SetRectangle(_op3, middlex2, y, rightwidth, topheight);
                    _op3.ExtraZ = z;
                    _op3.MarkDirtyGeometry();
                }
                if (_op4 != null)
                {
                    RenNodeHelper.SetRectangle(_op4, x, middley1, leftwidth, middley2 - middley1);
                    _op4.ExtraZ = z;
                    _op4.MarkDirtyGeometry();
                }
                if (_op5 != null)
                {
                    RenNodeHelper.SetRectangle(_op5, middlex1, middley1, middlex2 - middlex1, middley2 - middley1);
                    _op5.ExtraZ = z;
                    _op5.MarkDirtyGeometry();
                }
                if (_op6 != null)
                {
                    RenNodeHelper.SetRectangle(_op6, middlex2, middley1, rightwidth, middley2 - middley1);
                    _op6.ExtraZ = z;
                    _op6.MarkDirtyGeometry();
                }
                if (_op7 != null)
                {
                    RenNodeHelper.SetRectangle(_op7, x, middley2, leftwidth, bottomheight);
                    _op7.ExtraZ = z;
                    _op7.MarkDirtyGeometry();
                }
                if (_op8 != null)
                {
                    RenNodeHelper.SetRectangle(_op8, middlex1, middley2, middlex2 - middlex1, bottomheight);
                    _op8.ExtraZ = z;
                    _op8.MarkDirtyGeometry();
                }
                if (_op9 != null)
                {
                    RenNodeHelper.SetRectangle(_op9, middlex2, middley2, rightwidth, bottomheight);
                    _op9.ExtraZ = z;
                    _op9.MarkDirtyGeometry();
                }
            }

            /// <summary>
            /// Attaches or detaches only the quads that were built, leaving the null slots alone.
            /// </summary>
            public override void Rebase(RenNode parent)
            {
                if (parent == null)
                {
                    if (_op1 != null)
                    {
                        if (_op1.Parent != null)
                        {
                            _op1.Parent.Remove(_op1);
                        }
                    }
                    if (_op2 != null)
                        if (_op2.Parent != null)
                        {
                            _op2.Parent.Remove(_op2);
                        }
                    if (_op3 != null)
                        if (_op3.Parent != null)
                        {
                            _op3.Parent.Remove(_op3);
                        }
                    if (_op4 != null)
                        if (_op4.Parent != null)
                        {
                            _op4.Parent.Remove(_op4);
                        }
                    if (_op5 != null)
                        if (_op5.Parent != null)
                        {
                            _op5.Parent.Remove(_op5);
                        }
                    if (_op6 != null)
                        if (_op6.Parent != null)
                        {
                            _op6.Parent.Remove(_op6);
                        }
                    if (_op7 != null)
                        if (_op7.Parent != null)
                        {
                            _op7.Parent.Remove(_op7);
                        }
                    if (_op8 != null)
                        if (_op8.Parent != null)
                        {
                            _op8.Parent.Remove(_op8);
                        }
                    if (_op9 != null)
                        if (_op9.Parent != null)
                        {
                            _op9.Parent.Remove(_op9);
                        }
                }
                else
                {
                    if (_op1 != null)
                        parent.Add(_op1);
                    if (_op2 != null)
                        parent.Add(_op2);
                    if (_op3 != null)
                        parent.Add(_op3);
                    if (_op4 != null)
                        parent.Add(_op4);
                    if (_op5 != null)
                        parent.Add(_op5);
                    if (_op6 != null)
                        parent.Add(_op6);
                    if (_op7 != null)
                        parent.Add(_op7);
                    if (_op8 != null)
                        parent.Add(_op8);
                    if (_op9 != null)
                        parent.Add(_op9);
                }
            }
        }
    }

    /// <summary>
    /// Draws a left cap, a stretched middle and a right cap in one row. The caps keep their image
    /// width, and the middle takes the remaining width.
    /// </summary>
    [ZendazoObject("horizontalthreeimagedrawable", Toplevel = true)]
    public class ThreeImageDrawable : Drawable
    {
        /// <summary>
        /// These private fields back the l, r and m properties. _IntrinsicSize reads them directly.
        /// </summary>
        private Icon _l;
        private Icon _r;
        private Icon _m;
        [ZendazoConstructor]
        public ThreeImageDrawable(LoadContext loadcontext)
            : base(loadcontext)
        {
        }
        
        /// <summary>
        /// The left and right images are optional, and each one that is set adds a cap quad.
        /// </summary>
        [ZendazoProperty("leftimage")]
        public string __brooonly_l { set { l = LoadContext.GetIcon(value); } }
        public Icon l
        {
            get { return _l; }
            set { _l = value; }
        }

        [ZendazoProperty("rightimage")]
        public string __brooonly_r { set { r = LoadContext.GetIcon(value); } }
        public Icon r
        {
            get { return _r; }
            set { _r = value; }
        }

        /// <summary>
        /// The middle image is required by the loader, and Node always builds a quad for it.
        /// </summary>
        [ZendazoProperty("middleimage", Required = true)]
        public string __brooonly_m { set { m = LoadContext.GetIcon(value); } }
        public Icon m
        {
            get { return _m; }
            set { _m = value; }
        }

        /// <summary>
        /// The width is the margin plus the cap widths, and the height is the margin plus the
        /// tallest of the three images. For example, 8-wide caps, heights of 10, 12 and 11, and
        /// zero margin give 16x12.
        /// </summary>
        protected override SizeF _IntrinsicSize 
		{         
			get 
			{
				float w = _margin.TotalWidth;
				float h = _margin.TotalHeight;
				if (_l != null)
				{
					w += _l.Size.Width;
				}
				if (_r != null)
				{
					w += _r.Size.Width;
				}
				h += Math.Max(Math.Max(_l == null ? 0 : _l.Size.Height,
					_r == null ? 0 : _r.Size.Height),
					_m == null ? 0 : _m.Size.Height);
				return new SizeF(w, h);
			}
		}

        /// <summary>
        /// An unset color makes Node fall back to white for every piece.
        /// </summary>
        [ZendazoProperty("color")]
        public string __brooonly_color { set { color = LoadContext.ParseColor(value, true); } }
        public Color color { get; set; }

        public override DrawNode CreateNode(Widget w)
        {
            return new Node(this, w);
        }

        public class Node : DrawNode
        {
            private ThreeImageDrawable _spec;
            private RenNode _op1;
            private RenNode _op2;
            private RenNode _op3;
            /// <summary>
            /// Builds one quad for the icon and applies the tint color to it through
            /// RenNodeHelper.SetIcon.
            /// </summary>
            private static RenNode CreateRenderNode(Widget w, ThreeImageDrawable spec,
                Color clr1, Icon img)
            {
                RenNode op = new RenNode(w);
                op.HiddenFromHitTest = spec.Transparent;
                RenNodeHelper.SetIcon(op, img, clr1);
                op.VertexesFilled = 4;
                return op;
            }            
            /// <summary>
            /// The cap quads exist only when their images are set, but the middle quad is always
            /// created.
            /// </summary>
            public Node(ThreeImageDrawable spec, Widget w)
                : base(spec)
            {
                _spec = spec;
                if (spec.l != null)
                {
                    _op1 = CreateRenderNode(w, 
						spec, 
						spec.color == Color.Empty ? ColorCache.White : spec.color, 
						spec.l);
                }
                _op2 = CreateRenderNode(w, spec, 
					spec.color == Color.Empty ? ColorCache.White : spec.color, 
					spec.m);
                if(spec.r != null)
                {
                    _op3 = CreateRenderNode(w,
						spec,
						spec.color == Color.Empty ? ColorCache.White : spec.color,
						spec.r);
                }
            }
            public override int Thickness
            {
                get { return 1; }
            }

            /// <summary>
            /// Every piece spans the full margin-reduced height. The caps take their grid-fitted
            /// image widths, and the middle fills what lies between them.
            /// </summary>
            public override void Show(RenNode parent, float x, float y, float w, float h, float z)
            {
                Rebase(parent);
                var engine = parent.Widget.Engine;
                Padding rounded = _spec._margin.GridFitClosest(engine.ScaleFactor);
                w -= rounded.TotalWidth;
                h -= rounded.TotalHeight;
                x += rounded.Left;
                y += rounded.Top;

                // leftx1 and rightx2 start at the outer edges. Each cap that is present moves its
                // edge inward.
                float leftx1 = x;
                float rightx2 = x + w;

                if(_spec.l != null)
                {
                    // The cap width is rounded to the closest grid line for the current scale
                    // factor.
                    float leftwidth = engine.GridFitClosest((float)_spec.l.Size.Width);
                    leftx1 += leftwidth;
                    RenNodeHelper.SetRectangle(_op1, x, y, leftwidth, h);
                    _op1.ExtraZ = z;
                    _op1.MarkDirtyGeometry();
                }
                if (_spec.r != null)
                {
                    float rightwidth = engine.GridFitClosest((float)_spec.r.Size.Width);
                    rightx2 -= rightwidth;
                    RenNodeHelper.SetRectangle(_op3, rightx2, y, rightwidth, h);
                    _op3.ExtraZ = z;
                    _op3.MarkDirtyGeometry();
                }
                // For example, x=0, w=100 and two 8-wide caps give a middle from 8 to 92, which is
                // 84 wide.
                RenNodeHelper.SetRectangle(_op2, leftx1, y, rightx2 - leftx1, h);
				_op2.ExtraZ = z;
                _op2.MarkDirtyGeometry();
            }

            /// <summary>
            /// The caps are attached or detached only when they exist, while the middle is always
            /// handled.
            /// </summary>
            public override void Rebase(RenNode parent)
            {
                if (parent == null)
                {
                    if (_op1 != null)
                    {
                        if (_op1.Parent != null)
                        {
                            _op1.Parent.Remove(_op1);
                        }
                    }
                    // No null check is needed because the constructor always assigns _op2.
                    if (_op2.Parent != null)
                    {
                        _op2.Parent.Remove(_op2);
                    }
                    if (_op3 != null)
                    {
                        if ((_op3.Parent != null))
                        {
                            _op3.Parent.Remove(_op3);
                        }
                    }
                }
                else
                {
                    if (_op1 != null)
                        parent.Add(_op1);
                    parent.Add(_op2);
                    if (_op3 != null)
                        parent.Add(_op3);

                }
            }
        }
    }

    /// <summary>
    /// The vertical counterpart of ThreeImageDrawable: a top cap, a stretched middle and a bottom
    /// cap in one column.
    /// </summary>
    [ZendazoObject("verticalthreeimagedrawable", Toplevel = true)]
    public class VThreeImageDrawable : Drawable
    {
        private Icon _t;
        private Icon _b;
        private Icon _m;
        [ZendazoConstructor]
        public VThreeImageDrawable(LoadContext loadcontext)
            : base(loadcontext)
        {
        }

        [ZendazoProperty("topimage")]
        public string __brooonly_t { set { t = LoadContext.GetIcon(value); } }
        public Icon t
        {
            get { return _t; }
            set { _t = value; }
        }

        [ZendazoProperty("bottomimage")]
        public string __brooonly_b { set { b = LoadContext.GetIcon(value); } }
        public Icon b
        {
            get { return _b; }
            set { _b = value; }
        }

        [ZendazoProperty("middleimage", Required=true)]
        public string __brooonly_m { set { m = LoadContext.GetIcon(value); } }
        public Icon m
        {
            get { return _m; }
            set { _m = value; }
        }

        /// <summary>
        /// The height is the margin plus the cap heights, and the width is the margin plus the
        /// widest of the three images. The middle's height is not counted.
        /// </summary>
        protected override SizeF _IntrinsicSize 
		{         
			get 
			{
				float w = _margin.TotalWidth;
				float h = _margin.TotalHeight;
				if (_t != null)
				{
					h += _t.Size.Height;
				}
				if (_b != null)
				{
					h += _b.Size.Height;
				}
				w += Math.Max(Math.Max(_t == null ? 0 : _t.Size.Width,
					_b == null ? 0 : _b.Size.Width),
					_m == null ? 0 : _m.Size.Width);
				return new SizeF(w, h);
			}
		}

        [ZendazoProperty("color")]
        public string __brooonly_color { set { color = LoadContext.ParseColor(value, true); } }
        public Color color { get; set; }

        public override DrawNode CreateNode(Widget w)
        {
            return new Node(this, w);
        }

        public class Node : DrawNode
        {
            private VThreeImageDrawable _spec;
            private RenNode _op1;
            private RenNode _op2;
            private RenNode _op3;
            /// <summary>
            /// Builds one quad for the icon and applies the tint color through
            /// RenNodeHelper.SetIcon.
            /// </summary>
            private static RenNode CreateRenderNode(Widget w, VThreeImageDrawable spec,
                Color clr1,  Icon img)
            {
                RenNode op = new RenNode(w);
                op.HiddenFromHitTest = spec.Transparent;
                RenNodeHelper.SetIcon(op, img, clr1);
                op.VertexesFilled = 4;
                return op;
            }
            /// <summary>
            /// The top and bottom quads are built only when t and b are set, but the middle quad is
            /// always built from m.
            /// </summary>
            public Node(VThreeImageDrawable spec, Widget w)
                : base(spec)
            {
                _spec = spec;
                if (spec.t != null)
                {
                    _op1 = CreateRenderNode(w,
						spec,
						spec.color == Color.Empty ? ColorCache.White : spec.color,
						spec.t);
                }
                _op2 = CreateRenderNode(w, spec,
					spec.color == Color.Empty ? ColorCache.White : spec.color,
					spec.m);
                if (spec.b != null)
                {
                    _op3 = CreateRenderNode(w,
						spec,
						spec.color == Color.Empty ? ColorCache.White : spec.color,
						spec.b);
                }
            }

            public override int Thickness
            {
                get { return 1; }
            }

            /// <summary>
            /// Every piece spans the full margin-reduced width. The caps take their grid-fitted
            /// image heights, and the middle fills the height between them.
            /// </summary>
            public override void Show(RenNode parent, float x, float y, float w, float h, float z)
            {
                Rebase(parent);
                var engine = parent.Widget.Engine;
                Padding rounded = _spec._margin.GridFitClosest(engine.ScaleFactor);
                w -= rounded.TotalWidth;
                h -= rounded.TotalHeight;
                x += rounded.Left;
                y += rounded.Top;
                float topy1 = y;
                float bottomy2 = y + h;

                // _op1 exists only when t was set at construction, so checking the quad also
                // guards the read of t's height.
                if(_op1 != null)
                {
                    float topheight = engine.GridFitClosest((float)_spec.t.Size.Height);
                    topy1 += topheight;
                    RenNodeHelper.SetRectangle(_op1, x, y, w, topheight);
                    _op1.ExtraZ = z;
                    _op1.MarkDirtyGeometry();
                }
                if (_op3 != null)
                {
                    float bottomheight = engine.GridFitClosest((float)_spec.b.Size.Height);
                    bottomy2 -= bottomheight;
                    RenNodeHelper.SetRectangle(_op3, x, bottomy2, w, bottomheight);
                    _op3.ExtraZ = z;
                    _op3.MarkDirtyGeometry();
                }
                // For example, y=0, h=60, a 10-high top and an 8-high bottom give a middle from 10
                // to 52, which is 42 high.
                RenNodeHelper.SetRectangle(_op2, x, topy1, w, bottomy2 - topy1);
				_op2.ExtraZ = z;
                _op2.MarkDirtyGeometry();
            }

            /// <summary>
            /// The quads are attached or detached in the same order they are laid out: top, middle,
            /// bottom.
            /// </summary>
            public override void Rebase(RenNode parent)
            {
                if (parent == null)
                {
                    if (_op1 != null)
                    {
                        if (_op1.Parent != null)
                        {
                            _op1.Parent.Remove(_op1);
                        }
                    }
                    // _op2 is always assigned in the constructor, so only its parent is checked.
                    if (_op2.Parent != null)
                    {
                        _op2.Parent.Remove(_op2);
                    }
                    if (_op3 != null)
                    {
                        if ((_op3.Parent != null))
                        {
                            _op3.Parent.Remove(_op3);
                        }
                    }
                }
                else
                {
                    if (_op1 != null)
                        parent.Add(_op1);
                    parent.Add(_op2);
                    if (_op3 != null)
                        parent.Add(_op3);

                }
            }
        }
    }
}
