// Stand-in for the Unity engine: Screen, Resolution and FullScreenMode. There is no window; the
// screen is a size that SetResolution changes (1920x1080 windowed at start).
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        static int s_Width = 1920;
        static int s_Height = 1080;
        static FullScreenMode s_Mode = FullScreenMode.Windowed;

        /// <summary>
        /// Only SetResolution changes this value here, while Unity reports the real window size,
        /// which also changes when the player resizes the window.
        /// </summary>
        public static int width => s_Width;

        public static int height => s_Height;

        public static FullScreenMode fullScreenMode
        {
            get => s_Mode;
            set => s_Mode = value;
        }

        public static bool fullScreen
        {
            get => s_Mode != FullScreenMode.Windowed;
            set => s_Mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        // What a common desktop monitor offers.
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 800, height = 600 },
            new Resolution { width = 1024, height = 768 },
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1280, height = 1024 },
            new Resolution { width = 1366, height = 768 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = width > 0 ? width : s_Width;
            s_Height = height > 0 ? height : s_Height;
            s_Mode = fullscreenMode;
        }
    }
}
