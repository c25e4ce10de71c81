using System;
using System.Runtime.InteropServices;

namespace QuameRio.OpenGL
{
    /// <summary>
    /// Constants and native entry points for GLX and Xlib. The values are passed unchanged to the
    /// native libraries, so each one must equal the GLX header value of the same name.
    /// </summary>
    public class GlxWrap
    {
        public const uint GLX_USE_GL = 1;                  /* support GLX rendering */
        public const uint GLX_BUFFER_SIZE = 2;             /* depth of the color buffer */
        public const uint GLX_LEVEL = 3;                   /* level in plane stacking */
        public const uint GLX_RGBA = 4;                    /* true if RGBA mode */
        public const uint GLX_DOUBLEBUFFER = 5;            /* double buffering supported */
        public const uint GLX_STEREO = 6;                  /* stereo buffering supported */
        public const uint GLX_AUX_BUFFERS = 7;             /* number of aux buffers */
        public const uint GLX_RED_SIZE = 8;                /* number of red component bits */
        public const uint GLX_GREEN_SIZE = 9;              /* number of green component bits */
        public const uint GLX_BLUE_SIZE = 10;              /* number of blue component bits */
        public const uint GLX_ALPHA_SIZE = 11;             /* number of alpha component bits */
        public const uint GLX_DEPTH_SIZE = 12;             /* number of depth bits */
        public const uint GLX_STENCIL_SIZE = 13;           /* number of stencil bits */
        public const uint GLX_ACCUM_RED_SIZE = 14;         /* number of red accum bits */
        public const uint GLX_ACCUM_GREEN_SIZE = 15;       /* number of green accum bits */
        public const uint GLX_ACCUM_BLUE_SIZE = 16;        /* number of blue accum bits */
        public const uint GLX_ACCUM_ALPHA_SIZE = 17;       /* number of alpha accum bits */
        public const uint GLX_CONFIG_CAVEAT = 32;          /* Visual Caveat */
        /// <summary>
        /// This is all bits set. Cast to int for an attribute list it becomes -1.
        /// </summary>
        public const uint GLX_DONT_CARE = 0xFFFFFFFF;
        public const uint GLX_X_VISUAL_TYPE = 34;          /* The X visual type of the visual */
        public const uint GLX_TRANSPARENT_TYPE = 35;       /* transparent pixel type of the visual */
        public const uint GLX_TRANSPARENT_INDEX_VALUE = 36;/* transparent index of the visual */
        public const uint GLX_TRANSPARENT_RED_VALUE = 37;  /* transparent red of the visual */
        public const uint GLX_TRANSPARENT_GREEN_VALUE = 38;/* transparent green of the visual */
        public const uint GLX_TRANSPARENT_BLUE_VALUE = 39; /* transparent blue of the visual */
        public const uint GLX_TRANSPARENT_ALPHA_VALUE = 40;/* transparent alpha of the visual */
        /// <summary>
        /// These drawable-type bits can be OR-ed together. They share values with the buffer bits
        /// below because they belong to a different attribute.
        /// </summary>
        public const uint GLX_WINDOW_BIT = 0x00000001;
        public const uint GLX_PIXMAP_BIT = 0x00000002;
        public const uint GLX_PBUFFER_BIT = 0x00000004;
        public const uint GLX_AUX_BUFFERS_BIT = 0x00000010;
        public const uint GLX_FRONT_LEFT_BUFFER_BIT = 0x00000001;
        public const uint GLX_FRONT_RIGHT_BUFFER_BIT = 0x00000002;
        public const uint GLX_BACK_LEFT_BUFFER_BIT = 0x00000004;
        public const uint GLX_BACK_RIGHT_BUFFER_BIT = 0x00000008;
        public const uint GLX_DEPTH_BUFFER_BIT = 0x00000020;
        public const uint GLX_STENCIL_BUFFER_BIT = 0x00000040;
        public const uint GLX_ACCUM_BUFFER_BIT = 0x00000080;
        /// <summary>
        /// This doubles as the "no caveat" value of GLX_CONFIG_CAVEAT.
        /// </summary>
        public const uint GLX_NONE = 0x8000;
        public const uint GLX_SLOW_CONFIG = 0x8001;
        public const uint GLX_TRUE_COLOR = 0x8002;
        public const uint GLX_DIRECT_COLOR = 0x8003;
        public const uint GLX_PSEUDO_COLOR = 0x8004;
        public const uint GLX_STATIC_COLOR = 0x8005;
        public const uint GLX_GRAY_SCALE = 0x8006;
        public const uint GLX_STATIC_GRAY = 0x8007;
        public const uint GLX_TRANSPARENT_RGB = 0x8008;
        public const uint GLX_TRANSPARENT_INDEX = 0x8009;
        public const uint GLX_VISUAL_ID = 0x800B;
        public const uint GLX_SCREEN = 0x800C;
        public const uint GLX_NON_CONFORMANT_CONFIG = 0x800D;
        public const uint GLX_DRAWABLE_TYPE = 0x8010;
        public const uint GLX_RENDER_TYPE = 0x8011;
        public const uint GLX_X_RENDERABLE = 0x8012;
        public const uint GLX_FBCONFIG_ID = 0x8013;
        public const uint GLX_RGBA_TYPE = 0x8014;
        public const uint GLX_COLOR_INDEX_TYPE = 0x8015;
        public const uint GLX_MAX_PBUFFER_WIDTH = 0x8016;
        public const uint GLX_MAX_PBUFFER_HEIGHT = 0x8017;
        public const uint GLX_MAX_PBUFFER_PIXELS = 0x8018;
        public const uint GLX_PRESERVED_CONTENTS = 0x801B;
        public const uint GLX_LARGEST_PBUFFER = 0x801C;
        public const uint GLX_WIDTH = 0x801D;
        public const uint GLX_HEIGHT = 0x801E;
        public const uint GLX_EVENT_MASK = 0x801F;
        public const uint GLX_DAMAGED = 0x8020;
        public const uint GLX_SAVED = 0x8021;
        public const uint GLX_WINDOW = 0x8022;
        public const uint GLX_PBUFFER = 0x8023;
        public const uint GLX_PBUFFER_HEIGHT = 0x8040;
        public const uint GLX_PBUFFER_WIDTH = 0x8041;
        public const uint GLX_RGBA_BIT = 0x00000001;
        public const uint GLX_COLOR_INDEX_BIT = 0x00000002;
        public const uint GLX_PBUFFER_CLOBBER_MASK = 0x08000000;
        /// <summary>
        /// This is an Xlib event-mask bit: 1 &lt;&lt; 17 = 0x20000. Xlib event masks are C longs,
        /// hence 64 bits.
        /// </summary>
        public const Int64 StructureNotifyMask = (1L << 17);

