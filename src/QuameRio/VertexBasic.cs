/*
 * Compiles the shared vertex shader, which transforms each position by the modelview matrix and
 * then the projection matrix, and passes the texture coordinate and color through. Compile must
 * run before fragment programs are built, since Shader_SatValAlpha attaches Id. Each program calls
 * BindAttribs before linking and EnableVertexAttribArrays after.
 */
using System;
using QuameRio.OpenGL;

namespace QuameRio
{
	public class Shader_VertexBasic
	{
		private const string __Name = "vertexbasic";
        
        public const int VERTEX_POS_INDEX = 0;
        public const int VERTEX_TEXCOORD0_INDEX = 1;
        /// <summary>
        /// Color takes slot 2, while position and texcoord match Shader_FboVertex's slots.
        /// </summary>
        public const int VERTEX_COLOR_INDEX = 2;

        public static int Id { get; private set; }

        /// <summary>
        /// Vertex shader source.
        /// </summary>
        private static string source =
        @"uniform mat4 inProjectionMatrix;
                uniform mat4 inModelViewMatrix;

                in vec4 inPosition;
                in vec2 inTexCoord0;
                in lowp vec4 inColor;
                out vec2 TexCoord0;
                out lowp vec4 Color;

                void main()
                {
                    gl_Position = inProjectionMatrix * inModelViewMatrix * inPosition;
                    TexCoord0 = inTexCoord0;
                    Color = inColor;
                }
            ";

        /// <summary>
        /// Compiles vertex shader.
        /// </summary>
        /// <param name="preamble"></param>
        /// <param name="glCaps"></param>
		public static void Compile(string preamble, OpenGlCapabilities glCaps)
		{
            var code = new String[] { preamble, source };
            // Id is set before compiling, so it holds the handle even if CompileShader throws.
            Id = Gl.glCreateShader(Gl.GL_VERTEX_SHADER);
            GlShader.CompileShader(Id, code, __Name);
		}

        public static void EnableVertexAttribArrays(int programid)
        {
            // Leaves programid as the current program as a side effect.
            Gl.glUseProgram(programid);
            Gl.glEnableVertexAttribArray(VERTEX_POS_INDEX);
            Gl.glEnableVertexAttribArray(VERTEX_COLOR_INDEX);
            Gl.glEnableVertexAttribArray(VERTEX_TEXCOORD0_INDEX);
        }

        /// <summary>
        /// Names are bound to slots here but take effect only when the program is next linked.
        /// </summary>
        public static void BindAttribs(int programid)
        {
            Gl.glBindAttribLocation(programid, VERTEX_COLOR_INDEX, "inColor");
            Gl.glBindAttribLocation(programid, VERTEX_TEXCOORD0_INDEX, "inTexCoord0");
            Gl.glBindAttribLocation(programid, VERTEX_POS_INDEX, "inPosition");
        }
	}
}
