using System;
using QuameRio.OpenGL;
using QuameRio;

namespace QuameRio
{
    public class Shader_HueSatValAlpha : GlShader, IComparable
    {
		static string __Name = "huesatvalalpha";
		static int __ps;
		static int __u_tex1;

		static int __u_alpha;
		static int __u_value;
		static int __u_saturation;
		static int __u_hue;

		static int __u_projection;
		static int __u_modelview;

		static int __u_fbTex = -1;
		
        const string colorOperations = @"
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

        const string source = @"uniform sampler2D tex1;
            uniform float ss;
            uniform float hue;
            uniform float alpha;
            uniform float value;

            in highp vec2 TexCoord0;
            in vec4 Color;

            vec3 rgb2hsv(vec3 c)
            {
                vec4 K = vec4(0.0, -1.0 / 3.0, 2.0 / 3.0, -1.0);
                vec4 p = mix(vec4(c.bg, K.wz), vec4(c.gb, K.xy), step(c.b, c.g));
                vec4 q = mix(vec4(p.xyw, c.r), vec4(c.r, p.yzx), step(p.x, c.r));

                float d = q.x - min(q.w, q.y);
                float e = 1.0e-10;
                return vec3(abs(q.z + (q.w - q.y) / (6.0 * d + e)), d / (q.x + e), q.x);
            }

            vec3 hsv2rgb(vec3 c)
            {
                vec4 K = vec4(1.0, 2.0 / 3.0, 1.0 / 3.0, 3.0);
                vec3 p = abs(fract(c.xxx + K.xyz) * 6.0 - K.www);
                return c.z * mix(K.xxx, clamp(p - K.xxx, 0.0, 1.0), c.y);
            }

            void main() {
                vec4 c = Color * texture_to_srgb(texture(tex1, TexCoord0)) * vec4(value, value, value, alpha);
                vec3 fragHSV = rgb2hsv(c.rgb);
                fragHSV.x += hue;
                fragHSV.y *= ss;
                outputBlendSRGB(vec4(hsv2rgb(fragHSV), c.a));
            }
            ";

        public float Value;
        public float Opacity;
        public float Saturation;
        public float Hue;
		
		public static void Compile(string preamble, OpenGlCapabilities glCaps)
		{
            string[] sources =
                {
                    preamble,
                    colorOperations,
                    GlShaderHelper.GetFragOutputCode(glCaps),
                    source,
                };

            int ps = Gl.glCreateShader(Gl.GL_FRAGMENT_SHADER);
			CompileShader (ps, sources, __Name);
			
			__ps = Gl.glCreateProgram();
            Gl.glAttachShader (__ps, ps);
            Gl.glAttachShader (__ps, Shader_VertexBasic.Id);
			Shader_VertexBasic.BindAttribs (__ps);
			LinkProgram (__ps, __Name);
			Shader_VertexBasic.EnableVertexAttribArrays(__ps);
			
			// Next obtaining the uniform locations.
			__u_tex1 = Gl.glGetUniformLocation(__ps, "tex1");
			
			__u_alpha = Gl.glGetUniformLocation (__ps, "alpha");
			__u_value = Gl.glGetUniformLocation (__ps, "value");
			__u_saturation = Gl.glGetUniformLocation (__ps, "ss");
			__u_hue = Gl.glGetUniformLocation (__ps, "hue");

			__u_projection = Gl.glGetUniformLocation (__ps, "inProjectionMatrix");
			__u_modelview = Gl.glGetUniformLocation (__ps, "inModelViewMatrix");

			if (glCaps.UseTextureBarrierNonlinearBlending) {
				__u_fbTex = Gl.glGetUniformLocation (__ps, "fbTex");
			}
		}
		
		public Shader_HueSatValAlpha() : base(__ps, __Name)
		{ }

