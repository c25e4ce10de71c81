/*
 * A P/Invoke binding to the native fribidi library's fribidi_log2vis. It reorders logical UTF-32
 * text into visual order, fills the position maps and embedding levels, and passes the base
 * direction in and out.
 */
using System;
using System.Runtime.InteropServices;

namespace Fribidi
{
  public static class FBD
  {
    const CallingConvention FBD_CALLING_CONVENTION = CallingConvention.Cdecl;
    const string FBD_NATIVE_LIBRARY = "fribidi";

    [DllImport(FBD_NATIVE_LIBRARY, CallingConvention = FBD_CALLING_CONVENTION)]
    public extern static unsafe int fribidi_log2vis(UInt32 *str, int len, ref int pbase_dir, UInt32* visual_str,int *position_L_to_V_list, int* position_V_to_L_list, sbyte* embedding_level_list); 
  }
}
