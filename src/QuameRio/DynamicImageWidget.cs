/*
 * Shows an image that is loaded asynchronously, with separate placeholder drawables for the
 * loading, failed and no-image states and an optional overlay on top. Property setters only store
 * values. _Update then applies whichever properties are dirty to the render node _op, and decides
 * when a new load is needed by setting _needsload. OnLayout consumes that flag and starts the load
 * through the engine's DynamicImageLoader. The load callback moves the state to Loaded or Failed,
 * which the next _Update and OnLayout turn into a texture, a UV crop and a placement rectangle for
 * the chosen scale mode. OnMeasure sizes the widget from the loaded image or from the current
 * placeholder.
 */
using Zendazo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Zendazo.Runtime;

namespace QuameRio
{
	/// <summary>
	/// Widget registered as "dynamicimage". The OnLoaded method checks that HSV and gradient-map
	/// tinting are not both configured.
	/// </summary>
	[ZendazoObject("dynamicimage", OnLoaded = "OnLoaded")]
	public class DynamicImageWidget : Widget
	{
		/// <summary>
		/// The node that draws the loaded texture. It is attached to Nodes.Self only in the Loaded
		/// state and removed in every other state.
		/// </summary>
		private RenNode _op = null;
		
		/// <summary>
		/// Set by _Update when a new non-null spec arrives, and consumed (reset) by the next
		/// OnLayout, which starts the actual load.
		/// </summary>
		private bool _needsload = false;
		/// <summary>
		/// The spec the current or pending load belongs to. It is compared against new values of
		/// _imageprop so that an equal spec does not restart the load. It also supplies face
		/// features for PerformerImageSmart.
		/// </summary>
		private ImageSpec _currentspec = null;
		
		private NoEquationZendazoProperty<_LoadState> _stateprop;
	
		private ReferenceObjectZendazoProperty<DynamicImage> _dynimageprop;
		/// <summary>
		/// Cached enum form of _scaleprop. It is refreshed in _Update and read in OnLayout, where a
		/// local copy may be rewritten (Auto, Crop, smart fallback) without touching this field.
		/// </summary>
		private ImageScaleMode _scalemode;
		private IntZendazoProperty _scaleprop;
		private PaddingZendazoProperty _customcropproperty;
		
		/// <summary>
		/// Only applies when scalemode == MaintainAspectRatioFill
		/// top, bottom, left, right, topleft, topright, bottomleft, bottomright, center, middleleft, middleright, topcenter, bottomcenter
		/// </summary>
		private StringZendazoProperty _fillalignmentproperty;
		
		private ValueObjectZendazoProperty<ImageSpec> _imageprop;
		private NullSizeZendazoProperty _maxsizeprop;
		
		private DoubleZendazoProperty _valprop;
		private DoubleZendazoProperty _satprop;
		private DoubleZendazoProperty _hueprop;
		
		private BoolZendazoProperty _gradientmapenabledprop;
		
		private DoubleZendazoProperty _gradientmapcolor2posprop;
		private StringZendazoProperty _gradientmapcolor1prop;
		private StringZendazoProperty _gradientmapcolor2prop;
		private StringZendazoProperty _gradientmapcolor3prop;
		
		/// <summary>
		/// Last parsed colour string. A dirty colour property with the same text is not re-parsed.
		/// </summary>
		private string _colorname;
		private Color _color;
		private StringZendazoProperty _colorprop;
		private DoubleZendazoProperty _opacityprop;

		/// <summary>
		/// Each placeholder uses the same trio: the parsed Drawable (its IntrinsicSize drives
		/// OnMeasure), the source string (compared to skip reparsing), and the DrawNode. The
		/// DrawNode is rebuilt by DrawNode.CreateHelper, which receives the previous node.
		/// </summary>
		private Drawable _overlayimgspec = null;
		private string _overlayimgname = null;
		private DrawNode _overlayimg = null;
		private StringZendazoProperty _overlayprop;

		private Drawable _loadingimgspec = null;
		private string _loadingimgname = null;
		private DrawNode _loadingimg = null;
		private StringZendazoProperty _loadimageprop;

		private Drawable _failedimgspec = null;
		private string _failedimgname = null;
		private DrawNode _failedimg = null;
		private StringZendazoProperty _failimageprop;
		
		private Drawable _noneimgspec = null;
		private string _noneimgname = null;
		private DrawNode _noneimg = null;
		private StringZendazoProperty _noneimageprop;
		
		/// <summary>
		/// Static counters shared by every instance. _liveimagecount goes up when a load callback
		/// stores an image and down when a stored image is released; _widgetcount goes up in the
		/// constructor and down in the finalizer.
		/// </summary>
		private static int _liveimagecount = 0;
		private static int _widgetcount = 0;
		
		[ZendazoConstructor]
		public DynamicImageWidget(
			Engine engine,
			LoadContext loadcontext) : base(engine, loadcontext, "dynamicimage")
		{
			EnsureSelfNode();
			
			// The render node starts as a white rectangle. It receives a texture only once the
			// state reaches Loaded.
			_op = new RenNode(this);
			RenNodeHelper.NewRectangle(_op, ColorCache.White);
		
			// Every widget starts in Loading, even before any image spec is set. The first _Update
			// that sees _imageprop dirty then moves it to None or queues a load.
			_stateprop = new NoEquationZendazoProperty<_LoadState>(_LoadState.Loading);
			_imageprop = new ValueObjectZendazoProperty<ImageSpec>();
				
			_widgetcount++;
		}

		~DynamicImageWidget()
		{
			_widgetcount--;
		}
		
		private void _PrintStats()
		{
		}
		
