// Stand-in for the Unity engine: Time. The clock is deterministic: every frame lasts the host's
// fixed frame time (Engine.FrameTime), and "real" time is that same unscaled clock, so runs
// repeat exactly. Inside FixedUpdate (and physics callbacks) time and deltaTime are the fixed
// step's, as in the engine.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static double s_DeltaTime;
        internal static double s_UnscaledDeltaTime;
        internal static double s_LevelLoadTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        static float s_TimeScale = 1f;
        static float s_FixedDeltaTime = 0.02f;

        public static float time => (float)(s_InFixedStep ? s_FixedTime : s_Time);

        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : (float)s_DeltaTime;

        public static float unscaledTime => (float)s_UnscaledTime;

        public static float unscaledDeltaTime => (float)s_UnscaledDeltaTime;

        public static float realtimeSinceStartup => (float)s_UnscaledTime;

        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);

        // Every frame has the same length, so the smoothed value is the plain one.
        public static float smoothDeltaTime => (float)s_DeltaTime;

        public static int frameCount => s_FrameCount;

        public static float fixedDeltaTime
        {
            get => s_FixedDeltaTime;
            set => s_FixedDeltaTime = value > 0.0001f ? value : 0.0001f;
        }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        internal static void BeginFrame(float frameTime)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = frameTime;
            s_DeltaTime = (double)frameTime * s_TimeScale;
            s_UnscaledTime += s_UnscaledDeltaTime;
            s_Time += s_DeltaTime;
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_FixedTime = s_DeltaTime = s_UnscaledDeltaTime = s_LevelLoadTime = 0;
            s_FrameCount = 0;
            s_InFixedStep = false;
            s_TimeScale = 1f;
            s_FixedDeltaTime = 0.02f;
        }
    }
}
