using System;
using System.IO;
using System.Text;
using DriftCity;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The engine stand-in and the game keep their world in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>
    /// Base of the tests that run game code: a clean engine world, a fresh save folder for
    /// PlayerPrefs and profiles, and a temporary install to write game files into.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>The install folder; its Data folder is where the game reads from.</summary>
        protected readonly string Root;
        private readonly string saves;

        protected GameTest()
        {
            Engine.Reset();
            Root = Path.Combine(Path.GetTempPath(), "dc-test-" + Guid.NewGuid().ToString("N"));
            saves = Path.Combine(Root, "saves");
            Directory.CreateDirectory(Path.Combine(Root, "Data"));
            Directory.CreateDirectory(saves);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", saves);
            PlayerPrefs.StandInReload();
        }

        /// <summary>The repository's stand-in install (stubs/GameData), found above the test binaries.</summary>
        protected static string StandInInstall
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "GameData"))) dir = dir.Parent;
                return dir == null ? null : Path.Combine(dir.FullName, "stubs", "GameData");
            }
        }

        /// <summary>Copies the stand-in install into this test's install folder.</summary>
        protected void CopyStandInInstall()
        {
            string from = StandInInstall;
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Root, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
        }

        /// <summary>Writes a file under Data, by a client-style path ("init\\a.xlt").</summary>
        protected void Write(string dataPath, byte[] bytes)
        {
            string path = Path.Combine(Root, "Data", dataPath.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        protected void Write(string dataPath, string text) => Write(dataPath, Encoding.UTF8.GetBytes(text));

        /// <summary>Mounts the install, as GameFlow.Start does, and drops the cached layout.</summary>
        protected void Mount()
        {
            DriftCityData.Mount(Root);
            UiAssets.Clear();
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
