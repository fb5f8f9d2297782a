/*
 * Plays whole flows in the scene StartGame builds, feeding scripted input through Play. The checks
 * read the text dumps that "screen" commands return, along with the game's static state.
 * StartAtDriverSelect saves the given drivers into consecutive slots and plays through to the
 * driver select dialog; every test but the development start begins there. A dump line gives a
 * control's id, "click" when it is clickable, then its quoted text. Dispose puts
 * CharacterDeletion.Now back on the real clock, because one test moves it two days ahead.
 */
using System;
using System.IO;
using System.Linq;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The flow jobs, each started from the stand-in install as a player starts it: driver slots and
    /// deletion, the first driver's intro, the parking lot, the Esc menu with options, keys and help,
    /// the HUD with its bars and maps, the development start.
    /// </summary>
    public class FlowJobTests : GameTest
    {
        public override void Dispose()
        {
            CharacterDeletion.Now = () => DateTime.UtcNow;
            base.Dispose();
        }

        [Fact]
        public void EitherOfTwoDriversIsSelectedAndEntered()
        {
            StartAtDriverSelect(Driver("Tester"), Driver("Second"));

            // Clicking the second cover picks that driver; "wait 60" gives the entry time to reach
            // the parking lot.
            string select = Play("click ID_SELECT_CHARACTER2_COVER", "screen", "click ID_SELECT_CHARACTER_ENTER", "wait 60");
            Assert.Contains("ID_SELECT_CHARACTER1_NAME_SMALL  \"Tester\"", select);
            Assert.Contains("ID_SELECT_CHARACTER2_NAME  \"Second\"", select);
            // Slots are zero-based, so the second driver saved is slot 1.
            Assert.Equal(("Second", 1), (PlayerProfile.Current.Name, PlayerProfile.Slot));
            Assert.True(GameFlow.Instance.InParkingLot);
        }

        [Fact]
        public void DriverIsMarkedForDeletionByItsTypedNameCancelledAndDeletedAtTheDeadline()
        {
            StartAtDriverSelect(Driver("Tester"));

            // The name must match case and all.
            Play("click ID_SELECT_CHARACTER1_DEL_BTN", "type ID_MSGBOX_TYPE1_TEXT tester", "click ID_MSGBOX_TYPE1_DELETE");
            // Lower-case "tester" does not match the saved name, so nothing is marked.
            Assert.False(CharacterDeletion.Marked(0));
            string marked = Play("click ID_SELECT_CHARACTER1_DEL_BTN", "type ID_MSGBOX_TYPE1_TEXT Tester",
                "click ID_MSGBOX_TYPE1_DELETE", "screen");
            Assert.True(CharacterDeletion.Marked(0));
            // A newly marked driver shows one day left before deletion.
            Assert.Contains("ID_SELECT_CHARACTER1_TIME  \"1 Day(s)\"", marked);

            Play("click ID_SELECT_CHARACTER1_DEL_CANCEL", "click ID_POPUP_YES");
            Assert.False(CharacterDeletion.Marked(0));

            Play("click ID_SELECT_CHARACTER1_DEL_BTN", "type ID_MSGBOX_TYPE1_TEXT Tester", "click ID_MSGBOX_TYPE1_DELETE");
            // Moving the clock two days ahead passes the one-day deadline, and within the next 70
            // steps the confirmation naming the driver must appear.
            CharacterDeletion.Now = () => DateTime.UtcNow.AddDays(2);
            string asked = Play("wait 70", "screen", "click ID_POPUP_YES");
            Assert.Contains("Are you sure you want to delete this ID : Tester ?", asked);
            // Once confirmed, slot 0 holds no profile and its mark is cleared too.
            Assert.Null(PlayerProfile.Peek(0));
            Assert.False(CharacterDeletion.Marked(0));
        }

        [Fact]
        public void FirstDriverSeesTheIntroThenIsCreatedWithTheChosenCarAndPaint()
        {
            StartAtDriverSelect();

            // The intro's three screens are dumped after 1010, 220 and 120 more steps, and Escape
            // skips the rest. Enter is pressed before any name is typed, and the dumps must then
            // hold the name-rule popup. One SELCARNEXT click gives vehicle 2, and COLORCHECK2
            // gives colour 1.
            string intro = Play("click ID_CREATE_CHARACTER_ENTER", "wait 1010", "screen", "wait 220", "screen", "wait 120", "screen", "key Escape",
                "click ID_CHARCREATESELECT_BG_NEXT", "screen", "key Enter", "type ID_CREATECHARACTER_NEW_NAMEINPUT Tester",
                "click ID_CHARCREATESELECT_BG_NEXT", "click ID_CREATECAR_NEW_SELCARNEXT", "screen", "click ID_CREATECAR_NEW_COLORCHECK2",
                "click ID_CREATECAR_NEW_NEXT", "wait 60");
            Assert.Contains("Intro_01  \"Stand-in intro: Esc, Space or Enter skips it.\"", intro);
            Assert.Contains("Intro_02  \"Stand-in intro, second line: the city is waiting for you.\"", intro);
            Assert.Contains("Intro_03  \"Stand-in intro, third line: your first car is waiting too.\"", intro);
            // The starters are the cars open at level 1: past the Box Two the list wraps to the Box One.
            Assert.Contains("ID_CREATECAR_NEW_NAMEPOSNEXT  \"Box One\"", intro);
            Assert.Contains("ID_POPUP_TEXT  \"Driver names are 2-16 letters, digits, _ or -.\"", intro);
            var made = PlayerProfile.Current;
            Assert.Equal(("Tester", 2, 1, true), (made.Name, made.Cars[0].VehicleIndex, made.Cars[0].Color, made.Apprentice));
            Assert.True(GameFlow.Instance.InParkingLot);
        }

        [Fact]
        public void IntroPlaysOnlyBeforeTheVeryFirstDriver()
        {
            StartAtDriverSelect(Driver("Tester"));

            // With a driver already saved, creating in slot 2 goes straight to dialog 140000 and
            // no intro line appears.
            string create = Play("click ID_SELECT_CHARACTER2_CREATE_LICENSE", "screen");
            Assert.Contains("[Dialog 140000 CREATECHARACTER_NEW]", create);
            Assert.DoesNotContain("Intro_01", create);
        }

        [Fact]
        public void HoldingTheAcceleratorFromTheArrivalTakesAVeteranDownToB1AndUpAgain()
        {
            // Level 31 meets the B1 limit, and the fixed random seed keeps the drive the same on
            // every run.
            StartAtDriverSelect(Driver("Veteran", 31));
            UnityEngine.Random.InitState(0);
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60");
            var lot = ParkingLotStage.Current;
            Assert.Equal(0, lot.Floor);

            // 560 steps of held throttle carry the car from the arrival point down onto B1.
            Play("hold UpArrow", "wait 560");
            Assert.Equal(1, lot.Floor);
            // M opens the map and a second M shuts it; on B1 the dump shows dialog 580000.
            Assert.Contains("[Dialog 580000", Play("key M", "screen", "key M"));
            // On B1 the way up lies further along the same line.
            Play("wait 120", "release UpArrow");
            // Back on floor 0, the lot's map dialog is 570000.
            Assert.Equal((0, 570000), (lot.Floor, lot.MapDialog));
        }

        [Fact]
        public void LotZonesRefuseTheLowLevelAndTheApprenticeAndTheExitOpensTheGates()
        {
            StartAtDriverSelect(Driver("Rookie", 5), Apprentice("Learner"));
            var flow = GameFlow.Instance;
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60");
            var lot = ParkingLotStage.Current;

            // B1 takes level 31 and up: the car is put back where it came from.
            string refused = DriveInto(lot, ParkingLotStage.Area.B1);
            Assert.Contains("Entry is limited to Level 31 or higher users.", refused);
            Assert.Equal((0, ParkingLotStage.Area.None), (lot.Floor, lot.CurrentArea));

            // The exit opens the gate select; a city not open yet is refused and the gates stay.
            string gates = DriveInto(lot, ParkingLotStage.Area.Exit) + Play("click ID_SELGATE_MAIN_BTN2ND", "screen");
            Assert.Contains("ID_SELGATE_MAIN_BTN1ST  click  \"Gate 1 - Moon Palace\"", gates);
            Assert.Contains("ID_SELGATE_MAIN_STATUS1ST  \"Few\"", gates);
            Assert.Contains("This city is not open to you yet.", gates);
            // Gate 1 accepts the level 5 driver, and 60 steps bring the city in.
            Play("click ID_POPUP_OK", "click ID_SELGATE_MAIN_BTN1ST", "wait 60");
            Assert.True(flow.InCity);
            Assert.Equal("moonpalace", flow.City);

            // An apprentice on the tutorial car is turned away from every zone but the battle zone.
            Play("key Escape", "click ID_QUIT_CHARSEL", "click ID_SELECT_CHARACTER2_COVER", "click ID_SELECT_CHARACTER_ENTER", "wait 60");
            Assert.Contains("Finish the driving lesson first.", DriveInto(ParkingLotStage.Current, ParkingLotStage.Area.Garage));
        }

        [Fact]
        public void EscMenuOpensOptionsWhereTheReboundEscKeyOpensItThenHelp()
        {
            StartAtDriverSelect(Driver("Tester"));
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "key Escape");
            // Find's result is used as a bool here: true while dialog 4040000 is open.
            Assert.True(UiManager.Instance.Find(4040000));

            // The input tab's device list opens the key editor; the next key pressed is bound. The
            // music slider clicked in its middle sets the music volume to half.
            string editor = Play("click ID_QUIT_OPTION", "click ID_OPTIONBASE_TAB_INPUT", "click ID_OPTION_GAME_COMBO",
                "click row 0", "click ID_OPTION_CONTROLLER_KEY_ESC", "key F11", "screen",
                "click ID_OPTION_CONTROLLER_APPLY", "click ID_OPTIONBASE_TAB_AUDIO", "click ID_OPTION_AUDIO_SLIDER_BGM",
                "click ID_OPTIONBASE_APPLY");
            // F11 now replaces Escape: the later Escape leaves the menu shut while F11 opens it.
            // The options file holds the new key and the music volume at half, written with three
            // decimals.
            Assert.Contains("ID_OPTION_CONTROLLER_TEXT_ESC  \"F11\"", editor);
            Assert.Contains("KeyESC=F11", File.ReadAllText(GameOptions.FilePath));
            Assert.Contains("MusicVol=0.500", File.ReadAllText(GameOptions.FilePath));
            Assert.False(OriginalMenus.IsOpen);
            Play("key Escape");
            Assert.Null(UiManager.Instance.Find(4040000));

            string help = Play("key F11", "click ID_QUIT_HELP", "screen", "click ID_HELPADV_NEXT", "screen");
            Assert.True(HelpWindow.IsOpen);
            Assert.Contains("ID_HELPADV_CHAPTER  \"Driving\"", help);
            Assert.Contains("Shift drifts and Ctrl fires the booster", help);
            Assert.Contains("ID_HELPADV_CHAPTER  \"Changing cars\"", help);
        }

        [Fact]
        public void ClassicOptionsCancelPutsBackWhatChangedSinceTheyOpened()
        {
            StartAtDriverSelect(Driver("Tester"));
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60");
            // MainUIType 0 selects the classic options dialog, whose controls are the TABBTN and
            // CHK ones used below.
            GameOptions.MainUIType = 0;

            Play("key Escape", "click ID_QUIT_OPTION", "click ID_OPTION_TABBTN_AUDIO", "click ID_OPTION_CHK_MUTE");
            Assert.False(GameOptions.SoundEnable);
            // Cancel undoes the mute, and reloading the file shows the mute was never written.
            Play("click ID_OPTION_CANCEL");

            Assert.True(GameOptions.SoundEnable);
            Assert.False(OriginalMenus.IsOpen);
            Assert.Equal(-1, OriginalMenus.ClassicTabShown);
            GameOptions.Load();
            Assert.True(GameOptions.SoundEnable);
            Assert.Equal(0, GameOptions.MainUIType);

            // The detail dialog's cancel also puts back the texture switch, which the options don't store.
            TextureLibrary.UseEnhanced = false;
            Play("key Escape", "click ID_QUIT_OPTION", "click ID_OPTION_TABBTN_VIDEO", "click ID_OPTION_BTN_VIDEOADV", "click ID_VIDEOADV_SLIDE_CAR");
            // The car slider turns enhanced textures on at once, before any apply, and cancel
            // turns them back off.
            Assert.True(TextureLibrary.UseEnhanced);
            Play("click ID_VIDEOADV_CANCEL");
            Assert.False(TextureLibrary.UseEnhanced);
        }

        [Fact]
        public void BarHotkeysClickTheirButtonsAndTheOptionSwapsToTheBasicBarWithItsNotebook()
        {
            StartAtDriverSelect(Driver("Tester"));
            // F4 clicks the shop button, whose caption names that key, and the shop list opens.
            string hud = Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "screen", "key F4", "screen");
            Assert.Contains("ID_MAINBUTTON_ADV_SHOP  click  \"Shop (F4)\"", hud);
            Assert.Contains("[List: Shops]", hud);
            // Escape closes the shop list; F2 then opens the driver's info panel with the name.
            Assert.Contains("ID_USERINFO_NAME  \"Tester\"", Play("key Escape", "key F2", "screen"));

            // Row 0 of the main UI combo picks the basic bar, dialog 3020000 in place of 3010000,
            // and 40 steps let the bar swap before the notebook is clicked.
            string basic = Play("key Escape", "key Escape", "click ID_QUIT_OPTION", "click ID_OPTIONBASE_TAB_VIDEO",
                "click ID_OPTION_VIDEO_MAINUI", "click row 0", "click ID_OPTIONBASE_APPLY", "wait 40",
                "click ID_MAINBUTTON_NOTEBOOK", "screen");
            Assert.Contains("[Dialog 3020000 MAINBUTTON]", basic);
            Assert.DoesNotContain("[Dialog 3010000", basic);
            Assert.Contains("ID_NOTEBOOK_COUPONBOOK  click", basic);
            Assert.True(Notebook.IsOpen);
        }

        [Fact]
        public void BarHotkeysWaitWhileAMenuIsOpen()
        {
            StartAtDriverSelect(Driver("Tester"));
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "key Escape");

            // While the Esc menu is open, F4 does not open the shop list.
            Assert.DoesNotContain("[List: Shops]", Play("key F4", "screen"));
        }

        [Fact]
        public void CityTravelThenTheMinimapsWorldMapAutoDrivesToTheClickedSpot()
        {
            StartAtDriverSelect(Driver("Tester"));
            var flow = GameFlow.Instance;
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "key C", "click Button Travel#1", "wait 60");
            Assert.Equal((true, "moonpalace"), (flow.InCity, flow.City));

            // Clicking the map region asks for confirmation. Yes starts AutoDrive and closes
            // dialog 480000, and the destination is the clicked spot.
            Play("click ID_MINIMAP_BUTTON_ENTIREMAP", "click ID_VIEWMAP_MP_MAPREGION", "click ID_POPUP_YES");
            var drive = AutoDrive.Active;
            Assert.NotNull(drive);
            Assert.False(UiManager.Instance.Find(480000));
            Vector3 spot = drive.Destination, start = flow.PlayerCar.transform.position;
            Assert.Equal((-43.5f, -699.5f), (spot.x, spot.z));
            Play("wait 120");
            // After 120 steps the car must be more than 5 m nearer the spot than where it started.
            Assert.True(Vector3.Distance(flow.PlayerCar.transform.position, spot) < Vector3.Distance(start, spot) - 5f);
        }

        [Fact]
        public void DriverOfLevel14TravelsToKoinoniaDrivesThereAndTravelsBack()
        {
            StartAtDriverSelect(Driver("Tester", 14));
            var flow = GameFlow.Instance;
            // Travel#2 takes this level 14 driver to the second city, and the profile's City
            // follows the move.
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "key C", "click Button Travel#2", "wait 60");
            Assert.Equal((true, "koinonia", "koinonia"), (flow.InCity, flow.City, PlayerProfile.Current.City));

            Vector3 start = flow.PlayerCar.transform.position;
            Play("hold UpArrow", "wait 120", "release UpArrow");
            // The car must move more than 20 m while staying within 1.5 m of its start height, so
            // it kept to the road surface.
            Assert.True(Vector3.Distance(flow.PlayerCar.transform.position, start) > 20f);
            Assert.True(Mathf.Abs(flow.PlayerCar.transform.position.y - start.y) < 1.5f);

            Play("key C", "click Button Travel#1", "wait 60");
            Assert.Equal((true, "moonpalace"), (flow.InCity, flow.City));
        }

        [Fact]
        public void CarAudioComesUpWithTheHudSkipsToTheNextTrackAndTheBasicBarsButtonReopensIt()
        {
            StartAtDriverSelect(Driver("Tester"));
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "key C", "click Button Travel#1", "wait 60");
            // The city plays one of Moon Palace's tracks; Next plays the one after it in the game's list (music.txt).
            var audio = CarAudio.Instance;
            Assert.StartsWith("Moon Palace ", audio.Title);
            int track = audio.Track;

            string next = Play("click ID_CARAUDIO_NEXT", "screen");
            // Next wraps at the end of the playlist: from the last track it goes back to index 0.
            Assert.Equal((track + 1) % audio.Playlist.Count, audio.Track);
            Assert.Contains($"ID_CARAUDIO_TITLE_TEXT  \"{CarAudio.SongTitle(audio.Playlist[audio.Track])}\"", next);
            string mine = Play("click ID_CARAUDIO_AUDIOCHANNEL", "click ID_CARAUDIO_CH_MYMP3", "screen");
            // The MP3 channel with an empty BGM folder shows this message in place of a track
            // title.
            Assert.Contains("ID_CARAUDIO_TITLE  \"There are no MP3 files in the BGM folder.\"", mine);

            Play("click ID_CARAUDIO_CLOSE", "key Escape", "click ID_QUIT_OPTION", "click ID_OPTIONBASE_TAB_VIDEO",
                "click ID_OPTION_VIDEO_MAINUI", "click row 0", "click ID_OPTIONBASE_APPLY", "wait 40");
            // After the switch to the basic bar, the closed audio stays hidden until the bar's own
            // button reopens it.
            Assert.False(CarAudio.Visible);
            Play("click ID_MAINBUTTON_CARAUDIO_OPEN");
            Assert.True(CarAudio.Visible);
        }

        [Fact]
        public void BackInTheCityFromTheLotTheStationsHaveOnePanel()
        {
            StartAtDriverSelect(Driver("Tester"));
            // Lot to city, back to the lot with Go, then to the city again; the second city entry
            // must leave exactly one StationPanel.
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "key C", "click Button Travel#1", "wait 60",
                "key C", "click Button Go", "wait 60", "key C", "click Button Travel#1", "wait 60");

            Assert.True(GameFlow.Instance.InCity);
            Assert.Single(UnityEngine.Object.FindObjectsByType<StationPanel>(FindObjectsSortMode.None));
        }

        [Fact]
        public void DevelopmentStartBuildsTheTrackAndADrivableCarFromTheInstallsNifs()
        {
            // The development start runs OfflineBootstrap directly on a copy of the install, with
            // no driver select. The check below expects the bootstrap to put a ChaseCamera on the
            // camera tagged MainCamera.
            CopyStandInInstall();
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            var boot = new GameObject("Start").AddComponent<OfflineBootstrap>();
            boot.GameRoot = Root;

            // A single step runs the bootstrap's setup, which builds the track and the car.
            Engine.Step();
            var car = boot.Car;
            Assert.NotNull(car);
            // Count(w => w) counts only the entries that are live Unity objects, so all four
            // wheels and visuals must exist.
            Assert.Equal(4, car.Wheels.Count(w => w));
            Assert.Equal(4, car.WheelVisuals.Count(w => w));
            Assert.Same(car.transform, cam.GetComponent<ChaseCamera>().Target);
            // Dropped 1 m over the ground under the start marker.
            Assert.Equal((0f, 1f, -60f), (car.transform.position.x, car.transform.position.y, car.transform.position.z));
            Play("wait 60", "hold UpArrow", "wait 120", "release UpArrow");
            Assert.True(car.transform.position.z > -50f);
            // A dot product above 0.99 keeps the car's up within about 8 degrees of world up, so
            // it stayed on its wheels after driving.
            Assert.True(Vector3.Dot(car.transform.up, Vector3.up) > 0.99f);
        }

        // ---- support ----------------------------------------------------------

        private static PlayerProfile Driver(string name, int level = 1) =>
            new PlayerProfile { Name = name, Level = level, Created = "2026.01.02", Cars = { new OwnedCar { VehicleIndex = 1 } } };

        // A new driver, still on the tutorial car.
        private static PlayerProfile Apprentice(string name)
        {
            var p = Driver(name);
            p.Apprentice = true;
            return p;
        }

        /// <summary>
        /// The scene examples/Play builds on a copy of the stand-in install, with the given drivers
        /// saved in slots 1, 2, ..., played up to the driver select.
        /// </summary>
        private void StartAtDriverSelect(params PlayerProfile[] drivers)
        {
            // Save writes to the current Slot, so driver i lands in slot i; the slot is then set
            // back to 0 before the game starts.
            for (int i = 0; i < drivers.Length; i++)
            {
                PlayerProfile.Slot = i;
                drivers[i].Save();
            }
            PlayerProfile.Slot = 0;
            StartGame();
            // Enter, then row 1 of the server list and its next button, lead to dialog 4140000,
            // which must be open before the test goes on.
            Play("key Enter", "click row1", "click ID_SELECETSERVER_LIST_NEXT");
            Assert.True(UiManager.Instance.Find(4140000));
        }

        // Puts the car down inside the zone of the lot's current level, as driving into it does.
        private static string DriveInto(ParkingLotStage lot, ParkingLotStage.Area area)
        {
            // PointIn gives a point inside the area on the lot's current floor, and one metre up
            // places the car above the ground. Ten steps let the zone respond before the screen is
            // dumped.
            MoveTo(lot.Car, lot.PointIn(area).Value + Vector3.up);
            return Play("wait 10", "screen");
        }
    }
}
