/*
 * Reads a tagged chunk file of pedestrian route data into flat lists, then uses those lists to
 * place and move walkers. Parse finds the body header, and Walk reads each 8-byte tag/size header.
 * Walk turns known tags into time-keyed polylines, paths, footways, crosswalks and routes, and
 * descends into other container tags. Records refer to each other by list index: a route segment
 * names a path, and a path names a time-key line and a footway. CreateAgents spreads agents over
 * the routes, and Position turns an agent and a time into a route parameter that SampleRoute maps
 * to a point and a heading.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    public sealed class PasserbyFile
    {
        public const float MetresPerUnit = 27.777779f;   // route units → metres

        public readonly List<TimeKeyLine> Lines = new List<TimeKeyLine>();
        public readonly List<PathRec> Paths = new List<PathRec>();
        public readonly List<Footway> Footways = new List<Footway>();
        public readonly List<Crosswalk> Crosswalks = new List<Crosswalk>();
        public readonly List<Route> Routes = new List<Route>();

        public sealed class TimeKeyLine
        {
            public int Id;
            public float[] T;
            public Vec3[] Pos;
            /// <summary>
            /// Returns the last key time, since Sample relies on T being sorted for its binary
            /// search. An empty line gives zero.
            /// </summary>
            public float Duration => T.Length == 0 ? 0f : T[T.Length - 1];
        }

        public struct Segment
        {
            public float Start;
            public float End;
            public int Path;
            /// <summary>
            /// Example: Start 1 and End 3 give 2 × 27.777779 ≈ 55.6 m.
            /// </summary>
            public float LengthM => (End - Start) * MetresPerUnit;
        }

        public sealed class Route
        {
            public int Kind;
            public float LengthM;
            public Segment[] Segments;
            /// <summary>
            /// The parameter where the last segment ends. Position wraps agents modulo this value.
            /// </summary>
            public float End => Segments.Length == 0 ? 0f : Segments[Segments.Length - 1].End;
        }

        public struct Crosswalk
        {
            public int Id;
            public int A;
            public int B;
            public float F;
            public Vec3 Pos;
        }

        public struct Footway
        {
            public int Id;
            public int Kind;
            public int PathA;
            public int PathB;
        }

        public struct PathRec
        {
            public int Id;
            public int TimeKey;
            public int Footway;
            public int JointA;
            public int JointB;
        }

        public static PasserbyFile Parse(byte[] d)
        {
            var f = new PasserbyFile();
            // The Version tag is not guaranteed at offset 8 — skip whatever precedes it.
            int body = -1;
            // Scans offsets 8 through 255 for an int 5 followed by an int equal to the bytes
            // remaining from that offset. The body begins right after that 8-byte pair.
            for (int p = 8; p + 8 <= d.Length && p < 256; p++)
                if (BitConverter.ToInt32(d, p) == 5 && BitConverter.ToInt32(d, p + 4) == d.Length - p) { body = p + 8; break; }
            // Without that header, the file comes back with all lists empty.
            if (body < 0) return f;
            f.Walk(d, body, d.Length, 0);
            return f;
        }

        private void Walk(byte[] d, int p, int end, int depth)
        {
            while (p + 8 <= end)
            {
                uint tag = BitConverter.ToUInt32(d, p);
                int size = BitConverter.ToInt32(d, p + 4);
                // A size smaller than the header, or one running past the parent's end, stops this
                // level, and the remaining siblings are not read.
                if (size < 8 || p + size > end) return;
                int o = p + 8, n = size - 8;
                switch (tag)
                {
                    case 0x12000:                               // TimeKeyLine — 68-byte records
                        if (n >= 8)
                        {
                            int id = BitConverter.ToInt32(d, o), count = BitConverter.ToInt32(d, o + 4);
                            // Each record is 68 bytes, but only the time and the three position
                            // floats in its first 16 bytes are read.
                            if (count < 0 || 8 + count * 68 > n) break;
                            var line = new TimeKeyLine { Id = id, T = new float[count], Pos = new Vec3[count] };
                            for (int i = 0; i < count; i++)
                            {
                                int k = o + 8 + i * 68;
                                line.T[i] = BitConverter.ToSingle(d, k);                 // record[0:4]
                                line.Pos[i] = new Vec3(BitConverter.ToSingle(d, k + 4),  // record[4:16]
                                                       BitConverter.ToSingle(d, k + 8),
                                                       BitConverter.ToSingle(d, k + 12));
                            }
                            Lines.Add(line);
                        }
                        break;
                    case 0x32000:                               // RouteWalkPath
                        if (n >= 20) Paths.Add(new PathRec { Id = I(d, o), TimeKey = I(d, o + 4),
                                                                  Footway = I(d, o + 8), JointA = I(d, o + 12), JointB = I(d, o + 16) });
                        break;
                    case 0x42000:                               // RouteFootway
                        if (n >= 16) Footways.Add(new Footway { Id = I(d, o), Kind = I(d, o + 4), PathA = I(d, o + 8), PathB = I(d, o + 12) });
                        break;
                    case 0x52000:                               // RouteCrosswalk
                        if (n >= 28) Crosswalks.Add(new Crosswalk { Id = I(d, o), A = I(d, o + 4), B = I(d, o + 8),
                                                                         F = BitConverter.ToSingle(d, o + 12),
                                                                         Pos = new Vec3(BitConverter.ToSingle(d, o + 16), BitConverter.ToSingle(d, o + 20), BitConverter.ToSingle(d, o + 24)) });
                        break;
                    case 0x82000:                               // Route — the loop set
                        if (n >= 12)
                        {
                            // Layout: int kind, float length, int segment count, then 12 bytes per
                            // segment holding start, end and path index.
                            int count = I(d, o + 8);
                            if (count < 0 || 12 + count * 12 > n) break;
                            var r = new Route { Kind = I(d, o), LengthM = BitConverter.ToSingle(d, o + 4), Segments = new Segment[count] };
                            for (int i = 0; i < count; i++)
                            { int k = o + 12 + i * 12; r.Segments[i] = new Segment { Start = BitConverter.ToSingle(d, k), End = BitConverter.ToSingle(d, k + 4), Path = I(d, k + 8) }; }
                            Routes.Add(r);
                        }
                        break;
                    default:
                        // Other tags whose low 12 bits are zero are walked into as containers,
                        // unless their 0xF000 nibble is 0x2000 like the record tags. Nesting
                        // deeper than depth 4 is not entered.
                        if ((tag & 0xFFF) == 0 && (tag & 0xF000) != 0x2000 && depth < 4) Walk(d, o, o + n, depth + 1);
                        break;
                }
                // Advances by the full chunk size, including chunks whose bodies were too short
                // and were skipped.
                p += size;
            }
        }

        private static int I(byte[] d, int o) => BitConverter.ToInt32(d, o);

        // A route whose first segment runs on a crossing footway (kind 4 or 5).
        public bool IsCrossing(Route r)
        {
            if (r.Segments.Length == 0) return false;
            // Segment.Path and PathRec.Footway are used as list indices, not matched against Id
            // fields. Any out-of-range index gives false.
            int pi = r.Segments[0].Path;
            if (pi < 0 || pi >= Paths.Count) return false;
            int fi = Paths[pi].Footway;
            if (fi < 0 || fi >= Footways.Count) return false;
            int k = Footways[fi].Kind;
            return k == 4 || k == 5;
        }

        public TimeKeyLine LineOf(int path)
        {
            if (path < 0 || path >= Paths.Count) return null;
            int tk = Paths[path].TimeKey;
            // Returns null when the path index or its TimeKey index is out of range.
            return (tk < 0 || tk >= Lines.Count) ? null : Lines[tk];
        }

        // Position at time t and the unit direction of travel.
        public Vec3 Sample(int path, float t, out Vec3 dir)
        {
            // This default heading is kept when the two bracketing keys share a position.
            dir = new Vec3(0f, 1f, 0f);
            var line = LineOf(path);
            if (line == null || line.T.Length == 0) return default(Vec3);
            float[] T = line.T;
            int n = T.Length;
            if (n == 1) return line.Pos[0];
            // Example: with T = {0, 2, 5} and t = 3, BinarySearch gives ~2, so hi = 2, span is 3
            // and q = 1/3 between Pos[1] and Pos[2]. An exact hit at t = 2 gives hi = 1 and q = 1,
            // which is Pos[1].
            int hi = Array.BinarySearch(T, t);
            if (hi < 0) hi = ~hi;
            // Clamping makes a time before the first key return Pos[0] and a time past the last
            // key return the final position, each with the direction of the nearest pair.
            hi = Math.Max(1, Math.Min(n - 1, hi));
            var a = line.Pos[hi - 1]; var b = line.Pos[hi];
            float span = T[hi] - T[hi - 1];
            // Keys with nearly equal times return the earlier position instead of dividing by
            // zero.
            float q = span > 1e-6f ? Math.Max(0f, Math.Min(1f, (t - T[hi - 1]) / span)) : 0f;
            float dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len > 1e-5f) dir = new Vec3(dx / len, dy / len, dz / len);
            return new Vec3(a.X + dx * q, a.Y + dy * q, a.Z + dz * q);
        }

        // Which loop segment a position parameter falls into.
        public static int SegmentAt(Route r, float pos)
        {
            var s = r.Segments;
            // Takes the first segment whose End exceeds pos. A position at or past the last End
            // maps to the last segment, and an empty array gives -1.
            for (int i = 0; i < s.Length; i++) if (pos < s[i].End) return i;
            return s.Length - 1;
        }

        public Vec3 SampleRoute(Route r, float pos, out Vec3 dir)
        {
            int i = SegmentAt(r, pos);
            var seg = r.Segments[i];
            // The time passed to Sample is the offset from the segment's start, so a line's key
            // times are read in route-parameter units.
            return Sample(seg.Path, pos - seg.Start, out dir);
        }

        // ---------------------------------------------------------------------------
        //  Agent generation
        // ---------------------------------------------------------------------------
        public sealed class PedType
        {
            public int VehicleId;                       // 25002 = 남자 (male), 25003 = 여자 (female)
            public float[] Speed = new float[5];        // indexed by the Mode (pace)
        }

        public static readonly PedType[] Types = {
            new PedType { VehicleId = 25002, Speed = new[]{ 0f,   0f,  1.45f, 10f,  5f } },   // 남자
            new PedType { VehicleId = 25003, Speed = new[]{ 0f,   0f,  1.45f, 10f,  5f } },   // 여자
        };

        public sealed class Agent
        {
            public int Index;            // breed index
            public int Route;            // index into Routes
            public int Segment;          // start segment
            public float Offset;         // initial offset into the route
            public int Id;               // ends of the same crossing share one
            public int Type;             // 0 = male, 1 = female
            public bool Crossing;
            // One part id per slot: 1–3 for male, 4–6 for female.
            public byte[] Parts = new byte[4];
        }
        // Generation state: the agent list and a cursor into the 21-row PartRows ring.
        private struct Gen { public List<Agent> list; public int partRow; }
        // Part rows cycled per agent (21 rows).
        private static readonly int[,] PartRows = {
            {0,0,0,0}, {1,0,1,1}, {2,0,2,2}, {2,0,0,1}, {0,0,0,2},
            {1,0,1,0}, {0,0,2,0}, {1,0,0,0}, {2,0,0,0}, {1,0,0,1}, {2,0,0,2},
            {1,0,1,0}, {0,0,2,0}, {1,0,0,1}, {0,0,0,2}, {1,0,1,0}, {2,0,2,0},
            {1,0,2,1}, {2,0,0,2}, {0,0,1,2}, {1,0,2,1}
        };

        // Spawn every pedestrian up front, parented to its route.
        // density 0 = 1500, 1 = 700, otherwise 400 metres between agents.
        public List<Agent> CreateAgents(int density = 0)
        {
            int counter = 0;
            float span = density == 0 ? 1500f : density == 1 ? 700f : 400f;
            var gen = new Gen { list = new List<Agent>(), partRow = 0 };
            // Ordinary routes first, spaced by the density span and offset by the route's walk kind.
            for (int ri = 0; ri < Routes.Count; ri++)
            {
                var r = Routes[ri];
                if (IsCrossing(r)) continue;
                // Kind 2 shifts agents by one 0.252 step, kind 3 by two steps, and any other kind
                // by none.
                int wt = r.Kind == 2 ? 1 : r.Kind == 3 ? 2 : 0;
                for (int si = 0; si < r.Segments.Length; si++)
                {
                    float len = r.Segments[si].LengthM;
                    if (len < 4f) continue;
                    // Example at density 0: a 3500 m segment gets (int)(3500 / 1500) = 2 agents,
                    // at Start and at Start + 1500 × 0.036 = Start + 54, each shifted by wt ×
                    // 0.252. Any segment from 4 m up to one span still gets one agent.
                    int steps = Math.Max(1, (int)(len / span));
                    for (int k = 0; k < steps; k++)
                        AddAgent(new Agent { Route = ri, Segment = si,
                            Offset = k * span * 0.036f + wt * 0.252f + r.Segments[si].Start, Id = counter++ }, ref gen);
                }
            }
            // Crossing routes.
            int cid = 0;
            for (int ri = 0; ri < Routes.Count; ri++)
            {
                var r = Routes[ri];
                if (!IsCrossing(r)) continue;
                // The crossing's length in metres is taken from the first segment's End alone.
                float len = r.Segments[0].End * MetresPerUnit;
                bool longCrossing = len * 0.5f > 20f;
                // The first add flips the list's parity. So a short crossing met with an even
                // count gets both agents, and one met with an odd count gets only the midway
                // agent. Crossings over 40 m always get both.
                if (longCrossing || (gen.list.Count & 1) == 0)
                    { AddAgent(new Agent { Route = ri, Segment = 0, Offset = r.Segments[0].Start, Id = cid, Crossing = true }, ref gen); counter++; }
                if (longCrossing || (gen.list.Count & 1) == 1)
                {
                    int seg = 0; float acc = 0f;
                    // Sums segment lengths to find the segment containing the midpoint. The result
                    // is clamped when the midpoint lies past the last segment.
                    for (; seg < r.Segments.Length; seg++) { acc += r.Segments[seg].LengthM; if (len * 0.5f < acc) break; }
                    seg = Math.Min(seg, r.Segments.Length - 1);
                    AddAgent(new Agent { Route = ri, Segment = seg, Offset = len * 0.5f * 0.036f, Id = cid, Crossing = true }, ref gen);
                    counter++;
                }
                // Both agents of one crossing share cid, which selects their CrossWait entry in
                // Position.
                cid++;
            }
            return gen.list;
        }

        private static void AddAgent(Agent a, ref Gen g)
        {
            // Index, Type and part row all follow list order. With a fresh Gen, partRow equals
            // Index mod 21.
            a.Index = g.list.Count;
            a.Type = g.list.Count & 1;        // 0 = male, 1 = female
            for (int p = 0; p < 4; p++)
            {
            	int row = PartRows[g.partRow, p];
                // Part 0 remaps some rows per type.
                if (p == 0)
                {
                    if (a.Type == 1 && row == 2) row = 0;
                    if (a.Type == 0 && row == 1) row = 2;
                }
                // Example: agent 1 is female and uses row {1,0,1,1}; slot 0 row 1 gives 4 + 1 = 5,
                // so the parts are {5,4,5,5}. Slot 1 is 0 in every row, so it is always 1 or 4.
                a.Parts[p] = (byte)((a.Type == 0 ? 1 : 4) + row);
            }
            g.partRow = (g.partRow + 1) % 21;
            g.list.Add(a);
        }

        private static readonly float[] WalkTimes  = { 20, 25, 30, 35, 40, 45, 50, 55, 60, 65, 70, 75, 80 };
        private static readonly float[] StandTimes = { 5, 6, 7, 8, 9, 10, 10, 5, 5, 10, 10, 10, 10 };
        private static readonly float[] CrossWait  = { 15, 36, 27, 48, 22, 12, 19, 15, 55, 5, 8, 13, 21 };

        // Position along the route at a given time: agents cycle between walking and standing,
        // and the base speed blends both phases.
        public float Position(Agent a, float time, out bool walking)
        {
            var route = Routes[a.Route];
            var t = Types[a.Type];
            // For both types, walkSpeed is 1.45 × 0.036 = 0.0522 and standSpeed is 0.
            float walkSpeed = t.Speed[2] * 0.036f;   // Speed[2]
            float standSpeed = t.Speed[1] * 0.036f;   // Speed[1]
            float walkTime, standTime, cycleSpeed;
            if (!a.Crossing)
            {
                // Id mod 13 picks a paired walk and stand duration, so ordinary agents whose Ids
                // differ by 13 share a rhythm.
                int i = a.Id % 13;
                walkTime = WalkTimes[i]; standTime = StandTimes[i];
                cycleSpeed = (walkSpeed * walkTime + standSpeed * standTime) / (walkTime + standTime);
            }
            else
            {
                // crossing: walk half the route, then wait
                walkTime = route.End / walkSpeed * 0.5f;
                // Crossing agents walk for the time needed to cover half the route, then wait for
                // the CrossWait entry chosen by their crossing id.
                standTime = CrossWait[a.Id % 13];
                cycleSpeed = (walkSpeed * walkTime + standSpeed * standTime) / (walkTime + standTime);
            }
            // Example with Id 0: walk 20, stand 5, cycleSpeed = 0.0522 × 20 / 25 = 0.04176. At
            // time 60, cycle 10 and floor 50 give 0.522 + 2.088 = 2.61 plus Offset, while walking.
            // At time 70 the cycle is capped at 20 and walking is false.
            float cycle = time % (walkTime + standTime);
            float floor = time - cycle;
            walking = true;
            if (cycle >= walkTime) { cycle = walkTime; walking = false; }
            // Completed cycles advance at the blended speed and the current cycle at walking
            // speed, so the position holds still while standing.
            float pos = cycle * walkSpeed + floor * cycleSpeed + a.Offset;
            float len = route.End;
            // Wraps the position into the route. A route with no segments returns 0.
            return len > 0f ? pos % len : 0f;
        }
    }
}
