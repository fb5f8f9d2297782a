using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// The engine stand-in and the game keep their world in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>
    /// Base of the tests that run game code: a clean engine world, a fresh save folder for
    /// PlayerPrefs and profiles, no tables cached from another test's install, a temporary
    /// install to write game files into, and the setup the tests share (the test car, the text
    /// table, the layout, a city session, a race track).
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>Reaches any member, for the game's private state.</summary>
        protected const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>The install folder; its Data folder is where the game reads from.</summary>
        protected readonly string Root;
        private readonly string saves;

        /// <summary>Player car 1, built from car01.nif once UseCars has written its files.</summary>
        protected readonly VehicleInfo TestCar = new VehicleInfo { Index = 1, UniqueId = 101, CarName = "Test", UiName = "Test GT", FileName = "car01.nif" };

        protected GameTest()
        {
            Engine.Reset();
            ClearGameCaches();
            Root = Path.Combine(Path.GetTempPath(), "dc-test-" + Guid.NewGuid().ToString("N"));
            saves = Path.Combine(Root, "saves");
            Directory.CreateDirectory(Path.Combine(Root, "Data"));
            Directory.CreateDirectory(saves);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", saves);
            PlayerPrefs.StandInReload();
            // Options and key bindings live in statics: each test starts from the defaults of its empty save.
            GameOptions.Load();
        }

        /// <summary>The repository's stand-in install (stubs/GameData), found above the test binaries.</summary>
        protected static string StandInInstall
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "GameData"))) dir = dir.Parent;
                return dir == null ? null : Path.Combine(dir.FullName, "stubs", "GameData");
            }
        }

        /// <summary>Copies the stand-in install into this test's install folder.</summary>
        protected void CopyStandInInstall()
        {
            string from = StandInInstall;
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Root, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
        }

        /// <summary>
        /// The stand-in install copied and mounted as the start mounts it, the UI up and the
        /// vehicle table read as the start reads it (its player cars, HUVs and boss HUVs).
        /// </summary>
        protected void UseStandInInstall()
        {
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
            typeof(GameTables).GetProperty("PlayerCars").SetValue(null, null);
            GameTables.Load();
        }

        /// <summary>
        /// The scene examples/Play builds, on a copy of the stand-in install, with `driver` saved in
        /// slot 0, played from the login into that driver's parking lot.
        /// </summary>
        protected GameFlow EnterLot(PlayerProfile driver)
        {
            CopyStandInInstall();
            // The install's own car list, not one a test set.
            typeof(GameTables).GetProperty("PlayerCars").SetValue(null, null);
            driver.Created ??= "2026.01.02";
            driver.Save();
            PlayerProfile.Current = null;
            Engine.Boot(typeof(GameFlow).Assembly);
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            var flow = new GameObject("Game").AddComponent<GameFlow>();
            flow.GameRoot = Root;
            Engine.SceneLoaded();
            Commands("key Enter", "click row1", "click ID_SELECETSERVER_LIST_NEXT", "click ID_SELECT_CHARACTER_ENTER", "wait 60");
            return flow;
        }

        /// <summary>As EnterLot, then through the lot's gate into Moon Palace.</summary>
        protected GameFlow EnterCity(PlayerProfile driver)
        {
            var flow = EnterLot(driver);
            Commands("key C", "click Button Travel#1", "wait 60");
            Assert.True(flow.InCity);
            return flow;
        }

        /// <summary>From Moon Palace's spawn along the road to its station, 74 m ahead, stopping there.</summary>
        protected static readonly string[] ToStation =
            { "hold UpArrow", "wait 170", "release UpArrow", "hold DownArrow", "wait 90", "release DownArrow", "wait 60" };

        /// <summary>Console device commands, as a command file plays them; what they printed.</summary>
        protected static string Commands(params string[] commands)
        {
            var output = new StringWriter();
            ConsoleDevice.Run(new StringReader(string.Join("\n", commands)), output);
            string text = output.ToString();
            Assert.DoesNotContain("no active", text);
            return text;
        }

        /// <summary>Writes a file under Data, by a client-style path ("init\\a.xlt").</summary>
        protected void Write(string dataPath, byte[] bytes)
        {
            string path = Path.Combine(Root, "Data", dataPath.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        protected void Write(string dataPath, string text) => Write(dataPath, Encoding.UTF8.GetBytes(text));

        /// <summary>Mounts the install, as GameFlow.Start does, and drops the cached layout.</summary>
        protected void Mount()
        {
            DriftCityData.Mount(Root);
            UiAssets.Clear();
        }

        /// <summary>
        /// Makes `cars` the player cars and writes what CarFactory needs to build car01.nif: blank
        /// tire and upgrade tables and placeholder body and tire models.
        /// </summary>
        protected void UseCars(params VehicleInfo[] cars)
        {
            Write("init\\tirelist.xlt", TestFiles.Xlt("Tire ID\tFile Name\tCarPrototype"));
            Write("init\\vehicleupgrade.xlt", TestFiles.Xlt("ID\tCar Name\tPrice"));
            Write("vehicle\\player\\car01_01.nif", TestFiles.Nif());
            Write("vehicle\\player\\wheel\\tire_ply0001.nif", TestFiles.Nif());
            typeof(GameTables).GetProperty("PlayerCars").SetValue(null, cars.ToList());
        }

        /// <summary>The text table, of the given "key\tvalue" rows.</summary>
        protected void GlobalText(params string[] rows) =>
            Write("localize\\globaltext.xlt", TestFiles.Xlt(rows.Prepend("Key\tValue_US").ToArray()));

        /// <summary>Writes a game.nui of the given dialogs (see TestFiles.Dialog), mounts the install and starts the UI.</summary>
        protected void Layout(params string[] dialogs)
        {
            Write("GameUI\\game.nui", "<?xml version=\"1.0\"?>" + string.Concat(dialogs));
            Mount();
            UiManager.Ensure();
        }

        protected static string TextOf(NuiView view, string control) => view.Control(control).GetComponentInChildren<Text>(true).text;

        protected static string TextOf(int dialog, string control) => TextOf(UiManager.Instance.Find(dialog), control);

        protected static void Click(NuiView view, string control) =>
            Assert.True(EventSystem.StandInClick(view.Control(control).gameObject), control);

        /// <summary>A city session, not begun, with the test car built at the origin.</summary>
        protected CitySession Session(string city = null)
        {
            var session = new GameObject("City").AddComponent<CitySession>();
            session.City = city;
            session.Car = CarFactory.BuildDrivable(TestCar, 0, Vector3.zero, Quaternion.identity);
            return session;
        }

        /// <summary>
        /// The session of a city (cras unless named) as GameFlow.LoadCity begins it, with the test car at the origin, on
        /// flat ground if asked; with `flow`, also the scene's GameFlow, held before its start (no
        /// login), driving that car.
        /// </summary>
        protected CitySession BeginCity(bool ground = false, bool flow = false, string city = "cras")
        {
            if (ground)
            {
                var box = new GameObject("Ground").AddComponent<BoxCollider>();
                (box.size, box.center) = (new Vector3(20000f, 1f, 20000f), new Vector3(0f, -0.5f, 0f));
            }
            var player = CarFactory.BuildDrivable(TestCar, 0, Vector3.zero, Quaternion.identity);
            var session = new GameObject("City").AddComponent<CitySession>();
            session.Begin(city, player, null, new GameObject("World").transform);
            if (flow)
            {
                var game = new GameObject("Game").AddComponent<GameFlow>();
                game.enabled = false;
                typeof(GameFlow).GetField("car", Any).SetValue(game, player);
            }
            return session;
        }

        /// <summary>Puts the car at rest on a spot, as a respawn does.</summary>
        protected static void MoveTo(DriftCar car, Vector3 at)
        {
            var rb = car.GetComponent<Rigidbody>();
            rb.linearVelocity = rb.angularVelocity = Vector3.zero;
            car.transform.position = rb.position = at;
        }

        /// <summary>No season or golden time bonus on top of rewards.</summary>
        protected static void NoBonuses()
        {
            SeasonEvents.Override = EventSeason.None;
            Multipliers.Now = new DateTime(2026, 3, 10, 4, 0, 0);
        }

        /// <summary>A straight 290 m course of cras, 30 points along +z, one lap; it is made the only track known.</summary>
        protected static RaceTrack StraightTrack()
        {
            var t = new RaceTrack { City = "cras", Track = "straight", Name = "Straight", Id = 7, Laps = 1 };
            for (int i = 0; i < 30; i++) t.Line.Add(new Vector3(0, 0, i * 10));
            t.Cum.Add(0);
            for (int i = 1; i < t.Line.Count; i++) { t.Length += 10; t.Cum.Add(t.Length); }
            t.Start = t.End = new PvpGate(new Vector3(-10, 0, 0), new Vector3(10, 0, 0));
            typeof(RaceMission).GetField("tracks", Any).SetValue(null, new List<RaceTrack> { t });
            return t;
        }

        /// <summary>Ends the running race at once with the player in `place`.</summary>
        protected static void ForceFinish(int place) =>
            typeof(RaceMission).GetMethod("ForceFinish", Any).Invoke(RaceMission.Active, new object[] { place });

        /// <summary>
        /// The scene examples/Play builds (a main camera and GameFlow) on a copy of the stand-in
        /// install, its server list pointed at this machine by servers.txt beside the program.
        /// </summary>
        protected GameFlow StartGame()
        {
            CopyStandInInstall();
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(Root, "Data"));
            File.WriteAllText(Path.Combine(Root, "servers.txt"), "Lobby|ws://localhost:7860\n");
            return Boot(Root);
        }

        /// <summary>The scene examples/Play builds, GameFlow configured to look for the install in `gameRoot`.</summary>
        protected static GameFlow Boot(string gameRoot)
        {
            Engine.Boot(typeof(GameFlow).Assembly);
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            var flow = new GameObject("Game").AddComponent<GameFlow>();
            flow.GameRoot = gameRoot;
            Engine.SceneLoaded();
            return flow;
        }

        /// <summary>Console-device commands, as a player types them; what they printed.</summary>
        protected static string Play(params string[] commands)
        {
            var output = new StringWriter();
            ConsoleDevice.Run(new StringReader(string.Join("\n", commands)), output);
            return output.ToString().Replace("\r", "");
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", null);
            Engine.Reset();
            ClearGameCaches();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Drops what the game keeps in statics for the whole process: the driver, tables, layout,
        /// held keys, caches read from an install and the bonus overrides.
        /// </summary>
        private static void ClearGameCaches()
        {
            InputSystem.StandInReset();
            UiAssets.Clear();
            PlayerProfile.Current = null;
            PlayerProfile.Slot = 0;
            typeof(GameFlow).GetProperty("Instance").SetValue(null, null);
            SeasonEvents.Override = null;
            Multipliers.Now = null;
            // Golden Time follows the wall clock (20:00-22:00 by default): off, so a result doesn't
            // depend on the hour the tests run at.
            Multipliers.GoldenOverride = false;
            Forget(typeof(GameTables), "<PlayerCars>k__BackingField", "globalText", "tireFiles", "tireInfos", "trafficWheels", "aiDrivers");
            GameTables.TrafficModels.Clear();
            GameTables.Huvs.Clear();
            GameTables.BossHuvs.Clear();
            Forget(typeof(ShopData), "grades", "paints");
            Forget(typeof(ShopPeriods), "table", "nextCheck");
            Forget(typeof(ItemPeriods), "nextCheck");
            Forget(typeof(AeroSet), "aeroCars");
            Forget(typeof(EngineAudio), "engineByCar");
            Forget(typeof(CustomShop), "views");
            Forget(typeof(Crafting), "recipes", "levelExp");
            // Item names that an install's recipes taught go with that install.
            var names = (Dictionary<string, string>)typeof(Crafting).GetField("names", Any).GetValue(null);
            foreach (var learned in names.Keys.Except(BuiltInItemNames).ToList()) names.Remove(learned);
            Forget(typeof(CarParts), "rows");
            Forget(typeof(AssistTable), "rows");
            AuctionMarket.Offline.Reset();
            Forget(typeof(QuickSlots), "loadedFor");
            Array.Clear((float[])typeof(QuickSlots).GetField("coolUntil", Any).GetValue(null));
            Forget(typeof(PartsCatalog), "byId", "all", "sold");
            Forget(typeof(ItemCatalog), "byId", "byName");
            Forget(typeof(EventItems), "items", "pools");
            Forget(typeof(Pvp), "rewardGroups", "content");
            Forget(typeof(QuestTracker), "quests");
            Forget(typeof(RaceMission), "tracks");
            Forget(typeof(PvpWaitRoom), "readyDebounce");
            Forget(typeof(AdvancedDealer), "rows");
            Forget(typeof(SetParts), "rows");
            Forget(typeof(CarAudio), "songs");
            Forget(typeof(GachaInven), "pageIndex");
            Forget(typeof(DriftCity.Game.Services.RentalCars), "catalog");
            Forget(typeof(CouponBook), "rows");
            Forget(typeof(TokenBook), "rows");
            Forget(typeof(Licences), "all");
            Forget(typeof(HelpWindow), "chapters");
            Forget(typeof(DeliveryService), "jobs");
            Forget(typeof(InstantRow), "rows");
            Forget(typeof(ChaseSpawns), "names");
            Forget(typeof(HuvRoutes), "bossInfo");
            Forget(typeof(UndercityData), "huvRows");
            Forget(typeof(OriginalLook), "weathers", "weatherIndex");
            Forget(typeof(RoadMapQuery), "<Current>k__BackingField");
            foreach (var (type, field) in new[] { (typeof(MissionPosts), "byCity"), (typeof(CityMapInfo), "iconCache"), (typeof(UndercityData), "layouts"),
                (typeof(ChaseSpawns), "cache"), (typeof(HuvRoutes), "xiCache"), (typeof(MitaDrink), "cache") })
                ((IDictionary)type.GetField(field, Any).GetValue(null)).Clear();
            // The race lobby's rooms, arena and start debounce, the championship, Pick'em, replays and
            // the PvP traffic counts last the whole run.
            ((IDictionary)typeof(PvpLobby).GetField("offlineRooms", Any).GetValue(null)).Clear();
            typeof(PvpLobby).GetField("offlineCity", Any).SetValue(null, null);
            typeof(PvpLobby).GetField("arena", Any).SetValue(null, -1);
            typeof(PvpWaitRoom).GetField("readyDebounce", Any).SetValue(null, 0f);
            Tournament.Reset();
            PvpTourRewardGm.ForceGm = false;
            PvpTourRewardGm.Reset();
            PickEm.Field = null;
            PickEm.Reset();
            PvpReplay.Local.Clear();
            typeof(PvpReplay).GetProperty("Last").SetValue(null, null);
            PvpCharger.Declined = false;
            // A guide flash (a fuel warning) would outlast its test: the next one restarts the clock.
            GuideText.HideAll();
            PvpMissionBattle.Mode = 0;
            PvpTraffic.Table = null;
            StepQuests.Reset();
            Factions.Reset();
            MissionRecords.Reset();
            EnvTable.ResetCache();
            AudioLibrary.ClearCache();
            NifSceneBuilder.ClearCaches();
            TextureLibrary.Clear();
            // The server notices' texts (localize\globaltext_server.xlt) go with the install they were read from.
            Forget(typeof(DriftCity.Net.ServerNotices), "serverText");
        }

        /// <summary>The item names Crafting knows before any recipe is read.</summary>
        private static readonly string[] BuiltInItemNames =
            ((Dictionary<string, string>)typeof(Crafting).GetField("names", Any).GetValue(null)).Keys.ToArray();

        private static void Forget(Type type, params string[] fields)
        {
            // A value type field takes its default.
            foreach (var f in fields) type.GetField(f, Any).SetValue(null, null);
        }
    }
}
