/*
 * Holds one path as parallel arrays of key times and positions. Sample interpolates linearly
 * between neighbouring keys, and LengthMetres sums the straight pieces between positions.
 */
using System;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    /// <summary>
    /// One recorded path: time-stamped positions.
    /// </summary>
    public sealed class TimedPath
    {
        public float[] T = Array.Empty<float>();
        public Vec3[] Pos = Array.Empty<Vec3>();
        public float EndTime;

        /// <summary>
        /// This is the last key time; it is independent of EndTime.
        /// </summary>
        public float Duration => T.Length == 0 ? 0 : T[T.Length - 1];

        /// <summary>
        /// Position + travel direction at <paramref name="t"/>, linear between keys.
        /// </summary>
        public Vec3 Sample(float t, out Vec3 dir)
        {
            dir = new Vec3(0, 1, 0);
            int n = T.Length;
            if (n == 0) return default;
            if (n == 1) return Pos[0];

            // The binary search needs T in ascending order; a miss returns the complement of the
            // insertion index. For T = {0, 2, 4} and t = 3, i becomes 2, the span is 2 and f =
            // 0.5.
            int i = Array.BinarySearch(T, t);
            if (i < 0) i = ~i;
            // Clamping i to 1..n-1, together with clamping f, makes times outside the keys hold
            // the first or last position.
            i = Math.Max(1, Math.Min(n - 1, i));

            var a = Pos[i - 1]; var b = Pos[i];
            float span = T[i] - T[i - 1];
            float f = span > 1e-6f ? Math.Max(0f, Math.Min(1f, (t - T[i - 1]) / span)) : 0f;

            float dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            float mag = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // dir stays +Y when the two keys share a position.
            if (mag > 1e-5f) dir = new Vec3(dx / mag, dy / mag, dz / mag);
            return new Vec3(a.X + dx * f, a.Y + dy * f, a.Z + dz * f);
        }

        public float LengthMetres()
        {
            float s = 0;
            for (int i = 1; i < Pos.Length; i++)
            {
                float dx = Pos[i].X - Pos[i - 1].X, dy = Pos[i].Y - Pos[i - 1].Y, dz = Pos[i].Z - Pos[i - 1].Z;
                s += (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            return s;
        }
    }
}
