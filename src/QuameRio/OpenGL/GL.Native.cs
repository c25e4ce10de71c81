/*
 * Declares the GL enum values the renderer passes to the driver, direct P/Invoke bindings for
 * functions the GL library exports, and static delegate fields for newer functions resolved at run
 * time. Every call here needs a current GL context on the calling thread. The delegate fields stay
 * null until they are loaded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuameRio.OpenGL
{
	// The rest of Gl: constants, the core entry points (DllImport; App.config maps opengl32.dll to libGL.so.1 on Linux)
	// and the fields LoadGlFuncs fills through Wgl.GetWglFunctionDelegate.
	public partial class Gl
	{
		const string GL_DLL = "opengl32.dll";

		#region Constants
		/// <summary>
		/// The values are those of the GL headers and go straight to the driver, so each must match
		/// exactly.
		/// </summary>
		public const int GL_FALSE = 0;
		public const int GL_TRUE = 1;
		public const int GL_ONE = 1;
		public const int GL_TRIANGLES = 0x0004;
		public const int GL_SRC_ALPHA = 0x0302;
		public const int GL_ONE_MINUS_SRC_ALPHA = 0x0303;
		public const int GL_DEPTH_TEST = 0x0B71;
		public const int GL_BLEND = 0x0BE2;
		public const int GL_SCISSOR_TEST = 0x0C11;
		/// <summary>
		/// Defaults to 4-byte rows; a 5-pixel GL_R8 row is only 5 bytes, so such uploads need an
		/// alignment of 1.
		/// </summary>
		public const int GL_UNPACK_ALIGNMENT = 0x0CF5;
		public const int GL_MAX_TEXTURE_SIZE = 0x0D33;
		public const int GL_TEXTURE_2D = 0x0DE1;
		public const int GL_UNSIGNED_BYTE = 0x1401;
		public const int GL_UNSIGNED_SHORT = 0x1403;
		public const int GL_FLOAT = 0x1406;
		public const int GL_RED = 0x1903;
		public const int GL_RGBA = 0x1908;
		public const int GL_VENDOR = 0x1F00;
		public const int GL_RENDERER = 0x1F01;
		public const int GL_VERSION = 0x1F02;
		public const int GL_EXTENSIONS = 0x1F03;
		public const int GL_NEAREST = 0x2600;
		public const int GL_LINEAR = 0x2601;
		public const int GL_TEXTURE_MAG_FILTER = 0x2800;
		public const int GL_TEXTURE_MIN_FILTER = 0x2801;
		public const int GL_TEXTURE_WRAP_S = 0x2802;
		public const int GL_TEXTURE_WRAP_T = 0x2803;
		public const int GL_REPEAT = 0x2901;
		public const int GL_COLOR_BUFFER_BIT = 0x4000;
		public const int GL_RGBA8 = 0x8058;
		public const int GL_CLAMP_TO_EDGE = 0x812F;
		/// <summary>
		/// Queried with glGetIntegerv; GL_NUM_EXTENSIONS gives the count of names that glGetStringi
		/// then returns one index at a time.
		/// </summary>
		public const int GL_MAJOR_VERSION = 0x821B;
		public const int GL_MINOR_VERSION = 0x821C;
		public const int GL_NUM_EXTENSIONS = 0x821D;
		public const int GL_R8 = 0x8229;
		public const int GL_TEXTURE0 = 0x84C0;
		public const int GL_ARRAY_BUFFER = 0x8892;
		public const int GL_ELEMENT_ARRAY_BUFFER = 0x8893;
		public const int GL_STREAM_DRAW = 0x88E0;
		public const int GL_STATIC_DRAW = 0x88E4;
		public const int GL_PIXEL_UNPACK_BUFFER = 0x88EC;
		/// <summary>
		/// Texture parameter from EXT_texture_sRGB_decode; GL_SKIP_DECODE_EXT makes an sRGB texture
		/// return its stored values without conversion.
		/// </summary>
		public const int GL_TEXTURE_SRGB_DECODE_EXTEXT = 0x8A48;
		public const int GL_DECODE_EXT = 0x8A49;
		public const int GL_SKIP_DECODE_EXT = 0x8A4A;
		public const int GL_FRAGMENT_SHADER = 0x8B30;
		public const int GL_VERTEX_SHADER = 0x8B31;
		public const int GL_COMPILE_STATUS = 0x8B81;
		public const int GL_LINK_STATUS = 0x8B82;
		public const int GL_INFO_LOG_LENGTH = 0x8B84;
		public const int GL_SRGB8 = 0x8C41;
		public const int GL_SRGB8_ALPHA8 = 0x8C43;
		/// <summary>
		/// Swizzles remap channels on read, for example to sample a one-channel GL_R8 texture as
		/// alpha.
		/// </summary>
		public const int GL_TEXTURE_SWIZZLE_R = 0x8E42;
		public const int GL_TEXTURE_SWIZZLE_G = 0x8E43;
		public const int GL_TEXTURE_SWIZZLE_B = 0x8E44;
		public const int GL_TEXTURE_SWIZZLE_A = 0x8E45;
		/// <summary>
		/// GL_SYNC_GPU_COMMANDS_COMPLETE is the condition glFenceSync takes, and the next four are
		/// the results glClientWaitSync can return.
		/// </summary>
		public const int GL_SYNC_GPU_COMMANDS_COMPLETE = 0x9117;
		public const int GL_ALREADY_SIGNALED = 0x911A;
		public const int GL_TIMEOUT_EXPIRED = 0x911B;
		public const int GL_CONDITION_SATISFIED = 0x911C;
		public const int GL_WAIT_FAILED = 0x911D;
		/// <summary>
		/// Flags for glMapBufferRange and glBufferStorage; a persistent mapping needs a buffer
		/// created by glBufferStorage with the same bit.
		/// </summary>
		public const int GL_MAP_WRITE_BIT = 0x0002;
		public const int GL_MAP_FLUSH_EXPLICIT_BIT = 0x0010;
		public const int GL_MAP_PERSISTENT_BIT = 0x0040;
		#endregion

		#region LoadedFunctions
		/// <summary>
		/// Delegate fields start as null. Those without public are reachable only inside Gl, and
		/// the rest may be called directly once set.
		/// </summary>
		static GlGenDelVertexArraysFPtr _glGenVertexArrays, _glDeleteVertexArrays;
		public static GlBindVertexArrayFPtr glBindVertexArray;
		static GlGenBuffersFPtr _glGenBuffers;
		static GlDeleteBuffersFPtr _glDeleteBuffers;
		public static GlBindBufferFPtr glBindBuffer;
		public static GlBufferSubDataFPtr glBufferSubData;
		public static GlBufferDataFPtr glBufferData;
		public static GlMapBufferRangeFPtr glMapBufferRange;
		public static GlFlushMappedBufferRangeFPtr glFlushMappedBufferRange;
		public static GlUnmapBufferFPtr glUnmapBuffer;
		/// <summary>
		/// The core and NV forms of the texture barrier; a given driver may offer either one.
		/// </summary>
		public static Action glTextureBarrier, glTextureBarrierNV;
		public static GlBufferStorageFPtr glBufferStorage;
		public static GlFenceSyncFPtr glFenceSync;
		public static GlDeleteSyncFPtr glDeleteSync;
		public static GlWaitSyncFPtr glWaitSync;
		public static GlClientWaitSyncFPtr glClientWaitSync;
		static GlGetSyncivFPtr _glGetSynciv;
		public static GlDebugMessageControlFPtr glDebugMessageControl;
		public static GlDebugMessageInsertFPtr glDebugMessageInsert;
		public static GlDebugMessageCallbackFPtr glDebugMessageCallback;
		public static GlGetPointervFPtr glGetPointerv;
		public static GlGenerateMipmapFPtr glGenerateMipmap;
		public static GlBlendFuncSeparatePtr glBlendFuncSeparate;
		public static GlDeleteProgramFPtr glDeleteProgram;
		public static GlDeleteShaderFPtr glDeleteShader;
		public static GlTexStorage2DPtr glTexStorage2D;
		public static GlInvalidateTexSubImageFPtr glInvalidateTexSubImage;
		public static GlInvalidateTexImageFPtr glInvalidateTexImage;
		public static GlInvalidateBufferSubDataFPtr glInvalidateBufferSubData;
		public static GlInvalidateBufferDataFPtr glInvalidateBufferData;
		public static GlInvalidateFramebufferFPtr glInvalidateFramebuffer;
		public static GlInvalidateSubFramebufferFPtr glInvalidateSubFramebuffer;
		#endregion

		#region CoreFunctions
		/// <summary>
		/// Returns a pointer to a driver-owned, null-terminated string that the caller must not
		/// free.
		/// </summary>
		[DllImport(GL_DLL, EntryPoint = "glGetString")]
		static extern IntPtr _glGetString(Int32 name);
		/// <summary>
		/// Takes an index from 0 to GL_NUM_EXTENSIONS − 1 when name is GL_EXTENSIONS.
		/// </summary>
		[DllImport(GL_DLL, EntryPoint = "glGetStringi")]
		static extern IntPtr _glGetStringi(Int32 name, UInt32 index);
		/// <summary>
		/// The out Int32 receives exactly one value, so this overload suits only queries that
		/// return a single integer.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glGetIntegerv(Int32 pname, out Int32 data);
		[DllImport(GL_DLL)]
		public static extern void glEnable(Int32 cap);
		[DllImport(GL_DLL)]
		public static extern void glDisable(Int32 cap);
		[DllImport(GL_DLL)]
		public static extern void glViewport(Int32 x, Int32 y, Int32 width, Int32 height);
		[DllImport(GL_DLL)]
		public static extern void glScissor(Int32 x, Int32 y, Int32 width, Int32 height);
		[DllImport(GL_DLL)]
		public static extern void glClear(Int32 mask);
		[DllImport(GL_DLL)]
		public static extern void glPixelStorei(Int32 pname, Int32 param);
		[DllImport(GL_DLL)]
		public static extern void glFinish();
		/// <summary>
		/// With an element array buffer bound, indices is a byte offset, so skipping 6
		/// GL_UNSIGNED_SHORT indices means (IntPtr)12.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glDrawElements(Int32 mode, Int32 count, Int32 type, IntPtr indices);

		/// <summary>
		/// Only one name is marshalled, so n must be 1 here and in glDeleteTextures.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glGenTextures(Int32 n, out UInt32 texture);
		[DllImport(GL_DLL)]
		public static extern void glDeleteTextures(Int32 n, ref UInt32 texture);
		[DllImport(GL_DLL)]
		public static extern void glActiveTexture(Int32 texture);
		[DllImport(GL_DLL)]
		public static extern void glBindTexture(Int32 target, UInt32 texture);
		[DllImport(GL_DLL)]
		public static extern void glTexParameteri(Int32 target, Int32 pname, Int32 param);
		[DllImport(GL_DLL)]
		public static extern void glTexParameteri(Int32 target, UInt32 pname, Int32 param);
		/// <summary>
		/// IntPtr.Zero allocates storage without uploading; with a pixel unpack buffer bound,
		/// pixels is a byte offset into that buffer.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glTexImage2D(Int32 target, Int32 level, Int32 internalformat, Int32 width, Int32 height,
			Int32 border, Int32 format, Int32 type, IntPtr pixels);
		[DllImport(GL_DLL)]
		public static extern void glTexSubImage2D(Int32 target, Int32 level, Int32 xoffset, Int32 yoffset, Int32 width, Int32 height,
			Int32 format, Int32 type, IntPtr pixels);

		[DllImport(GL_DLL)]
		public static extern Int32 glCreateShader(Int32 type);
		/// <summary>
		/// A zero length pointer tells GL that every source string is null-terminated, and count is
		/// the number of strings.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glShaderSource(Int32 shader, Int32 count, String[] source, IntPtr length);
		[DllImport(GL_DLL)]
		public static extern void glCompileShader(Int32 shader);
		/// <summary>
		/// GLboolean is one byte, hence I1 instead of the default four-byte BOOL.
		/// </summary>
		[DllImport(GL_DLL)]
		[return: MarshalAs(UnmanagedType.I1)]
		public static extern bool glIsShader(Int32 shader);
		[DllImport(GL_DLL)]
		public static extern void glGetShaderiv(Int32 shader, Int32 pname, out Int32 param);
		/// <summary>
		/// The StringBuilder needs a capacity of at least bufSize; querying GL_INFO_LOG_LENGTH
		/// first gives the size to ask for.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glGetShaderInfoLog(Int32 shader, Int32 bufSize, out Int32 length, StringBuilder infoLog);
		[DllImport(GL_DLL)]
		public static extern void glGetShaderInfoLog(Int32 shader, Int32 bufSize, out Int32 length, IntPtr infoLog);
		[DllImport(GL_DLL)]
		public static extern Int32 glCreateProgram();
		[DllImport(GL_DLL)]
		public static extern void glAttachShader(Int32 program, Int32 shader);
		/// <summary>
		/// Bindings take effect at the next glLinkProgram, so this must come before linking.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glBindAttribLocation(Int32 program, Int32 index, String name);
		[DllImport(GL_DLL)]
		public static extern void glLinkProgram(Int32 program);
		[DllImport(GL_DLL)]
		public static extern void glGetProgramiv(Int32 program, Int32 pname, out Int32 param);
		[DllImport(GL_DLL)]
		public static extern void glGetProgramInfoLog(Int32 program, Int32 bufSize, out Int32 length, IntPtr infoLog);
		[DllImport(GL_DLL)]
		public static extern void glUseProgram(Int32 program);
		/// <summary>
		/// Returns −1 for a name that is not found or not active, and uniform calls with location
		/// −1 are silently ignored.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern Int32 glGetUniformLocation(Int32 program, String name);
		[DllImport(GL_DLL)]
		public static extern void glUniform1i(Int32 location, Int32 v0);
		[DllImport(GL_DLL)]
		public static extern void glUniform1f(Int32 location, Single v0);
		[DllImport(GL_DLL)]
		public static extern void glUniform2f(Int32 location, Single v0, Single v1);
		[DllImport(GL_DLL)]
		public static extern void glUniform3f(Int32 location, Single v0, Single v1, Single v2);
		[DllImport(GL_DLL)]
		public static extern void glUniform4f(Int32 location, Single v0, Single v1, Single v2, Single v3);
		/// <summary>
		/// value must hold 16 floats per count, and transpose is sent as a one-byte GLboolean.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glUniformMatrix4fv(Int32 location, Int32 count, [MarshalAs(UnmanagedType.I1)] bool transpose, Single[] value);
		[DllImport(GL_DLL)]
		public static extern void glEnableVertexAttribArray(Int32 index);
		/// <summary>
		/// normalized takes GL_TRUE or GL_FALSE, stride is in bytes, and pointer is a byte offset
		/// into the bound GL_ARRAY_BUFFER.
		/// </summary>
		[DllImport(GL_DLL)]
		public static extern void glVertexAttribPointer(Int32 index, Int32 size, Int32 type, Int32 normalized, Int32 stride, IntPtr pointer);
		#endregion
	}
}
