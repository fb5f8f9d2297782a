using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using DriftCity.Core.Nif;
using UnityEngine;

namespace DriftCity
{
    /// <summary>
    /// The front door to the original game data: finds the install, mounts it as
    /// <see cref="Files"/>, and turns the data's maths types into Unity's.
    ///
    /// The install folder is the one holding Data. It is looked for in this order: the folder after
    /// <c>-gameRoot</c> on the command line, the folder written in gameroot.txt next to the program,
    /// the configured folder, and last the copy imported into the project. No reader in the code
    /// shows where an imported copy lives; it is taken to be the program's StreamingAssets folder
    /// (inside Application.dataPath), the one folder a build ships as plain files.
    /// </summary>
    public static class DriftCityData
    {
        /// <summary>The mounted install; null until <see cref="Mount"/> has run.</summary>
        public static GameFileSystem Files { get; private set; }

        /// <summary>The first candidate folder that holds Data, as a full path, or null.</summary>
        public static string ResolveGameRoot(string configured)
        {
            foreach (var (folder, source) in Candidates(configured))
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                string full;
                try { full = Path.GetFullPath(folder); }
                catch (Exception) { continue; }
                if (Directory.Exists(Path.Combine(full, "Data"))) return full;
                // A folder someone named on purpose is worth a word when it is passed over; the
                // configured default and the imported copy are often simply not there.
                if (source != null) Debug.LogWarning($"game data: {source} names {full}, which has no Data folder");
            }
            return null;
        }

        /// <summary>Indexes the install at root; later reads see the files as they are now.</summary>
        public static void Mount(string root)
        {
            string imported = ImportedRoot();
            bool isImported = imported != null && string.Equals(Trim(Path.GetFullPath(root)), Trim(imported),
                StringComparison.OrdinalIgnoreCase);
            Files = new GameFileSystem(root, isImported);
        }

        /// <summary>The data is Z-up; Unity is Y-up, so y and z trade places. The swap also turns
        /// the handedness, which is why NifSceneBuilder flips triangle winding.</summary>
        public static Vector3 ToUnity(Vec3 v) => new Vector3(v.X, v.Z, v.Y);

        public static Color ToUnity(Color4 c) => new Color(c.R, c.G, c.B, c.A);

        /// <summary>
        /// A rotation matrix that maps column vectors (M01 is row 0, column 1), in data axes, as a
        /// Unity rotation. A matrix with no rotation in it, like the all-zero one of a default
        /// CityInstance, gives the identity.
        /// </summary>
        public static Quaternion ToUnity(Mat3 m)
        {
            // The same matrix in Unity axes is S·M·S, S swapping y and z: rows and columns 1 and 2
            // trade places.
            float m00 = m.M00, m01 = m.M02, m02 = m.M01;
            float m10 = m.M20, m11 = m.M22, m12 = m.M21;
            float m20 = m.M10, m21 = m.M12, m22 = m.M11;

            // Scale baked into the matrix is divided out of each column, so only the rotation is
            // read below.
            if (!Unit(ref m00, ref m10, ref m20) || !Unit(ref m01, ref m11, ref m21) || !Unit(ref m02, ref m12, ref m22))
                return Quaternion.identity;

            // The largest of w, x, y, z is found first and the others divided by it, which keeps
            // the square root away from zero.
            float w, x, y, z;
            float trace = m00 + m11 + m22;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                w = 0.25f * s; x = (m21 - m12) / s; y = (m02 - m20) / s; z = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
                w = (m21 - m12) / s; x = 0.25f * s; y = (m01 + m10) / s; z = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                float s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
                w = (m02 - m20) / s; x = (m01 + m10) / s; y = 0.25f * s; z = (m12 + m21) / s;
            }
            else
            {
                float s = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
                w = (m10 - m01) / s; x = (m02 + m20) / s; y = (m12 + m21) / s; z = 0.25f * s;
            }
            float length = Mathf.Sqrt(w * w + x * x + y * y + z * z);
            if (!(length > 1e-6f)) return Quaternion.identity;
            return new Quaternion(x / length, y / length, z / length, w / length);
        }

        private static bool Unit(ref float a, ref float b, ref float c)
        {
            float length = Mathf.Sqrt(a * a + b * b + c * c);
            if (!(length > 1e-6f)) return false;
            a /= length; b /= length; c /= length;
            return true;
        }

        // Each candidate comes with what named it, or null when nobody named it on purpose.
        private static IEnumerable<(string folder, string source)> Candidates(string configured)
        {
            // Same scan as the -server flag: a trailing flag without a value is ignored.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], "-gameRoot", StringComparison.OrdinalIgnoreCase))
                    yield return (Unquote(args[i + 1]), "-gameRoot");

            string program = ProgramFolder();
            string list = Path.Combine(program, "gameroot.txt");
            if (File.Exists(list))
            {
                foreach (string line in File.ReadAllLines(list))
                {
                    string folder = Unquote(line);
                    // The first folder in the file counts; blank lines and # notes are skipped.
                    if (folder.Length == 0 || folder.StartsWith("#")) continue;
                    // A relative folder is read from the program's folder, not the working one.
                    yield return (Path.Combine(program, folder), list);
                    break;
                }
            }

            yield return (configured, null);
            yield return (ImportedRoot(), null);
        }

        // The folder of the program, as the code finds servers.txt and events.cfg.
        private static string ProgramFolder()
        {
            string dataPath = Application.dataPath;
            return (string.IsNullOrEmpty(dataPath) ? null : Path.GetDirectoryName(dataPath)) ?? ".";
        }

        private static string ImportedRoot()
        {
            string dataPath = Application.dataPath;
            return string.IsNullOrEmpty(dataPath) ? null : Path.GetFullPath(Path.Combine(dataPath, "StreamingAssets"));
        }

        // Folders are often pasted with quotes, as in the missing-install message.
        private static string Unquote(string s) => (s ?? "").Trim().Trim('"').Trim();

        private static string Trim(string path) => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
