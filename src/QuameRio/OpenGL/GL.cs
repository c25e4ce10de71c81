/*
 * Loads OpenGL entry points at run time and wraps the pointer-based ones for managed callers. Each
 * delegate type mirrors one GL function's C signature. LoadGlFuncs asks Wgl.GetWglFunctionDelegate
 * for each function by its GL name and stores the result in a static field. The
 * underscore-prefixed fields are reached only through the helper overloads below, which supply
 * pinned array pointers or addresses of locals. LoadGlFuncs must run before any of these fields or
 * helpers are used.
 */
using System;
using System.Runtime.InteropServices;

namespace QuameRio.OpenGL
{
    public partial class Gl
    {
		#region FunctionPointers
		
		// WGL/NAMESPACED LOADER
		#region WindowsFunctionPointers
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public unsafe delegate void GlGenDelVertexArraysFPtr(UInt32 n, UInt32* arrays);
		
		/// <summary>
		/// GlGenDelVertexArraysFPtr serves both glGenVertexArrays and glDeleteVertexArrays, since
		/// they share the (count, pointer) signature. SuppressUnmanagedCodeSecurity on these
		/// delegates skips the runtime's unmanaged-code permission stack walk on each call.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlBindVertexArrayFPtr(UInt32 array);
		
		/// <summary>
		/// The buffer gen and delete delegates are private and unsafe; callers reach them through
		/// the glGenBuffers and glDeleteBuffers overloads, which provide the pointer.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		unsafe delegate void GlGenBuffersFPtr(UInt32 n, UInt32* buffers);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		unsafe delegate void GlDeleteBuffersFPtr(UInt32 n, UInt32* buffers);

		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlBindBufferFPtr(Int32 target, UInt32 buffer);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public unsafe delegate void GlBufferSubDataFPtr(
            Int32 target, Int32 offset, Int32 size, void* data);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlBufferDataFPtr(
			Int32 target, Int32 size, IntPtr data, Int32 usage);
		
		/// <summary>
		/// Offset and length are pointer-sized, matching GL's range types. The returned IntPtr is
		/// the mapped address, usable until glUnmapBuffer.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate IntPtr GlMapBufferRangeFPtr(
            Int32 target, IntPtr offset, IntPtr length, Int32 access);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlFlushMappedBufferRangeFPtr(
            Int32 target, IntPtr offset, IntPtr length);
		
		/// <summary>
		/// Returns a GL boolean as Int32; zero means the buffer's contents became undefined while
		/// it was mapped.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate Int32 GlUnmapBufferFPtr(Int32 target);

		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlBufferStorageFPtr(
            Int32 target, IntPtr size, IntPtr data, Int32 flags);

		/// <summary>
		/// The returned sync handle is opaque. It is later passed to glWaitSync, glClientWaitSync
		/// and glGetSynciv, and released with glDeleteSync.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate IntPtr GlFenceSyncFPtr(Int32 condition, Int32 flags);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlDeleteSyncFPtr(IntPtr sync);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlWaitSyncFPtr(IntPtr sync, Int32 flags, Int64 timeout);

		/// <summary>
		/// timeout is a 64-bit count of nanoseconds.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate Int32 GlClientWaitSyncFPtr(IntPtr sync, Int32 flags, Int64 timeout);

