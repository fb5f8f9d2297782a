using System;
using System.Collections.Generic;
using System.Text;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    /// <summary>
    /// The city files that hold many NIF models, as CityLoader reads them. No reader in the code
    /// shows their layout, so each takes the plainest form that fits CityLoader and its comments.
    /// Numbers are little-endian; int and float are 4 bytes.
    /// <list type="bullet">
    /// <item>blockobj0.lbf: NIF files back to back, one per block, each found by its signature.</item>
    /// <item>Cell streams (lane0.llf, guardrail0.lgf, and terrain0.lf after its header): records of
    /// int cell number, int size, then that many bytes of one NIF, up to the end of the file.</item>
    /// <item>modeltable0.lof: records of int name length, the name (CP949), int size, then that many
    /// bytes of one NIF, up to the end of the file. The city's model table (modeltable.nxt or
    /// &lt;city&gt;.xlt) names them: tab-separated rows of model id, then model name.</item>
    /// <item>object0.loi: 64-byte records up to the end of the file: int cell, int model, int id,
    /// 3 floats of position, 9 floats of rotation (row by row, as NifReader reads a Mat3),
    /// float scale.</item>
    /// </list>
    /// </summary>
    public static class CityFormats
    {
        private static readonly byte[][] Signatures =
        {
            Encoding.ASCII.GetBytes("Gamebryo File Format"),
            Encoding.ASCII.GetBytes("NetImmerse File Format"),
        };

        /// <summary>Whether a NIF header line starts at the offset, as NifFile.Parse requires.</summary>
        public static bool IsNif(byte[] d, int at)
        {
            if (d == null || at < 0) return false;
            foreach (byte[] s in Signatures)
            {
                if (at + s.Length > d.Length) continue;
                int i = 0;
                while (i < s.Length && d[at + i] == s[i]) i++;
                if (i == s.Length) return true;
            }
            return false;
        }

        /// <summary>The model's bytes alone, as NifSceneBuilder.LoadBytes takes them.</summary>
        public static byte[] Slice(byte[] d, EmbeddedNif nif)
        {
            // An entry reaching past the end gives what is there; the NIF reader reports the cut.
            int size = Math.Max(0, Math.Min(nif.Size, d.Length - nif.Offset));
            var slice = new byte[size];
            Buffer.BlockCopy(d, nif.Offset, slice, 0, size);
            return slice;
        }

        /// <summary>Each NIF runs from its signature to the next one or to the end of the file.</summary>
        public static List<EmbeddedNif> BlockNifs(byte[] d)
        {
            var starts = new List<int>();
            for (int i = 0; d != null && i < d.Length; i++)
                if (IsNif(d, i)) starts.Add(i);
            var list = new List<EmbeddedNif>(starts.Count);
            for (int k = 0; k < starts.Count; k++)
            {
                int end = k + 1 < starts.Count ? starts[k + 1] : d.Length;
                list.Add(new EmbeddedNif { Offset = starts[k], Size = end - starts[k], Name = k.ToString() });
            }
            return list;
        }

        /// <summary>One NIF per map cell; the name is the cell number. Cells numbered maxCells or
        /// more are off the map and left out.</summary>
        public static List<EmbeddedNif> CellStream(byte[] d, int maxCells)
        {
            var list = new List<EmbeddedNif>();
            foreach (var (_, nif) in CellRecords(d, 0, maxCells)) list.Add(nif);
            return list;
        }

        /// <summary>The models of modeltable0.lof by the ids the table gives their names. Rows whose
        /// first cell is no number (a title or column header) and names the lof lacks are skipped;
        /// a repeated id keeps its last row.</summary>
        public static Dictionary<int, EmbeddedNif> ModelsById(byte[] lof, byte[] table)
        {
            var byName = new Dictionary<string, EmbeddedNif>(StringComparer.OrdinalIgnoreCase);
            int at = 0;
            while (lof != null && at + 4 <= lof.Length)
            {
                int nameLength = BitConverter.ToInt32(lof, at);
                if (nameLength < 0 || at + 4 + nameLength + 4 > lof.Length) break;
                string name = Cp949.Decode(lof, at + 4, nameLength);
                at += 4 + nameLength;
                int size = BitConverter.ToInt32(lof, at);
                at += 4;
                if (size < 0 || at + size > lof.Length) break;
                // The first model of a name wins, as a later one could never be asked for.
                if (!byName.ContainsKey(name)) byName[name] = new EmbeddedNif { Offset = at, Size = size, Name = name };
                at += size;
            }

            var models = new Dictionary<int, EmbeddedNif>();
            foreach (string row in Text(table).Split('\n'))
            {
                string[] cells = row.TrimEnd('\r').Split('\t');
                if (cells.Length < 2 || !int.TryParse(cells[0].Trim(), out int id)) continue;
                if (byName.TryGetValue(cells[1].Trim(), out var nif)) models[id] = nif;
            }
            return models;
        }

        /// <summary>Instances placed in cells numbered maxCells or more are off the map and left
        /// out.</summary>
        public static List<CityInstance> Instances(byte[] loi, int maxCells)
        {
            var list = new List<CityInstance>();
            for (int at = 0; loi != null && at + 64 <= loi.Length; at += 64)
            {
                float F(int i) => BitConverter.ToSingle(loi, at + 12 + i * 4);
                var inst = new CityInstance
                {
                    Cell = BitConverter.ToInt32(loi, at),
                    Model = BitConverter.ToInt32(loi, at + 4),
                    Id = BitConverter.ToInt32(loi, at + 8),
                    Translation = new Vec3(F(0), F(1), F(2)),
                    Rotation = new Mat3
                    {
                        M00 = F(3), M01 = F(4), M02 = F(5),
                        M10 = F(6), M11 = F(7), M12 = F(8),
                        M20 = F(9), M21 = F(10), M22 = F(11),
                    },
                    Scale = F(12),
                };
                if (inst.Cell >= 0 && inst.Cell < maxCells) list.Add(inst);
            }
            return list;
        }

        /// <summary>The cell records from offset at to the end. A record cut short ends the list;
        /// one off the map, or whose bytes are no NIF, is skipped.</summary>
        internal static List<(int id, EmbeddedNif pos)> CellRecords(byte[] d, int at, int maxCells)
        {
            var list = new List<(int id, EmbeddedNif pos)>();
            while (d != null && at + 8 <= d.Length)
            {
                int cell = BitConverter.ToInt32(d, at), size = BitConverter.ToInt32(d, at + 4);
                at += 8;
                if (size < 0 || at + size > d.Length) break;
                if (cell >= 0 && cell < maxCells && IsNif(d, at))
                    list.Add((cell, new EmbeddedNif { Offset = at, Size = size, Name = cell.ToString() }));
                at += size;
            }
            return list;
        }

        // Model tables come as UTF-16 (an .xlt) or in the client's code page (the .nxt).
        private static string Text(byte[] d)
        {
            if (d == null) return "";
            if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE) return Encoding.Unicode.GetString(d, 2, d.Length - 2);
            if (d.Length >= 2 && d[0] == 0xFE && d[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(d, 2, d.Length - 2);
            return Cp949.Decode(d);
        }
    }
}
