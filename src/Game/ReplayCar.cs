using System.Collections.Generic;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// A race replay car: recorded poses (time, position, yaw) played back by
    /// time, without physics.
    /// </summary>
    public sealed class ReplayCar
    {
        /// Frames, five floats each: t, x, y, z, yaw(deg).
        public readonly List<float> F = new();
        public string Name = "";
        public int Team, Car = -1, Paint, Place;
        public float Time;
        public bool Ai;
        public int Frames => F.Count / 5;

        public void Add(float t, Vector3 p, float yaw)
        {
            // Time is stored to 0.01 s, position to 0.1 m and yaw to whole degrees; for example,
            // 3.14159 s is stored as 3.14.
            F.Add(Round(t, 100f)); F.Add(Round(p.x, 10f));
            F.Add(Round(p.y, 10f)); F.Add(Round(p.z, 10f)); F.Add(Round(yaw, 1f));
        }
        static float Round(float v, float k) => Mathf.Round(v * k) / k;

        /// Pose at time t, clamped at both ends of the recorded run (finish = frames end).
        public bool Sample(float t, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            int n = Frames; if (n == 0) return false;
            if (t <= F[0] || n == 1) { pos = P(0); rot = Quaternion.Euler(0f, F[4], 0f); return true; }
            int lo = 0, hi = n - 1;
            if (t >= F[hi * 5]) { pos = P(hi); rot = Quaternion.Euler(0f, F[hi * 5 + 4], 0f); return true; }
            // This assumes frames were added in non-decreasing time. It ends with frame lo at or
            // before t and frame hi after it.
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (F[mid * 5] <= t) lo = mid; else hi = mid; }
            float t0 = F[lo * 5], t1 = F[hi * 5];
            // Two frames with equal times give f = 0, the earlier pose.
            float f = t1 > t0 ? (t - t0) / (t1 - t0) : 0f;
            pos = Vector3.Lerp(P(lo), P(hi), f);
            // Slerp takes the shorter way round, so 350° to 10° turns through 0°.
            rot = Quaternion.Slerp(Quaternion.Euler(0f, F[lo * 5 + 4], 0f), Quaternion.Euler(0f, F[hi * 5 + 4], 0f), f);
            return true;
        }

        Vector3 P(int i) => new(F[i * 5 + 1], F[i * 5 + 2], F[i * 5 + 3]);

        /// World-space velocity from the poses 0.1 s either side of t.
        public Vector3 Velocity(float t)
        {
            // Near the ends one sample is clamped, so the result shrinks toward zero. It is
            // exactly zero only with no frames.
            if (!Sample(t - 0.1f, out Vector3 a, out _) || !Sample(t + 0.1f, out Vector3 b, out _))
                return Vector3.zero;
            return (b - a) / 0.2f;
        }
    }
}