        // GLX and Xlib entry points GlWindow uses (Linux).
        const string GLX_DLL = "libGL.so.1";
        const string X11_DLL = "libX11";

        [DllImport(GLX_DLL)]
        public static extern IntPtr glXChooseVisual(IntPtr dpy, int screen, int[] attribList);

        [DllImport(GLX_DLL)]
        public static extern IntPtr glXCreateContext(IntPtr dpy, IntPtr vis, IntPtr shareList, bool direct);

        [DllImport(GLX_DLL)]
        public static extern void glXDestroyContext(IntPtr dpy, IntPtr ctx);

        /// <summary>
        /// Passing zero for drawable and ctx releases the current context. The default bool
        /// marshalling is 4 bytes, which matches the Xlib Bool int.
        /// </summary>
        [DllImport(GLX_DLL)]
        public static extern bool glXMakeCurrent(IntPtr dpy, IntPtr drawable, IntPtr ctx);

        [DllImport(GLX_DLL)]
        public static extern void glXSwapBuffers(IntPtr dpy, IntPtr drawable);

        /// <summary>
        /// The returned string belongs to GLX. Read it with PtrToStringAnsi and never free it.
        /// </summary>
        [DllImport(GLX_DLL)]
        public static extern IntPtr glXQueryExtensionsString(IntPtr dpy, int screen);

        /// <summary>
        /// A non-zero pointer does not prove the function is supported, because GLX may hand out
        /// pointers for unknown names.
        /// </summary>
        [DllImport(GLX_DLL)]
        public static extern IntPtr glXGetProcAddressARB(string name);

        /// <summary>
        /// Releases memory that Xlib allocated, such as the result of glXChooseVisual.
        /// </summary>
        [DllImport(X11_DLL)]
        public static extern int XFree(IntPtr data);

        /// <summary>
        /// Returns non-zero on success. width and height are the drawable's size in pixels,
        /// excluding the border.
        /// </summary>
        [DllImport(X11_DLL)]
        public static extern int XGetGeometry(IntPtr dpy, IntPtr drawable, out IntPtr root, out int x, out int y,
            out uint width, out uint height, out uint borderWidth, out uint depth);
    }
}
