// Stand-in for the Jitter physics engine's linear math: a plain version written from the game's calls.
// Right-handed like XNA (Forward is -Z, Up is +Y), but Left is +X and Right -X: only so does DefaultTank turn left
// (positive yaw) for a positive steer, as the game's input and AI expect. Matrices work on row vectors like XNA's:
// JVector.Transform(v, m) is v * m, and a body's Orientation maps body space to world space.
using System;

namespace Jitter.LinearMath
{
    public struct JVector
    {
        public float X;
        public float Y;
        public float Z;

        public JVector(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static JVector Zero { get { return new JVector(0, 0, 0); } }
        public static JVector Up { get { return new JVector(0, 1, 0); } }
        public static JVector Down { get { return new JVector(0, -1, 0); } }
        public static JVector Left { get { return new JVector(1, 0, 0); } }
        public static JVector Right { get { return new JVector(-1, 0, 0); } }
        public static JVector Forward { get { return new JVector(0, 0, -1); } }
        public static JVector Backward { get { return new JVector(0, 0, 1); } }

        internal float this[int i]
        {
            get { return i == 0 ? X : i == 1 ? Y : Z; }
            set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; }
        }

        public static JVector Add(JVector value1, JVector value2)
        {
            return value1 + value2;
        }

        public static JVector Transform(JVector position, JMatrix matrix)
        {
            return new JVector(
                position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31,
                position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32,
                position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33);
        }

        /// <summary>v times the transpose of m: world to body space for an orientation.</summary>
        internal static JVector TransposedTransform(JVector v, JMatrix m)
        {
            return new JVector(
                v.X * m.M11 + v.Y * m.M12 + v.Z * m.M13,
                v.X * m.M21 + v.Y * m.M22 + v.Z * m.M23,
                v.X * m.M31 + v.Y * m.M32 + v.Z * m.M33);
        }

        public bool IsNearlyZero()
        {
            return LengthSquared() < 1e-12f;
        }

        public float Length()
        {
            return (float)Math.Sqrt(LengthSquared());
        }

        internal float LengthSquared()
        {
            return X * X + Y * Y + Z * Z;
        }

        internal JVector Normalized()
        {
            float length = Length();
            return length > 1e-12f ? this * (1f / length) : Zero;
        }

