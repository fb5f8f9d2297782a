using System.Linq;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The two race starts: a practice race against AI, and an online race from the lobby's messages.</summary>
    public class RaceTests : GameTest
    {
        public RaceTests()
        {
            UseCars(TestCar);
            GlobalText();
            Layout(TestFiles.RaceHud);
            NoBonuses();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30 };
        }

        [Fact]
        public void PracticeRaceRunsFromCountdownToResultsAndPaysThePlace()
        {
            // A practice room of the race lobby (T in Moon Palace), its three computer drivers on the grid with the player.
            EnterCity(new PlayerProfile { Name = "Tester", Level = 30, Cars = { new OwnedCar { VehicleIndex = 1 } } });
            var p = PlayerProfile.Current;
            Commands("key T", "click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_SELECTPRACTICE", "click ID_PVP_CREATEROOM_OK");
            var room = PvpWaitRoom.Room;
            Assert.True(room.Practice);
            long mitoBefore = p.Mito, expBefore = p.Exp;
            var car = GameFlow.Instance.PlayerCar;

            Commands("click ID_PVP_WAIT16_START");
            Assert.True(RaceMission.Active);
            // A practice race has no fly-by and a 4 s countdown; the cars are held until it ends.
            Engine.Step(200);
            Assert.True(car.ExternalControl);
            Engine.Step(60);
            Assert.False(car.ExternalControl);

            ForceFinish(2);

            var reward = Pvp.Reward(30, 2, room.Arena);
            Assert.Equal(expBefore + reward.exp, p.Exp);
            Assert.Equal(mitoBefore + reward.mito, p.Mito);
            Assert.Equal(1, p.RacesEntered);
            // The results sheet closes 13 s after it opens and hands the room back, its drivers the ones that raced.
            Engine.Step(60 * 14);
            Assert.Same(room, PvpWaitRoom.Room);
            Assert.Equal(room.Members.Select(m => m.Name).OrderBy(n => n), PvpResults.Current.Entries.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(2, PvpResults.Current.Mine.Place);
        }

        [Fact]
        public void OnlineRaceStartPutsTheRoomOnTheGridAndGoStartsDriving()
        {
            var session = Session();
            typeof(CitySession).GetProperty("Current").SetValue(null, session);
            StraightTrack();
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
                    "\"title\":\"Room\",\"arena\":5,\"track\":{\"key\":\"cras/straight\",\"name\":\"Straight\",\"laps\":1}," +
                    "\"racers\":[{\"id\":5,\"name\":\"Tester\",\"slot\":0},{\"id\":-1,\"name\":\"Bot\",\"ai\":true,\"slot\":1,\"car\":1}]}}");

                var race = OnlineRace.Active;
                Assert.NotNull(race);
                Assert.False(race.Spectator);
                Assert.True(session.Car.ExternalControl);
                // Grid row one, 8 m behind the start: even slots left of the line, odd ones right.
                var me = session.Car.transform.position;
                Assert.Equal((-2.6f, -8f), (me.x, me.z));
                var bot = GameObject.Find("AI Bot").GetComponent<AiDriver>();
                Assert.Equal((2.6f, -8f), (bot.transform.position.x, bot.transform.position.z));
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