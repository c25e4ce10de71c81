/*
 * Wraps a WinForms GlWindow as the engine's window and turns its form events into the window-level
 * events and upper-case key names that the rest of the program subscribes to. The constructor sets
 * process DPI awareness before it creates the form, then wires form events to handlers that divide
 * mouse coordinates by ScaleFactor and route keys through SendKey. Init must run after
 * construction to initialise the GL form and register the media hotkeys. Spin pumps pending
 * messages so the caller drives the loop. Sizes cross between logical units and device pixels
 * through _ScaleUp and _ScaleDown, and fullscreen state lives in _fullscreen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;					// for DllImport
using System.Security;
using System.Text;
using System.Windows.Forms;
using Base;

namespace QuameRio {
	public class OpenGlWindow : QuameRio.Window, IWin32Window {

		// NATIVE FUNCTIONS & CLASSES
		// ---------------------------------------------

		internal struct POINT {
			public int x;
			public int y;
		}

		/// <summary>
		/// Its layout mirrors the native message record, so PeekMessage, TranslateMessage and
		/// DispatchMessage can fill and read it by reference.
		/// </summary>
		internal struct MSG {
			public IntPtr hwnd;			// HWND
			public uint message;		// UINT
			public IntPtr wParam;		// WPARAM
			public IntPtr lParam;		// LPARAM
			public uint time;			// DWORD
			public POINT pt;
		}

		/// <summary>
		/// A single message buffer that every UnmanagedDoEvents pass reuses; because the field is
		/// static, all instances share it.
		/// </summary>
		private static MSG msg;

    /// <summary>
    /// Writes the character or characters that the given virtual key produces under the supplied
    /// 256-entry keyboard state into receivingBuffer; KeyToChar passes a zero scan code and ignores
    /// the return value.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int ToUnicode (uint virtualKeyCode, uint scanCode, byte[] keyboardState, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder receivingBuffer, int bufferSize, uint flags);


		// BASIC ENUMS
		// ---------------------------------------------

		enum ProcessDpiAwarenessContext {
			DPI_AWARENESS_CONTEXT_UNAWARE = -1,
			DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = -2,
			DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = -3,
			DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4,
			DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED = -5,
		}

		// ---------------------------------------------

		private Engine _e;
		private GlWindow _win;
		private bool _minimized;
		private WindowClosingHandler _evclosing;
		private bool _loaded, _wantsmaximizeonload;

		private FullScreenFormState _fullscreen;

    private KeyboardHook hook;

    [DllImport("user32")]
    static extern bool SetProcessDPIAware();

    [DllImport("user32")]
    static extern bool SetProcessDpiAwarenessContext(ProcessDpiAwarenessContext ctx);


		[DllImport("user32")]
		[SuppressUnmanagedCodeSecurity]
		private static extern bool PeekMessage(
			ref MSG msg, uint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg
		);

		[DllImport("user32")]
		[SuppressUnmanagedCodeSecurity]
		private static extern bool TranslateMessage(ref MSG msg);

		[DllImport("user32")]
		[SuppressUnmanagedCodeSecurity]
		private static extern bool DispatchMessage(ref MSG msg);

		[DllImport("user32")]
		[SuppressUnmanagedCodeSecurity]
		private static extern uint PostMessage(
			uint hWnd, uint Msg, uint wParam, uint lParam
		);

		/// <summary>
		/// Drains the queue without waiting: it loops while PeekMessage returns a message,
		/// translates and dispatches each one, and returns as soon as the queue is empty, so the
		/// caller can render between calls.
		/// </summary>
		internal static void UnmanagedDoEvents() {
			while (PeekMessage(ref msg, 0, 0, 0, 0x0001)) {
				TranslateMessage(ref msg);
				DispatchMessage(ref msg);
			}
		}

		// USER32 / GDI32 / KERNEL32 NATIVE
		// ---------------------------------------------

		[DllImport("gdi32", ExactSpelling = true, CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern int BitBlt(
			int hDestDC, int x, int y, int nWidth, int nHeight, int hSrcDC, int xSrc, int ySrc, int dwRop
		);

		[DllImport("user32", ExactSpelling = true, CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern int GetDC(int hwnd);

		[DllImport("user32", ExactSpelling = true, CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern int ReleaseDC(int hwnd, int hdc);

    [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
    static extern int GetDeviceCaps(int hDC, int nIndex);

    [DllImport("user32")]
    static extern uint GetDpiForWindow (IntPtr windowHandle);


		// HIGH QUALITY DISPLAYS
		// ---------------------------------------------

		public bool PerMonitorDpiAwareV2 {
			// Set once in the constructor; it is true only when the per-monitor v2 context was
			// accepted, and ScaleFactor then reads the DPI of the window itself rather than that
			// of the screen.
			get;
		}



    public OpenGlWindow() {
      // We CRITICALLY need a dpi-aware application here, or Windows
      //  will ruin the size of our window automatically.
      //
      // This must __ALWAYS__ be called before creating the window
      // too.  It must also call this early before any dpi API
      // calls.
      if (Utils.IsWindows) // Linux: no DPI awareness API (ScaleFactor is 1.0 unless -scalefactor=)
      try {
        // A false return or any exception falls back to SetProcessDPIAware and leaves
        // PerMonitorDpiAwareV2 false.
        if (SetProcessDpiAwarenessContext(ProcessDpiAwarenessContext.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
          PerMonitorDpiAwareV2 = true;
        else {
          PerMonitorDpiAwareV2 = false;
          SetProcessDPIAware();
        }
      } catch (Exception e) {
        Log.WriteDebug($"SetProcessDpiAwarenessContext failed. Using SetProcessDPIAware instead. {e}");
        PerMonitorDpiAwareV2 = false;
        SetProcessDPIAware();
      }


			// make the Windows forms library spin for us, using this message
			//   mechanism to break out of the wait of WinForms message loop
			Application.RegisterMessageLoop(delegate { return true; });


			// _win is the form that every member below delegates to; the handlers are attached
			// before Init or Show can raise any events.
			_win = new GlWindow(this);

			// Asks the handler set through SetIsOkToCloseHandler whether closing may proceed,
			// passing true for a Windows shutdown; a false answer cancels the close. With no
			// handler, as during ForceClose, the close goes ahead.
			_win.FormClosing += (object sender, FormClosingEventArgs e) => {
        if (_evclosing != null)
          e.Cancel = !_evclosing(e.CloseReason == CloseReason.WindowsShutDown);
			};

			// Once the form has closed, Closed listeners run first, then the form is disposed and
			// Utils.Exit(0) is called.
			_win.FormClosed += delegate (object a, FormClosedEventArgs b) {
				Closed?.Invoke();
				_win.Dispose();
				Utils.Exit(0);
			};

			_win.MouseDown += ev_ClickDown;
			_win.MouseMove += ev_ClickMove;
			_win.MouseUp += ev_ClickUp;
			_win.MouseWheel += ev_ClickWheel;		// use instead of MouseScroll events
			_win.KeyDown += ev_KeyDown;
			_win.Load += ev_load;
			_win.MouseEnter += ev_MouseEnter;
			_win.MouseLeave += ev_MouseLeave;

			// Application commands go to the same handler as the global hotkeys, and that handler
			// keeps only the four media keys.
			_win.AppCommand += hook_KeyPressed;
			_win.LocationChanged += (object a, EventArgs b) => LocationChanged?.Invoke();
			// VisibleChanged fires only on transitions into or out of the minimized state, which
			// _minimized tracks. While the window is minimized SizeChanged is skipped, unless it
			// is fullscreen, where the form is first refitted to its screen.
			_win.SizeChanged += (object a, EventArgs b) => {
				if (_minimized && _win.WindowState != FormWindowState.Minimized) {
					VisibleChanged?.Invoke();
					_minimized = false;
				} else if (!_minimized && _win.WindowState == FormWindowState.Minimized) {
					VisibleChanged?.Invoke();
					_minimized = true;
				}

				if (_fullscreen != null) {
					_fullscreen.Update(_win);
					SizeChanged?.Invoke();
				} else if (_win.WindowState != FormWindowState.Minimized) {
					SizeChanged?.Invoke();
				}

			};
			// A DPI change overwrites the cached scale, so later ScaleFactor reads skip detection;
			// SizeChanged then lets listeners lay out again.
			_win.ScaleChanged += newScale => {
				Log.WriteDebug($"ScaleChanged: {newScale}");
				_scalefactor = newScale;
				SizeChanged?.Invoke();
			};
		}

    /// <summary>
    /// Call this after construction. It initialises the GL form, then registers the four media keys
    /// as global hotkeys with no modifiers, each reported through hook_KeyPressed.
    /// </summary>
    public void Init () {
      _win.Init();

      hook = new KeyboardHook();
      hook.KeyPressed += hook_KeyPressed;
      hook.RegisterHotKey(HotKeyModifierKeys.None, Keys.MediaNextTrack);
      hook.RegisterHotKey(HotKeyModifierKeys.None, Keys.MediaPlayPause);
      hook.RegisterHotKey(HotKeyModifierKeys.None, Keys.MediaPreviousTrack);
      hook.RegisterHotKey(HotKeyModifierKeys.None, Keys.MediaStop);
    }


		public bool HasWglExtension(string ext) {
			return _win.WglExtHash.Contains(ext);
		}

    /// <summary>
    /// Maps the four media keys to fixed upper-case names and sends each as an unshifted,
    /// non-command key event; any other key is ignored.
    /// </summary>
    private void hook_KeyPressed (object sender, HotKeyPressedEventArgs e) {
      string key = null;
      if (e.Key == Keys.MediaNextTrack)
        key = "MEDIANEXTTRACK";
      else if (e.Key == Keys.MediaPlayPause)
        key = "MEDIAPLAYPAUSE";
      else if (e.Key == Keys.MediaPreviousTrack)
        key = "MEDIAPREVIOUSTRACK";
      else if (e.Key == Keys.MediaStop)
        key = "MEDIASTOP";

      // If nothing was found
      if (key == null)
        return;

      SendKey(new KeyEvent(isCommanded: false, keyName: key) {
        IsShifted = false
      });
    }

		/// <summary>
		/// Locks on the form, so these two methods cannot interleave when called from different
		/// threads.
		/// </summary>
		public bool SetSecondContext() {
			lock (_win) {
				return _win.SetSecondContext();
			}
		}

		public bool UnsetSecondContext() {
			lock (_win) {
				return _win.UnsetSecondContext();
			}
		}

		public DeviceOrientation Orientation { get { return DeviceOrientation.Rotate_0; }}


    public System.Drawing.Icon Icon {
      set => _win.Icon = value;
    }


    public CursorType Cursor {
      set => _win.CursorType = value;
    }


    /// <summary>
    /// Shortcuts do nothing here: subscriptions are discarded, AddShortcut returns null and
    /// RenameShortcut ignores its arguments.
    /// </summary>
    public event ShortcutHandler Shortcut { add { } remove { } }

    public object AddShortcut (string name, string key) {
      return null;
    }

    public void RenameShortcut (object shortcut, string name) {
    }


    /// <summary>
    /// Starts from the layout character for the key, overrides it with a fixed name for navigation,
    /// editing and function keys, and upper-cases the result. For example, Keys.A unshifted gives
    /// "a" and then "A", while Keys.Left gives "LEFT". An empty result means the key has no
    /// mapping.
    /// </summary>
    private string GetKey (KeyEventArgs key) {
      // AltGr is treated as Alt and Control held together.
      string k = KeyToChar(key.KeyCode, key.Shift, key.Alt && key.Control);
      Log.WriteDebug("GETKEY. KeyToChar({0}, {1}, {2}) -> {3}", key.KeyCode, key.Shift, key.Alt && key.Control, k);

			switch (key.KeyCode) {
				case Keys.BrowserBack: k = "BROWSERBACK"; break;
				case Keys.BrowserForward: k = "BROWSERFORWARD"; break;
				case Keys.BrowserHome: k = "BROWSERHOME"; break;
				case Keys.BrowserSearch: k = "BROWSERSEARCH"; break;
				case Keys.Up: k = "UP"; break;
				case Keys.Right: k = "RIGHT"; break;
				case Keys.Down: k = "DOWN"; break;
				case Keys.Left: k = "LEFT"; break;
				case Keys.Delete: k = "DELETE"; break;
				case Keys.Home: k = "HOME"; break;
				case Keys.End: k = "END"; break;
				case Keys.Prior: k = "PAGEUP"; break;
				case Keys.Next: k = "PAGEDOWN"; break;
				case Keys.Tab: k = "TAB"; break;
				case Keys.Back: k = "BACKSPACE"; break;
				case Keys.Return: k = "ENTER"; break;
				case Keys.Escape: k = "ESCAPE"; break;
  			case Keys.Space: k = "SPACE"; break;
				case Keys.F1: k = "F1"; break;
				case Keys.F2: k = "F2"; break;
				case Keys.F3: k = "F3"; break;
				case Keys.F4: k = "F4"; break;
				case Keys.F5: k = "F5"; break;
				case Keys.F6: k = "F6"; break;
				case Keys.F7: k = "F7"; break;
				case Keys.F8: k = "F8"; break;
				case Keys.F9: k = "F9"; break;
				case Keys.F10: k = "F10"; break;
				case Keys.F11: k = "F11"; break;
				case Keys.F12: k = "F12"; break;
			}

      // Upper-casing makes letter names the same with or without Shift; the shift state travels
      // separately in IsShifted.
      return k.ToUpper();
    }

    /// <summary>
    /// On Windows it builds a synthetic keyboard state that holds only the requested modifiers and
    /// asks ToUnicode for the character, so the active layout decides the result; elsewhere it uses
    /// a fixed US table.
    /// </summary>
    static string KeyToChar (Keys keys, bool shift, bool altGr) {
      if (!Utils.IsWindows)
        return ManagedKeyToChar(keys, shift);
      var sb = new StringBuilder(256);
      var keyboardState = new byte[256];
      if (shift) {
        // ToUnicode treats an entry whose high bit is set as a key that is held down.
        keyboardState[0x10] = 0xff;
      }
      if (altGr) {
        keyboardState[0x11] = 0xff;
        keyboardState[0x12] = 0xff;
      }
      // The return value is ignored; only what ToUnicode wrote into sb is returned, which is empty
      // when it wrote nothing.
      ToUnicode((uint)keys, 0, keyboardState, sb, 256, 0);
      return sb.ToString();
    }

    // KeyToChar without user32 (US layout), for Mono on Linux
    static string ManagedKeyToChar (Keys keys, bool shift) {
      // Letters are offset from 'a' or 'A': Keys.C is two past Keys.A, so it yields "c", or "C"
      // with shift.
      if (keys >= Keys.A && keys <= Keys.Z)
        return ((char)((shift ? 'A' : 'a') + (keys - Keys.A))).ToString();
      // Digits index into a ten-character row, and the shifted row holds the symbols. For example,
      // Keys.D2 with shift gives index 2, which is "@".
      if (keys >= Keys.D0 && keys <= Keys.D9)
        return (shift ? ")!@#$%^&*(" : "0123456789")[keys - Keys.D0].ToString();
      // NumPad0 through Divide are sixteen consecutive codes, and each maps by its position to one
      // character of the string.
      if (keys >= Keys.NumPad0 && keys <= Keys.Divide)
        return "0123456789*+,-./"[keys - Keys.NumPad0].ToString();
      // Oem1 through Oemtilde are seven consecutive codes, so each row holds one character per
      // code.
      if (keys >= Keys.Oem1 && keys <= Keys.Oemtilde)
        return (shift ? ":+<_>?~" : ";=,-./`")[keys - Keys.Oem1].ToString();
      // OemOpenBrackets through OemQuotes are four consecutive codes, matching the four characters
      // in each row.
      if (keys >= Keys.OemOpenBrackets && keys <= Keys.OemQuotes)
        return (shift ? "{|}\"" : "[\\]'")[keys - Keys.OemOpenBrackets].ToString();
      // Every other key yields an empty string, except space, which yields a blank; GetKey later
      // renames space to "SPACE".
      return keys == Keys.Space ? " " : "";
    }

    /// <summary>
    /// Keys that map to an empty name are dropped. The command flag is Control without Alt, so
    /// AltGr combinations are not commands, and e.Handled reports whether any listener consumed the
    /// key.
    /// </summary>
    private void ev_KeyDown (object sender, KeyEventArgs e) {
      var key = GetKey(e);
      if (key == "")
        return; // Do not send this event; it went off the map

      e.Handled = SendKey(new QuameRio.KeyEvent(isCommanded:e.Control && !e.Alt, keyName:key) {
        IsShifted = e.Shift
      });
    }


    /// <summary>
    /// Calls the KeyPress listeners one at a time in subscription order and stops at the first that
    /// returns true, so later listeners never see a consumed key. It returns false when there are
    /// no listeners or none consumes the key.
    /// </summary>
    public bool SendKey (KeyEvent ev) {
			if (KeyPress == null)
				return false;
			foreach (KeyPressHandler del in KeyPress.GetInvocationList()) {
				if ((bool)del.DynamicInvoke(ev))
					return true;
			}
			return false;
    }

    private void ev_MouseLeave (object o, EventArgs e) {
      MouseLeave?.Invoke();
    }

    private void ev_MouseEnter (object o, EventArgs e) {
      MouseEnter?.Invoke();
    }


    /// <summary>
    /// Coordinates arrive in device pixels and are divided by ScaleFactor into logical units; at
    /// 2.0, a pixel position of (200, 100) becomes (100, 50).
    /// </summary>
    private void ev_ClickMove (object o, MouseEventArgs e) {
			var x = e.X / ScaleFactor;
			var y = e.Y / ScaleFactor;
      PrimaryMouseMove?.Invoke((System.Windows.Forms.Control.ModifierKeys == Keys.Shift), x, y);
    }

    /// <summary>
    /// Left and right buttons become primary-down and secondary-click events, and the two side
    /// buttons become BROWSERBACK and BROWSERFORWARD key events. Other buttons are ignored, and the
    /// shift flag is true only when Shift is the sole modifier held.
    /// </summary>
    private void ev_ClickDown (object o, MouseEventArgs e) {
			float x = e.X / ScaleFactor;
			float y = e.Y / ScaleFactor;
			if (e.Button == MouseButtons.Left) {
        PrimaryMouseDown?.Invoke((System.Windows.Forms.Control.ModifierKeys == Keys.Shift), x, y);
			} else if (e.Button == MouseButtons.Right) {
        SecondaryMouseClick?.Invoke((System.Windows.Forms.Control.ModifierKeys == Keys.Shift), x, y);
			} else if (e.Button == MouseButtons.XButton1) {
        SendKey(new KeyEvent(false, "BROWSERBACK"));
			} else if (e.Button == MouseButtons.XButton2) {
        SendKey(new KeyEvent(false, "BROWSERFORWARD"));
			}
    }

    public void ev_ClickWheel (object o, MouseEventArgs e) {
			var x = e.X / ScaleFactor;
			var y = e.Y / ScaleFactor;
      // The delta is converted to lines and negated; for example, a Delta of 120 with three scroll
      // lines configured gives -3.0.
      MouseWheel?.Invoke(x, y, -e.Delta * SystemInformation.MouseWheelScrollLines / 120.0, 0, false, false, null);
    }

    /// <summary>
    /// Only the left button reports a release; other buttons raise no up event.
    /// </summary>
    private void ev_ClickUp (object o, MouseEventArgs e) {
			var x = e.X / ScaleFactor;
			var y = e.Y / ScaleFactor;
			if (e.Button == MouseButtons.Left) {
        PrimaryMouseUp?.Invoke((System.Windows.Forms.Control.ModifierKeys == Keys.Shift), x, y);
      }
    }


    /// <summary>
    /// FullScreen and Maximize called before load only record what was asked; once the form is
    /// loaded they are replayed here against the real window.
    /// </summary>
    private void ev_load (object sender, EventArgs e) {
      _loaded = true;

			if (_fullscreen != null) {
				FullScreen();
			}
			if (_wantsmaximizeonload) {
				Maximize();
			}
		}





		// NATIVE DISPLAY INFO
		// ---------------------------------------------

		private bool? _isphone;

		/// <summary>
		/// The -phone command-line argument, looked up once and cached in _isphone, makes the
		/// window report itself as a phone; without it the window reports a computer.
		/// </summary>
		public DeviceClass DeviceClass {
			get {
				if (!_isphone.HasValue) {

					// (optional) spoof a phone
					_isphone = ((IList<string>)CommandLine.Args).IndexOf("-phone") != -1;
				}

				if (!_isphone.Value) {
					return DeviceClass.Computer;
				} else {
					return DeviceClass.Phone;
				}
			}
		}

    private float? _scalefactor;   // 96 dpi is 1.0 - 192 dpi is 2.0



    /// <summary>
    /// Resolved once and then cached. A -scalefactor= argument wins (the last one if there are
    /// several), then 1.0 off Windows, then the window's own DPI under per-monitor v2, otherwise
    /// the screen's DPI. DPI values are divided by 96, so 144 dpi gives 1.5. ScaleChanged later
    /// overwrites the cache.
    /// </summary>
    public float ScaleFactor {
      get {
        if (!_scalefactor.HasValue) {

          // (optional) spoof a retina
          foreach (var arg in CommandLine.Args) {
            if (arg.StartsWith("-scalefactor=")) {
              // Convert.ToSingle parses with the current culture and throws on text it cannot
              // parse.
              _scalefactor = Convert.ToSingle(arg.Substring("-scalefactor=".Length));
            }
          }

          if (!_scalefactor.HasValue && !Utils.IsWindows)
            _scalefactor = 1.0f;
          if (!_scalefactor.HasValue) {
            if (PerMonitorDpiAwareV2) {
                // Reads the form's Handle, so the DPI is the one Windows reports for that window.
                uint dpi = GetDpiForWindow(Handle);
                _scalefactor = (float)dpi / 96.0f;
            } else {
                // A zero window handle gives the device context of the whole screen, which is
                // released right after the query.
                var hdc = GetDC(0);
                var ppi = GetDeviceCaps(hdc, 88);
                ReleaseDC(0, hdc);
                _scalefactor = (float)ppi / 96.0f;
            }
          }
        }

        return _scalefactor.Value;
      }
    }


    public float NativeScaleFactor {
			get {
				return ScaleFactor;
			}
    }

		public bool ColorSpaceAware {
			get {
				return _win.ColorSpaceAware;
			}
		}









    // WINDOWING COMMANDS
    // ---------------------------------------------


    public void Spin () {
      // Pumps the pending messages once and returns; off Windows it uses Application.DoEvents
      // instead of the user32 loop.
      if (!Utils.IsWindows)
        Application.DoEvents();
      else
      UnmanagedDoEvents();
    }


    public void SwapBuffers() {
      _win.SwapBuffers();
    }

    internal Size DrawableSize => _win.DrawableSize;





    public void SetStatusBarStyle(string style) {
    }


    public QuameRio.Engine Engine {
      set {
        _e = value;
        _win.Engine = value;
      }
    }

    public void Show() {
      _win.Show();
    }

    public void Hide() {
      _win.Hide();
    }

    public void Close() {
      _win.Close();
    }

    /// <summary>
    /// Clears the closing handler while Close runs, so the FormClosing check cannot cancel the
    /// close, then puts the handler back.
    /// </summary>
    public void ForceClose() {
			var tmp = _evclosing;
      _evclosing = null;
      _win.Close();
			_evclosing = tmp;	// do it in a callback if it's important you still register normally
    }

    public void SendToBack() {
      _win.SendToBack();
    }

		/// <summary>
		/// Un-minimizes and shows the form if needed before activating it. Switching TopMost on and
		/// off lifts it above other windows, and this is skipped when the form is already TopMost
		/// so that setting stays untouched.
		/// </summary>
		public void BringToFront() {
			if (_win.WindowState == FormWindowState.Minimized)
				_win.WindowState = FormWindowState.Normal;
			if (!_win.Visible)
				_win.Show();
			_win.Activate();
			_win.BringToFront();
			_win.Activate();
			if (!_win.TopMost) {
				// HACK - to bring to the top, we have to switch top most on & off
				_win.TopMost = true;
				_win.TopMost = false;
			}
		}


    /// <summary>
    /// Always creates a fresh state. Before load it only records the state, which ev_load later
    /// applies; after load the form is set to Normal first, so the state that Maximize saves, and
    /// Restore brings back, is Normal.
    /// </summary>
    public void FullScreen() {
			_fullscreen = new FullScreenFormState();
			if (_loaded) {
				_win.WindowState = FormWindowState.Normal;
				_fullscreen.Maximize(_win);
			}
			SizeChanged?.Invoke();
    }

		/// <summary>
		/// Once the form is loaded this toggles between maximized and normal; before load it only
		/// sets the flag that ev_load acts on. SizeChanged is raised in both cases.
		/// </summary>
		public void Maximize() {
			if (!_loaded) {
				_wantsmaximizeonload = true;
			} else {
				if (_win.WindowState != FormWindowState.Maximized) {
					_win.WindowState = FormWindowState.Maximized;
				} else {
					_win.WindowState = FormWindowState.Normal;
				}
			}
			SizeChanged?.Invoke();
		}

		public void Minimize() {
      _win.WindowState = FormWindowState.Minimized;
		}

    public void Restore() {
			// _fullscreen is cleared before the saved bounds are applied, so the SizeChanged
			// handler they trigger does not refit the form to the screen.
			if (_fullscreen != null) {
				var fs = _fullscreen;
				_fullscreen = null;
				fs.Restore(_win);
			}
      _win.WindowState = FormWindowState.Normal;
      SizeChanged?.Invoke();
    }



	  public bool ShowOnScreenKeyboard {
			get {
				return _win.ShowOnScreenKeyboard;
			}
			set {
				_win.ShowOnScreenKeyboard = value;
			}
		}

		public bool TouchscreenKeyboardIsShowing {
			get {
				return _win.TouchscreenKeyboardIsShowing;
			}
			set {
				_win.TouchscreenKeyboardIsShowing = value;
			}
		}

    public void ShowTextInput (Color bg, Color fg, bool multiline, int maxchars, PointF p, SizeF s, string str, int relativefontsize, bool userinitiated, bool hasnext, bool hasprevious, SubmitWindowInputHandler cb, WindowInputHandler realtimecb) {
      // Position and size are scaled to device pixels and the scale itself is passed along;
      // userinitiated, hasnext and hasprevious are not forwarded.
      _win.ShowTextInput(bg, fg, multiline, maxchars, _ScaleUp(p), _ScaleUp(s), str, relativefontsize, ScaleFactor, cb, realtimecb);
		}

    public void HideTextInput () {
      _win.HideTextInput();
    }

    public void CommitTextInput () {
      _win.CommitTextInput();
    }

    public void ChangeTextInput (System.Nullable<PointF> p, System.Nullable<SizeF> s) {
      // A null position or size is passed on as null; non-null values are scaled to pixels.
      _win.ChangeTextInput(
        p == null ? null : (System.Nullable<Point>)_ScaleUp(p.Value),
        s == null ? null : (System.Nullable<Size>)_ScaleUp(s.Value)
      );
    }

    public void ShowPasswordInput (Color bg, Color fg, int maxchars, PointF p, SizeF s, string str, int relativefontsize, bool userinitiated, bool hasnext, bool hasprevious, SubmitWindowInputHandler cb, WindowInputHandler realtimecb) {
      _win.ShowPasswordInput(bg, fg, maxchars, _ScaleUp(p), _ScaleUp(s), str, relativefontsize, ScaleFactor, cb, realtimecb);
    }

    public void HidePasswordInput () {
      _win.HidePasswordInput();
    }

    public void CommitPasswordInput () {
      _win.CommitPasswordInput();
    }

    public void ChangePasswordInput (PointF? p, SizeF? s) {
      _win.ChangePasswordInput(
        p == null ? null : (System.Nullable<Point>)_ScaleUp(p.Value),
        s == null ? null : (System.Nullable<Size>)_ScaleUp(s.Value)
      );
    }

    /// <summary>
    /// The handler decides in FormClosing whether a close may proceed; null lets every close
    /// through.
    /// </summary>
    public void SetIsOkToCloseHandler (WindowClosingHandler handler) {
			_evclosing = handler;
    }

    public void SetDragDropHandlers (DragDropIsOkHandler isokhandler, DragDropEnterExitHandler enterexithandler, DragDropDroppedHandler droppedhandler) {
      _win.SetDragDropHandlers(isokhandler, enterexithandler, droppedhandler);
    }


    /// <summary>
    /// Both inputs are scaled to pixels, but only the upper-left point is tested. It returns true
    /// as soon as that point lies within any screen's bounds (edges included), and false otherwise.
    /// </summary>
    public bool IsRectangleOnDesktop (PointF upperleft, SizeF size) {
      upperleft = (PointF)_ScaleUp(upperleft);
      size = (SizeF)_ScaleUp(size);

      // for each display, iterate bounds...
      foreach (Screen s in Screen.AllScreens) {
        Log.WriteDebug(s.Bounds.ToString());
        // loop through the boundaries of each monitor
        //  if the upperleft point is contained, then yes
        //   TRUE
        var b = (Rectangle)s.Bounds;
        if (upperleft.X >= b.Left && upperleft.X <= b.Right &&
            upperleft.Y >= b.Top && upperleft.Y <= b.Bottom) {
          return true;
        }
      }
      return false;
    }

    public SizeF PrimaryScreenSize {
      get {
        // The primary screen's pixel size is divided by ScaleFactor, so a 3840x2160 screen at 2.0
        // reports 1920x1080.
        return _ScaleDown(new Size(
          Screen.PrimaryScreen.Bounds.Right - Screen.PrimaryScreen.Bounds.Left,
          Screen.PrimaryScreen.Bounds.Bottom - Screen.PrimaryScreen.Bounds.Top
        ));
      }
    }


    /// <summary>
    /// Shows a modal folder dialog and then calls dismissed once, with the chosen path on OK or
    /// null otherwise.
    /// </summary>
    public void ShowDirectoryChooser (string title_text, string start_path, DirectoryChooserDelegate dismissed) {
      FolderBrowserDialog folder = new FolderBrowserDialog();
      if (title_text != null) folder.Description = title_text;
      folder.SelectedPath = start_path;
      if (folder.ShowDialog() == DialogResult.OK) {
				dismissed(folder.SelectedPath);
      } else {
				dismissed(null);
			}
    }



    #region properties
		public SizeF MinimumSize {
			get {
        return _win.MinimumClientSize;
			}
			set {
        _win.MinimumClientSize = value;
			}
		}

		public SizeF MaximumSize {
			get {
        return _win.MaximumClientSize;
			}
			set {
        _win.MaximumClientSize = value;
			}
		}

    /// <summary>
    /// This is the outer form size, borders included, converted between logical units and pixels;
    /// RenderAreaSize uses the client area instead.
    /// </summary>
    public SizeF WindowSize {
      get {
				return _ScaleDown((Size)_win.Size);
      }
      set {
        _win.Size = (System.Drawing.Size)_ScaleUp(value);
      }
    }

		public SizeF RenderAreaSize {
			get {
				return _ScaleDown((Size)_win.ClientSize);
			}
		}

		public Padding Padding {
			get {
				return new Padding(0, 0, 0, 0);
			}
		}

		public event Action SizeChanged;

		/// <summary>
		/// Unlike the sizes, the location is not scaled. The setter switches the form to manual
		/// placement so WinForms uses the given point, and rounds each coordinate.
		/// </summary>
		public PointF Location {
			get {
				return new PointF(_win.Location.X, _win.Location.Y);
			}
			set {
        _win.StartPosition = FormStartPosition.Manual;
        _win.Location = new System.Drawing.Point((int)Math.Round(value.X), (int)Math.Round(value.Y));
			}
		}

		public event System.Threading.ThreadStart LocationChanged;

		/// <summary>
		/// A minimized window counts as not visible, in line with the VisibleChanged transitions
		/// raised on minimize and restore.
		/// </summary>
		public bool Visible {
			get {
				return _win.Visible && _win.WindowState != FormWindowState.Minimized;
			}
		}

    public bool IsMaximized {
      get {
        return _win.WindowState == FormWindowState.Maximized;
      }
    }

    public bool IsFullScreen {
      get {
        return _fullscreen != null;
      }
    }

    public bool IsMinimized {
      get {
        return _win.WindowState == FormWindowState.Minimized;
      }
    }

		public event System.Threading.ThreadStart VisibleChanged;

		public string Title {
			set {
				_win.Text = value;
			}
		}


    public event MouseClickHandler PrimaryMouseDown;
    public event MouseClickHandler PrimaryMouseMove;
    public event MouseClickHandler PrimaryMouseUp;
    public event MouseClickHandler SecondaryMouseClick;
    public event MouseWheelHandler MouseWheel;
    public event System.Threading.ThreadStart MouseLeave;
    public event System.Threading.ThreadStart MouseEnter;
    public event KeyPressHandler KeyPress;
    public event System.Threading.ThreadStart Closed;


		public event Action WakeUp;

		public bool ShowCursor {
			set {
				_win.ShowCursor = value;
			}
		}



    public byte[] TakeScreenshot() {
      return null;
    }

		public IntPtr Handle {
			get {
				return _win.Handle;
			}
		}


		// ---------------------------------------------

		public void MinimizeToTray() {
			Hide();
		}
    #endregion


		/// <summary>
		/// Converts logical units to device pixels and rounds to the nearest pixel; at 1.25, a
		/// width of 101 becomes 126.25 and then 126.
		/// </summary>
		private Size _ScaleUp (SizeF s) {
			return new Size((int)Math.Round(s.Width * ScaleFactor), (int)Math.Round(s.Height * ScaleFactor));
		}

		private Point _ScaleUp (PointF p) {
			return new Point((int)Math.Round(p.X * ScaleFactor), (int)Math.Round(p.Y * ScaleFactor));
		}

		/// <summary>
		/// Converts device pixels back to logical units without rounding, so the results can be
		/// fractional.
		/// </summary>
		private SizeF _ScaleDown (Size s) {
			return new SizeF(s.Width / ScaleFactor, s.Height / ScaleFactor);
		}
  }
}