		/// <summary>
		/// Each setter below only forwards the loaded value to its property object. Nothing takes
		/// effect until _Update sees the property dirty, or OnLayout and OnMeasure read it.
		/// </summary>
		[ZendazoProperty("scalemode", Required = true, Type = typeof(int))]
		public object _ScaleMode { set { _scaleprop.Set(this, value); } }
		[ZendazoProperty("customcrop", Type = typeof(Padding))]
		public object __customcropprop { set { _customcropproperty.Set(this, value); } }			
		[ZendazoProperty("fillalignment", Type = typeof(string))]
		public object __fillalignmentprop { set { _fillalignmentproperty.Set(this, value); } }		
		[ZendazoProperty("image", Required = true, Type = typeof(ImageSpec))]
		public object _Image { set { _imageprop.Set(this, value); } }
		public object property_image { get { return _imageprop.Value; } }
		[ZendazoProperty("imagemaxsize", Type = typeof(NullSize))]
		public object _MaxSize { set { _maxsizeprop.Set(this, value); } }
		[ZendazoProperty("image_action")]
		public IAction ImageAction { get; set; }
		[ZendazoProperty("value", Type = typeof(double))]
		public object __valprop { set { _valprop.Set(this, value); } }
		[ZendazoProperty("saturation", Type = typeof(double))]
		public object __satprop { set { _satprop.Set(this, value); } }
		[ZendazoProperty("hue", Type = typeof(double))]
		public object __hueprop { set { _hueprop.Set(this, value); } }
		[ZendazoProperty("gradientmap", Type = typeof(bool))]
		public object __gradientmapenabledprop { set { _gradientmapenabledprop.Set(this, value); } }
		[ZendazoProperty("gm_mid", Type = typeof(double))]
		public object __gradientmapcolor2posprop { set { _gradientmapcolor2posprop.Set(this, value); } }
		[ZendazoProperty("gm_c1", Type = typeof(string))]
		public object __gradientmapcolor1prop { set { _gradientmapcolor1prop.Set(this, value); } }
		[ZendazoProperty("gm_c2", Type = typeof(string))]
		public object __gradientmapcolor2prop { set { _gradientmapcolor2prop.Set(this, value); } }
		[ZendazoProperty("gm_c3", Type = typeof(string))]
		public object __gradientmapcolor3prop { set { _gradientmapcolor3prop.Set(this, value); } }
		[ZendazoProperty("color", Type = typeof(string))]
		public object __colorprop { set { _colorprop.Set(this, value); } }
		[ZendazoProperty("opacity", Type = typeof(double))]
		public object __opacityprop { set { _opacityprop.Set(this, value); } }
		[ZendazoProperty("imageoverlay", Type = typeof(string))]
		public object _OverlayImage { set { _overlayprop.Set(this, value); } }
		[ZendazoProperty("loadingimage", Type = typeof(string))]
		public object _LoadingImage { set { _loadimageprop.Set(this, value); } }
		[ZendazoProperty("failedimage", Type = typeof(string))]
		public object _FailedImage { set { _failimageprop.Set(this, value); } }
		[ZendazoProperty("noneimage", Type = typeof(string))]
		public object _NoneImage { set { _noneimageprop.Set(this, value); } }
		
		/// <summary>
		/// Validation after loading. Any gradient-map property counts as RGB, and any of hue,
		/// saturation or value counts as HSV. Setting one of each throws, naming the widget.
		/// </summary>
		public void OnLoaded()
		{
			var rgb = _gradientmapcolor1prop.IsSet || _gradientmapcolor2prop.IsSet || _gradientmapcolor3prop.IsSet || _gradientmapcolor2posprop.IsSet || _gradientmapenabledprop.IsSet;
			var hsv = _hueprop.IsSet || _satprop.IsSet || _valprop.IsSet;
			
			if (hsv && rgb)
			{
				throw new Exception(string.Format("dynamicimage '{0}' has both HSV and GradientMap properties set. You can only have one set.", Name));
			}
		}

		/// <summary>
		/// Bumping _loadseq makes any callback captured with the old number discard its result,
		/// even if the loader still delivers it. The pending handle is also cancelled and cleared,
		/// so a second call has nothing left to cancel.
		/// </summary>
		private void _CancelPendingLoad()
		{
			_loadseq++;
			if (_pending_load != null)
			{
				_engine.DynamicImageLoader.CancelLoadImmediate(_pending_load);
				_pending_load = null;
			}
		}

		/// <summary>
		/// The pending load is cancelled and any held image is released before the base dispose.
		/// The live-image counter is only decremented when an image was actually held.
		/// </summary>
		protected override void _Dispose()
		{
			_CancelPendingLoad();
			_engine.DynamicImageLoader.ReleaseImmediate(_dynimageprop.Value);
			if (_dynimageprop.Value != null)
			{
				_liveimagecount--;
			}

			base._Dispose();

			_stateprop.Dispose();
			_dynimageprop.Dispose();
			_scaleprop.Dispose();
			_customcropproperty.Dispose();
			_fillalignmentproperty.Dispose();
			_imageprop.Dispose();
			_maxsizeprop.Dispose();			

			_valprop.Dispose();
			_satprop.Dispose();
			_hueprop.Dispose();
			_gradientmapenabledprop.Dispose();
			_gradientmapcolor2posprop.Dispose();
			_gradientmapcolor1prop.Dispose();
			_gradientmapcolor2prop.Dispose();
			_gradientmapcolor3prop.Dispose();
			_opacityprop.Dispose();
			
			_overlayprop.Dispose();
			
			_loadimageprop.Dispose();
			_failimageprop.Dispose();
			_noneimageprop.Dispose();
		}
		
		public DynamicImage property_dynamic_image { get { return _dynimageprop.Value; } }
		
