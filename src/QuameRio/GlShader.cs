using System;
using System.Linq;
using System.Text;
using QuameRio.OpenGL;
using System.Drawing;

namespace QuameRio
{
    /// <summary>
    /// Gl shader helper methods for shader preambles and output fragment code.
    /// </summary>
    public static class GlShaderHelper
    {
        /// <summary>
        /// Contains the operation to perform a monitor's EOTF (i.e. sRGB).
        /// </summary>
        public const string srgbCode =
            @"
            float srgb_to_linear(float cs) {
                if (cs <= 0.04045) return cs * 0.077399;
                return pow(cs * 0.947867 + 0.052133, 2.4);
            }
            float linear_to_srgb(float cl) {
                if (cl < 0.0031308) return cl * 12.92;
                return 1.055 * pow(cl, 0.41666) - 0.055;
            }
            vec3 srgb_to_linear(vec3 srgb) {
                vec3 linPart = srgb * 0.077399;
                vec3 powPart = pow(srgb * 0.947867 + 0.052133, vec3(2.4));
                return mix(powPart, linPart, lessThanEqual(srgb, vec3(0.04045)));
            }
            vec3 linear_to_srgb(vec3 linear) {
                vec3 linPart = linear * 12.92;
                vec3 powPart = 1.055 * pow(linear, vec3(0.41666)) - 0.055;
                return mix(powPart, linPart, lessThan(linear, vec3(0.0031308)));
            }
            vec4 srgb_to_linear(vec4 srgb) {
                return vec4(srgb_to_linear(srgb.rgb), srgb.a);
            }
            vec4 linear_to_srgb(vec4 linear) {
                return vec4(linear_to_srgb(linear.rgb), linear.a);
            }
            vec3 texture_to_srgb(vec3 tex) {
                #if HAS_TEXTURE_SRGB_DECODE
                return tex;
                #else
                return linear_to_srgb(tex);
                #endif
            }
            vec4 texture_to_srgb(vec4 tex) {
                #if HAS_TEXTURE_SRGB_DECODE
                return tex;
                #else
                return linear_to_srgb(tex);
                #endif
            }
            vec3 framebuffer_to_srgb(vec3 fb) {
                #if FB_LINEAR
                return linear_to_srgb(fb);
                #else
                return fb;
                #endif
            }
            vec4 framebuffer_to_srgb(vec4 fb) {
                #if FB_LINEAR
                return linear_to_srgb(fb);
                #else
                return fb;
                #endif
            }
            vec3 framebuffer_to_linear(vec3 fb) {
                #if FB_LINEAR
                return fb;
                #else
                return srgb_to_linear(fb);
                #endif
            }
            vec4 framebuffer_to_linear(vec4 fb) {
                #if FB_LINEAR
                return fb;
                #else
                return srgb_to_linear(fb);
                #endif
            }
            vec3 srgb_to_framebuffer(vec3 srgb) {
                #if FB_LINEAR
                return srgb_to_linear(srgb);
                #else
                return srgb;
                #endif
            }
            vec4 srgb_to_framebuffer(vec4 srgb) {
                #if FB_LINEAR
                return srgb_to_linear(srgb);
                #else
                return srgb;
                #endif
            }
            vec3 linear_to_framebuffer(vec3 rgb) {
                #if FB_LINEAR
                return rgb;
                #else
                return linear_to_srgb(rgb);
                #endif
            }
            vec4 linear_to_framebuffer(vec4 rgb) {
                #if FB_LINEAR
                return rgb;
                #else
                return linear_to_srgb(rgb);
                #endif
            }
            vec3 srgb_to_fbo(vec3 srgb) {
                return srgb_to_linear(srgb);
            }
            vec4 srgb_to_fbo(vec4 srgb) {
                return srgb_to_linear(srgb);
            }
            vec3 fbo_to_srgb(vec3 fbo) {
                #if FBO_SRGB_DECODE
                return fbo;
                #else
                return linear_to_srgb(fbo);
                #endif
            }
            vec4 fbo_to_srgb(vec4 fbo) {
                #if FBO_SRGB_DECODE
                return fbo;
                #else
                return linear_to_srgb(fbo);
                #endif
            }
            vec3 fbo_to_framebuffer(vec3 fbo) {
                #if FORCE_SRGB_OUTPUT
                return fbo_to_srgb(fbo);
                #else
                return fbo;
                #endif
            }
            vec4 fbo_to_framebuffer(vec4 fbo) {
                #if FORCE_SRGB_OUTPUT
                return fbo_to_srgb(fbo);
                #else
                return fbo;
                #endif
            }
        ";

