/*
 * Converts a quaternion to yaw, pitch and roll in radians using one arcsine and two atan2 calls,
 * returned through out parameters.
 */
using System;
using Microsoft.Xna.Framework;

namespace MultiTerrain
{
    public static class Extensions
    {
        public static void ToYawPitchRoll(this Quaternion q, out float yaw, out float pitch, out float roll)
        {
            yaw = (float) Math.Asin(-2*(q.X*q.Z-q.W*q.Y));
            pitch = (float) Math.Atan2(2 * (q.Y * q.Z + q.W * q.X), q.W * q.W - q.X * q.X - q.Y * q.Y + q.Z * q.Z);
            roll = (float) Math.Atan2(2 * (q.X * q.Y + q.W*q.Z), q.W*q.W + q.X*q.X - q.Y*q.Y - q.Z*q.Z);
        }
    }
}
