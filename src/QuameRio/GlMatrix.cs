/*
 * Implements the 4x4 float matrix and 4-component vector used for GL transforms. The factory
 * methods build translation, z rotation and orthographic projection. Operator * either composes
 * two matrices or applies one to a vector, and glUniformMatrix uploads the 16 fields in
 * declaration order. Equality, ordering and hashing all walk the fields through a pointer to m11,
 * so they depend on the sequential layout. Two matrices count as equal only when every element
 * compares equal.
 */
using System;
using System.Runtime.InteropServices;
using QuameRio.OpenGL;

namespace QuameRio
{
	// 4x4 transform, row-vector convention: v' = v * M (the `M * v` operator below), so `a * b` applies a, then b
	// (RenderHelper composes `node.Transform * parent`). Memory order m11..m44 is what glUniformMatrix4fv takes untransposed.
	[StructLayout(LayoutKind.Sequential)]
	public struct GlMatrix : IComparable<GlMatrix>
	{
		public float m11, m12, m13, m14;
		public float m21, m22, m23, m24;
		public float m31, m32, m33, m34;
		public float m41, m42, m43, m44;

		public static readonly GlMatrix Identity = new GlMatrix { m11 = 1, m22 = 1, m33 = 1, m44 = 1 };

		public bool IsIdentity
		{
			get { return this == Identity; }
		}

		/// <summary>
		/// Example: NewTranslate(5, 0, 0) maps the point (1, 2, 0, 1) to (6, 2, 0, 1), while a
		/// vector with w = 0 passes through unchanged, because row 4 is scaled by w.
		/// </summary>
		public static GlMatrix NewTranslate(float x, float y, float z)
		{
			var m = Identity;
			m.m41 = x;
			m.m42 = y;
			m.m43 = z;
			return m;
		}

		/// <summary>
		/// With row vectors x' = x·c − y·s and y' = x·s + y·c, so a quarter turn (π/2) takes (1, 0)
		/// to (0, 1).
		/// </summary>
		public static GlMatrix NewRotateZ(float radians)
		{
			var c = (float)Math.Cos(radians);
			var s = (float)Math.Sin(radians);
			var m = Identity;
			m.m11 = c;
			m.m12 = s;
			m.m21 = -s;
			m.m22 = c;
			return m;
		}

		// Orthographic projection of left..right x top..bottom onto clip space (top > bottom gives y down).
		public static GlMatrix NewOrtho(float left, float right, float bottom, float top, float near, float far)
		{
			// Example for an 800x600 surface with top 0 and bottom 600: m11 = 2/800 and m41 = −1
			// map x 0..800 to −1..1, while m22 = −1/300 and m42 = 1 map y 0 to 1 and y 600 to −1.
			// Equal bounds divide by zero and yield infinite or NaN entries rather than an
			// exception.
			var m = Identity;
			m.m11 = 2 / (right - left);
			m.m22 = 2 / (top - bottom);
			m.m33 = -2 / (far - near);
			m.m41 = -(right + left) / (right - left);
			m.m42 = -(top + bottom) / (top - bottom);
			m.m43 = -(far + near) / (far - near);
			return m;
		}

