// Stand-in for the PlayStation Mobile host runtime: the math part of Sce.PlayStation.Core
// (Vector2, Vector3, Vector4, Matrix4, Rectangle), written from the game's callers. The math is
// real; nothing else of the SDK is here. Also anchors the IO and Debug namespaces, which the code
// only aliases.
using System;

namespace Sce.PlayStation.Core
{
	public struct Vector2
	{
		public float X, Y;

		public Vector2(float x, float y) { X = x; Y = y; }
	}

	public struct Vector3
	{
		public static readonly Vector3 Zero = new Vector3(0, 0, 0);

		public float X, Y, Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	}

	public struct Vector4
	{
		public float X, Y, Z, W;

		public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

		public static Vector4 operator *(Vector4 v, float s) { return new Vector4(v.X * s, v.Y * s, v.Z * s, v.W * s); }
	}

	public struct Rectangle
	{
		public float X, Y, Width, Height;

		public Rectangle(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
	}

	/// <summary>
	/// 4x4 matrix for column vectors, stored column by column: M11..M14 is ColumnX, M21..M24
	/// ColumnY, M31..M34 ColumnZ and M41..M44 ColumnW (the translation). Mcr = column c, row r.
	/// </summary>
	public struct Matrix4
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		public static readonly Matrix4 Identity = new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

		public Matrix4(float m11, float m12, float m13, float m14,
		               float m21, float m22, float m23, float m24,
		               float m31, float m32, float m33, float m34,
		               float m41, float m42, float m43, float m44)
		{
			M11 = m11; M12 = m12; M13 = m13; M14 = m14;
			M21 = m21; M22 = m22; M23 = m23; M24 = m24;
			M31 = m31; M32 = m32; M33 = m33; M34 = m34;
			M41 = m41; M42 = m42; M43 = m43; M44 = m44;
		}

		public Vector4 ColumnX
		{
			get { return new Vector4(M11, M12, M13, M14); }
			set { M11 = value.X; M12 = value.Y; M13 = value.Z; M14 = value.W; }
		}

		public Vector4 ColumnY
		{
			get { return new Vector4(M21, M22, M23, M24); }
			set { M21 = value.X; M22 = value.Y; M23 = value.Z; M24 = value.W; }
		}

		public Vector4 ColumnW
		{
			get { return new Vector4(M41, M42, M43, M44); }
			set { M41 = value.X; M42 = value.Y; M43 = value.Z; M44 = value.W; }
		}

		public static Matrix4 Translation(Vector3 v) { return Translation(v.X, v.Y, v.Z); }

		public static Matrix4 Translation(float x, float y, float z)
		{
			Matrix4 m = Identity;
			m.M41 = x; m.M42 = y; m.M43 = z;
			return m;
		}

		/// <summary>Rotation about Z by radians; maps (1,0) to (cos, sin).</summary>
		public static Matrix4 RotationZ(float radians)
		{
			Matrix4 m;
			RotationZ(radians, out m);
			return m;
		}

		public static void RotationZ(float radians, out Matrix4 result)
		{
			float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
			result = Identity;
			result.M11 = c; result.M12 = s;
			result.M21 = -s; result.M22 = c;
		}

		/// <summary>
		/// result = a × b: b is applied first. result may be the same variable as a or b.
		/// </summary>
		public static void Multiply(ref Matrix4 a, ref Matrix4 b, out Matrix4 result)
		{
			Matrix4 r;
			r.M11 = a.M11 * b.M11 + a.M21 * b.M12 + a.M31 * b.M13 + a.M41 * b.M14;
			r.M12 = a.M12 * b.M11 + a.M22 * b.M12 + a.M32 * b.M13 + a.M42 * b.M14;
			r.M13 = a.M13 * b.M11 + a.M23 * b.M12 + a.M33 * b.M13 + a.M43 * b.M14;
			r.M14 = a.M14 * b.M11 + a.M24 * b.M12 + a.M34 * b.M13 + a.M44 * b.M14;
			r.M21 = a.M11 * b.M21 + a.M21 * b.M22 + a.M31 * b.M23 + a.M41 * b.M24;
			r.M22 = a.M12 * b.M21 + a.M22 * b.M22 + a.M32 * b.M23 + a.M42 * b.M24;
			r.M23 = a.M13 * b.M21 + a.M23 * b.M22 + a.M33 * b.M23 + a.M43 * b.M24;
			r.M24 = a.M14 * b.M21 + a.M24 * b.M22 + a.M34 * b.M23 + a.M44 * b.M24;
			r.M31 = a.M11 * b.M31 + a.M21 * b.M32 + a.M31 * b.M33 + a.M41 * b.M34;
			r.M32 = a.M12 * b.M31 + a.M22 * b.M32 + a.M32 * b.M33 + a.M42 * b.M34;
			r.M33 = a.M13 * b.M31 + a.M23 * b.M32 + a.M33 * b.M33 + a.M43 * b.M34;
			r.M34 = a.M14 * b.M31 + a.M24 * b.M32 + a.M34 * b.M33 + a.M44 * b.M34;
			r.M41 = a.M11 * b.M41 + a.M21 * b.M42 + a.M31 * b.M43 + a.M41 * b.M44;
			r.M42 = a.M12 * b.M41 + a.M22 * b.M42 + a.M32 * b.M43 + a.M42 * b.M44;
			r.M43 = a.M13 * b.M41 + a.M23 * b.M42 + a.M33 * b.M43 + a.M43 * b.M44;
			r.M44 = a.M14 * b.M41 + a.M24 * b.M42 + a.M34 * b.M43 + a.M44 * b.M44;
			result = r;
		}
	}
}

// The code aliases these two namespaces without using them; a separate assembly only emits a
// namespace that holds a type.
namespace Sce.PlayStation.Core.IO { internal static class NamespaceAnchor { } }
namespace Sce.PlayStation.Core.Debug { internal static class NamespaceAnchor { } }
