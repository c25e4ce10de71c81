using System.ComponentModel;
using System.Drawing;
using System.Runtime;

namespace QuameRio
{
	/// <summary>
	/// Mutable Droo rectangle.
	/// </summary>
	public class DrooRectangle
	{
		/// <summary>
		/// Nothing keeps Width or Height non-negative. Right, Bottom and both Contains overloads
		/// use the values exactly as stored.
		/// </summary>
		double x;
		double y;
		double width;
		double height;

		/// <summary>
		/// Creates a new <see cref="DrooRectangle" /> instance that has the
		/// specified location and size.
		/// </summary>
		[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
		public DrooRectangle(double x, double y, double width, double height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		#region Fields

		/// <summary>
		/// The x-coordinate of the upper-left corner of this
		/// <see cref="DrooRectangle" />.
		/// </summary>
		public double X
		{
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return x; }
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			set { x = value; }
		}
		/// <summary>
		/// The y-coordinate of the upper-left corner of this
		/// <see cref="DrooRectangle" />.
		/// </summary>
		public double Y
		{
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return y; }
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			set { y = value; }
		}
		/// <summary>
		/// The width of this
		/// <see cref="DrooRectangle" />.
		/// </summary>
		public double Width
		{
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return width; }
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			set { width = value; }
		}
		/// <summary>
		/// The height of this
		/// <see cref="DrooRectangle" />.
		/// </summary>
		public double Height
		{
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return height; }
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			set { height = value; }
		}

		#endregion

		#region Properties

				/// <summary>
		/// Gets the x-coordinate of the upper-left corner of this
		/// <see cref="DrooRectangle" />.
		/// </summary>
		[Browsable (false)]
		public double Left
		{
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return X; }
		}

				/// <summary>
		/// Gets the y-coordinate of the upper-left corner of this
		/// <see cref="DrooRectangle" />.
		/// </summary>
		[Browsable (false)]
		public double Top
		{
			[TargetedPatchingOptOut ("Performance critical to inline this type of method across NGen image boundaries")]
			get { return Y; }
		}

				/// <summary>
		/// Gets the x-coordinate that is the sum of <see cref="P:QuameRio.DrooRectangle.X" />
		/// and <see cref="P:QuameRio.DrooRectangle.Width" />
		/// property values of this <see cref="DrooRectangle" />.
		/// </summary>
		[Browsable (false)]
		public double Right
		{
			// Computed on each read, so it follows later changes to X or Width. For X = 2 and
			// Width = 3, Right is 5.
			[TargetedPatchingOptOut ("Performance critical to inline across NGen image boundaries")]
			get { return X + Width; }
		}

				/// <summary>
		/// Gets the y-coordinate that is the sum of the
		/// <see cref="P:QuameRio.DrooRectangle.Y" /> and
		/// <see cref="P:QuameRio.DrooRectangle.Height" /> property
		/// values of this <see cref="DrooRectangle" />.
		/// </summary>
		[Browsable (false)]
		public double Bottom
		{
			[TargetedPatchingOptOut ("Performance critical to inline across NGen image boundaries")]
			get { return Y + Height; }
		}

		/// <summary>
		/// Tests whether all numeric properties of this
		/// <see cref="DrooRectangle" />
		/// have values of zero.
		/// </summary>
		[Browsable (false)]
		public bool IsEmpty
		{
			// The rectangle counts as empty only when all four values are zero. A zero-size
			// rectangle at (5, 5) is not empty.
			get { return height == 0 && width == 0 && x == 0 && y == 0; }
		}
		#endregion

		/// <summary>
		/// Indicates whether the specified object is a <see cref="DrooRectangle" />
		/// and if its
		/// X, Y, Width and Height properties are equal to the
		/// X, Y, Width and Height properties of this <see cref="DrooRectangle" />.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is DrooRectangle))
				return false;

			var r = (DrooRectangle)obj;
			// Null and other types fail the `is` test and return false.
			return r.X == X && r.Y == Y && r.Width == Width && r.Height == Height;
		}

		/// <summary>
		/// Indicates whether the specified numeric properties of this
		/// <see cref="DrooRectangle" />
		/// are equal to the X, Y, Width and Height properties
		/// of another <see cref="DrooRectangle" />.
		/// </summary>
		public static bool operator ==(DrooRectangle left, DrooRectangle right)
		{
			// ReferenceEquals avoids recursing into this operator. Two nulls compare equal, and a
			// single null compares unequal.
			if (ReferenceEquals(left, right))
				return true;
			if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
				return false;
			return left.X == right.X && left.Y == right.Y && left.Width == right.Width && left.Height == right.Height;
		}

		/// <summary>
		/// Indicates whether one numeric property of this
		/// <see cref="DrooRectangle" />
		/// is unequal to a numeric property of another
		/// <see cref="DrooRectangle" />.
		/// </summary>
		[TargetedPatchingOptOut ("Performance critical to inline across NGen image boundaries")]
		public static bool operator !=(DrooRectangle left, DrooRectangle right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Determines whether the specified point is contained within this
		/// <see cref="DrooRectangle" />
		/// .
		/// </summary>
		public bool Contains(double x, double y)
		{
			// The range is half-open: the left and top edges are inside, the right and bottom
			// edges are not. For (0, 0, 10, 10), the points (0, 0) and (9.5, 9.5) are inside but
			// (10, 5) is not. With a negative Width or Height, no point is inside.
			return this.X <= x && x < this.X + this.Width && this.Y <= y && y < this.Y + this.Height;
		}

		/// <summary>
		/// Determines whether the rectangle specified by its location and
		/// size are contained within this
		/// <see cref="DrooRectangle" />
		/// .
		/// </summary>
		public bool Contains(DrooRectangle rect)
		{
			// Unlike the point test, every edge is inclusive, so a rectangle contains an equal
			// rectangle. A null rect throws NullReferenceException.
			return (this.X <= rect.X) && ((rect.X + rect.Width) <= (this.X + this.Width)) && (this.Y <= rect.Y) && ((rect.Y + rect.Height) <= (this.Y + this.Height));
		}

		/// <summary>
		/// Returns a hash code for this 
		/// <see cref="DrooRectangle" />
		/// instance.
		/// </summary>
		public override int GetHashCode()
		{
			// Each field is shifted by a different amount (0, 13, 26 and 7 bits), so equal values
			// in different fields, such as X == Width, do not cancel out.
			return X.GetHashCode() ^ (Y.GetHashCode() << 13 | Y.GetHashCode() >> 19) ^ (Width.GetHashCode() << 26 | Width.GetHashCode() >> 6) ^ (Height.GetHashCode() << 7 | Height.GetHashCode() >> 25);
		}

		/// <summary>
		/// Converts an integer-valued rectangle to a Droo rectangle.
		/// </summary>
		public static implicit operator DrooRectangle(Rectangle s)
		{
			// The int fields convert to double exactly.
			return new DrooRectangle(s.X, s.Y, s.Width, s.Height);
		}
	}
}
