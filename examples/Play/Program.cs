using System;
using System.IO;
using DriftCity;
using DriftCity.Game;
using UnityEngine;
using UnityEngine.StandIn;

namespace Play
{
    /// <summary>
    /// The engine's part and no more: boots the engine stand-in, builds the scene (a main camera
    /// and the object holding GameFlow), then hands the keyboard and screen to the console device.
    ///   dotnet run --project examples/Play -- -gameRoot stubs/GameData &lt; examples/Play/example.txt
    /// The game reads -gameRoot itself; without it, GameFlow is pointed at stubs/GameData. With
    /// -bootstrap the scene holds the development start (OfflineBootstrap) instead of GameFlow.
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
            // -bootstrap: the development start, a track and a car built from NIFs, in place of the game.
            OfflineBootstrap boot = null;
            if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-bootstrap"))
            {
                boot = new GameObject("Development Start").AddComponent<OfflineBootstrap>();
                boot.GameRoot = DriftCityData.ResolveGameRoot(StandInInstall()) ?? boot.GameRoot;
            }
            else
            {
                var flow = new GameObject("Game").AddComponent<GameFlow>();
                flow.GameRoot = StandInInstall() ?? flow.GameRoot;
            }
            Engine.SceneLoaded();
            ConsoleDevice.Run();
            if (boot) Console.WriteLine($"Development start: the car is at {(boot.Car ? boot.Car.transform.position.ToString() : "none")}");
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
