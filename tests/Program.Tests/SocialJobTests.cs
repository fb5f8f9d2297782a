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
        public SocialJobTests()
        {
            GlobalText();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30, Mito = 5000 };
        }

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
            Layout(Dialog(DriverInfoScreen.OwnDialog, buttons: "ID_USERINFO_CLOSE",
                statics: "ID_USERINFO_NAME ID_USERINFO_MITO ID_USERINFO_RACINGTEAM ID_USERINFO_LADDERRECORD"));
            SocialStore.Current.MyCrew = new SocialStore.Crew { Name = "Drifters", Mark = 2 };
            SocialStore.Current.Save();

            Menus.MyInfo();

            var card = DriverInfoScreen.OwnView;
            Assert.Equal("Tester", TextOf(card, "ID_USERINFO_NAME"));
            Assert.Equal(5000L.ToString("N0"), TextOf(card, "ID_USERINFO_MITO"));
            // Offline the crew comes from the driver's social store, with no ladder class yet.
            Assert.Equal("Drifters", TextOf(card, "ID_USERINFO_RACINGTEAM"));
            Assert.Equal("-", TextOf(card, "ID_USERINFO_LADDERRECORD"));
        }

        // ---- 48: community panel and notes -------------------------------------------

        [Fact]
        public void CommunityOpensOnTheWelcomeNoteAndItsGiftPaysOnce()
        {
            Layout(Dialog(Community.Frame, buttons: "ID_COMM_BASE_MYTEAM ID_COMM_BASE_MYFRIEND ID_COMM_BASE_NOTE"),
                Dialog(Mail.ListDlg, buttons: "ID_NOTE_MSGBOX ID_NOTE_SAVE_MSGBOX ID_NOTE_BTN00", statics: "ID_NOTE_SENDER00"),
                Dialog(Mail.ReadDlg, statics: "ID_NOTE_MSGREAD_CONTENT ID_NOTE_MSGREAD_MY_SLOT01"));
            var p = PlayerProfile.Current;

            Community.Toggle();
            // A fresh driver's only note is unread, so the panel opens on the notes.
            Assert.Equal(Community.Tab.Note, Community.Current);
            Assert.Equal(new[] { "Drift City" }, Mail.SendersShown);
            Click(Mail.ListView, "ID_NOTE_BTN00");
            var gift = Mail.ReadView.Control("ID_NOTE_MSGREAD_MY_SLOT01").transform.Find("click").gameObject;
            EventSystem.StandInClick(gift);
            EventSystem.StandInClick(gift);

            Assert.Equal(6000, p.Mito);
            var saved = JsonUtility.FromJson<SocialStore>(File.ReadAllText(SocialStore.PathFor(p))).Notes.Single();
            Assert.Equal(("R", 0L), (saved.Status, saved.Mito));
        }

        // ---- 49: party with an AI driver -----------------------------------------------

        [Fact]
        public void InvitingAnAiDriverOfflineFormsAPartyLedByThePlayer()
        {
            Layout(Dialog(PartyWindow.CreateDlg, buttons: "ID_PARTY_CREATE_BUTTON",
                    edits: "ID_PARTY_CREATE_TARGETNAME ID_PARTY_CREATE_PARTYNAME ID_PARTY_CREATE_MESSAGE"),
                Dialog(PartyWindow.List, statics: "ID_PARTYLIST_MEMBERNAME1 ID_PARTYLIST_MEMBERNAME2"));

            PartyWindow.Invite(" rio ");
            PartyWindow.Dialog.Control("ID_PARTY_CREATE_PARTYNAME").Input.StandInType("Night Run");
            Click(PartyWindow.Dialog, "ID_PARTY_CREATE_BUTTON");

            Assert.True(PartyWindow.IAmLeader);
            Assert.Equal("Night Run", PartyWindow.Name);
            Assert.Equal(new[] { "Tester", "Rio" }, PartyWindow.Members.Select(m => m.Name));
            Assert.Equal("Rio", TextOf(PartyWindow.ListView, "ID_PARTYLIST_MEMBERNAME2"));
            Assert.False(PartyWindow.Dialog);
        }

        // ---- 50: founding a crew ----------------------------------------------------

        [Fact]
        public void FoundingACrewFromTheCrewCenterChargesTheFeeAndKeepsTheCrew()
        {
            Layout(Dialog(Teams.CenterDlg, buttons: "ID_TC_MAIN_TEAMMAKEDESTROY"),
                Dialog(Teams.MakeDlg, buttons: "ID_TC_TEAMMAKE_NAMECHECK ID_TC_TEAMMAKE_MAKE ID_TC_TEAMMAKE_MARK3",
                    edits: "ID_TC_TEAMMAKE_NAME", checks: "ID_TC_TEAMMAKE_AGREEMENTCHECK"),
                Dialog(Teams.MadeDlg, statics: "ID_TC_TEAMOK_TEAMNAME"));

            Teams.OpenCenter();
            Click(Teams.CenterView, "ID_TC_MAIN_TEAMMAKEDESTROY");
            var make = Teams.MakeView;
            make.Control("ID_TC_TEAMMAKE_NAME").Input.StandInType("Drifters");
            Click(make, "ID_TC_TEAMMAKE_NAMECHECK");
            Click(make, "ID_TC_TEAMMAKE_AGREEMENTCHECK");
            Click(make, "ID_TC_TEAMMAKE_MARK3");
            Click(make, "ID_TC_TEAMMAKE_MAKE");

            Assert.Equal(5000 - Teams.CreateFee, PlayerProfile.Current.Mito);
            Assert.Equal("Crew Name : Drifters", TextOf(Teams.MadeView, "ID_TC_TEAMOK_TEAMNAME"));
            Assert.True(Teams.IAmMaster);
            var stored = JsonUtility.FromJson<SocialStore>(File.ReadAllText(SocialStore.PathFor(PlayerProfile.Current))).MyCrew;
            Assert.Equal(("Drifters", 3), (stored.Name, stored.Mark));
        }

        // ---- 45: chat log -----------------------------------------------------------

        [Fact]
        public void OfflineChatLogShowsSystemLinesUntilItsTabIsUnchecked()
        {
            Layout(Dialog(260000, buttons: "ID_CHAT_ADV_INPUTOPEN", checks: "ID_CHAT_ADV_BUTTON_SYSTEM ID_CHAT_ADV_BUTTON_PARTY",
                statics: "ID_CHAT_ADV_CHATLIST", edits: "ID_CHAT_ADV_INPUT"));
            var chat = ChatBox.Ensure();
            var log = GameObject.Find("Log").GetComponent<Text>();

            ChatBox.System("Crew <b>saved</b>");
            chat.Add("party", "Rio", "hi");
            Assert.Contains("Welcome to Drift City.", log.text);
            Assert.Contains("Crew ‹b›saved‹/b›", log.text);

            var view = GameObject.Find("Chat Window").GetComponent<NuiView>();
            Click(view, "ID_CHAT_ADV_BUTTON_SYSTEM");
            Assert.DoesNotContain("Crew", log.text);
            Assert.Contains("<b>Rio</b>: hi", log.text);
            // Without the server there is nobody to send to, so Enter leaves the input shut.
            InputSystem.StandInTap(Key.Enter);
            Engine.Step();
            Assert.False(ChatBox.Typing);
        }

        // ---- 41: PvP room offline ---------------------------------------------------------

        /// <summary>A driver past the rookie stage in Moon Palace, the race lobby open (T) on rooms drawn from a fixed seed.</summary>
        private PlayerProfile RaceLobby(long mito = 20000)
        {
            EnterCity(new PlayerProfile { Name = "Tester", Level = 30, Mito = mito, Cars = { new OwnedCar { VehicleIndex = 1 } } });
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
            Commands("click ID_PVP_WAIT16_START");
            Assert.False(PvpWaitRoom.IsOpen);
            ForceFinish(1);

            // The pot is 4 x 1,000 less 10%; first place takes 3,600 - 1,080 - 360 = 2,160.
            Assert.Equal(20000 + 1160 + Pvp.Reward(30, 1, room.Arena).mito, p.Mito);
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
            Assert.Equal("You need 50000 Mito to open a wager room.", TextOf(20000, "ID_POPUP_TEXT"));
            Assert.False(PvpWaitRoom.IsOpen);
        }

        // ---- 42: championship and its GM reward set ------------------------------------

        [Fact]
        public void ChampionshipEliminationPaysTheRewardSetTheGmPicked()
        {
            var p = RaceLobby();
            long mitoBefore = p.Mito;
            PvpTourRewardGm.ForceGm = true;

            Commands("click ID_PVP_RMLOBBY_CS_ENTER", "click ID_TOUR_LOBBY_CH_ROOKIE");
            Assert.Equal(16, Tournament.Field.Count);
            // The GM turns the Rookie class's prizes from set A to set B.
            Commands("click ID_TOUR_LOBBY_VIEW_PASS_BTN", "click ID_TOUR_REWARD_ROOKIE_TAB", "click ID_TOUR_REWARD_GM_RIGHTBTN", "click ID_TOUR_REWARD_GM_APPLY");
            Assert.Equal("EXP Drink x1", TextOf(Tournament.RewardView, "ID_TOUR_REWARD_05_ITEM_NAME1"));
            Commands("click ID_TOUR_REWARD_CLOSE");

            // A winning time attack goes through; last of the quarter-final heat is out.
            Commands("click ID_TOUR_LOBBY_SINGLEMODE_00");
            ForceFinish(1);
            Commands("wait 840");
            Assert.Equal(Tournament.Stage.QuarterFinals, Tournament.Current);
            Commands("click ID_TOUR_LOBBY_SINGLEMODE_00");
            ForceFinish(4);
            Commands("wait 840");

            // Out in the quarter-finals is ranks 5-8: set B's prizes, and EXP 500 and Mito 3,000 for the class.
            Assert.True(!Tournament.Running, Tournament.Current + " " + TextOf(Tournament.View, "ID_TOUR_LOBBY_T3_HELP_TXT") + " " + (bool)RaceMission.Active);
            Assert.Equal((1, 1, 1, 0), (p.Count("i_d_drk_01"), p.Count("i_d_drk_02"), p.Count("i_n_00004"), p.Count(PickEm.Ticket)));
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
            int row = PvpLobby.Rooms.ToList().FindIndex(r => r.Waiting && r.Players >= 4);
            // Watching a room of four or more: its computer host starts it, and the ticket is offered before the start.
            Commands($"click ID_PVP_RMLOBBY_OBSERVE_{"ABCDEFGHIJ"[row]}", "wait 700");
            Assert.True(PickEm.PromptShown);
            Commands($"click {V}USEITEMPROMPT_YES");
            Assert.Equal(0, p.Count(PickEm.Ticket));
            var order = PvpSpectate.Order.Select(d => d.Name).ToList();
            Assert.Equal(order.Take(3), PickEm.Picks);

            // Every driver over the line in the running order of the room's grid.
            ForceFinish(1);
            Commands("wait 2");
            var places = PvpSpectate.Order.ToDictionary(d => d.Name, d => d.Place);
            int grade = PickEm.Grade(PickEm.Symbols.ToArray(), PickEm.Picks.ToList(), n => places[n]);
            Assert.Equal(grade, PickEm.LastGrade);
            Assert.Equal(1, p.Count("gacha_observe_v" + grade));
        }

    }
}
