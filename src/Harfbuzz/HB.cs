using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using hb_buffer_content_type_t = System.Int32;

namespace Harfbuzz
{

	/// <summary>
	/// Skips the runtime security stack walk on each call into the native library.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public static class HB
	{
		/// <summary>
		/// Bare name: the runtime adds the platform prefix and suffix when it searches for the
		/// native library.
		/// </summary>
		private const string HB_NATIVE_LIBRARY = "harfbuzz";
		/// <summary>
		/// Must match the native exports. A mismatch corrupts the stack on 32-bit x86.
		/// </summary>
		private const CallingConvention HB_CALLING_CONVENTION = CallingConvention.Cdecl;



		/// <summary>
		/// The delegate is turned into a native function pointer. The caller must keep the delegate
		/// object reachable until HarfBuzz has called it, or the garbage collector may collect it
		/// first.
		/// </summary>
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern unsafe IntPtr hb_ft_font_create(FreeType.FT.FT_FaceRec* ft_face, HbDestroyFuncDelegate destroyDelegate);

		// Calls hb_ft_font_create() but adds the FT_Face reference count instead. You must call FT_Done_Face() to decrement the reference count when you are finished with the face. 
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern unsafe IntPtr hb_ft_font_create_referenced(FreeType.FT.FT_FaceRec* ft_face);

		// Set the FreeType load flags to pass to the FT_Load_Glyph() function when harfbuzz loads glyphs for this font.
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_ft_font_set_load_flags(IntPtr hb_font, int load_flags);

		// Refreshes the state of the font object after its underlying FT_Face object has been modified.
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_ft_font_changed(IntPtr hb_font);

		// Create a font object from a face object.
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern IntPtr hb_font_create(IntPtr hb_face);
		
		// Deallocate a reference counted font object
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_font_destroy(IntPtr hb_font);

		//Creates new face object from FreeType face object
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern unsafe IntPtr hb_ft_face_create_cached(FreeType.FT.FT_FaceRec* ft_face);

		//Deallocate a reference counted font face object structure.
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_face_destroy(IntPtr face);

		// Get the glyph name, or name corresponding to the codepoint, of hb_font
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern int hb_font_get_glyph_name(IntPtr hb_font, uint codepoint, StringBuilder nameBuilder, uint builderSize);

		// Returns the buffer
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern IntPtr hb_buffer_create();

		// Destroy buffer
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_destroy(IntPtr buffer);

		// Sets the buffer content (type: HB.hb_buffer_content_type_t)
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_set_content_type(IntPtr buffer, hb_buffer_content_type_t type);

		// Guesses the direction, script, and language of a buffer contents
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_guess_segment_properties(IntPtr buffer);

		// Sets the segment property.
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_set_segment_properties(IntPtr buffer, ref hb_segment_properties_t props);

		// Gets the segment property.
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_get_segment_properties(IntPtr buffer, ref hb_segment_properties_t props);

		// Appends a character with the Unicode value of codepoint to the buffer, and give it the initial cluster value of cluster. Clusters can be any thing the client wants, they are usually used to refer to the index of the character in the original text that corresponds to the resulting glyph in the output buffer. 
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_add(IntPtr buffer, UInt32 codepoint, UInt32 cluster);

		// See hb_buffer_add_codepoints() 
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_add_utf8(IntPtr buffer,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string text,
			Int32 text_length,
			UInt32 item_offset,
			Int32 item_length);

		// See hb_buffer_add_codepoints() 
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_add_utf16(IntPtr buffer,
			[MarshalAs(UnmanagedType.LPWStr)]string text,
			Int32 text_length,
			UInt32 item_offset,
			Int32 item_length);

		// See hb_buffer_add_codepoints() 
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_add_utf32(IntPtr buffer, UInt32[] text, Int32 text_length, UInt32 item_offset, Int32 item_length);

		// Appends characters from text array to the buffer. The item_offset is position of the first character from text that will be appended, and item_length is the number of character. Half-open interval [item_offset, item_offset + item_length) of text buffer is appended, with each character getting its own cluster value, which is the absolute numeric index of character in the text buffer. Useful if you want to do inline processing on the text stored in the buffer.
		// text_length: The length of array to add or -1 if the string is nul-terminated
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_buffer_add_codepoints(IntPtr buffer, UInt32[] text, Int32 text_length, UInt32 item_offset, Int32 item_length);

		// Returns the len of caller-owned buffer
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern UInt32 hb_buffer_get_length(IntPtr buffer);

		// Returns the glyph_infos of the caller-owned buffer
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static unsafe extern hb_glyph_info_t* hb_buffer_get_glyph_infos(IntPtr hb_buffer, UInt32* length);

		// Returns the glyph_positions of the caller-owned buffer
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static unsafe extern hb_glyph_position_t* hb_buffer_get_glyph_positions(IntPtr hb_buffer, uint* length);

		// HB shaping method
		[DllImport(HB_NATIVE_LIBRARY, CallingConvention = HB_CALLING_CONVENTION)]
		public static extern void hb_shape(IntPtr hb_font, IntPtr hb_buffer, HB.hb_feature_t[] features, UInt32 num_features);

		[UnmanagedFunctionPointer(HB_CALLING_CONVENTION)]
		public delegate void HbDestroyFuncDelegate(IntPtr userdata);

		/// <summary>
		/// Values mirror the native enum and must not be renumbered. LTR is 4, and RTL, TTB and BTT
		/// follow as 5, 6 and 7. Zero means the direction is unset.
		/// </summary>
		public enum hb_direction_t
		{
			HB_DIRECTION_INVALID = 0,
			HB_DIRECTION_LTR = 4,
			HB_DIRECTION_RTL,
			HB_DIRECTION_TTB,
			HB_DIRECTION_BTT
		}

		/// <summary>
		/// Passed by ref to native code, so field order and sizes must match
		/// hb_segment_properties_t.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct hb_segment_properties_t
		{
			public hb_direction_t direction;
			public Int32 script;
			/// <summary>
			/// Pointer-sized because it holds a native hb_language_t handle, not a string.
			/// </summary>
			public IntPtr language;
			/// <summary>
			/// The reserved pointers are part of the native struct. Without them,
			/// hb_buffer_get_segment_properties would write past the end of this struct.
			/// </summary>
			public IntPtr reserved1;
			public IntPtr reserved2;
		}

		/// <summary>
		/// Passed as an array of 16-byte elements. hb_shape applies each feature only to clusters
		/// in the half-open range [start, end).
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct hb_feature_t {
			public UInt32 tag;
			public UInt32 value;
			public UInt32 start;
			public UInt32 end;
		}

		/// <summary>
		/// Layout must match the native 20-byte record exactly. hb_buffer_get_glyph_infos returns a
		/// bare pointer, and each element is reached by stepping sizeof of this struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct hb_glyph_info_t
		{
			/// <summary>
			/// Holds a Unicode codepoint before hb_shape and a glyph index after it.
			/// </summary>
			public UInt32 codepoint;
			public UInt32 mask;
			/// <summary>
			/// Carries the cluster value given when the character was added. After shaping, several
			/// glyphs can share one cluster.
			/// </summary>
			public UInt32 cluster;

             //C#/CLR can't handle bitvector;
             public int var1;
             /// <summary>
             /// var1 and var2 stand for the two 32-bit native unions. Drop either and every info
             /// after the first is read at the wrong offset.
             /// </summary>
             public int var2;
		};

          /// <summary>
          /// Same rule as hb_glyph_info_t: five 32-bit fields, 20 bytes, read in step with the
          /// infos array of the same length.
          /// </summary>
          [StructLayout(LayoutKind.Sequential)]
          public struct hb_glyph_position_t
          {
               public Int32 x_advance;
               public Int32 y_advance;
               public Int32 x_offset;
               public Int32 y_offset;
               /// <summary>
               /// Private native field, kept only so the size stays at 20 bytes.
               /// </summary>
               public Int32 var;
          };

	}
}
