using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Program.Tests.TestFiles;

namespace Program.Tests
{
    /// <summary>The event jobs offline: undercity, virtual HUV, apprentice course, live events, ladder, ending and guide text.</summary>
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
            GuideText.HideAll();
            Ladder.Close();
            Apprentice.ResetCache();
            ApprenticeHost.ResetSession();
            base.Dispose();
        }

        /// <summary>
        /// The smallest undercity hall of cras (posts 791 on): the entrance at the origin, four
        /// starts, the main hub, five barriers and one red tower, along +x.
        /// </summary>
        private void WriteHall()
        {
            var posts = new List<string[]> { new[] { "post_3rd_00791", "Undercity", "0 0 0" }, new[] { "post_3rd_00800", "Main", "1000 0 0" } };
            posts.AddRange(Enumerable.Range(792, 4).Select(n => new[] { $"post_3rd_00{n}", "Start", $"{(n - 790) * 100} 0 0" }));
            posts.AddRange(Enumerable.Range(802, 5).Select(n => new[] { $"post_3rd_00{n}", "Barrier", $"{1100 + (n - 802) * 100} 0 0" }));
            posts.Add(new[] { "post_3rd_00817", "Red", "800 0 0" });
            Write("world\\data\\icon_craspeda_client.tdf", Tdf(posts.ToArray()));
        }

        /// <summary>A road of cras: two lanes, one each way, 2 km along +z.</summary>
        private void WriteRoad() =>
            Write("cras\\cras.tcs", Tcs(
                Enumerable.Range(0, 41).Select(i => (3f, i * 50f)).ToArray(),
                Enumerable.Range(0, 41).Select(i => (-3f, 2000f - i * 50f)).ToArray()));

        [Fact]
        public void EndingTagInAQuestScriptRunsTheCreditsToTheirEnd()
        {
            GlobalText("10670\tThe ROO team");
            Write("game\\credits\\credits.dat", "stand-in\nThanks for playing\t1\t0\n");
            Mount();

            StepQuestRunner.PlayScript("<ending roo>", "Finale");

            var credits = EndingCredits.Current;
            Assert.True(credits.Roo);
            Assert.Equal("The ROO team", credits.TeamLines[0].Text);
            Assert.Equal("Thanks for playing", credits.RollLines.Single().Text);
            // The fade and the 32 s of team captions pass before the driver's card.
            Engine.Step(60 * 35);
            Assert.Equal(2, credits.Phase);
            Engine.Step(60 * 95);
            Assert.Null(EndingCredits.Current);
            Assert.True(credits == null);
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
            // A new driver with no quest done is still a rookie.
            Assert.Equal(GuideKind.BeginnerQuest, GuideText.Shown);
            Assert.Equal("New driver: take the beginner quest at a station.", TextOf(view, "ID_GUIDETEXT_ADV_BEGINNERQUEST"));
            Assert.False(view.Control("ID_GUIDETEXT_ADV_GPSLOADING").gameObject.activeSelf);
        }

        [Fact]
        public void UndercityRunFromTheEntranceToTheClearedReward()
        {
            GlobalText("UC_Enter\t<ucname Tatiana><ucmsg Welcome below.>", "UC_NeedMito\t<ucmsg The fee is %d Mito.>");
            WriteHall();
            // A cleared run drops an item, named from the crafting table.
            Write("init\\alchemy_skillbook.xlt", TestFiles.Xlt("Index\tId"));
            Layout(Dialog(600000, "ID_QUESTDIALOG_ACCEPT ID_QUESTDIALOG_UCACCEPT", "ID_QUESTDIALOG_NAME ID_QUESTDIALOG_CONTENT_1ST"));
            var player = BeginCity(ground: true, flow: true).Car;
            UndercityEntrance.Attach(CitySession.Current, "cras");
            // The stage's fixed waits (loading, start camera, briefings) pass at once.
            UndercityStage.GlobalTimeScale = 0f;

            Engine.Step(20);
            Assert.Equal("Welcome below.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_UCACCEPT");
            Assert.Equal("The fee is 2100 Mito.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_ACCEPT");

            // The three bot partners take the red tower, then the five barriers.
            var stage = UndercityStage.Active;
            Engine.Step(60 * 12);
            Assert.Equal((UndercityStage.State.MainHub, 1), (stage.Phase, stage.Party.Sum(m => m.Score.Jumps)));
            Engine.Step(60 * 41);
            Assert.Equal(5, stage.Party.Sum(m => m.Score.Barriers));
            MoveTo(player, new Vector3(1000f, 1f, 0f));
            Engine.Step(60 * 2);

            // No HUV waves are listed, so the main hub clears the run: 1500 + 5000 + 300 per
            // level, less the 2100 fee. The car is back at the entrance.
            Assert.True(stage.Cleared);
            Assert.Equal(50000 + 7400, PlayerProfile.Current.Mito);
            Assert.Null(UndercityStage.Active);
            Assert.True(MissionPosts.Flat(player.transform.position, Vector3.zero) < 1f);
        }

        [Fact]
        public void UndercityEntranceExplainsPageByPageAndTurnsAwayADriverShortOfTheFee()
        {
            GlobalText("UC_Enter\t<ucmsg Welcome below.>", "UC_Intro\t<ucmsg Hubs first.><next><ucmsg Then the HUVs.>",
                "UC_NeedMito\t<ucmsg The fee is %d Mito.>", "UC_Err_NeedMito\t<ucmsg Come back with more Mito.>");
            WriteHall();
            Layout(Dialog(600000, "ID_QUESTDIALOG_NEXT ID_QUESTDIALOG_DONE ID_QUESTDIALOG_ACCEPT ID_QUESTDIALOG_UCACCEPT ID_QUESTDIALOG_WHATISUC",
                "ID_QUESTDIALOG_CONTENT_1ST"));
            BeginCity(flow: true);
            UndercityEntrance.Attach(CitySession.Current, "cras");
            PlayerProfile.Current.Mito = 2000;
            Engine.Step(20);

            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_WHATISUC");
            Assert.Equal("Hubs first.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_NEXT");
            Assert.Equal("Then the HUVs.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_DONE");
            Assert.Equal("Welcome below.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));

            // Cras asks 2100 Mito.
            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_UCACCEPT");
            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_ACCEPT");
            Assert.Equal("Come back with more Mito.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Engine.Step(10);
            Assert.Null(UndercityStage.Active);
            Assert.Equal(2000, PlayerProfile.Current.Mito);
        }

        [Fact]
        public void BoxDeliveredToTheHarvestRestaurantPaysReceiptsByGrade()
        {
            GlobalText("GHRestaurant\t<text Got a box for me?>", "GHRestaurantAccept1\t<text Superb!>");
            Write("world\\data\\icon_craspeda_client.tdf", Tdf(new[] { "post_3rd_harvest_01", "Restaurant", "0 0 0" }));
            // The chef grades every box 3.
            Write("init\\rewardgroup.xlt", TestFiles.Xlt("GroupId\tReward_Type\tItemId\tReward_Count\tProbability",
                "restaurant_evaluation\tNormalItem\tgrade\t3\t100"));
            Layout(Dialog(600000, "ID_QUESTDIALOG_ACCEPT ID_QUESTDIALOG_DONE", "ID_QUESTDIALOG_CONTENT_1ST"));
            SeasonEvents.Override = EventSeason.Harvest;
            var p = PlayerProfile.Current;
            p.Give("eventbox_result_02");
            BeginCity(flow: true);
            EventObjects.Ensure();

            // Stopped at the restaurant, the chef speaks.
            Engine.Step(5);
            Assert.Equal("Got a box for me?", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Click(UiManager.Instance.Find(600000), "ID_QUESTDIALOG_ACCEPT");

            // A box without a value row counts one step: three receipts.
            Assert.Equal(0, p.Count("eventbox_result_02"));
            Assert.Equal(3, p.Count(Harvest.Receipt));
            Assert.Equal(3, EventNet.State(p).HarvestReceipts);
            Assert.Equal("Superb!", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
        }

        [Fact]
        public void ChristmasTreeTakesItsStarOnlyOnceTheOtherNineHang()
        {
            GlobalText();
            Write("world\\data\\icon_craspeda_client.tdf", Tdf(new[] { "post_3rd_xmas_01", "Tree", "0 0 0" }));
            string Icons(string name) => string.Join(" ", Enumerable.Range(1, 10).Select(i => name + i));
            Layout(Dialog(XmasTree.Dialog, Icons("ID_XMASTREEEVENT_BTN_ICON"), Icons("ID_XMASTREEEVENT_BTN_SOLD_ICON")));
            SeasonEvents.Override = EventSeason.Christmas;
            var p = PlayerProfile.Current;
            p.Give(XmasTree.GiftBox, 5);
            // Eight of the nine ordinary decorations already hang on the cras tree.
            EventNet.State(p).XmasMask[0] = 0xFF;
            BeginCity(flow: true);
            EventObjects.Ensure();
            Engine.Step(5);
            var tree = XmasTree.View;

            Assert.False(tree.Control("ID_XMASTREEEVENT_BTN_ICON10").gameObject.activeSelf);
            Click(tree, "ID_XMASTREEEVENT_BTN_ICON9");
            Engine.Step(60);
            Assert.True(tree.Control("ID_XMASTREEEVENT_BTN_SOLD_ICON9").gameObject.activeSelf);
            Click(tree, "ID_XMASTREEEVENT_BTN_ICON10");

            Assert.Equal(0x3FF, EventNet.State(p).XmasMask[0]);
            Assert.Equal((3, 2), (p.Count(XmasTree.GiftBox), p.Count(XmasTree.Ticket)));
            // One finished city gives the Christmas bonus of 30 %.
            Assert.Equal(30, SeasonEvents.XmasBonusPct);
        }

        [Fact]
        public void VirtualHuvMatchFillsItsRosterThenPaysTheResult()
        {
            GlobalText();
            WriteRoad();
            Write("vehicle\\huv\\huv01.nif", TestFiles.Nif());
            Write("vehicle\\huv\\huv01_a_tire.nif", TestFiles.Nif());
            Layout(Dialog(VirtualChase.WaitId, statics: "ID_VIRTUAL_CHASING_WAIT44_TEXT"), Dialog(VirtualChase.NoticeId, "ID_VIRTUAL_CHASING_OK"),
                Dialog(VirtualChase.PlayInfoId), Dialog(VirtualChase.HudId),
                Dialog(VirtualChase.ResultId, statics: "ID_VIRTUAL_CHASING_RESULT_EXP ID_VIRTUAL_CHASING_RESULT_MITO"));
            GameTables.Huvs.Add(new VehicleInfo { Index = 1, UniqueId = 9001, CarName = "Huv", UiName = "Runner", FileName = "huv01.nif" });
            BeginCity(flow: true);
            var p = PlayerProfile.Current;

            // The mode's own entry: no menu or NPC of the game reaches it yet.
            var match = VirtualChase.Register(4);
            Assert.Equal("1", TextOf(VirtualChase.WaitId, "ID_VIRTUAL_CHASING_WAIT44_TEXT"));
            // Seven simulated drivers sign up over 12 s, then the full roster's notice waits for OK.
            Engine.Step(60 * 12 + 1);
            Click(UiManager.Instance.Find(VirtualChase.NoticeId), "ID_VIRTUAL_CHASING_OK");
            Assert.Equal(VirtualChase.Phase.Running, match.State);
            Assert.Null(UiManager.Instance.Find(VirtualChase.WaitId));

            // A second bump inside the cooldown doesn't score.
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
        public void NewDriverWhoSkipsTheLessonPicksAnUnlockedRewardCar()
        {
            GlobalText("11340\tTake the lesson?");
            // Reward cars are the player cars worth 10000 or more; a skipped course grades 3,
            // which unlocks only cars worth 40000 or more.
            Write("init\\vehiclelist.xlt", TestFiles.Xlt("more", "Index\tUnique Id\tDesc\tSupport\tFile Name\tSellable",
                "1\t101\tPlayerCar\t1\tcar01.nif\t15000", "2\t102\tPlayerCar\t1\tcar01.nif\t45000"));
            Layout(Dialog(900, "ID_POPUP_YES ID_POPUP_NO", "ID_POPUP_TEXT"), Dialog(4160000, "ID_CREATECAR_SELECT_SELCARNEXT ID_CREATECAR_SELECT_NEXT"));
            UseCars(TestCar, new VehicleInfo { Index = 2, UniqueId = 102, CarName = "Big", UiName = "Big GT", FileName = "car01.nif" });
            var p = PlayerProfile.Current;
            p.Apprentice = true;
            p.Cars.Add(new OwnedCar { VehicleIndex = 1 });

            // The lobby's tutorial button.
            ApprenticeCourse.TutorialButton();
            Assert.Equal("Take the lesson?", TextOf(900, "ID_POPUP_TEXT"));
            Click(UiManager.Instance.Find(900), "ID_POPUP_NO");

            var pick = ApprenticeRewardPick.View;
            Assert.True(ApprenticeRewardPick.Locked);
            Click(pick, "ID_CREATECAR_SELECT_NEXT");
            Assert.True(ApprenticeRewardPick.IsOpen);
            Click(pick, "ID_CREATECAR_SELECT_SELCARNEXT");
            Click(pick, "ID_CREATECAR_SELECT_NEXT");

            Assert.False(ApprenticeRewardPick.IsOpen);
            Assert.False(p.Apprentice);
            Assert.Equal((2, 1, 2), (p.Cars.Count, p.CurrentCar, p.Cars[1].VehicleIndex));
        }

        [Fact]
        public void LadderOpensOfflineOnThePlayersPageAndPagesBack()
        {
            Layout(Dialog(3910000),
                Dialog(3930000, "ID_LADDER_TABSERVER_PAGE0 ID_LADDER_TABSERVER_PAGE1 ID_LADDER_TABSERVER_PAGE2", "ID_LADDER_TABSERVER_LB"));
            var p = PlayerProfile.Current;
            (p.LadderPoints, p.PvpRaces, p.PvpWins) = (0, 5, 2);

            Ladder.Open();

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
            GlobalText();
            Mount();
            UiManager.Ensure();
            SeasonEvents.Override = EventSeason.Christmas;
            var p = PlayerProfile.Current;
            BeginCity(flow: true);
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
