/*
 * Runs the game from start-up to driving as a singleton component: Start resolves and mounts the
 * game data, loads tables, saved drivers, audio and options, then opens the login screen. From
 * login the flow goes to a server list, where online rows are probed over HTTP for their load and
 * an offline row is always last. It then goes to a three-slot driver select, an optional intro,
 * driver creation and a starter car pick with a rendered preview. OnLoginComplete then loads
 * either the parking lot or a city. Both loads are guarded by the `entering` flag, tear the
 * previous scene down through ClearCity, build the world and call SetupDriving for car, camera,
 * HUD and music. The car, session, lot, HUD and the online/busy flags are shared by the respawn,
 * paint and stat helpers and by Update, which decides which window an Escape press closes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Login -> server -> driver -> parking lot or city, with a drivable car. Driving also works offline.</summary>
    public sealed class GameFlow : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the component that woke last is the one other code reaches here.
        /// </summary>
        public static GameFlow Instance { get; private set; }

        /// <summary>
        /// Start passes this to DriftCityData.ResolveGameRoot and overwrites it with the folder
        /// that resolved; when none resolves, start-up stops at an on-screen message.
        /// </summary>
        [Tooltip("Folder containing DriftCity.exe and the Data folder")]
        public string GameRoot = @"D:\Drift_City_Remastered_Alpha_08-2025\Drift City Remastered Alpha";
        /// <summary>
        /// Changed by EnterGate and by entering a driver whose profile names a city; LoadCity,
        /// CityMusic and FindStart all read it.
        /// </summary>
        [Tooltip("Open city archive under Data\\World: cras, moonpalace, koinonia, oros")]
        public string City = "cras";
        /// <summary>
        /// FindStart uses this only when it begins with the current City plus a backslash and the
        /// file exists; otherwise the spawn comes from the traffic lanes.
        /// </summary>
        [Tooltip("NIF whose first mesh marks the spawn point (in city coordinates)")]
        public string StartMarker = @"cras\track23\point.nif";
        /// <summary>
        /// Read only by OnLoginComplete for existing drivers; a newly created driver's route
        /// ignores it.
        /// </summary>
        [Tooltip("Go straight from login to the driver's last city instead of the parking lot (tests and tools; "
               + "the client always starts in the parking lot)")]
        public bool SkipParkingLot;
        /// <summary>
        /// Checked only when every driver slot is empty, that is before a first driver is created.
        /// </summary>
        [Tooltip("Leave out the start-up story (game/intro/newintro.nif) before a first driver's licence registration "
               + "(tests)")]
        public bool SkipIntro;

        UiManager ui;
        ParkingLotStage lot;
        Hud hud;
        GameObject world;
        DriftCar car;
        CitySession session;
        NuiView quitMenu;
        /// <summary>
        /// Set once the name step passes NameProblem and kept while the player moves back and
        /// forth, so the name box is refilled and creation uses it.
        /// </summary>
        string pendingName;
        /// <summary>
        /// Cycles 1..8 with the arrow buttons and wraps at both ends; stored as the new driver's
        /// Avatar.
        /// </summary>
        int pendingAvatar = 1;
        string account;
        string password;
        /// <summary>
        /// Index into ServerRows, remembered in PlayerPrefs as dc_server.
        /// </summary>
        int serverIndex;
        /// <summary>
        /// Slot index 0..2; offline it is remembered as dc_slot and becomes PlayerProfile.Slot,
        /// online it stays 0.
        /// </summary>
        int selectedSlot;
        /// <summary>
        /// The three driver cards: offline each is a peek at a save slot, online only slot 0 can
        /// hold the account's driver.
        /// </summary>
        readonly PlayerProfile[] slots = new PlayerProfile[3];
        /// <summary>
        /// Starter car list, the index of the car shown and the chosen colour swatch 0..3, reset
        /// each time the car step opens.
        /// </summary>
        List<VehicleInfo> starters;
        int starterIndex;
        int paint;
        /// <summary>
        /// Preview objects owned by SetupPreview and RefreshCreateCar and released by
        /// DestroyPreview.
        /// </summary>
        GameObject preview;
        Camera previewCam;
        RenderTexture previewRt;
        RawImage previewLayer;
        bool newDriver;   // just created: the game opens with the driving lesson
        bool online;      // account logged in on a server; drivers come from the server, not the disk
        bool busy;        // a login or registration request is waiting for the server
        bool entering;    // a city or the parking lot is being loaded
        bool inCity;      // respawn needs the driving scene up; the garage loop also lives in the parking lot
        public DriftCar PlayerCar => car;
        /// <summary>
        /// Set from the lot's bounds or the city loader's world bounds; FindStart aims at its
        /// centre.
        /// </summary>
        public Bounds CityBounds { get; private set; }
        public bool InCity => inCity;
        /// true while the player is in the parking lot lobby (games, tournament matching live there)
        public bool InParkingLot => lot && lot.Active;
        /// true while any race/PvP/chase activity is running — the mission board stays locked then
        public static bool MissionActive =>
            RaceMission.Active || OnlineRace.Active || ChaseMission.Active || DeliveryService.Active
            || PatrolMission.Active || UndercityStage.Active || LapTimeBattle.Active || PvpSpectate.Watching
            || RushTime.Joined || (VirtualChase.Active && VirtualChase.Active.State == VirtualChase.Phase.Running)
            || AutoDrive.Active || StepQuests.Running(PlayerProfile.Current) != null
            || ApprenticeCourse.Active;
        /// <summary>A mission/race is running: announce why anything else is refused and report it.</summary>
        public static bool BlockedByMission()
        {
            // Besides the race classes, a virtual chase only counts while Running and a step quest
            // counts when one runs for the current profile; callers treat true as "stop here", the
            // popup being a side effect.
            if (!MissionActive) return false;
            UiPopup.Message("Finish your race or chase first.");
            return true;
        }
        /// <summary>true while any modal window (UiPopup, shop menu, quit menu, ...) owns the input</summary>
        public bool MenuOpen => ListWindow.IsOpen || UiPopup.IsOpen || CustomShop.IsActive || Menus.DealerOpen
            || OriginalMenus.IsOpen || ParkingLotStage.GateOpen || PvpLobby.AnyOpen || TradeWindow.IsOpen
            || CountPopup.IsOpen || DriftCity.Social.Community.IsOpen || DriftCity.Social.Teams.CenterOpen
            || (ui && ui.Find(4040000));
        /// <summary>Put the (possibly repainted or re-satted) current car back on the city: new body for the model,
        /// the saved colour on top, fresh stats. Safe to call with nothing driven yet.</summary>
        public void RespawnCar()
        {
            // Needs a scene (city or lot) and a current car; otherwise nothing is spawned.
            if ((!inCity && !InParkingLot) || PlayerProfile.Current?.Car == null) return;
            // The old car's place is lifted half a metre so the new body does not start in the
            // ground, and only its yaw is kept so a rolled car comes back upright; with no car yet
            // it goes to the origin.
            Vector3 pos = car ? car.transform.position + Vector3.up * 0.5f : Vector3.zero;
            Quaternion rot = car ? Quaternion.Euler(0f, car.transform.eulerAngles.y, 0f) : Quaternion.identity;
            // Destroy runs at the end of the frame, but SpawnPlayerCar replaces `car` at once and
            // repoints HUD, session, lot and camera to the new body.
            if (car) Destroy(car.gameObject);
            SpawnPlayerCar(pos, rot);
            // not a driving hop: the server must not treat the change of place as an overspeed
            if (DriftCity.Net.OnlineSession.Instance) DriftCity.Net.OnlineSession.Instance.MarkTeleport();
        }
        public void RefreshHud() { if (hud) hud.UpdateProfile(); }
        /// <summary>combo milestone: ask the server for the reward (it owns parts and standing)</summary>
        void OnComboMilestone(int count)
        {
            // The second delegate yields an Ok result with no drop; the notice only shows when the
            // answer is Ok and carries a drop.
            Progress.Reward("combo", new Dictionary<string, object> { ["count"] = count },
                () => new Progress.Result { Ok = true },
                r => { if (r.Ok && r.Drop != null) Notice($"{count} combo!  Found: {EventItems.Name(r.Drop)}"); });
        }
        /// <summary>
        /// Lazily created text and the time at which it should hide.
        /// </summary>
        Text notice;
        float noticeUntil;
        /// <summary>
        /// Each call moves the shared deadline 3 s ahead and starts another HideNotice; earlier
        /// coroutines also wait on the same deadline, so notices at 10 s and 12 s both hide at 15
        /// s.
        /// </summary>
        void Notice(string text)
        {
            if (!notice)
            {
                // Created on first use, centred at 72% of the screen height.
                notice = HudText.Create("Notice", new Vector2(0.5f, 0.72f), Vector2.zero, new Vector2(700f, 40f), 22,
                                        TextAnchor.MiddleCenter);
                notice.color = new Color(1f, 0.9f, 0.35f);
            }
            notice.text = text;
            notice.enabled = true;
            noticeUntil = Time.time + 3f;
            StartCoroutine(HideNotice());
        }
        IEnumerator HideNotice()
        {
            while (Time.time < noticeUntil) yield return null;
            if (notice) notice.enabled = false;
        }
        /// <summary>
        /// Callers make sure PlayerProfile.Current and its Car exist. The body is built first
        /// because painting, stats and every reference below need `car`; the engine sound is keyed
        /// by the effective engine part's Variant, or by the vehicle's UniqueId when no engine part
        /// applies.
        /// </summary>
        void SpawnPlayerCar(Vector3 pos, Quaternion rot)
        {
            PlayerProfile profile = PlayerProfile.Current;
            VehicleInfo vehicle = GameTables.Car(profile.Car.VehicleIndex);
            car = CarFactory.BuildDrivable(vehicle, profile.Car, pos, rot);
            PartItem engine = PartsCatalog.Effective(vehicle, profile.Car, PartSlot.Engine);
            car.gameObject.AddComponent<CarSounds>();
            car.gameObject.AddComponent<CarEffects>();
            car.gameObject.AddComponent<EngineAudio>().EngineNumber
                = EngineAudio.LookupEngine(engine != null ? engine.Variant : vehicle.UniqueId);
            NamePlate.Attach(car.transform, profile.Name, true);
            // Colour and stats come from the owned car, on top of the plain body the factory just
            // built.
            RepaintCar();
            ApplyCarStats();
            // Every holder of the old car (camera, HUD, city session and its traffic, parking lot)
            // is pointed at the new one, where that holder exists.
            if (Camera.main && Camera.main.TryGetComponent(out ChaseCamera chase)) chase.Target = car.transform;
            if (hud) hud.Car = car;
            if (session) { session.Car = car; if (session.Traffic) session.Traffic.Player = car.transform; }
            if (lot) lot.Car = car;
        }
        /// <summary>
        /// Safe to call before a car exists; stats come from ShopData.Stats and are passed on in
        /// the order ApplyStats takes them, acceleration before top speed.
        /// </summary>
        public void ApplyCarStats()
        {
            PlayerProfile profile = PlayerProfile.Current;
            if (!car || profile?.Car == null) return;
            var (top, accel, crash, boost) = ShopData.Stats(GameTables.Car(profile.Car.VehicleIndex), profile.Car);
            car.ApplyStats(accel, top, crash, boost);
        }
        /// <summary>
        /// Reapplies the owned car's saved colour to the live body; does nothing without a car or
        /// profile car.
        /// </summary>
        public void RepaintCar()
        {
            PlayerProfile profile = PlayerProfile.Current;
            if (!car || profile?.Car == null) return;
            CarPaint.Apply(car.gameObject, GameTables.Car(profile.Car.VehicleIndex), profile.Car, null, null);
        }
        /// <summary>
        /// Plays the horn part's sound, or the stock traffic honk when no horn part applies or it
        /// has no sound.
        /// </summary>
        public void Horn()
        {
            PlayerProfile profile = PlayerProfile.Current;
            if (!car || profile?.Car == null) return;
            PartItem horn = PartsCatalog.Effective(GameTables.Car(profile.Car.VehicleIndex), profile.Car, PartSlot.Horn);
            AudioLibrary.PlaySfx(horn?.Sound ?? "sfx/SID_TRAFFIC_HONK", 0.9f);
        }
        /// <summary>travels to another city through its station (called by the gates and the taxi)</summary>
        public void TravelTo(string city)
        {
            // Travel to the city already being driven and any request during a load are ignored;
            // clearing inCity stops Update and respawns until the new city is up.
            if (string.IsNullOrEmpty(city) || (inCity && city == City) || entering) return;
            inCity = false;
            EnterGate(city);
        }
        /// <summary>sends the player to the city and remembers it as the driver's city</summary>
        public void EnterGate(string city)
        {
            if (string.IsNullOrEmpty(city) || entering) return;
            // The city is written into the profile and saved before the load starts, so entering
            // this driver again resumes here.
            City = city;
            if (PlayerProfile.Current is { } mine) { mine.City = city; mine.Save(); }
            StartCoroutine(EnterCity());
        }
        /// <summary>back to the parking lot from a city (the exit that names it)</summary>
        public void ReturnToParkingLot()
        {
            // Refused during a load and, with a popup, while a race or chase runs.
            if (entering || BlockedByMission()) return;
            inCity = false;
            StartCoroutine(EnterParkingLot());
        }
        public void OnLoginComplete()
        {
            // The newDriver flag is consumed once, so later entries take the normal lot-or-city
            // route.
            if (newDriver)
            {
                newDriver = false;
                // a new driver is sent to the lot where the driving school opens, or straight to cras
                if (ApprenticeCourse.SendNewDriversToLot) StartCoroutine(EnterParkingLot());
                else { City = "cras"; StartCoroutine(EnterCity()); }
                return;
            }
            if (SkipParkingLot) StartCoroutine(EnterCity());
            else StartCoroutine(EnterParkingLot());
        }
        void Awake() => Instance = this;

        /// <summary>
        /// Start is a coroutine so it can wait a frame after loading before the login screen is
        /// built.
        /// </summary>
        IEnumerator Start()
        {
            // Null means no folder with the game data was found.
            string root = DriftCityData.ResolveGameRoot(GameRoot);
            ui = UiManager.Ensure();
            if (root == null)
            {
                Debug.LogError("Drift City game data not found");
                new GameObject("Missing Install").AddComponent<MissingInstallMessage>().Text =
                    "Drift City game data not found.\n\nImport it in the editor (Drift City > Import Game Data Into Project) and rebuild,\n"
                    + "or start with  -gameRoot \"C:\\path\\to\\Drift City\"  or put that folder (with Data) into gameroot.txt next to this program.";
                yield break;
            }
            GameRoot = root;
            // Must come before tables, profiles and audio, which all read through the mounted
            // files.
            DriftCityData.Mount(GameRoot);
            Debug.Log(string.Format("Drift City: game data from {0} ({1}, {2} files)", GameRoot,
                DriftCityData.Files.Imported ? "imported copy, no installation needed" : "installed client",
                DriftCityData.Files.AllFiles.Count));
            GameTables.Load();
            PlayerProfile.Load();
            AudioLibrary.LoadVolumes();
            GameOptions.LoadAndApply();
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_title.mp3");
            // One frame passes before the login screen appears.
            yield return null;
            ShowLogin();
        }

        /// <summary>Logging in takes the current connection down first.</summary>
        void ShowLogin()
        {
            // Coming back to login tears down any scene and logs out, and clears busy and online
            // so neither carries over into a new attempt.
            ClearCity();
            ui.CloseAll();
            if (DriftCity.Net.OnlineSession.Instance) DriftCity.Net.OnlineSession.Instance.Logout();
            busy = false;
            online = false;
            NuiView login = ui.Open(10000);
            login.SetText("ID_LOGIN_STATIC_TITLE", "Enter your account and password (offline play needs neither).");
            login.SetText("ID_LOGIN_STATIC_ID", "Account :");
            login.SetText("ID_LOGIN_STATIC_PASS", "Password :");
            if (login.Control("ID_LOGIN_ID")?.Input is { } accountInput)
                accountInput.text = account ?? PlayerPrefs.GetString("dc_account", "");
            ui.On("ID_LOGIN_QUIT", _ => Quit());
            ui.On("ID_LOGIN_ENTER", view =>
            {
                // The account is trimmed but the password is kept as typed; only a non-empty
                // account is remembered, and an empty one is refused later by PickServer for
                // online rows.
                account = view.GetInput("ID_LOGIN_ID").Trim();
                password = view.GetInput("ID_LOGIN_PASS");
                if (account.Length > 0) PlayerPrefs.SetString("dc_account", account);
                ShowServerSelect();
            });
        }
        /// <summary>
        /// Also reached from the quit menu and from driver select, so it clears the scene and logs
        /// out like the login screen does.
        /// </summary>
        public void ShowServerSelect()
        {
            ClearCity();
            ui.CloseAll();
            if (DriftCity.Net.OnlineSession.Instance) DriftCity.Net.OnlineSession.Instance.Logout();
            busy = false;
            // The list is rebuilt on each visit from the session's server list; the offline row,
            // with a null Url, is always appended last.
            ServerRows = DriftCity.Net.OnlineSession.Servers()
                .Select(s => new ServerRow { Name = s.Name, Url = s.Url }).ToList();
            ServerRows.Add(new ServerRow { Name = "Offline (this PC)", Url = null });
            // The remembered row is clamped to the current list, e.g. a saved 5 with three rows
            // gives 2.
            serverIndex = Mathf.Clamp(PlayerPrefs.GetInt("dc_server", 0), 0, ServerRows.Count - 1);
            NuiView back = ui.Open(4120000);
            NuiView list = ui.Open(4130000);
            back.SetText("ID_SELECTSERVER_HANDLE_VERSION", "DRIFT CITY REMASTERED");
            list.SetText("ID_SELECETSERVER_LIST_VERSIONINFO", "");
            // The status label is widened to 260 by 20 and set to overflow left-aligned, so a line
            // like "name: Busy (12/30)" stays on one line.
            if (back.Control("ID_SELECTSERVER_HANDLE__SELSTATE") is { } state)
            {
                state.SetText("");
                foreach (RectTransform r in state.GetComponentsInChildren<RectTransform>(true))
                    r.sizeDelta = new Vector2(260f, 20f);
                foreach (Text t in state.GetComponentsInChildren<Text>(true))
                {
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    t.alignment = TextAnchor.MiddleLeft;
                }
            }
            var box = new NuiListBox(list.Control("ID_SELECETSERVER_LIST_LISTBOX"), 8, 27f);
            // Selecting a row only redraws the status and gauge; activating it connects like the
            // Next button.
            box.Selected += i => { serverIndex = i; RefreshServerState(back); };
            box.Activated += i => { serverIndex = i; PickServer(); };
            RefreshServerRows(box, back);
            ui.On("ID_SELECETSERVER_LIST_NEXT", _ => PickServer());
            ui.On("ID_SELECTSERVER_HANDLE_CLOSE", _ =>
                UiPopup.Show(GameTables.Text("10093"), choice => { if (choice == "ID_POPUP_YES") Quit(); },
                             new[] { "ID_POPUP_YES", "ID_POPUP_NO" }));
            // every server is asked for its load; the list is redrawn as the answers come
            foreach (ServerRow row in ServerRows.Where(r => !r.Offline))
                StartCoroutine(ProbeServer(row, () => { if (list) RefreshServerRows(box, back); }));
        }
        void RefreshServerRows(NuiListBox box, NuiView back)
        {
            // Each row shows "Single player" for offline, "..." while Players is below zero,
            // otherwise the load word from StateText.
            box.SetRows(ServerRows.Select(r => (r.Name, r.Offline ? "Single player" : r.Players < 0 ? "..." : StateText(r)))
                                  .ToList(), serverIndex);
            RefreshServerState(back);
        }
        /// <summary>
        /// Thresholds on Load: e.g. 18 of 30 gives 0.6, "Busy"; 8 of 30 gives about 0.27, "Smooth";
        /// 0.99 and up is "Full".
        /// </summary>
        static string StateText(ServerRow row)
        {
            if (row.Players < 0) return "No answer";
            if (row.Load >= 0.99f) return "Full";
            if (row.Load >= 0.6f) return "Busy";
            if (row.Load >= 0.3f) return "Normal";
            return "Smooth";
        }
        void RefreshServerState(NuiView back)
        {
            // Ignores a missing view and an index outside the list.
            if (!back || serverIndex < 0 || serverIndex >= ServerRows.Count) return;
            ServerRow row = ServerRows[serverIndex];
            // Fifteen grains scale with load, rounded up and clamped to 1..15: 18 of 30 gives
            // ceil(9.0) = 9; offline, empty or unanswered rows still light one.
            int grains = row.Offline ? 1 : Mathf.Clamp(Mathf.CeilToInt(row.Load * 15f), 1, 15);
            for (int grain = 1; grain <= 15; grain++)
                back.SetVisible($"ID_SELECTSERVER_HANDLE_GRAIN{grain:00}", grain <= grains);
            back.SetText("ID_SELECTSERVER_HANDLE__SELSTATE", row.Offline ? "Offline: saved on this PC"
                : row.Players < 0 ? row.Name + ": no answer"
                : $"{row.Name}: {StateText(row)} ({row.Players}/{row.Capacity})");
        }
        /// <summary>asks a server for its player count and channel capacity</summary>
        static IEnumerator ProbeServer(ServerRow row, System.Action done)
        {
            // Only the scheme is swapped, so the server's WebSocket address is asked for its
            // status with a plain GET.
            string url = row.Url.Replace("wss://", "https://").Replace("ws://", "http://");
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                // After 3 s the request fails and the row is marked as not answering.
                req.timeout = 3;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    // Players comes from "online" (0 when missing); Capacity sums each channel's
                    // "capacity", e.g. two channels of 50 give 100, and falls back to 30 when that
                    // sum is zero or there are no channels.
                    Dictionary<string, object> status = DriftCity.Net.MiniJson.ParseObject(req.downloadHandler.text);
                    if (status != null)
                    {
                        row.Players = DriftCity.Net.MiniJson.I(status, "online", 0);
                        List<object> channels = DriftCity.Net.MiniJson.L(status, "channels");
                        row.Capacity = channels == null ? 0
                            : channels.OfType<Dictionary<string, object>>().Sum(c => DriftCity.Net.MiniJson.I(c, "capacity", 0));
                        if (row.Capacity <= 0) row.Capacity = 30;
                    }
                }
                else row.Players = -1;
            }
            // Runs on success and failure alike, so the list redraws either way.
            done?.Invoke();
        }
        /// <summary>connects to a server by address, adding it to the list when it isn't there yet</summary>
        public void ChooseServer(string url, string name = null)
        {
            // Rows are matched by exact Url; an unknown address goes to the top of the list and is
            // selected.
            int index = ServerRows.FindIndex(r => r.Url == url);
            if (index < 0)
            {
                ServerRows.Insert(0, new ServerRow { Name = name ?? url, Url = url });
                index = 0;
            }
            serverIndex = index;
            PickServer();
        }
        public List<ServerRow> ServerRows { get; private set; } = new();
        public sealed class ServerRow
        {
            public string Name, Url;
            /// <summary>
            /// Players and Capacity are written by ProbeServer.
            /// </summary>
            public int Players = -1, Capacity;      // -1 while the server has not answered
            public bool Offline => Url == null;
            /// <summary>
            /// Zero while capacity is unknown or the server hasn't answered; clamped, so more
            /// players than capacity still reads 1.
            /// </summary>
            public float Load => Capacity <= 0 || Players < 0 ? 0f : Mathf.Clamp01((float)Players / Capacity);
        }
        /// <summary>Pick → remember → characters of this server.</summary>
        void PickServer()
        {
            // Busy blocks a second connect while one is pending; the index is saved before the
            // checks below, so a refused pick is still remembered.
            if (busy || serverIndex < 0 || serverIndex >= ServerRows.Count) return;
            ServerRow row = ServerRows[serverIndex];
            PlayerPrefs.SetInt("dc_server", serverIndex);
            if (row.Offline) { online = false; ShowCharacterSelect(); return; }
            // Only a server that answered can be refused as full, at the same 0.99 mark StateText
            // calls "Full".
            if (row.Players >= 0 && row.Load >= 0.99f)
            { UiPopup.Message(GameTables.Text("10987")); return; }
            if (string.IsNullOrEmpty(account))
            { UiPopup.Message("Online play needs an account: go back and enter an account name and password."); return; }
            ConnectOnline(row, false);
        }
        /// <summary>
        /// Online is set before the answer comes; busy stays true until the callback and keeps
        /// PickServer and the retry popup from sending twice.
        /// </summary>
        void ConnectOnline(ServerRow row, bool register)
        {
            online = true;
            busy = true;
            DriftCity.Net.OnlineSession session = DriftCity.Net.OnlineSession.Ensure();
            NuiView view = ui.Find(4130000);
            session.ConnectAndLogin(row.Url, account, password ?? "", register, (ok, error, hasDriver) =>
            {
                busy = false;
                if (!view) return;                     // the player went back before the answer came
                if (ok) { ShowCharacterSelect(); return; }
                // A failed plain login whose error mentions a wrong username offers to register
                // the same name and password, rerunning this with register set.
                if (!register && error != null && error.Contains("wrong username"))
                {
                    UiPopup.Show($"No account \"{account}\" with that password on {row.Name}.\nCreate a new account with this name?",
                        choice => { if (choice == "ID_POPUP_YES" && !busy) ConnectOnline(row, true); },
                        new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
                    return;
                }
                UiPopup.Message(error);
            });
        }
        /// <summary>
        /// Also the quit menu's target from a scene, so the scene is cleared first.
        /// </summary>
        public void ShowCharacterSelect()
        {
            ClearCity();
            ui.CloseAll();
            busy = false;
            // Online, only slot 0 can be filled, and only when the current profile is the server's
            // driver; offline each slot is peeked from its save.
            for (int i = 0; i < slots.Length; i++) slots[i] = online ? (i == 0 && PlayerProfile.Current is { OnlineDriver: true } ? PlayerProfile.Current : null) : PlayerProfile.Peek(i);
            // Online always starts on slot 0; offline the remembered dc_slot is clamped to 0..2.
            selectedSlot = online ? 0 : Mathf.Clamp(PlayerPrefs.GetInt("dc_slot", 0), 0, slots.Length - 1);
            // An empty remembered slot moves the selection to the first filled slot; with all
            // empty it stays.
            if (slots[selectedSlot] == null)
            {
                int first = System.Array.FindIndex(slots, s => s != null);
                if (first >= 0) selectedSlot = first;
            }
            NuiView view = ui.Open(4140000);
            view.SetText("ID_SELECT_CHARACTER_VERSION", "DRIFT CITY REMASTERED");
            RefreshCharacterSelect(view);
            for (int n = 1; n <= 3; n++)
            {
                // Per-iteration copies, so each handler keeps its own slot index (0-based) and
                // control number (1-based) instead of the loop variable.
                int slot = n - 1, sid = n;
                ui.On($"ID_SELECT_CHARACTER{n}_COVER", clicked => { selectedSlot = slot; RefreshCharacterSelect(clicked); });
                ui.On($"ID_SELECT_CHARACTER{n}_CREATE_LICENSE", _ => { selectedSlot = slot; CreateCharacterInSlot(); });
                ui.On($"ID_SELECT_CHARACTER{n}_CREATE_LICENSE_IMG", _ => { selectedSlot = slot; CreateCharacterInSlot(); });
                ui.On($"ID_SELECT_CHARACTER{n}_DEL_BTN", clicked => DeleteCharacter(clicked, slot));
                ui.On($"ID_SELECT_CHARACTER{n}_DEL_CANCEL", clicked => CancelDeletion(clicked, slot));
                if (view.Control($"ID_SELECT_CHARACTER{n}_COVER") is { } cover)
                    cover.Hovered += on => { for (int a = 1; a <= 3; a++) view.SetVisible($"ID_SELECT_CHARACTER{sid}_ONMOUSE{a}", on && view.Control($"ID_SELECT_CHARACTER{sid}_COVER").isActiveAndEnabled); };
                if (view.Control($"ID_SELECT_CHARACTER{n}_DEL_BTN") is { } delBtn)
                    delBtn.Hovered += on => view.SetVisible($"ID_SELECT_CHARACTER{sid}_DEL_TOOLTIP", on);
            }
            ui.On("ID_CREATE_CHARACTER_ENTER", _ =>
            {
                // The shared create button fills the first empty slot, or slot 0 when all are
                // taken, where CreateCharacterInSlot redirects or stops.
                selectedSlot = System.Array.FindIndex(slots, s => s == null);
                if (selectedSlot < 0) selectedSlot = 0;
                CreateCharacterInSlot();
            });
            ui.On("ID_SELECT_CHARACTER_ENTER", _ => EnterSelectedCharacter());
            ui.On("ID_SELECT_CHARACTER_BACK", _ => ShowServerSelect());
            // the deletion deadline
            StartCoroutine(DeletionClock(view));
        }
        /// <summary>
        /// Ticks once per real second, unaffected by time scale, while this view stays open; online
        /// nothing is updated. A due deletion is asked about once per slot while no other popup or
        /// message box is open, and the asked flag resets when the slot is unmarked or empty, so a
        /// later mark asks again.
        /// </summary>
        IEnumerator DeletionClock(NuiView view)
        {
            bool[] asked = new bool[slots.Length];
            while (view && ui.IsOpen(view))
            {
                if (!online)
                    for (int i = 0; i < slots.Length; i++)
                    {
                        if (slots[i] == null || !CharacterDeletion.Marked(i)) { asked[i] = false; continue; }
                        string prefix = "ID_SELECT_CHARACTER" + (i + 1);
                        view.SetText(prefix + "_TIME", CharacterDeletion.TimeText(CharacterDeletion.Remaining(i)));
                        if (CharacterDeletion.Due(i) && !asked[i] && !UiPopup.IsOpen && !MsgBox.IsOpen)
                        {
                            asked[i] = true;
                            int slot = i;
                            UiPopup.Show(CharacterDeletion.FinalQuestion(slots[slot].Name), choice =>
                            {
                                if (choice != "ID_POPUP_YES") return;
                                CharacterDeletion.Delete(slot);
                                // The card is emptied locally so the screen shows the free slot
                                // without reloading the saves.
                                slots[slot] = null;
                                if (view) RefreshCharacterSelect(view);
                            }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
                        }
                    }
                yield return new WaitForSecondsRealtime(1f);
            }
        }
        /// <summary>
        /// With no drivers at all the screen shows one create cover and hides every card's content.
        /// Otherwise each card takes one of three looks: the selected filled card shows the large
        /// plate, other filled cards the small plate, empty slots the licence buttons. A card
        /// marked for deletion swaps its delete button for the cancel button and timer when
        /// selected, or a small mark when not.
        /// </summary>
        void RefreshCharacterSelect(NuiView v)
        {
            bool empty = System.Linq.Enumerable.All(slots, s => s == null);
            v.SetVisible("ID_SELECT_CHARACTER_COVER", empty);
            v.SetVisible("ID_CREATE_CHARACTER_ENTER", empty);
            v.SetVisible("ID_SELECT_CHARACTER_ENTER", !empty);
            v.SetVisible("ID_SELECT_CHARACTER_RECENT", false);
            for (int slot = 1; slot <= 3; slot++)
            {
                // When everything is empty, cards are treated as unfilled, which also hides the
                // licence buttons.
                PlayerProfile s = empty ? null : slots[slot - 1];
                bool active = !empty && slot - 1 == selectedSlot;
                bool filled = s != null;
                string prefix = "ID_SELECT_CHARACTER" + slot;
                // strip the cover: the plate (large when active, small otherwise) and whatever belongs to the state
                foreach (string suffix in new[] { "_OMDCOVER_SMALL", "_NAME_SMALL", "_LEVEL_SMALL", "_TEAMNAME_SMALL", "_DATE_SMALL" })
                    v.SetVisible(prefix + suffix, !empty && !active && filled);
                v.SetVisible(prefix + "_ROOCOVER_SMALL", false);
                v.SetVisible(prefix + "_TEAMMARK_SMALL", false);
                v.SetVisible(prefix + "_DEL_MARK_SMALL", false);
                v.SetVisible(prefix + "_COVER", !empty && !active && filled);
                foreach (string suffix in new[] { "_OMDCOVER", "_NAME", "_LEVEL", "_TEAMNAME", "_DATE", "_DEL_BTN" })
                    v.SetVisible(prefix + suffix, active && filled);
                v.SetVisible(prefix + "_ROOCOVER", false);
                v.SetVisible(prefix + "_TEAMMARK", false);
                foreach (string suffix in new[] { "_DEL_MARK", "_DEL_COVER", "_DEL_CANCEL", "_TIME", "_DEL_TOOLTIP" })
                    v.SetVisible(prefix + suffix, false);
                if (filled && !online && CharacterDeletion.Marked(slot - 1))
                {
                    foreach (string suffix in new[] { "_DEL_MARK", "_DEL_COVER", "_DEL_CANCEL", "_TIME" })
                        v.SetVisible(prefix + suffix, active);
                    v.SetVisible(prefix + "_DEL_MARK_SMALL", !active);
                    v.SetVisible(prefix + "_DEL_BTN", false);
                    v.SetText(prefix + "_TIME", CharacterDeletion.TimeText(CharacterDeletion.Remaining(slot - 1)));
                }
                v.SetVisible(prefix + "_CREATE_LICENSE", !empty && !filled);
                v.SetVisible(prefix + "_CREATE_LICENSE_IMG", !empty && !filled);
                for (int a = 1; a <= 3; a++) v.SetVisible(prefix + "_ONMOUSE" + a, false);
                for (int a = 1; a <= 3; a++) v.SetVisible(prefix + "_LARGE_ONMOUSE" + a, active && filled);
                // the picture slot shows the driver's licence picture (CHARIMG<slot>_<big|small>_<avatar 01-08>)
                for (int a = 1; a <= 8; a++)
                {
                    // Avatar numbers 1..8 pick the image, e.g. avatar 3 on the selected second
                    // card shows ID_SELECT_CHARACTER_CHARIMG2_03.
                    bool chosen = filled && a == s.Avatar;
                    v.SetVisible($"ID_SELECT_CHARACTER_CHARIMG{slot}_{a:00}", active && chosen);
                    v.SetVisible($"ID_SELECT_CHARACTER_CHARIMG{slot}_SMALL_{a:00}", !empty && !active && chosen);
                }
                if (filled)
                {
                    // Dots in the saved yyyy.MM.dd creation date become dashes so it parses, and
                    // it is shown with a two-digit year; a missing or unreadable date shows
                    // dashes.
                    string date = System.DateTime.TryParse((s.Created ?? "").Replace('.', '-'), out System.DateTime made)
                        ? made.ToString("yy.MM.dd") : "--.--.--";
                    // The large and small plates get the same texts, and every plate text is set
                    // to the same dark grey.
                    foreach (string copy in new[] { "", "_SMALL" })
                    {
                        v.SetText(prefix + "_NAME" + copy, s.Name);
                        v.SetText(prefix + "_LEVEL" + copy, s.Level.ToString());
                        v.SetText(prefix + "_TEAMNAME" + copy, "-");
                        v.SetText(prefix + "_DATE" + copy, date);
                        foreach (string part in new[] { "_NAME", "_LEVEL", "_TEAMNAME", "_DATE" })
                            if (v.Control(prefix + part + copy) is { } plate)
                                foreach (UnityEngine.UI.Text t in plate.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                                    t.color = new Color(0.16f, 0.16f, 0.20f);
                    }
                }
            }
        }
        void EnterSelectedCharacter()
        {
            // An empty slot leads to creation instead of play.
            if (slots[selectedSlot] == null) { CreateCharacterInSlot(); return; }
            if (online)
            {
                // Online the driver is already current from login, so only the saved city is taken
                // over.
                if (!string.IsNullOrEmpty(PlayerProfile.Current?.City)) City = PlayerProfile.Current.City;
                OnLoginComplete();
                return;
            }
            // Offline the slot is chosen and remembered before loading, so Load reads that slot's
            // save; a null result means it couldn't be read.
            PlayerProfile.Slot = selectedSlot;
            PlayerPrefs.SetInt("dc_slot", selectedSlot);
            PlayerProfile.Load();
            if (PlayerProfile.Current == null) { UiPopup.Message("This driver's save couldn't be read."); return; }
            if (!string.IsNullOrEmpty(PlayerProfile.Current.City)) City = PlayerProfile.Current.City;
            OnLoginComplete();
        }
        void CreateCharacterInSlot()
        {
            // Online, an account with any driver gets no second one and selection returns to slot
            // 0.
            if (online)
            {
                // Online, a second driver is refused when the account already has one, and the
                // choice goes back to slot 0, the account's driver, which Start then plays.
                if (System.Array.Exists(slots, s => s != null))
                { selectedSlot = 0; UiPopup.Message("This server keeps one driver per account."); return; }
            }
            else if (slots[selectedSlot] != null)
            {
                // an already filled slot was clicked: create into the first empty one instead
                int empty = System.Array.FindIndex(slots, s => s == null);
                // Offline with every slot full nothing happens.
                if (empty < 0) return;
                selectedSlot = empty;
            }
            // The intro plays only before a first driver (all slots empty), when not skipped and
            // the intro file exists; it hands over to ShowCreateCharacter when done.
            if (!SkipIntro && System.Array.TrueForAll(slots, s => s == null)
                && DriftCityData.Files.Exists(@"game\intro\newintro.nif"))
            {
                ui.CloseAll();
                StartCoroutine(IntroScene.Play(this, ShowCreateCharacter));
                return;
            }
            ShowCreateCharacter();
        }
        /// <summary>
        /// Only offline drivers not already marked can be put up for deletion.
        /// </summary>
        void DeleteCharacter(NuiView v, int slot)
        {
            PlayerProfile taken = slots[slot];
            if (taken == null) return;
            if (online) { UiPopup.Message("Drivers on a server can't be deleted from the game."); return; }
            if (CharacterDeletion.Marked(slot)) return;
            // the driver's name is typed to confirm; the deletion then runs on a deadline
            MsgBox.Prompt(GameTables.Text("10530"), typed =>
            {
                // The typed name must match exactly after trimming, case included; anything else
                // leaves the driver unmarked.
                if (!string.Equals((typed ?? "").Trim(), taken.Name, System.StringComparison.Ordinal)) return;
                CharacterDeletion.Mark(slot);
                if (v) RefreshCharacterSelect(v);
            }, "", MsgBox.Confirm.Delete, 16, null);
        }
        void CancelDeletion(NuiView v, int slot)
        {
            // Online, or for an unmarked slot, there is nothing to cancel.
            if (online || !CharacterDeletion.Marked(slot)) return;
            UiPopup.Show(GameTables.Text("11098"), choice =>
            {
                if (choice != "ID_POPUP_YES") return;
                CharacterDeletion.Cancel(slot);
                if (v) RefreshCharacterSelect(v);
            }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
        }
        /// <summary>
        /// The name box is refilled from pendingName, or online from the account name, and limited
        /// to 16 characters to match NameProblem.
        /// </summary>
        void ShowCreateCharacter()
        {
            ui.CloseAll();
            NuiView createPopup = ui.Open(50000);
            NuiView create = ui.Open(140000);
            createPopup.SetText("ID_CHARCREATESELECT_BG_STATIC_NPCNAME", "Operator Erina");
            createPopup.SetText("ID_CHARCREATESELECT_BG_STATIC_NPCTEXT",
                "Welcome to Drift City Remastered! Please select your license picture and enter your name.");
            create.SetText("ID_CREATECHARACTER_NEW_DATE", System.DateTime.Now.ToString("yyyy.MM.dd"));
            if (create.Control("ID_CREATECHARACTER_NEW_NAMEINPUT")?.Input is { } input)
            { input.text = pendingName ?? (online ? account : ""); input.characterLimit = 16; }
            ShowAvatar(create);
            // Left and right wrap the avatar between 1 and 8.
            ui.On("ID_CREATECHARACTER_NEW_LEFT", view => { pendingAvatar = pendingAvatar == 1 ? 8 : pendingAvatar - 1; ShowAvatar(view); });
            ui.On("ID_CREATECHARACTER_NEW_RIGHT", view => { pendingAvatar = pendingAvatar == 8 ? 1 : pendingAvatar + 1; ShowAvatar(view); });
            ui.On("ID_CREATECHARACTER_NEW_NAMECONFIRM", view =>
            {
                // This button only reports a result and stores nothing.
                string name = view.GetInput("ID_CREATECHARACTER_NEW_NAMEINPUT").Trim();
                UiPopup.Message(NameProblem(name) ?? "This name is available.");
            });
            ui.On("ID_CHARCREATESELECT_BG_NEXT", _ =>
            {
                // The name is read from the creation view found again by id; with that view gone
                // an empty name fails the check.
                NuiView scene = ui.Find(140000);
                string name = scene ? scene.GetInput("ID_CREATECHARACTER_NEW_NAMEINPUT").Trim() : "";
                if (NameProblem(name) is { } problem) { UiPopup.Message(problem); return; }
                pendingName = name;
                ShowCreateCar();
            });
            // Going back keeps pendingName and pendingAvatar for the next visit.
            ui.On("ID_CHARCREATESELECT_BG_PREV", _ => ShowCharacterSelect());
            ui.On("ID_CHARCREATESELECT_BG_EXIT", _ =>
                UiPopup.Show(GameTables.Text("10093"), choice =>
                { if (choice == "ID_POPUP_YES") Quit(); }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" }));
        }
        void ShowAvatar(NuiView v)
        {
            for (int a = 1; a <= 8; a++) v.SetVisible("ID_CREATECHARACTER_NEW_CHARIMG_" + a, a == pendingAvatar);
        }
        /// <summary>
        /// Returns null when the name is acceptable, else a message. Checks run in order: 2-16
        /// characters from A-Z, a-z, digits, _ or -, so "a b" fails on the space; offline, no other
        /// slot may use it, ignoring case; then NameFilter, whose non-null answer is a text id.
        /// </summary>
        string NameProblem(string name)
        {
            if (name.Length < 2 || name.Length > 16
                || !System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z0-9_-]+$"))
                return "Driver names are 2-16 letters, digits, _ or -.";
            if (!online && slots.Where((s, i) => s != null && i != selectedSlot)
                               .Any(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase)))
                return "Another of your drivers already uses this name.";
            string banned = NameFilter.CheckDriverName(name);
            return banned == null ? null : GameTables.Text(banned);
        }
        /// <summary>the picked starter car and colour become the driver's own save, slot and all</summary>
        void CreateOfflineDriver(int vehicleIndex, int color)
        {
            // Slot and dc_slot are set before saving, the same order EnterSelectedCharacter uses
            // before loading.
            PlayerProfile.Slot = selectedSlot;
            PlayerPrefs.SetInt("dc_slot", selectedSlot);
            var profile = new PlayerProfile
            {
                Name = pendingName ?? "Driver",
                Avatar = pendingAvatar,
                Created = System.DateTime.Now.ToString("yyyy.MM.dd"),
                Apprentice = true,    // a new driver starts as an apprentice
                Cars = { new OwnedCar { VehicleIndex = vehicleIndex, Color = color } }
            };
            // The new profile becomes current directly, with no reload from disk.
            profile.Save();
            PlayerProfile.Current = profile;
        }
        /// <summary>
        /// Each visit starts on the first starter in the first colour and builds a fresh preview
        /// camera and layer.
        /// </summary>
        void ShowCreateCar()
        {
            ui.CloseAll();
            NuiView view = ui.Open(150000);
            starters = GameTables.StarterCars;
            starterIndex = 0;
            paint = 0;
            SetupPreview();
            RefreshCreateCar(view);
            // Count is added before subtracting one so the index stays non-negative, e.g. index 0
            // of 5 starters gives (0+5-1)%5 = 4.
            ui.On("ID_CREATECAR_NEW_SELCARPREV", v => { starterIndex = (starterIndex + starters.Count - 1) % starters.Count; RefreshCreateCar(v); });
            ui.On("ID_CREATECAR_NEW_SELCARNEXT", v => { starterIndex = (starterIndex + 1) % starters.Count; RefreshCreateCar(v); });
            for (int index = 1; index <= 4; index++)
            {
                int slot = index - 1;
                ui.On("ID_CREATECAR_NEW_COLORCHECK" + index, v => { paint = slot; RefreshCreateCar(v); });
            }
            ui.On("ID_CREATECAR_NEW_PREV", _ => { DestroyPreview(); ShowCreateCharacter(); });
            ui.On("ID_CREATECAR_NEW_EXIT", _ => Quit());
            ui.On("ID_CREATECAR_NEW_NEXT", _ =>
            {
                // Online the server creates the driver; busy blocks repeat clicks until it
                // answers, and the preview stays until success.
                if (online)
                {
                    if (busy) return;
                    busy = true;
                    DriftCity.Net.OnlineSession.Instance.CreateDriver(pendingName, starters[starterIndex].Index, paint,
                        pendingAvatar, (ok, error) =>
                        {
                            busy = false;
                            if (!ok) { UiPopup.Message("Could not create the driver: " + error); return; }
                            DestroyPreview();
                            newDriver = true;
                            OnLoginComplete();
                        });
                    return;
                }
                // Offline the driver is written to the chosen slot at once; both paths then mark
                // the driver as new so OnLoginComplete takes the first-drive route.
                CreateOfflineDriver(starters[starterIndex].Index, paint);
                DestroyPreview();
                newDriver = true;
                OnLoginComplete();
            });
        }
        /// <summary>
        /// Shows the chosen starter with its neighbours on either side, wrapping at the ends, its
        /// stats, the four factory colours and the chosen swatch.
        /// </summary>
        void RefreshCreateCar(NuiView v)
        {
            VehicleInfo vehicle = starters[starterIndex];
            VehicleInfo prev = starters[(starterIndex + starters.Count - 1) % starters.Count];
            VehicleInfo next = starters[(starterIndex + 1) % starters.Count];
            // the name plates of the shown car and its neighbours, their grades and the maker's emblem
            OriginalMenus.Plate(v, "ID_CREATECAR_NEW_NAMEPOS", vehicle.UiName, vehicle);
            OriginalMenus.Plate(v, "ID_CREATECAR_NEW_NAMEPOSPREV", prev.UiName, prev);
            OriginalMenus.Plate(v, "ID_CREATECAR_NEW_NAMEPOSNEXT", next.UiName, next);
            OriginalMenus.Emblem(v, "ID_CREATECAR_NEW_GRADEPOS", ShopData.Grade(vehicle, 0));
            OriginalMenus.Emblem(v, "ID_CREATECAR_NEW_GRADEPOSPREV", ShopData.Grade(prev, 0));
            OriginalMenus.Emblem(v, "ID_CREATECAR_NEW_GRADEPOSNEXT", ShopData.Grade(next, 0));
            OriginalMenus.MakerEmblem(v, "ID_CREATECAR_NEW_EMBLEMPOS", vehicle.Maker);
            v.SetText("ID_CREATECAR_NEW_CHARNAME", pendingName ?? "");
            SetGauge(v, "SPEED", vehicle.Speed);
            SetGauge(v, "ACCEL", vehicle.Accel);
            SetGauge(v, "CRASH", vehicle.Crash);
            SetGauge(v, "BOOST", vehicle.Boost);
            for (int index = 1; index <= 4; index++)
            {
                if (v.Control("ID_CREATECAR_NEW_COLOR" + index) is { } swatch)
                    foreach (RawImage raw in swatch.GetComponentsInChildren<RawImage>())
                        raw.color = CarFactory.FactoryColor(vehicle, index - 1);
                if (v.Control("ID_CREATECAR_NEW_COLORCHECK" + index) is { } check)
                    foreach (RawImage raw in check.GetComponentsInChildren<RawImage>())
                        raw.color = new Color(1, 1, 1, index - 1 == paint ? 1f : 0.15f);
            }
            // The preview body is rebuilt on every refresh, far below the world at y -1000, where
            // only the preview camera sees it.
            if (preview) Destroy(preview);
            preview = CarFactory.BuildVisual(vehicle, paint, new Vector3(0f, -1000f, 0f),
                                             Quaternion.Euler(0f, 210f, 0f));
        }
        /// <summary>
        /// The number shows as three digits, e.g. 75 gives "(075)"; each bar image is cut to
        /// value/100 of its full width and texture.
        /// </summary>
        static void SetGauge(NuiView v, string stat, int value)
        {
            v.SetText("ID_CREATECAR_NEW_TEXT_" + stat, $"({value:000})");
            if (v.Control("ID_CREATECAR_NEW_GAUGE_" + stat) is not { } gauge) return;
            float fraction = Mathf.Clamp01(value / 100f);                // the values are percentages
            foreach (Transform child in gauge.transform)
            {
                RectTransform r = (RectTransform)child;
                if (!child.TryGetComponent(out RawImage image)) continue;
                // The full width and UV are recorded on first use, so later calls scale from the
                // full bar rather than from an already shortened one: full 200 at value 40 gives
                // 80, with 40% of the texture.
                if (!child.gameObject.TryGetComponent(out GaugeWidth start))
                { start = child.gameObject.AddComponent<GaugeWidth>(); start.Full = r.sizeDelta.x; start.FullUv = image.uvRect; }
                r.sizeDelta = new Vector2(start.Full * fraction, r.sizeDelta.y);
                Rect uv = start.FullUv;                                  // the texture is cut with the bar
                uv.width *= fraction;
                image.uvRect = uv;
            }
        }
        /// <summary>
        /// Holds a bar image's original width and UV rectangle.
        /// </summary>
        sealed class GaugeWidth : MonoBehaviour { public float Full; public Rect FullUv; }

        /// <summary>
        /// The camera sits 1.6 above and 6.2 in front of the car placed at y -1000, looking at a
        /// point 0.6 above it, and draws into a 1024 by 768 texture shown on a UI layer.
        /// </summary>
        void SetupPreview()
        {
            previewRt = new RenderTexture(1024, 768, 24);
            var camObj = new GameObject("Preview Camera");
            previewCam = camObj.AddComponent<Camera>();
            // transparent background: only the car is drawn over the screen behind it
            previewCam.clearFlags = CameraClearFlags.SolidColor;
            previewCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            previewCam.targetTexture = previewRt;
            previewCam.transform.position = new Vector3(0f, -998.4f, -6.2f);
            previewCam.transform.LookAt(new Vector3(0f, -999.4f, 0f));
            previewCam.fieldOfView = 40f;
            camObj.AddComponent<GarageLighting>();
            camObj.AddComponent<Light>().type = LightType.Directional;
            previewLayer = ui.Layer("Car Preview", -1);
            previewLayer.texture = previewRt;
        }
        /// <summary>
        /// Each part is checked before it is destroyed; the render texture is released before its
        /// object is destroyed.
        /// </summary>
        void DestroyPreview()
        {
            if (preview) Destroy(preview);
            if (previewCam) Destroy(previewCam.gameObject);
            if (previewLayer) Destroy(previewLayer.gameObject);
            if (previewRt) { previewRt.Release(); Destroy(previewRt); }
        }
        /// <summary>
        /// The flag blocks a second load while one runs; finally clears it when the iterator
        /// finishes or is disposed.
        /// </summary>
        IEnumerator EnterCity()
        {
            if (entering) yield break;
            entering = true;
            try { yield return LoadCity(); }
            finally { entering = false; }
        }
        /// <summary>
        /// Same guard as EnterCity, shared with it, so a lot load and a city load can't overlap.
        /// </summary>
        IEnumerator EnterParkingLot()
        {
            if (entering) yield break;
            entering = true;
            try { yield return LoadParkingLot(); }
            finally { entering = false; }
        }
        /// <summary>
        /// Closes every window and shows one random tip of nine (Range with int bounds excludes 9)
        /// on an empty bar.
        /// </summary>
        NuiView OpenLoading()
        {
            ui.CloseAll();
            NuiView back = ui.Open(160000);
            NuiView bar = ui.Open(180000);
            int shown = Random.Range(0, 9);
            for (int tip = 0; tip < 9; tip++) back.SetVisible("ID_GAMELOADING_TIP0" + tip, tip == shown);
            back.SetVisible("ID_GAMELOADING_MISSIONBATTLE", false);
            back.SetVisible("ID_GAMELOADING_UNDERCITY", false);
            SetLoadingProgress(bar, 0f);
            return bar;
        }
        /// <summary>
        /// The scene is cleared only after the loading screen has had a frame to paint.
        /// </summary>
        IEnumerator LoadParkingLot()
        {
            NuiView bar = OpenLoading();
            yield return null;                                          // let the loading screen paint first
            ClearCity();
            world = new GameObject("World");
            lot = gameObject.AddComponent<ParkingLotStage>();
            // Build progress is mapped to 0.05..0.9 of the bar, e.g. halfway gives 0.475, which
            // lights 5 cells.
            yield return lot.Build(world.transform, t => SetLoadingProgress(bar, 0.05f + 0.85f * t));
            CityBounds = lot.Bounds;
            var (start, startRot) = lot.ArrivalPose();
            SetLoadingProgress(bar, 0.9f);
            yield return null;
            yield return SetupDriving(start, startRot, "bgm/DriftCity_parkinglot.mp3", bar);
            // The lot starts after SetupDriving, because it needs the spawned car.
            lot.Begin(this, car);
            // Hiding before showing makes the map start over for the new scene.
            if (!TryGetComponent(out Minimap map)) map = gameObject.AddComponent<Minimap>();
            map.Hide();
            map.Show(this);
        }
        /// <summary>
        /// Like the lot load, but the city session and its attached services start after
        /// SetupDriving, since they take the car and HUD; inCity is set only at the end, so Update
        /// and respawns ignore the half-built city.
        /// </summary>
        IEnumerator LoadCity()
        {
            NuiView bar = OpenLoading();
            yield return null;                    // let the loading screen paint before streaming starts
            ClearCity();
            world = new GameObject("World");
            var loader = new CityLoader(City);
            yield return loader.Load(world.transform, (t, _) => SetLoadingProgress(bar, 0.05f + 0.85f * t));
            CityBounds = loader.WorldBounds;
            Quaternion startRot;
            Vector3 start = FindStart(world, out startRot);
            SetLoadingProgress(bar, 0.9f);
            yield return null;
            yield return SetupDriving(start, startRot, CityMusic.For(City), bar);
            session = gameObject.AddComponent<CitySession>();
            session.Begin(City, car, hud, world.transform);
            StationPanel.Attach(session, City);
            DeliveryService.Attach(session, City);
            InstantMissions.Attach(session, City);
            PatrolMission.Attach(session, City);
            UndercityEntrance.Attach(session, City);
            EventObjects.Ensure();
            PickEm.Ensure();
            GuideTextDriver.Ensure();
            DriftCity.Social.SocialHost.Ensure();
            DriftCity.Social.ChannelBattle.EnsureRunner();
            BonusBadges.Ensure();
            ShopPeriods.Ensure();
            MittronFuelMeter.Ensure();
            ApprenticeHost.Ensure();
            MissionExtras.Attach(session, City);
            OrosAmbience.Attach(session.gameObject, City);
            if (!TryGetComponent(out Minimap map)) map = gameObject.AddComponent<Minimap>();
            map.Hide();
            map.Show(this);
            inCity = true;
            // The server is told about the city only after the local scene is ready.
            if (online && DriftCity.Net.OnlineSession.Active)
                DriftCity.Net.OnlineSession.Instance.EnterCity(City, null);
        }
        /// <summary>
        /// The car is spawned first because the camera, HUD and combo counter all attach to it; a
        /// camera tagged MainCamera is created when the scene has none.
        /// </summary>
        IEnumerator SetupDriving(Vector3 start, Quaternion startRot, string music, NuiView bar)
        {
            SpawnPlayerCar(start, startRot);
            SetupLighting();
            AudioLibrary.PlayMusic(this, music);
            Camera cam = Camera.main ?? new GameObject("Main Camera",
                typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.GetComponent<Camera>();
            cam.nearClipPlane = 0.4f;
            cam.farClipPlane = 512f;
            GameObject sky = OriginalLook.BuildSky();
            // Parented under the world so ClearCity destroys the sky with it.
            if (sky) sky.transform.SetParent(world.transform, true);
            WeatherClock.Attach(world, sky, lot);
            if (!cam.TryGetComponent(out ChaseCamera chase)) chase = cam.gameObject.AddComponent<ChaseCamera>();
            ArcadeLook.Attach(cam);
            LensFlare.Attach(cam);
            ArcadeLook.ApplyEnvironment();
            chase.Target = car.transform;
            // The camera starts 7 m behind and 3 m above the car so the first frame doesn't sweep
            // in from elsewhere.
            cam.transform.position = car.transform.position - car.transform.forward * 7f + Vector3.up * 3f;
            SetLoadingProgress(bar, 1f);
            yield return new WaitForSeconds(0.3f);          // the full bar stays up a moment before the world shows
            // Removes the loading screen, so the HUD and chat box come after it.
            ui.CloseAll();
            if (!TryGetComponent(out hud)) hud = gameObject.AddComponent<Hud>();
            hud.Car = car;
            hud.Show();
            DriftCombo combo = DriftCombo.Attach(hud);
            // Unsubscribing first keeps a single handler when repeated loads attach to the same
            // combo counter.
            if (combo) { combo.Milestone -= OnComboMilestone; combo.Milestone += OnComboMilestone; }
            DriftCity.Net.ChatBox.Ensure();
            ui.On("ID_MAINBUTTON_QUIT", _ => ToggleQuitMenu());
            ui.On("ID_MAINBUTTON_ADV_QUIT", _ => ToggleQuitMenu());
        }
        /// <summary>re-applies colour scheme, mode and settings (day/night toggle, options screen)</summary>
        public void ReapplyLighting()
        {
            // Reruns the look setup used by SetupDriving without rebuilding the scene.
            SetupLighting();
            ArcadeLook.ApplyEnvironment();
        }
        static void SetupLighting() => OriginalLook.Apply();
        /// <summary>advances the loading bar to t in [0,1]: ten gauge cells, lit while the load has reached them</summary>
        static void SetLoadingProgress(NuiView bar, float t)
        {
            // t is rounded to tenths: 0.9 lights 9 cells, 0.04 lights none, 1 lights all ten.
            if (!bar) return;
            int a = Mathf.RoundToInt(t * 10f);
            for (int b = 0; b < 10; b++) bar.SetVisible("ID_GAMELOADINGBAR_GAUGE0" + b, b < a);
        }
        /// <summary>
        /// Spawn choice goes in three tiers: the centre of the marker file's first renderer; else
        /// the traffic lane point nearest the city centre on the ground plane, facing the next
        /// point; else the bounds centre. The result is then dropped onto whatever is hit below it.
        /// </summary>
        Vector3 FindStart(GameObject world, out Quaternion rotation)
        {
            rotation = Quaternion.identity;
            Vector3 spawn = CityBounds.center;
            bool found = false;
            if (!string.IsNullOrEmpty(StartMarker) && StartMarker.StartsWith(City + @"\") && DriftCityData.Files.Exists(StartMarker))
            {
                var markerScene = new NifSceneBuilder().Load(StartMarker);
                Renderer r = markerScene.GetComponentInChildren<Renderer>();
                if (r) { spawn = r.bounds.center; found = true; }
                // The marker scene is only measured and then thrown away.
                Destroy(markerScene);
            }
            if (!found)
            {
                GameFileSystem files = DriftCityData.Files;
                string tcs = City + @"\" + City + ".tcs";
                if (files.Exists(tcs))
                {
                    var network = TrafficNetwork.Parse(files.Read(tcs));
                    float best = float.MaxValue;
                    foreach (TrafficLane lane in network.Lanes)
                        for (int i = 0; i + 1 < lane.Points.Length; i++)
                        {
                            Vector3 p = DriftCityData.ToUnity(lane.Points[i]);
                            float d = (new Vector2(p.x, p.z) - new Vector2(CityBounds.center.x, CityBounds.center.z)).sqrMagnitude;
                            if (d < best)
                            {
                                best = d;
                                spawn = p;
                                Vector3 dir = DriftCityData.ToUnity(lane.Points[i + 1]) - p;
                                dir.y = 0;
                                if (dir.sqrMagnitude > 0.01f) rotation = Quaternion.LookRotation(dir.normalized);
                            }
                        }
                }
            }
            // Newly built colliders are synced first so the ray can hit them; the ray starts 50 m
            // up and reaches 500 m down, and the car is placed 1 m above the hit.
            Physics.SyncTransforms();
            if (Physics.Raycast(spawn + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 500f))
                spawn = hit.point;
            return spawn + Vector3.up * 1f;
        }
        /// <summary>
        /// Ends shop, online city, races, chases and other running activities, closes their
        /// windows, then destroys session, lot, world and car. Texture and model caches are emptied
        /// only when a scene was up or a reload is pending. Called before every load and every menu
        /// screen, so it must work with nothing loaded.
        /// </summary>
        void ClearCity()
        {
            CustomShop.Abort();
            if (DriftCity.Net.OnlineSession.Instance) DriftCity.Net.OnlineSession.Instance.LeaveCity();
            // a scene that was up leaves its caches behind; they are cleared below
            bool sceneUp = world || car;
            inCity = false;
            if (RaceMission.Active) RaceMission.Active.Abort();
            if (OnlineRace.Active) OnlineRace.Active.Abort();
            PvpLobby.CloseAll();
            if (VirtualChase.Active) VirtualChase.Active.Cancel();
            if (AutoDrive.Active) AutoDrive.Active.Stop(false);
            if (UndercityStage.Active) Destroy(UndercityStage.Active);
            if (ChaseMission.Active) Destroy(ChaseMission.Active.gameObject);
            ListWindow.CloseOpen();
            OriginalMenus.Close();
            if (session) Destroy(session);
            if (lot) Destroy(lot);
            // Nulled at once because Destroy is deferred and InParkingLot reads lot.Active.
            lot = null;
            if (TryGetComponent(out Minimap map)) map.Hide();
            if (hud) hud.Hide();
            if (world) Destroy(world);
            if (car) Destroy(car.gameObject);
            if (sceneUp || TextureLibrary.PendingReload)
            {
                TextureLibrary.PendingReload = false;
                NifSceneBuilder.ClearCaches();      // renderers are rebuilt on the next load
                TextureLibrary.Clear();
                Resources.UnloadUnusedAssets();
            }
            if (DriftCity.Net.ChatBox.Instance)
                Destroy(DriftCity.Net.ChatBox.Instance.gameObject);
            if (DriftCity.Net.OnlineSession.Instance && DriftCity.Net.OnlineSession.Instance.Remotes)
                DriftCity.Net.OnlineSession.Instance.Remotes.Clear();
        }
        /// <summary>
        /// Works only in a scene, and at most one action per Escape, in priority: ladder,
        /// tournament or lobby windows, leaving a lap time battle, other open lobby windows, team
        /// then community windows, the undercity quit question, and last the quit menu.
        /// </summary>
        void Update()
        {
            if (!inCity && !InParkingLot) return;
            bool escape = KeyBindings.Pressed(BindAction.Esc);
            if (escape && !DriftCity.Net.ChatBox.Typing && !UiPopup.IsOpen
                && (Ladder.IsOpen || Tournament.IsOpen || PvpLobby.IsOpen)
                && !PvpWaitRoom.IsOpen)             // the waiting room has its own Back button and its own rule
            {
                if (Ladder.IsOpen) Ladder.Close();
                else if (Tournament.IsOpen) Tournament.Close(true);
                else PvpLobby.Close();
                return;
            }
            if (escape && LapTimeBattle.Active && !UiPopup.IsOpen && !DriftCity.Net.ChatBox.Typing)
            {
                MissionUi.Confirm(Pvp.Text("10724"),
                    () => LapTimeBattle.Active?.Leave());
                return;
            }
            if (escape && PvpLobby.AnyOpen) { return; }     // the open window handles its own way out
            // open team and community windows close before anything else
            if (escape && !DriftCity.Net.ChatBox.Typing && !UiPopup.IsOpen && DriftCity.Social.Teams.CenterOpen)
            { DriftCity.Social.Teams.CloseTop(); return; }
            if (escape && !DriftCity.Net.ChatBox.Typing && !UiPopup.IsOpen && DriftCity.Social.Community.IsOpen)
            { DriftCity.Social.Community.Close(); return; }
            if (escape && UndercityStage.Active && !DriftCity.Net.ChatBox.Typing && !ListWindow.IsOpen && !UiPopup.IsOpen
                && !OriginalMenus.IsOpen)
            { UndercityStage.Active.AskQuit(); return; }
            // The frame checks stop the Escape that just closed a list window or the gate from
            // also opening the quit menu in the same frame.
            if (escape && !DriftCity.Net.ChatBox.Typing && !ListWindow.IsOpen
                && ListWindow.ClosedFrame != Time.frameCount && !UiPopup.IsOpen && !OriginalMenus.IsOpen
                && !ParkingLotStage.GateOpen && ParkingLotStage.GateClosedFrame != Time.frameCount)
                ToggleQuitMenu();
        }
        /// <summary>
        /// A second call while the menu is open closes it; the button handlers are bound again on
        /// each open.
        /// </summary>
        void ToggleQuitMenu()
        {
            if (ui.IsOpen(quitMenu)) { ui.Close(quitMenu); return; }
            quitMenu = ui.Open(4040000);
            ui.On("ID_QUIT_GAME", _ => Quit());
            ui.On("ID_QUIT_CHARSEL", _ => ShowCharacterSelect());
            ui.On("ID_QUIT_SERVERSEL", _ => ShowServerSelect());
            ui.On("ID_QUIT_CLOSE", v => ui.Close(v));
            ui.On("ID_QUIT_OPTION", v => { ui.Close(v); Menus.Options(); });
            ui.On("ID_QUIT_HELP", v => { ui.Close(v); HelpWindow.Open(0); });
        }
        /// <summary>
        /// Ends the player build; in the editor Application.Quit has no effect.
        /// </summary>
        static void Quit() => UnityEngine.Application.Quit();
    }
}