        internal static float Dot(JVector a, JVector b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        internal static JVector Cross(JVector a, JVector b)
        {
            return new JVector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static JVector operator +(JVector a, JVector b)
        {
            return new JVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static JVector operator -(JVector a, JVector b)
        {
            return new JVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static JVector operator *(JVector a, float s)
        {
            return new JVector(a.X * s, a.Y * s, a.Z * s);
        }

        public static JVector operator *(float s, JVector a)
        {
            return new JVector(a.X * s, a.Y * s, a.Z * s);
        }
    }

    public struct JMatrix
    {
        public float M11, M12, M13;
        public float M21, M22, M23;
        public float M31, M32, M33;

        public static readonly JMatrix Identity = new JMatrix { M11 = 1, M22 = 1, M33 = 1 };

        /// <summary>Same layout as XNA's Matrix.CreateRotationY.</summary>
        public static JMatrix CreateRotationY(float radians)
        {
            float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
            return new JMatrix { M11 = c, M13 = -s, M22 = 1, M31 = s, M33 = c };
        }

        public static JMatrix Inverse(JMatrix m)
        {
            float det = m.M11 * (m.M22 * m.M33 - m.M23 * m.M32)
                - m.M12 * (m.M21 * m.M33 - m.M23 * m.M31)
                + m.M13 * (m.M21 * m.M32 - m.M22 * m.M31);
            float d = 1f / det;
            return new JMatrix
            {
                M11 = (m.M22 * m.M33 - m.M23 * m.M32) * d,
                M12 = (m.M13 * m.M32 - m.M12 * m.M33) * d,
                M13 = (m.M12 * m.M23 - m.M13 * m.M22) * d,
                M21 = (m.M23 * m.M31 - m.M21 * m.M33) * d,
                M22 = (m.M11 * m.M33 - m.M13 * m.M31) * d,
                M23 = (m.M13 * m.M21 - m.M11 * m.M23) * d,
                M31 = (m.M21 * m.M32 - m.M22 * m.M31) * d,
                M32 = (m.M12 * m.M31 - m.M11 * m.M32) * d,
                M33 = (m.M11 * m.M22 - m.M12 * m.M21) * d,
            };
        }

        public static JMatrix operator *(JMatrix a, JMatrix b)
        {
            return FromRows(JVector.Transform(a.Row(0), b), JVector.Transform(a.Row(1), b), JVector.Transform(a.Row(2), b));
        }

        internal static JMatrix Transpose(JMatrix m)
        {
            return new JMatrix
            {
                M11 = m.M11, M12 = m.M21, M13 = m.M31,
                M21 = m.M12, M22 = m.M22, M23 = m.M32,
                M31 = m.M13, M32 = m.M23, M33 = m.M33,
            };
        }

        /// <summary>Row i: body axis i in world space when the matrix is an orientation.</summary>
        internal JVector Row(int i)
        {
            return i == 0 ? new JVector(M11, M12, M13) : i == 1 ? new JVector(M21, M22, M23) : new JVector(M31, M32, M33);
        }

        internal static JMatrix FromRows(JVector a, JVector b, JVector c)
        {
            return new JMatrix { M11 = a.X, M12 = a.Y, M13 = a.Z, M21 = b.X, M22 = b.Y, M23 = b.Z, M31 = c.X, M32 = c.Y, M33 = c.Z };
        }

        /// <summary>Right-handed rotation by angle about a unit axis, in the row-vector layout.</summary>
        internal static JMatrix CreateFromAxisAngle(JVector a, float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), t = 1f - c;
            return new JMatrix
            {
                M11 = t * a.X * a.X + c, M12 = t * a.X * a.Y + s * a.Z, M13 = t * a.X * a.Z - s * a.Y,
                M21 = t * a.X * a.Y - s * a.Z, M22 = t * a.Y * a.Y + c, M23 = t * a.Y * a.Z + s * a.X,
                M31 = t * a.X * a.Z + s * a.Y, M32 = t * a.Y * a.Z - s * a.X, M33 = t * a.Z * a.Z + c,
            };
        }

        /// <summary>Rotation matrix with its rows made orthonormal again (Gram-Schmidt).</summary>
        internal JMatrix Orthonormalized()
        {
            JVector x = Row(0).Normalized();
            JVector y = (Row(1) - x * JVector.Dot(x, Row(1))).Normalized();
            return FromRows(x, y, JVector.Cross(x, y));
        }
    }

    public struct JBBox
    {
        public JVector Min;
        public JVector Max;

        public static readonly JBBox LargeBox = new JBBox(
            new JVector(float.MinValue, float.MinValue, float.MinValue), new JVector(float.MaxValue, float.MaxValue, float.MaxValue));

        internal JBBox(JVector min, JVector max)
        {
            Min = min;
            Max = max;
        }

        public JVector Center { get { return (Min * 0.5f) + (Max * 0.5f); } }

        internal bool Overlaps(JBBox b)
        {
            return Min.X <= b.Max.X && Max.X >= b.Min.X && Min.Y <= b.Max.Y && Max.Y >= b.Min.Y && Min.Z <= b.Max.Z && Max.Z >= b.Min.Z;
        }

        internal static JBBox Merge(JBBox a, JBBox b)
        {
            return new JBBox(
                new JVector(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                new JVector(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }

        /// <summary>Axis-aligned box around this box turned by orientation and moved by position.</summary>
        internal JBBox Transformed(JMatrix orientation, JVector position)
        {
            JVector center = JVector.Transform(Center, orientation) + position;
            JVector h = (Max - Min) * 0.5f;
            JMatrix o = orientation;
            JVector extent = new JVector(
                Math.Abs(o.M11) * h.X + Math.Abs(o.M21) * h.Y + Math.Abs(o.M31) * h.Z,
                Math.Abs(o.M12) * h.X + Math.Abs(o.M22) * h.Y + Math.Abs(o.M32) * h.Z,
                Math.Abs(o.M13) * h.X + Math.Abs(o.M23) * h.Y + Math.Abs(o.M33) * h.Z);
            return new JBBox(center - extent, center + extent);
        }
    }

    public static class JMath
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Sqrt(float number)
        {
            return (float)Math.Sqrt(number);
        }
    }
}
