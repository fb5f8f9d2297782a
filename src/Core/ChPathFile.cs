/*
 * Reads recorded paths out of a tagged chunk container. Parse finds where the chunk body starts,
 * then Walk steps through chunks of tag, size and payload and recurses into groups. Each path
 * group starts a new TimedPath, and the end-time and key chunks nested inside that group fill it
 * in.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    /// <summary>
    /// Parser for <c>.ch</c> path files.
    ///
    /// Layout:
    ///   131072[ one group per path,
    ///     135424[ floats, [4] = end time @+16 ]
    ///     139264[ u32 count, count × {f32 time, f32 pos.x/y/z} ] ]
    /// Other groups whose tag has no low 12 bits are walked into.
    /// </summary>
    public static class ChPathFile
    {
        public static List<TimedPath> Parse(byte[] d)
        {
            var paths = new List<TimedPath>();

            // The body follows the first pair, searched from offset 8 up to 127, whose first int
            // is 5 and whose second equals the bytes left from that offset. Without such a pair an
            // empty list comes back.
            int body = -1;
            for (int t = 8; t + 8 <= d.Length && t < 128; t++)
            {
                if (BitConverter.ToInt32(d, t) == 5 && BitConverter.ToInt32(d, t + 4) == d.Length - t)
                { body = t + 8; break; }
            }
            if (body < 0) return paths;

            Walk(d, body, d.Length, paths, null, 0);
            return paths;
        }

        private static void Walk(byte[] d, int p, int end, List<TimedPath> list, TimedPath current, int depth)
        {
            while (p + 8 <= end)
            {
                uint tag = BitConverter.ToUInt32(d, p);
                int sz = BitConverter.ToInt32(d, p + 4);
                // A size below the 8-byte header, or one running past the enclosing end, stops
                // this level; chunks already read are kept.
                if (sz < 8 || p + sz > end) return;
                int body = p + 8, len = sz - 8;

                // Depth is capped at 3, so path groups nested deeper are skipped.
                if (tag == 0x20000 && depth < 3)
                {
                    var tp = new TimedPath();
                    list.Add(tp);
                    Walk(d, body, body + len, list, tp, depth + 1);
                }
                else if (tag == 0x21100 && current != null && len >= 20)
                {
                    current.EndTime = BitConverter.ToSingle(d, body + 16);
                }
                else if (tag == 0x22000 && current != null && len >= 4)
                {
                    int n = BitConverter.ToInt32(d, body);
                    // Each key takes 16 bytes after the 4-byte count, so 3 keys need 52 bytes. The
                    // long product keeps a huge count from overflowing past this check. A later
                    // key chunk in the same path replaces earlier keys.
                    if (n > 0 && 4 + (long)n * 16 <= len)
                    {
                        current.T = new float[n];
                        current.Pos = new Vec3[n];
                        for (int k = 0; k < n; k++)
                        {
                            int o = body + 4 + k * 16;
                            current.T[k] = BitConverter.ToSingle(d, o);
                            current.Pos[k] = new Vec3(
                                BitConverter.ToSingle(d, o + 4),
                                BitConverter.ToSingle(d, o + 8),
                                BitConverter.ToSingle(d, o + 12));
                        }
                    }
                }
                else if ((tag & 0xfff) == 0 && tag != 0x20000 && depth < 3 && len >= 8)
                {
                    // Other groups pass the current path down, so chunks inside them still land on
                    // the enclosing path.
                    Walk(d, body, body + len, list, current, depth + 1);
                }
                p += sz;
            }
        }
    }
}
