/*
 * Owns the native GL context behind the form. OnHandleCreated picks a pixel format and creates a
 * WGL context on Windows, or reads Mono's X11 display and creates a GLX context elsewhere, and
 * Init makes it current. SwapBuffers and DrawableSize use the same per-platform handles, so only
 * one platform's fields are ever filled. A single TextBox can be overlaid for text or password
 * entry, and every way of closing it goes through _HideInput, which drops both the box and its
 * callback. Dropped file lists are handed to three caller handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Base;
using QuameRio.OpenGL;

namespace QuameRio {
	// The WinForms Form OpenGlWindow draws into: its GL context is made current on the form's window
	// (GLX on Mono's X11 display on Linux, WGL on Windows), plus the native text/password entry overlay and drag & drop.
	public class GlWindow : Form {
		[DllImport("user32.dll")]
		public static extern IntPtr GetDC(IntPtr hwnd);

		[DllImport("user32.dll")]
		public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

		/// <summary>
		/// _hdc is used only on Windows, and _display and _screen only under X11; _context holds
		/// whichever context was created and is kept when the handle is recreated.
		/// </summary>
		private IntPtr _display, _context, _hdc;
		private int _screen;
		private SizeF _minclient, _maxclient;
		/// <summary>
		/// Cursor.Hide and Cursor.Show nest like a counter, so the setter calls them only when the
		/// state really changes.
		/// </summary>
		private bool _cursorshown = true;
		private TextBox _input;
		private SubmitWindowInputHandler _inputcb;

		public readonly HashSet<string> WglExtHash = new HashSet<string>();
		public Engine Engine { get; set; }
		public bool ColorSpaceAware => false;
		public bool ShowOnScreenKeyboard { get; set; }
		public bool TouchscreenKeyboardIsShowing { get; set; }

		public event Action<float> ScaleChanged;
		public event EventHandler<HotKeyPressedEventArgs> AppCommand;

		public GlWindow(OpenGlWindow owner) {
			// With Opaque and AllPaintingInWmPaint set, WinForms never erases the background, so
			// the GL frame is not overdrawn with BackColor between paints.
			SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
		}

		protected override void OnHandleCreated(EventArgs e) {
			base.OnHandleCreated(e);
			if (Utils.IsWindows) {
				_hdc = GetDC(Handle);
				// Requests 24-bit colour and double buffering; the fields left at zero ask for no
				// depth or stencil bits.
				var pfd = new Gdi.PIXELFORMATDESCRIPTOR {
					nSize = (short)Marshal.SizeOf(typeof(Gdi.PIXELFORMATDESCRIPTOR)),
					nVersion = 1,
					dwFlags = Gdi.PFD_DRAW_TO_WINDOW | Gdi.PFD_SUPPORT_OPENGL | Gdi.PFD_DOUBLEBUFFER,
					cColorBits = 24,
				};
				Gdi.SetPixelFormat(_hdc, Gdi.ChoosePixelFormat(_hdc, ref pfd), ref pfd);
				// A recreated handle keeps the existing context, which still fits the new DC
				// because the same pixel format was set just above.
				if (_context == IntPtr.Zero)
					_context = Wgl.wglCreateContext(_hdc);
				// Extension functions are looked up through the current context, so Init has to
				// run before they are loaded.
				Init();
				if (Wgl.LoadWglExtensions())
					WglExtHash.UnionWith(Wgl.Extensions);
				return;
			}

			// Mono's WinForms keeps its X display in XplatUIX11
			var x11 = Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms");
			var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			_display = (IntPtr)x11.GetField("DisplayHandle", flags).GetValue(null);
			_screen = (int)x11.GetField("ScreenNo", flags).GetValue(null);
			if (_context == IntPtr.Zero) {
				// GLX attribute list: boolean attributes stand alone, size attributes take the
				// following value, and the trailing 0 ends the list.
				var attribs = new int[] {
					(int)GlxWrap.GLX_RGBA, (int)GlxWrap.GLX_DOUBLEBUFFER,
					(int)GlxWrap.GLX_RED_SIZE, 8, (int)GlxWrap.GLX_GREEN_SIZE, 8, (int)GlxWrap.GLX_BLUE_SIZE, 8,
					0,
				};
				var visual = GlxWrap.glXChooseVisual(_display, _screen, attribs);
				if (visual == IntPtr.Zero)
					throw new BadOpenGLException("No double-buffered RGB visual for OpenGL (GLX)");
				// Creates the context with no share context; true asks for direct rendering.
				_context = GlxWrap.glXCreateContext(_display, visual, IntPtr.Zero, true);
				// The visual info is needed only to create the context, so it is freed right away.
				GlxWrap.XFree(visual);
				if (_context == IntPtr.Zero)
					throw new BadOpenGLException("Could not create an OpenGL (GLX) context");
				WglExtHash.UnionWith(Marshal.PtrToStringAnsi(GlxWrap.glXQueryExtensionsString(_display, _screen)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			}
			Init();
		}

		// Makes the window's GL context current on the calling (GUI) thread.
		public void Init() {
			if (Utils.IsWindows)
				Wgl.wglMakeCurrent(_hdc, _context);
			else if (!GlxWrap.glXMakeCurrent(_display, Handle, _context))
				throw new BadOpenGLException("Could not make the OpenGL (GLX) context current");
		}

		public void SwapBuffers() {
			if (Utils.IsWindows)
				Gdi.SwapBuffers(_hdc);
			else
				GlxWrap.glXSwapBuffers(_display, Handle);
		}

		// The size of the window GL draws into. Under Mono's X11 the form's window can be larger than ClientSize
		// (the part past the client area is clipped), and GL's origin is its bottom left corner.
		public Size DrawableSize {
			get {
				if (Utils.IsWindows)
					return ClientSize;
				IntPtr root;
				int x, y;
				uint w, h, border, depth;
				GlxWrap.XGetGeometry(_display, Handle, out root, out x, out y, out w, out h, out border, out depth);
				return new Size((int)w, (int)h);
			}
		}

		// No second (texture loading thread) context: DeviceTarget.HasTextureLoadingThread is false.
		public bool SetSecondContext() {
			return false;
		}

		public bool UnsetSecondContext() {
			return false;
		}

		protected override void OnPaintBackground(PaintEventArgs e) {
		}

		protected override void OnPaint(PaintEventArgs e) {
			if (Engine?.DeviceTarget != null)
				Engine.DeviceTarget._forcerender = true;
		}

		// every key reaches KeyDown (arrows, Tab) instead of moving the focus
		protected override bool IsInputKey(Keys keyData) {
			return true;
		}

		protected override void WndProc(ref Message m) {
			const int WM_DPICHANGED = 0x02E0, WM_APPCOMMAND = 0x0319;
			// The low word of WParam is the new DPI, and 96 is 100%, so 144 gives a scale of 1.5.
			if (m.Msg == WM_DPICHANGED) {
				ScaleChanged?.Invoke((m.WParam.ToInt64() & 0xFFFF) / 96f);
			} else if (m.Msg == WM_APPCOMMAND) {
				var key = Keys.None;
				// The command sits in the high word of LParam, masked to its low 12 bits; only
				// commands 11 to 14 become keys, and all others are ignored.
				switch ((m.LParam.ToInt64() >> 16) & 0x0FFF) {
					case 11: key = Keys.MediaNextTrack; break;
					case 12: key = Keys.MediaPreviousTrack; break;
					case 13: key = Keys.MediaStop; break;
					case 14: key = Keys.MediaPlayPause; break;
				}
				if (key != Keys.None)
					AppCommand?.Invoke(this, new HotKeyPressedEventArgs(HotKeyModifierKeys.None, key));
			}
			// Default processing still runs for every message, including the two handled above.
			base.WndProc(ref m);
		}

		public CursorType CursorType {
			set {
				Cursor = value == CursorType.Clickable ? Cursors.Hand : value == CursorType.TextInput ? Cursors.IBeam : Cursors.Default;
			}
		}

		public bool ShowCursor {
			set {
				if (value == _cursorshown)
					return;
				_cursorshown = value;
				if (value)
					Cursor.Show();
				else
					Cursor.Hide();
			}
		}

		public SizeF MinimumClientSize {
			get { return _minclient; }
			set {
				_minclient = value;
				MinimumSize = _WindowSizeFor(value);
			}
		}

		public SizeF MaximumClientSize {
			get { return _maxclient; }
			set {
				_maxclient = value;
				MaximumSize = _WindowSizeFor(value);
			}
		}

		/// <summary>
		/// Adds the current frame size, so a client of 800x600 with a 16x39 frame gives 816x639,
		/// and 800.2 rounds up to 801. An empty size stays Size.Empty, which removes the limit.
		/// </summary>
		Size _WindowSizeFor(SizeF client) {
			if (client.IsEmpty)
				return Size.Empty;
			return new Size((int)Math.Ceiling(client.Width) + Width - ClientSize.Width, (int)Math.Ceiling(client.Height) + Height - ClientSize.Height);
		}


		// NATIVE TEXT ENTRY
		// ---------------------------------------------

		public void ShowTextInput(Color bg, Color fg, bool multiline, int maxchars, Point p, Size s, string str, int relativefontsize, float scale, SubmitWindowInputHandler cb, WindowInputHandler realtimecb) {
			_ShowInput(false, bg, fg, multiline, maxchars, p, s, str, relativefontsize, scale, cb, realtimecb);
		}

		public void ShowPasswordInput(Color bg, Color fg, int maxchars, Point p, Size s, string str, int relativefontsize, float scale, SubmitWindowInputHandler cb, WindowInputHandler realtimecb) {
			_ShowInput(true, bg, fg, false, maxchars, p, s, str, relativefontsize, scale, cb, realtimecb);
		}

		public void HideTextInput() { _HideInput(); }
		public void HidePasswordInput() { _HideInput(); }
		public void CommitTextInput() { _CommitInput(); }
		public void CommitPasswordInput() { _CommitInput(); }
		public void ChangeTextInput(Point? p, Size? s) { _ChangeInput(p, s); }
		public void ChangePasswordInput(Point? p, Size? s) { _ChangeInput(p, s); }

		void _ShowInput(bool password, Color bg, Color fg, bool multiline, int maxchars, Point p, Size s, string str, int relativefontsize, float scale, SubmitWindowInputHandler cb, WindowInputHandler realtimecb) {
			// Any open box is removed first, without calling its callback.
			_HideInput();
			// The font grows 2 points per relativefontsize step before scaling, so a 9 pt form
			// font with step 1 and scale 1.5 gives 16.5 pt.
			var tb = new TextBox {
				UseSystemPasswordChar = password,
				Multiline = multiline,
				BorderStyle = BorderStyle.None,
				BackColor = bg,
				ForeColor = fg,
				Font = new Font(Font.FontFamily, (Font.SizeInPoints + 2 * relativefontsize) * scale),
				Location = p,
				Size = s,
				Text = str ?? "",
			};
			// Zero or a negative value keeps the TextBox's default length limit.
			if (maxchars > 0)
				tb.MaxLength = maxchars;
			// Marks Tab as an input key, so KeyDown sees it instead of the focus moving on.
			tb.PreviewKeyDown += (o, e) => e.IsInputKey |= e.KeyCode == Keys.Tab;
			tb.KeyDown += (o, e) => {
				if (e.KeyCode == Keys.Escape)
					_SubmitInput(null, InputSubmitType.Submit);
				else if (e.KeyCode == Keys.Tab)
					_SubmitInput(tb.Text, e.Shift ? InputSubmitType.ReverseTab : InputSubmitType.Tab);
				else if (e.KeyCode == Keys.Return && !multiline)
					_SubmitInput(tb.Text, InputSubmitType.Submit);
				else
					return;
				// Reached only for handled keys; suppressing the key press stops it from also
				// typing into the box. Return is handled only in single-line boxes, so multiline
				// boxes keep their line breaks.
				e.SuppressKeyPress = true;
			};
			if (realtimecb != null)
				tb.TextChanged += (o, e) => realtimecb(tb.Text);
			_input = tb;
			_inputcb = cb;
			Controls.Add(tb);
			tb.Focus();
		}

		// a null text is a cancel (Escape)
		void _SubmitInput(string text, InputSubmitType how) {
			// The callback is taken before _HideInput clears it, so it runs after the box is gone
			// and may open a new one.
			var cb = _inputcb;
			_HideInput();
			cb?.Invoke(text, how);
		}

		void _CommitInput() {
			if (_input != null)
				_SubmitInput(_input.Text, InputSubmitType.Submit);
		}

		void _HideInput() {
			if (_input == null)
				return;
			var tb = _input;
			_input = null;
			_inputcb = null;
			Controls.Remove(tb);
			tb.Dispose();
			// Gives keyboard focus back to the form so its own key handling resumes.
			Focus();
		}

		void _ChangeInput(Point? p, Size? s) {
			if (_input == null)
				return;
			if (p.HasValue)
				_input.Location = p.Value;
			if (s.HasValue)
				_input.Size = s.Value;
		}


		// DRAG & DROP
		// ---------------------------------------------

		public void SetDragDropHandlers(DragDropIsOkHandler isokhandler, DragDropEnterExitHandler enterexithandler, DragDropDroppedHandler droppedhandler) {
			AllowDrop = true;
			DragEnter += (o, e) => {
				var files = e.Data.GetData(DataFormats.FileDrop) as string[];
				// Effect stays None unless the handler accepts the file list, so refused drags
				// show no drop cursor and cannot be dropped.
				if (files != null && isokhandler(files)) {
					e.Effect = DragDropEffects.Copy;
					enterexithandler(true);
				}
			};
			DragLeave += (o, e) => enterexithandler(false);
			DragDrop += (o, e) => {
				// The hover state is cleared before the files are delivered.
				enterexithandler(false);
				var files = e.Data.GetData(DataFormats.FileDrop) as string[];
				if (files != null)
					droppedhandler(files);
			};
		}
	}
}
