/*
 * A float rectangle with intersection, union and transformed bounds. All acts as the identity for
 * Intersect and absorbs Union, and empty rectangles are skipped by Union and passed through
 * Transform unchanged. Equality is exact per field, and CompareTo orders by X, then Y, Width and
 * Height.
 */
using System;

namespace QuameRio
{
	// QuameRio's rectangle (x, y, width, height) for scissors, clips and bounds. `All` is the unbounded rectangle; one with a
	// negative width or height is empty (RenderHelper starts bounds as (Max, Max, Min, Min) and unions into it).
	public struct RectangleF : IComparable<RectangleF>
	{
		public float X, Y, Width, Height;

		/// <summary>
		/// Using half of MinValue as the origin keeps X + Width finite: Right is MinValue/2 +
		/// MaxValue, about MaxValue/2.
		/// </summary>
		public static readonly RectangleF All = new RectangleF(float.MinValue / 2, float.MinValue / 2, float.MaxValue, float.MaxValue);

		public RectangleF(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public static RectangleF FromLTRB(float left, float top, float right, float bottom)
		{
			return new RectangleF(left, top, right - left, bottom - top);
		}

		public float Left { get { return X; } }
		public float Top { get { return Y; } }
		public float Right { get { return X + Width; } }
		public float Bottom { get { return Y + Height; } }

		public bool IsAll { get { return this == All; } }

		/// <summary>
		/// Written as a negated &gt;= so that a NaN width or height also counts as empty.
		/// </summary>
		bool IsEmpty { get { return !(Width >= 0 && Height >= 0); } }

		public System.Drawing.PointF Location { get { return new System.Drawing.PointF(X, Y); } }

		public bool Contains(float x, float y)
		{
			// Left and top edges are inside and right and bottom edges outside, so adjacent
			// rectangles share no point.
			return x >= X && y >= Y && x < Right && y < Bottom;
		}

		public static RectangleF Intersect(RectangleF a, RectangleF b)
		{
			if (a.IsAll) return b;
			if (b.IsAll) return a;
			// Disjoint rectangles give a negative width or height, which IsEmpty treats as empty:
			// (0,0,10,10) and (20,0,5,5) give left 20, right 10, so width -10.
			return FromLTRB(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Min(a.Right, b.Right), Math.Min(a.Bottom, b.Bottom));
		}

		public static RectangleF Union(RectangleF a, RectangleF b)
		{
			if (a.IsAll || b.IsEmpty) return a;
			if (b.IsAll || a.IsEmpty) return b;
			return FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
		}

		// Bounding rectangle of r's four corners under m.
		public static RectangleF Transform(RectangleF r, GlMatrix m)
		{
			// Each corner is transformed with w = 1, and the m1 and m2 of each result serve as its
			// x and y.
			if (r.IsAll || r.IsEmpty) return r;
			var p0 = m * new GlVector(r.X, r.Y, 0, 1);
			var p1 = m * new GlVector(r.Right, r.Y, 0, 1);
			var p2 = m * new GlVector(r.Right, r.Bottom, 0, 1);
			var p3 = m * new GlVector(r.X, r.Bottom, 0, 1);
			return FromLTRB(
				Math.Min(Math.Min(p0.m1, p1.m1), Math.Min(p2.m1, p3.m1)), Math.Min(Math.Min(p0.m2, p1.m2), Math.Min(p2.m2, p3.m2)),
				Math.Max(Math.Max(p0.m1, p1.m1), Math.Max(p2.m1, p3.m1)), Math.Max(Math.Max(p0.m2, p1.m2), Math.Max(p2.m2, p3.m2)));
		}

		public static bool operator ==(RectangleF a, RectangleF b)
		{
			return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
		}

		public static bool operator !=(RectangleF a, RectangleF b)
		{
			return !(a == b);
		}

		public int CompareTo(RectangleF o)
		{
			var c = X.CompareTo(o.X);
			if (c == 0) c = Y.CompareTo(o.Y);
			if (c == 0) c = Width.CompareTo(o.Width);
			if (c == 0) c = Height.CompareTo(o.Height);
			return c;
		}

		public override bool Equals(object o)
		{
			return o is RectangleF && this == (RectangleF)o;
		}

		public override int GetHashCode()
		{
			return X.GetHashCode() ^ (Y.GetHashCode() * 7) ^ (Width.GetHashCode() * 13) ^ (Height.GetHashCode() * 31);
		}
	}
}
