using System;
using System.IO;

namespace DriftCity.Core.Nif {
    // Little-endian reads over a whole .nif in memory.
    // Gamebryo writes strings as u32 length + bytes, with no terminator.
    public sealed class NifReader {
        /// <summary>
        /// Reads are not bounds-checked here; every public reader but Line, which stops at the
        /// end itself, calls Need first.
        /// </summary>
        readonly byte[] d;
        public int Pos;
        public uint Version;         // set from the file header once it's read
        public uint UserVersion;
        public NifReader(byte[] data) { d = data; }
        public int Length => d.Length;
        public bool AtEnd => Pos >= d.Length;

        /// <summary>
        /// Throws before moving Pos, so after a failed read Pos still points at the field that did
        /// not fit.
        /// </summary>
        void Need(int n) {
            if (Pos + n > d.Length) throw new EndOfStreamException($"NIF read past end at 0x{Pos:x}");
        }
        public byte U8() { Need(1); return d[Pos++]; }
        public bool Bool() => U8() != 0;
        /// <summary>
        /// BitConverter follows host byte order, so these reads match the file only on a
        /// little-endian host.
        /// </summary>
        public ushort U16() { Need(2); var v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
        public short I16() { Need(2); var v = BitConverter.ToInt16(d, Pos); Pos += 2; return v; }
        public uint U32() { Need(4); var v = BitConverter.ToUInt32(d, Pos); Pos += 4; return v; }
        public int I32() { Need(4); var v = BitConverter.ToInt32(d, Pos); Pos += 4; return v; }
        public float F32() { Need(4); var v = BitConverter.ToSingle(d, Pos); Pos += 4; return v; }

        // Block index; -1 means nil.
        public int Ref() => I32();

        public Vec2 V2() => new(F32(), F32());
        public Vec3 V3() => new(F32(), F32(), F32());
        public Color4 C4() => new(F32(), F32(), F32(), F32());
        /// <summary>
        /// Three-float colors get alpha 1.
        /// </summary>
        public Color4 C3() => new(F32(), F32(), F32(), 1);
        /// <summary>
        /// Quaternions are stored W first, then X, Y, Z.
        /// </summary>
        public Quat Q() => new() { W = F32(), X = F32(), Y = F32(), Z = F32() };
        // rotation matrix, stored row-major in NIF
        public Mat3 M33() => new() {
            M00 = F32(), M01 = F32(), M02 = F32(),
            M10 = F32(), M11 = F32(), M12 = F32(),
            M20 = F32(), M21 = F32(), M22 = F32(),
        };

        public string Str() {
            var n = U32();
            // Caps a string at 1,048,576 bytes so a misread length fails here instead of
            // allocating.
            if (n > 1 << 20) throw new InvalidDataException($"string length {n} at 0x{Pos - 4:x}");
            Need((int)n);
            // Latin-1 maps each byte to one char, so the string has exactly n chars.
            var s = Latin1.Decode(d, Pos, (int)n);
            Pos += (int)n;
            return s;
        }

        // Read up to and including a LF.
        public string Line() {
            int start = Pos;
            while (Pos < d.Length && d[Pos] != '\n') Pos++;
            var s = Latin1.Decode(d, start, Pos - start);
            // Steps over the LF. With no LF left, Pos ends one past the data, which AtEnd still
            // treats as the end.
            Pos++;
            return s;
        }

        public byte[] Bytes(int n) { Need(n); var r = new byte[n]; Buffer.BlockCopy(d, Pos, r, 0, n); Pos += n; return r; }
        public void Skip(int n) { Need(n); Pos += n; }

        public int[] Refs() { uint n = Count(); var r = new int[n]; for (int i = 0; i < n; i++) r[i] = Ref(); return r; }

        // Sanity-checked counts: a desynced reader starts eating floats as lengths.
        public uint Count(uint limit = 1 << 24) {
            // The default limit is 16,777,216 (1 << 24).
            uint n = U32();
            if (n > limit) throw new InvalidDataException($"implausible count {n} at 0x{Pos - 4:x}");
            return n;
        }

        // Bulk: on a desync these read gibberish.
        public float[] Floats(int n) { var r = new float[n]; for (int i = 0; i < n; i++) r[i] = F32(); return r; }
        public Vec3[] V3s(int n) { var r = new Vec3[n]; for (int i = 0; i < n; i++) r[i] = V3(); return r; }
        public ushort[] U16s(int n) { var r = new ushort[n]; for (int i = 0; i < n; i++) r[i] = U16(); return r; }
    }
}
