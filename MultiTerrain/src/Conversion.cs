/*
 * Converts vectors and matrices between XNA and Jitter. Both are right-handed and work on
 * row vectors, so components carry over unchanged; ToJitterMatrix keeps only the rotation part.
 */
using Jitter.LinearMath;
using Microsoft.Xna.Framework;

namespace MultiTerrain
{
    public static class Conversion
    {
        public static JVector ToJitterVector(this Vector3 vector)
        {
            return new JVector(vector.X, vector.Y, vector.Z);
        }

        public static Vector3 ToXNAVector(this JVector vector)
        {
            return new Vector3(vector.X, vector.Y, vector.Z);
        }

        public static JMatrix ToJitterMatrix(this Matrix matrix)
        {
            JMatrix result;
            result.M11 = matrix.M11;
            result.M12 = matrix.M12;
            result.M13 = matrix.M13;
            result.M21 = matrix.M21;
            result.M22 = matrix.M22;
            result.M23 = matrix.M23;
            result.M31 = matrix.M31;
            result.M32 = matrix.M32;
            result.M33 = matrix.M33;
            return result;
        }

        public static Matrix ToXNAMatrix(this JMatrix matrix)
        {
            return new Matrix(
                matrix.M11, matrix.M12, matrix.M13, 0,
                matrix.M21, matrix.M22, matrix.M23, 0,
                matrix.M31, matrix.M32, matrix.M33, 0,
                0, 0, 0, 1);
        }
    }
}
