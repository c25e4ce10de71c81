/*
 * Declares the callback types, input enums and key event the engine exchanges with a native
 * window. It also declares the Window interface through which the engine sizes, shows and closes
 * the window. Through the same interface the engine hosts text and password input boxes and
 * receives mouse, wheel, key, drag-drop and shortcut events.
 */
using System;
using System.Drawing;
using System.Threading;

namespace QuameRio
{
	public delegate void MouseClickHandler(bool shifted, float x, float y);
	/// <summary>
	/// The line counts are doubles to allow fractional scrolling. ispixels and reversed tell the
	/// handler how to read them, and phase is null where no gesture phase is reported.
	/// </summary>
	public delegate void MouseWheelHandler(float x, float y, double verticallines, double horizontallines, bool reversed, bool ispixels, WheelPhase? phase);
	public delegate bool KeyPressHandler(KeyEvent ev);
	public delegate bool WindowClosingHandler(bool isShutdown);
	/// <summary>
	/// The handler gets the final text and how input ended. realtimecb gets the text as it changes.
	/// </summary>
	public delegate void SubmitWindowInputHandler(string text, InputSubmitType submitted);
	public delegate void WindowInputHandler(string text);
	public delegate void DirectoryChooserDelegate(string path);
	public delegate bool DragDropIsOkHandler(string[] files);
	public delegate void DragDropEnterExitHandler(bool entered);
	public delegate void DragDropDroppedHandler(string[] files);
	public delegate void ShortcutHandler(object shortcut);

	/// <summary>
	/// Submit ends input. Tab and ReverseTab ask to move on, which pairs with the hasnext and
	/// hasprevious flags of ShowTextInput.
	/// </summary>
	public enum InputSubmitType
	{
		Submit,
		Tab,
		ReverseTab,
	}

	// Phase of a touchpad scroll gesture (null where the platform does not report one).
	public enum WheelPhase
	{
		Began,
		Changed,
		Ended,
		Cancelled,
	}

	public class KeyEvent
	{
		/// <summary>
		/// IsCommanded and Key are fixed here. IsShifted is the only property that can be set after
		/// construction.
		/// </summary>
		public KeyEvent(bool isCommanded, string keyName)
		{
			IsCommanded = isCommanded;
			Key = keyName;
		}

		public bool IsCommanded { get; private set; }
		public string Key { get; private set; }
		public bool IsShifted { get; set; }
	}

	// The native window the engine draws into and takes input from (OpenGlWindow).
	public interface Window
	{
		void Init();
		void Spin();
		void SwapBuffers();
		/// <summary>
		/// The engine is only handed to the window and is never read back through this interface.
		/// </summary>
		Engine Engine { set; }

		float ScaleFactor { get; }
		float NativeScaleFactor { get; }
		Base.DeviceClass DeviceClass { get; }
		DeviceOrientation Orientation { get; }
		bool ColorSpaceAware { get; }
		SizeF RenderAreaSize { get; }
		SizeF WindowSize { get; set; }
		SizeF MinimumSize { get; set; }
		SizeF MaximumSize { get; set; }
		PointF Location { get; set; }
		Padding Padding { get; }
		bool Visible { get; }
		bool IsMaximized { get; }
		bool IsMinimized { get; }
		bool IsFullScreen { get; }
		string Title { set; }
		System.Drawing.Icon Icon { set; }
		CursorType Cursor { set; }
		bool ShowCursor { set; }

		void Show();
		void Hide();
		void Close();
		void ForceClose();
		void SendToBack();
		void BringToFront();
		void FullScreen();
		void Maximize();
		void Minimize();
		void Restore();
		void MinimizeToTray();

		/// <summary>
		/// Colors, position, size and relative font size let the native box overlay the widget
		/// being edited. maxchars limits the text length.
		/// </summary>
		void ShowTextInput(Color bg, Color fg, bool multiline, int maxchars, PointF p, SizeF s, string str, int relativefontsize, bool userinitiated, bool hasnext, bool hasprevious, SubmitWindowInputHandler cb, WindowInputHandler realtimecb);
		void HideTextInput();
		void CommitTextInput();
		void ChangeTextInput(PointF? p, SizeF? s);
		/// <summary>
		/// This takes the same inputs as ShowTextInput except that there is no multiline flag.
		/// </summary>
		void ShowPasswordInput(Color bg, Color fg, int maxchars, PointF p, SizeF s, string str, int relativefontsize, bool userinitiated, bool hasnext, bool hasprevious, SubmitWindowInputHandler cb, WindowInputHandler realtimecb);
		void HidePasswordInput();
		void CommitPasswordInput();
		void ChangePasswordInput(PointF? p, SizeF? s);
		bool ShowOnScreenKeyboard { get; set; }
		bool TouchscreenKeyboardIsShowing { get; set; }

		void SetIsOkToCloseHandler(WindowClosingHandler handler);
		void SetDragDropHandlers(DragDropIsOkHandler isokhandler, DragDropEnterExitHandler enterexithandler, DragDropDroppedHandler droppedhandler);
		bool IsRectangleOnDesktop(PointF upperleft, SizeF size);
		SizeF PrimaryScreenSize { get; }
		void ShowDirectoryChooser(string title_text, string start_path, DirectoryChooserDelegate dismissed);
		byte[] TakeScreenshot();
		void SetStatusBarStyle(string style);
		/// <summary>
		/// The returned object is an opaque handle. It is passed back to RenameShortcut and
		/// delivered by the Shortcut event.
		/// </summary>
		object AddShortcut(string name, string key);
		void RenameShortcut(object shortcut, string name);

		event Action SizeChanged;
		/// <summary>
		/// ThreadStart is used here only as a parameterless delegate type, alongside Action for
		/// SizeChanged and WakeUp.
		/// </summary>
		event ThreadStart LocationChanged;
		event ThreadStart VisibleChanged;
		event ThreadStart MouseEnter;
		event ThreadStart MouseLeave;
		event ThreadStart Closed;
		event MouseClickHandler PrimaryMouseDown;
		event MouseClickHandler PrimaryMouseMove;
		event MouseClickHandler PrimaryMouseUp;
		event MouseClickHandler SecondaryMouseClick;
		event MouseWheelHandler MouseWheel;
		event KeyPressHandler KeyPress;
		event Action WakeUp;
		event ShortcutHandler Shortcut;
	}
}
