// Stand-in for the Unity engine: QualitySettings and SystemInfo. Nothing is rendered, so they
// only keep the values the game sets; the quality levels are the engine's default six.
namespace UnityEngine
{
    public static class QualitySettings
    {
        static int s_Level = 3;

        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index >= 0 && index < names.Length) s_Level = index;
        }

        public static int antiAliasing { get; set; }

        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;

        public static float shadowDistance { get; set; } = 150f;
    }

    public static class SystemInfo
    {
        // The stand-in draws nothing, so every render texture format is as good as any other.
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
