/*
 * Sets up a temporary OpenGL context on this form's window handle so that WGL extension functions
 * can be loaded and the renderer name read. LoadWgl fills the caller's pixel format descriptor,
 * chooses and sets a matching format on the window's device context, then creates a rendering
 * context and makes it current. A failure at any of these steps shows an error box and calls
 * Utils.Exit(-1).
 */
using System;
using System.Windows.Forms;
using QuameRio.OpenGL;
using Base;

namespace QuameRio
{
    class WglLoaderWindow : Form
    {
        /// <summary>
        /// Returns whether LoadWglExtensions succeeded and passes the filled descriptor back by
        /// ref. The order of steps matters: the pixel format must be set before wglCreateContext,
        /// and a context must be current before extensions are loaded or glGetString is called.
        /// </summary>
        public bool LoadWgl(ref Gdi.PIXELFORMATDESCRIPTOR pfd, out string rendererString)
        {
            // Windows expects nSize to hold the size of the marshalled struct.
            pfd.nSize = (short)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Gdi.PIXELFORMATDESCRIPTOR));
            pfd.nVersion = 1;
            pfd.dwFlags =
                Gdi.PFD_DRAW_TO_WINDOW |
                Gdi.PFD_SUPPORT_OPENGL |
                Gdi.PFD_DOUBLEBUFFER |
                0x200; // PFD_SWAP_EXCHANGE

            //pfd is a PIXELFORMATDESCRIPTOR that will describe our requirements
            pfd.iPixelType = 0;	//PFD_TYPE_RGBA
            //We want to create a true color context, 24 bits and 24 bits for the depth buffer.
            pfd.cColorBits = 24;
            // Zero component sizes and shifts leave the split of the 24 colour bits to
            // ChoosePixelFormat, which returns the closest format it supports.
            pfd.cRedBits = 0; pfd.cRedShift = 0;
            pfd.cGreenBits = 0; pfd.cGreenShift = 0;
            pfd.cBlueBits = 0; pfd.cBlueShift = 0;
            pfd.cAlphaBits = 0; pfd.cAlphaShift = 0;
            pfd.cAccumBits = 0;
            pfd.cAccumRedBits = 0;
            pfd.cAccumGreenBits = 0;
            pfd.cAccumBlueBits = 0;
            pfd.cAccumAlphaBits = 0;
            pfd.cDepthBits = 24;
            pfd.cStencilBits = 0;
            pfd.cAuxBuffers = 0;
            pfd.iLayerType = 0; //PFD_MAIN_PLANE
            pfd.bReserved = 0;
            pfd.dwLayerMask = 0;
            pfd.dwVisibleMask = 0;
            pfd.dwDamageMask = 0;

            IntPtr tmpHDC = GlWindow.GetDC(Handle);
            if (tmpHDC == IntPtr.Zero)
            {
                MessageBox.Show("Can not create a GL device context.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Utils.Exit(-1);
            }

            int tmpPixelFormat = Gdi.ChoosePixelFormat(tmpHDC, ref pfd);
            if (tmpPixelFormat == 0)
            {
                MessageBox.Show("Can not find a suitable tmpPixelFormat.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Utils.Exit(-1);
            }

            if (!Gdi.SetPixelFormat(tmpHDC, tmpPixelFormat, ref pfd))
            {
                MessageBox.Show("Can not set the chosen tmpPixelFormat.  Chosen tmpPixelFormat was " + tmpPixelFormat.ToString() + ".", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Utils.Exit(-1);
            }

            var tmpContext = Wgl.wglCreateContext(tmpHDC);
            if (tmpContext == IntPtr.Zero)
            {
                MessageBox.Show("Can not create temp GL rendering context 1.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Utils.Exit(-1);
            }

            if (!Wgl.wglMakeCurrent(tmpHDC, tmpContext))
            {
                MessageBox.Show("Can not activate the tmp GL rendering context.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Utils.Exit(-1);
            }

            bool wglExtensionLoaded = Wgl.LoadWglExtensions();

            // tmpContext stays current after the device context is released, so the glGetString
            // call below reads the renderer of that context.
            GlWindow.ReleaseDC(Handle, tmpHDC);


            rendererString = Gl.glGetString(Gl.GL_RENDERER);
            return wglExtensionLoaded;
        }
    }
}
