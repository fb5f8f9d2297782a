namespace DriftCity.UI
{
    /// <summary>Every window in the game asks for its feedback sound through here.</summary>
    public static class UiSounds
    {
        /// <summary>A positive confirmation.</summary>
        public static void Click() => AudioLibrary.PlaySfx("sfx/SID_CLICK_YES", AudioLibrary.UiVolume);

        /// <summary>A refused or cancelled one.</summary>
        public static void Cancel() => AudioLibrary.PlaySfx("sfx/SID_CLICK_NO", AudioLibrary.UiVolume);
    }
}
