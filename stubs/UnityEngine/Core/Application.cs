// Stand-in for the Unity engine: Application. Always "playing", headless (batch mode) and not the
// editor. persistentDataPath comes from the UNITY_PERSISTENT_DATA_PATH environment variable (or a
// folder under the system temp folder); dataPath from UNITY_DATA_PATH (or a "Data" folder beside
// the program).
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        // Read on every call, so that a test can point it elsewhere between runs.
        public static string persistentDataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Path.GetTempPath(), "UnityStandIn", "persistent");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string dataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
                return string.IsNullOrEmpty(p) ? Path.Combine(AppContext.BaseDirectory, "Data") : p;
            }
        }

        public static bool isPlaying => true;

        public static bool isBatchMode => true;

        public static bool isEditor => false;

        /// <summary>Asks the host to end the run after the current frame (see Engine.QuitRequested).</summary>
        public static void Quit() => Engine.QuitRequested = true;
    }
}