        private const string output_framebuffer_fetch =
        @"
            inout vec4 fragColor;
            void outputBlendSRGB(vec4 c) {
                if (c.a > 0.0) {
                    if (c.a < 1.0) {
                        vec4 destColor = framebuffer_to_srgb(fragColor);
                        fragColor = srgb_to_framebuffer(mix(vec4(destColor.rgb * destColor.a, destColor.a), vec4(c.rgb, 1.0), c.a));
                    } else {
                        fragColor = srgb_to_framebuffer(c);
                    }
                } else {
                    fragColor = vec4(0.0);
                }
            }
            void outputBlendLinear(vec4 c) {
                #if FB_LINEAR
                fragColor = c;
                #else
                if (c.a > 0.0) {
                    if (c.a < 1.0) {
                        vec4 destColor = framebuffer_to_linear(fragColor);
                        fragColor = linear_to_framebuffer(mix(vec4(destColor.rgb * destColor.a, destColor.a), vec4(c.rgb, 1.0), c.a));
                    } else {
                        fragColor = linear_to_framebuffer(c);
                    }
                } else {
                    fragColor = vec4(0.0);
                }
                #endif
            }
        ";

        private const string output_framebuffer_arm_fetch =
        @"
            lowp vec4 gl_LastFragColorARM;
            out vec4 fragColor;
            void outputBlendSRGB(vec4 c) {
                if (c.a > 0.0) {
                    if (c.a < 1.0) {
                        vec4 destColor = framebuffer_to_srgb(gl_LastFragColorARM);
                        fragColor = srgb_to_framebuffer(mix(vec4(destColor.rgb * destColor.a, destColor.a), vec4(c.rgb, 1.0), c.a));
                    } else {
                        fragColor = srgb_to_framebuffer(c);
                    }
                } else {
                    fragColor = vec4(0.0);
                }
            }
            void outputBlendLinear(vec4 c) {
                #if FB_LINEAR
                fragColor = c;
                #else
                if (c.a > 0.0) {
                    if (c.a < 1.0) {
                        vec4 destColor = framebuffer_to_linear(gl_LastFragColorARM);
                        fragColor = linear_to_framebuffer(mix(vec4(destColor.rgb * destColor.a, destColor.a), vec4(c.rgb, 1.0), c.a));
                    } else {
                        fragColor = linear_to_framebuffer(c);
                    }
                } else {
                    fragColor = vec4(0.0);
                }
                #endif
            }
        ";

        private const string output_fbo_sample =
        @"
            uniform sampler2D fbTex;
            out vec4 fragColor;
            void outputBlendSRGB(vec4 c) {
                if (c.a > 0.0) {
                    if (c.a < 1.0) {
                        //texelFetch interactions with EXT_texture_sRGB_decode seem to be vary by GPU vendor, so we can't
                        //rely on any behaviour here (Nvidia seems to do the compliant thing, but we actually want the opposite).
                        //Use texture() instead of texelFetch() when we're using EXT_texture_sRGB_decode functionality.
                        #if FBO_SRGB_DECODE
                        vec4 destColor = fbo_to_srgb(texture(fbTex, gl_FragCoord.xy / vec2(textureSize(fbTex, 0))));
                        #else
                        vec4 destColor = fbo_to_srgb(texelFetch(fbTex, ivec2(gl_FragCoord.xy), 0));
                        #endif
                        fragColor = srgb_to_fbo(mix(vec4(destColor.rgb * destColor.a, destColor.a), vec4(c.rgb, 1.0), c.a));
                    } else {
                        fragColor = srgb_to_fbo(c);
                    }
                } else {
                    fragColor = vec4(0.0);
                }
            }
            void outputBlendLinear(vec4 c) {
                fragColor = c;
            }
        ";

        private const string output_fallback =
        @"
            out vec4 fragColor;
            void outputBlendSRGB(vec4 c) {
                fragColor = srgb_to_framebuffer(c);
            }
            void outputBlendLinear(vec4 c) {
                fragColor = linear_to_framebuffer(c);
            }
        ";

        /// <summary>
        /// Compiles all shaders for the given GL capabilities.
        /// </summary>
        /// <param name="glCaps"></param>
        public static void Compile(OpenGlCapabilities glCaps)
        {
            var vertPreamble = GetPreamble(glCaps, Gl.GL_VERTEX_SHADER);
            var fragPreamble = GetPreamble(glCaps, Gl.GL_FRAGMENT_SHADER);

            Shader_VertexBasic.Compile(vertPreamble, glCaps);

            Shader_ValAlpha.Compile(fragPreamble, glCaps);
            Shader_SatValAlpha.Compile(fragPreamble, glCaps);
            Shader_HueSatValAlpha.Compile(fragPreamble, glCaps);
            Shader_GradientMap.Compile(fragPreamble, glCaps);
            Shader_FastLinearBlend.Compile(fragPreamble, glCaps);
            Shader_AlphaMask.Compile(fragPreamble, glCaps);

            if (glCaps.RequiresFBO)
            {
                Shader_FboVertex.Compile(vertPreamble, glCaps);
                Shader_FboFragment.Compile(fragPreamble, glCaps);
            }
        }

