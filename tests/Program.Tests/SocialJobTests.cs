/*
 * Drives the offline branches of the social and PvP features end to end. Each test either boots
 * the game and plays scripted clicks through the login into the lot or city, or copies and mounts
 * the install and calls the static managers directly. It then checks the displayed text, the
 * profile and the JSON social store written to disk. The constructor sets a shared current
 * profile, and Dispose resets every static manager so no state leaks into the next test. Answer
 * reads and dismisses only the topmost message box, so a test that expects several messages must
 * take them in the order the code raises them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Program.Tests.TestFiles;

namespace Program.Tests
{
    /// <summary>The social and PvP jobs on their offline branches, driven as the player reaches them.</summary>
    public class SocialJobTests : GameTest
    {
        /// <summary>
        /// Runs before every test, since xUnit builds a fresh instance each time. Tests that use
        /// Install act on this profile. Tests that enter the lot or city go on with the driver they
        /// enter.
        /// </summary>
        public SocialJobTests()
        {
            GlobalText();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30, Mito = 5000 };
        }

        /// <summary>
        /// The managers hold static state that outlives the test instance, so each one the tests
        /// touch is reset before the base teardown. A manager left out here would carry its
        /// windows, lists or store into the next test.
        /// </summary>
        public override void Dispose()
        {
            PvpLobby.CloseAll();
            Community.Close();
            Mail.ResetAll();
            Teams.ResetAll();
            PartyWindow.ResetAll();
            Friends.List.Clear();
            SocialStore.Reset();
            base.Dispose();
        }

        // ---- 46: own driver card ----------------------------------------------------

        [Fact]
        public void MyInfoButtonShowsTheOwnCardWithTheStoredCrew()
        {
            UseStandInInstall();
            // The crew is saved before the menu opens, so the card has to find it in the stored
            // data rather than in an in-memory object.
            SocialStore.Current.MyCrew = new SocialStore.Crew { Name = "Drifters", Mark = 2 };
            SocialStore.Current.Save();

            Menus.MyInfo();

            var card = DriverInfoScreen.OwnView;
            Assert.Equal("Tester", TextOf(card, "ID_USERINFO_NAME"));
            // The expected Mito text is formatted with the same "N0" pattern and culture as the
            // card, so thousands separators match on any machine.
            Assert.Equal(5000L.ToString("N0"), TextOf(card, "ID_USERINFO_MITO"));
            // Offline the crew comes from the driver's social store, with no ladder class yet.
            Assert.Equal("Drifters", TextOf(card, "ID_USERINFO_RACINGTEAM"));
            Assert.Equal("-", TextOf(card, "ID_USERINFO_LADDERRECORD"));
        }

        // ---- 48: community panel, friends and notes -------------------------------------

        [Fact]
        public void CommunityButtonOpensOnTheWelcomeNoteWhoseGiftPaysOnce()
        {
            EnterLot(Driver(30));

            // The screen is captured right after the panel opens, so the returned text shows its
            // first state. The clicks after it open the welcome note and take its gift.
            string notes = Play("click ID_MAINBUTTON_ADV_COMM", "screen", "click ID_NOTE_BTN00", "click click", "click click");

            // A fresh driver's only note is unread, so the panel opens on the notes.
            Assert.Contains("ID_NOTE_SENDER00  \"Drift City\"", notes);
            var p = PlayerProfile.Current;
            Assert.Equal(5000 + 1000, p.Mito);
            // Reading the store back from disk shows the payout was persisted: status "R" and the
            // note's Mito set to 0, so opening it again pays nothing.
            var saved = JsonUtility.FromJson<SocialStore>(File.ReadAllText(SocialStore.PathFor(p))).Notes.Single();
            Assert.Equal(("R", 0L), (saved.Status, saved.Mito));
        }

        [Fact]
        public void OfflineFriendsTakeTheRosterSpellingAndAnUnblockedDriverLeavesBothLists()
        {
            Install();

            // Add looks the name up in the roster: "rio" is stored with the roster's spelling
            // "Rio". "Bob" is not listed, so he raises a message box that Answer reads and closes.
            Friends.Add("rio");
            Friends.Add("Bob");
            Assert.Equal("Bob does not exist.", Answer());
            Assert.Equal("Rio", Friends.List.Single().Name);

            // Blocking a friend moves the record to the block list; unblocking deletes it.
            Friends.Block("Rio");
            Assert.Equal((0, "Rio"), (Friends.List.Count, Friends.Blocked.Single().Name));
            Friends.Unblock("Rio");
            Assert.Empty(Friends.List.Concat(Friends.Blocked));
            // Unblocking also clears the persisted friend records, not just the two in-memory
            // lists.
            Assert.Empty(SocialStore.Current.Friends);
        }

        [Fact]
        public void OfflineNotesWithoutMitoExpireAndASaveThatWouldOverfillTheBoxIsRefusedWhole()
        {
            Install();
            var store = SocialStore.Current;
            // Times are milliseconds relative to SocialUi.NowMs, and one day is 86,400,000 ms.
            long day = 86_400_000L, now = SocialUi.NowMs;
            // Note 2 is read and note 3 is 31 days unread, and neither carries Mito. Note 4 is as
            // old but holds 50 Mito. NextNote is set past every id added here.
            store.Notes.Add(new SocialStore.Note { Id = 2, Sender = "Rio", Status = "R", SentAt = now - 3 * day, ReadAt = now - 2 * day });
            store.Notes.Add(new SocialStore.Note { Id = 3, Sender = "Mika", SentAt = now - 31 * day });
            store.Notes.Add(new SocialStore.Note { Id = 4, Sender = "Jin", SentAt = now - 31 * day, Mito = 50 });
            // Nine notes with status "K" fill the saved box, which sets up the refused save below.
            for (int i = 0; i < 9; i++) store.Notes.Add(new SocialStore.Note { Id = 10 + i, Sender = "Kai", Status = "K", SentAt = now - 40 * day });
            store.NextNote = 20;

            Community.Open(Community.Tab.Note);
            // Read a day ago and unread for 30 days are gone; the note with Mito and the saved ones stay.
            Assert.Equal(new[] { "Drift City", "Jin" }, Mail.SendersShown);
            // Both shown inbox notes are ticked. Saving two into a box of nine is refused whole,
            // so neither moves: the inbox keeps 2 and the saved box stays at 9.
            Click(Mail.ListView, "ID_NOTE_CB00ST");
            Click(Mail.ListView, "ID_NOTE_CB01ST");
            Click(Mail.ListView, "ID_NOTE_SAVE");

            Assert.Equal("The saved note box is full.", Answer());
            Assert.Equal((2, 9), (Mail.Inbox.Count, Mail.Saved.Count));

            // Deleting the only note of the last page shows the page before it, now the last.
            for (int i = 0; i < 9; i++) store.Notes.Add(new SocialStore.Note { Id = 30 + i, Sender = "Rio", SentAt = now - day });
            Mail.Load();
            Click(Mail.ListView, "ID_NOTE_MSGBOX");
            // The second page holds only the eleventh note. Deleting it leaves ten notes, and the
            // list falls back to the first page, which now shows all ten.
            Click(Mail.ListView, "ID_NOTE_PAGE01");
            Click(Mail.ListView, "ID_NOTE_CB00ST");
            Click(Mail.ListView, "ID_NOTE_DELETE");
            Assert.Equal(10, Mail.SendersShown.Count);
        }

        [Fact]
        public void NoteSendingChecksItsInputInOrderAndOfflineStopsShortOfTheServer()
        {
            Install();
            // Mail.Send reports every outcome in a message box. Reading and closing it here means
            // the next call starts with no box open.
            string Send(string to, string content)
            {
                Mail.Send(to, content, null);
                return Answer();
            }

            // Checks run in this order. A receiver field of only spaces, commas and semicolons
            // counts as empty. Names compare without case, so "Rio, rio" is a duplicate and
            // "tester" matches the player "Tester". Only input that passes all three reaches the
            // offline refusal.
            Assert.Equal("Please enter the receiver.", Send(" , ;", "hi"));
            Assert.Equal("rio is entered twice.", Send("Rio, rio", "hi"));
            Assert.Equal("You cannot send a note to yourself.", Send("Rio, tester", "hi"));
            Assert.Equal("Notes reach other drivers only on the online server.", Send("Rio, Mika", "See you"));
            // None of the refused sends touched the driver's Mito.
            Assert.Equal(5000, PlayerProfile.Current.Mito);
        }

        // ---- 49: party, party window and the messenger ----------------------------------

        [Fact]
        public void InvitingAnAiDriverFromTheMessengerFormsAPartyLedByThePlayer()
        {
            EnterLot(Driver(30));
            // Row 0 of the main UI choice is the basic bar, the one BasicBar builds with
            // MainUIType 0. Its friend button is what the next script clicks.
            Play("key Escape", "click ID_QUIT_OPTION", "click ID_OPTIONBASE_TAB_VIDEO", "click ID_OPTION_VIDEO_MAINUI", "click row 0",
                "click ID_OPTIONBASE_APPLY", "wait 40");

            // row1 of the user list is the driver the asserts below call Duke. The party name is
            // typed into the create dialog before it is confirmed.
            string party = Play("click ID_MAINBUTTON_FRIEND", "click ID_MYFRIEND_LIST_TAB_BTN_USERLIST", "click row1",
                "click ID_MYFRIEND_LIST_PARTY", "type ID_PARTY_CREATE_PARTYNAME Night Run", "click ID_PARTY_CREATE_BUTTON", "screen");

            Assert.True(PartyWindow.IAmLeader);
            Assert.Equal("Night Run", PartyWindow.Name);
            // The leader comes first and the invited driver second, which puts Duke in member slot
            // 2 of the party list.
            Assert.Equal(new[] { "Tester", "Duke" }, PartyWindow.Members.Select(m => m.Name));
            Assert.Contains("ID_PARTYLIST_MEMBERNAME2  \"Duke\"", party);
        }

        [Fact]
        public void OfflinePartyTurnsAwayAStrangerAndAFifthMemberAndBreaksUpWhenTheLastGuestIsKicked()
        {
            Install();
            void Invite(string who)
            {
                // Invite opens the party dialog, and the helper confirms it with the create
                // button.
                PartyWindow.Invite(who);
                Click(PartyWindow.Dialog, "ID_PARTY_CREATE_BUTTON");
            }

            Invite("Bob");
            // Bob is not among the online drivers, so the dialog's text line reports it and no
            // member is added.
            Assert.Equal("Bob is not online.", TextOf(PartyWindow.Dialog, "ID_PARTY_DUPLICATE_TEXT"));
            foreach (var who in new[] { "Rio", "Mika", "Jin" }) Invite(who);
            // Rio, Mika and Jin plus the player make four. Kai is turned away before any confirm
            // click, so only Invite is called.
            PartyWindow.Invite("Kai");
            Assert.Equal("The party is full.", TextOf(PartyWindow.Dialog, "ID_PARTY_DUPLICATE_TEXT"));

            // Kicks go from the highest member slot down to slot 2; slot 1 is the leader. Removing
            // the last guest ends the party, empties the member list and hides the bar view.
            foreach (var row in new[] { "ID_PARTYLIST_MEMBERBAN4", "ID_PARTYLIST_MEMBERBAN3", "ID_PARTYLIST_MEMBERBAN2" })
                Click(PartyWindow.ListView, row);
            Assert.False(PartyWindow.InParty);
            Assert.Empty(PartyWindow.Members);
            Assert.False(PartyWindow.BarView);
        }

        [Fact]
        public void MessengerFriendListActsOnTheRowItHighlightsAfterAFill()
        {
            Install();
            Friends.Add("Mika");
            Friends.Add("Rio");

            Click(BasicBar(), "ID_MAINBUTTON_FRIEND");
            // The list box highlights its first row; with no other click that row is the one acted on.
            Click(BasicBarSocial.ListView, "ID_MYFRIEND_LIST_FRIEND_REMOVE");

            // Removal asks first. Answer presses yes, and only then does Mika leave the list.
            Assert.Equal("Remove Mika from the friend list?", Answer("ID_POPUP_YES"));
            Assert.Equal("Rio", Friends.List.Single().Name);
        }

        [Fact]
        public void MessengerInboxOpensTheTickedNoteAndSavesItIntoTheSavedBox()
        {
            Install();
            Click(BasicBar(), "ID_MAINBUTTON_MESSAGE");
            // After Install, the inbox holds only the welcome note.
            var box = BasicBarSocial.BoxView;

            // Deleting with nothing ticked shows a message and changes nothing.
            Click(box, "ID_MYFRIEND_MSGBOX_DELETE");
            Assert.Equal("No note selected.", Answer());
            Click(box, "ID_MYFRIEND_MSGBOX_CB1ST");
            Click(box, "ID_MYFRIEND_MSGBOX");
            // The read view's content starts with the sender's name followed by two spaces.
            Assert.StartsWith("Drift City  ", TextOf(BasicBarSocial.ReadView, "ID_MYFRIEND_MSGREAD_CONTENT"));
            Click(box, "ID_MYFRIEND_MSGBOX_SAVE");

            // Saving keeps the note in the store with status "K", the same status the expiry test
            // uses for saved notes. It leaves the inbox and appears in the saved box.
            Assert.Equal(("K", 1), (SocialStore.Current.Notes.Single().Status, Mail.Saved.Count));
            Assert.Empty(Mail.Inbox);
        }

        // ---- 50: crews, crew center, marks and channel battles ------------------------

        [Fact]
        public void FoundingACrewAtTheCrewCenterZoneChargesTheFeeAndKeepsTheCrew()
        {
            var lot = EnterLot(Driver(20));
            // PointIn gives a point inside the lot's crew center area. The car is placed just
            // above it, and the script's first step waits before the crew center buttons are
            // clicked.
            MoveTo(lot.Car, lot.PointIn(ParkingLotStage.Area.TeamCenter).Value + Vector3.up);

            // The name check is confirmed with the OK popup, the agreement is ticked and mark 3 is
            // chosen, which is why the stored mark is 3.
            string made = Play("wait 10", "click ID_TC_MAIN_TEAMMAKEDESTROY", "type ID_TC_TEAMMAKE_NAME Drifters",
                "click ID_TC_TEAMMAKE_NAMECHECK", "click ID_POPUP_OK", "click ID_TC_TEAMMAKE_AGREEMENTCHECK",
                "click ID_TC_TEAMMAKE_MARK3", "click ID_TC_TEAMMAKE_MAKE", "screen");

            Assert.Contains("ID_TC_TEAMOK_TEAMNAME  \"Crew Name : Drifters\"", made);
            Assert.Equal(5000 - Teams.CreateFee, PlayerProfile.Current.Mito);
            Assert.True(Teams.IAmMaster);
            // The crew is read back from the saved file, proving it persisted.
            var stored = JsonUtility.FromJson<SocialStore>(File.ReadAllText(SocialStore.PathFor(PlayerProfile.Current))).MyCrew;
            Assert.Equal(("Drifters", 3), (stored.Name, stored.Mark));
        }

        [Fact]
        public void FoundingOfflineRefusesALowLevelThenTooLittleMitoThenABadName()
        {
            Install();
            var p = PlayerProfile.Current;
            string Create(string name)
            {
                Teams.Create(name, 1, null);
                return Answer();
            }

            // Checks run in order: level, then Mito, then name. Each case sets just enough to pass
            // the earlier checks. One level under CreateLevel fails the first check. Then the
            // right level with one Mito under CreateFee fails the second.
            p.Level = Teams.CreateLevel - 1;
            Assert.Equal("To start a new Crew, the Crew Master's level should be level 20 or higher.", Create("Drifters"));
            (p.Level, p.Mito) = (Teams.CreateLevel, Teams.CreateFee - 1);
            Assert.Equal("To start a new Crew, a fee of 2500 Mito is required.", Create("Drifters"));
            p.Mito = 5000;
            // "Abc" has three characters, under the four minimum. "Drift Kings" is long enough but
            // contains a space.
            Assert.Equal("Use 4 to 12 characters.", Create("Abc"));
            Assert.Equal("Use letters, digits, - or _ only.", Create("Drift Kings"));
            // No refusal charged any Mito or created a crew.
            Assert.Equal((5000, false), (p.Mito, Teams.HasCrew));
        }

        [Fact]
        public void CrewDeletionWaitsSevenDaysAndTheFirstLoadAfterItDeletesTheCrew()
        {
            Install();
            Teams.Create("Drifters", 2, null);
            var crew = SocialStore.Current.MyCrew;

            // Disband(false) schedules the closing: state "C", with CloseAt seven days ahead. The
            // range allows up to a minute to pass between the call and this read.
            Teams.Disband(false);
            Assert.Equal("C", crew.State);
            Assert.InRange(crew.CloseAt - SocialUi.NowMs, 7 * 86_400_000L - 60_000L, 7 * 86_400_000L);
            // Disband(true) cancels the pending closing and restores state "A" with no close time.
            Teams.Disband(true);
            Assert.Equal(("A", 0L), (crew.State, crew.CloseAt));

            Teams.Disband(false);
            // With CloseAt one millisecond in the past, the next Load finds the deadline passed
            // and removes the crew from memory and from the store.
            crew.CloseAt = SocialUi.NowMs - 1;
            Teams.Load();
            Assert.False(Teams.HasCrew);
            Assert.Null(SocialStore.Current.MyCrew);
        }

        [Fact]
        public void ChannelEntryWantsACrewTheChannelsLimitsAndACityAndWarnsOfAStake()
        {
            Install();
            // Load runs before any AskEnter so the channel data is in place.
            ChannelBattle.Load();

            // Without a crew the request is refused before any channel limit is checked.
            ChannelBattle.AskEnter(2);
            Assert.Equal("You don't have a Crew", Answer());
            Teams.Create("Drifters", 2, null);
            PlayerProfile.Current.Level = 61;
            // Level 61 is over Semi 1's limit of 60, so the channel refuses the driver.
            ChannelBattle.AskEnter(10);
            Assert.Equal("Semi 1 is open to drivers up to level 60 with a V6 or lower car.", Answer());
            // Channel 1 carries a stake: the warning comes first, then the lot has no channel to race in.
            ChannelBattle.AskEnter(0);
            // Answering yes accepts the stake warning. The city check then refuses in a second
            // box.
            Assert.StartsWith("Challenging for Major Channel.\nIf you fail", Answer("ID_POPUP_YES"));
            Assert.Equal("Channel Battles start in a city.", Answer());
        }

        [Fact]
        public void CrewLadderTabListsTheOwnCrewInTheLadderFrameWithItsMembersAndRank()
        {
            Install();
            Teams.Create("Drifters", 2, null);

            Ladder.Open();
            // The crew tab is inside the ladder dialog, which is looked up by its id. Its detail
            // button then shows the crew's summary in a message box.
            Click(UiManager.Instance.Find(3910000), "ID_LADDER_RANKTAB_TABBTN5TH");
            Click(ChannelBattle.LadderView, "ID_LADDER_TABTEAM_DETAIL");

            // Assert.Single shows the detail opened no second copy of the ladder dialog. The
            // summary is that of a new crew: one member and an empty record.
            Assert.Single(UiManager.Instance.OpenViews, v => v && v.Dialog.Id == 3910000);
            Assert.Equal("Drifters Crew\nCrew Ladder: S   Crew Ladder Rank: 1\nCrew Rank: C   1 members\n0 points, 0 wins / 0 losses, 0 captures",
                Answer());
        }

        [Fact]
        public void CrewMarkUploadFitsAPictureTo32PixelsAndRefusesOneItCannotRead()
        {
            Install();
            Teams.Create("Drifters", 2, null);
            // The 64 by 48 source is neither square nor 32 pixels, so the 32 by 32 result shows it
            // was resized.
            var big = new Texture2D(64, 48);

            // Three arbitrary bytes match no picture format, so the upload is refused.
            CrewMarkUpload.UploadBytes(new byte[] { 1, 2, 3 });
            Assert.Equal("The picture can't be read (PNG, JPG or BMP).", Answer());
            // The game's import (set at load) reads the folder the prompt names.
            CrewMarkUpload.ImportHook = CustomMarks.PickFileBytes;
            CrewMarkUpload.Upload();
            // The first Upload only prompts. The second line of its message is the folder to drop
            // the picture into, and the PNG is written there before the second Upload reads it.
            File.WriteAllBytes(Path.Combine(Answer().Split('\n')[1], "crewmark.png"), big.EncodeToPNG());
            bool ok = false;
            CrewMarkUpload.Upload(done => ok = done);

            var mark = new Texture2D(2, 2);
            // The resized mark is saved under the crew's name in SaveFolder and loads back at 32
            // by 32.
            Assert.True(ok && mark.LoadImage(File.ReadAllBytes(Path.Combine(CrewMarkUpload.SaveFolder, "crewmark_Drifters.png"))));
            Assert.Equal((32, 32), (mark.width, mark.height));
            Assert.Equal(32, CrewMarkUpload.For("Drifters").width);
        }

        // ---- 45: chat log -----------------------------------------------------------

        [Fact]
        public void OfflineChatLogShowsSystemLinesUntilItsTabIsUnchecked()
        {
            EnterLot(Driver(30));
            var chat = ChatBox.Instance;
            // The chat log's Text component is found by its object name.
            var log = GameObject.Find("Log").GetComponent<Text>();

            ChatBox.System("Crew <b>saved</b>");
            chat.Add("party", "Rio", "hi");
            Assert.Contains("Welcome to Drift City.", log.text);
            // Angle brackets in system text are replaced by single guillemets, so the markup is
            // shown as text rather than applied. The chat line, by contrast, has its speaker
            // bolded by the box itself.
            Assert.Contains("Crew ‹b›saved‹/b›", log.text);

            Play("click ID_CHAT_ADV_BUTTON_SYSTEM");
            // Unticking the system tab hides every system line, including the welcome line, while
            // the party line stays.
            Assert.DoesNotContain("Crew", log.text);
            Assert.Contains("<b>Rio</b>: hi", log.text);
            // Without the server there is nobody to send to, so Enter leaves the input shut.
            InputSystem.StandInTap(Key.Enter);
            // One engine step lets the tapped key be handled before Typing is read.
            Engine.Step();
            Assert.False(ChatBox.Typing);
        }

        // ---- 41: PvP room offline ---------------------------------------------------------

        /// <summary>A driver past the rookie stage in Moon Palace, the race lobby open (T) on rooms drawn from a fixed seed.</summary>
        private PlayerProfile RaceLobby(long mito = 20000)
        {
            EnterCity(new PlayerProfile { Name = "Tester", Level = 30, Mito = mito, Cars = { new OwnedCar { VehicleIndex = 1 } } });
            // The fixed seed makes the lobby draw the same rooms every run. The tests pick rooms
            // and read opponents drawn under it.
            Random.InitState(7);
            Commands("key T");
            return PlayerProfile.Current;
        }

        [Fact]
        public void OfflineWagerRoomFromTheLobbyRacesItsAiAndPaysThePotBackToTheRoom()
        {
            var p = RaceLobby();
            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_GRADE_B", "click ID_PVP_CREATEROOM_OK");
            var room = PvpWaitRoom.Room;
            // A wager room is filled with three computer drivers; grade B stakes 1,000 Mito each.
            Assert.Equal((4, 3), (room.Players, room.Wager));
            Assert.Equal("Wager grade B: 1000 Mito from each driver", TextOf(PvpWaitRoom.View, "ID_PVP_WAIT16_BATTINGTEXT"));
            // Starting closes the wait room, and ForceFinish(1) puts the player first.
            Commands("click ID_PVP_WAIT16_START");
            Assert.False(PvpWaitRoom.IsOpen);
            ForceFinish(1);

            // The pot is 4 x 1,000 less 10%; first place takes 3,600 - 1,080 - 360 = 2,160.
            Assert.Equal(20000 + 1160 + Pvp.Reward(30, 1, room.Arena).mito, p.Mito);
            // The waits let the result dialog appear, then return the driver to the same room
            // object rather than a new one.
            Commands("wait 300");
            Assert.Equal("1160 Mito", TextOf(PvpWager.SingleDialog, "ID_PVP_RESULT_SINGLEBB_MITO01"));
            Commands("wait 600");
            Assert.True(PvpWaitRoom.IsOpen);
            Assert.Same(room, PvpWaitRoom.Room);
        }

        [Fact]
        public void AWagerRoomBeyondTheDriversMitoIsRefused()
        {
            RaceLobby(mito: 40000);
            // Grade A stakes 5,000 each, and opening the room needs ten times that.
            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_GRADE_A", "click ID_PVP_CREATEROOM_OK");
            // The refusal is shown on the popup dialog looked up by id, and no wait room opens.
            Assert.Equal("You need 50000 Mito to open a wager room.", TextOf(20000, "ID_POPUP_TEXT"));
            Assert.False(PvpWaitRoom.IsOpen);
        }

        // ---- 42: championship and its GM reward set ------------------------------------

        [Fact]
        public void ChampionshipEliminationPaysTheRewardSetTheGmPicked()
        {
            var p = RaceLobby();
            long mitoBefore = p.Mito;
            // ForceGm makes the reward window offer the GM controls used below.
            PvpTourRewardGm.ForceGm = true;

            Commands("click ID_PVP_RMLOBBY_CS_ENTER", "click ID_TOUR_LOBBY_CH_ROOKIE");
            Assert.Equal(16, Tournament.Field.Count);
            // The GM turns the Rookie class's prizes from set A to set B.
            Commands("click ID_TOUR_LOBBY_VIEW_PASS_BTN", "click ID_TOUR_REWARD_ROOKIE_TAB", "click ID_TOUR_REWARD_GM_RIGHTBTN", "click ID_TOUR_REWARD_GM_APPLY");
            Assert.Equal("EXP Drink x1", TextOf(Tournament.RewardView, "ID_TOUR_REWARD_05_ITEM_NAME1"));
            Commands("click ID_TOUR_REWARD_CLOSE");

            // A winning time attack goes through; last of the quarter-final heat is out.
            Commands("click ID_TOUR_LOBBY_SINGLEMODE_00");
            // Each wait lets the heat finish and the bracket advance. First place moves on;
            // fourth, last of the quarter-final heat, is eliminated.
            ForceFinish(1);
            Commands("wait 840");
            Assert.Equal(Tournament.Stage.QuarterFinals, Tournament.Current);
            Commands("click ID_TOUR_LOBBY_SINGLEMODE_00");
            ForceFinish(4);
            Commands("wait 840");

            // Out in the quarter-finals is ranks 5-8: set B's prizes, and EXP 500 and Mito 3,000 for the class.
            Assert.True(!Tournament.Running, Tournament.Current + " " + TextOf(Tournament.View, "ID_TOUR_LOBBY_T3_HELP_TXT") + " " + (bool)RaceMission.Active);
            Assert.Equal((1, 1, 1, 0), (p.Count("i_d_drk_01"), p.Count("i_d_drk_02"), p.Count("i_n_00004"), p.Count(PickEm.Ticket)));
            // The expected Mito is the two race rewards, for first and fourth place in arena 5,
            // plus the class prize of 3,000.
            Assert.Equal(mitoBefore + Pvp.Reward(30, 1, 5).mito + Pvp.Reward(30, 4, 5).mito + 3000, p.Mito);
            Assert.Equal("Eliminated in the quarter-finals.  Reward: EXP 500, Mito 3,000.", TextOf(Tournament.View, "ID_TOUR_LOBBY_T3_HELP_TXT"));
        }

        // ---- 43: pick'em while watching ------------------------------------------------

        [Fact]
        public void PickEmTicketPicksThreeDriversAndGradesThemByTheirFinish()
        {
            const string V = "ID_VIEWING_GACHA_";
            var p = RaceLobby();
            p.Give(PickEm.Ticket);
            // The index of the first waiting room with four or more drivers picks the letter, A to
            // J, of its observe button.
            int row = PvpLobby.Rooms.ToList().FindIndex(r => r.Waiting && r.Players >= 4);
            // Watching a room of four or more: its computer host starts it, and the ticket is offered before the start.
            Commands($"click ID_PVP_RMLOBBY_OBSERVE_{"ABCDEFGHIJ"[row]}", "wait 700");
            Assert.True(PickEm.PromptShown);
            Commands($"click {V}USEITEMPROMPT_YES");
            Assert.Equal(0, p.Count(PickEm.Ticket));
            var order = PvpSpectate.Order.Select(d => d.Name).ToList();
            // The ticket picks the first three drivers of the spectator order.
            Assert.Equal(order.Take(3), PickEm.Picks);

            // Every driver over the line in the running order of the room's grid.
            ForceFinish(1);
            Commands("wait 2");
            var places = PvpSpectate.Order.ToDictionary(d => d.Name, d => d.Place);
            // The grade is recomputed from the symbols, the picks and each pick's finishing place,
            // and the reward item is named after it.
            int grade = PickEm.Grade(PickEm.Symbols.ToArray(), PickEm.Picks.ToList(), n => places[n]);
            Assert.Equal(grade, PickEm.LastGrade);
            Assert.Equal(1, p.Count("gacha_observe_v" + grade));
        }

        // ---- support ----------------------------------------------------------------

        /// <summary>The stand-in install, mounted, with the UI up.</summary>
        private void Install()
        {
            // The install is copied, then mounted, and only then is the UI manager made sure to
            // exist.
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
        }

        /// <summary>The HUD's basic main bar, the one the Interface option's other choice shows.</summary>
        private static NuiView BasicBar()
        {
            // The option is set before Show, so the Hud builds the basic bar.
            GameOptions.MainUIType = 0;
            var hud = new GameObject("Hud").AddComponent<Hud>();
            hud.Show();
            return hud.MainBar;
        }

        private static PlayerProfile Driver(int level) =>
            new PlayerProfile { Name = "Tester", Level = level, Mito = 5000, Created = "2026.01.02", Cars = { new OwnedCar { VehicleIndex = 1 } } };

        /// <summary>The driver saved, the game started from its login and the driver entered into the parking lot.</summary>
        private ParkingLotStage EnterLot(PlayerProfile driver)
        {
            // The driver is saved first so the character select can find it. row1 of the server
            // list is the offline server.
            driver.Save();
            StartGame();
            Play("key Enter", "click row1", "click ID_SELECETSERVER_LIST_NEXT", "click ID_SELECT_CHARACTER_ENTER", "wait 60");
            return ParkingLotStage.Current;
        }

        /// <summary>The text of the message box on top, which then takes `button`.</summary>
        private static string Answer(string button = "ID_POPUP_OK")
        {
            // The last open view that has a popup text control is the topmost box. "v &&" skips
            // destroyed views.
            var popup = UiManager.Instance.OpenViews.Last(v => v && v.Control("ID_POPUP_TEXT"));
            // The text is read before the click, because the click closes the box.
            string text = TextOf(popup, "ID_POPUP_TEXT");
            popup.Click(button);
            return text;
        }
    }
}
