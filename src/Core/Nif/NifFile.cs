/*
 * Turns a whole NIF byte array into its header, version numbers, block-type table and blocks, all
 * read in file order through one NifReader. NifTypes.Create builds each block and the block's own
 * Read fills it. A bad header or an unsupported version throws. A failure in the block list or the
 * footer is instead recorded in Error, and the partly filled result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DriftCity.Core.Nif {
    // A parsed file: header, blocks by index, footer.
    public sealed class NifFile {
        public string Header;
        public uint Version, UserVersion;
        public NiObject[] Blocks;
        public string[] BlockTypes;
        public int[] Roots = new int[0];
        public string Error;      // set instead of rethrowing, so callers can keep what parsed
        public int ParsedBlocks;  // how many blocks came out before the desync

        /// <summary>
        /// Out-of-range indices, including -1 nil refs, and blocks of some other type all yield
        /// null.
        /// </summary>
        public T Get<T>(int index) where T : NiObject =>
            index >= 0 && index < Blocks.Length ? Blocks[index] as T : null;

        public static NifFile Parse(byte[] data) {
            var nif = new NifFile();
            var r = new NifReader(data);
            // Header line, then u32 version, endian byte, u32 userVersion.
            nif.Header = r.Line();
            if (!nif.Header.StartsWith("Gamebryo File Format") &&
                !nif.Header.StartsWith("NetImmerse File Format"))
                throw new InvalidDataException("not a NIF: " + nif.Header);

            nif.Version = r.Version = r.U32();
            if (nif.Version != 0x14000004 && nif.Version != 0x14000005)
                throw new NotSupportedException($"NIF version 0x{nif.Version:x8} not supported");
            r.U8(); // endian flag: little, presumably; the reader is LE regardless
            nif.UserVersion = r.UserVersion = r.U32();

            // Block count is capped at 2^20; from user version 3 the header then carries a u32 and
            // three length-prefixed strings, which are skipped.
            uint count = r.Count(1 << 20);
            if (nif.UserVersion >= 3) { r.U32(); ShortString(r); ShortString(r); ShortString(r); }

            int nTypes = r.U16();
            nif.BlockTypes = new string[nTypes];
            for (int i = 0; i < nTypes; i++) nif.BlockTypes[i] = r.Str();
            // One u16 type index per block, read before any block data.
            var typeOf = r.U16s((int)count);
            uint extra = r.U32();
            // A u32 count followed by that many 4-byte entries, all skipped.
            r.Skip((int)extra * 4);

            nif.Blocks = new NiObject[count];
            for (int i = 0; i < count; i++) {
                // The high bit of each type index is masked off, so 0x8003 selects BlockTypes[3].
                var type = nif.BlockTypes[typeOf[i] & 0x7fff];
                var block = NifTypes.Create(type);
                // Parsing stops at the first block with no factory, since its size is unknown and
                // later blocks can't be located; Blocks from index i on stay null.
                if (block == null) { nif.Error = $"unsupported block {type} (#{i}) at 0x{r.Pos:x}"; return nif; }
                block.Index = i; block.TypeName = type;
                int start = r.Pos;
                try { block.Read(r); }
                catch (Exception e) { nif.Error = $"{type} (#{i}) at 0x{start:x}: {e.Message}"; return nif; }
                nif.Blocks[i] = block;
                nif.ParsedBlocks = i + 1;
            }

            // Footer, then whatever's left should be the trailing zero
            try {
                // The root count may be at most the block count plus one.
                uint nRoots = r.Count(count + 1);
                nif.Roots = new int[nRoots];
                for (int i = 0; i < nRoots; i++) nif.Roots[i] = r.I32();
                var end = r.Pos;
                // A nonzero byte after the footer means some block read the wrong number of bytes;
                // the result is still returned but carries the message.
                for (int i = end; i < data.Length; i++)
                    if (data[i] != 0) {
                        nif.Error = $"footer ended at 0x{end:x}, file is 0x{data.Length:x} (misparsed block?)";
                        break;
                    }
            } catch (Exception e) { nif.Error = "footer: " + e.Message; }
            return nif;
        }

        static void ShortString(NifReader r) { var n = r.U8(); r.Skip(n); }

        // Roots that parsed as transform nodes, falling back to block 0.
        public IEnumerable<NiAVObject> RootObjects() {
            foreach (var i in Roots) { var o = Get<NiAVObject>(i); if (o != null) yield return o; }
            // The fallback applies only when the footer lists no roots; roots that are listed but
            // not NiAVObjects yield nothing.
            if (Roots.Length == 0 && Blocks.Length > 0 && Blocks[0] is NiAVObject first) yield return first;
        }
    }
}
