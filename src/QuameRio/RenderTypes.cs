using System;
using System.Runtime.InteropServices;

namespace QuameRio
{
	// One vertex as RenBatch uploads it: texcoord at 0, colour at 8, position at 12, stride 20.
	[StructLayout(LayoutKind.Sequential)]
	public struct Vertex
	{
		public float u, v;
		public uint c;
		public float x, y;
	}

	// A node setting that may be left to its parent.
	public enum Tri
	{
		/// <summary>
		/// NotSet is zero, so a default node inherits the setting, while Yes and No override it in
		/// BuildBatches.
		/// </summary>
		NotSet = 0,
		Yes,
		No,
	}

	public interface IRenderable
	{
		float Z { get; }
	}

	[Flags]
	public enum HitFlags
	{
		/// <summary>
		/// With no flags, tooltip windows and transparent windows are skipped.
		/// </summary>
		None = 0,
		IncludeToolTips = 1,
		IncludeTransparent = 2,
		ExcludeTransparentForWheel = 4,
	}
}
