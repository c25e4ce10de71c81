/*
 * Holds a Win32 window-positioning import and the state object that moves a WinForms form into and
 * out of borderless fullscreen. FullScreenFormState saves the form's state, border style and
 * bounds on entry, fits the form to the screen it overlaps most, and Restore puts the saved values
 * back; OpenGlWindow calls Update again on each size change while fullscreen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices; // for DllImport

// ---------------

namespace QuameRio {
  public class WinApi {
    private const int SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll")]
    public static extern void SetWindowPos (
      IntPtr hwnd,
      IntPtr hwndInsertAfter,
      int X,
      int Y,
      int width,
      int height,
      uint flags
    );

    static IntPtr HWND_TOP = IntPtr.Zero;
    #region fullscreen

  	public static void SetWinFullScreen(Form f) {
  	}
    #endregion
  }


  public class FullScreenFormState {
    private FormWindowState winState;
    private FormBorderStyle brdStyle;
    private Rectangle bounds;
    private bool IsMaximized;

    /// <summary>
    /// Acts only once per entry into fullscreen. State is saved before the border is removed so
    /// that Restore can bring it back, and the TopMost toggle around Activate raises the form
    /// without leaving it topmost.
    /// </summary>
    public void Maximize(Form targetForm) {
      if(!IsMaximized) {
        IsMaximized = true;
        Save(targetForm);
        targetForm.WindowState = FormWindowState.Normal;
        targetForm.FormBorderStyle = FormBorderStyle.None;
        targetForm.TopMost = true;
				targetForm.Activate();
        targetForm.TopMost = false;
				Update(targetForm);
      }
    }


		/// <summary>
		/// Picks the screen whose overlap with the form has the largest area; because of &gt;=,
		/// ties and zero overlaps go to the later screen. MinimumSize is cleared while the form is
		/// resized to cover that screen, so it cannot hold the form larger, and is restored
		/// afterwards.
		/// </summary>
		public void Update(Form targetForm) {
			var r1 = new Rectangle(targetForm.Location, targetForm.Size);
			Screen bestscreen = null;
      Rectangle intersection = new Rectangle(0, 0, 0, 0);
			foreach (Screen screen in Screen.AllScreens) {
        var r2 = Rectangle.Intersect(screen.Bounds, r1);
				if (r2.Width * r2.Height >= intersection.Width * intersection.Height) {
					intersection = r2;
					bestscreen = screen;
				}
      }
			if (bestscreen != null) {
				var b = bestscreen.Bounds;
				targetForm.Location = new Point(b.X, b.Y);
				var s = targetForm.MinimumSize;
				targetForm.MinimumSize = new Size(0, 0);
        // +1 for a windows bug, where we need the screen to resize
				targetForm.Size = new Size(b.Width, b.Height + 1);
				targetForm.MinimumSize = s;
			}
		}


    public void Save(Form targetForm) {
      winState = targetForm.WindowState;
      brdStyle = targetForm.FormBorderStyle;
      bounds = targetForm.Bounds;
    }

    /// <summary>
    /// Applies the saved state, border style and bounds in that order, then clears IsMaximized so
    /// the next Maximize saves again.
    /// </summary>
    public void Restore(Form targetForm) {
      targetForm.WindowState = winState;
      targetForm.FormBorderStyle = brdStyle;
      targetForm.Bounds = bounds;

      IsMaximized = false;
    }
  }
}
