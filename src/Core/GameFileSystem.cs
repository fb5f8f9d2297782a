using System;
using System.Collections.Generic;
using System.IO;

namespace DriftCity.Core
{
    /// <summary>
    /// The game install's files on disk, addressed the way the client writes them:
    /// <c>init\vehiclelist.xlt</c>, relative to the install's Data folder, with either slash and in
    /// any case. Every file under Data is indexed once, when the install is mounted, by its
    /// canonical path (<see cref="NayaPack.NormalizePath"/>), so lookups do not depend on the case
    /// rules of the disk; files added later are seen after the next mount.
    /// </summary>
    public sealed class GameFileSystem
    {
        // Canonical path -> file on disk.
        private readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.Ordinal);
        // Bare file name -> canonical paths carrying it, for look-ups by name alone.
        private readonly Dictionary<string, List<string>> byName = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>The install folder, the one that holds Data (and, for a client, the program).</summary>
        public string Root { get; }

        /// <summary>True for a copy imported into the project rather than an installed client.</summary>
        public bool Imported { get; }

        /// <summary>Canonical paths of every file under Data.</summary>
        public IReadOnlyCollection<string> AllFiles => files.Keys;

        public GameFileSystem(string root, bool imported)
        {
            Root = Path.GetFullPath(root);
            Imported = imported;
            string data = Path.Combine(Root, "Data");
            // A folder without Data is no install; failing here names the folder, where a silent
            // empty index would only show up later as missing tables and models.
            if (!Directory.Exists(data)) throw new DirectoryNotFoundException("no Data folder in " + Root);

            var found = new List<string>(Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories));
            // Sorted so that, on a case-sensitive disk, the same one of two names differing only in
            // case wins on every run.
            found.Sort(StringComparer.Ordinal);
            foreach (string file in found)
            {
                string key = NayaPack.NormalizePath(Path.GetRelativePath(data, file));
                if (files.ContainsKey(key)) continue;
                files[key] = file;
                string name = BareName(key);
                if (!byName.TryGetValue(name, out var list)) byName[name] = list = new List<string>();
                list.Add(key);
            }
        }

        public bool Exists(string path) => path != null && files.ContainsKey(NayaPack.NormalizePath(path));

        /// <summary>Throws FileNotFoundException for a path that is not in the install.</summary>
        public byte[] Read(string path)
        {
            if (!TryRead(path, out byte[] data)) throw new FileNotFoundException("not in the game data: " + path, path);
            return data;
        }

        public bool TryRead(string path, out byte[] data)
        {
            data = null;
            if (path == null || !files.TryGetValue(NayaPack.NormalizePath(path), out string file)) return false;
            data = File.ReadAllBytes(file);
            return true;
        }

        /// <summary>
        /// Finds a file that is referred to loosely, as models name their textures: the path as
        /// given, else its bare name in <paramref name="directory"/>, else that name anywhere in the
        /// install. Returns the canonical path, which Read and Exists accept, or null.
        /// </summary>
        public string Resolve(string path, string directory = null)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key = NayaPack.NormalizePath(path);
            if (files.ContainsKey(key)) return key;
            // The name is cut at the last backslash here rather than by Path.GetFileName, which
            // leaves backslashes alone on Linux.
            string name = BareName(key);
            if (!string.IsNullOrEmpty(directory))
            {
                string near = NayaPack.NormalizePath(directory).TrimEnd('\\');
                string candidate = near.Length == 0 ? name : near + "\\" + name;
                if (files.ContainsKey(candidate)) return candidate;
            }
            // Paths were added in sorted order, so the same file is picked on every run.
            return byName.TryGetValue(name, out var list) ? list[0] : null;
        }

        private static string BareName(string key) => key.Substring(key.LastIndexOf('\\') + 1);
    }
}
