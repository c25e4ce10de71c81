using System;

namespace Imagoo
{
	// Marks the managed callbacks handed to jpegdds (needed by AOT runtimes; the Mono JIT ignores it).
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class MonoPInvokeCallbackAttribute : Attribute
	{
		/// <summary>
		/// The type argument is not stored; only the attribute's presence matters.
		/// </summary>
		public MonoPInvokeCallbackAttribute(Type type) { }
	}
}

// JpegDecoder.cs and NativeUtils.cs import this namespace; nothing in the repo fills it.
namespace Util
{
}
