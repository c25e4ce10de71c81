/*
 * Turns drawable specs into render nodes for widgets. A spec is either set up through script
 * properties or parsed from an inline string. Drawable keeps the settings every spec shares,
 * registers itself by name in its LoadContext, and resolves inline strings in Parse. Parse either
 * returns a named drawable or builds an image or solid-color drawable from an icon or color plus
 * bracketed modifiers. Each spec makes one DrawNode per widget through CreateNode, and
 * CreateHelper swaps an old node for a new one under a parent. BaseImageDrawable.Node builds a
 * textured four-vertex quad with per-vertex gradient colors, and Show places it by margin and
 * gravity on every call.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using Fontagoo;
using Zendazo.Runtime;

namespace QuameRio
{
    internal static class ColorCache
    {
        /// <summary>
        /// Default underlay color that Parse gives an inline image drawable when no C modifier is
        /// present.
        /// </summary>
        public static readonly Color White = Color.FromArgb(255, 255, 255);
    }

    /// <summary>
    /// Per-widget render object made from a Drawable. Show lays it out inside a rectangle, and
    /// Rebase attaches it to or detaches it from a parent RenNode.
    /// </summary>
    public abstract class DrawNode
    {
        private Drawable _spec;

        public abstract void Show(RenNode parent, float x, float y, float w, float h, float z);

        public abstract int Thickness { get; }

        public DrawNode(Drawable spec)
        {
            _spec = spec;
        }

        public Drawable Drawable
        {
            get { return _spec; }
        }

        /// <summary>
        /// Detaches by rebasing onto null, so a subclass that overrides Rebase gets hiding without
        /// any extra code.
        /// </summary>
        public virtual void Hide()
        {
            Rebase(null);
        }

        /// <summary>
        /// The default does nothing, so a node without its own render object ignores attach and
        /// detach requests.
        /// </summary>
        public virtual void Rebase(RenNode parent)
        {
        }

        /// <summary>
        /// Replaces a widget's node. The old node is detached first, even when spec is null, so
        /// passing an old node with a null spec just removes it and returns null. The new node is
        /// attached only when both parent and the created node are non-null.
        /// </summary>
        public static DrawNode CreateHelper(Widget w, Drawable spec, WidgetState state, DrawNode old, RenNode parent)
        {
            DrawNode op = null;
            if (old != null)
            {
                old.Rebase(null);
            }
            if (spec != null)
            {
                op = spec.CreateNode(w);
            }
            // With a null parent the node comes back unattached; Node.Show attaches it later
            // through Rebase.
            if (parent != null && op != null)
            {
                op.Rebase(parent);
            }
            return op;
        }
    }

    /// <summary>
    /// Shared base for drawable specs: padding, margin, name registration, hit-test transparency,
    /// and a lazily cached intrinsic size. Subclasses supply CreateNode and _IntrinsicSize.
    /// </summary>
    public abstract class Drawable
    {
        private Padding _padding;
        /// <summary>
        /// Protected so the nested node classes can read the margin when laying out.
        /// </summary>
        protected Padding _margin;
        private string _name;

        /// <summary>
        /// Stays null until IntrinsicSize is first read; from then on that first result is
        /// returned.
        /// </summary>
        private SizeF? _cached_intrinsicsize;

        public Engine Engine { get; internal set; }

        public LoadContext LoadContext { get; internal set; }

        /// <summary>
        /// loadcontext is dereferenced at once, so it must not be null.
        /// </summary>
        public Drawable(LoadContext loadcontext)
        {
            Engine = loadcontext.Engine;
            LoadContext = loadcontext;
        }

        public abstract DrawNode CreateNode(Widget w);

        [ZendazoProperty("padding")]
        public Padding _setPadding
        {
            set { _padding = value; }
        }

        public Padding Padding
        {
            get
            {
                return _padding;
            }
        }

        [ZendazoProperty("margin")]
        public Padding _setmargin
        {
            set { _margin = value; }
        }

        /// <summary>
        /// Keeps LoadContext.DrawableCache in step with the name. The old key is removed before the
        /// new one is stored, and setting null only unregisters. Reusing a name already in the
        /// cache throws.
        /// </summary>
        [ZendazoProperty("name", RegistryName = "drawable")]
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != null)
                {
                    LoadContext.DrawableCache.Remove(_name);
                }
                _name = value;
                if (_name != null)
                {
                    if (LoadContext.DrawableCache.ContainsKey(_name))
                    {
                        throw new Exception("can't not have more than one drawable named: " + _name);
                    }
                    LoadContext.DrawableCache[_name] = this;
                }
            }
        }

        /// <summary>
        /// Node copies this to RenNode.HiddenFromHitTest.
        /// </summary>
        [ZendazoProperty("transparent")]
        public bool Transparent
        {
            get;
            set;
        }

        /// <summary>
        /// Takes the larger of the subclass size and the total padding on each axis. For example, a
        /// 16x16 natural size with padding totals of 20x4 gives 20x16.
        /// </summary>
        public SizeF IntrinsicSize
        {
            get
            {
                if (!_cached_intrinsicsize.HasValue)
                {
                    _cached_intrinsicsize = new SizeF(
                        Math.Max(_IntrinsicSize.Width, _padding.TotalWidth),
                        Math.Max(_IntrinsicSize.Height, _padding.TotalHeight)
                    );
                }
                return _cached_intrinsicsize.Value;
            }
        }

        /// <summary>
        /// The subclass's natural size, read only through IntrinsicSize.
        /// </summary>
        protected abstract SizeF _IntrinsicSize { get; }

        /// <summary>
        /// Walks from loadcontext up through its Parent chain. At each level it checks the cache,
        /// then objects the script registered under "drawable". The first match wins, so a nearer
        /// context shadows its parents. Returns null when no level has the name.
        /// </summary>
        private static Drawable TryGet(LoadContext loadcontext, string name)
        {
            // A null name is rejected here, so the null-conditional trim below always sees a
            // string.
            if (name == null) { throw new ArgumentException("can't be null", "name"); }
            name = name?.Trim();

            while (loadcontext != null)
            {
                Drawable draw;
                if (loadcontext.DrawableCache.TryGetValue(name, out draw))
                {
                    return draw;
                }
                // load it from script if not already loaded
                object o;
                if (loadcontext.ZendazoContext.TryGetObject("drawable", name, out o))
                {
                    return (Drawable)o;
                }
                loadcontext = loadcontext.Parent;
            }
            return null;
        }

        /// <summary>
        /// Resolves an inline drawable string; null or empty gives null. A leading '#' means a
        /// color, read from the text before any '['. Anything else is first looked up whole,
        /// brackets included, as a named drawable, and a hit is returned unchanged. Otherwise the
        /// bracketed modifiers are read and a new image or solid-color drawable is built.
        /// </summary>
        public static Drawable Parse(LoadContext loadcontext, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return null;
            }
            val = val?.Trim();

            Drawable draw;
            Color? color = null;

            if (val[0] == '#')
            {
                int pos = val.IndexOf('[');
                if (pos != -1)
                {
                    color = loadcontext.ParseColor(val.Substring(0, pos));
                }
                else
                {
                    color = loadcontext.ParseColor(val);
                }
            }
            else
            {
                draw = TryGet(loadcontext, val);
                if (draw != null)
                {
                    return draw;
                }
            }

            string gravity = null;
            string underlayColor = null;
            Size? size = null;

            // Modifiers are comma-separated inside brackets: G gravity, C underlay color, S size
            // as WxH. Tracing "icon[Gtopleft,S16x16]": '[' sits at 4, so the 'G' at 5 runs to ','
            // at 13, giving gravity "topleft". The 'S' at 14 runs to ']' at 20, giving size 16x16.
            // The search from 21 returns -1 and the loop ends with val "icon".
            int mpos = val.IndexOf('[');
            string modifierString = null;

            if (mpos != -1)
            {
                modifierString = val;
                // val keeps only the part before the first '[', used as the icon name and in error
                // messages.
                val = val.Substring(0, mpos);
                while (mpos != -1)
                {
                    ++mpos;
                    // Each modifier runs up to the next ',' or ']'. Its first character picks the
                    // kind, and the rest is the value.
                    int epos = modifierString.IndexOfAny(new[] {',', ']'}, mpos);
                    if (epos != -1)
                    {
                        if (modifierString[mpos] == 'G')
                        {
                            ++mpos;
                            gravity = modifierString.Substring(mpos, epos - mpos);
                        }
                        else if (modifierString[mpos] == 'C')
                        {
                            ++mpos;
                            underlayColor = modifierString.Substring(mpos, epos - mpos);
                        }
                        else if (modifierString[mpos] == 'S')
                        {
                            ++mpos;
                            // The value is split on its first 'x'. A non-numeric part makes
                            // Convert.ToInt32 throw, and a missing 'x' leaves txt[1] out of range.
                            var txt = modifierString.Substring(mpos, epos - mpos).Split(new[] {'x'}, 2);
                            size = new Size(Convert.ToInt32(txt[0]), Convert.ToInt32(txt[1]));
                        }
                        else
                        {
                            throw new Exception("invalid modifier " + modifierString[mpos] + " on inline image drawable: " + val);
                        }
                    }
                    mpos = epos;
                }
            }

            // With no color this is an image drawable, whose underlay defaults to white.
            if (color == null)
            {
                draw = new ImageDrawable(loadcontext)
                {
                    Image = loadcontext.GetIcon(val),
                    MyColor = underlayColor != null ? loadcontext.ParseColor(underlayColor) : ColorCache.White,
                };
                if (gravity != null)
                {
                    ((ImageDrawable)draw).Gravity = gravity;
                }
                if (size != null)
                {
                    ((ImageDrawable)draw)._setsize = size.Value;
                }
            }
            else
            {
                // Color case; any C modifier is ignored here.
                draw = new SolidColorDrawable(loadcontext)
                {
                    MyColor = color.Value,
                };
                if (gravity != null)
                {
                    ((SolidColorDrawable)draw).Gravity = gravity;
                }
                if (size != null)
                {
                    ((SolidColorDrawable)draw)._setsize = size.Value;
                }
            }

            return draw;
        }
    }

    /// <summary>
    /// Image drawable with a two-color vertex gradient, an optional explicit size, a gravity for
    /// placement and a gradient direction. Color1 and Color2 are public fields; left at their
    /// defaults they have alpha 0.
    /// </summary>
    public class BaseImageDrawable : Drawable
    {
        public Icon Image;
        public Color Color1;
        public Color Color2;

        private SizeF _size;
        /// <summary>
        /// Defaults: direction code 2, centered placement.
        /// </summary>
        private int _direction = 2;
        private string _gravity = "middlecenter";

        public BaseImageDrawable(LoadContext loadcontext) : base(loadcontext)
        {
        }

        /// <summary>
        /// Image path from script. LoadImage reads it only while Image is still null, so an Image
        /// assigned directly (as Parse does) takes precedence.
        /// </summary>
        [ZendazoProperty("image", Required = true)]
        public string __brooonly_Image
        {
            get;
            set;
        }

        /// <summary>
        /// Natural size plus margin, using the explicit size when one was set (non-zero) or else
        /// the image size. Example: a 24x24 image with margin totals 4x2 gives 28x26, and an
        /// explicit 10x10 gives 14x12.
        /// </summary>
        protected override SizeF _IntrinsicSize
        {
            get
            {
                LoadImage();
                if (_size == SizeF.Empty)
                {
                    return new SizeF(
                        (Image == null ? 0 : Image.Size.Width) + _margin.TotalWidth,
                        (Image == null ? 0 : Image.Size.Height) + _margin.TotalHeight
                    );
                }
                else
                {
                    return new SizeF(_size.Width + _margin.TotalWidth, _size.Height + _margin.TotalHeight);
                }
            }
        }

        [ZendazoProperty("size")]
        public SizeF _setsize
        {
            set { _size = value; }
        }

        /// <summary>
        /// Write-only; accepts only the eight listed pairs and keeps the first digit as the
        /// direction code. Any other value throws. Node reads the code to assign the two colors to
        /// the quad's vertices.
        /// </summary>
        [ZendazoProperty("direction")]
        public string Direction
        {
            set
            {
                switch (value)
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
                    default:
                        throw new Exception("invalid direction '" + value + "' -- pass '1-9', '2-8', '3-7', etc...");
                }
            }
        }

        /// <summary>
        /// Lowercases the value, then accepts only the 17 listed names and throws on anything else.
        /// Null is kept as null. Show's switch has no case for null or "fill", so both leave the
        /// image stretched over the whole rectangle inside the margin.
        /// </summary>
        [ZendazoProperty("gravity")]
        public string Gravity
        {
            set
            {
                _gravity = value;
                if (_gravity != null)
                {
                    _gravity = _gravity.ToLower();
                    switch (_gravity)
                    {
                        case "topleft": break;
                        case "topcenter": break;
                        case "topright": break;
                        case "middleleft": break;
                        case "middlecenter": break;
                        case "middleright": break;
                        case "bottomleft": break;
                        case "bottomcenter": break;
                        case "bottomright": break;
                        case "filltop": break;
                        case "fillmiddle": break;
                        case "fillbottom": break;
                        case "fillleft": break;
                        case "fillcenter": break;
                        case "fillright": break;
                        case "fill": break;
                        case "tiled": break;
                        default:
                            throw new Exception("invalid gravity value: " + value);
                    }
                }
            }
        }

        /// <summary>
        /// Loads lazily and only once; both _IntrinsicSize and CreateNode call it. Tiled gravity
        /// uses the file loader with extra arguments, paths beginning "~/" load from file, and any
        /// other name goes through GetIcon.
        /// </summary>
        private void LoadImage()
        {
            if (Image == null)
            {
                if (_gravity == "tiled")
                {
                    Image = LoadContext.GetIconFromFile(__brooonly_Image, NullSize.Null, true);
                }
                else if (__brooonly_Image.StartsWith("~/"))
                {
                    Image = LoadContext.GetIconFromFile(__brooonly_Image);
                }
                else
                {
                    Image = LoadContext.GetIcon(__brooonly_Image);
                }
            }
        }

        /// <summary>
        /// The image must be loaded first because Node reads Image.Texture in its constructor.
        /// </summary>
        public override DrawNode CreateNode(Widget w)
        {
            LoadImage();

            return new Node(this, w);
        }

        /// <summary>
        /// One RenNode quad per widget. The constructor fixes texture, sampling and vertex colors;
        /// Show sets position, size, UVs and depth.
        /// </summary>
        public class Node : DrawNode
        {
            private RenNode _op;
            private BaseImageDrawable _spec;

            public Node(BaseImageDrawable spec, Widget w) : base(spec)
            {
                _spec = spec;

                byte a1 = spec.Color1.A;
                byte a2 = spec.Color2.A;

                // Linear blending is chosen only when both alphas are equal and either fully
                // opaque or fully transparent. Alphas of 255 and 128, for example, give sRGB
                // blending.
                bool linear_color = (a1 == a2 && (a1 == 255 || a1 == 0));

                uint color1 = OGLColor.ToOGL(spec.Color1, linear_color);
                uint color2 = OGLColor.ToOGL(spec.Color2, linear_color);

                _op = new RenNode(w);
                _op.HiddenFromHitTest = spec.Transparent;

                _op.BlendColorspace = linear_color ? BlendColorspace.Linear : BlendColorspace.SRgb;

                // Four vertices whose positions and texture coordinates Show fills in through
                // RenNodeHelper.
                _op.Vertexes = new Vertex[4];
                _op.VertexesFilled = 4;

                _op.Texture = spec.Image.Texture.Id;

                // Non-tiled images keep the image's smoothing and do not wrap. Tiled images turn
                // wrapping on so that UVs above 1 from Show repeat the texture.
                if (spec._gravity != "tiled")
                {
                    _op.SmoothTexture = (spec.Image.Smooth ? Tri.Yes : Tri.No);
                    _op.WrapTexture = Tri.No;
                }
                else
                {
                    _op.SmoothTexture = Tri.No;
                    _op.WrapTexture = Tri.Yes;
                }

                // Even codes split the four vertices into two pairs of color1 and color2. Odd
                // codes put color1 and color2 on opposite vertices and a midpoint color on the
                // other two.
                switch (spec._direction)
                {
                    case 2:
                        _op.Vertexes[0].c = color1;
                        _op.Vertexes[1].c = color1;
                        _op.Vertexes[2].c = color2;
                        _op.Vertexes[3].c = color2;
                        break;

                    case 4:
                        _op.Vertexes[0].c = color1;
                        _op.Vertexes[1].c = color2;
                        _op.Vertexes[2].c = color2;
                        _op.Vertexes[3].c = color1;
                        break;

                    case 6:
                        _op.Vertexes[0].c = color2;
                        _op.Vertexes[1].c = color1;
                        _op.Vertexes[2].c = color1;
                        _op.Vertexes[3].c = color2;
                        break;

                    case 8:
                        _op.Vertexes[0].c = color2;
                        _op.Vertexes[1].c = color2;
                        _op.Vertexes[2].c = color1;
                        _op.Vertexes[3].c = color1;
                        break;

                    default:
                        uint colorm;
                        // Equal colors reuse color1 instead of averaging.
                        if (spec.Color1 == spec.Color2)
                        {
                            colorm = color1;
                        }
                        else
                        {
                            // Averages each channel with rounding. Red (255,255,0,0) and blue
                            // (255,0,0,255) give (255,128,0,128), since 127.5 rounds to the even
                            // 128.
                            var a = (byte)Math.Round((spec.Color1.A + spec.Color2.A) / 2.0f);
                            var r = (byte)Math.Round((spec.Color1.R + spec.Color2.R) / 2.0f);
                            var g = (byte)Math.Round((spec.Color1.G + spec.Color2.G) / 2.0f);
                            var b = (byte)Math.Round((spec.Color1.B + spec.Color2.B) / 2.0f);

                            colorm = OGLColor.ToOGL(Color.FromArgb(a, r, g, b), linear_color);
                        }

                        // Only 1, 3, 7 and 9 reach here, because the Direction setter allows no
                        // other odd codes.
                        switch (spec._direction)
                        {
                            case 1:
                                _op.Vertexes[0].c = color1;
                                _op.Vertexes[1].c = colorm;
                                _op.Vertexes[2].c = color2;
                                _op.Vertexes[3].c = colorm;
                                break;
                            case 7:
                                _op.Vertexes[0].c = colorm;
                                _op.Vertexes[1].c = color2;
                                _op.Vertexes[2].c = colorm;
                                _op.Vertexes[3].c = color1;
                                break;
                            case 9:
                                _op.Vertexes[0].c = color2;
                                _op.Vertexes[1].c = colorm;
                                _op.Vertexes[2].c = color1;
                                _op.Vertexes[3].c = colorm;
                                break;
                            case 3:
                                _op.Vertexes[0].c = colorm;
                                _op.Vertexes[1].c = color1;
                                _op.Vertexes[2].c = colorm;
                                _op.Vertexes[3].c = color2;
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
            /// Attaches to parent on every call, then fits the margin and image size to the pixel
            /// grid at the engine scale. It shrinks the rectangle by the margin and then places the
            /// quad by gravity.
            /// </summary>
            public override void Show(RenNode parent, float x, float y, float w, float h, float z)
            {
                Rebase(parent);

                var engine = parent.Widget.Engine;

                var scale = engine.ScaleFactor;

                var image = _spec.Image;

                var margin = _spec._margin.GridFitClosest(scale);
                var size = _spec.Image.Size.GridFitClosest(scale);

                float u1 = image.U1, u2 = image.U2, v1 = image.V1, v2 = image.V2;

                // Example: a 100x40 rectangle at (0,0) with left 2, top 1 and margin totals 4x2
                // becomes 96x38 at (2,1). Under middlecenter with a 16x16 image it lands at
                // (42,12), size 16x16.
                w -= margin.TotalWidth;
                h -= margin.TotalHeight;

                x += margin.Left;
                y += margin.Top;

                // Centered axes are snapped with engine.GridFitClosest; right and bottom edges are
                // computed from already-fitted values without another snap.
                switch (_spec._gravity)
                {
                    case "topleft":
                        {
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "topcenter":
                        {
                            x = engine.GridFitClosest(x + (w - size.Width) / 2);
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "topright":
                        {
                            x = x + w - size.Width;
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "middleleft":
                        {
                            y = engine.GridFitClosest(y + (h - size.Height) / 2);
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "middlecenter":
                        {
                            x = engine.GridFitClosest(x + (w - size.Width) / 2);
                            y = engine.GridFitClosest(y + (h - size.Height) / 2);
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "middleright":
                        {
                            x = x + w - size.Width;
                            y = engine.GridFitClosest(y + (h - size.Height) / 2);
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "bottomleft":
                        {
                            y = y + h - size.Height;
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "bottomcenter":
                        {
                            x = engine.GridFitClosest(x + (w - size.Width) / 2);
                            y = y + h - size.Height;
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    case "bottomright":
                        {
                            x = x + w - size.Width;
                            y = y + h - size.Height;
                            w = size.Width;
                            h = size.Height;
                        }
                        break;
                    // The fill variants keep one axis at full length and size and place only the
                    // other.
                    case "filltop":
                        {
                            h = size.Height;
                        }
                        break;
                    case "fillmiddle":
                        {
                            y = engine.GridFitClosest(y + (h - size.Height) / 2);
                            h = size.Height;
                        }
                        break;
                    case "fillbottom":
                        {
                            y = y + h - size.Height;
                            h = size.Height;
                        }
                        break;
                    case "fillleft":
                        {
                            w = size.Width;
                        }
                        break;
                    case "fillcenter":
                        {
                            x = engine.GridFitClosest(x + (w - size.Width) / 2);
                            w = size.Width;
                        }
                        break;
                    case "fillright":
                        {
                            x = x + w - size.Width;
                            w = size.Width;
                        }
                        break;
                    // Scales the texture range so the image repeats across the area. A 100-wide
                    // area with a 25-wide image gives u2 = 4, while u1 and v1 stay at the image's
                    // origin.
                    case "tiled":
                        {
                            u2 = w / size.Width;
                            v2 = h / size.Height;
                        }
                        break;
                }

                RenNodeHelper.SetRectangle(_op, x, y, w, h);
                RenNodeHelper.SetRectangleTexture(_op, u1, v1, u2, v2);

                _op.ExtraZ = z;

                // Flags the node's geometry as changed after its vertices and depth were rewritten
                // above.
                _op.MarkDirtyGeometry();
            }

            /// <summary>
            /// A null parent detaches the quad from whatever parent it has, if any; a non-null
            /// parent gets the quad added.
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
}
