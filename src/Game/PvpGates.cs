using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// A gate a colosseum race is timed through: a pair of posts.
    /// </summary>
    public readonly struct PvpGate
    {
        public readonly Vector3 A, B;
        public PvpGate(Vector3 a, Vector3 b) { A = a; B = b; }

        public Vector3 Centre => (A + B) * 0.5f;

        /// <summary>
        /// False when the posts coincide in the ground plane, as in a default (never read) gate:
        /// Side has no perpendicular to measure across then.
        /// </summary>
        public bool Valid => new Vector2(B.x - A.x, B.z - A.z).sqrMagnitude > 1e-6f;

        /// <summary>
        /// Signed value across the gate: positive one side, negative the
        /// other, so a crossing shows as a change of sign.
        /// </summary>
        public float Side(Vector3 p)
        {
            var d = B - A; d.y = 0;
            // A perpendicular in the ground plane; which side reads positive depends on the order
            // of the posts.
            var n = new Vector3(-d.z, 0, d.x);
            var v = p - A; v.y = 0;
            return Vector3.Dot(v, n);
        }

        public float Distance(Vector3 p)
        {
            var c = Centre; c.y = 0;
            p.y = 0;
            return Vector3.Distance(c, p);
        }
    }

    /// <summary>
    /// Times an entrant through its arena's gates, in order, and counts its
    /// laps.
    /// </summary>
    public sealed class GateTracker
    {
        public const float Radius = 150f;

        private readonly RaceTrack track;
        private float lastSide;
        private bool armed;

        public int Count { get; private set; }
        /// <summary>
        /// Whole laps only: 7 gates at 3 per lap gives 2.
        /// </summary>
        public int Laps => track.GatesPerLap > 0 ? Count / track.GatesPerLap : 0;

        /// <summary>False for an arena with no usable gates.</summary>
        public bool Usable => track != null && track.Gates.Count > 0 && track.End.Valid;
        public int Total => track.GatesPerLap * track.Laps;

        public GateTracker(RaceTrack t) => track = t;

        /// <summary>The gate still to pass, so the next can be drawn and named.</summary>
        public PvpGate Next
        {
            get
            {
                // An index past the listed gates means the end gate: with 3 gates and 4 per lap,
                // the fourth is End.
                int i = Count % track.GatesPerLap;
                return i < track.Gates.Count ? track.Gates[i] : track.End;
            }
        }

        /// <summary>Called every update; true when a gate was just passed through.</summary>
        public bool Update(Vector3 pos)
        {
            if (!Usable || Count >= Total) return false;
            var g = Next;
            // Leaving the radius disarms, so a change of sign far from the gate is never counted.
            if (g.Distance(pos) > Radius) { armed = false; return false; }

            float s = g.Side(pos);
            // Needs an armed, non-zero sample before this one. A reading of exactly 0 neither
            // counts nor arms.
            bool crossed = armed && s != 0 && !(Mathf.Sign(s) == Mathf.Sign(lastSide));
            lastSide = s;
            armed = s != 0;
            if (!crossed) return false;

            Count++;
            // Disarmed so the next gate needs a fresh sample on its own side first.
            armed = false;
            return true;
        }

        public void Set(int count) { Count = Mathf.Clamp(count, 0, Total); armed = false; }
    }

    public static class PvpGates
    {
        /// <summary>
        /// Draw the race line through the gates: from the start, through each
        /// gate's centre, to the end, in steps of about 8 metres. Each point
        /// takes the height of the nearest point on the city's other lines.
        /// Returns whether the line came out long enough to use.
        /// </summary>
        public static bool BuildLine(RaceTrack t, IEnumerable<RaceTrack> cityTracks)
        {
            if (t.Gates.Count < 2 || !t.Start.Valid) return false;
            // The track's own line is left out, since it is being rebuilt.
            var cityPoints = cityTracks.Where(x => x != t && x.Line.Count > 0)
                                 .SelectMany(x => x.Line).ToList();

            var pts = new List<Vector3> { t.Start.Centre };
            pts.AddRange(t.Gates.Select(g => g.Centre));
            pts.Add(t.End.Centre);

            t.Line.Clear(); t.Cum.Clear(); t.Length = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                // 20 m between points gives 3 steps, at 0, 6.7 and 13.3 m; the end point begins
                // the next segment. At least one step is taken, so coincident points still add a
                // point.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / 8f));
                for (int j = 0; j < steps; j++)
                    t.Line.Add(Vector3.Lerp(a, b, j / (float)steps));
            }
            // When the end lies within 1 m of the start, no closing point is added, since the
            // start is already the first point.
            if ((t.End.Centre - t.Start.Centre).sqrMagnitude > 1f)   // a lap that comes home
                t.Line.Add(t.End.Centre);

            for (int i = 0; i < t.Line.Count; i++)
            {
                var p = t.Line[i];
                float y = 0; float best = float.MaxValue;
                foreach (var c in cityPoints)
                {
                    // Nearest by ground distance only, so height plays no part in the match.
                    float d = (c.x - p.x) * (c.x - p.x) + (c.z - p.z) * (c.z - p.z);
                    if (d < best) { best = d; y = c.y; }
                }
                // With no city line at all, the height falls to 0.
                t.Line[i] = new Vector3(p.x, y, p.z);
            }

            // Cum[i] is the length along the line up to point i.
            t.Cum.Add(0);
            for (int i = 1; i < t.Line.Count; i++)
            {
                t.Length += Vector3.Distance(t.Line[i - 1], t.Line[i]);
                t.Cum.Add(t.Length);
            }
            // The line is kept even when it is reported too short.
            return t.Line.Count >= 20;
        }

        /// <summary>
        /// The ground at a point, read from the city by a vertical ray: the hit
        /// closest in height to the point, lifted a little. Without a hit, the
        /// mission's own ground is used.
        /// </summary>
        public static Vector3 GroundNear(Vector3 p)
        {
            // Cast from 300 m above to 400 m below the point.
            var hits = Physics.RaycastAll(p + Vector3.up * 300f, Vector3.down, 700f);
            if (hits.Length == 0) return RaceMission.Ground(p);
            // Nearest in height picks the surface the point is on where several lie stacked.
            return hits.OrderBy(h => Mathf.Abs(h.point.y - p.y)).First().point + Vector3.up * 0.8f;
        }
    }
}
