/*
 * Turns global hot keys into events. A hidden NativeWindow receives WM_HOTKEY and decodes the
 * modifiers and key into HotKeyPressedEventArgs, and KeyboardHook re-raises them with itself as
 * the sender. Each registration takes the next id from a counter starting at 1.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Base;

namespace QuameRio {
	[Flags]
	public enum HotKeyModifierKeys : uint {
		None = 0,
		Alt = 1,
		Control = 2,
		Shift = 4,
		Win = 8,
	}

	public class HotKeyPressedEventArgs : EventArgs {
		public HotKeyPressedEventArgs(HotKeyModifierKeys modifier, Keys key) {
			Modifier = modifier;
			Key = key;
		}

		public HotKeyModifierKeys Modifier { get; }
		public Keys Key { get; }
	}

	// System-wide hot keys (the media keys) through user32 RegisterHotKey. Windows only: elsewhere nothing is registered.
	public class KeyboardHook {
		[DllImport("user32.dll")]
		static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

		class HotKeyWindow : NativeWindow {
			const int WM_HOTKEY = 0x0312;

			public event EventHandler<HotKeyPressedEventArgs> KeyPressed;

			public HotKeyWindow() {
				CreateHandle(new CreateParams());
			}

			protected override void WndProc(ref Message m) {
				base.WndProc(ref m);
				if (m.Msg == WM_HOTKEY) {
					// The low word of LParam holds the modifiers and the high word holds the
					// virtual key.
					var lparam = m.LParam.ToInt64();
					KeyPressed?.Invoke(this, new HotKeyPressedEventArgs((HotKeyModifierKeys)(lparam & 0xFFFF), (Keys)((lparam >> 16) & 0xFFFF)));
				}
			}
		}

		private readonly HotKeyWindow _window;
		private int _id;

		public event EventHandler<HotKeyPressedEventArgs> KeyPressed;

		public KeyboardHook() {
			if (!Utils.IsWindows)
				return;
			_window = new HotKeyWindow();
			_window.KeyPressed += (sender, e) => KeyPressed?.Invoke(this, e);
		}

		/// <summary>
		/// Does nothing off Windows, where no window exists.
		/// </summary>
		public void RegisterHotKey(HotKeyModifierKeys modifier, Keys key) {
			if (_window != null)
				RegisterHotKey(_window.Handle, ++_id, (uint)modifier, (uint)key);
		}
	}
}