		/// <summary>
		/// length is marshalled as a managed out parameter, while values stays a raw pointer that
		/// the glGetSynciv overloads below provide.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		unsafe delegate void GlGetSyncivFPtr(IntPtr sync, Int32 pname, UInt32 bufSize,
			out UInt32 length, Int32 *value);

		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlDebugMessageControlFPtr(
            Int32 source, Int32 type, Int32 severity, Int32 count, UInt32[] ids, Int32 enabled);
        
        /// <summary>
        /// buf is marshalled as an ANSI C string. A negative length tells GL to read up to the
        /// terminator instead of a byte count.
        /// </summary>
        [System.Security.SuppressUnmanagedCodeSecurity()]
        public delegate void GlDebugMessageInsertFPtr(
            Int32 source, Int32 type, UInt32 id, Int32 severity, Int32 length,
            [MarshalAs(UnmanagedType.LPStr)] String buf);
        
        /// <summary>
        /// The callback delegate is handed to native code. A reference to it must be kept alive for
        /// as long as GL may call it, or the garbage collector can reclaim it.
        /// </summary>
        [System.Security.SuppressUnmanagedCodeSecurity()]
        public delegate void GlDebugMessageCallbackFPtr(GlDebugProc callback, IntPtr userParam);
        
        [System.Security.SuppressUnmanagedCodeSecurity()]
        public delegate void GlGetPointervFPtr(Int32 pname,  IntPtr[]  parameters);
        
        [System.Security.SuppressUnmanagedCodeSecurity()]
        public delegate void GlGenerateMipmapFPtr(Int32 target);
		#endregion
		
		// UNNAMESPACED LOADER
		#region LinuxFunctionPointers
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlBlendFuncSeparatePtr(
            Int32 srcRGB,
			Int32 dstRGB,
			Int32 srcAlpha,
			Int32 dstAlpha);
		#endregion
		
		// NAMESPACED LOADER
		#region WindowsFunctionPointers
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlDeleteProgramFPtr(UInt32 program);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlDeleteShaderFPtr(UInt32 shader);
		
		/// <summary>
		/// Allocates immutable storage for every mip level at once; the texture's size and format
		/// cannot change afterward.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlTexStorage2DPtr(
            Int32 target, UInt32 levels, Int32 internalformat, UInt32 width, UInt32 height);
		#endregion
		
		#region LinuxFunctionPointers
		/// <summary>
		/// The invalidate functions tell the driver that a region's contents no longer matter, so
		/// it may discard them instead of preserving them.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlInvalidateTexSubImageFPtr(
			UInt32 texture,
			Int32 level,
			Int32 xoffset,
			Int32 yoffset,
			Int32 zoffset,
			Int32 width,
			Int32 height,
			Int32 depth);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlInvalidateTexImageFPtr(
			UInt32 texture,
			Int32 level);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlInvalidateBufferSubDataFPtr(
			UInt32 buffer,
			IntPtr offset,
			IntPtr length);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlInvalidateBufferDataFPtr(
			UInt32 buffer);
		
		/// <summary>
		/// numAttachments is the number of entries GL reads from attachments.
		/// </summary>
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlInvalidateFramebufferFPtr(
			Int32 target,
			Int32 numAttachments,
			Int32[] attachments);
		
		[System.Security.SuppressUnmanagedCodeSecurity()]
		public delegate void GlInvalidateSubFramebufferFPtr(
			Int32 target,
			Int32 numAttachments,
			Int32[] attachments,
			Int32 x,
			Int32 y,
			Int32 width,
			Int32 height);
		#endregion
		
		#endregion

        #region LoadFunctions
        /// <summary>
        /// The whole sequence shares one try block, so an exception from any lookup leaves that
        /// field and every later one unassigned. The exception is logged and not rethrown.
        /// </summary>
        public static void LoadGlFuncs()
        {

            try
            {
                _glGenVertexArrays = Wgl.GetWglFunctionDelegate<GlGenDelVertexArraysFPtr>("glGenVertexArrays");
				_glDeleteVertexArrays = Wgl.GetWglFunctionDelegate<GlGenDelVertexArraysFPtr>("glDeleteVertexArrays");
				glBindVertexArray = Wgl.GetWglFunctionDelegate<GlBindVertexArrayFPtr>("glBindVertexArray");

				_glGenBuffers = Wgl.GetWglFunctionDelegate<GlGenBuffersFPtr>("glGenBuffers");
                _glDeleteBuffers = Wgl.GetWglFunctionDelegate<GlDeleteBuffersFPtr>("glDeleteBuffers");
                glBindBuffer = Wgl.GetWglFunctionDelegate<GlBindBufferFPtr>("glBindBuffer");
				glBufferSubData = Wgl.GetWglFunctionDelegate<GlBufferSubDataFPtr>("glBufferSubData");
				glBufferData = Wgl.GetWglFunctionDelegate<GlBufferDataFPtr>("glBufferData");
				glMapBufferRange = Wgl.GetWglFunctionDelegate<GlMapBufferRangeFPtr>(
                    "glMapBufferRange");
				glFlushMappedBufferRange = Wgl.GetWglFunctionDelegate<GlFlushMappedBufferRangeFPtr>(
                    "glFlushMappedBufferRange");
				glUnmapBuffer = Wgl.GetWglFunctionDelegate<GlUnmapBufferFPtr>(
                    "glUnmapBuffer");
                // Both the plain barrier and its suffixed variant are looked up. They take no
                // arguments, so Action matches their signature.
                glTextureBarrier = Wgl.GetWglFunctionDelegate<Action>("glTextureBarrier");
				glTextureBarrierNV = Wgl.GetWglFunctionDelegate<Action>("glTextureBarrierNV");
				
				glBufferStorage = Wgl.GetWglFunctionDelegate<GlBufferStorageFPtr>("glBufferStorage");
				
				glFenceSync = Wgl.GetWglFunctionDelegate<GlFenceSyncFPtr>("glFenceSync");
				glDeleteSync = Wgl.GetWglFunctionDelegate<GlDeleteSyncFPtr>("glDeleteSync");
				glWaitSync = Wgl.GetWglFunctionDelegate<GlWaitSyncFPtr>("glWaitSync");
				glClientWaitSync = Wgl.GetWglFunctionDelegate<GlClientWaitSyncFPtr>("glClientWaitSync");
                _glGetSynciv = Wgl.GetWglFunctionDelegate<GlGetSyncivFPtr>("glGetSynciv");
				
				glDebugMessageControl = Wgl.GetWglFunctionDelegate<GlDebugMessageControlFPtr>("glDebugMessageControl");
				glDebugMessageInsert = Wgl.GetWglFunctionDelegate<GlDebugMessageInsertFPtr>("glDebugMessageInsert");
				glDebugMessageCallback = Wgl.GetWglFunctionDelegate<GlDebugMessageCallbackFPtr>("glDebugMessageCallback");
				glGetPointerv = Wgl.GetWglFunctionDelegate<GlGetPointervFPtr>("glGetPointerv");
				
				glGenerateMipmap = Wgl.GetWglFunctionDelegate<GlGenerateMipmapFPtr>("glGenerateMipmap");
				glBlendFuncSeparate = Wgl.GetWglFunctionDelegate<GlBlendFuncSeparatePtr>("glBlendFuncSeparate");
				
				glDeleteProgram = Wgl.GetWglFunctionDelegate<GlDeleteProgramFPtr>("glDeleteProgram");
				glDeleteShader = Wgl.GetWglFunctionDelegate<GlDeleteShaderFPtr>("glDeleteShader");
				
				glTexStorage2D = Wgl.GetWglFunctionDelegate<GlTexStorage2DPtr>("glTexStorage2D");
				
				glInvalidateTexSubImage = Wgl.GetWglFunctionDelegate<GlInvalidateTexSubImageFPtr>("glInvalidateTexSubImage");
				glInvalidateTexImage = Wgl.GetWglFunctionDelegate<GlInvalidateTexImageFPtr>("glInvalidateTexImage");
				glInvalidateBufferSubData = Wgl.GetWglFunctionDelegate<GlInvalidateBufferSubDataFPtr>("glInvalidateBufferSubData");
				glInvalidateBufferData = Wgl.GetWglFunctionDelegate<GlInvalidateBufferDataFPtr>("glInvalidateBufferData");
				glInvalidateFramebuffer = Wgl.GetWglFunctionDelegate<GlInvalidateFramebufferFPtr>("glInvalidateFramebuffer");
				glInvalidateSubFramebuffer = Wgl.GetWglFunctionDelegate<GlInvalidateSubFramebufferFPtr>("glInvalidateSubFramebuffer");
            }
            catch (Exception e)
            {
				Base.Log.WriteError($"Exception loading Windows OpenGL functions: {e}");
            }
        }
		#endregion

        #region DebugProcCallback
        /// <summary>
        /// The signature GL uses to deliver debug messages: message points to the text, length
        /// gives its size, and userParam is the pointer passed to glDebugMessageCallback.
        /// </summary>
        [System.Security.SuppressUnmanagedCodeSecurity()]
        public delegate void GlDebugProc(int source, int type, uint id, int severity, int length,
		IntPtr message, IntPtr userParam);
        #endregion

        #region HelperMethods
			
		// Helpers (for unsigned arrays)
		#region unsigned Gen*/Delete* Methods
		public static unsafe void glGenVertexArrays(UInt32 n, UInt32[] arrays)
		{ fixed (UInt32* ptr = arrays) { _glGenVertexArrays(n, ptr); } }

		/// <summary>
		/// GL writes n names into a single local, so n must be 1; a larger n would write past it.
		/// </summary>
		public static unsafe void glGenVertexArrays(UInt32 n, out UInt32 array)
		{
			UInt32 value;
			_glGenVertexArrays(n, &value);
			array = value;
		}

		/// <summary>
		/// fixed pins the array so the garbage collector cannot move it while GL reads through the
		/// pointer; it needs at least n elements.
		/// </summary>
		public static unsafe void glDeleteVertexArrays(UInt32 n, UInt32[] arrays)
		{ fixed (UInt32* ptr = arrays) { _glDeleteVertexArrays(n, ptr); } }

		/// <summary>
		/// Passes the address of the parameter itself, so n must be 1.
		/// </summary>
		public static unsafe void glDeleteVertexArrays(UInt32 n, UInt32 array)
		{ _glDeleteVertexArrays(n, &array); }
		#endregion
		
		// Wrapper Functions
		#region VBO/PBO Methods
		public static unsafe void glGenBuffers(UInt32 n, out UInt32 buffer)
		{
			// Like the vertex-array overload, this fills one local, so n must be 1.
			UInt32 temp;
			_glGenBuffers(n, &temp);
			buffer = temp;
		}

		/// <summary>
		/// The pinned array receives the names and must hold at least n entries.
		/// </summary>
		public static unsafe void glGenBuffers(UInt32 n, UInt32[] buffers)
		{ fixed (UInt32* ptr = buffers) { _glGenBuffers(n, ptr); } }

		/// <summary>
		/// Deletes one buffer through the address of the parameter; n must be 1.
		/// </summary>
		public static unsafe void glDeleteBuffers(UInt32 n, UInt32 buffer)
		{ _glDeleteBuffers(n, &buffer); }

		public static unsafe void glDeleteBuffers(UInt32 n, UInt32[] buffers)
		{ fixed (UInt32* ptr = buffers) { _glDeleteBuffers(n, ptr); } }
		#endregion
		#region FenceSync
		/// <summary>
		/// Reads a single property into a local, so bufSize should be 1; length receives the number
		/// of values GL wrote.
		/// </summary>
		public static unsafe void glGetSynciv(IntPtr sync, Int32 pname, UInt32 bufSize,
			out UInt32 length, out Int32 value)
		{
			Int32 temp;
			_glGetSynciv(sync, pname, bufSize, out length, &temp);
			value = temp;
		}

		/// <summary>
		/// values is pinned for the call and must hold at least bufSize entries.
		/// </summary>
		public unsafe static void glGetSynciv(IntPtr sync, Int32 pname, UInt32 bufSize,
			out UInt32 length, Int32[] values)
		{
			fixed (Int32 *ptr = values)
			{ _glGetSynciv(sync, pname, bufSize, out length, ptr); }
		}
		#endregion
		
		#region GetString
		/// <summary>
		/// GL owns the returned static null-terminated string, so it is copied into a managed
		/// string and never freed here.
		/// </summary>
		public static string glGetString(Int32 name)
			{ return Marshal.PtrToStringAnsi(_glGetString(name)); }
		/// <summary>
		/// Reads one entry of an indexed list, for example a single extension name per index.
		/// </summary>
		public static string glGetStringi(Int32 name, UInt32 index)
			{ return Marshal.PtrToStringAnsi(_glGetStringi(name, index)); }
		#endregion
        #region GetInfoLog

        /// <summary>
        /// Chooses shader or program queries by asking glIsShader, once for the length and again
        /// for the log. It reads the log into unmanaged memory and copies it to a string. The
        /// finally block frees the buffer even when a call throws.
        /// </summary>
        static public String glGetInfoLog(int obj)
        {
            int Len;
            IntPtr str;
            if (glIsShader(obj))
            {
                glGetShaderiv(obj, GL_INFO_LOG_LENGTH, out Len);
            }
            else
            {
                glGetProgramiv(obj, GL_INFO_LOG_LENGTH, out Len);
            }

            // GL's reported log length includes the null terminator, so the buffer has room for
            // the text plus the end marker that PtrToStringAnsi looks for.
            str = Marshal.AllocHGlobal(Len);
            try
            {
                if (glIsShader(obj))
                {
                    // Len is reused for the characters written, which excludes the terminator; the
                    // string is read up to the terminator, not by that count.
                    glGetShaderInfoLog(obj, Len, out Len, str);
                }
                else
                {
                    glGetProgramInfoLog(obj, Len, out Len, str);
                }

                return Marshal.PtrToStringAnsi(str);
            }
            finally
            {
                Marshal.FreeHGlobal(str);
            }
        }
        #endregion
        #endregion
	}
}
