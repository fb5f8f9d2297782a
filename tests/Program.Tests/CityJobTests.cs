using System;
using System.IO;
using System.Linq;
using DriftCity;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Program.Tests.TestFiles;

namespace Program.Tests
{
    /// <summary>
    /// The city's living parts (streaming, traffic, trains, pedestrians, weather, ambience), NIF
    /// billboards and textures, and the tables behind them (lanes, signals, reward groups, roads).
    /// </summary>
    public class CityJobTests : GameTest
    {
        public override void Dispose()
        {
            Trains.ClockOverride = null;
            Trains.ViewOption = 0;
            ServerNotices.ResetClock();
            CityAmbience.CityOverride = null;
            CityAmbience.ListenerOverride = null;
            base.Dispose();
        }

        [Fact]
        public void MoonPalaceEnteredFromTheLotRunsItsTrafficTrainsPedestriansRoadMapAndMusic()
        {
            EnterMoonPalace();
            Play("wait 60");

            var traffic = CitySession.Current.Traffic;
            Assert.Equal(24, traffic.Network.Lanes.Count);
            // The city's numvehicles, of its two models weighted 3 to 1.
            Assert.Equal(12, traffic.Cars.Count);
            Assert.Equal(new[] { "traffic_sedan.nif", "traffic_sedan.nif", "traffic_sedan.nif", "traffic_van.nif" },
                Enumerable.Range(0, traffic.TemplateCount).Select(i => Model(traffic.TemplateAt(i))));
            foreach (var car in traffic.Cars)
            {
                Assert.True(traffic.Sample(car.Lane, car.Along, out var onLane, out var heading));
                Assert.True(Vector3.Distance(onLane, car.transform.position) < 1f);
                Assert.True(Vector3.Dot(heading, car.transform.forward) > 0.9f);
            }
            var trains = UnityEngine.Object.FindAnyObjectByType<Trains>();
            Assert.Equal(3, trains.All.Count);
            Assert.Equal(18, UnityEngine.Object.FindObjectsByType<Pedestrian>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length);
            Assert.Equal(12, RoadMapQuery.Current.Roads.Roads.Count);
            Assert.StartsWith("bgm/DriftCity_1stcity_0", AudioLibrary.CurrentMusic.name);
            Assert.True(AudioLibrary.MusicPlaying);

            // Back in the lot, the city's trains and passers-by are gone with it.
            GameFlow.Instance.ReturnToParkingLot();
            Play("wait 60");
            Assert.True(GameFlow.Instance.InParkingLot);
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<Trains>());
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<Passerby>());
        }

        [Fact]
        public void CarDriftedThroughTheWestJunctionScoresAComboUntilItLeavesTheRoadAndRPutsItBackAtTheStart()
        {
            var car = EnterMoonPalace().PlayerCar;
            Vector3 start = car.transform.position;
            // The Box One's ratings are levelmodifier.dat's rows: speed 45, accel 40.
            Assert.Equal((250f, 200f), (car.TopSpeedKmh, car.EngineTorque));

            // West along the middle street, then a drift to the right into the west avenue.
            string drift = Play("hold UpArrow", "wait 250", "release UpArrow", "wait 60", "hold LeftShift", "hold RightArrow",
                "wait 25", "release RightArrow", "release LeftShift", "wait 40", "screen");
            Assert.Contains("ID_SPEEDCOMBO_DRIFT  \"Drift\"", drift);
            Assert.Equal(1, DriftCombo.Current.Count);
            Assert.True(GameObject.Find("Player Car effects").transform.Find("Skid marks").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            // The drift's line carries the car over the avenue's western edge.
            Play("wait 60");
            Assert.True(car.GetComponent<CarRoadState>().OffRoad);
            Assert.Equal(0, DriftCombo.Current.Count);

            Play("key R", "wait 60");
            Assert.True(Vector3.Distance(start, car.transform.position) < 0.5f);
            Assert.True(car.SpeedKmh < 1f);
        }

        [Fact]
        public void CarOnTheWrongSideOfTheRoadAbove100KmhScoresTwoReverseTricksEveryTwoSeconds()
        {
            var car = EnterMoonPalace().PlayerCar;
            // No oncoming traffic: a head-on hit would break the combo.
            var traffic = CitySession.Current.Traffic;
            traffic.MaxCars = 0;
            traffic.TrimTo(0);
            // The north lane of the middle street, facing east: the wrong side for that way.
            car.SetSpawn(new Vector3(-30f, 1f, -698f), Quaternion.Euler(0f, 90f, 0f));
            Play("key R", "wait 60");

            // Above 100 km/h from about 3 s, the first pair comes 2 s later.
            string reverse = Play("hold UpArrow", "wait 320", "screen");
            Assert.True(car.GetComponent<CarRoadState>().WrongWay);
            Assert.Equal(2, DriftCombo.Current.Count);
            Assert.Contains("ID_SPEEDCOMBO_REVERSE  \"Reverse\"", reverse);
        }

        [Fact]
        public void EngineSampleOfEachCarComesFromCarIniAndCrossfadesFromIdleToMidWithTheRevs()
        {
            var car = EnterMoonPalace().PlayerCar;
            var engine = car.GetComponent<EngineAudio>();
            Assert.Equal(1, engine.EngineNumber);
            Assert.Equal(2, EngineAudio.LookupEngine(102));
            Assert.Equal(1, EngineAudio.LookupEngine(999));
            var sources = car.GetComponentsInChildren<AudioSource>().Where(a => a.clip && a.clip.name.StartsWith("engine/")).ToList();
            AudioSource idle = sources.Single(a => a.clip.name == "engine/idle1"), mid = sources.Single(a => a.clip.name == "engine/mid1");

            Play("wait 30");
            Assert.True(idle.volume > 0.5f && mid.volume < 0.1f);
            Play("hold UpArrow", "wait 200");
            Assert.True(mid.volume > idle.volume);
            Assert.True(mid.pitch > 1f);
        }

        [Fact]
        public void TrafficCarAtTheEndOfItsLaneTurnsOntoALinkedLaneNeverBackTheWayItCame()
        {
            EnterMoonPalace();
            var traffic = CitySession.Current.Traffic;
            // Lane 1 runs east into the centre junction; lane 0 leaves it westwards.
            var lane = traffic.Network.Lanes[1];
            Assert.Equal(new[] { 6, 17, 18 }, lane.Next.OrderBy(n => n));

            var car = traffic.SpawnModel(@"vehicle\traffic\traffic_van.nif", 1, lane.Length - 5f, 50f);
            car.Speed = 10f;
            Play("wait 60");

            Assert.Contains(car.Lane, lane.Next);
            Assert.Equal(car.Lane == 6 ? Vector3.right : car.Lane == 17 ? Vector3.back : Vector3.forward,
                Flat(car.transform.forward));
        }

        [Fact]
        public void CityStreamingHidesTheTerrainCellsOutsideTheVisibleRangeAroundTheCamera()
        {
            var flow = EnterMoonPalace();
            GameOptions.VisibleRange = 2;
            // The south-west corner of the ground, cell (0, 0).
            MoveTo(flow.PlayerCar, new Vector3(-100f, 1f, -920f));
            Play("wait 30");

            var cells = UnityEngine.Object.FindAnyObjectByType<CityStreaming>().transform.Find("Terrain")
                .GetComponentsInChildren<Renderer>(true);
            Assert.Equal(64, cells.Length);
            Assert.Equal(9, cells.Count(r => !r.forceRenderingOff));
            Assert.All(cells.Where(r => !r.forceRenderingOff), r => Assert.True(r.bounds.max.x <= 60f && r.bounds.max.z <= -760f));
        }

        [Fact]
        public void TrainsHaltAtTheirSignalStopAndPullAwayOnTheSharedClock()
        {
            CopyStandInInstall();
            Mount();
            var player = new GameObject("Player").transform;
            player.position = new Vector3(120f, 0f, -700f);

            var trains = Trains.Attach("moonpalace", player, null);
            // Train 0 brakes from 4.3 s and stands at the east station from 25.9 s to 33.9 s.
            Trains.ClockOverride = 30f;
            Engine.Step(2);

            var first = trains.All[0];
            Assert.True(first.Stopped);
            Assert.Equal(15.12f, first.Position, 2);
            Assert.True(Vector3.Distance(new Vector3(330f, 12f, -700f), first.Cars[0].position) < 0.1f);
            Assert.False(trains.All[1].Stopped);

            Trains.ClockOverride = 40f;
            Engine.Step(2);
            Assert.False(first.Stopped);
            Assert.InRange(first.Cars[0].position.z, -680f, -670f);
        }

        [Fact]
        public void PedestrianOfThePasserbyFileWalksItsRouteThenStandsOnTheSharedClock()
        {
            CopyStandInInstall();
            Mount();

            var passerby = Passerby.Attach(null, "moonpalace");
            // Agent 0 walks the south side of the south-west block eastwards from x -32: 20 s at
            // 1.45 m/s, then it stands 5 s.
            var walker = passerby.GetComponentInChildren<Pedestrian>(true);
            Trains.ClockOverride = 10f;
            Engine.Step();
            Assert.Equal(-17.5f, walker.transform.position.x, 1);

            Trains.ClockOverride = 22f;
            Engine.Step();
            Assert.Equal(-3f, walker.transform.position.x, 1);
            Trains.ClockOverride = 24f;
            Engine.Step();
            Assert.Equal(-3f, walker.transform.position.x, 1);
            Assert.Equal(-852f, walker.transform.position.z, 1);
        }

        [Fact]
        public void WeatherClockRainsInItsScheduledMinutesAndDriesUpWhenTheHourMovesOn()
        {
            CopyStandInInstall();
            Mount();
            // The schedule rains in minutes 48 to 53 of every hour.
            ServerNotices.SetClock(At(50));
            var world = new GameObject("World");
            var lot = new GameObject("Lot");
            var sky = OriginalLook.BuildSky();

            WeatherClock.Attach(world, sky);
            WeatherClock.Attach(lot, null, true);

            Assert.Equal("heavy_rain", OriginalLook.Current.Name);
            Assert.True(world.transform.Find("Rain").gameObject.activeSelf);
            Assert.Null(lot.transform.Find("Rain"));
            Assert.Equal(new[] { "skydom_rain" }, sky.GetComponentsInChildren<Renderer>().Select(r => r.name));

            ServerNotices.SetClock(At(10));
            Engine.Step(150);
            Assert.Equal("cloud", OriginalLook.Current.Name);
            Assert.False(world.transform.Find("Rain").gameObject.activeSelf);
            Assert.Equal(new[] { "skydom_fine_cloud" }, sky.GetComponentsInChildren<Renderer>().Select(r => r.name));
        }

        [Fact]
        public void CityAmbiencePlaysAPointSoundInsideItsRadiusAndAnAreaSoundInsideItsPolygonAndFadesThemOut()
        {
            CopyStandInInstall();
            Mount();
            // The plaza fountain at (200, -620), heard within 30 m, inside the plaza's square.
            CityAmbience.CityOverride = "moonpalace";
            CityAmbience.ListenerOverride = new Vector3(200f, 1f, -600f);

            var ambience = CityAmbience.Ensure();
            Engine.Step(120);
            Assert.Equal(new[] { "fountain.wav", "plaza.wav" }, ambience.PlayingFiles);

            // North of the plaza: the point fades out within a second, the area within three.
            CityAmbience.ListenerOverride = new Vector3(200f, 1f, -540f);
            Engine.Step(30);
            Assert.Equal(new[] { "fountain.wav", "plaza.wav" }, ambience.PlayingFiles);
            Engine.Step(40);
            Assert.Equal(new[] { "plaza.wav" }, ambience.PlayingFiles);
            Engine.Step(120);
            Assert.Empty(ambience.PlayingFiles);
        }

        [Fact]
        public void BillboardSignsOnMoonPalaceRoofsTurnUprightFromTheCameraAndWearTheirTextures()
        {
            EnterMoonPalace();
            Play("wait 1");

            var cam = Camera.main.transform.position;
            foreach (var (name, texture) in new[] { ("Sign A", "sign_a.tga"), ("Sign B", "sign_b.tga") })
            {
                // Mode 1: the board turns about the up axis only, its forward pointing away from the camera.
                var board = GameObject.Find(name).transform;
                var away = board.position - cam;
                away.y = 0f;
                Assert.True(Vector3.Distance(away.normalized, board.forward) < 1e-3f);
                // The base map of its texturing property: the install's blank TGA beside the city's blocks.
                var worn = (Texture2D)board.Find("Face").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                Assert.Same(TextureLibrary.Get(texture, "moonpalace\\obj"), worn);
                Assert.Equal(Color.white, worn.GetPixel(0, 0));
            }
        }

        [Fact]
        public void RewardGroupLevelBandPicksTheFirstRungAtOrAboveTheLevelAndRecursesIntoIt()
        {
            Write("init\\rewardgroup.xlt", TestFiles.Xlt("GroupId\tReward_Type\tItemId\tReward_Period\tReward_Count\tEtc_Value\tEtc_Str\tProbability",
                "rw_band\tRewardGroup\trw_low\t0\t0\t10\t\t100",
                "rw_band\tRewardGroup\trw_high\t0\t0\t30\t\t100",
                "rw_low\tNormalItem\ttire_a\t7\t2\t0\t\t100",
                "rw_high\tMito\t0\t0\t500\t0\t\t100"));
            Mount();
            var rng = new System.Random(1);

            var low = EventItems.Pools.Draw("rw_band", 5, rng).Single();
            Assert.Equal((GrantKind.Item, "tire_a", 2, 7), (low.Kind, low.ItemId, low.Count, low.Days));
            Assert.Equal((GrantKind.Mito, 500), EventItems.Pools.Draw("rw_band", 20, rng).Select(g => (g.Kind, g.Count)).Single());
            Assert.Equal((GrantKind.Mito, 500), EventItems.Pools.Draw("rw_band", 99, rng).Select(g => (g.Kind, g.Count)).Single());
        }

        [Fact]
        public void RoadNetworkTellsTheRightSideTheWrongWayAndOffRoad()
        {
            CopyStandInInstall();
            Mount();

            // The middle street runs along z -700 with a 4 m lane each way; off road from 6 m.
            var roads = RoadMapQuery.Load("moonpalace");

            Assert.True(roads.OnRoad(new Vector3(60f, 0f, -698f), Vector3.left));
            Assert.False(roads.WrongWay(new Vector3(60f, 0f, -698f), Vector3.left));
            Assert.True(roads.WrongWay(new Vector3(60f, 0f, -702f), Vector3.left));
            Assert.False(roads.WrongWay(new Vector3(60f, 0f, -702f), Vector3.right));
            Assert.False(roads.OnRoad(new Vector3(60f, 0f, -707f), Vector3.right));
            Assert.False(roads.OnRoad(new Vector3(60f, 0f, -650f), Vector3.right));
            // Inside the centre junction the way is not judged.
            Assert.False(roads.WrongWay(new Vector3(118f, 0f, -704f), Vector3.left));
        }

        /// <summary>
        /// From the login screen to Moon Palace as a new driver goes: offline, a new driver with
        /// the first starter car, then C in the parking lot and the first gate.
        /// </summary>
        private GameFlow EnterMoonPalace()
        {
            CopyStandInInstall();
            Engine.Boot(typeof(GameFlow).Assembly);
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            new GameObject("Game").AddComponent<GameFlow>().GameRoot = Root;
            Engine.SceneLoaded();
            Play("key Enter", "click row1", "click ID_SELECETSERVER_LIST_NEXT", "click ID_CREATE_CHARACTER_ENTER", "wait 30",
                "key Escape", "type ID_CREATECHARACTER_NEW_NAMEINPUT Tester", "click ID_CHARCREATESELECT_BG_NEXT",
                "click ID_CREATECAR_NEW_NEXT", "wait 60", "key C");
            // Traffic picks lanes and models at random; a fixed seed gives every test the same streets.
            UnityEngine.Random.InitState(1);
            Play("click Button Travel#1", "wait 60");
            Assert.True(GameFlow.Instance.InCity);
            return GameFlow.Instance;
        }

        /// <summary>The traffic model a template was built from, by its file name.</summary>
        private static string Model(GameObject template) => template.name.Substring(template.name.LastIndexOf('\\') + 1);

        private static Vector3 Flat(Vector3 v) => new Vector3(Mathf.Round(v.x), 0f, Mathf.Round(v.z));

        /// <summary>Unix milliseconds of the coming hour at the given minute and 30 seconds.</summary>
        private static double At(int minute)
        {
            var now = DateTime.UtcNow;
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 30, DateTimeKind.Utc).AddHours(1);
            return new DateTimeOffset(hour.AddMinutes(minute)).ToUnixTimeMilliseconds();
        }
    }
}
