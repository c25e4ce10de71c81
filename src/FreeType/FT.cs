/*
 * Declares managed mirrors of FreeType's C structs, the callback signatures it calls back through,
 * and the extern entry points, all bound to one native library name. Structs are sequential, so
 * each field's position must follow the C declaration exactly. Callers get pointers from these
 * functions and read fields through the structs. Every call uses the Cdecl convention.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

// P/Invoke binding to FreeType 2 (Debian libfreetype6), only what FtCache, NotoFont and NotoGlyph call.
// Layouts are for LP64 (Linux/macOS): FT_Long, FT_ULong, FT_Pos and FT_Fixed are 64-bit.
namespace FreeType {
    /// <summary>
    /// Skips the runtime's per-call security stack walk on these native calls.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static unsafe class FT {
        /// <summary>
        /// Every DllImport below resolves against this one name.
        /// </summary>
        private const string FT_NATIVE_LIBRARY = "freetype";

        /// <summary>
        /// Packs four ASCII characters high byte first into one tag, as FreeType's FT_MAKE_TAG
        /// does. It goes into FT_Parameter.tag.
        /// </summary>
        public const ulong FT_PARAM_TAG_STEM_DARKENING = ('d' << 24) | ('a' << 16) | ('r' << 8) | 'k';
        public const int FT_RENDER_MODE_NORMAL = 0;

        /// <summary>
        /// The data pointer carries a client object. NotoFont reads it on a face as the
        /// FtCacheResources record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_Generic {
            public IntPtr data;
            public IntPtr finalizer;
        }

        /// <summary>
        /// Fields are 64-bit because FT_Pos is a C long on LP64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_Vector {
            public long x;
            public long y;
        }

        // Filled by the caller (span rendering), not by FreeType: pixel units as int.
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_BBox {
            public int xMin, yMin, xMax, yMax;
        }

        /// <summary>
        /// One horizontal run of len pixels starting at x, all sharing a coverage value from 0 to
        /// 255.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_Span {
            public short x;
            public ushort len;
            public byte coverage;
        }

        /// <summary>
        /// Mirrors only the leading fields of FreeType's face record, so it is meaningful only
        /// through a pointer into FreeType's memory. Inserting, removing or resizing an earlier
        /// field would misplace generic and the underline fields that NotoFont reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_FaceRec {
            public long num_faces;
            public long face_index;
            public long face_flags;
            public long style_flags;
            public long num_glyphs;
            public IntPtr family_name;
            public IntPtr style_name;
            public int num_fixed_sizes;
            public IntPtr available_sizes;
            public int num_charmaps;
            public IntPtr charmaps;
            public FT_Generic generic;
            public long bbox_xMin, bbox_yMin, bbox_xMax, bbox_yMax;
            /// <summary>
            /// The vertical metrics from here on are in font units, unscaled.
            /// </summary>
            public ushort units_per_EM;
            public short ascender;
            public short descender;
            public short height;
            public short max_advance_width;
            public short max_advance_height;
            public short underline_position;
            public short underline_thickness;
            public IntPtr glyph;
            public IntPtr size;
            public IntPtr charmap;
        }

        /// <summary>
        /// x_scale and y_scale are 16.16 fixed-point factors from font units to 26.6 pixels.
        /// ascender, descender, height and max_advance are already scaled 26.6 pixel values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_Size_Metrics {
            public ushort x_ppem;
            public ushort y_ppem;
            public long x_scale;
            public long y_scale;
            public long ascender;
            public long descender;
            public long height;
            public long max_advance;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FT_SizeRec {
            public FT_FaceRec* face;
            public FT_Generic generic;
            public FT_Size_Metrics metrics;
        }

        /// <summary>
        /// Passed as an array to FT_Face_Properties: a tag from the constant above and a pointer to
        /// its value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_Parameter {
            public ulong tag;
            public void* data;
        }

        /// <summary>
        /// With pixel nonzero, width and height are pixel sizes. Otherwise they are 26.6 points,
        /// resolved with x_res and y_res in dpi.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FTC_ScalerRec {
            public IntPtr face_id;
            public uint width;
            public uint height;
            public int pixel;
            public uint x_res;
            public uint y_res;
        }

        /// <summary>
        /// pitch is the byte length of one row and may be negative for bottom-up storage. buffer
        /// holds rows times the absolute pitch bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_Bitmap {
            public int rows;
            public int width;
            public int pitch;
            public IntPtr buffer;
            public ushort num_grays;
            public byte pixel_mode;
            public byte palette_mode;
            public IntPtr palette;
        }

        /// <summary>
        /// left and top place the bitmap's top-left corner relative to the pen origin, with top
        /// measured upward.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FT_BitmapGlyphRec {
            public IntPtr library;
            public IntPtr clazz;
            public int format;
            public FT_Vector advance;
            public int left;
            public int top;
            public FT_Bitmap bitmap;
        }

        /// <summary>
        /// Delegates passed to native code must stay referenced on the managed side for as long as
        /// FreeType may call them, or the collector can free the thunk.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int FtcFaceRequester(IntPtr faceId, IntPtr library, IntPtr data, out FT_FaceRec* face);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FtGenericFinalizer(IntPtr obj);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FtSpanFunc(int y, int count, FT_Span* spans, IntPtr user);

        /// <summary>
        /// The int results are FreeType error codes, where 0 means success.
        /// </summary>
        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_Init_FreeType(out IntPtr library);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FT_Library_Version(IntPtr library, ref int major, ref int minor, ref int patch);

        /// <summary>
        /// The int array is marshalled as a pointer to its first element, which is the form
        /// FreeType reads for integer properties.
        /// </summary>
        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_Property_Set(IntPtr library, string moduleName, string propertyName, int[] value);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_New_Face(IntPtr library, string path, long faceIndex, out FT_FaceRec* face);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_Face_Properties(FT_FaceRec* face, uint numProperties, FT_Parameter* properties);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_Done_Face(FT_FaceRec* face);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_Glyph_Copy(IntPtr source, out IntPtr target);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_Glyph_Transform(IntPtr glyph, IntPtr matrix, FT_Vector* delta);

        /// <summary>
        /// On success the glyph handle is replaced by a bitmap glyph. A nonzero destroy frees the
        /// original glyph.
        /// </summary>
        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FT_Glyph_To_Bitmap(ref IntPtr glyph, int renderMode, FT_Vector* origin, byte destroy);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FT_Done_Glyph(IntPtr glyph);

        /// <summary>
        /// The requester callback opens a face when the cache asks for a face ID. The limits bound
        /// cached faces, sizes and bytes, where 0 selects FreeType's defaults.
        /// </summary>
        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FTC_Manager_New(IntPtr library, uint maxFaces, uint maxSizes, ulong maxBytes, FtcFaceRequester requester, IntPtr reqData, ref IntPtr manager);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FTC_Manager_Done(IntPtr manager);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FTC_Manager_Reset(IntPtr manager);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FTC_Manager_LookupSize(IntPtr manager, FTC_ScalerRec* scaler, out IntPtr size);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FTC_Node_Unref(IntPtr node, IntPtr manager);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FTC_CMapCache_New(IntPtr manager, ref IntPtr cache);

        /// <summary>
        /// Returns glyph index 0 when the face has no glyph for the character.
        /// </summary>
        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTC_CMapCache_Lookup(IntPtr cache, IntPtr faceId, int cmapIndex, uint charCode);

        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FTC_ImageCache_New(IntPtr manager, ref IntPtr cache);

        /// <summary>
        /// When node comes back non-null, the glyph belongs to the cache. It stays valid only until
        /// the node is released with FTC_Node_Unref.
        /// </summary>
        [DllImport(FT_NATIVE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FTC_ImageCache_LookupScaler(IntPtr cache, FTC_ScalerRec* scaler, ulong loadFlags, uint glyphIndex, out IntPtr glyph, out IntPtr node);
    }
}
