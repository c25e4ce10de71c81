using System;
using System.Collections.Generic;
using QuameRio.OpenGL;

namespace QuameRio
{
    public class CustomShader : GlShader, IDisposable
    {
        public Dictionary<string, object> UniformDict;

        private Dictionary<string, int> _uniformLocationCache = new Dictionary<string, int>();

        private int _fragmentShaderId;

        private int _uProjection;
        private int _uModelView;
        private int _uTexture;
        private int _uFbTex; // BlendBuffer for non-linear blendmodes

        private bool _disposed = false;

        public CustomShader(OpenGlCapabilities glCaps, string name, string source)
            : base(0, name)
        {
            var frag = new[]
                {
                    GlShaderHelper.GetPreamble(glCaps, Gl.GL_FRAGMENT_SHADER),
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
        ",
                   GlShaderHelper.GetFragOutputCode(glCaps),
                   source
                };
            _fragmentShaderId = Gl.glCreateShader(Gl.GL_FRAGMENT_SHADER);
            CompileShader(_fragmentShaderId, frag, name);

            Id = Gl.glCreateProgram();
            Gl.glAttachShader(Id, _fragmentShaderId);
            Gl.glAttachShader(Id, Shader_VertexBasic.Id);
            Shader_VertexBasic.BindAttribs(Id);
            LinkProgram( Id, name);
            Shader_VertexBasic.EnableVertexAttribArrays(Id);

            _uProjection = Gl.glGetUniformLocation(Id, "inProjectionMatrix");
            _uModelView = Gl.glGetUniformLocation(Id, "inModelViewMatrix");
            _uTexture = Gl.glGetUniformLocation(Id, "tex");

            if (glCaps.UseTextureBarrierNonlinearBlending)
                _uFbTex = Gl.glGetUniformLocation(Id, "fbTex");
            else
                _uFbTex = -1;
        }

        public override void Load(GlState state, GlMatrix projection)
        {
            if (state.Shader != Id)
            {
                Mark("shader");
                Gl.glUseProgram(Id);
                state.Shader = Id;

                Mark("init modelview: {0}", ModelView);
                state.ModelView = ModelView;
                ModelView.glUniformMatrix(_uModelView);

                Mark("init projection: {0}", projection);
                state.Projection = projection;
                projection.glUniformMatrix(_uProjection);

                Gl.glUniform1i(_uTexture, 0);

                if (_uFbTex > -1)
                    Gl.glUniform1i(_uFbTex, 1);
            }
            else
            {
                if (state.ModelView != ModelView)
                {
                    Mark("change modelview: {0}", ModelView);
                    state.ModelView = ModelView;
                    ModelView.glUniformMatrix(_uModelView);
                }

                if (state.Projection != projection)
                {
                    Mark("change projection: {0}", projection);
                    state.Projection = projection;
                    projection.glUniformMatrix(_uProjection);
                }
            }

            if (UniformDict != null)
            {
                foreach (var tmp in UniformDict)
                {
                    int loc = LookupUniformLocation(tmp.Key);
                    if (loc == -1)
                    {
                        Base.Log.WriteError($"Could not set uniform {tmp.Key} with value: {tmp.Value}");
                    }
                    else
                    {
                        if (tmp.Value is float)
                        {
                            Gl.glUniform1f(loc, (float)tmp.Value);
                        }
                        else if (tmp.Value is float[] array)
                        {
                            switch (array.Length)
                            {
                                case 2:
                                    Gl.glUniform2f(loc, array[0], array[1]);
                                    break;
                                case 3:
                                    Gl.glUniform3f(loc, array[0], array[1], array[2]);
                                    break;
                                case 4:
                                    Gl.glUniform4f(loc, array[0], array[1], array[2], array[3]);
                                    break;
                            }
                        }
                        else
                        {
                            Base.Log.WriteError($"{Name}: unhandled uniform type {tmp.Value.GetType()}");
                        }
                    }
                }
            }
        }

        private int LookupUniformLocation(string name)
        {
            int loc;
            if (!_uniformLocationCache.TryGetValue(name, out loc)) {
                loc = Gl.glGetUniformLocation(Id, name);
                _uniformLocationCache[name] = loc;
            }
            return loc;
        }


        public void Dispose()
        {
            if (!_disposed)
            {
                Gl.glDeleteShader((uint)_fragmentShaderId);
                Gl.glDeleteProgram((uint)Id);
                _fragmentShaderId = 0;
                Id = 0;
                _disposed = true;
            }
        }
    }
}
