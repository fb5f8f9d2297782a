/*
 * Checks the popup dialog and the music volume round trip against a popup layout written into the
 * game's UI files. Before each test the constructor writes that layout, mounts the files and
 * ensures the UI manager. The popup tests open UiPopup, answer it with a key tap or a click, then
 * step the engine before checking the callback and the view. The audio test saves a volume through
 * GameOptions, loads it back and checks the playing source. It then resets the shared static audio
 * state in a finally block.
 */
using System.IO;
using System.Linq;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    public class PopupAudioTests : GameTest
    {
        // The popup dialog as UiPopup's header defines it: Enter (13) on OK, YES and ACCEPT,
        // Backspace (8) on CLOSE, NO, DENY and CANCEL.
        private const string PopupLayout =
            "<DIALOG C=\"900\" E=\"popup\">" +
            "<CONTROL B=\"1\" E=\"ID_POPUP_TEXT\"><INFO SZ1=\"200,40\" T1=\"\"/><NATION A=\"1\" H=\"10,10\"/></CONTROL>" +
            "<CONTROL B=\"2\" E=\"ID_POPUP_OK\"><INFO SZ1=\"60,20\"/><NATION A=\"2\" H=\"10,60\" J=\"13\"/></CONTROL>" +
            "<CONTROL B=\"3\" E=\"ID_POPUP_YES\"><INFO SZ1=\"60,20\"/><NATION A=\"2\" H=\"10,60\" J=\"13\"/></CONTROL>" +
            "<CONTROL B=\"4\" E=\"ID_POPUP_ACCEPT\"><INFO SZ1=\"60,20\"/><NATION A=\"2\" H=\"10,60\" J=\"13\"/></CONTROL>" +
            "<CONTROL B=\"5\" E=\"ID_POPUP_CLOSE\"><INFO SZ1=\"60,20\"/><NATION A=\"2\" H=\"80,60\" J=\"8\"/></CONTROL>" +
            "<CONTROL B=\"6\" E=\"ID_POPUP_NO\"><INFO SZ1=\"60,20\"/><NATION A=\"2\" H=\"80,60\" J=\"8\"/></CONTROL>" +
            "<CONTROL B=\"7\" E=\"ID_POPUP_DENY\"><INFO SZ1=\"60,20\"/><NATION A=\"2\" H=\"80,60\" J=\"8\"/></CONTROL>" +
            "<CONTROL B=\"8\" E=\"ID_POPUP_CANCEL\"><INFO SZ1=\"60,20\"/><NATION A=\"2\" H=\"80,60\" J=\"8\"/></CONTROL>" +
            "</DIALOG>";

        public PopupAudioTests()
        {
            // The layout is written before Mount, and UiManager.Ensure runs last, so the dialog
            // file is in place when the files are mounted and the manager starts.
            Write("GameUI\\game.nui", PopupLayout);
            Mount();
            UiManager.Ensure();
        }

        [Fact]
        public void MessagePopupShowsItsTextAndClosesOnEnter()
        {
            // The callback flips this flag, so the assert after the key tap tells whether closing
            // the popup ran it.
            bool closed = false;
            UiPopup.Message("Saved.", () => closed = true);

            // Single fails the test if the message opened any view besides the one popup.
            var view = UiManager.Instance.OpenViews.Single();
            Assert.Equal("Saved.", view.Control("ID_POPUP_TEXT").GetComponentInChildren<Text>().text);
            Assert.True(UiPopup.IsOpen);

            // The layout binds Enter to OK; the engine then gets two steps before the close is
            // checked.
            InputSystem.StandInTap(Key.Enter);
            Engine.Step(2);

            Assert.True(closed);
            Assert.False(UiPopup.IsOpen);
            // UnityEngine.Object overloads ==, so a destroyed view compares equal to null; this
            // checks the view was destroyed, not merely hidden.
            Assert.True(view == null);
        }

        [Fact]
        public void YesNoPopupHandsTheClickedIdToItsCallback()
        {
            string answer = null;
            var view = UiPopup.Show("Sell it?", id => answer = id);

            // The yes/no popup is expected to hide OK, and its callback gets the clicked control's
            // id as a string.
            Assert.False(view.Control("ID_POPUP_OK").gameObject.activeSelf);
            Click(view, "ID_POPUP_NO");
            Engine.Step();

            Assert.Equal("ID_POPUP_NO", answer);
            Assert.False(UiPopup.IsOpen);
        }

        [Fact]
        public void MusicVolumeSavedThroughOptionsIsAppliedAfterLoadingAgain()
        {
            // Two MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz) of silence, 417 bytes each.
            var frames = new byte[834];
            // The loop writes the same four header bytes at offsets 0 and 417, the start of each
            // frame, and leaves every other byte zero.
            for (int f = 0; f < frames.Length; f += 417) { frames[f] = 0xFF; frames[f + 1] = 0xFB; frames[f + 2] = 0x90; frames[f + 3] = 0xC0; }
            Write("sound\\bgm\\lot.mp3", frames);
            Mount();
            // Points the options file into the test's own root; the finally block clears the
            // override again.
            GameOptions.PathOverride = Path.Combine(Root, "saves", "goption.ini");
            try
            {
                GameOptions.LoadAndApply();
                GameOptions.MusicVol = 0.55f;
                GameOptions.ApplyAudio();
                GameOptions.Save();
                // 0.3 overwrites the value in memory, so the assert after LoadVolumes can only
                // pass if 0.55 came back from the saved file.
                AudioLibrary.MusicVolume = 0.3f;

                // Loading again in the order GameFlow.Start does.
                AudioLibrary.LoadVolumes();
                Assert.Equal(0.55f, AudioLibrary.MusicVolume, 3);
                GameOptions.LoadAndApply();
                AudioLibrary.PlayMusic(null, "bgm/lot.mp3");

                // FindObjectsByType with no sorting returns every active AudioSource; Single
                // requires exactly one of them to hold the current music clip.
                var source = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                    .Single(s => s.clip == AudioLibrary.CurrentMusic);
                Assert.True(source.isPlaying);
                Assert.Equal(0.55f, source.volume, 3);
            }
            finally
            {
                // Static audio and option state outlives a test, so every field is set back here
                // whether or not the asserts passed, and ApplySoundOn pushes the restored switch
                // out.
                GameOptions.PathOverride = null;
                AudioLibrary.StopMusic();
                AudioLibrary.SoundOn = true;
                AudioLibrary.MusicVolume = 0.3f;
                AudioLibrary.SfxVolume = 1f;
                AudioLibrary.EngineVolume = 0.8f;
                AudioLibrary.UiVolume = 0.4f;
                AudioLibrary.ApplySoundOn();
                // The static property is reached by reflection (null target) and cleared, so the
                // next test doesn't start with this test's track remembered.
                typeof(AudioLibrary).GetProperty("LastGameMusic").SetValue(null, null);
            }
        }
    }
}
