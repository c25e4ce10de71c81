using System;
using System.Collections.Generic;
using QuameRio.OpenGL;

namespace QuameRio
{
    /// <summary>
    /// What the current GL context offers, read once after the context is made current.
    /// The renderer draws straight into the window's (non-sRGB) framebuffer with ordinary GL blending, so the capabilities
    /// that would switch the shaders to blending in the shader or to linear framebuffer output are reported off.
    /// </summary>
    public class OpenGlCapabilities
    {
        /// <summary>
        /// Filled only on GL 3.0 or later. Older contexts leave it empty, so only the version
        /// checks below apply.
        /// </summary>
        private readonly HashSet<string> _extensions = new HashSet<string>();

        public int MajorVersion { get; }
        public int MinorVersion { get; }
        public bool IsOpenGlES { get; }

        public bool HasARB_texture_storage { get; }
        public bool HasARB_buffer_storage { get; }
        public bool HasARB_sync { get; }
        public bool HasARB_texture_barrier { get; }
        public bool HasNV_texture_barrier { get; }

        // sRGB decode switching would make the shaders write linear colour (FB_LINEAR) into a framebuffer that is not sRGB.
        public bool HasEXT_texture_sRGB_decode => false;
        // GL_FRAMEBUFFER_SRGB is never enabled.
        public bool FramebufferIsColorspaceAware => false;
        // No blend FBO: the shaders output for ordinary GL blending.
        public bool UseTextureBarrierNonlinearBlending => false;
        public bool RequiresFBO => false;
        public bool CanDecodeFboAsSrgb => false;
        public bool ForceSrgbOutput => false;

        public OpenGlCapabilities()
        {
            var version = Gl.glGetString(Gl.GL_VERSION) ?? "";
            IsOpenGlES = version.StartsWith("OpenGL ES");
            // "4.5 (Compatibility Profile) Mesa 22.3.6" or "OpenGL ES 3.2 ..."
            var digits = version.Substring(IsOpenGlES ? "OpenGL ES ".Length : 0).Split(' ')[0].Split('.');
            int major, minor;
            // A failed parse leaves 0, so an unreadable version yields 0.0 and no extension list.
            int.TryParse(digits[0], out major);
            if (digits.Length > 1)
                int.TryParse(digits[1], out minor);
            else
                minor = 0;
            MajorVersion = major;
            MinorVersion = minor;

            // GL_NUM_EXTENSIONS and glGetStringi exist only from GL 3.0.
            if (MajorVersion >= 3) {
                int count;
                Gl.glGetIntegerv(Gl.GL_NUM_EXTENSIONS, out count);
                for (uint i = 0; i < count; i++)
                    _extensions.Add(Gl.glGetStringi(Gl.GL_EXTENSIONS, i));
            }

            // Example: 4.5 gives 45. This assumes the minor version is below 10.
            var v = MajorVersion * 10 + MinorVersion;
            // Each feature counts as present from the core version that absorbed it, or through
            // its extension.
            HasARB_texture_storage = v >= 42 || _extensions.Contains("GL_ARB_texture_storage");
            HasARB_buffer_storage = v >= 44 || _extensions.Contains("GL_ARB_buffer_storage");
            HasARB_sync = v >= 32 || _extensions.Contains("GL_ARB_sync");
            HasARB_texture_barrier = v >= 45 || _extensions.Contains("GL_ARB_texture_barrier");
            // No core version replaces this extension, so only the extension list counts.
            HasNV_texture_barrier = _extensions.Contains("GL_NV_texture_barrier");
        }

        /// <summary>
        /// Framebuffer fetch is not offered: its output code blends in the shader while RenBatch keeps GL blending on.
        /// </summary>
        public bool HasExtension(string name)
        {
            // Matches any vendor prefix, because only the suffix is tested.
            return _extensions.Contains(name) && !name.EndsWith("_shader_framebuffer_fetch");
        }
    }
}
