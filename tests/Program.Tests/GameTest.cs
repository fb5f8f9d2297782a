using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

// The engine stand-in and the game keep their world in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>
    /// Base of the tests that run game code: a clean engine world, a fresh save folder for
    /// PlayerPrefs and profiles, no tables cached from another test's install, and a temporary
    /// install to write game files into.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>The install folder; its Data folder is where the game reads from.</summary>
        protected readonly string Root;
        private readonly string saves;

        protected GameTest()
        {
            Engine.Reset();
            ClearGameCaches();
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
            ClearGameCaches();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Drops what the game keeps in statics for the whole process: tables, layout and held keys.</summary>
        private static void ClearGameCaches()
        {
            InputSystem.StandInReset();
            UiAssets.Clear();
            Forget(typeof(GameTables), "<PlayerCars>k__BackingField", "globalText", "tireFiles", "tireInfos", "trafficWheels", "aiDrivers");
            GameTables.TrafficModels.Clear();
            GameTables.Huvs.Clear();
            GameTables.BossHuvs.Clear();
            Forget(typeof(ShopData), "grades");
            Forget(typeof(PartsCatalog), "byId", "all", "sold");
            Forget(typeof(QuestTracker), "quests");
            Forget(typeof(RaceMission), "tracks");
            Forget(typeof(AdvancedDealer), "rows");
            Forget(typeof(CouponBook), "rows");
            Forget(typeof(Licences), "all");
            ((IDictionary)typeof(MissionPosts).GetField("byCity", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        }

        private static void Forget(Type type, params string[] fields)
        {
            foreach (var f in fields) type.GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }
    }
}
