/*
 * Renders a text label as textured quads. Script and style values flow into a ComplexTextLayout;
 * OnMeasure lays the text out against the offered size, and OnLayout realigns it into the final
 * box and writes one vertex batch per glyph texture. Explicit property values are copied into the
 * layout in _Update, while OnStylePropertyChanged fills in only the properties that were never set
 * explicitly. OnLayout also builds drop-shadow copies, underline quads, a fade at a horizontally
 * clipped edge, and per-region hit boxes, which the hover, cursor and click handlers later search.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Zendazo.Runtime;
using Fontagoo;
using Base;
using Zendazo;

namespace QuameRio
{
	/// <summary>
	/// Widget that owns one ComplexTextLayout and turns its result into RenNodes under its own self
	/// node. Text with named regions makes parts of the label hoverable and clickable, rather than
	/// the label as a whole.
	/// </summary>
	public class LabelBase : Widget
	{
		/// <summary>
		/// Holds the text, default format, alignment, wrapping, line limits and cached layout;
		/// OnMeasure and OnLayout both work on this one object.
		/// </summary>
		Fontagoo.ComplexTextLayout        _ctl;
		string                            _font;
		StringZendazoProperty                _fontprop;
		StringZendazoProperty                _textprop;
		/// <summary>
		/// Last color name parsed into _textcolor, kept so that an unchanged name skips ParseColor
		/// and the format rebuild.
		/// </summary>
		string                            _textcolorname;
		Color                             _textcolor;
		StringZendazoProperty                _textcolorprop;
		IntZendazoProperty                   _maxlinesprop;
		IntZendazoProperty                   _extralinespacingprop;
		bool                              _underline;
		BoolZendazoProperty                  _underlineprop;
		BoolZendazoProperty                  _formattedprop;
		BoolZendazoProperty                  _hasregionsprop;
		StringZendazoProperty                _alignmentprop;
		/// <summary>
		/// Current alignment, kept so OnStylePropertyChanged can compare and skip SetAlignment when
		/// the style value is unchanged.
		/// </summary>
		protected ContentAlignment        _alignment = ContentAlignment.MiddleLeft;
		protected bool                    _allcaps;
		BoolZendazoProperty                  _allcapsprop;
		BoolZendazoProperty                  _wrapprop;
		string                            _dropshadowcolorname;
		Color                             _dropshadowcolor;
		StringZendazoProperty                _dropshadowcolorprop;
		/// <summary>
		/// Shadow offset in layout units; an empty point means no shadow. Measuring adds it to the
		/// padding, and OnLayout shrinks the text area by it.
		/// </summary>
		PointF                            _dropshadow;
		PointFZendazoProperty                _dropshadowprop;
		/// <summary>
		/// Whether the last measure reported vertical clipping; a change triggers _NotifyChanged
		/// and is exposed through property_clipped_bottom.
		/// </summary>
		bool															_clippedbottom;

		/// <summary>
		/// Set at the end of each OnLayout when any glyph carried a region name; it switches hover,
		/// cursor and click handling to per-region behaviour.
		/// </summary>
		bool															_hasregions;
		/// <summary>
		/// When true, OnClickArgs keeps the click blocked even if no region was hit.
		/// </summary>
		protected bool                    _forceregions;
		
		// Update thread-only.
		Dictionary<uint, RenNode>         _nodes;
		/// <summary>
		/// Region name to FontRegion, with hit boxes in layout coordinates; cleared and rebuilt by
		/// each OnLayout.
		/// </summary>
		Dictionary<string, FontRegion>    _regionDict;
		/// <summary>
		/// Name of the region under the pointer, or null. Glyphs in this region use their hover
		/// color and hover underline at the next layout.
		/// </summary>
		string                            _hoveredRegion;

		/// <summary>
		/// Creates the layout with no default format and no text, so the label measures as zero
		/// size until a font is known. SetAlignment then applies the MiddleLeft default over the
		/// Left/Top given here. The scale subscription is removed again in _Dispose.
		/// </summary>
		public LabelBase(Engine engine, LoadContext loadcontext, string widgettype) : base(engine, loadcontext, widgettype)
		{
			EnsureSelfNode();

			_ctl = new Fontagoo.ComplexTextLayout(Engine.FontEngine, null, Fontagoo.HorizontalTextAlignment.Left, Fontagoo.VerticalTextAlignment.Top);
			_ctl.WrapLines = false;
			SetAlignment(_alignment);
			engine.ScaleFactorChanged += ScaleChanged;
		}

		/// <summary>
		/// The cached layout is in pixels, so a scale change must discard it and mark the widget
		/// dirty to get a fresh measure.
		/// </summary>
		void ScaleChanged()
		{
			_ctl.ClearCachedLayout();
			Dirty();
		}
		
		/// <summary>
		/// Removing the handler matters: otherwise the engine's event would keep this label
		/// reachable and call ScaleChanged after disposal.
		/// </summary>
		protected override void _Dispose ()
		{
			base._Dispose ();
			_fontprop.Dispose();
			_textprop.Dispose();
			_textcolorprop.Dispose();
			_maxlinesprop.Dispose();
			_extralinespacingprop.Dispose();
			_underlineprop.Dispose();
			_formattedprop.Dispose();
			_hasregionsprop.Dispose();
			_alignmentprop.Dispose();
			_allcapsprop.Dispose();
			_wrapprop.Dispose();
			_dropshadowcolorprop.Dispose();
			_dropshadowprop.Dispose();

			Engine.ScaleFactorChanged -= ScaleChanged;
		}
		
		/// <summary>
		/// Script-facing setters only store the value in the property wrapper; _Update later picks
		/// it up through IfDirtyDoClean and applies it to the layout.
		/// </summary>
		[ZendazoProperty("font", Type = typeof(string))]
		public object __fontprop { set { _fontprop.Set(this, value); } }

		[ZendazoProperty("text", Type = typeof(string))]
		public object __textprop { set { _textprop.Set(this, value); } }

		/// <summary>
		/// Returns the raw stored value, not the trimmed or upper-cased text held by _ctl.
		/// </summary>
		public string property_text
		{
			get { return _textprop.Value; }
			set { _textprop.Set(this, value); }
		}
		
		[ZendazoProperty("color", Type = typeof(string))]
		public object __textcolorprop { set { _textcolorprop.Set(this, value); } }
		
		[ZendazoProperty("maxlines", Type = typeof(int))]
		public object __maxlinesprop { set { _maxlinesprop.Set(this, value); } }

		[ZendazoProperty("extralinespacing", Type = typeof(int))]
		public object __extralinespacingprop { set { _extralinespacingprop.Set(this, value); } }
		
		[ZendazoProperty("underline", Type = typeof(bool))]
		public object __underlineprop { set { _underlineprop.Set(this, value); } }

		[ZendazoProperty("formatted", Type = typeof(bool))]
		public object __formattedprop { set { _formattedprop.Set(this, value); } }
		
		[ZendazoProperty("hasregions", Type = typeof(bool))]
		public object __hasregionsprop { set { _hasregionsprop.Set(this, value); } }
		
		[ZendazoProperty("alignment", Type = typeof(string))]
		public object __alignmentprop { set { _alignmentprop.Set(this, value); } }
		
		[ZendazoProperty("allcaps", Type = typeof(bool))]
		public object __allcapsprop { set { _allcapsprop.Set(this, value); } }
		
		[ZendazoProperty("wrap", Type = typeof(bool))]
		public object __wrapprop { set { _wrapprop.Set(this, value); } }
		
		[ZendazoProperty("dropshadowcolor", Type = typeof(string))]
		public object __dropshadowcolorprop { set { _dropshadowcolorprop.Set(this, value); } }
		
		[ZendazoProperty("dropshadow", Type = typeof(PointF))]
		public object __dropshadowprop { set { _dropshadowprop.Set(this, value); } }

		/// <summary>
		/// Rebuilds the layout's default format from the current font name, text color and
		/// underline flag. While _font is null it does nothing, so DefaultFormat can stay null and
		/// OnMeasure reports zero size. A font name that GetFont cannot resolve still produces a
		/// format, with a null font.
		/// </summary>
		void UpdateDefaultTextFormat()
		{
			if (_font != null)
			{
				FontSource source = _engine.FontSource;
				
				TextFont font = _engine.GetFont(_font);
				
				uint color   = OGLColor.ToOGL(_textcolor, true);
				
				_ctl.DefaultFormat = new ComplexZendazoTextFormat(_loadcontext, source, font==null ? null : font.Font, color, true, _underline, false);
			}
		}

		/// <summary>
		/// Splits the combined alignment into the layout's horizontal and vertical parts. A value
		/// matched by no case leaves _ctl's alignment as it was but is still stored in _alignment.
		/// </summary>
		void SetAlignment(ContentAlignment alignment)
		{
			switch (alignment)
			{
				case ContentAlignment.BottomCenter:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Center;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Bottom;
					break;
				case ContentAlignment.BottomJustify:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Justify;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Bottom;
					break;
				case ContentAlignment.BottomLeft:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Left;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Bottom;
					break;
				case ContentAlignment.BottomRight:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Right;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Bottom;
					break;
				case ContentAlignment.MiddleCenter:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Center;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Middle;
					break;
				case ContentAlignment.MiddleJustify:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Justify;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Middle;
					break;
				case ContentAlignment.MiddleLeft:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Left;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Middle;
					break;
				case ContentAlignment.MiddleRight:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Right;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Middle;
					break;
				case ContentAlignment.TopCenter:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Center;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Top;
					break;
				case ContentAlignment.TopJustify:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Justify;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Top;
					break;
				case ContentAlignment.TopLeft:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Left;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Top;
					break;
				case ContentAlignment.TopRight:
					_ctl.HorizontalTextAlignment = HorizontalTextAlignment.Right;
					_ctl.VerticalTextAlignment   = VerticalTextAlignment.Top;
					break;
			}
			
			_alignment = alignment;
		}

		/// <summary>
		/// Sizes the label as text extent plus padding plus grid-fitted shadow offset. For example,
		/// with mw.Span 100, total horizontal padding 10 and shadow X 2, the text may use
		/// ConvertToPixels(88), and a text width of 60 gives a measured width of 72 before
		/// Mezz.Resolve.
		/// </summary>
		protected override void OnMeasure(Mezz mw, Mezz mh, RectangleF clip)
		{
			Padding p = GetPadding();
			
			Engine en = Engine;
			float xpadding = p.TotalWidth + en.GridFitClosest(_dropshadow.X);
			float ypadding = p.TotalHeight + en.GridFitClosest(_dropshadow.Y);
			
			SizeF size;
			
			bool clip_notify = false;

			// With no default format or no text, nothing is laid out; any earlier clipped state is
			// cleared so listeners see the change.
			if (_ctl.DefaultFormat == null || String.IsNullOrEmpty(_ctl.Text))
			{
				size = new SizeF(0, 0);

				if(this._clippedbottom)
				{
					this._clippedbottom = false;
					clip_notify = true;
				}
			}
			else
			{
				// A span of float.MaxValue means unconstrained, which maps to the layout's maximum
				// rather than to a pixel conversion of an infinite size.
				_ctl.WidthAvailable  = mw.Span<float.MaxValue ? en.ConvertToPixels(mw.Span - xpadding) : Fontagoo.ComplexTextLayout.MaxLayoutWidth;
				_ctl.HeightAvailable = mh.Span<float.MaxValue ? en.ConvertToPixels(mh.Span - ypadding) : Fontagoo.ComplexTextLayout.MaxLayoutHeight;
				
				ComplexTextLayoutResult layout_result = _ctl.Layout();
				
				size = new SizeF(en.ConvertFromPixels(layout_result.WidthConsumed), en.ConvertFromPixels(layout_result.HeightConsumed));

				// Only a change in clipping is reported, so repeated measures with the same result
				// do not fire notifications.
				if (layout_result.VerticallyClipped != _clippedbottom)
				{
					_clippedbottom = layout_result.VerticallyClipped;
					clip_notify = true;
				}
			}

			if (clip_notify) { _NotifyChanged(); }

			// Clamped at zero in case negative values would otherwise reach Mezz.Resolve.
			SetMeasureSize(Mezz.Resolve(Math.Max(size.Width  + xpadding, 0), mw, Engine),
			               Mezz.Resolve(Math.Max(size.Height + ypadding, 0), mh, Engine));
		}
		
		/// <summary>
		/// Returns the one RenNode used for a texture, reusing it across layouts. An array smaller
		/// than the requested capacity is replaced and its fill count reset. The smoothing, wrap,
		/// premultiply and alpha-mask flags are set only when the node is first created and are not
		/// updated for an existing node.
		/// </summary>
		RenNode GetRenNodeForTextureId(uint textureId, int maxVertexCount, Tri smoothTexture, Tri wrapTexture, Tri premultiplied, bool alphaMaskOnly)
		{
			RenNode node;
			
			if (_nodes.TryGetValue(textureId, out node))
			{
				if (node.Vertexes.Length < maxVertexCount)
				{
					node.Vertexes = new Vertex[maxVertexCount];
					node.VertexesFilled = 0;
				}
			}
			else
			{
				node = new RenNode(this);
				_nodes[textureId] = node;
				
				node.Vertexes = new Vertex[maxVertexCount];
				node.Texture = textureId;
				node.SmoothTexture = smoothTexture;
				node.WrapTexture = wrapTexture;
				node.Premultiplied = premultiplied;
				node.AlphaMaskOnly = alphaMaskOnly;
			}
			
			return node;
		}
		
		/// <summary>
		/// Realigns the measured text into the final rectangle and rebuilds all geometry. Each
		/// glyph becomes a four-vertex quad in the node for its texture; underline quads go into
		/// the same nodes, and region hit boxes are collected along the way. Shadow duplication and
		/// pruning of empty nodes come last.
		/// </summary>
		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
			
			Engine engine = Engine;
			GlyphTextureCache glyphCache = engine.GlyphTextureCache;
			
			Padding p = GetPadding();
			
			// On later passes the nodes are kept and only their fill counts reset, so arrays are
			// overwritten in place and nodes left empty can be pruned at the end.
			if (_nodes == null)
			{
				_nodes = new Dictionary<uint, RenNode>();
				_regionDict = new Dictionary<string, FontRegion>();
			}
			else
			{
				foreach (RenNode node in _nodes.Values)
					node.VertexesFilled = 0;
				
				_regionDict.Clear();
			}
			
			int xoffset = engine.ConvertToPixels(_dropshadow.X);
			int yoffset = engine.ConvertToPixels(_dropshadow.Y);
			uint shadowcolor = OGLColor.ToOGL(_dropshadowcolor, true);

			x += p.Left;
			y += p.Top;
			w -= p.TotalWidth;
			h -= p.TotalHeight;

			// The text area excludes both the padding and the shadow offset, so text plus shadow
			// fits inside the box.
			ComplexTextLayoutResult layoutResult = _ctl.Realign(engine.ConvertToPixels(w) - xoffset, engine.ConvertToPixels(h) - yoffset);
				
			// Four vertexes per glyph quad, and room for two quads per underline because color
			// changes can split one underline. For example, 10 glyphs and 1 underline give (10 +
			// 2) * 4 = 48 vertexes.
			int glyphVertexCount = (layoutResult.GlyphCount + layoutResult.UnderlineCount * 2) * 4;
			
			Dictionary<uint,int> shadowVertexStarts = null;
			
			if (!_dropshadow.IsEmpty)
			{
				// Worst case is all glyphs from the same atlas, so just allocate double space.
				
				glyphVertexCount *= 2;
				// Records, per texture, the index where this pass's vertexes start, so only they
				// are copied as shadow later.
				shadowVertexStarts = new Dictionary<uint, int>();
			}
			
			// Layout coordinates are pixel values divided by this scale.
			float    scale            = (float)engine.FontEngine.Scale;
			
			// Positions below are 26.6 fixed point (64ths of a pixel), so a shadow X of 2 pixels
			// becomes 128.
			int      shadowXDocOffset = xoffset << 6;

			// Right edge of the content box, used for the fade and cut at horizontal clipping.
			float    totalRight       = x + w;
			// Only created when at least one underline exists; every use below goes through ?. so
			// no underline work is done otherwise.
			Underliner underliner = (layoutResult.UnderlineCount > 0 ? new Underliner(engine) : null);
			
			foreach (ComplexTextLayoutLine line in layoutResult.Lines)
			{
				// Document position.
				
				int docX64       = line.XOffset64ths      + shadowXDocOffset;
				int docY         = line.AlignedYOffset    + yoffset;
				// Glyphs that start beyond this limit, in 64ths, are not drawn; it is the smaller
				// of the consumed layout width and the line's own width.
				int docXRight64  = docX64 + Math.Min(layoutResult.WidthConsumed << 6, line.Width64ths);
				int baseParlineDisplay = line.Baseline;
				
				// Top of this line in layout coordinates, used for underlines and region boxes.
				float    parlineDisplayf = y + docY / scale;
				
				// Display position.
				RenNode node = null;
				// Fallback for glyphs whose format lookup fails, so one bad glyph does not stop
				// the line.
				ComplexTextFormat lastFormat = _ctl.DefaultFormat;
				
				// Texture coordinates of a single solid pixel in the most recent texture, used to
				// draw underlines as flat color in that texture's node.
				float solidU = 0, solidV = 0;
				
				foreach (ComplexTextRun run in line.Runs)
				{
					ComplexTextRun.RunType runType = run.Type;
					
					// Only character and embed runs emit glyphs; any other run type just moves the
					// pen by its total advance.
					if (runType == ComplexTextRun.RunType.Chars || runType == ComplexTextRun.RunType.Embed)
					{
						ComplexTextFormat format = null;
						
						int glyphDocX = docX64;
						
						foreach (Glyph glyph in run.ShapedGlyphs)
						{
							format = run.FormatForVisualIndex((int) glyph.Cluster);
							
							if (format == null)
							{
								Log.WriteError(String.Format("Glyph with null text format! {0}", glyph));
								format = lastFormat;
							}
							
							lastFormat = format;
							
							// Default to transparent pixels at (0, 0).
							uint textureId       = 0;
							
							int  bitmapOriginX   = 0;
							int  bitmapOriginY   = 0;
							
							int  bitmapWidth     = 0;
							int  bitmapHeight    = 0;
							
							float tex1x          = 0;
							float tex1y          = 0;
							float tex2x          = 0;
							float tex2y          = 0;
							
							// A subset of cases for triviality checks.
							
							Tri smoothTexture    = Tri.No;
							Tri wrapTexture      = Tri.No;
							Tri premultiplied    = Tri.No;
							
							bool alphaMaskOnly = true;
							
							int glyphBitmapLeftGlyph = glyphDocX;
							
							// Placeholders that are not icons take up their advance but draw
							// nothing and add no region box.
							if (glyph.IsPlaceholder)
							{
								Icon iconBox = glyph.PlaceholderObject as Icon;

								if (iconBox == null)
								{
									glyphDocX += glyph.Advance64ths;
									continue;
								}

								DeviceTexture dt = iconBox.Texture;
								
								// Probe is close but not exact.
								bitmapOriginX   = (int)Math.Floor((glyph.Advance64ths / 64f - iconBox.Size.Width * scale) / 2f);
								bitmapOriginY   = (int)Math.Ceiling(iconBox.Size.Height * scale);

								bitmapWidth     = (int)Math.Round(iconBox.Size.Width * scale,  MidpointRounding.AwayFromZero);
								bitmapHeight    = (int)Math.Round(iconBox.Size.Height * scale, MidpointRounding.AwayFromZero);

								tex1x = iconBox.U1;
								tex1y = iconBox.V1;
								tex2x = iconBox.U2;
								tex2y = iconBox.V2;
							
								solidU = dt.SingleSolidPixelU;
								solidV = dt.SingleSolidPixelV;
							
								textureId = dt.Id;

								if (iconBox.Smooth) smoothTexture = Tri.Yes;
								if (iconBox.Wrap) wrapTexture = Tri.Yes;
								if (iconBox.Premultiplied) premultiplied = Tri.Yes;
								
								alphaMaskOnly = false;
							}
							else
							{
								// Adding 4/64 and masking with 0x38 rounds the pen to the nearest
								// eighth of a pixel. For example, pen 70 becomes 74, giving
								// sub-pixel offset 8 and whole pixel 74 >> 6 = 1. The offset is
								// set on the glyph before the cache lookup.
								glyphBitmapLeftGlyph += glyph.OffsetX64ths + 4;
								
								glyph.SubPixelOffset64ths = glyphBitmapLeftGlyph & 0x38;
								
								GlyphTextureInfo ti = glyphCache.GetCachedTextureInfo(glyph);
								
								// A glyph not in the cache keeps texture 0 and zero size, so it
								// draws nothing but still advances and can still add a region box.
								if (ti != null)
								{
									FontTexture tex = ti.Texture;
								
									bitmapOriginX = ti.BitmapLeft;
									bitmapOriginY = ti.BitmapTop;
								
									bitmapWidth   = ti.BitmapWidth;
									bitmapHeight  = ti.BitmapHeight;
								
									tex1x         = ti.U1;
									tex1y         = ti.V1;
									tex2x         = ti.U2;
									tex2y         = ti.V2;
								
									solidU = tex.SingleSolidPixelU;
									solidV = tex.SingleSolidPixelV;
								
									textureId = tex.Id;
								}
							}

							// Zero-size bitmaps such as spaces produce no quad and take no node.
							if (bitmapWidth > 0 && bitmapHeight > 0)
							{
								node = GetRenNodeForTextureId(textureId, glyphVertexCount, smoothTexture, wrapTexture, premultiplied, alphaMaskOnly);
								
								// Set only the first time a texture appears in this pass, so it
								// marks the start of all of that texture's vertexes.
								if (shadowVertexStarts != null && !shadowVertexStarts.ContainsKey(textureId))
								{
									// Initialize to 0 start for first glyph.
									shadowVertexStarts[textureId] = node.VertexesFilled;
								}
								
								// Leaves this run's glyph loop; the glyph's advance and region box
								// are skipped as well.
								if (glyphBitmapLeftGlyph > docXRight64)
									break;
								
								int bitmapXDoc = (glyphBitmapLeftGlyph >> 6) + bitmapOriginX;
								int bitmapXRight = bitmapXDoc + bitmapWidth;
								
								// Bitmap top in pixels: line offset plus baseline, minus the
								// bitmap's top bearing and the glyph's vertical offset.
								int bitmapYDoc = docY + baseParlineDisplay - bitmapOriginY - glyph.OffsetY;
								int bitmapYBottom = bitmapYDoc + bitmapHeight;
								
								float bitmapLeft  = x + bitmapXDoc  / scale;
								float bitmapTop   = y + bitmapYDoc  / scale;
								float bitmapRight = x + bitmapXRight / scale;
								float bitmapBottom = y + bitmapYBottom / scale;

								bool hovered = (_hoveredRegion != null) && (_hoveredRegion == format.Region);

								bool underline = hovered ? format.HoverUnderline : format.Underline;

								uint lcolor = hovered ? format.HoverColor : format.Color;
								uint rcolor = lcolor;

								// When a line overflows the available width, glyphs in the last 32
								// units fade out and a glyph crossing the edge is cut, with its
								// right U scaled to match. For example, with totalRight 200 and a
								// glyph from 180 to 190, the left alpha is a * 20/32 and the right
								// alpha is a * 10/32.
								if(layoutResult.HorizontallyClipped)
								{
									float clip = (float)totalRight - 32f;
									if (line.Width64ths > _ctl.WidthAvailable << 6) {
										if(bitmapLeft > clip || bitmapRight > clip) {
											if (bitmapRight > totalRight) {
												tex2x = tex1x + (tex2x - tex1x) * ((float)totalRight - bitmapLeft) / (bitmapRight - bitmapLeft);
												bitmapRight = (float)totalRight;
											}

											byte a = OGLColor.GetA(lcolor);

											byte la = (byte)(a * Math.Min(1f, Math.Max(0f, (float)(totalRight - bitmapLeft) / 32f)));
											byte ra = (byte)(a * Math.Max(0f,  (float)(totalRight - bitmapRight) / 32f));

											lcolor = OGLColor.SetA(lcolor, la);
											rcolor = OGLColor.SetA(rcolor, ra);
										}
									}
								}
								
								// The underline is added before the glyph quad, using the same
								// edge colors, so a faded glyph gets a matching faded underline.
								if (underline)
									underliner?.Add(bitmapLeft, bitmapRight, lcolor, rcolor, parlineDisplayf, line, node, solidU, solidV);
								
								// Only character runs write a glyph quad; embed glyphs above still
								// reserve a node, mark a shadow start and feed underlines and
								// regions.
								if (run.Type == ComplexTextRun.RunType.Chars)
								{
									Vertex[] vertexes = node.Vertexes;
									int vi = node.VertexesFilled;
								
									// Corners go in the order top-left, top-right, bottom-right,
									// bottom-left; left corners take lcolor and right corners
									// rcolor, so a fade is interpolated across the glyph.
									vertexes[vi + 0].x = bitmapLeft;
									vertexes[vi + 0].y = bitmapTop;
									
									vertexes[vi + 1].x = bitmapRight;
									vertexes[vi + 1].y = bitmapTop;
									
									vertexes[vi + 2].x = bitmapRight;
									vertexes[vi + 2].y = bitmapBottom;
								
									vertexes[vi + 3].x = bitmapLeft;
									vertexes[vi + 3].y = bitmapBottom;

									vertexes[vi].u     = tex1x;
									vertexes[vi].v     = tex1y;
									vertexes[vi].c     = lcolor;
								
									vertexes[vi + 1].u = tex2x;
									vertexes[vi + 1].v = tex1y;
									vertexes[vi + 1].c = rcolor;
								
									vertexes[vi + 2].u = tex2x;
									vertexes[vi + 2].v = tex2y;
									vertexes[vi + 2].c = rcolor;
								
									vertexes[vi + 3].u = tex1x;
									vertexes[vi + 3].v = tex2y;
									vertexes[vi + 3].c = lcolor;
									
									node.VertexesFilled = vi + 4;
									node.MarkDirtyGeometry();
								}
							}

							// Each glyph adds one box spanning its advance and the full line
							// height; a region accumulates boxes across glyphs and lines.
							if (!String.IsNullOrEmpty(format.Region))
							{
								FontRegion fr;
								
								if (!_regionDict.TryGetValue(format.Region, out fr))
								{
									fr = new FontRegion(format.Region);
									_regionDict[format.Region] = fr;
								}
								
								RectangleF r = new RectangleF(x + glyphDocX / 64f / scale, parlineDisplayf, glyph.Advance64ths / 64f / scale, line.Height / scale);
								fr.HitBoxes.Add(r);
							}
							
							glyphDocX += glyph.Advance64ths;
							
							// Without wrapping, the line stops once the pen passes the right
							// limit.
							if (!_ctl.WrapLines && glyphDocX > docXRight64)
								break;
						}
						
						// Extra advance after the run, such as added spacing, extends the hit area
						// of the run's last region, but only if that region already has a box.
						if (run.ExtraXAdvance64ths > 0)
						{
							if (!String.IsNullOrEmpty(format?.Region))
							{
								FontRegion fr;
								
								if (_regionDict.TryGetValue(format.Region, out fr))
								{
									RectangleF r = new RectangleF(x + glyphDocX / 64f / scale, parlineDisplayf, run.ExtraXAdvance64ths / 64f / scale, line.Height / scale);
									fr.HitBoxes.Add(r);
								}
							}
						}
						
						// Moving by the run's total advance keeps the next run in place even when
						// the glyph loop broke early.
						docX64 += run.TotalXAdvance64ths;
					}
					else
					{
						docX64 += run.TotalXAdvance64ths;
					}
				}
			
				// Flushes any underline still open at the end of the line into the last node used
				// on it.
				if (node != null)
				{
					underliner?.End(parlineDisplayf, line, node, solidU, solidV, underliner.Color, underliner.Color);
				}
			}
			
			if (shadowVertexStarts != null)
			{
				float xoffsetf = xoffset / scale;
				float yoffsetf = yoffset / scale;

				foreach (KeyValuePair<uint,int> kvp in shadowVertexStarts)
				{
					uint     textureId           = kvp.Key;
					int      shadowVertexStart   = kvp.Value;
									
					RenNode node;
									
					if (_nodes.TryGetValue(textureId, out node))
					{
						Vertex[] vertexes = node.Vertexes;
						int vi = node.VertexesFilled;
						int nvi = vi;
										
						// Copies this pass's quads to the end of the array, moved back by the
						// shadow offset and keeping their colors, then recolors the originals with
						// the shadow color. The shadow is thus written first and the text after
						// it.
						for (int li = shadowVertexStart; li < vi; li++, nvi++)
						{
							vertexes[nvi].x = vertexes[li].x - xoffsetf;
							vertexes[nvi].y = vertexes[li].y - yoffsetf;
							vertexes[nvi].u = vertexes[li].u;
							vertexes[nvi].v = vertexes[li].v;
							vertexes[nvi].c = vertexes[li].c;
							vertexes[li].c = shadowcolor;
						}
						
						node.VertexesFilled = nvi;
						node.MarkDirtyGeometry();
					}
				}
			}
			
			// Iterates over a copy because entries are removed inside the loop. Nodes that drew
			// nothing this pass are detached and dropped; the rest are attached to the self node
			// again, which also restores them after OnVisibilityChanged detached them.
			foreach (KeyValuePair<uint, RenNode> kvp in _nodes.ToList()) {
				RenNode node = kvp.Value;

				if (node.VertexesFilled == 0) {
					node.Parent?.Remove(node);
					_nodes.Remove(kvp.Key);
				} else {
					node.ExtraZ = BaseThickness;
					Nodes.Self.Add(node);
				}
			}

			// Region-based hover, cursor and click handling follows from whether this layout
			// produced any region.
			_hasregions = (_regionDict.Count > 0);
		}

		public override int ContentThickness
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// Copies explicitly set, dirty properties into the layout and requests a layout on every
		/// call. All-caps is checked first so that a change there re-applies the text even when the
		/// text itself did not change.
		/// </summary>
		protected override void _Update ()
		{
			base._Update ();
			
			RequestLayout();
			
			bool allCapsDirty = false;
			
			if (_allcapsprop.IfDirtyDoClean())
			{
				_allcaps = _allcapsprop.Value;
				allCapsDirty = true;
			}
			
			if (_textprop.IfDirtyDoClean() || allCapsDirty)
			{
				// The text is trimmed before upper-casing. Changing it clears the hover, because
				// region boxes will be rebuilt.
				string text = TextUtils.TrimText(_textprop.Value);
				
				if (_allcaps)
				{
					_ctl.Text = text.ToUpper();
				}
				else
				{
					_ctl.Text = text;
				}
				
				RemoveHovers();
			}
			
			if (_fontprop.IfDirtyDoClean())
			{	_font = _fontprop.Value;
				UpdateDefaultTextFormat();
			}
			
			if (_maxlinesprop.IfDirtyDoClean())
				_ctl.MaxLines = _maxlinesprop.Value;

			if (_formattedprop.IfDirtyDoClean())
				_ctl.IsFormatted = _formattedprop.Value;
			
			if (_underlineprop.IfDirtyDoClean())
			{
				_underline = _underlineprop.Value;
				UpdateDefaultTextFormat();
			}
			
			// Only cleared here; OnClickArgs reads its value directly.
			_hasregionsprop.IfDirtyDoClean();
			
			if (_wrapprop.IfDirtyDoClean())
				_ctl.WrapLines = _wrapprop.Value;
			
			if (_dropshadowprop.IfDirtyDoClean())
				_dropshadow = _dropshadowprop.Value;
			
			if (_alignmentprop.IfDirtyDoClean())
			{
				// ParseAlignment throws on an unknown name, so a bad script value surfaces here.
				SetAlignment(ParseAlignment(_alignmentprop.Value));
			}
			
			if (_extralinespacingprop.IfDirtyDoClean())
				_ctl.ExtraLineSpacing = _extralinespacingprop.Value;
			
			// Not caching _textcolor because comparison will not be worthwhile.
			
			if (_textcolorprop.IfDirtyDoClean())
			{
				// An unchanged name skips ParseColor and the format rebuild.
				string name = _textcolorprop.Value;
				
				if (name != _textcolorname)
				{
					_textcolorname = name;
					_textcolor = _loadcontext.ParseColor(_textcolorname, true);
					
					UpdateDefaultTextFormat();
				}
			}
			
			if (_dropshadowcolorprop.IfDirtyDoClean())
			{
				string name = _dropshadowcolorprop.Value;
				
				if (name != _dropshadowcolorname)
				{
					_dropshadowcolorname = name;
					_dropshadowcolor = _loadcontext.ParseColor(_dropshadowcolorname, true);
				}
			}
		}
		
		/// <summary>
		/// Case-insensitive mapping from names such as "topleft" or "MiddleCenter". Null gives
		/// MiddleLeft, and any other unknown name throws with the value in the message.
		/// </summary>
		ContentAlignment ParseAlignment(string val)
		{
			if (val == null)
				return ContentAlignment.MiddleLeft;
			
			string aval = val.ToLower();
			
			switch (aval)
			{
				case "topleft":
					return ContentAlignment.TopLeft;
				case "topright":
					return ContentAlignment.TopRight;
				case "topcenter":
					return ContentAlignment.TopCenter;
				case "middleleft":
					return ContentAlignment.MiddleLeft;
				case "middleright":
					return ContentAlignment.MiddleRight;
				case "middlecenter":
					return ContentAlignment.MiddleCenter;
				case "bottomleft":
					return ContentAlignment.BottomLeft;
				case "bottomright":
					return ContentAlignment.BottomRight;
				case "bottomcenter":
					return ContentAlignment.BottomCenter;
				case "topjustify":
					return ContentAlignment.TopJustify;
				case "middlejustify":
					return ContentAlignment.MiddleJustify;
				case "bottomjustify":
					return ContentAlignment.BottomJustify;
			}
			
			throw new Exception("invalid content alignment: " + val);
		}
		
		/// <summary>
		/// Once the label is insensitive or no longer hovered, any highlighted region is cleared.
		/// </summary>
		protected override void OnStateChanged ()
		{
			base.OnStateChanged ();
			
			if (!Sensitive || !Hovered)
				RemoveHovers();
		}
		/// <summary>
		/// For each property with no explicit value, reads the style value for the current state.
		/// The layout is updated and a new layout requested only when the value actually differs,
		/// which keeps repeated style notifications cheap.
		/// </summary>
		protected override void OnStylePropertyChanged ()
		{
			base.OnStylePropertyChanged ();
			
			WidgetState state = State;
			
			// We never highlight a box, although we'll highlight regions.
			if (_hasregions)
				state.Unset(WidgetState.Hover, true);
			
			string val;

			if (!_fontprop.IsSet)
			{
				val = Style.GetFont(_styleproperty.Value, state);
				
				if (val != _font)
				{
					_font = val;
					UpdateDefaultTextFormat();
					
					RequestLayout();
				}
			}
			
			// This is not set up as a "normal" Style property, because it
			// needs to avoid actual _textcolor equality tests to save lookups on date fields
			// in OmniListItem.
			
			if (!_textcolorprop.IsSet)
			{
				val = Style.GetColor(_styleproperty.Value, state);
				
				if (_textcolorname != val)
				{
					_textcolorname = val;
					_textcolor = _loadcontext.ParseColor(_textcolorname, true);
					
					UpdateDefaultTextFormat();
					
					RequestLayout();
				}
			}
			
			if (!_dropshadowcolorprop.IsSet)
			{
				val = Style.GetDropShadowColor(_styleproperty.Value, state);
				
				if (_dropshadowcolorname != val)
				{
					_dropshadowcolorname = val;
					_dropshadowcolor = _loadcontext.ParseColor(_dropshadowcolorname, true);

					RequestLayout();
				}
			}
			
			if (!_dropshadowprop.IsSet)
			{
				// The style gives integer offsets, which are converted to the PointF used by
				// measure and layout.
				Point val2 = Style.GetDropShadow(_styleproperty.Value, state);
				
				if (_dropshadow != (PointF)val2)
				{
					_dropshadow = (PointF)val2;
					
					RequestLayout();
				}
			}
			
			if (!_alignmentprop.IsSet)
			{
				ContentAlignment alignment = ParseAlignment(Style.GetAlignment(_styleproperty.Value, state));
				
				if (_alignment != alignment)
				{
					SetAlignment(alignment);

					RequestLayout();
				}
			}
			
			bool? bval;
			
			if (!_wrapprop.IsSet)
			{
				// A null style value means the style says nothing, and the current wrapping is
				// kept.
				bval = Style.GetWrap(_styleproperty.Value, state);
				
				if (bval != null && _ctl.WrapLines != bval)
				{
					_ctl.WrapLines = bval.Value;
					RequestLayout();
				}
			}
			
			if (!_underlineprop.IsSet)
			{
				bval = Style.GetUnderline(_styleproperty.Value, state);
				
				if (bval != null && _underline != bval)
				{
					_underline = bval.Value;
					UpdateDefaultTextFormat();
					
					RequestLayout();
				}
			}

			if (!_allcapsprop.IsSet)
			{
				// An all-caps change re-applies the trimmed text in the new case and clears the
				// hover, as _Update does.
				bool newB = Style.GetAllCaps(_styleproperty.Value, state);
				
				if (_allcaps != newB)
				{
					_allcaps = newB;
					
					string text = TextUtils.TrimText(_textprop.Value);

					if (_allcaps)
					{
						_ctl.Text = text.ToUpper();
					}
					else
					{
						_ctl.Text = text;
					}

					RemoveHovers();
					
					RequestLayout();
				}
			}
			
			if (!_extralinespacingprop.IsSet)
			{
				int val2 = Style.GetExtraLineSpacing(_styleproperty.Value, state);

				if (_ctl.ExtraLineSpacing != val2)
				{
					_ctl.ExtraLineSpacing = val2;
					
					RequestLayout();
				}
			}
		}
		
		/// <summary>
		/// Detaches every node while the label is not really visible. OnLayout attaches again those
		/// that still draw something.
		/// </summary>
		protected override void OnVisibilityChanged ()
		{
			base.OnVisibilityChanged();
			
			if (!ReallyVisible && _nodes != null)
			{
				// Either go for it or keep them removed.
				
				foreach (RenNode node in _nodes.Values)
				{
					if (node.Parent != null)
						node.Parent.Remove(node);
				}
			}
		}
		
		/// <summary>
		/// Tracks which region the pointer is over. A new region requests layout and marks the
		/// widget dirty so hover colors and underlines are redrawn; leaving all regions clears the
		/// hover.
		/// </summary>
		public override void OnHover(MouseEnterEvent ev)
		{
			base.OnHover (ev);
			
			FontRegion fr = FindRegion(ev.Hits.GetHit(this));
			
			if (fr != null)
			{
				if (_hoveredRegion != fr.Name)
				{
					_hoveredRegion = fr.Name;
					RequestLayout();
					Dirty();
				}
			}
			else
			{
				RemoveHovers();
			}
		}
		
		/// <summary>
		/// Requests a layout only when a region was actually highlighted.
		/// </summary>
		private void RemoveHovers()
		{
			if (_hoveredRegion != null)
			{
				_hoveredRegion = null;
				RequestLayout();
			}
		}
		
		/// <summary>
		/// Reflects the most recent OnMeasure, not the final layout.
		/// </summary>
		public bool property_clipped_bottom { get { return _clippedbottom; } }

		public void method_show()
		{
			Visible = true;
		}
		
		public void method_hide()
		{	
			Visible = false;
		}
		
		/// <summary>
		/// With regions, hover stays needed while a region is highlighted so leaving it can clear
		/// the highlight. Pointers outside every region get no hover; pointers over a region, like
		/// labels without regions, need a click, click-down or double-click action.
		/// </summary>
		public override bool NeedsHover(Hit hit)
		{
			if (!Sensitive) return false;
			
			if (_hasregions)
			{
				if (_hoveredRegion != null)
					return true;

				if (FindRegion(hit) == null)
					return false;
			}
			
			return ClickAction != null || ClickDownAction != null || DoubleClickAction != null;
		}
		
		/// <summary>
		/// Insensitive labels show the default cursor. With regions, only pointers over a region
		/// can get the clickable cursor, and only when a click or double-click action exists.
		/// </summary>
		public override CursorType? GetCursorState(HitList hits)
		{
			if (!Sensitive)
				return CursorType.Default;

			if (_hasregions)
			{
				if (FindRegion(hits.GetHit(this)) == null)
					return null;
			}
			
			if (ClickAction != null || DoubleClickAction != null)
				return CursorType.Clickable;
			
			return null;
		}
		
		/// <summary>
		/// Tests each hit item's point against every region's boxes and returns the first match.
		/// Display-geometry items use their first quad corner; others are moved from local to
		/// layout coordinates by Location. Null is returned with no hit or before the first layout.
		/// </summary>
		protected FontRegion FindRegion(Hit hit)
		{
			if (hit != null && _regionDict != null)
			{
				foreach (HitItem item in hit.Items)
				{
					float x;
					float y;

					if (item.IsDisplayGeometry)
					{
						x = item.Quad[0].x;
						y = item.Quad[0].y;
					}
					else
					{
						x = item.X + Location.X;
						y = item.Y + Location.Y;
					}
					
					FontRegion ret = _regionDict.Values.FirstOrDefault(fr => fr.HitBoxes.Any(hb => hb.Contains(x, y)));
					
					if (ret != null)
						return ret;
				}
			}

			return null;
		}
		
		/// <summary>
		/// Builds the script's click arguments with coordinates relative to the widget's real
		/// location; for example, ev.X 150 with ax 100 gives x 50. A failure in FindRegion is
		/// swallowed and treated as no region.
		/// </summary>
		protected override void OnClickArgs(IScope s, TouchDoneEvent ev)
		{
			FontRegion fr = null;
			
			try {
				fr = FindRegion(ev.Hits.GetHit(this));
			} catch {}

			// A click on a region label that misses every region is unblocked, unless regions are
			// forced or the hasregions property is set.
			if (fr == null && _hasregions && !_forceregions && !_hasregionsprop.Value)
			{
				// The onclick triggered, but nothing caught it afterward.
				// See what we were supposed to hit.

				if (fr == null)
					ev.Block = false;
			}
			
			float ax, ay;

			GetRealLocation(out ax, out ay);

			s.Set("args", new textclickeventargs(ev, this, ev.Shifted, ev.X - ax, ev.Y - ay, fr));
		}
		
		/// <summary>
		/// Merges consecutive underlined glyphs of one color into single quads along a line. Right
		/// below zero means no span is open, and End draws the span and closes it.
		/// </summary>
		class Underliner
		{
			public float Left { get; private set; }
			public float Right { get; private set; }
			public uint Color { get; private set; }
			Engine Engine { get; }

			public Underliner(Engine engine)
			{
				Engine = engine;
				Left = 0;
				Right = -1;
				Color = 0;
			}

			/// <summary>
			/// Opens a span at the glyph's left, or extends the open one to its right. A color
			/// change closes the span at this glyph. For a faded glyph (different edge colors) it
			/// closes the span with a gradient up to the glyph, draws the glyph's own gradient
			/// quad, then opens a new span at its right edge. Two glyphs from 0 to 8 and 8 to 16 of
			/// one color give one quad from 0 to 16.
			/// </summary>
			public void Add(float left, float right, uint leftColor, uint rightColor, float lineY, ComplexTextLayoutLine line, RenNode node, float solidU, float solidV)
			{
				if (Right < 0) {
					Left = left;
					Color = rightColor;
				} else if (leftColor != Color) {
					Right = left;
					End(lineY, line, node, solidU, solidV, Color, Color);
					Left = Right = left;
					Color = leftColor;
				}

				if (leftColor != rightColor) {
					Right = left;
					End(lineY, line, node, solidU, solidV, Color, leftColor);
					Left = left;
					Right = right;
					End(lineY, line, node, solidU, solidV, leftColor, rightColor);
					Left = right;
					Color = rightColor;
				}

				Right = right;
			}

			/// <summary>
			/// Draws the span as a quad centered on the line's underline position, textured with
			/// the solid pixel so it renders flat. Zero-width spans or a null node draw nothing,
			/// and the span is closed in every case.
			/// </summary>
			public void End(float lineY, ComplexTextLayoutLine line, RenNode node, float solidU, float solidV, uint leftColor, uint rightColor)
			{
				if (Right > Left && node != null) {
					float scale = Engine.FontEngine.Scale;
					
					float top = lineY + (line.Baseline - line.UnderlinePosition - line.UnderlineThickness / 2) / scale;
					float bottom = top + line.UnderlineThickness / scale;

					Vertex[] vertexes = node.Vertexes;
					int vi = node.VertexesFilled;

					vertexes[vi + 0].x = Left;
					vertexes[vi + 0].y = top;
					vertexes[vi + 1].x = Right;
					vertexes[vi + 1].y = top;
					vertexes[vi + 2].x = Right;
					vertexes[vi + 2].y = bottom;
					vertexes[vi + 3].x = Left;
					vertexes[vi + 3].y = bottom;

					vertexes[vi + 0].u = solidU;
					vertexes[vi + 0].v = solidV;
					vertexes[vi + 0].c = leftColor;
					vertexes[vi + 1].u = solidU;
					vertexes[vi + 1].v = solidV;
					vertexes[vi + 1].c = rightColor;
					vertexes[vi + 2].u = solidU;
					vertexes[vi + 2].v = solidV;
					vertexes[vi + 2].c = rightColor;
					vertexes[vi + 3].u = solidU;
					vertexes[vi + 3].v = solidV;
					vertexes[vi + 3].c = leftColor;

					node.VertexesFilled = vi + 4;
					node.MarkDirtyGeometry();
				}

				Right = -1;
			}
			
		} // Underliner

		
		#region OscriptReady
		
		/// <summary>
		/// Click arguments for scripts, adding the name of the clicked region, or null;
		/// property_data always returns null.
		/// </summary>
		public class textclickeventargs : clickeventargs
		{
			FontRegion _region;
			
			public textclickeventargs(UIEvent ev, Widget self, bool shifted, float x, float y, FontRegion region) :
				base(ev, self, shifted, x, y)
			{
				_region = region;
			}
			
			public string property_region { get { return (_region != null ? _region.Name : null); } }
			public object property_data { get { return null; } }
		}

		#endregion
	}
}
