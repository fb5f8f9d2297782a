using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using static Program.Tests.TestFiles;

namespace Program.Tests
{
    /// <summary>The city missions played offline: chase, deliveries, instant missions, step quests, Mita 500 and Rush Time.</summary>
    public class MissionJobTests : GameTest
    {
        private readonly VehicleInfo huv = new VehicleInfo { Index = 1, UniqueId = 9001, CarName = "Huv", UiName = "Runner", FileName = "huv01.nif", Crash = 40 };

        public MissionJobTests()
        {
            UseCars(TestCar);
            GlobalText("Mita500_1\t<text Drink up.>");
            // Rewards name their drops from the recipe book.
            Write("init\\alchemy_skillbook.xlt", TestFiles.Xlt("Index\tId"));
            Write("vehicle\\huv\\huv01.nif", TestFiles.Nif());
            Write("vehicle\\huv\\huv01_a_tire.nif", TestFiles.Nif());
            // A station at the origin and two posts of cras, 100 m apart.
            Write("world\\data\\icon_craspeda_client.tdf", Tdf(
                new[] { "post_3rd_station1", "Station 1", "0 0 0" },
                new[] { "post_3rd_a", "Docks", "0 100 0" },
                new[] { "post_3rd_b", "Bridge", "100 100 0" }));
            // A one-way ring road of four lanes round a 1 km by 2 km block, 40 m off the station.
            Write("cras\\cras.tcs", Tcs(Lane(40, -40, 40, 1960), Lane(40, 1960, 1040, 1960), Lane(1040, 1960, 1040, -40), Lane(1040, -40, 40, -40)));
            NoBonuses();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 10 };
        }

        /// <summary>The station panel and the script window, as the station's buttons reach them, and the given dialogs.</summary>
        private static string[] Station(params string[] more) => new[]
        {
            Dialog(400000, "ID_ENTRANCE_RQHOUSE_ARBEIT ID_ENTRANCE_RQHOUSE_QUEST ID_ENTRANCE_RQHOUSE_INSTANT", "ID_ENTRANCE_RQHOUSE_TITLE"),
            Dialog(600000, statics: "ID_QUESTDIALOG_NAME ID_QUESTDIALOG_CONTENT_1ST"),
        }.Concat(more).ToArray();

        /// <summary>A table row of `width` cells, blank but for the given ones.</summary>
        private static string[] Row(int width, params (int at, string text)[] cells)
        {
            var row = Enumerable.Repeat("", width).ToArray();
            foreach (var (at, text) in cells) row[at] = text;
            return row;
        }

        /// <summary>The city with its services as GameFlow.LoadCity attaches them, the car on the station.</summary>
        private CitySession AtStation()
        {
            var session = BeginCity(ground: true, flow: true);
            StationPanel.Attach(session, "cras");
            DeliveryService.Attach(session, "cras");
            InstantMissions.Attach(session, "cras");
            MissionExtras.Attach(session, "cras");
            Engine.Step(30);
            return session;
        }

        [Fact]
        public void AcceptedChaseOfferPaysForTheStoppedHuv()
        {
            // Three chase points on the ring road: the HUV starts at the nearest one past 1 km.
            Write("cras\\chasespawnlist.text", "3\n1\n40 1200 0\nDocks\n0\n2\n1040 1900 0\nHill\n0\n3\n1040 200 0\nYard\n0\n");
            Layout(Dialog(ChaseScreens.OfferId), Dialog(ChaseScreens.PlayInfoId), Dialog(ChaseScreens.ResultId, statics: "ID_CHASERESULT_MITO"));
            GameTables.Huvs.Add(huv);
            var session = BeginCity(ground: true);
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            // The city offers the first chase 25 s after it begins.
            Engine.Step(60 * 26);
            UiManager.Instance.Find(ChaseScreens.OfferId).Click("ID_CHASING_TABBUTTON");

            var chase = ChaseMission.Active;
            Assert.NotNull(chase);
            Assert.Equal((1, 140f), (chase.HuvsLeft, chase.MaxHealth));
            Assert.Equal(3, chase.SpawnPoint.Id);
            Assert.True(chase.Target.Car.transform.position.magnitude > 1000f);
            chase.Target.SimulateHit(140f);

            // Level 10: 300 + 60 per level exp and 2500 + 400 per level Mito.
            Assert.Null(ChaseMission.Active);
            Assert.Equal((1, mito + 6500), (p.HuvCaught, p.Mito));
            Assert.Equal(900, ChaseMission.LastRows[0].Exp);
            Assert.Equal("6500 Mito", TextOf(ChaseScreens.ResultId, "ID_CHASERESULT_MITO"));
        }