		public override void Load(GlState state, GlMatrix projection)
		{
			if (state.Shader != __ps) {
				Mark ("shader");
				
				Gl.glUseProgram (__ps);
				state.Shader = __ps;

                Mark("init opacity: {0}", Opacity);
				state.Opacity = Opacity;
                Gl.glUniform1f(__u_alpha, Opacity);

                Mark("init value: {0}", Value);
                state.Value = Value;
                Gl.glUniform1f(__u_value, Value);

                Mark("init saturation: {0}", Saturation);
                state.Saturation = Saturation;
                Gl.glUniform1f(__u_saturation, Saturation);

                Mark("init hue: {0}", Hue);
                state.Hue = Hue;
                Gl.glUniform1f(__u_hue, Hue);

                Mark("init modelview: {0}", ModelView);
				state.ModelView = ModelView;
                ModelView.glUniformMatrix(__u_modelview);

                Mark("init projection: {0}", projection);
				state.Projection = projection;
				projection.glUniformMatrix (__u_projection);

                Gl.glUniform1i(__u_tex1, 0);
			} else {
                if (state.Opacity != Opacity) {
                    Mark("change opacity: {0}", Opacity);
                    state.Opacity = Opacity;
                    Gl.glUniform1f(__u_alpha, Opacity);
                }

                if (state.Value != Value) {
                    Mark("change value: {0}", Value);
                    state.Value = Value;
                    Gl.glUniform1f(__u_value, Value);
                }

                if (state.Saturation != Saturation) {
                    Mark("change saturation: {0}", Saturation);
                    state.Saturation = Saturation;
                    Gl.glUniform1f(__u_saturation, Saturation);
                }

                if (state.Hue != Hue) {
                    Mark("change hue: {0}", Hue);
                    state.Hue = Hue;
                    Gl.glUniform1f(__u_hue, Hue);
                }

                if (state.ModelView != ModelView)
				{
                    Mark("change modelview: {0}", ModelView);
                    state.ModelView = ModelView;
                    ModelView.glUniformMatrix(__u_modelview);
                }

                if (state.Projection != projection) {
                    Mark("change projection: {0}", projection);
                    state.Projection = projection;
					projection.glUniformMatrix (__u_projection);
				}
            }

			if (__u_fbTex > -1) {
				Gl.glUniform1i (__u_fbTex, 1);
			}
		}
		
		int IComparable.CompareTo(object obj)
		{
			int result = ((GlShader)obj).Id.CompareTo(__ps);
			if (result != 0)
				return result;
			Shader_HueSatValAlpha tex = (Shader_HueSatValAlpha)obj;
            result = tex.Value.CompareTo(Value);
            if (result != 0)
                return result;
            result = tex.Opacity.CompareTo(Opacity);
			if (result != 0)
				return result;
            result = tex.Saturation.CompareTo(Saturation);
            if (result != 0)
                return result;
            result = tex.Hue.CompareTo(Hue);
            if (result != 0)
                return result;
			result = tex.ModelView.CompareTo(ModelView);
			if (result != 0)
				return result;

			return 0;
		}
		
		public override bool Equals(object obj)
		{
			if (!(obj is Shader_HueSatValAlpha))
				return false;
			Shader_HueSatValAlpha tex = (Shader_HueSatValAlpha)obj;
            if (tex.Value != Value)
                return false;
            if (tex.Opacity != Opacity)
				return false;
            if (tex.Saturation != Saturation)
                return false;
            if (tex.Hue != Hue)
                return false;
			if (tex.ModelView != ModelView)
				return false;

			return true;
		}
		
		public override int GetHashCode()
		{
			return __ps ^ (int)(Opacity*10000) ^ (int)(Value * 1000000) ^ (int)(Saturation*7529) ^ (int)(Hue*57917) ^ ModelView.GetHashCode();
		}
	}
		
	public class Shader_GradientMap : GlShader, IComparable
	{
		static string __Name = "gradientmap";
		static int __ps;
		static int __u_tex1;

		static int __u_alpha;
		static int __u_color1;
		static int __u_color2;
		static int __u_color3;
		static int __u_color2pos;

		static int __u_projection;
		static int __u_modelview;

		static int __u_fbTex = -1;
		
        const string colorOperations = @"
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

		static string source = @"uniform sampler2D tex1;
            uniform float _c2p;
            uniform float alpha;
            uniform vec4 _c1;
            uniform vec4 _c2;
            uniform vec4 _c3;

            in highp vec2 TexCoord0;
            in vec4 Color;

