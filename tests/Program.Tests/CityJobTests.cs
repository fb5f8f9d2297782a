using System;
using System.IO;
using System.Linq;
using System.Text;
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
        public void TrafficFillsTheCitysCapWithItsModelOnTheLanesAroundThePlayer()
        {
            // Two lanes heading north in data axes (y), the second starting where the first ends.
            Write("moonpalace\\moonpalace.tcs", Container(Chunk(0x70000,
                Lane(1, (0, 100, 0), (0, 200, 0)), Lane(2, (0, 200, 0), (0, 300, 0)))));
            Write("init\\trafficflowcontrol.xlt", TestFiles.Xlt("Value\t도시\t2", "1\tbus\t-\t3\t-\t-\t-\tbus.nif"));
            Write("vehicle\\traffic\\bus.nif", TestFiles.Nif());
            Mount();
            var player = new GameObject("Player").transform;

            var traffic = new GameObject("Traffic").AddComponent<TrafficSystem>();
            traffic.Init("moonpalace", player);
            Engine.Step(5);

            Assert.Equal(new[] { 1 }, traffic.Network.Lanes[0].Next);
            Assert.Equal(2, traffic.Cars.Count);
            foreach (var car in traffic.Cars)
            {
                Assert.InRange(car.transform.position.z, 95f, 210f);
                Assert.InRange(Math.Abs(car.transform.position.x), 0f, 0.5f);
                Assert.True(Vector3.Dot(car.transform.forward, Vector3.forward) > 0.99f);
            }
        }

        [Fact]
        public void LoadedCityShowsOnlyTheTerrainCellsWithinTheViewRangeOfTheCamera()
        {
            // Two 100 m cells, the second 1000 m east: ten cells away, past the default range of 5.
            var terrain = new MemoryStream();
            var w = new BinaryWriter(terrain);
            w.Write(2); w.Write(1); w.Write(100f);
            foreach (var (id, x) in new[] { (0, 0f), (1, 1000f) })
            {
                byte[] nif = TestFiles.Nif(at: (x, 0f, 0f));
                w.Write(id); w.Write(nif.Length); w.Write(nif);
            }
            Write("cras\\terrain0.lf", terrain.ToArray());
            Write("cras\\blockobj0.lbf", new byte[0]);
            Mount();
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };

            var city = new CityLoader("cras");
            var load = city.Load(null, null);
            while (load.MoveNext()) { }
            Engine.Step();

            var cells = city.Root.transform.Find("Terrain").GetComponentsInChildren<Renderer>();
            Assert.Equal(new[] { false, true }, cells.Select(r => r.forceRenderingOff));
            cam.transform.position = new Vector3(1000f, 0f, 0f);
            Engine.Step();
            Assert.Equal(new[] { true, false }, cells.Select(r => r.forceRenderingOff));
        }

        [Fact]
        public void TrainsHaltAtTheirSignalStopAndPullAwayOnTheSharedClock()
        {
            // One line, 100 s long over 1000 m east, with one stop signal at 50 s.
            Write("cras\\path\\trainpath.chpath", Container(Chunk(0x20000,
                Chunk(0x22000, Ints(2), Floats(0, 0, 0, 0), Floats(100, 1000, 0, 0)))));
            Write("cras\\path\\trainpath.signal", "trafficSignal\n1 // version\n1\n1\n0 0 50\n");
            Mount();
            Trains.ViewOption = 10;
            var player = new GameObject("Player").transform;
            player.position = new Vector3(500f, 0f, 0f);

            var trains = Trains.Attach("cras", player, null);
            // Train 0 brakes from 39.2 s and stands from 60.8 s to 68.8 s.
            Trains.ClockOverride = 65f;
            Engine.Step(2);

            var first = trains.All[0];
            Assert.Equal(3, trains.All.Count);
            Assert.True(first.Stopped);
            Assert.Equal(50f, first.Position, 3);
            Assert.Equal(new Vector3(500f, 0f, 0f), first.Cars[0].position);
            Assert.False(trains.All[1].Stopped);

            Trains.ClockOverride = 75f;
            Engine.Step(2);
            Assert.False(first.Stopped);
            Assert.InRange(first.Position, 50.5f, 51.5f);
        }

        [Fact]
        public void PedestrianOfThePasserbyFileWalksItsRouteThenStandsOnTheSharedClock()
        {
            // One route of one segment (0 to 2 units, 55.6 m) along a key line 100 m east.
            Write("cras\\path\\passerby.dat", Container(Chunk(0x10000,
                Chunk(0x12000, Ints(0, 2), Floats(0, 0, 0, 0), new byte[52], Floats(2, 100, 0, 0), new byte[52]),
                Chunk(0x32000, Ints(0, 0, 0, 0, 0)),
                Chunk(0x42000, Ints(0, 1, 0, 0)),
                Chunk(0x82000, Ints(1), Floats(55.6f), Ints(1), Floats(0, 2), Ints(0)))));
            Write("init\\vehiclelist.xlt", TestFiles.Xlt("more", "Index\tUnique Id\tDesc\tFile Name", "1\t25002\tNPC\tMan.nif"));
            // The kit's body: a bare skeleton root.
            Write("vehicle\\npc\\man_parts00.nif", TestFiles.Nif(new[] { "NiNode" }, new ushort[] { 0 }, w =>
            {
                TestFiles.AvObject(w, "Bip01", default);
                w.Write(0u); w.Write(0u);
            }));
            Mount();

            var passerby = Passerby.Attach(null, "cras");
            var walker = passerby.GetComponentInChildren<Pedestrian>(true);
            // Agent 0 walks 20 s at 1.45 m/s, then stands 5 s.
            Trains.ClockOverride = 10f;
            Engine.Step();
            Assert.Equal(26.1f, walker.transform.position.x, 1);

            Trains.ClockOverride = 22f;
            Engine.Step();
            Assert.Equal(52.2f, walker.transform.position.x, 1);
            Trains.ClockOverride = 24f;
            Engine.Step();
            Assert.Equal(52.2f, walker.transform.position.x, 1);
        }

        [Fact]
        public void WeatherClockRainsInItsScheduledMinutesAndDriesUpWhenTheHourMovesOn()
        {
            Write("init\\weather.ini", "[WeatherInfo]\nweathercnt=2\n[1]\nname=cloud\n[2]\nname=heavy_rain\nrainefx=true\nrainrate=100\n");
            Mount();
            // The schedule rains in minutes 48 to 53 of every hour.
            ServerNotices.SetClock(At(50));
            var world = new GameObject("World");
            var lot = new GameObject("Lot");

            WeatherClock.Attach(world, null);
            WeatherClock.Attach(lot, null, true);

            Assert.Equal("heavy_rain", OriginalLook.Current.Name);
            Assert.True(world.transform.Find("Rain").gameObject.activeSelf);
            Assert.Null(lot.transform.Find("Rain"));

            ServerNotices.SetClock(At(10));
            Engine.Step(150);
            Assert.Equal("cloud", OriginalLook.Current.Name);
            Assert.False(world.transform.Find("Rain").gameObject.activeSelf);
        }

        [Fact]
        public void CityAmbiencePlaysAPointSoundInsideItsRadiusAndFadesItOutsideIt()
        {
            // A point sound (type 1) of cras (city 3) at x 100 on the ground, heard within 20 m.
            Write("init\\env.xlt", TestFiles.Xlt("Group\tSID\tName\tFile\tCity\tX\tY\tZ\tRadMin\tRadMax\tType\tMisc\tInterval\tNote",
                "7\tSID_FOUNTAIN\tfountain\tfountain.wav\t3\t100\t0\t0\t5\t20\t1\t0\t0\t-"));
            Write("sound\\env\\fountain.wav", Wav());
            Mount();
            CityAmbience.CityOverride = "cras";
            CityAmbience.ListenerOverride = new Vector3(100f, 0f, 10f);

            var ambience = CityAmbience.Ensure();
            Engine.Step();
            Assert.Equal(new[] { "fountain.wav" }, ambience.PlayingFiles);

            CityAmbience.ListenerOverride = new Vector3(130f, 0f, 0f);
            Engine.Step(30);
            Assert.Equal(new[] { "fountain.wav" }, ambience.PlayingFiles);
            Engine.Step(40);
            Assert.Empty(ambience.PlayingFiles);
        }

        [Fact]
        public void BillboardSignTurnsUprightFromTheCameraAndWearsItsTexture()
        {
            Write("city\\obj\\sign.nif", SignNif());
            // A 1x1 true-colour TGA, top-left origin, of one red pixel (BGRA).
            Write("city\\obj\\sign.tga", new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 32, 0x28, 0, 0, 255, 255 });
            Mount();
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            cam.transform.position = new Vector3(10f, 5f, 0f);

            var sign = new NifSceneBuilder().Load("city\\obj\\sign.nif");
            Engine.Step();

            var board = sign.transform.Find("Sign");
            Assert.True(Vector3.Distance(new Vector3(-1f, 0f, 0f), board.forward) < 1e-4f);
            var material = board.Find("Face").GetComponent<MeshRenderer>().sharedMaterial;
            var texture = (Texture2D)material.mainTexture;
            Assert.Same(TextureLibrary.Get("sign.tga", "city\\obj"), texture);
            Assert.Equal(Color.red, texture.GetPixel(0, 0));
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
            // One road 100 m north with a lane each way, 3.5 m lanes and a 5 m margin.
            var fields = new byte[92];
            BitConverter.GetBytes(5f).CopyTo(fields, 32);
            BitConverter.GetBytes(3.5f).CopyTo(fields, 60);
            Ints(1, 1, 0, 0, 0, 2).CopyTo(fields, 68);
            Write("cras\\cras.tcs", Container(Chunk(0x1000,
                Chunk(0x3100, Ints(0, 0), fields, Floats(0, 0, 0, 0, 0), Floats(0, 100, 0, 0, 0)))));
            Mount();

            var roads = RoadMapQuery.Load("cras");

            Assert.True(roads.OnRoad(new Vector3(2f, 0f, 50f), Vector3.forward));
            Assert.False(roads.WrongWay(new Vector3(2f, 0f, 50f), Vector3.forward));
            Assert.True(roads.WrongWay(new Vector3(-2f, 0f, 50f), Vector3.forward));
            Assert.False(roads.WrongWay(new Vector3(-2f, 0f, 50f), Vector3.back));
            Assert.False(roads.OnRoad(new Vector3(7f, 0f, 50f), Vector3.forward));
            Assert.False(roads.OnRoad(new Vector3(30f, 0f, 50f), Vector3.forward));
        }

        /// <summary>A 16-bit mono PCM WAV of a tenth of a second of silence at 8 kHz.</summary>
        private static byte[] Wav()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 1600); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(1600); w.Write(new byte[1600]);
            return ms.ToArray();
        }

        /// <summary>Unix milliseconds of the coming hour at the given minute and 30 seconds.</summary>
        private static double At(int minute)
        {
            var now = DateTime.UtcNow;
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 30, DateTimeKind.Utc).AddHours(1);
            return new DateTimeOffset(hour.AddMinutes(minute)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// A billboard node (mode 1, upright) holding one triangle whose texturing property takes
        /// its base map from the external file sign.tga.
        /// </summary>
        private static byte[] SignNif() =>
            TestFiles.Nif(new[] { "NiBillboardNode", "NiTriShape", "NiTriShapeData", "NiTexturingProperty", "NiSourceTexture" },
                new ushort[] { 0, 1, 2, 3, 4 }, w =>
                {
                    TestFiles.AvObject(w, "Sign", default);
                    w.Write(1u); w.Write(1); w.Write(0u);
                    w.Write((ushort)1); // billboard mode
                    // NiTriShape: the AV part with property block 3, then data block 2, no skin, no shader.
                    Str(w, "Face"); w.Write(0u); w.Write(-1); w.Write((ushort)0);
                    foreach (var f in new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 1f }) w.Write(f);
                    w.Write(1u); w.Write(3); w.Write(-1);
                    w.Write(2); w.Write(-1); w.Write((byte)0);
                    // NiTriShapeData as TestFiles.Nif writes it: three vertices, one triangle.
                    w.Write(0); w.Write((ushort)3); w.Write((byte)0); w.Write((byte)0); w.Write((byte)1);
                    foreach (var f in new[] { -1f, 0f, -1f, 1f, 0f, -1f, 0f, 0f, 1f }) w.Write(f);
                    w.Write((ushort)0); w.Write((byte)0);
                    w.Write(0f); w.Write(0f); w.Write(0f); w.Write(2f);
                    w.Write((byte)0); w.Write((ushort)0); w.Write(-1);
                    w.Write((ushort)1); w.Write(3u); w.Write((byte)1);
                    foreach (ushort i in new ushort[] { 0, 1, 2 }) w.Write(i);
                    w.Write((ushort)0);
                    // NiTexturingProperty: apply mode, six slots, a base map from block 4 (wrap,
                    // filter, UV set 0, no transform), no other maps.
                    Str(w, ""); w.Write(0u); w.Write(-1);
                    w.Write(2u); w.Write(6u);
                    w.Write((byte)1); w.Write(4); w.Write(3u); w.Write(2u); w.Write(0u); w.Write((byte)0);
                    w.Write(new byte[5]);
                    w.Write(0u);
                    // NiSourceTexture: external sign.tga.
                    Str(w, ""); w.Write(0u); w.Write(-1);
                    w.Write((byte)1); Str(w, "sign.tga"); w.Write(-1);
                    w.Write(0u); w.Write(0u); w.Write(0u); w.Write((byte)0); w.Write((byte)0);
                });
    }
}
