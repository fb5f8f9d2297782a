using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The city missions played offline: chase, deliveries, instant missions, patrols, step quests, the quest board, Mita 500 and Rush Time.</summary>
    public class MissionJobTests : GameTest
    {
        public MissionJobTests()
        {
            NoBonuses();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 10 };
        }

        /// <summary>The start into Moon Palace on the stand-in install, as a driver of this level, with no bonus on top of rewards.</summary>
        private GameFlow Enter(int level)
        {
            var flow = EnterCity(new PlayerProfile { Name = "Tester", Level = level, Cars = { new OwnedCar { VehicleIndex = 1 } } });
            NoBonuses();
            return flow;
        }

        /// <summary>Moon Palace's spots (game x, z) where the missions' posts stand.</summary>
        private static Vector3 At(float x, float z) => new Vector3(x, 0.5f, z);

        private static readonly Vector3 Station2 = At(-40f, -564f);

        /// <summary>Puts the car at rest on a spot and lets the game see it there.</summary>
        private static void Reach(GameFlow flow, Vector3 at, int frames = 30)
        {
            MoveTo(flow.PlayerCar, at);
            Engine.Step(frames);
        }

        [Fact]
        public void ChaseCallTakenWithTabPaysForTheStoppedHuv()
        {
            // Past level 6 the HUV calls come by themselves, the first 25 s into the city.
            Enter(10);
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            Engine.Step(60 * 25);
            Assert.True(UiManager.Instance.Find(ChaseScreens.OfferId));
            Assert.Equal(GuideKind.HuvStart, GuideText.Shown);
            Commands("key Tab");

            var chase = ChaseMission.Active;
            Assert.NotNull(chase);
            Assert.Equal(1, chase.HuvsLeft);
            Assert.Contains(chase.Target.Info.UniqueId, new[] { 11001, 11002 });
            // Seeded so that the caught HUV drops one of the chase's items.
            UnityEngine.Random.InitState(1);
            chase.Target.SimulateHit(chase.MaxHealth);

            // Level 10: 300 + 60 per level exp and 2500 + 400 per level Mito.
            Assert.Null(ChaseMission.Active);
            Assert.Equal((1, mito + 6500), (p.HuvCaught, p.Mito));
            Assert.Equal(900, ChaseMission.LastRows[0].Exp);
            Assert.Equal("6500 Mito", TextOf(ChaseScreens.ResultId, "ID_CHASERESULT_MITO"));
            // The drop is named in the chat as the bag names it.
            Assert.Equal("i_n_00031", p.Items.Single().Id);
            Assert.Contains("Obtained Circuit Chip.", Commands("screen"));
        }

        [Fact]
        public void ChaseStartedByHotkeyIsLostWithoutRewardWhenItsClockRunsOut()
        {
            Enter(1);
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            Commands("key H");
            var chase = ChaseMission.Active;
            Assert.NotNull(chase);
            Assert.True(UiManager.Instance.Find(ChaseScreens.PlayInfoId));
            // The car stands still; Moon Palace is too small to lose it by distance, so the 150 s run out.
            Engine.Step(60 * 152);

            Assert.Null(ChaseMission.Active);
            Assert.Equal(7, chase.Mode);
            Assert.Equal((0, mito), (p.HuvCaught, p.Mito));
            Assert.False(UiManager.Instance.Find(ChaseScreens.PlayInfoId));
        }

        [Fact]
        public void BossChaseBringsOutTheConvoyEscortsOnceFortyPercentIsGone()
        {
            Enter(10);
            // B picks one of the bosses; the big boss, which has no convoy, is kept out of this one.
            GameTables.BossHuvs.RemoveAll(h => h.UniqueId == 11009);
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            Commands("key B");
            var chase = ChaseMission.Active;
            var boss = chase.Target;
            Assert.Equal((true, 11004, 300f), (chase.Boss, boss.Info.UniqueId, chase.MaxHealth));
            Assert.Empty(boss.Convoy.Escorts);
            boss.SimulateHit(110f);
            Engine.Step(60 * 6);
            Assert.False(boss.Convoy.Split);
            // Its bosshuvinfo row splits it at 40% gone, after its 5 s countdown.
            boss.SimulateHit(20f);
            Engine.Step(60 * 6);
            Assert.True(boss.Convoy.Split);
            Assert.Equal(GuideKind.BossHp, GuideText.Shown);
            Assert.Equal(new[] { "Convoy Escort Left", "Convoy Escort Right" }, boss.Convoy.Escorts.Select(e => e.name));

            boss.SimulateHit(170f);
            Assert.Null(ChaseMission.Active);
            // Level 10: 12000 + 400 per level Mito for a boss.
            Assert.Equal((1, mito + 16000), (p.BossesCaught, p.Mito));
        }

        [Fact]
        public void DeliveryFromTheStationBoardPaysItsMedalRanksTheRunAndShowsInTheDeliveryTab()
        {
            var flow = Enter(10);
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            Reach(flow, Station2);
            Commands("click ID_ENTRANCE_RQHOUSE_ARBEIT");
            Assert.Equal("Pick up the flowers at the Flower Shop and take them to the Chapel.\nBe quick: they wilt.",
                TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Commands("click ID_QUESTDIALOG_ACCEPT");
            Assert.Equal("Flower Run", DeliveryService.Active.Job.Title);
            // The Interface option's basic choice swaps the tracker to the classic window, which
            // keeps deliveries on its third tab.
            Commands("key Escape", "click ID_QUIT_OPTION", "click ID_OPTIONBASE_TAB_VIDEO", "click ID_OPTION_VIDEO_MAINUI",
                "click row 0", "click ID_OPTIONBASE_APPLY", "wait 40");
            Assert.Equal(2, MissionTracker.Tab);
            Assert.Equal(("Flower Run", "0/2"), (TextOf(MissionTracker.ClassicId, "ID_INSTANTMISSION_INMISSION_CONTENT1ST"),
                TextOf(MissionTracker.ClassicId, "ID_INSTANTMISSION_INMISSION_CONTENT2ND")));

            Reach(flow, At(40f, -540f), 2);
            Assert.Equal("1/2", MissionTracker.Entries.Single().Progress);
            Reach(flow, At(-40f, -620f), 2);

            // Gold: under 60 s pays 600 exp and 1200 Mito.
            Assert.Equal(mito + 1200, p.Mito);
            Assert.Equal((1, 1), (MissionRecords.Current.For("d_01001").Medal, MissionRecords.Current.For("d_01001").Completed));
            var rank = UiManager.Instance.Find(QsRankList.DialogId);
            Assert.Equal(("Flower Run", "1"), (TextOf(rank, "ID_QSRANKLIST_TITLE"), TextOf(rank, "ID_QSRANKLIST_MYBESTRANK")));
        }

        [Fact]
        public void SlowDeliveryPaysTheNoMedalRowAndOnePastTwiceBronzeFails()
        {
            var flow = Enter(10);
            var delivery = DeliveryService.Instance;
            var job = DeliveryService.FindJob("d_01001");
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            // Slower than bronze (100 s) but within twice it: the no-medal row pays.
            delivery.Begin(job);
            delivery.Elapsed = 101f;
            Reach(flow, At(40f, -540f), 2);
            Reach(flow, At(-40f, -620f), 2);
            Assert.Equal(mito + 100, p.Mito);
            Assert.Equal((0, 1), (MissionRecords.Current.For("d_01001").Medal, MissionRecords.Current.For("d_01001").Completed));

            Reach(flow, Station2, 2);
            delivery.Begin(job);
            delivery.Elapsed = 200.5f;
            Engine.Step(2);
            Assert.Null(DeliveryService.Active);
            Assert.Equal((2, 1), (MissionRecords.Current.For("d_01001").Runs, MissionRecords.Current.For("d_01001").Completed));
            Assert.Equal(mito + 100, p.Mito);
        }

        [Fact]
        public void InstantMissionCallPaysOnceItsHuvIsCaught()
        {
            Enter(1);
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            // The first call comes 90 s into the city; at level 1 it is the HUV sweep.
            Engine.Step(60 * 90);
            // The call is no HUV chase's.
            Assert.Equal(GuideKind.BeginnerQuest, GuideText.Shown);
            Commands("key Tab");
            Assert.Equal("HUV Sweep", MissionTracker.Entries.Single().Title);
            Assert.Equal("HUV Sweep\nStop a HUV within five minutes.", TextOf(InstantMissions.DescId, "ID_INSTANTMISSION_DESC_TEXT"));
            p.HuvCaught++;
            Engine.Step(1);

            Assert.Null(InstantMissions.Instance.Current);
            Assert.Empty(MissionTracker.Entries);
            // Level 1: {Level}*100+200 exp and {Level}*300+1000 Mito.
            Assert.Equal((300L, mito + 1300), (p.Exp, p.Mito));
            Assert.Equal(1, MissionRecords.Current.InstantsCompleted);
        }

        [Fact]
        public void PatrolCalledAtItsPostPaysEachPostAndTheRound()
        {
            var flow = Enter(1);
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            // Near the Watch Post its patrol calls; Tab takes it.
            Reach(flow, At(120f, -645f), 40);
            Commands("key Tab", "click ID_QUESTDIALOG_DONE");
            Assert.Equal("Night Watch", PatrolMission.Active.Row.Title);
            Reach(flow, At(120f, -540f), 2);
            Assert.Equal("1/2", MissionTracker.Entries.Single().Progress);
            Reach(flow, At(280f, -700f), 2);

            // 100 exp and 200 Mito a post, 300 exp for the round.
            Assert.Null(PatrolMission.Active);
            Assert.Equal((500L, mito + 400), (p.Exp, p.Mito));
            Assert.Equal(1, MissionRecords.Current.PatrolsCompleted);
        }

        [Fact]
        public void BeginnerQuestTakenAtTheStationIsClaimedThereAndOpensTheJobBoard()
        {
            var flow = Enter(1);
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            Reach(flow, Station2);
            Assert.False(QuestUnlocks.Of(p).Arbeit);
            Commands("click ID_ENTRANCE_RQHOUSE_BEGINNERQUEST", "click ID_QUESTDIALOG_NEXT", "click ID_QUESTDIALOG_RECV");
            Assert.Equal((1, 0), (p.StepQuest.QuestId, p.StepQuest.Step));

            // A step is reported no sooner than 1.2 s after the accept.
            Engine.Step(80);
            Assert.Equal("(1/2) Reach Fountain Square", TextOf(QuestPlayInfo.DialogId, "ID_QUESTPLAYINFO_CONTENT"));
            // Away from the station, once the city's name is gone, the guide tells of the quest,
            // then of its report.
            Reach(flow, At(-40f, -700f), 60 * 4);
            Assert.Equal(GuideKind.QuestIng, GuideText.Shown);
            Reach(flow, At(-40f, -790f), 30);
            Assert.Equal(1, p.StepQuest.Counter);
            Assert.Equal(GuideKind.RequestHouseGo, GuideText.Shown);
            Commands("click ID_QUESTDIALOG_DONE");
            Reach(flow, Station2);
            Assert.Equal("Well driven. The job board is open to you now.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            Commands("click ID_QUESTDIALOG_REWARD");

            Assert.Equal(new[] { 1 }, p.StepQuestsDone);
            Assert.Equal((2, 500L, mito + 3000), (p.Level, p.Exp, p.Mito));
            Assert.True(QuestUnlocks.Of(p).Arbeit);
        }

        [Fact]
        public void QuestBoardQuestCountsCaughtHuvsAndPaysWhenClaimed()
        {
            Enter(1);
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            Commands("key Q", "click Button Accept#1");
            // The board's story window shows only its own answers.
            var story = UiManager.Instance.Find(600000);
            Assert.False(story.Control("ID_QUESTDIALOG_VC44").gameObject.activeSelf);
            Commands("click ID_QUESTDIALOG_ACCEPT", "key Enter");
            Assert.Equal(1, p.ActiveQuests.Single().QuestId);

            for (int i = 0; i < 2; i++)
            {
                Commands("key H");
                ChaseMission.Active.Target.SimulateHit(300f);
                Commands("key Enter");
            }
            Assert.Equal(2, p.ActiveQuests.Single().Counter);
            Commands("key Q", "click Button Complete", "click ID_QUESTDIALOG_DONE");

            Assert.Equal(new[] { 1 }, p.CompletedQuests);
            Assert.Empty(p.ActiveQuests);
            // Two level-1 chases at 2900 Mito, then the quest's 5000 + 900 per level.
            Assert.Equal(mito + 2 * 2900 + 5900, p.Mito);
        }

        [Fact]
        public void DrivingIntoAMitaStandBuysTheExpBoost()
        {
            UseStandInInstall();
            // Stands within 200 m of the car are picked at random, some twice: this seed puts the
            // car's stand back while it stays there.
            UnityEngine.Random.InitState(7);
            var session = BeginCity(ground: true, flow: true, city: "moonpalace");
            MissionExtras.Attach(session, "moonpalace");
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            MoveTo(session.Car, new Vector3(150f, 0.5f, -650f));
            Engine.Step(15);
            Assert.Equal(MitaDrink.SpotCount, MitaSpots.Instance.Live.Count);

            MoveTo(session.Car, MitaSpots.Instance.Live[0].Position + Vector3.up * 0.5f);
            Engine.Step(15);

            Assert.Equal((mito - MitaDrink.Price, 150, 1), (p.Mito, MitaDrink.Value, MitaDrink.BoughtToday));
            Assert.Equal(1500, MitaDrink.Apply(1000));
            Assert.Equal("First bottle of the day: your EXP runs at 150% for 30 minutes. Drink up!", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));

            // Broke, the car stays at the stand for 3 s: one refusal on screen, not one per check.
            p.Mito = 0;
            Engine.Step(180);
            Assert.Single(UiManager.Instance.OpenViews, v => v && v.Control("ID_POPUP_TEXT"));
        }

        [Fact]
        public void RushTimeBossStoppedByThePlayerPaysTheFinalBlow()
        {
            UseStandInInstall();
            // Drivers join the zone at random.
            UnityEngine.Random.InitState(3);
            var session = BeginCity(ground: true, city: "moonpalace");
            MissionExtras.Attach(session, "moonpalace");
            var rush = RushTime.Instance;
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            // The first Rush is announced 240 s into the city; drivers gather in its zone for 120 s.
            Engine.Step(60 * 241);
            Assert.Equal(RushTime.Phase.Waiting, rush.State);
            MoveTo(session.Car, rush.Zone + Vector3.up * 0.5f);
            Engine.Step(60 * 120);
            Assert.True(RushTime.Joined);
            Assert.Equal("Big Boss", rush.Boss.Info.UiName);
            rush.Boss.SimulateHit(rush.MaxHealth);

            // Level 10 with one hit: 200 + 40 per level + 10 per hit exp; 2000 + 300 per level + 5000 Mito.
            Assert.Equal(RushTime.Phase.Result, rush.State);
            Assert.Equal((mito + 10000, 1, 3), (p.Mito, p.BossesCaught, p.Count("i_n_00003")));
            Assert.Equal("Tester ", TextOf(RushTime.ResultId, "ID_RUSHRESULT_TEAM"));
        }

        [Fact]
        public void MitaBottlesRiseTo250AndStopAtTheStrongestBoost()
        {
            UseStandInInstall();
            var p = PlayerProfile.Current;
            var bought = new List<bool>();
            p.Mito = MitaDrink.Price - 1;
            MitaDrink.Buy(0, bought.Add);
            p.Mito = 10000;
            var values = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                MitaDrink.Buy(0, bought.Add);
                values.Add(MitaDrink.Value);
            }

            Assert.Equal(new[] { false, true, true, true, false }, bought);
            Assert.Equal(new[] { 150, 200, 250, 250 }, values);
            Assert.Equal((10000 - 3 * MitaDrink.Price, 3), (p.Mito, MitaDrink.BoughtToday));
        }
    }
}