            void main() {
                vec4 c3 = Color * texture_to_srgb(texture(tex1, TexCoord0));
                vec3 grayXfer = vec3(0.3, 0.59, 0.11);
                vec3 gray = vec3(dot(grayXfer, c3.rgb));

                vec4 c;
                if (gray.r <= _c2p)
                    c = mix(_c1, _c2, gray.r / _c2p);
                else
                    c = mix(_c2, _c3, (gray.r - _c2p) / (1.0 - _c2p));

                outputBlendSRGB(vec4(c.rgb, c.a * c3.a * alpha));
            }
            ";

        public float Opacity;
        public float Color2Pos;

        public uint Color1;
        public uint Color2;
        public uint Color3;

		public static void Compile(string preamble, OpenGlCapabilities glCaps)
		{
            string[] sources =
                {
                    preamble,
                    colorOperations,
                    GlShaderHelper.GetFragOutputCode(glCaps),
                    source,
                };

            int ps = Gl.glCreateShader(Gl.GL_FRAGMENT_SHADER);
			CompileShader (ps, sources, __Name);
			
			__ps = Gl.glCreateProgram();
            Gl.glAttachShader (__ps, ps);
            Gl.glAttachShader (__ps, Shader_VertexBasic.Id);
			Shader_VertexBasic.BindAttribs (__ps);
			LinkProgram (__ps, __Name);
			Shader_VertexBasic.EnableVertexAttribArrays(__ps);
			
			// Next obtaining the uniform locations.
			__u_tex1 = Gl.glGetUniformLocation(__ps, "tex1");
			
			__u_alpha = Gl.glGetUniformLocation (__ps, "alpha");
			__u_color1 = Gl.glGetUniformLocation (__ps, "_c1");
			__u_color2 = Gl.glGetUniformLocation (__ps, "_c2");
			__u_color3 = Gl.glGetUniformLocation (__ps, "_c3");
			__u_color2pos = Gl.glGetUniformLocation (__ps, "_c2p");

			__u_projection = Gl.glGetUniformLocation (__ps, "inProjectionMatrix");
			__u_modelview = Gl.glGetUniformLocation (__ps, "inModelViewMatrix");
			
			if (glCaps.UseTextureBarrierNonlinearBlending) {
				__u_fbTex = Gl.glGetUniformLocation (__ps, "fbTex");
			}
		}
		
		public Shader_GradientMap() : base(__ps, __Name)
		{ }

