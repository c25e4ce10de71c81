using System;
using System.Drawing;

using Zendazo.Runtime;

namespace QuameRio
{
	/// <summary>
	/// This widget displays an image.
	/// </summary>
	[ZendazoObject("image")]
	public class ImageWidget : Widget
	{
		/// <summary>
		/// Parsed from _imgprop in _Update. It stays null until an image is set, and then
		/// measurement counts padding only.
		/// </summary>
		Drawable _imgspec;
		DrawNode _img;

		StringZendazoProperty _imgprop;

		/// <summary>
		/// Construct a new ImageWidget
		/// </summary>
		/// <param name="engine"></param>
		/// <param name="loadcontext"></param>
		[ZendazoConstructor]
		public ImageWidget(Engine engine, LoadContext loadcontext)
			: base(engine,loadcontext, "image")
		{
            EnsureSelfNode();
		}


		/// <summary>
		/// The image that is displayed in this widget. This is an image descriptor
		/// in the format described in the manual for the style= property.
		/// (e.g. "solid 100px 50px #ff0000", or "ghost 100px 50px".)
		/// </summary>
		[ZendazoProperty("image", Type = typeof(string))]
		public object Image
		{
			set
			{
				this._imgprop.Set(this, value);
			}
		}

		/// <summary>
		/// This clean up code is called to free up native resources related to this
		/// instance.
		/// </summary>
		protected override void _Dispose()
		{
			base._Dispose();

			this._imgprop.Dispose();
		}


		/// <summary>
		/// This provides any implementation-specific code to recompute this
		/// widget, after it has been marked dirty.
		/// </summary>
		protected override void _Update()
		{
			base._Update();

			// Reparses only when the bound value changed. The previous DrawNode is passed in so
			// CreateHelper can reuse or replace it.
			if (this._imgprop.IfDirtyDoClean())
			{
				_imgspec = Drawable.Parse(_loadcontext, _imgprop.Value);
				_img = DrawNode.CreateHelper(this,_imgspec,this.State,_img, this.Nodes.Self);

				// A new drawable can have a different intrinsic size.
				this.RequestLayout();
			}
		}

		public string _debug_image { get { return _imgprop.Value; } }



        /// <summary>
        /// Desired size is padding plus the drawable's intrinsic size, then resolved against the
        /// constraints. Example: 4 px padding on each side around a 100x50 image gives 108x58.
        /// </summary>
        protected override void OnMeasure(Mezz mw, Mezz mh, RectangleF clip)
		{
			Padding p = this.GetPadding();

			float w = p.TotalWidth;
			float h = p.TotalHeight;

			if (_imgspec != null)
			{
				w += _imgspec.IntrinsicSize.Width;
				h += _imgspec.IntrinsicSize.Height;
			}

			this.SetMeasureSize(Mezz.Resolve(w, mw, this.Engine), Mezz.Resolve(h, mh, this.Engine));
		}

		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			Padding p = GetPadding();

			// Drawn inside the padding. _img is null until an image has been set.
			_img?.Show(this.Nodes.Self, x + p.Left, y + p.Top, w - p.TotalWidth, h - p.TotalHeight, this.BaseThickness);
		}
	}
}
