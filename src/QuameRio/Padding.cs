using System;
using System.Globalization;
using Zendazo.Runtime;

namespace QuameRio
{
	/// <summary>
	/// Immutable directional spacing value.
	/// </summary>
	public struct Padding
	{
		public float Top;
		public float Right;
		public float Bottom;
		public float Left;

		/// <summary>
		/// Creates a padding value from its four sides.
		/// </summary>
		public Padding(float t, float r, float b, float l)
		{
			this.Top = t;
			this.Right = r;
			this.Bottom = b;
			this.Left = l;
		}

		/// <summary>
		/// Creates a padding value from a 4-tuple `(top, right, bottom, left)`.
		/// </summary>
		public Padding(ZendazoTuple t)
		{
			// A null tuple gives all-zero padding. Otherwise elements are read as top, right,
			// bottom, left, the same order as the four-value constructor.
			if (t == null) {
				Top = 0;
				Left = 0;
				Right = 0;
				Bottom = 0;
			} else {
				Top = (float)Coerce.ToNumber(t[0]);
				Right = (float)Coerce.ToNumber(t[1]);
				Bottom = (float)Coerce.ToNumber(t[2]);
				Left = (float)Coerce.ToNumber(t[3]);
			}	
		}

		/// how wide a element with this padding pads it
		public float TotalWidth {
			// For Left 4 and Right 6, this gives 10.
			get {
				return Left + Right;
			}
		}

		/// how tall a element with this padding pads it
		public float TotalHeight {
			get {
				return Top + Bottom;
			}
		}

		/// <summary>
		/// Rounds each side to the closest device-pixel boundary for the given
		/// scale factor.
		/// <para>
		/// This is referred to as *grid fitting*.
		/// </para>
		/// Values are first multiplied by scale, rounded to the closest integer
		/// and then divided by scale again.
		/// <para>
		/// For example, if the truncated upscaled pixel is 2, aligning 1.9 would
		/// round up to 2.0.
		/// </para>
		/// </summary>
		public Padding GridFitClosest(float scaleFactor)
		{
			// For Top 1.0 at scale 1.5, the value upscales to 1.5, rounds away from zero to 2, and
			// returns 2 / 1.5 ≈ 1.333. A scale of zero gives NaN or infinity rather than an
			// exception, since this is floating-point division.
			var newTop = (float)Math.Round(Top * scaleFactor,
										   MidpointRounding.AwayFromZero) / scaleFactor;
			var newRight = (float)Math.Round(Right * scaleFactor,
											 MidpointRounding.AwayFromZero) / scaleFactor;
			var newBottom = (float)Math.Round(Bottom * scaleFactor,
											  MidpointRounding.AwayFromZero) / scaleFactor;
			var newLeft = (float)Math.Round(Left * scaleFactor,
											MidpointRounding.AwayFromZero) / scaleFactor;

			return new Padding(newTop, newRight, newBottom, newLeft);
		}

		/// <summary>
		/// Rounds each side up to the next device-pixel boundary for the given
		/// scale factor.
		/// <para>
		/// Values are first multiplied by scale, rounded up to the top integer and
		/// then divided by scale again.
		/// </para>
		/// <para>
		/// For example, if the upscaled pixel is assumed to start at 2.0, a
		/// truncated value of 1.9 would be fit up to 2.0.
		/// </para>
		/// </summary>
		public Padding GridFitUp(float scaleFactor)
		{
			// For Top 1.1 at scale 2, the value upscales to 2.2, rounds up to 3, and returns 1.5.
			// Negative sides move toward zero.
			var newTop = (float)Math.Ceiling(Top * scaleFactor) / scaleFactor;
			var newRight = (float)Math.Ceiling(Right * scaleFactor) / scaleFactor;
			var newBottom = (float)Math.Ceiling(Bottom * scaleFactor) / scaleFactor;
			var newLeft = (float)Math.Ceiling(Left * scaleFactor) / scaleFactor;

			return new Padding(newTop, newRight, newBottom, newLeft);
		}

		/// <summary>
		/// Rounds each side down to the previous device-pixel boundary for the
		/// given scale factor.
		/// <para>
		/// Values are first multiplied by scale, truncated (or floored for
		/// positive) and then divided by scale.
		/// </para>
		/// </summary>
		public Padding GridFitDown(float scaleFactor)
		{
			// Truncate rounds toward zero, so negative sides move up rather than down: -1.1 at
			// scale 2 becomes -2.2, then -2, then -1.0.
			var newTop = (float)Math.Truncate(Top * scaleFactor) / scaleFactor;
			var newRight = (float)Math.Truncate(Right * scaleFactor) / scaleFactor;
			var newBottom = (float)Math.Truncate(Bottom * scaleFactor) / scaleFactor;
			var newLeft = (float)Math.Truncate(Left * scaleFactor) / scaleFactor;

			return new Padding(newTop, newRight, newBottom, newLeft);
		}

		/// <summary>
		/// Adds the sides of two padding values, returning a new padding value.
		/// </summary>
		public static Padding operator +(Padding a, Padding b)
		{
			return new Padding(a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom, a.Left + b.Left);
		}

		/// <summary>
		/// Indicates whether two padding values are equal; all four fields are
		/// tested for equality.
		/// </summary>
		[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline across NGen image boundaries")]
		public static bool operator ==(Padding p1, Padding p2)
		{
			return p1.Top == p2.Top && p1.Left == p2.Left && p1.Right == p2.Right && p1.Bottom == p2.Bottom;
		}

		/// <summary>
		/// Indicates whether two padding values are different in any of their
		/// four fields.
		/// </summary>
		[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline across NGen image boundaries")]
		public static bool operator !=(Padding p1, Padding p2)
		{
			return !(p1 == p2);
		}

		/// <summary>
		/// Indicates whether this padding value and an object are equal by
		/// comparing values.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is Padding))
				return false;

			var p = (Padding)obj;
			return p.Top == this.Top && p.Left == this.Left && p.Right == this.Right && p.Bottom == this.Bottom;
		}

		/// <summary>
		/// Returns a hash code representing this padding value.
		/// </summary>
		public override int GetHashCode()
		{
			// This is a plain XOR, so paddings with the same four values on different sides share
			// a hash. Equals still tells them apart.
			return this.Left.GetHashCode() ^ this.Top.GetHashCode() ^ this.Right.GetHashCode() ^ this.Bottom.GetHashCode();
		}

		/// <summary>
		/// Returns a string representation of this padding value.
		/// </summary>
		public override string ToString()
		{
			// CurrentCulture makes the output depend on the locale, so 1.5 may print as "1,5".
			return "{Padding: Top=" + this.Top.ToString(CultureInfo.CurrentCulture) + ", Right=" + this.Right.ToString(CultureInfo.CurrentCulture) + ", Bottom=" + this.Bottom.ToString(CultureInfo.CurrentCulture) + ", Left=" + this.Left.ToString(CultureInfo.CurrentCulture) + "}";
		}

		/// <summary>
		/// Common static instance of the Padding class with all sides zero.
		/// </summary>
		public static readonly Padding ZeroPadding;

		static Padding()
		{
			// The result equals default(Padding), whose fields are already zero.
			ZeroPadding = new Padding(0, 0, 0, 0);
		}
	}
}