		/// <summary>
		/// Each r.mij is row i of a dotted with column j of b, so the product is not commutative:
		/// translate * rotate moves the point and then rotates it about the origin.
		/// </summary>
		public static GlMatrix operator *(GlMatrix a, GlMatrix b)
		{
			var r = new GlMatrix();
			r.m11 = a.m11 * b.m11 + a.m12 * b.m21 + a.m13 * b.m31 + a.m14 * b.m41;
			r.m12 = a.m11 * b.m12 + a.m12 * b.m22 + a.m13 * b.m32 + a.m14 * b.m42;
			r.m13 = a.m11 * b.m13 + a.m12 * b.m23 + a.m13 * b.m33 + a.m14 * b.m43;
			r.m14 = a.m11 * b.m14 + a.m12 * b.m24 + a.m13 * b.m34 + a.m14 * b.m44;
			r.m21 = a.m21 * b.m11 + a.m22 * b.m21 + a.m23 * b.m31 + a.m24 * b.m41;
			r.m22 = a.m21 * b.m12 + a.m22 * b.m22 + a.m23 * b.m32 + a.m24 * b.m42;
			r.m23 = a.m21 * b.m13 + a.m22 * b.m23 + a.m23 * b.m33 + a.m24 * b.m43;
			r.m24 = a.m21 * b.m14 + a.m22 * b.m24 + a.m23 * b.m34 + a.m24 * b.m44;
			r.m31 = a.m31 * b.m11 + a.m32 * b.m21 + a.m33 * b.m31 + a.m34 * b.m41;
			r.m32 = a.m31 * b.m12 + a.m32 * b.m22 + a.m33 * b.m32 + a.m34 * b.m42;
			r.m33 = a.m31 * b.m13 + a.m32 * b.m23 + a.m33 * b.m33 + a.m34 * b.m43;
			r.m34 = a.m31 * b.m14 + a.m32 * b.m24 + a.m33 * b.m34 + a.m34 * b.m44;
			r.m41 = a.m41 * b.m11 + a.m42 * b.m21 + a.m43 * b.m31 + a.m44 * b.m41;
			r.m42 = a.m41 * b.m12 + a.m42 * b.m22 + a.m43 * b.m32 + a.m44 * b.m42;
			r.m43 = a.m41 * b.m13 + a.m42 * b.m23 + a.m43 * b.m33 + a.m44 * b.m43;
			r.m44 = a.m41 * b.m14 + a.m42 * b.m24 + a.m43 * b.m34 + a.m44 * b.m44;
			return r;
		}

		public static GlVector operator *(GlMatrix m, GlVector v)
		{
			return new GlVector(
				v.m1 * m.m11 + v.m2 * m.m21 + v.m3 * m.m31 + v.m4 * m.m41,
				v.m1 * m.m12 + v.m2 * m.m22 + v.m3 * m.m32 + v.m4 * m.m42,
				v.m1 * m.m13 + v.m2 * m.m23 + v.m3 * m.m33 + v.m4 * m.m43,
				v.m1 * m.m14 + v.m2 * m.m24 + v.m3 * m.m34 + v.m4 * m.m44);
		}

		float[] ToArray()
		{
			// Row-major order; GL reads the array column-major when transpose is false, so a
			// shader's matrix * vec computes the same result as v * M here.
			return new[] { m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, m41, m42, m43, m44 };
		}

		public void glUniformMatrix(int location)
		{
			Gl.glUniformMatrix4fv(location, 1, false, ToArray());
		}

		public static bool operator ==(GlMatrix a, GlMatrix b)
		{
			return a.CompareTo(b) == 0;
		}

		public static bool operator !=(GlMatrix a, GlMatrix b)
		{
			return a.CompareTo(b) != 0;
		}

		// Element by element in memory order (the fields are sequential); no arrays: batching compares transforms each frame.
		public unsafe int CompareTo(GlMatrix o)
		{
			fixed (float* a = &m11)
			{
				var b = &o.m11;
				for (int i = 0; i < 16; i++)
				{
					// float.CompareTo treats NaN as equal to NaN and below every number, so unlike
					// float ==, matrices with NaN in the same places compare equal and hash alike.
					var c = a[i].CompareTo(b[i]);
					if (c != 0)
						return c;
				}
			}
			return 0;
		}

		public override bool Equals(object o)
		{
			return o is GlMatrix && this == (GlMatrix)o;
		}

		public unsafe override int GetHashCode()
		{
			int h = 17;
			fixed (float* a = &m11)
			{
				for (int i = 0; i < 16; i++)
					h = h * 31 + a[i].GetHashCode();
			}
			return h;
		}

		public override string ToString()
		{
			return string.Format("[{0}]", string.Join(",", ToArray()));
		}
	}

	public struct GlVector
	{
		public float m1, m2, m3, m4;

		public GlVector(float x, float y, float z, float w)
		{
			m1 = x;
			m2 = y;
			m3 = z;
			m4 = w;
		}
	}
}