		/// <summary>
		/// Applies dirty properties in a fixed order. Each IfDirtyDoClean both tests and clears the
		/// flag, so a change is handled once. The transparent flag collects every reason the node
		/// needs sRGB blending.
		/// </summary>
		protected override void _Update()
		{
			base._Update();

			bool transparent = false;
			
			// A scale mode value that cannot be converted through uint to ImageScaleMode is
			// reported as an exception naming the widget.
			if (_scaleprop.IfDirtyDoClean())
			{
				try
				{
					_scalemode = (ImageScaleMode)(uint)_scaleprop.Value;
				}
				catch
				{
					throw new Exception(string.Format("Failed to convert '{0}' to ImageScaleMode on widget {1}", _scaleprop.Value, Name));
				}
				
				this.RequestLayout();
			}
			
			if (_opacityprop.IfDirtyDoClean())
			{
				var val = (float)_opacityprop.Value;

				// Only opacities strictly between 0 and 1 count as transparent. For example, 0.5
				// sets the flag, while 0 and 1 do not.
				if (val > 0 && val < 1) transparent = true;

				_op.Opacity = val;
				this.RequestLayout();
			}
			if (_satprop.IfDirtyDoClean())
			{				
				_op.Saturation = (float)_satprop.Value;
				transparent = true;
				this.RequestLayout();
			}
			if (_valprop.IfDirtyDoClean())
			{								
				_op.Value = (float)_valprop.Value;
				transparent = true;
				this.RequestLayout();
			}
			if (_hueprop.IfDirtyDoClean())
			{
				_op.Hue = (float)_hueprop.Value;
				transparent = true;
				this.RequestLayout();
			}
			
			// Turning the gradient map on or off also fills in a default position and default
			// colours for each stop the markup left unset. The explicit stop properties below then
			// override these defaults when they are dirty.
			if (_gradientmapenabledprop.IfDirtyDoClean())
			{
				if (_gradientmapenabledprop.Value)
				{
					_op.GradientMap = Tri.Yes;
					transparent = true;
				}
				else
				{
					_op.GradientMap = Tri.No;
				}
				
				if (!_gradientmapcolor2posprop.IsSet)
				{
					_op.GradientMapColor2Pos = 1.0f;
				}

				if (!_gradientmapcolor1prop.IsSet)
				{
					_op.GradientMapColor1 = (uint)(0xFF000000 | 0x00000000);
				}

				if (!_gradientmapcolor2prop.IsSet)
				{
					_op.GradientMapColor2 = (uint)(0xFF000000 | 0x00FFFFFF);
				}

				if (!_gradientmapcolor3prop.IsSet)
				{
					_op.GradientMapColor3 = (uint)(0xFF000000 | 0x00FFFFFF);
				}
				
				this.RequestLayout();
			}
				
			if (_colorprop.IfDirtyDoClean())
			{
				var val = _colorprop.Value;

				// The colour is re-parsed only when its text changes. An alpha strictly between 0
				// and 255 marks the node as transparent.
				if (val != _colorname)
				{
					_colorname = val;
					_color = _loadcontext.ParseColor(_colorname, true);
					
					if (_color.A > 0 && _color.A < 255) transparent = true;
					
					RenNodeHelper.SetRectangleColor(_op, _color);
				}
			}
			if (_gradientmapcolor1prop.IfDirtyDoClean())
			{
				_op.GradientMapColor1 = OGLColor.ToOGLShader(_loadcontext.ParseColor(_gradientmapcolor1prop.Value, true), false);
				transparent = true;
				this.RequestLayout();
			}
			if (_gradientmapcolor2prop.IfDirtyDoClean())
			{
				_op.GradientMapColor2 = OGLColor.ToOGLShader(_loadcontext.ParseColor(_gradientmapcolor2prop.Value, true), false);
				transparent = true;
				this.RequestLayout();
			}
			if (_gradientmapcolor3prop.IfDirtyDoClean())
			{
				_op.GradientMapColor3 = OGLColor.ToOGLShader(_loadcontext.ParseColor(_gradientmapcolor3prop.Value, true), false);
				transparent = true;
				this.RequestLayout();
			}
			if (_gradientmapcolor2posprop.IfDirtyDoClean())
			{
				_op.GradientMapColor2Pos = (float)_gradientmapcolor2posprop.Value;
				transparent = true;
				this.RequestLayout();
			}
			
			if (_customcropproperty.IfDirtyDoClean())
			{
				this.RequestLayout();
			}
			
			if (_fillalignmentproperty.IfDirtyDoClean())
			{
				this.RequestLayout();
			}

			if (_imageprop.IfDirtyDoClean())
			{
				// A new load cycle starts when the spec differs from _currentspec. It also starts
				// when the new value is null, even if the previous one was null too.
				if (!ImageSpec.Equals(_imageprop.Value, _currentspec) || _imageprop.Value == null)
				{
					_needsload = false;
					_currentspec = _imageprop.Value;
					// The state first moves to Loading and the image action fires with "Loading".
					// Then the pending load is cancelled and the held image is released and
					// cleared, so the old texture cannot outlive the spec change.
					_stateprop.Set(this, _LoadState.Loading);
					RunImageAction(_stateprop.Value.ToString(), null);

					// cancel load/release image
					_CancelPendingLoad();
					_engine.DynamicImageLoader.ReleaseImmediate(_dynimageprop.Value);
					
					if (_dynimageprop.Value != null)
					{
						_liveimagecount--;
						_PrintStats();
					}
					
					_dynimageprop.Set(this, null);
					
					// A null spec ends in None, which fires the action a second time. A non-null
					// spec waits for OnLayout to start the load through _needsload.
					if (_currentspec == null)
					{
						_stateprop.Set(this, _LoadState.None);
						RunImageAction(_stateprop.Value.ToString(), null);
					}
					else
					{
						_needsload = true;
					}
				}
			}

			if (_stateprop.IfDirtyDoClean())
			{
				this.RequestLayout();
			}
			
			// The overlay string is handled in every state. Only the parse and DrawNode rebuild
			// are skipped when the text is unchanged.
			if (_overlayprop.IfDirtyDoClean())
			{
				var val = _overlayprop.Value;
				if (val != _overlayimgname)
				{
					_overlayimgname = val;
					
					_overlayimgspec = Drawable.Parse(_loadcontext, _overlayimgname);
					_overlayimg = DrawNode.CreateHelper(this, _overlayimgspec, this.State, _overlayimg, Nodes.Self);

					this.RequestLayout();
				}
			}
			
			// Only the placeholder property that matches the current state is checked. The others
			// keep their dirty flags and are picked up on a later _Update once the state reaches
			// them. Each rebuild fires the image action again with the current state name.
			switch (_stateprop.Value)
			{
				case _LoadState.Loading:
					if (_loadimageprop.IfDirtyDoClean())
					{
						var val = _loadimageprop.Value;
						if (val != _loadingimgname)
						{
							_loadingimgname = val;
							
							_loadingimgspec = Drawable.Parse(_loadcontext, _loadingimgname);
							_loadingimg = DrawNode.CreateHelper(this, _loadingimgspec, this.State, _loadingimg, Nodes.Self);
							this.RequestLayout();
							RunImageAction(_stateprop.Value.ToString(), null);

						}
					}
					break;
					
				case _LoadState.Failed:
					if (_failimageprop.IfDirtyDoClean())
					{
						var val = _failimageprop.Value;
						if (val != _failedimgname)
						{
							_failedimgname = val;
							
							_failedimgspec = Drawable.Parse(_loadcontext, _failedimgname);
							_failedimg = DrawNode.CreateHelper(this, _failedimgspec, this.State, _failedimg, Nodes.Self);
							this.RequestLayout();
							RunImageAction(_stateprop.Value.ToString(), null);
						}
					}
					break;

				case _LoadState.None:
					if (_noneimageprop.IfDirtyDoClean())
					{
						var val = _noneimageprop.Value;
						if (val != _noneimgname)
						{
							_noneimgname = val;
							
							_noneimgspec = Drawable.Parse(_loadcontext, _noneimgname);
							_noneimg = DrawNode.CreateHelper(this, _noneimgspec, this.State, _noneimg, Nodes.Self);
							this.RequestLayout();
							RunImageAction(_stateprop.Value.ToString(), null);
						}
					}
					break;

				// _dynimageprop becomes dirty when the load callback stores the image. This
				// applies its texture to _op once and passes the image to the image action.
				case _LoadState.Loaded:
					if (_dynimageprop.IfDirtyDoClean())
					{
						var val = _dynimageprop.Value;

						RenNodeHelper.SetTexture(_op, val.Texture);
						
						this.RequestLayout();
						RunImageAction(_stateprop.Value.ToString(), val);

					}
					break;
			}

			// Any tint, colour or opacity flagged above switches the node to sRGB blending.
			// Nothing in this method switches it back.
			if (transparent)
			{
				_op.BlendColorspace = BlendColorspace.SRgb;
				this.RequestLayout();
			}
		}
		
