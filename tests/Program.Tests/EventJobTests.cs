using System.Collections.Generic;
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
    /// The event jobs offline on the stand-in install, in Moon Palace: undercity, virtual HUV,
    /// apprentice course, live events, ladder, ending and guide text.
    /// </summary>
    public class EventJobTests : GameTest
    {
        public EventJobTests()
        {
            UseCars(TestCar);
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 10 };
        }

        public override void Dispose()
        {
            UndercityStage.GlobalTimeScale = 1f;
            ApprenticeCourse.CountdownSeconds = 6f;
            EventNet.Rng = new System.Random();
            Ladder.Close();
            Apprentice.ResetCache();
            ApprenticeHost.ResetSession();
            base.Dispose();
        }

        private const int Script = 600000;

        /// <summary>The install mounted and Moon Palace begun as GameFlow.LoadCity begins it, on flat ground.</summary>
        private DriftCar InMoonPalace()
        {
            UseStandInInstall();
            return BeginCity(ground: true, flow: true, city: "moonpalace").Car;
        }

        /// <summary>Stops the car on a post of the city, for a frame or more to notice it.</summary>
        private static void StopAt(DriftCar car, string post, int frames = 5)
        {
            MoveTo(car, MissionPosts.Find(post).Position + Vector3.up * 0.5f);
            Engine.Step(frames);
        }

        [Fact]
        public void TheStorysLastStepRollsTheCreditsToTheirEnd()
        {
            var car = InMoonPalace();
            MissionExtras.Attach(CitySession.Current, "moonpalace");
            var p = PlayerProfile.Current;

            // The finale's giver offers it over two pages.
            StopAt(car, "post_1st_01167", 30);
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_NEXT");
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_RECV");
            Assert.Equal(167, p.StepQuest.QuestId);
            StopAt(car, "post_1st_01168", 90);
            Assert.Equal("That was the last run. Thanks for driving.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");

            // An OMD driver gets the OMD team; the roll is the install's credits.dat.
            var credits = EndingCredits.Current;
            Assert.False(credits.Roo);
            Assert.Equal("Team OMD", credits.TeamLines[0].Text);
            Assert.Equal(new[] { "Drift City", "Cast", "The driver", "You", "Thanks for playing" }, credits.RollLines.Select(l => l.Text));
            // Fade, captions, the driver's card, the staff, the roll and the picture: 140 s. The
            // roll's rows show on screen as they pass, 125 s in.
            Assert.Contains("label  \"Thanks for playing\"", Play("wait 7500", "screen"));
            Engine.Step(60 * 15);
            Assert.Null(EndingCredits.Current);
            Assert.True(p.StepQuest.Counter > 0);
        }

        [Fact]
        public void GuideShowsTheMapPromptOnEntryThenTheBeginnersQuest()
        {
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
            PlayerProfile.Current.Level = 1;
            BeginCity(flow: true);

            GuideTextDriver.Ensure();
            Engine.Step(30);

            Assert.Equal(GuideKind.GpsLoading, GuideText.Shown);
            var view = GuideTextDriver.View;
            Assert.Same(view, UiManager.Instance.Find(930000));
            Engine.Step(60 * 4);
            // The map prompt over, the city's name comes up for 3 s.
            Assert.Equal("Cras", TextOf(view, "ID_GUIDETEXT_ADV_CRAS"));
            Assert.Equal(GuideKind.Cras, GuideText.Shown);
            Engine.Step(60 * 3);
            // A new driver with no quest done is still a rookie.
            Assert.Equal(GuideKind.BeginnerQuest, GuideText.Shown);
            Assert.Equal("New driver: take the beginner quest at a station.", TextOf(view, "ID_GUIDETEXT_ADV_BEGINNERQUEST"));
            Assert.False(view.Control("ID_GUIDETEXT_ADV_GPSLOADING").gameObject.activeSelf);
        }

        [Fact]
        public void UndercityRunFromTheEntranceToTheClearedReward()
        {
            var player = InMoonPalace();
            UndercityEntrance.Attach(CitySession.Current, "moonpalace");
            // The stage's fixed waits (loading, start camera, briefings) pass at once.
            UndercityStage.GlobalTimeScale = 0f;
            var p = PlayerProfile.Current;
            // A cleared run drops an item; a fixed draw drops the enhancer.
            UnityEngine.Random.InitState(1);

            StopAt(player, "post_1st_00784", 20);
            Assert.Equal("Welcome, Tester. Below this gate lies the Undercity.\nWill you go down?", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_UCACCEPT");
            Assert.Equal("The way down costs 600 Mito. Pay it?", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_ACCEPT");

            // The three bot partners take the towers; the driver breaks the barriers and the main hub.
            var stage = UndercityStage.Active;
            for (int i = 0; i < 300 && stage.Phase != UndercityStage.State.MainHub; i++) Engine.Step(60);
            Assert.Equal(UndercityStage.State.MainHub, stage.Phase);
            Assert.Equal(stage.HubTotal, stage.Party.Sum(m => m.Score.Hubs + m.Score.Jumps));
            for (int b = 795; b <= 809; b++) StopAt(player, "post_1st_00" + b, 2);
            StopAt(player, "post_1st_00793", 2);
            Assert.Equal((15, 1), (stage.Score.Barriers, stage.Score.MainHub));

            // The first wave is the install's two Runners.
            for (int i = 0; i < 10 && stage.Phase != UndercityStage.State.HuvWave; i++) Engine.Step(30);
            Assert.Equal(new[] { "Runner", "Runner" }, stage.Huvs.Select(h => h.Info.UiName));
            for (int i = 0; i < 400 && UndercityStage.Active; i++) Engine.Step(60);

            // Level 10: 100 a barrier, 1500 the main hub, 5000 + 300 a level for the clear, less
            // the 600 fee.
            Assert.True(stage.Cleared);
            Assert.Equal(50000 + 15 * 100 + 1500 + 5000 + 3000 - 600, p.Mito);
            Assert.Null(UndercityStage.Active);
            Assert.True(MissionPosts.Flat(player.transform.position, MissionPosts.Find("post_1st_00784").Position) < 1f);
        }

        [Fact]
        public void UndercityEntranceExplainsPageByPageAndTurnsAwayADriverShortOfTheFee()
        {
            var player = InMoonPalace();
            UndercityEntrance.Attach(CitySession.Current, "moonpalace");
            PlayerProfile.Current.Mito = 500;
            StopAt(player, "post_1st_00784", 20);

            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_WHATISUC");
            Assert.Equal("First the hub field: touch the white towers, jump onto the red ones.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_NEXT");
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_NEXT");
            Assert.Equal("Last, stop the HUV waves and their boss before time runs out.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");
            Assert.Equal("Welcome, Tester. Below this gate lies the Undercity.\nWill you go down?", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));

            // Moon Palace asks 600 Mito.
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_UCACCEPT");
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_ACCEPT");
            Assert.Equal("You don't have the Mito for the fee. Come back with more.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Engine.Step(10);
            Assert.Null(UndercityStage.Active);
            Assert.Equal(500, PlayerProfile.Current.Mito);
        }

        [Fact]
        public void VirtualHuvPostSignsUpForAMatchThatPaysItsResult()
        {
            var car = InMoonPalace();
            EventObjects.Ensure();
            var p = PlayerProfile.Current;

            StopAt(car, "post_1st_vhuv");
            Assert.Equal("Virtual HUV", TextOf(Script, "ID_QUESTDIALOG_NAME"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_VC44");
            var match = VirtualChase.Active;
            Assert.Equal("1", TextOf(VirtualChase.WaitId, "ID_VIRTUAL_CHASING_WAIT44_TEXT"));
            // Seven simulated drivers sign up over 12 s, then the full roster's notice waits for OK.
            Engine.Step(60 * 12 + 1);
            Click(UiManager.Instance.Find(VirtualChase.NoticeId), "ID_VIRTUAL_CHASING_OK");
            Assert.Equal(VirtualChase.Phase.Running, match.State);
            Assert.Null(UiManager.Instance.Find(VirtualChase.WaitId));

            // The HUV is one of the install's; a second bump inside the cooldown doesn't score.
            Assert.Contains(match.Huv.Info.UiName, new[] { "Runner", "Dodger" });
            match.Huv.SimulateHit(10f);
            match.Huv.SimulateHit(10f);
            Assert.Equal(1, match.PlayerCrashes);
            match.FinishNow();
            Engine.Step(2);

            bool won = match.WhiteCrashes > match.RedCrashes;
            Assert.Equal(50000 + VirtualChase.Reward.Mito(10, won), p.Mito);
            Assert.Equal(VirtualChase.Reward.Exp(10, 1, won).ToString(), TextOf(VirtualChase.ResultId, "ID_VIRTUAL_CHASING_RESULT_EXP"));
            Assert.Equal(1, MissionRecords.Current.VirtualPlayed);
        }

        [Fact]
        public void VirtualHuvSignUpIsRefusedWhileWaitingInTheRushTimeZone()
        {
            var car = InMoonPalace();
            EventObjects.Ensure();
            var rush = RushTime.Attach(CitySession.Current, "moonpalace");
            // The zone is a chase spawn point drawn at random; this seed draws one that takes in the
            // Virtual HUV post.
            UnityEngine.Random.InitState(3);
            rush.Announce();

            StopAt(car, "post_1st_vhuv");
            Assert.True(RushTime.Participating);
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_VC88");

            Assert.Null(VirtualChase.Active);
            Assert.Equal("You can't sign up while you wait in the Rush Time zone.", TextOf(20000, "ID_POPUP_TEXT"));
        }

        [Fact]
        public void NewDriverWhoSkipsTheLessonPicksAnUnlockedRewardCar()
        {
            InMoonPalace();
            var p = PlayerProfile.Current;
            p.Apprentice = true;
            p.Cars.Add(new OwnedCar { VehicleIndex = 1 });

            // The battle zone: the instructor speaks, then asks.
            ApprenticeCourse.BattleZone(true);
            Assert.Equal("This is where the course starts.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");
            Assert.Equal("Welcome, new driver! Take the driving lesson first?", TextOf(20000, "ID_POPUP_TEXT"));
            Click(UiManager.Instance.Find(20000), "ID_POPUP_NO");

            // A skipped course grades 3: the School GT (15000) is locked, the School Pro (45000) isn't.
            var pick = ApprenticeRewardPick.View;
            Assert.Equal("School GT", ApprenticeRewardPick.Selected.UiName);
            Assert.True(ApprenticeRewardPick.Locked);
            Click(pick, "ID_CREATECAR_SELECT_NEXT");
            Assert.True(ApprenticeRewardPick.IsOpen);
            Click(pick, "ID_CREATECAR_SELECT_SELCARNEXT");
            Click(pick, "ID_CREATECAR_SELECT_NEXT");

            Assert.False(ApprenticeRewardPick.IsOpen);
            Assert.False(p.Apprentice);
            Assert.Equal((2, 1, 22), (p.Cars.Count, p.CurrentCar, p.Cars[1].VehicleIndex));
        }

        [Fact]
        public void LessonSendsADriverWhoDidNotDriftBackToTheLine()
        {
            var car = InMoonPalace();
            var game = GameFlow.Instance;
            (game.City, ApprenticeCourse.CountdownSeconds) = ("moonpalace", 0f);
            typeof(GameFlow).GetField("inCity", Any).SetValue(game, true);
            PlayerProfile.Current.Apprentice = true;

            ApprenticeCourse.Begin(true);
            Engine.Step(2);
            var course = ApprenticeCourse.Active;
            Assert.Equal("Drift through gate 1 within 12 seconds, then through gate 2 within 22.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");
            Engine.Step(5);

            // Gate 1 of the school's course crossed without a drift: back to the line at 14 s,
            // even for a driver who goes on through gates 2 and 3 meanwhile.
            MoveTo(car, new Vector3(280f, 0.5f, -770f));
            Engine.Step(2);
            Assert.Equal("No drift at that gate. Back to the line!", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");
            foreach (float z in new[] { -710f, -610f })
            {
                MoveTo(car, new Vector3(280f, 0.5f, z));
                Engine.Step(2);
            }
            Assert.Equal(3, course.Step);
            Engine.Step(60 * 15);
            Assert.Equal((2, 0), (course.Step, course.Gates.Count));
            // The line is at z -840; the car waits 8 m behind it.
            Assert.InRange(car.transform.position.z, -850f, -846f);

            // With a drift the gate counts and the lesson goes on.
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");
            Engine.Step(5);
            course.SimulateDrift(0.8f);
            MoveTo(car, new Vector3(280f, 0.5f, -770f));
            Engine.Step(2);
            Assert.Equal((2, 1), (course.Step, course.Gates.Count));
        }

        [Fact]
        public void BoxDeliveredToTheHarvestRestaurantPaysReceiptsByGrade()
        {
            var car = InMoonPalace();
            SeasonEvents.Override = EventSeason.Harvest;
            EventNet.Rng = new System.Random(5);
            var p = PlayerProfile.Current;
            p.Give("eventbox_result_02");
            EventObjects.Ensure();

            // Stopped at the restaurant, the chef speaks.
            StopAt(car, "post_1st_harvest_01");
            Assert.Equal("Got a harvest box for me? I pay in receipts.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_ACCEPT");

            // A medium box counts two steps: the chef's grade (1 to 3) times two receipts.
            int receipts = p.Count(Harvest.Receipt);
            Assert.Equal(0, p.Count("eventbox_result_02"));
            Assert.Contains(receipts, new[] { 2, 4, 6 });
            Assert.Equal(receipts, EventNet.State(p).HarvestReceipts);
            string line = receipts == 6 ? "Superb! The best box this season." : receipts == 4 ? "Good box, thank you." : "It will do.";
            Assert.Equal(line, TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
        }

        [Fact]
        public void ChristmasTreeTakesItsStarOnlyOnceTheOtherNineHang()
        {
            var car = InMoonPalace();
            SeasonEvents.Override = EventSeason.Christmas;
            var p = PlayerProfile.Current;
            p.Give(XmasTree.GiftBox, 5);
            // Eight of the nine ordinary decorations already hang on the Moon Palace tree.
            EventNet.State(p).XmasMask[XmasTree.CityIndex("moonpalace")] = 0xFF;
            EventObjects.Ensure();
            StopAt(car, "post_1st_xmas_01");
            var tree = XmasTree.View;

            Assert.False(tree.Control("ID_XMASTREEEVENT_BTN_ICON10").gameObject.activeSelf);
            Click(tree, "ID_XMASTREEEVENT_BTN_ICON9");
            Engine.Step(60);
            Assert.True(tree.Control("ID_XMASTREEEVENT_BTN_SOLD_ICON9").gameObject.activeSelf);
            Click(tree, "ID_XMASTREEEVENT_BTN_ICON10");

            Assert.Equal(0x3FF, EventNet.State(p).XmasMask[XmasTree.CityIndex("moonpalace")]);
            Assert.Equal((3, 2), (p.Count(XmasTree.GiftBox), p.Count(XmasTree.Ticket)));
            // One finished city gives the Christmas bonus of 30 %.
            Assert.Equal(30, SeasonEvents.XmasBonusPct);
        }

        [Fact]
        public void PropsHandedInPayTheRaffleTicketAndHideANewSet()
        {
            var car = InMoonPalace();
            SeasonEvents.Override = EventSeason.Indy4;
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            EventObjects.Ensure();
            Engine.Step(1);

            // The hiding places stand apart: each stop finds one prop, with its line and its ob event.
            var lines = new[] { "You found my fedora, Tester!", "My whip! Keep looking.", "The crystal skull! Bring me all three." };
            foreach (var spot in EventObjects.Instance.Spots.Where(s => s.Kind == EventObjects.Kind.Prop).ToList())
            {
                StopAt(car, spot.Post);
                Assert.Equal(lines[spot.Index], TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
                Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");
                Assert.Equal((32 + spot.Index, "Indiana Jones 4 Event"), (ObEvent.Showing, TextOf(ObEvent.Dialog, "ID_OBEVENT_TITLE")));
                Click(ObEvent.View, "ID_OBEVENT_OK");
            }
            Assert.Equal(PropEvent.Props.Length, PropEvent.Props.Count(x => p.Count(x) == 1));

            // Handing them in repicks the hiding places while the spots are walked.
            var thrown = new List<string>();
            System.Action<string, string> watch = (kind, text) => { if (kind == "Exception") thrown.Add(text); };
            Engine.Logged += watch;
            StopAt(car, "post_1st_00658");
            Engine.Logged -= watch;
            Assert.Empty(thrown);
            Assert.Equal("All three! Here is your raffle ticket and 5,000 Mito.", TextOf(Script, "ID_QUESTDIALOG_CONTENT_1ST"));
            Assert.Equal((1, mito + 5000), (p.Count("i_n_00054"), p.Mito));
            Assert.Equal(3, EventObjects.Instance.Spots.Count(s => s.Kind == EventObjects.Kind.Prop));
            Click(UiManager.Instance.Find(Script), "ID_QUESTDIALOG_DONE");
            Assert.Equal(35, ObEvent.Showing);
        }

        [Fact]
        public void LadderButtonOpensOfflineOnThePlayersPageAndPagesBack()
        {
            var car = InMoonPalace();
            var p = PlayerProfile.Current;
            (p.LadderPoints, p.PvpRaces, p.PvpWins) = (0, 5, 2);
            var hud = GameFlow.Instance.gameObject.AddComponent<Hud>();
            hud.Car = car;
            hud.Show();

            Click(hud.MainBar, "ID_MAINBUTTON_ADV_LADDER");

            // Twenty computer drivers all hold 880 points or more, so the player is 21st, on page 3.
            Assert.Equal(new[] { "21", "Tester", "-", "5 (2 W)", "0 pt" }, Ladder.Shown[0]);
            Assert.Equal("", Ladder.Shown[1][1]);
            Click(Ladder.View, "ID_LADDER_TABSERVER_PAGE0");
            Assert.Equal("1", Ladder.Shown[0][0]);
            Assert.Equal(10, Ladder.Shown.Count(r => r[1] != ""));
        }

        [Fact]
        public void ChaseCaughtDuringChristmasDropsAnOrnament()
        {
            InMoonPalace();
            SeasonEvents.Override = EventSeason.Christmas;
            var p = PlayerProfile.Current;
            EventObjects.Ensure();

            // The first tick sets the day's baseline and gives nothing for earlier chases.
            Engine.Step(10);
            Assert.Equal(0, p.Count("i_n_00088"));
            p.HuvCaught++;
            Engine.Step(60 * 3);

            Assert.Equal(1, p.Count("i_n_00088"));
            Assert.Equal(1, EventNet.State(p).DayDrops);
        }
    }
}
