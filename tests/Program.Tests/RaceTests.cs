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
            var session = Session();
            var room = new PvpRoom { Practice = true, Track = StraightTrack() };
            PvpRaceResult result = null;
            var p = PlayerProfile.Current;
            long mitoBefore = p.Mito;

            var race = RaceMission.StartRoom(room, session, r => result = r);
            Assert.Same(race, RaceMission.Active);
            // A practice race has no fly-by and a 4 s countdown; the cars are held until it ends.
            Engine.Step(200);
            Assert.True(session.Car.ExternalControl);
            Engine.Step(60);
            Assert.False(session.Car.ExternalControl);

            ForceFinish(2);

            var reward = Pvp.Reward(30, 2, 5);
            Assert.Equal(reward.exp, p.Exp);
            Assert.Equal(mitoBefore + reward.mito, p.Mito);
            Assert.Equal(1, p.RacesEntered);
            // The results sheet closes 13 s after it opens and hands the result back to the room.
            Engine.Step(60 * 14);
            Assert.NotNull(result);
            Assert.Equal(2, result.Mine.Place);
            Assert.Equal(4, result.Entries.Count);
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