		/// <summary>
		/// Runs the image_action script, if one is set, in a fresh scope. The script can read
		/// "args" holding the widget, the state name and the image, which is null in every state
		/// except Loaded.
		/// </summary>
		private void RunImageAction(string state, DynamicImage img)
		{
			if (ImageAction != null)
			{
				var scope = ImageAction.CreateScope();
				scope.Set("args", new imageactioneventargs(this, state, img));
				scope.Run();
			}
		}
		
		protected override void OnVisibilityChanged()
		{
			base.OnVisibilityChanged();
		}
		
		/// <summary>
		/// Style values fill the none, loading, overlay and failed images only when the matching
		/// explicit property is unset, so markup values take precedence. A single relayout is
		/// requested if any of them changed.
		/// </summary>
		protected override void OnStylePropertyChanged()
		{
			base.OnStylePropertyChanged();
			
			var relayout = false;

			if (!_noneimageprop.IsSet)
			{
				var val = Style.GetNoneImage(_styleproperty.Value, State);
				if (_noneimgname != val)
				{
					_noneimgname = val;
					
					_noneimgspec = Drawable.Parse(_loadcontext, val);
					_noneimg = DrawNode.CreateHelper(this, _noneimgspec, this.State, _noneimg, Nodes.Self);
					relayout = true;
				}
			}
			
			if (!_loadimageprop.IsSet)
			{
				var val = Style.GetLoadingImage(_styleproperty.Value, State);
				if (_loadingimgname != val)
				{
					_loadingimgname = val;
					
					_loadingimgspec = Drawable.Parse(_loadcontext, val);
					_loadingimg = DrawNode.CreateHelper(this, _loadingimgspec, this.State, _loadingimg, Nodes.Self);
					relayout = true;
				}
			}
			
			if (!_overlayprop.IsSet)
			{
				var val = Style.GetOverlayImage(_styleproperty.Value, State);
				if (_overlayimgname != val)
				{
					_overlayimgname = val;
					
					_overlayimgspec = Drawable.Parse(_loadcontext, val);
					_overlayimg = DrawNode.CreateHelper(this, _overlayimgspec, this.State, _overlayimg, Nodes.Self);
					relayout = true;
				}
			}
			
			if (!_failimageprop.IsSet)
			{
				var val = Style.GetFailedImage(_styleproperty.Value, State);
				if (_failedimgname != val)
				{
					_failedimgname = val;
					
					_failedimgspec = Drawable.Parse(_loadcontext, val);
					_failedimg = DrawNode.CreateHelper(this, _failedimgspec, this.State, _failedimg, Nodes.Self);
					relayout = true;
				}
			}
			
			if (relayout)
			{
				this.RequestLayout();
			}
		}
		
