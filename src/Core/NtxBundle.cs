using System;
using System.Collections.Generic;

namespace DriftCity.Core
{
    /// <summary>
    /// The UI images of every .ntx bundle in the install, by file name (UI art refers to sheets by
    /// name, like "ui_coupon01.dds"). No reader in the code shows the bundle layout, so it takes
    /// the plainest form that fits UiAssets: records of int name length, the name (CP949), int size,
    /// then that many bytes of one DDS image, up to the end of the file (little-endian, 4-byte
    /// ints), the same record form as a city's model table.
    /// </summary>
    public sealed class NtxBundle
    {
        // Bare lower-case file name -> image bytes.
        private readonly Dictionary<string, byte[]> images = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>Reads every .ntx file of the install. A null file system gives an empty bundle,
        /// so callers fall back to loose files.</summary>
        public static NtxBundle LoadFrom(GameFileSystem fs)
        {
            var bundle = new NtxBundle();
            if (fs == null) return bundle;
            var paths = new List<string>();
            foreach (string path in fs.AllFiles)
                if (path.EndsWith(".ntx", StringComparison.Ordinal)) paths.Add(path);
            // Sorted, so when two bundles carry one name the same one wins on every run.
            paths.Sort(StringComparer.Ordinal);
            foreach (string path in paths) bundle.Add(fs.Read(path));
            return bundle;
        }

        /// <summary>The DDS bytes of the named image, or null; folders in the reference and case
        /// are ignored.</summary>
        public byte[] Get(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            return images.TryGetValue(Key(reference), out byte[] data) ? data : null;
        }

        private void Add(byte[] d)
        {
            int at = 0;
            while (at + 4 <= d.Length)
            {
                int nameLength = BitConverter.ToInt32(d, at);
                if (nameLength < 0 || at + 4 + nameLength + 4 > d.Length) break;
                string name = Cp949.Decode(d, at + 4, nameLength);
                at += 4 + nameLength;
                int size = BitConverter.ToInt32(d, at);
                at += 4;
                // A record cut short ends the bundle; the images before it are kept.
                if (size < 0 || at + size > d.Length) break;
                string key = Key(name);
                if (!images.ContainsKey(key))
                {
                    var image = new byte[size];
                    Buffer.BlockCopy(d, at, image, 0, size);
                    images[key] = image;
                }
                at += size;
            }
        }

        private static string Key(string name)
        {
            string path = NayaPack.NormalizePath(name);
            return path.Substring(path.LastIndexOf('\\') + 1);
        }
    }
}
