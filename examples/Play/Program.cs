using System;
using System.IO;
using DriftCity.Game;
using UnityEngine;
using UnityEngine.StandIn;

namespace Play
{
    /// <summary>
    /// The engine's part and no more: boots the engine stand-in, builds the scene (a main camera
    /// and the object holding GameFlow), then hands the keyboard and screen to the console device.
    ///   dotnet run --project examples/Play -- -gameRoot stubs/GameData &lt; examples/Play/example.txt
    /// The game reads -gameRoot itself; without it, GameFlow is pointed at stubs/GameData.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Saves (drivers, settings) go to a fresh folder per run unless the engine's save
            // folder is named, so that piped commands repeat the same run.
            string saves = null;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")))
            {
                saves = Path.Combine(Path.GetTempPath(), "dc-play-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", saves);
                Console.WriteLine("Saves go to a folder of this run only; set UNITY_PERSISTENT_DATA_PATH to keep them.");
            }

            Engine.Boot(typeof(GameFlow).Assembly);
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            var flow = new GameObject("Game").AddComponent<GameFlow>();
            flow.GameRoot = StandInInstall() ?? flow.GameRoot;
            Engine.SceneLoaded();
            ConsoleDevice.Run();
            if (saves != null) try { Directory.Delete(saves, true); } catch (IOException) { }
        }

        // stubs/GameData of the checkout this program was built from or is started in.
        static string StandInInstall()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string install = Path.Combine(dir.FullName, "stubs", "GameData");
                    if (Directory.Exists(install)) return install;
                }
            return null;
        }
    }
}