		protected override void OnLayout(
			float x, float y, float w, float h,
			float scrolledx, float scrolledy,
			float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
			
			// The flag is read and cleared before anything else. As a result, a layout pass with a
			// null spec also drops the request.
			bool load = _needsload;
			_needsload = false;
			
			if (load && _imageprop.Value != null)
			{
				DynamicImageLoadPriority priority;

				// Widgets whose top edge is above the bottom of the render area load with High
				// priority. Widgets laid out further down load with Low priority.
				if (y < this.Engine.Window.RenderAreaSize.Height) priority = DynamicImageLoadPriority.High; else priority = DynamicImageLoadPriority.Low;

				// a bit of a hack so that we can identify old loads
				_CancelPendingLoad();
				int loadseq = _loadseq;
				
				// The callback only sets properties. The texture is applied later by _Update's
				// Loaded case, and the state change requests a relayout there.
				_pending_load = _engine.DynamicImageLoader.LoadImmediate(_imageprop.Value, priority, img =>
				{
					if (loadseq != _loadseq)
					{
						_engine.DynamicImageLoader.ReleaseImmediate(img);
						return;
					}
					
					if (img == null)
					{
						_stateprop.Set(this, _LoadState.Failed);
					}
					else
					{
						_stateprop.Set(this, _LoadState.Loaded);
						_dynimageprop.Set(this, img);
						
						_liveimagecount++;
						_PrintStats();
					}
				});
			}

			// In every state except Loaded, the texture node is detached and only the matching
			// placeholder is shown over the full cell. The overlay is hidden in those states, and
			// the method returns before any UV work.
			if (_stateprop.Value == _LoadState.Failed)
			{
				_op.Parent?.Remove(_op);
				_noneimg?.Hide();
				_loadingimg?.Hide();
				_failedimg?.Show(Nodes.Self, x, y, w, h, this.BaseThickness);
				_overlayimg?.Hide();

				return;
			}
			else if (_stateprop.Value == _LoadState.Loading)
			{
				_op.Parent?.Remove(_op);
				_noneimg?.Hide();
				_loadingimg?.Show(Nodes.Self, x, y, w, h, this.BaseThickness);
				_failedimg?.Hide();
				_overlayimg?.Hide();
					
				return;
			}
			else if (_stateprop.Value == _LoadState.None)
			{
				_op.Parent?.Remove(_op);
				_noneimg?.Show(Nodes.Self, x, y, w, h, this.BaseThickness);
				_loadingimg?.Hide();
				_failedimg?.Hide();
				_overlayimg?.Hide();
				
				return;
			}

			Nodes.Self.Add(_op);
			_noneimg?.Hide();
			_loadingimg?.Hide();
			_failedimg?.Hide();

			// Loaded state: the image's own UV range is the starting point. Each scale mode
			// narrows u1..u2 and v1..v2 to crop, or shrinks and offsets the placement rectangle to
			// letterbox.
			var dynimage = _dynimageprop.Value;
			var scalemode = _scalemode;

			var u1 = dynimage.U1;
			var v1 = dynimage.V1;
			var u2 = dynimage.U2;
			var v2 = dynimage.V2;
			var top = 0.0f;
			var left = 0.0f;
			var width = w;
			var height = h;
			var facefitted = false;
			
			// With face features on the spec, the crop centres on the bounding box of all faces.
			// Without any faces, the mode falls back to MaintainAspectRatioFill.
			if (scalemode == ImageScaleMode.PerformerImageSmart)
			{
				var features = _currentspec?.OriginalFeatures;
				
				if (features != null && features.Faces.Count > 0)
				{
					var originalwidth = (float)dynimage.OriginalWidth;
					var originalheight = (float)dynimage.OriginalHeight;
					
					var faces = new List<Rectangle>();
					faces.AddRange(features.Faces);

					// Union of all face rectangles in original pixels, then normalised to 0..1 by
					// the original width and height.
					var fullface = RectangleF.FromLTRB(
						(float)faces.Min(r => r.Left),
						(float)faces.Min(r => r.Top),
						(float)faces.Max(r => r.Right),
						(float)faces.Max(r => r.Bottom));
					
					var feature = new RectangleF(fullface.X / (float)dynimage.OriginalWidth, fullface.Y / (float)dynimage.OriginalHeight, fullface.Width / (float)dynimage.OriginalWidth, fullface.Height / (float)dynimage.OriginalHeight);
					
					// scale to fit
					var scaleimgwidth = (float)dynimage.OriginalWidth;
					var scaleimgheight = (float)dynimage.OriginalHeight;
						
					var scalecellwidth = (float)w;
					var scalecellheight = (float)h;
					
					var scaleimgaspect = scaleimgwidth / scaleimgheight;
					var scalecellaspect = scalecellwidth / scalecellheight;

					// Wider image: the U span shrinks to the cell's share and centres on the
					// faces. For example, image aspect 2, cell aspect 1 and span 0..1 give
					// newwidth 0.5. A face centre of 0.9 gives 0.65..1.15, which snaps to 0.5..1.
					if (scaleimgaspect > scalecellaspect)
					{
						var newwidth = (scalecellaspect / scaleimgaspect) * (u2 - u1);
						
						var faceuv = (feature.Left + feature.Right) / 2.0f;

						u1 = faceuv - (newwidth / 2.0f);
						u2 = faceuv + (newwidth / 2.0f);
						
						// snap roi to image 
						if (u1 < 0.0f)
						{
							u1 = 0.0f;
							u2 = newwidth;
						}
						if (u2 > 1.0f)
						{
							u2 = 1.0f;
							u1 = 1.0f - newwidth;
						}
					}
					else
					{
						// Taller image: the V span is enlarged 5% and capped at 1, then placed 40%
						// above and 60% below the face centre. For example, image aspect 0.5, cell
						// aspect 1 and span 1 give 0.525. A face centre of 0.3 gives v
						// 0.09..0.615.
						var newheight = scaleimgaspect / scalecellaspect;

						newheight = System.Math.Min(1.0f, newheight * (v2 - v1) * 1.05f);
						
						var faceuv = (feature.Top + feature.Bottom) / 2.0f;

						v1 = faceuv - (newheight * 0.4f);
						v2 = faceuv + (newheight * 0.6f);
						
						// snap roi to image 
						if (v1 < 0.0f)
						{
							v1 = 0.0f;
							v2 = newheight;
						}
						if (v2 > 1.0f)
						{
							v2 = 1.0f;
							v1 = 1.0f - newheight;
						}
					}
					
					left = 0.0f;
					top = 0.0f;
					width = w;
					height = h;
					facefitted = true;
				}
				else
				{
					scalemode = ImageScaleMode.MaintainAspectRatioFill;
				}
			}
			
			if (facefitted)
			{
				// the face crop above already fits the cell
			}
			else if (scalemode == ImageScaleMode.PerformerImage)
			{
				// PerformerImage first trims 1% of the span from each edge. It then picks a crop
				// by shape: near-square, mildly landscape (under 1.5:1), wider landscape, or
				// portrait.
				var originalwidth = (dynimage.OriginalWidth);
				var originalheight = (dynimage.OriginalHeight);

				// zoom in a bit - originals are too full now we have a white bkg
				var ucrop = ((u2 - u1) * 1 / 100.0f);
				var vcrop = ((v2 - v1) * 1 / 100.0f);
				
				u1 += ucrop;
				u2 -= ucrop;
				v1 += vcrop;
				v2 -= vcrop;
				
				int biggest = System.Math.Max(originalwidth, originalheight);
				int smallest = System.Math.Min(originalwidth, originalheight);
			
				// if they are close to being same length then always crop - to get a square...
				if ((double)(biggest - smallest) / (double)biggest < 0.1)
				{
					// kinda crop
					if (originalwidth > originalheight)
					{
						var ucrop2 = ((6.0f / w) * dynimage.U2 - dynimage.U1);
						u1 += ucrop2;
						u2 -= ucrop2;
						
						originalwidth -= 12;
					}
					else if (originalheight > originalwidth)
					{
						var vcrop2 = ((6.0f / h) * dynimage.V1 - dynimage.V1);
						u1 += vcrop2;
						u2 -= vcrop2;
						
						originalheight -= 12;
					}
					else
					{
						var ucrop2 = ((6.0f / w) * dynimage.U2 - dynimage.U1);
						var vcrop2 = ((6.0f / h) * dynimage.V1 - dynimage.V1);
						
						u1 += ucrop2;
						u2 -= ucrop2;
						
						u1 += vcrop2;
						u2 -= vcrop2;
						
						originalwidth -= 12;
						originalheight -= 12;
					}

					// then crop straight to square
						
					var uvaspect = (float)originalwidth / (float)originalheight;
					var rectaspect = (float)w / (float)h;
					
					if (uvaspect > rectaspect)
					{
						var newwidth = (rectaspect / uvaspect) * (u2 - u1);
						
						var about = (u2 - u1 - newwidth) / 2.0f;

						u1 += about;
						u2 -= about;
					}
					else
					{
						var newheight = (uvaspect / rectaspect) * (v2 - v1);

						var about = System.Math.Abs((v2 - v1 - newheight) * 0.2f);
						var below = System.Math.Abs((v2 - v1 - newheight) * 0.8f);
						
						v1 += about;
						v2 -= below;
					}
				}
				else if (originalwidth > originalheight && (double)originalwidth / (double)originalheight < 1.5)
				{
					var uvaspect = (float)originalwidth / (float)originalheight;
					var rectaspect = (float)w / (float)h;
						
					// Mildly landscape images keep the full U span. The whole surplus V is removed
					// from the v2 end, because the v1 share is multiplied by zero.
					var newheight = ((rectaspect / uvaspect) * (v2 - v1));
					
					var below = System.Math.Abs((v2 - v1 - newheight) * 0.00f);
					var above = System.Math.Abs((v2 - v1 - newheight) * 1.00f);
						
					v1 += below;
					v2 -= above;
				}
				else if (originalwidth > originalheight)
				{
					// Wider landscape images are cut equally from both U ends to match the cell
					// aspect.
					var uvaspect = (float)originalwidth / (float)originalheight;
					var rectaspect = (float)w / (float)h;
						
					var newwidth = ((rectaspect / uvaspect) * (u2 - u1));
					
					var about =  System.Math.Abs((u2 - u1 - newwidth) / 2.0f);
					
					u1 += about;
					u2 -= about;
				}
				else
				{
					// Portrait images use the same 20/80 split of the surplus V between the v1 and
					// v2 ends as the near-square case.
					var uvaspect = (float)originalwidth / (float)originalheight;
					var rectaspect = (float)w / (float)h;
					
					var newheight = (uvaspect / rectaspect) * (v2 - v1);

					var about = System.Math.Abs((v2 - v1 - newheight) * 0.2f);
					var below = System.Math.Abs((v2 - v1 - newheight) * 0.8f);
					
					v1 += about;
					v2 -= below;
				}
				
				left = 0.0f;
				top = 0.0f;
				width = w;
				height = h;
			}
			else if (scalemode == ImageScaleMode.Custom)
			{
				// customcrop is read as percentages of the image's full UV span. For example, Left
				// 10 on a 0..1 range moves u1 to 0.1, and Bottom 25 moves v2 to 0.75.
				u1 += (dynimage.U2 - dynimage.U1) * ((float)_customcropproperty.Value.Left / 100.0f);
				u2 -= (dynimage.U2 - dynimage.U1) * ((float)_customcropproperty.Value.Right / 100.0f);
				v1 += (dynimage.V2 - dynimage.V1) * ((float)_customcropproperty.Value.Top / 100.0f);
				v2 -= (dynimage.V2 - dynimage.V1) * ((float)_customcropproperty.Value.Bottom / 100.0f);
				
				left = 0.0f;
				top = 0.0f;
				width = w;
				height = h;
			}
			else
			{
				// convert auto to stretch/maintainaspectratio as it can
				if ((scalemode & ImageScaleMode.Crop) != 0)
				{
					var ucrop = ((u2 - u1) * 1.5f / 100.0f);
					var vcrop = ((v2 - v1) * 1.5f / 100.0f);
					
					u1 += ucrop;
					u2 -= ucrop;
					v1 += vcrop;
					v2 -= vcrop;
				}
				scalemode = scalemode & ~ImageScaleMode.Crop;
				
				var originalwidth = (float)dynimage.OriginalWidth;
				var originalheight = (float)dynimage.OriginalHeight;
				
				// Auto becomes Stretch when the shorter side is over 85% of the longer one, and
				// MaintainAspectRatio otherwise. For example, 200x180 gives 0.9 and stretches,
				// while 200x100 gives 0.5 and keeps its aspect.
				if (scalemode == ImageScaleMode.Auto)
				{
					float biggest;
					float smallest;
					
					if (originalwidth > originalheight)
					{
						biggest = originalwidth;
						smallest = originalheight;
					}
					else
					{
						biggest = originalheight;
						smallest = originalwidth;
					}
					
					var ratio = smallest / biggest;
				
					if (ratio > 0.85f)
					{
						scalemode = ImageScaleMode.Stretch;
					}
					else
					{
						scalemode = ImageScaleMode.MaintainAspectRatio;
					}
				}
				
				var newwidth = (float)w;
				var newheight = (float)h;
				
				switch (scalemode)
				{
					case ImageScaleMode.Stretch:
						{
							width = newwidth;
							height = newheight;
							
							break;
						}
						
					// Letterboxes inside the cell. For example, a 400x200 image (aspect 2) in a
					// 100x100 cell (aspect 1) is drawn 100 wide and 50 high with top offset 25.
					// Sizes and offsets are grid-fitted.
					case ImageScaleMode.MaintainAspectRatio:
						{
							var originalaspect = originalwidth / originalheight;
							var newaspect = newwidth / newheight;
						
							// targets are wider (or square) target must add lefts and rights
							if (originalaspect > newaspect)
							{
								width = newwidth;
								height = Engine.GridFitClosest(newheight * newaspect / originalaspect);
								
								top = Engine.GridFitClosest((float)(newheight - newheight * newaspect / originalaspect) / 2.0f);
							}
							// targets are taller - need to add top and bottoms
							else
							{
								width = Engine.GridFitClosest(newwidth * originalaspect / newaspect);
								height = newheight;
								
								left = Engine.GridFitClosest((float)(newwidth - newwidth * originalaspect / newaspect) / 2.0f);
							}
						
							break;
						}
						
					// Fills the whole cell and crops the UV instead. For example, aspect 2 in a
					// square cell with span 0..1 keeps 0.5 of U: "center" gives 0.25..0.75, "left"
					// gives 0..0.5, and "right" gives 0.5..1.
					case ImageScaleMode.MaintainAspectRatioFill:
						{
							width = newwidth;
							height = newheight;
							
							var alignment = _fillalignmentproperty.Value;
							if (alignment == null || alignment == "") alignment = "middlecenter";
							
							var originalaspect = originalwidth / originalheight;
							var newaspect = newwidth / newheight;
						
							// targers are wider (or square) target must cut lefts and rights
							if (originalaspect > newaspect)
							{
								var newoutput = newaspect / originalaspect * (u2 - u1);

							
								// Horizontal placement is chosen by the alignment's suffix, and
								// vertical placement by its prefix. A string with no recognised
								// suffix or prefix for the axis being cut throws.
								if (alignment.EndsWith("center"))
								{
									// horiz
									var space = (u2 - u1 - newoutput) / 2.0f;
									u1 = u1 + space;
									u2 = u2 - space;
								}
								else if (alignment.EndsWith("left"))
								{
									u2 = u1 + newoutput;
								}
								else if (alignment.EndsWith("right"))
								{
									u1 = u2 - newoutput;
								}
								else
								{
									throw new Exception("invalid fillalignment:" + alignment);
								}
							}
							// targets are taller - need to cut top and bottom
							else
							{
								var newoutput = originalaspect / newaspect * (v2 - v1);
								
								if (alignment.StartsWith("middle"))
								{
									var space = (v2 - v1 - newoutput) / 2.0f;
									v1 = v1 + space;
									v2 = v2 - space;
								}
								else if (alignment.StartsWith("top"))
								{
									v2 = v1 + newoutput;
								}
								else if (alignment.StartsWith("bottom"))
								{
									v1 = v2 - newoutput;
								}
								else
								{
									throw new Exception("invalid fillalignment:" + alignment);
								}
							}
							
							break;
						}
						
					// Any mode left over after the Auto and Crop handling, such as an unconverted
					// smart mode, has no placement rule and throws.
					default:
						throw new InvalidOperationException();
				}
			}

			// The offsets are relative to the laid-out x and y. The overlay uses the same
			// rectangle, one depth step above the image, so it covers exactly the drawn area
			// rather than the whole cell.
			RenNodeHelper.SetRectangle(_op, x + left, y + top, width, height);
			RenNodeHelper.SetRectangleTexture(_op, u1, v1, u2, v2);
			
			_op.ExtraZ = this.BaseThickness;
			_op.MarkDirtyGeometry();
			
			_overlayimg?.Show(Nodes.Self, x + left, y + top, width, height, this.BaseThickness + 1);
		}

