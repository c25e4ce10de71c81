/*
 * Compiles a pass-through vertex shader for the FBO path: the position goes out unchanged, with no
 * matrix transform, and the texture coordinate is forwarded. Compile joins the preamble with the
 * source and stores the GL handle in the static Id. BindAttribs fixes the attribute slots for any
 * program that attaches this shader.
 */
using System;
using QuameRio.OpenGL;

namespace QuameRio
{
	/// <summary>
	/// FBO vertex.
	/// </summary>
	public class Shader_FboVertex
	{
		private const string __Name = "FboVertex";
        
        /// <summary>
        /// Slots 0 and 1 equal Shader_VertexBasic's position and texcoord indices.
        /// </summary>
        public const int VERTEX_POS_INDEX = 0;
        public const int VERTEX_TEXCOORD0_INDEX = 1;

        public static int Id { get; private set; }

		public Shader_FboVertex() { }

        /// <summary>
        /// FBO vertex shader source.
        /// </summary>
        private static string source =
		@"in vec4 inPosition;
                in vec2 inTexCoord0;
                out vec2 TexCoord0;

                void main()
                {
                    gl_Position = inPosition;
                    TexCoord0 = inTexCoord0;
                }
            ";

        /// <summary>
        /// Compiles FBO vertex shader.
        /// </summary>
        /// <param name="preamble"></param>
        /// <param name="glCaps"></param>
        public static void Compile(String preamble, OpenGlCapabilities glCaps)
		{
            var code = new String[] { preamble, source };
            Id = Gl.glCreateShader(Gl.GL_VERTEX_SHADER);
            GlShader.CompileShader(Id, code, __Name);
		}

        /// <summary>
        /// Call before linking, because these bindings take effect only at link time.
        /// </summary>
        public static void BindAttribs(int programId)
        {
            Gl.glBindAttribLocation(programId, VERTEX_POS_INDEX, "inPosition");
            Gl.glBindAttribLocation(programId, VERTEX_TEXCOORD0_INDEX, "inTexCoord0");
        }
    }
}
