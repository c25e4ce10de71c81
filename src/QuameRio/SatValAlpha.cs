using System;
using QuameRio.OpenGL;

namespace QuameRio
{
	public class Shader_SatValAlpha : GlShader, IComparable
	{
		private const string __Name = "satvalalpha";

        private static int __ps;
        private static int __u_tex1;
        private static int __u_alpha;
        private static int __u_value;
        private static int __u_saturation;
        private static int __u_projection;
        private static int __u_modelview;
        private static int __u_fbTex = -1;
        
        private const string source =
            @"uniform sampler2D tex1;
            uniform float ss;
            uniform float alpha;
            uniform float value;

            in highp vec2 TexCoord0;
            in vec4 Color;

            void main() {
                vec4 c = Color * texture_to_srgb(texture(tex1, TexCoord0)) * vec4(value, value, value, alpha);
                vec3 c2 = vec3(c);
                vec3 grayXfer = vec3(0.3, 0.59, 0.11);
                vec3 gray = vec3(dot(grayXfer, c2));
                vec3 cc = mix(gray, c2, ss);
                outputBlendSRGB(vec4(cc, c.a));
            }
            ";

        public float Value;
        public float Opacity;
        public float Saturation;

        public static void Compile(String preamble, OpenGlCapabilities glCaps)
		{
			var colorspaces = @"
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

            var code = new String[]{
                preamble,
                colorspaces,
                GlShaderHelper.GetFragOutputCode(glCaps),
                source
            };

            int ps = Gl.glCreateShader(Gl.GL_FRAGMENT_SHADER);
            GlShader.CompileShader(ps, code, __Name);
            __ps = Gl.glCreateProgram();
            Gl.glAttachShader(__ps, ps);
            Gl.glAttachShader(__ps, Shader_VertexBasic.Id);

            Shader_VertexBasic.BindAttribs(__ps);

            GlShader.LinkProgram(__ps, __Name);
            Shader_VertexBasic.EnableVertexAttribArrays(__ps);

            __u_tex1 = Gl.glGetUniformLocation(__ps, "tex1");
            __u_alpha = Gl.glGetUniformLocation(__ps, "alpha");
            __u_value = Gl.glGetUniformLocation(__ps, "value");
            __u_saturation = Gl.glGetUniformLocation(__ps, "ss");
            __u_projection = Gl.glGetUniformLocation(__ps, "inProjectionMatrix");
            __u_modelview = Gl.glGetUniformLocation(__ps, "inModelViewMatrix");

            if (glCaps.UseTextureBarrierNonlinearBlending)
            {
                __u_fbTex = Gl.glGetUniformLocation(__ps, "fbTex");
            }
		}

		public Shader_SatValAlpha() : base(__ps, __Name) { }

		public override void Load(GlState state, GlMatrix projection)
		{
			if (state.Shader != __ps)
			{
				Mark("shader");
				Gl.glUseProgram(__ps);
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

				Mark("init modelview: {0}", ModelView);
				state.ModelView = ModelView;
				ModelView.glUniformMatrix(__u_modelview);

				Mark("init projection: {0}", projection);
				state.Projection = projection;
				projection.glUniformMatrix(__u_projection);

				Gl.glUniform1i(__u_tex1, 0);
			}
			else
			{
				if (state.Opacity != Opacity)
				{
					Mark("change opacity: {0}", Opacity);
					state.Opacity = Opacity;
					Gl.glUniform1f(__u_alpha, Opacity);
				}

				if (state.Value != Value)
				{
					Mark("change value: {0}", Value);
					state.Value = Value;
					Gl.glUniform1f(__u_value, Value);
				}

				if (state.Saturation != Saturation)
				{
					Mark("change saturation: {0}", Saturation);
					state.Saturation = Saturation;
					Gl.glUniform1f(__u_saturation, Saturation);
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
					projection.glUniformMatrix(__u_projection);
				}
			}

            if (__u_fbTex > -1)
            {
                Gl.glUniform1i(__u_fbTex, 1);
            }
		}

		int IComparable.CompareTo(object obj)
		{
			int comparison = ((GlShader)obj).Id.CompareTo(__ps);
			if (comparison != 0) return comparison;

			var rhs = (Shader_SatValAlpha)obj;

			comparison = rhs.Value.CompareTo(Value);
			if (comparison != 0) return comparison;

			comparison = rhs.Opacity.CompareTo(Opacity);
			if (comparison != 0) return comparison;

			comparison = rhs.Saturation.CompareTo(Saturation);
			if (comparison != 0) return comparison;

			comparison = rhs.ModelView.CompareTo(ModelView);
			if (comparison != 0) return comparison;

			return 0;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Shader_SatValAlpha)) return false;
			var other = (Shader_SatValAlpha)obj;

			if (other.Value != Value) return false;
			if (other.Opacity != Opacity) return false;
			if (other.Saturation != Saturation) return false;
			if (other.ModelView != ModelView) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return __ps ^ ((int)(Opacity * 10000)) ^ ((int)(Value * 1000000)) ^ ((int)(Saturation * 7529)) ^ ModelView.GetHashCode();
		}
	}
}