		public override void Load(GlState state, GlMatrix projection)
		{
			if (state.Shader != __ps) {
				Mark ("shader");
				
				Gl.glUseProgram (__ps);
				state.Shader = __ps;

                Mark("init color: {0}", Color1);
                state.GradientMapColor1 = Color1;
                Gl.glUniform4f(__u_color1,
                    (float)((Color1>>16)&0xff)/255,
                    (float)((Color1>> 8)&0xff)/255,
                    (float)((Color1>> 0)&0xff)/255,
                    (float)((Color1>>24)&0xff)/255);

                Mark("init color2: {0}", Color2);
                state.GradientMapColor2 = Color2;
                Gl.glUniform4f(__u_color2,
                    (float)((Color2 >> 16) & 0xff) / 255,
                    (float)((Color2 >> 8) & 0xff) / 255,
                    (float)((Color2 >> 0) & 0xff) / 255,
                    (float)((Color2 >> 24) & 0xff) / 255);

                Mark("init color3: {0}", Color3);
                state.GradientMapColor3 = Color3;
                Gl.glUniform4f(__u_color3,
                    (float)((Color3 >> 16) & 0xff) / 255,
                    (float)((Color3 >> 8) & 0xff) / 255,
                    (float)((Color3 >> 0) & 0xff) / 255,
                    (float)((Color3 >> 24) & 0xff) / 255);

                Mark("init color2pos: {0}", Color2Pos);
                state.GradientMapColor2Pos = Color2Pos;
                Gl.glUniform1f(__u_color2pos, Color2Pos);

                Mark("init opacity: {0}", Opacity);
				state.Opacity = Opacity;
                Gl.glUniform1f(__u_alpha, Opacity);

                Mark("init modelview: {0}", ModelView);
				state.ModelView = ModelView;
                ModelView.glUniformMatrix(__u_modelview);

                Mark("init projection: {0}", projection);
				state.Projection = projection;
				projection.glUniformMatrix (__u_projection);

                Gl.glUniform1i(__u_tex1, 0);
			}
			else
			{
                if (state.GradientMapColor1 != Color1) {
                    Mark("change color1: {0}", Color1);
                    state.GradientMapColor1 = Color1;
                    Gl.glUniform4f(__u_color1,
                        (float)((Color1 >> 16) & 0xff) / 255,
                        (float)((Color1 >> 8) & 0xff) / 255,
                        (float)((Color1 >> 0) & 0xff) / 255,
                        (float)((Color1 >> 24) & 0xff) / 255);
                }

                if (state.GradientMapColor2 != Color2) {
                    Mark("change color2: {0}", Color2);
                    state.GradientMapColor2 = Color2;
                    Gl.glUniform4f(__u_color2,
                        (float)((Color2 >> 16) & 0xff) / 255,
                        (float)((Color2 >> 8) & 0xff) / 255,
                        (float)((Color2 >> 0) & 0xff) / 255,
                        (float)((Color2 >> 24) & 0xff) / 255);
                }

                if (state.GradientMapColor3 != Color3) {
                    Mark("change color3: {0}", Color3);
                    state.GradientMapColor3 = Color3;
                    Gl.glUniform4f(__u_color3,
                        (float)((Color3 >> 16) & 0xff) / 255,
                        (float)((Color3 >> 8) & 0xff) / 255,
                        (float)((Color3 >> 0) & 0xff) / 255,
                        (float)((Color3 >> 24) & 0xff) / 255);
                }

                if (state.GradientMapColor2Pos != Color2Pos) {
                    Mark("change color2pos: {0}", Color2Pos);
                    state.GradientMapColor2Pos = Color2Pos;
                    Gl.glUniform1f(__u_color2pos, Color2Pos);
                }

                if (state.Opacity != Opacity)
				{
                    Mark("change opacity: {0}", Opacity);
                    state.Opacity = Opacity;
                    Gl.glUniform1f(__u_alpha, Opacity);
                }

                if (state.ModelView != ModelView)
				{
                    Mark("change modelview: {0}", ModelView);
                    state.ModelView = ModelView;
                    ModelView.glUniformMatrix(__u_modelview);
				}

				if (state.Projection != projection)
				{
                    Mark("change projection: {0}", projection);
                    state.Projection = projection;
					projection.glUniformMatrix (__u_projection);
				}
			}

			if (__u_fbTex > -1) {
				Gl.glUniform1i (__u_fbTex, 1);
			}
		}
		
		int IComparable.CompareTo(object obj)
		{
			int result = ((GlShader)obj).Id.CompareTo(__ps);
			if (result != 0)
				return result;
			Shader_GradientMap tex = (Shader_GradientMap)obj;
            result = tex.Color1.CompareTo(Color1);
            if (result != 0)
                return result;
            result = tex.Color2.CompareTo(Color2);
            if (result != 0)
                return result;
            result = tex.Color3.CompareTo(Color3);
            if (result != 0)
                return result;
            result = tex.Color2Pos.CompareTo(Color2Pos);
            if (result != 0)
                return result;
            result = tex.Opacity.CompareTo(Opacity);
			if (result != 0)
				return result;
			result = tex.ModelView.CompareTo(ModelView);
			if (result != 0)
				return result;
				
			return 0;
		}
		
		public override bool Equals(object obj)
		{
			if (!(obj is Shader_GradientMap))
				return false;
			Shader_GradientMap tex = (Shader_GradientMap)obj;
            if (tex.Color1 != Color1)
                return false;
            if (tex.Color2 != Color2)
                return false;
            if (tex.Color3 != Color3)
                return false;
            if (tex.Color2Pos != Color2Pos)
                return false;
            if (tex.Opacity != Opacity)
				return false;
			if (tex.ModelView != ModelView)
				return false;
				
			return true;
		}
		
		public override int GetHashCode()
		{
            return __ps ^ (int)(((float)Color1) * 7529) ^ (int)(((float)Color2) * 57917) ^ (int)(((float)Color3) * 87277) ^ (int)(Color2Pos * 9551) ^ (int)(Opacity * 10000) ^ ModelView.GetHashCode();
		}
	}
}
