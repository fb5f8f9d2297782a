// Stand-in for the Unity engine: Debug. Every line goes to standard output (warnings, errors and
// exceptions marked as such) and to Engine.Logged for hosts and tests that watch the log.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_Lock = new object();

        static void Write(string kind, string prefix, string text)
        {
            // Network threads log too; keep lines whole.
            lock (s_Lock) Console.Out.WriteLine(prefix + text);
            Engine.RaiseLogged(kind, text);
        }

        public static void Log(object message) => Write("Log", "", message?.ToString() ?? "Null");

        public static void LogWarning(object message) => Write("Warning", "Warning: ", message?.ToString() ?? "Null");

        public static void LogError(object message) => Write("Error", "Error: ", message?.ToString() ?? "Null");

        public static void LogException(Exception exception) =>
            Write("Exception", "Exception: ", exception?.ToString() ?? "Null");
    }
}