        /// <summary>
        /// Gets the shader preamble code injected to GL.
        /// </summary>
        /// <param name="glCaps"></param>
        /// <param name="glShaderType"></param>
        /// <returns></returns>
        public static string GetPreamble(OpenGlCapabilities glCaps, int glShaderType)
        {
            var preamble = new StringBuilder();

            if (glCaps.IsOpenGlES)
            {
                preamble.Append("#version 300 es\n");
            }
            else if (glCaps.MajorVersion > 3 || glCaps.MinorVersion >= 2)
            {
                preamble.Append("#version 150\n");
            }
            else
            {
                preamble.Append("#version 130\n");
            }

            if (glShaderType == Gl.GL_FRAGMENT_SHADER)
            {
                bool hasFBF_EXT = glCaps.HasExtension("GL_EXT_shader_framebuffer_fetch");
                bool hasFRM_ARM = glCaps.HasExtension("GL_ARM_shader_framebuffer_fetch");

                if (hasFBF_EXT)
                {
                    preamble.Append("#extension GL_EXT_shader_framebuffer_fetch : require\n");
                }
                else if (hasFRM_ARM)
                {
                    preamble.Append("#extension GL_ARM_shader_framebuffer_fetch : require\n");
                }
            }

            preamble.Append(GetDefString("FB_LINEAR", glCaps.FramebufferIsColorspaceAware || glCaps.HasEXT_texture_sRGB_decode));
            preamble.Append(GetDefString("FBO_SRGB_DECODE", glCaps.CanDecodeFboAsSrgb));
            preamble.Append(GetDefString("HAS_TEXTURE_SRGB_DECODE", glCaps.HasEXT_texture_sRGB_decode));
            preamble.Append(GetDefString("FORCE_SRGB_OUTPUT", glCaps.ForceSrgbOutput));

            if (glCaps.IsOpenGlES && glShaderType == Gl.GL_FRAGMENT_SHADER)
            {
                preamble.Append("precision lowp float;\n");
            }

            return preamble.ToString();
        }

        /// <summary>
        /// Gets the fragment shader code that outputs the pixel color.
        /// </summary>
        /// <param name="glCaps"></param>
        /// <returns></returns>
        public static string GetFragOutputCode(OpenGlCapabilities glCaps)
        {
            if (glCaps.HasExtension("GL_EXT_shader_framebuffer_fetch"))
            {
                return output_framebuffer_fetch;
            }
            else if (glCaps.HasExtension("GL_ARM_shader_framebuffer_fetch"))
            {
                return output_framebuffer_arm_fetch;
            }
            else if (glCaps.UseTextureBarrierNonlinearBlending)
            {
                return output_fbo_sample;
            }
            else
            {
                return output_fallback;
            }
        }

        private static string GetDefString(string defName, bool value)
        {
            return "#define " + defName + " " + (value ? "1" : "0") + "\n";
        }
    }

    /// <summary>
    /// Current state of the Gl aspect while rendering.
    /// </summary>
    public class GlState
    {
        public int Shader;
        public uint Texture;
        public bool SmoothTexture;
        public bool Premultiplied;
        public bool WrapTexture;
        public RectangleF Scissor;
        public float Value;
        public float Opacity;
        public float Hue;
        public float Saturation;
        public GlMatrix ModelView;
        public uint GradientMapColor1;
        public uint GradientMapColor2;
        public uint GradientMapColor3;
        public float GradientMapColor2Pos;
        public BlendColorspace BlendColorspace;
        public GlMatrix Projection;
        public Rectangle Viewport;
    }

    public abstract class GlShader
    {
        public string Name;
        public int Id;

        public GlMatrix ModelView;
        public GlMatrix? Projection;

        public abstract void Load(GlState state, GlMatrix projection);

        public GlShader(int id, string name)
        {
            Name = name;
            Id = id;
        }

        protected void Mark(string str, params object[] args)
        {
#if DEBUG_RENDER_STATE
			Debug.WriteLine(string.Format(Name + ":" + str, args));
#endif
        }

        /// <summary>
        /// Compile a vert / frag shader.
        /// </summary>
        /// <param name="shader"></param>
        /// <param name="code"></param>
        /// <param name="name"></param>
        public static void CompileShader(int shader, string[] code, string name)
        {
            Gl.glShaderSource(shader, code.Length, code, IntPtr.Zero);
            Gl.glCompileShader(shader);
            int success;
            Gl.glGetShaderiv(shader, Gl.GL_COMPILE_STATUS, out success);
            if (success != Gl.GL_TRUE)
            {
                int logLength;
                Gl.glGetShaderiv(shader, Gl.GL_INFO_LOG_LENGTH, out logLength);
                var log = new StringBuilder(logLength);
                Gl.glGetShaderInfoLog(shader, logLength, out logLength, log);
                throw new Exception(String.Format("Could not compile {0} shader: {1}", name, log));
            }
        }

        /// <summary>
        /// Link a shader program.
        /// </summary>
        /// <param name="programid"></param>
        /// <param name="name"></param>
        /// <exception cref="Exception"></exception>
        public static void LinkProgram(int programid, string name)
        {
            Gl.glLinkProgram(programid);
            int success;
            Gl.glGetProgramiv(programid, Gl.GL_LINK_STATUS, out success);
            if (success != Gl.GL_TRUE)
            {
                throw new Exception("Could not link " + name + " program");
            }
        }
    }
}
