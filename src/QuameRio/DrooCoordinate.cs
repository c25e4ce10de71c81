using System.Drawing;

namespace QuameRio
{
	/// <summary>
	/// Geometry primitive for Droo values.
	/// </summary>
	public class DrooPoint
	{
		/// <summary>
		/// X and Y have public setters, and Equals and GetHashCode read the current values, so a
		/// point changed while it is a dictionary key or set member will not be found again under
		/// its new values.
		/// </summary>
		double x;
		double y;

		/// <summary>
		/// Creates a new point at the specified coordinates.
		/// </summary>
		[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
		public DrooPoint(double x, double y)
		{
			this.x = x;
			this.y = y;
		}

		/// <summary>
		/// The horizontal position of this droo coordinate.
		/// </summary>
		public double X
		{
			[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return x; }
			[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			set { x = value; }
		}
		/// <summary>
		/// The vertical position of this droo coordinate.
		/// </summary>
		public double Y
		{
			[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return y; }
			[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			set { y = value; }
		}

		/// <summary>
		/// Indicates whether this coordinate instance is equal to the specified object.
		/// </summary>
		public override bool Equals(object obj)
		{
			// `is` is false for null, so Equals(null) returns false.
			if (!(obj is DrooPoint))
				return false;

			var p = (DrooPoint)obj;
			return p.X == this.X && p.Y == this.Y;
		}

		/// <summary>
		/// Indicates whether two coordinate instances are equal.
		/// </summary>
		public static bool operator ==(DrooPoint left, DrooPoint right)
		{
			// ReferenceEquals is used rather than ==, since == on DrooPoint would call this
			// operator again. Two nulls compare equal here.
			if (ReferenceEquals(left, right))
				return true;
			if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
				return false;
			return left.X == right.X && left.Y == right.Y;
		}

		/// <summary>
		/// Indicates whether two coordinate instances are unequal.
		/// </summary>
		[System.Runtime.TargetedPatchingOptOut ("Performance critical to inline across NGen image boundaries")]
		public static bool operator !=(DrooPoint left, DrooPoint right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Gets a hash code for this droo coordinate.
		/// </summary>
		public override int GetHashCode()
		{
			// Y is shifted by 13 and 19 bits before the XOR so that (1, 2) and (2, 1) usually hash
			// differently and X == Y does not cancel to zero.
			return X.GetHashCode() ^ (Y.GetHashCode() << 13 | Y.GetHashCode() >> 19);
		}

		/// <summary>
		/// Converts an integer-valued point to a droo coordinate.
		/// </summary>
		public static implicit operator DrooPoint(Point s)
		{
			// Every int converts to double exactly, so (3, -4) becomes (3.0, -4.0) with no
			// rounding.
			return new DrooPoint(s.X, s.Y);
		}
	}
}
