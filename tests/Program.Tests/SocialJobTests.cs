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

        [Fact]
        public void OfflineWagerRoomFromTheLobbyRacesItsAiAndPaysThePotBackToTheRoom()
        {
            var session = RaceSetup(
                Dialog(1000000, buttons: "ID_PVP_RMLOBBY_CREATEROOM"),
                Dialog(1020000, buttons: "ID_PVP_CREATEROOM_SELECTSINGLE ID_PVP_CREATEROOM_SELECTTEAM ID_PVP_CREATEROOM_SELECTPRACTICE ID_PVP_CREATEROOM_GRADE_B ID_PVP_CREATEROOM_OK",
                    edits: "ID_PVP_CREATEROOM_TITLE ID_PVP_CREATEROOM_PASSWORD",
                    checks: "ID_PVP_CREATEROOM_CHK8 ID_PVP_CREATEROOM_CHK16 ID_PVP_CREATEROOM_ALLOWOBSERVE ID_PVP_CREATEROOM_NOGATE"),
                Dialog(1100000, buttons: "ID_PVP_WAIT16_START"));
            var p = PlayerProfile.Current;
            p.Mito = 20000;

            PvpLobby.Open(session);
            Click(PvpLobby.View, "ID_PVP_RMLOBBY_CREATEROOM");
            Click(PvpLobby.CreateView, "ID_PVP_CREATEROOM_GRADE_B");
            Click(PvpLobby.CreateView, "ID_PVP_CREATEROOM_OK");
            var room = PvpWaitRoom.Room;
            // A wager room is filled with three computer drivers; grade B stakes 1,000 Mito each.
            Assert.Equal((4, 3), (room.Players, room.Wager));
            Click(PvpWaitRoom.View, "ID_PVP_WAIT16_START");
            Assert.False(PvpWaitRoom.IsOpen);
            ForceFinish(1);

            // The pot is 4 x 1,000 less 10%; first place takes 3,600 - 1,080 - 360 = 2,160.
            Assert.Equal(20000 + 1160 + Pvp.Reward(30, 1, room.Arena).mito, p.Mito);
            Engine.Step(60 * 14);
            Assert.True(PvpWaitRoom.IsOpen);
            Assert.Same(room, PvpWaitRoom.Room);
        }

        // ---- 42: championship and its GM reward set ------------------------------------

        [Fact]
        public void ChampionshipEliminationPaysTheRewardSetTheGmPicked()
        {
            Write("init\\rewardgroup.xlt", TestFiles.Xlt("GroupId\tReward_Type\tReward_Description\tItemId\tReward_Count",
                "rw_gtc_rookie_a_0916\tItem\tPass A\ttour_a\t1",
                "rw_gtc_rookie_b_0916\tItem\tPass B\ttour_b\t1"));
            var session = RaceSetup(
                Dialog(1010000, buttons: "ID_TOUR_LOBBY_CH_ROOKIE ID_TOUR_LOBBY_SINGLEMODE_00 ID_TOUR_LOBBY_VIEW_PASS_BTN"),
                Dialog(4510000, buttons: "ID_TOUR_REWARD_GM_RIGHTBTN ID_TOUR_REWARD_GM_APPLY", statics: "ID_TOUR_REWARD_09_ITEM_NAME1"));
            var p = PlayerProfile.Current;
            long mitoBefore = p.Mito;
            PvpTourRewardGm.ForceGm = true;

            Tournament.Open(session);
            Click(Tournament.View, "ID_TOUR_LOBBY_CH_ROOKIE");
            Assert.Equal(16, Tournament.Field.Count);
            Click(Tournament.View, "ID_TOUR_LOBBY_VIEW_PASS_BTN");
            Click(Tournament.RewardView, "ID_TOUR_REWARD_GM_RIGHTBTN");
            Click(Tournament.RewardView, "ID_TOUR_REWARD_GM_APPLY");
            Assert.Equal("Pass B", TextOf(Tournament.RewardView, "ID_TOUR_REWARD_09_ITEM_NAME1"));

            Click(Tournament.View, "ID_TOUR_LOBBY_SINGLEMODE_00");
            // Last of the heat at once: a lap slower than any simulated one, out in the time attack.
            ForceFinish(4);
            Engine.Step(60 * 14);

            Assert.False(Tournament.Running);
            Assert.Equal((0, 1), (p.Count("tour_a"), p.Count("tour_b")));
            Assert.Equal(mitoBefore + Pvp.Reward(30, 4, 5).mito + 1000, p.Mito);
            Assert.True(Tournament.IsOpen);
        }

        // ---- 43: pick'em while watching ------------------------------------------------

        [Fact]
        public void PickEmTicketPicksThreeDriversAndGradesThemByTheirFinish()
        {
            const string V = "ID_VIEWING_GACHA_";
            Layout(Dialog(PickEm.Dialog, buttons: V + "USEITEMPROMPT_YES", statics: V + "USEITEMPROMPT_BG"));
            var p = PlayerProfile.Current;
            p.Give(PickEm.Ticket);
            var field = new[] { "Rio", "Duke", "Mika", "Jin" }.Select(n => new PvpSpectate.Driver { Name = n, Progress = 0.1f }).ToList();
            PickEm.Field = () => field;
            PickEm.Ensure();

            Engine.Step(2);
            Assert.True(PickEm.PromptShown);
            Click(PickEm.View, V + "USEITEMPROMPT_YES");
            Assert.Equal(0, p.Count(PickEm.Ticket));
            Assert.Equal(new[] { "Rio", "Duke", "Mika" }, PickEm.Picks);

            // The picks finish on the gold, silver and bronze places, the other driver on the bomb.
            var places = PickEm.Symbols.Select((sym, i) => (sym, place: i + 1)).ToDictionary(x => x.sym, x => x.place);
            field = field.Select((d, i) => new PvpSpectate.Driver { Name = d.Name, Done = true, Progress = 1f, Place = places[(i + 1) % 4] }).ToList();
            Engine.Step(2);

            Assert.Equal(7, PickEm.LastGrade);
            Assert.Equal(1, p.Count("gacha_observe_v7"));
        }

        // ---- support ----------------------------------------------------------------

        /// <summary>A driven car in "cras" with one straight track, the race HUD dialogs and no reward bonuses.</summary>
        private CitySession RaceSetup(params string[] dialogs)
        {
            UseCars(TestCar);
            Layout(dialogs.Concat(RaceHud).ToArray());
            NoBonuses();
            StraightTrack();
            return Session("cras");
        }
    }
}