        [Fact]
        public void DeliveryFromTheStationBoardPaysItsMedalAndRanksTheRun()
        {
            // One job from the station: the docks, then the bridge; gold under 60 s pays 100 exp and 1000 Mito.
            Write("world\\data\\arbeitclient.tdf", Tdf(Row(39, (0, "d_1"), (1, "30"), (3, "post_3rd_station1"), (4, "Docks Run"),
                (6, "<text Take it to the docks.>"), (8, "post_3rd_a"), (9, "post_3rd_b"), (28, "100"), (29, "1000"), (30, "60"),
                (31, "50"), (32, "500"), (33, "90"), (34, "20"), (35, "200"), (36, "120"))));
            Layout(Station(Dialog(DeliveryService.BoardId, statics: "ID_ARBEIT_DESC"), Dialog(DeliveryService.InfoId),
                Dialog(QsRankList.DialogId, statics: "ID_QSRANKLIST_TITLE ID_QSRANKLIST_MYBESTRANK")));
            var session = AtStation();
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            var ui = UiManager.Instance;

            ui.Find(400000).Click("ID_ENTRANCE_RQHOUSE_ARBEIT");
            Assert.Equal("Take it to the docks.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            ui.Find(600000).Click("ID_QUESTDIALOG_ACCEPT");
            Assert.NotNull(DeliveryService.Active);
            MoveTo(session.Car, new Vector3(0f, 0.5f, 100f));
            Engine.Step(2);
            MoveTo(session.Car, new Vector3(100f, 0.5f, 100f));
            Engine.Step(2);

            Assert.Equal(mito + 1000, p.Mito);
            Assert.Equal((1, 1), (MissionRecords.Current.For("d_1").Medal, MissionRecords.Current.For("d_1").Completed));
            var rank = ui.Find(QsRankList.DialogId);
            Assert.Equal(("Docks Run", "1"), (TextOf(rank, "ID_QSRANKLIST_TITLE"), TextOf(rank, "ID_QSRANKLIST_MYBESTRANK")));
        }

        [Fact]
        public void InstantMissionFromTheStationPaysOnceItsHuvIsCaught()
        {
            Write("world\\data\\instant_client.tdf", Tdf(Row(16, (0, "instant"), (1, "1"), (2, "100"), (4, "City"), (5, "Catch One"),
                (7, "5"), (8, "<text Catch a HUV.>"), (9, "Arrest_HUV"), (10, "1"), (12, "{Level}*10"), (13, "500"))));
            Layout(Station(Dialog(InstantMissions.CallId), Dialog(InstantMissions.DescId, statics: "ID_INSTANTMISSION_DESC_TEXT")));
            AtStation();
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            var ui = UiManager.Instance;

            ui.Find(400000).Click("ID_ENTRANCE_RQHOUSE_INSTANT");
            InputSystem.StandInTap(Key.Tab);
            Engine.Step(1);
            Assert.Equal("Catch One", MissionTracker.Entries.Single().Title);
            Assert.Equal("Catch One\nCatch a HUV.", TextOf(InstantMissions.DescId, "ID_INSTANTMISSION_DESC_TEXT"));
            p.HuvCaught++;
            Engine.Step(1);

            Assert.Null(InstantMissions.Instance.Current);
            Assert.Empty(MissionTracker.Entries);
            Assert.Equal((100L, mito + 500), (p.Exp, p.Mito));
            Assert.Equal(1, MissionRecords.Current.InstantsCompleted);
        }

        [Fact]
        public void StepQuestTakenAtTheStationIsClaimedAtItsEndPost()
        {
            // One arrive step at the docks, then the reward at the bridge.
            Write("world\\data\\questclient.tdf", Tdf(Row(80, (0, "q_00001"), (1, "1"), (2, "main"), (6, "1"), (9, "post_3rd_station1"),
                (10, "First Steps"), (11, "<text Drive to the docks.>"), (12, "post_3rd_b"), (13, "<text Well done.>"),
                (14, "Reach the docks"), (19, "post_3rd_a"), (75, "300"), (76, "700"))));
            Layout(Station(Dialog(QuestPlayInfo.DialogId, statics: "ID_QUESTPLAYINFO_CONTENT")));
            var session = AtStation();
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            var ui = UiManager.Instance;

            ui.Find(400000).Click("ID_ENTRANCE_RQHOUSE_QUEST");
            Assert.Equal("Drive to the docks.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            ui.Find(600000).Click("ID_QUESTDIALOG_RECV");
            Assert.Equal((1, 0), (p.StepQuest.QuestId, p.StepQuest.Step));
            Engine.Step(20);
            Assert.Equal("(1/1) Reach the docks", TextOf(QuestPlayInfo.DialogId, "ID_QUESTPLAYINFO_CONTENT"));
            // A step is reported no sooner than 1.2 s after the accept.
            MoveTo(session.Car, new Vector3(0f, 0.5f, 100f));
            Engine.Step(90);
            Assert.Equal((1, 1), (p.StepQuest.Step, p.StepQuest.Counter));
            MoveTo(session.Car, new Vector3(100f, 0.5f, 100f));
            Engine.Step(2);
            Assert.Equal("Well done.", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
            ui.Find(600000).Click("ID_QUESTDIALOG_REWARD");

            Assert.Equal(new[] { 1 }, p.StepQuestsDone);
            Assert.Equal(0, p.StepQuest.QuestId);
            Assert.Equal((300L, mito + 700), (p.Exp, p.Mito));
        }

        [Fact]
        public void DrivingIntoAMitaStandBuysTheExpBoost()
        {
            UseStandInInstall();
            var session = BeginCity(ground: true, flow: true, city: "moonpalace");
            MissionExtras.Attach(session, "moonpalace");
            var p = PlayerProfile.Current;
            long mito = p.Mito;
            Engine.Step(15);
            Assert.Equal(MitaDrink.SpotCount, MitaSpots.Instance.Live.Count);

            MoveTo(session.Car, MitaSpots.Instance.Live[0].Position + Vector3.up * 0.5f);
            Engine.Step(15);

            Assert.Equal((mito - MitaDrink.Price, 150, 1), (p.Mito, MitaDrink.Value, MitaDrink.BoughtToday));
            Assert.Equal(1500, MitaDrink.Apply(1000));
            Assert.Equal("First bottle of the day: your EXP runs at 150% for 30 minutes. Drink up!", TextOf(600000, "ID_QUESTDIALOG_CONTENT_1ST"));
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
        public void ChaseStartedByHotkeyIsLostWithoutRewardWhenTheHuvGetsAway()
        {
            Layout(Dialog(ChaseScreens.PlayInfoId));
            GameTables.Huvs.Add(huv);
            var session = BeginCity(ground: true);
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            InputSystem.StandInTap(Key.H);
            Engine.Step(1);
            var chase = ChaseMission.Active;
            Assert.NotNull(chase);
            // The car stands still: the HUV drives off and is lost once 650 m away for 12 s.
            Engine.Step(60 * 90);

            Assert.Null(ChaseMission.Active);
            Assert.Equal(7, chase.Mode);
            Assert.True(chase.TimeLeft > 0f);
            Assert.Equal((0, mito), (p.HuvCaught, p.Mito));
        }

        [Fact]
        public void SlowDeliveryPaysTheNoMedalRowAndOnePastTwiceBronzeFails()
        {
            Write("world\\data\\arbeitclient.tdf", Tdf(Row(39, (0, "d_1"), (1, "30"), (3, "post_3rd_station1"), (4, "Docks Run"),
                (8, "post_3rd_a"), (28, "100"), (29, "1000"), (30, "60"), (31, "50"), (32, "500"), (33, "90"),
                (34, "20"), (35, "200"), (36, "120"), (37, "5"), (38, "50"))));
            Layout();
            var session = BeginCity(ground: true);
            var delivery = DeliveryService.Attach(session, "cras");
            var job = DeliveryService.FindJob("d_1");
            var p = PlayerProfile.Current;
            long mito = p.Mito;

            delivery.Begin(job);
            delivery.Elapsed = 121f;
            MoveTo(session.Car, new Vector3(0f, 0.5f, 100f));
            Engine.Step(2);
            Assert.Equal(mito + 50, p.Mito);
            Assert.Equal((0, 1), (MissionRecords.Current.For("d_1").Medal, MissionRecords.Current.For("d_1").Completed));

            MoveTo(session.Car, Vector3.up * 0.5f);
            delivery.Begin(job);
            delivery.Elapsed = 240.5f;
            Engine.Step(2);
            Assert.Null(DeliveryService.Active);
            Assert.Equal((2, 1), (MissionRecords.Current.For("d_1").Runs, MissionRecords.Current.For("d_1").Completed));
            Assert.Equal(mito + 50, p.Mito);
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

        /// <summary>Lane points every 50 m from one spot of the map (x, z) to another.</summary>
        private static (float x, float z)[] Lane(float x0, float z0, float x1, float z1)
        {
            int n = (int)(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(z1 - z0)) / 50f);
            return Enumerable.Range(0, n + 1).Select(i => (x0 + (x1 - x0) * i / n, z0 + (z1 - z0) * i / n)).ToArray();
        }
    }
}
