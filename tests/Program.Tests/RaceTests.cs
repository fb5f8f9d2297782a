using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The two race starts: a practice race against AI, and an online race from the lobby's messages.</summary>
    public class RaceTests : GameTest
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private readonly VehicleInfo car = new VehicleInfo { Index = 1, UniqueId = 101, CarName = "Test", UiName = "Test", FileName = "car01.nif" };

        public RaceTests()
        {
            // The race HUD and results open these dialogs; the cars' models are blank placeholders.
            Write("GameUI\\game.nui", "<?xml version=\"1.0\"?>" + string.Concat(
                new[] { 1380000, 1390000, 1400000, 1410000, 1470000 }.Select(id => $"<DIALOG C=\"{id}\" E=\"d{id}\"/>")));
            Write("init\\tirelist.xlt", TestFiles.Xlt("Tire ID\tFile Name\tCarPrototype"));
            Write("init\\vehicleupgrade.xlt", TestFiles.Xlt("ID\tCar Name\tPrice"));
            Write("localize\\globaltext.xlt", TestFiles.Xlt("Key\tValue_US"));
            Write("vehicle\\player\\car01_01.nif", TestFiles.Nif());
            Write("vehicle\\player\\wheel\\tire_ply0001.nif", TestFiles.Nif());
            Mount();
            typeof(GameTables).GetProperty("PlayerCars").SetValue(null, new List<VehicleInfo> { car });
            UiManager.Ensure();
            // No season or golden time bonus on top of the race reward.
            SeasonEvents.Override = EventSeason.None;
            Multipliers.Now = new DateTime(2026, 3, 10, 4, 0, 0);
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30 };
        }

        public override void Dispose()
        {
            PlayerProfile.Current = null;
            SeasonEvents.Override = null;
            Multipliers.Now = null;
            base.Dispose();
        }

        /// <summary>A straight 290 m course of 30 points along +z, one lap.</summary>
        private static RaceTrack Straight()
        {
            var t = new RaceTrack { City = "cras", Track = "straight", Name = "Straight", Id = 7, Laps = 1 };
            for (int i = 0; i < 30; i++) t.Line.Add(new Vector3(0, 0, i * 10));
            t.Cum.Add(0);
            for (int i = 1; i < t.Line.Count; i++) { t.Length += 10; t.Cum.Add(t.Length); }
            t.Start = t.End = new PvpGate(new Vector3(-10, 0, 0), new Vector3(10, 0, 0));
            return t;
        }

        private CitySession Session()
        {
            var session = new GameObject("City").AddComponent<CitySession>();
            session.Car = CarFactory.BuildDrivable(car, 0, Vector3.zero, Quaternion.identity);
            return session;
        }

        [Fact]
        public void PracticeRaceRunsFromCountdownToResultsAndPaysThePlace()
        {
            var session = Session();
            var room = new PvpRoom { Practice = true, Track = Straight() };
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

            typeof(RaceMission).GetMethod("ForceFinish", Any).Invoke(race, new object[] { 2 });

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
            var track = Straight();
            typeof(RaceMission).GetField("tracks", Any).SetValue(null, new List<RaceTrack> { track });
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