		/// <summary>
		/// Sizing follows the state. Loaded uses the image's original pixel size plus padding,
		/// optionally limited by imagemaxsize. Other states use the matching placeholder's
		/// intrinsic size, or just the padding when there is no placeholder.
		/// </summary>
		protected override void OnMeasure(
			Mezz mw, Mezz mh,
			RectangleF clip)
		{
			var padding = this.GetPadding();
			
			if (_stateprop.Value == _LoadState.Loaded)
			{
				var dynimage = _dynimageprop.Value;

				// A max size with only one dimension treats the other as unlimited. The image is
				// scaled down, keeping its aspect, only when it exceeds either limit.
				if (_maxsizeprop.IsSet && (_maxsizeprop.Value.Width.HasValue || _maxsizeprop.Value.Height.HasValue))
				{
					var maxwidth = (float)(_maxsizeprop.Value.Width ?? float.MaxValue);
					var maxheight = (float)(_maxsizeprop.Value.Height ?? float.MaxValue);
											
					if ((dynimage.OriginalWidth + padding.TotalWidth) <= maxwidth &&
						(dynimage.OriginalHeight + padding.TotalHeight) <= maxheight)
					{
						// inside bounds (horiz and vert no adjustment)
						this.SetMeasureSize(
							Mezz.Resolve((dynimage.OriginalWidth + padding.TotalWidth), mw, this.Engine),
							Mezz.Resolve((dynimage.OriginalHeight + padding.TotalHeight), mh, this.Engine));
					}
					else
					{
						var maxpixwidth = maxwidth - padding.TotalWidth;
						var maxpixheight = maxheight - padding.TotalHeight;
							
						var originalaspect = (float)dynimage.OriginalWidth / (float)dynimage.OriginalHeight;
						var newaspect = maxpixwidth / maxpixheight;
						
						// See if it fits with a max width
						if (originalaspect > newaspect)
						{
							this.SetMeasureSize(
								Mezz.Resolve(maxwidth, mw, this.Engine),
								Mezz.Resolve(maxpixwidth / originalaspect, mh, this.Engine));
						}
						// See if it fits with a max height
						else
						{
							this.SetMeasureSize(
								Mezz.Resolve(maxpixheight * originalaspect, mw, this.Engine),
								Mezz.Resolve(maxheight, mh, this.Engine));
						}
					}
				}
				else
				{
					this.SetMeasureSize(
						Mezz.Resolve(dynimage.OriginalWidth + padding.TotalWidth, mw, this.Engine),
						Mezz.Resolve(dynimage.OriginalHeight + padding.TotalHeight, mh, this.Engine));
				}
			}
			else if (_stateprop.Value == _LoadState.Loading)
			{
				if (_loadingimgspec != null)
				{
					this.SetMeasureSize(
						Mezz.Resolve(_loadingimgspec.IntrinsicSize.Width + padding.TotalWidth, mw, Engine),
						Mezz.Resolve(_loadingimgspec.IntrinsicSize.Height + padding.TotalHeight, mh, Engine));
				}
				else
				{
					this.SetMeasureSize(
						Mezz.Resolve(padding.TotalWidth, mw, Engine),
						Mezz.Resolve(padding.TotalHeight, mh, Engine));
				}
			}
			else if (_stateprop.Value == _LoadState.Failed)
			{
				if (_failedimgspec != null)
				{
					this.SetMeasureSize(
						Mezz.Resolve(_failedimgspec.IntrinsicSize.Width + padding.TotalWidth, mw, Engine),
						Mezz.Resolve(_failedimgspec.IntrinsicSize.Height + padding.TotalHeight, mh, Engine));
				}
				else
				{
					this.SetMeasureSize(
						Mezz.Resolve(padding.TotalWidth, mw, Engine),
						Mezz.Resolve(padding.TotalHeight, mh, Engine));
				}
			}
			else if (_stateprop.Value == _LoadState.None)
			{
				if (_noneimgspec != null)
				{
					this.SetMeasureSize(
						Mezz.Resolve(_noneimgspec.IntrinsicSize.Width + padding.TotalWidth, mw, Engine),
						Mezz.Resolve(_noneimgspec.IntrinsicSize.Height + padding.TotalHeight, mh, Engine));
				}
				else
				{
					this.SetMeasureSize(
						Mezz.Resolve(padding.TotalWidth, mw, Engine),
						Mezz.Resolve(padding.TotalHeight, mh, Engine));
				}
			}
			else
			{
				throw new InvalidOperationException();
			}
		}
		
		/// <summary>
		/// The enum names are passed as strings to image_action, so renaming a member changes what
		/// scripts receive.
		/// </summary>
		private enum _LoadState
		{
			Loading,
			Loaded,
			Failed,
			None,
		}
		
		/// <summary>
		/// Event arguments given to image_action scripts, exposing the state name and the image
		/// (null except when Loaded).
		/// </summary>
		public class imageactioneventargs : uieventargs
		{
			private DynamicImage _img;
			private string _state;
			
			public imageactioneventargs(Widget self, string state, DynamicImage img) : base(null, self)
			{
				_state = state;
				_img = img;
			}
			
			public DynamicImage property_image
			{
				get
				{
					return _img;
				}
			}

			public string property_state
			{
				get
				{
					return _state;
				}
			}
		}

		/// <summary>
		/// Counter of issued loads. Every cancel increments it, so a callback compares its captured
		/// copy to tell whether it is still current.
		/// </summary>
		private int _loadseq = 0;
		/// <summary>
		/// Loader handle of the request in flight. It is used only to cancel that request, and null
		/// when none is pending.
		/// </summary>
		private object _pending_load = null;
	}
}
