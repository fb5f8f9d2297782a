// Stand-in for the Unity engine: the host side (not part of the engine's API). A program or a
// test boots the game assembly, builds its scene objects, then steps frames:
//   Engine.Boot(typeof(GameFlow).Assembly);   // [RuntimeInitializeOnLoadMethod] BeforeSceneLoad
//   new GameObject("Game").AddComponent<GameFlow>();
//   Engine.SceneLoaded();                     // ... AfterSceneLoad
//   Engine.Step(60);
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        static Assembly s_Game;
        static bool s_QuitDone;

        /// <summary>Length of one frame in seconds (unscaled); 1/60 s unless the host sets it.</summary>
        public static float FrameTime { get; set; } = 1f / 60f;

        /// <summary>Set by Application.Quit; the host should stop stepping and call Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Every Debug line as it is written: (kind, text), kind being Log, Warning, Error or Exception.</summary>
        public static event Action<string, string> Logged;

        internal static void RaiseLogged(string kind, string text) => Logged?.Invoke(kind, text);

        /// <summary>Runs the game's start-up methods that come before the scene is loaded.</summary>
        public static void Boot(Assembly game)
        {
            s_Game = game;
            MainThreadContext.Install();
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        /// <summary>Runs the AfterSceneLoad start-up methods, once the host has built its scene objects.</summary>
        public static void SceneLoaded()
        {
            Time.s_LevelLoadTime = Time.s_Time;
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // Static parameterless methods of the game assembly, in declaration (metadata) order.
        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            if (s_Game == null) return;
            Type[] types;
            try
            {
                types = s_Game.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            var methods = new List<MethodInfo>();
            foreach (var t in types.OrderBy(t => t.MetadataToken))
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic |
                                               BindingFlags.DeclaredOnly).OrderBy(m => m.MetadataToken))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != when || m.GetParameters().Length != 0 || m.ContainsGenericParameters)
                        continue;
                    methods.Add(m);
                }
            foreach (var m in methods)
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// <summary>Runs frames; stops early once the game has asked to quit.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !s_QuitDone; i++)
            {
                CoreLoop.RunFrame(FrameTime);
                if (QuitRequested) Quit();
            }
        }

        /// <summary>Ends the run: OnApplicationQuit on every script (once).</summary>
        public static void Quit()
        {
            if (s_QuitDone) return;
            s_QuitDone = true;
            QuitRequested = true;
            CoreLoop.Quit();
        }

        /// <summary>Whether Quit has run.</summary>
        public static bool HasQuit => s_QuitDone;

        /// <summary>Destroys every object (with OnDisable/OnDestroy) and resets the clock, for the next test.</summary>
        public static void Reset()
        {
            CoreScheduler.Clear();
            CoreWorld.Clear();
            CoreScheduler.Clear();
            MainThreadContext.Clear();
            Time.Reset();
            Random.InitState(0);
            InputSystem.InputSystem.StandInReset();
            EventSystems.EventSystem.StandInResetPointer();
            QuitRequested = false;
            s_QuitDone = false;
        }
    }
}
