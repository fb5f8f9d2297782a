using System.Linq;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The races from Moon Palace's race lobby: a practice race, an offline room, the lap time battle, and an online race from the lobby's messages.</summary>
    public class RaceTests : GameTest
    {
        /// <summary>The start into Moon Palace on the stand-in install, as a driver of this level, with no bonus on top of rewards.</summary>
        private GameFlow Enter(int level)
        {
            var flow = EnterCity(new PlayerProfile { Name = "Tester", Level = level, Cars = { new OwnedCar { VehicleIndex = 1 } } });
            NoBonuses();
            return flow;
        }

        [Fact]
        public void RookieIsTurnedAwayFromTheRaceLobby()
        {
            Enter(1);
            Commands("key T");

            Assert.False(PvpLobby.IsOpen);
            Assert.Equal("Finish the beginner quest at a station before you enter the battle zone.", TextOf(20000, "ID_POPUP_TEXT"));
        }

        [Fact]
        public void PracticeRaceRunsFromCountdownToResultsAndPaysThePlace()
        {
            var flow = Enter(30);
            var p = PlayerProfile.Current;
            // A practice room of the race lobby (T in Moon Palace), its three computer drivers on the grid with the player.
            Commands("key T", "click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_SELECTPRACTICE", "click ID_PVP_CREATEROOM_OK");
            var room = PvpWaitRoom.Room;
            Assert.True(room.Practice);
            Assert.Equal("Palace Loop   2 lap(s), 0.6 km", TextOf(PvpWaitRoom.View, "ID_PVP_WAIT16_MAP_NAME"));
            long mitoBefore = p.Mito, expBefore = p.Exp;

            Commands("click ID_PVP_WAIT16_START");
            Assert.Equal("Palace Loop", RaceMission.Active.Track.Name);
            // A practice race has no fly-by and a 4 s countdown; the cars are held until it ends.
            Engine.Step(200);
            Assert.True(flow.PlayerCar.ExternalControl);
            Engine.Step(60);
            Assert.False(flow.PlayerCar.ExternalControl);
            // Standing on the grid, behind the start line, the player has the whole race ahead: at
            // 0%, behind the two who crossed it.
            Engine.Step(120);
            Assert.Equal("Tester(0%)", TextOf(1380000, "ID_PVP_RANK_ID_ON3"));

            ForceFinish(2);

            // A practice room pays the place at its lobby arena.
            var reward = Pvp.Reward(30, 2, room.Arena);
            Assert.Equal(expBefore + reward.exp, p.Exp);
            Assert.Equal(mitoBefore + reward.mito, p.Mito);
            Assert.Equal(1, p.RacesEntered);
            Engine.Step(60 * 4);
            Assert.Equal("Tester", TextOf(1470000, "ID_PVP_RESULT16_SINGLE_MYNAME02"));
            // The results sheet closes 13 s after it opens and hands the room back, its drivers the ones that raced.
            Engine.Step(60 * 14);
            Assert.Same(room, PvpWaitRoom.Room);
            Assert.Equal(room.Members.Select(m => m.Name).OrderBy(n => n), PvpResults.Current.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void ListedRoomStartsOnceItsComputerHostSeesYouReadyAndPaysTheWin()
        {
            Enter(30);
            var p = PlayerProfile.Current;
            long mitoBefore = p.Mito;
            int ladder = p.LadderPoints;

            // Offline the lobby lists rooms the way the server would; the first single room without a wager is joined.
            Commands("key T");
            int row = PvpLobby.Rooms.ToList().FindIndex(r => !r.Team && r.Waiting && r.Wager == 0);
            var room = PvpLobby.Rooms[row];
            Commands("click ID_PVP_RMLOBBY_TITLE_" + "ABCDEFGHIJ"[row]);
            Assert.Same(room, PvpWaitRoom.Room);
            Assert.False(room.IAmHost);
            Commands("click ID_PVP_WAIT16_READY");
            // The computer host starts 3 s after everyone is ready.
            Engine.Step(60 * 4);
            var race = RaceMission.Active;
            Assert.Same(room, race.Room);
            Assert.False(room.Practice);

            ForceFinish(1);

            var reward = Pvp.Reward(30, 1, room.Arena);
            Assert.Equal(mitoBefore + reward.mito, p.Mito);
            Assert.Equal((1, 1), (p.PvpRaces, p.PvpWins));
            Assert.Equal(ladder + Pvp.LadderDelta(1, room.Members.Count), p.LadderPoints);
        }

        [Fact]
        public void LapTimeBattleLapPaysAndTheRoundEndsWithTheTopThree()
        {
            Enter(10);
            var p = PlayerProfile.Current;
            long mitoBefore = p.Mito;

            Commands("key T", "click ID_PVP_RMLOBBY_LAPTIMEBATTLE");
            var battle = LapTimeBattle.Active;
            Assert.Equal(("Moon Ring", 3), (battle.Track.Name, battle.Laps));
            typeof(LapTimeBattle).GetMethod("ForceLap", Any).Invoke(battle, null);

            // Offline each lap pays 10 + level exp and 50 Mito.
            Assert.Equal((20L, mitoBefore + 50), (p.Exp, p.Mito));
            Assert.Single(battle.MyLaps);
            typeof(LapTimeBattle).GetMethod("ForceRoundEnd", Any).Invoke(battle, null);
            Engine.Step(70);
            Assert.Equal("Tester", TextOf(battle.ResultView, "ID_LAPTIMERET_NAME4TH"));
            Assert.True(battle.ResultView.Control("ID_LAPTIMERET_NAME1ST").gameObject.activeSelf);
        }

        [Fact]
        public void OnlineRaceStartPutsTheRoomOnTheGridAndGoStartsDriving()
        {
            CopyStandInInstall();
            typeof(GameTables).GetProperty("PlayerCars").SetValue(null, null);
            Mount();
            GameTables.Load();
            UiManager.Ensure();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30 };
            var session = BeginCity(ground: true, city: "moonpalace");
            var net = OnlineSession.Ensure();
            typeof(OnlineRace).GetMethod("Listen", Any).Invoke(null, null);
            void Receive(string json)
            {
                var m = MiniJson.ParseObject(json);
                typeof(OnlineSession).GetMethod("OnMessage", Any).Invoke(net, new object[] { MiniJson.S(m, "t"), m });
            }

            try
            {
                Receive("{\"t\":\"race.start\",\"you\":5,\"slot\":0,\"startIn\":8000,\"round\":0,\"room\":{\"id\":12," +
                    "\"title\":\"Room\",\"arena\":5,\"track\":{\"key\":\"moonpalace/mp_palace\",\"name\":\"Palace Loop\",\"laps\":1}," +
                    "\"racers\":[{\"id\":5,\"name\":\"Tester\",\"slot\":0},{\"id\":-1,\"name\":\"Bot\",\"ai\":true,\"slot\":1,\"car\":1}]}}");

                var race = OnlineRace.Active;
                Assert.NotNull(race);
                Assert.False(race.Spectator);
                Assert.True(session.Car.ExternalControl);
                // Grid row one, 8 m behind the start line of the Palace Loop (eastwards on the north
                // street): even slots left of the line, odd ones right.
                var me = session.Car.transform.position;
                Assert.Equal((12f, -539.4f), (me.x, me.z));
                var bot = GameObject.Find("AI Bot").GetComponent<AiDriver>();
                Assert.Equal((12f, -544.6f), (bot.transform.position.x, bot.transform.position.z));
                Assert.True(bot.Hold);

                Receive("{\"t\":\"race.go\"}");

                Assert.False(session.Car.ExternalControl);
                Assert.False(bot.Hold);
                Assert.NotNull(race.Recorder);
            }
            finally
            {
                OnlineRace.Reset();
            }
        }
    }
}
