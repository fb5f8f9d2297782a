/*
 * Runs the Undercity mission as one coroutine per mode: Enter plays it offline with bot partners
 * on local timers and rules, and EnterOnline follows the phase, attempt, wave and clock the server
 * pushes through OnServer, reporting touches and hits instead of deciding them. Both share the
 * building code, HUD refresh, alerts, the underground environment and the result screen. Active
 * holds the one running stage, and Begin and BeginOnline refuse while it is set. Every run ends in
 * Leave or Finish, which restore the weather, sky, traffic cap and mission offers saved on entry
 * and destroy the component. Scores are kept per participant: who 0 is this driver and 1..n index
 * the partners list, mapped from server slots by WhoOf.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using DriftCity.Net;
using DriftCity.Social;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The Undercity rescue mission: start animation, hubs chase, main hub, HUV
    /// waves and the boss. It runs offline with bot partners or shared with a
    /// server-run party.
    /// </summary>
    public sealed partial class UndercityStage: MonoBehaviour
    {
        /// <summary>
        /// Set when Enter or EnterOnline starts and cleared in Finish and OnDestroy; both Begin
        /// methods return null while it is set.
        /// </summary>
        public static UndercityStage Active { get; private set; }

        public State Phase { get; private set; }
        public string City { get; private set; }
        public UndercityData.Layout Layout { get; private set; }

        public UndercityHud Hud { get; private set; }
        public int Attempt { get; private set; }
        public int Wave { get; private set; }
        public bool Cleared { get; private set; }
        public bool Failed { get; private set; }
        public float MissionSeconds { get; private set; }
        public int UfoBonus { get; private set; }
        public NuiView ResultView { get; private set; }
        public UndercityData.Message LastAlert { get; private set; }

        public IReadOnlyList<Hub> Hubs { get { return hubs; } }
        public IReadOnlyList<Huv> Huvs { get { return huvs; } }
        public IReadOnlyList<Partner> Party { get { return partners; } }
        public bool MainHubDown { get; private set; }
        public string RewardError { get; private set; }

        /// <summary>
        /// Multiplied into TimeScale when a stage begins.
        /// </summary>
        public static float GlobalTimeScale = 1f;
        /// <summary>
        /// Scales Wait, AlertLater, the start camera and the result pause; at 0 those finish at
        /// once.
        /// </summary>
        public float TimeScale = 1f;
        /// <summary> Partners beside the driver, up to three. </summary>
        public int Partners = 3;
        /// <summary>
        /// Seconds left in the current phase; the loops count it down, UFOs add to it, and online
        /// the server's clock overwrites it.
        /// </summary>
        public float Clock;
        /// <summary>
        /// Changed on a local and written back whenever a counter moves.
        /// </summary>
        public UndercityData.Score Score;
        /// <summary>
        /// While set, bot partners stop destroying hubs or hitting HUVs.
        /// </summary>
        public bool PartnersPaused;
        /// <summary>
        /// Which layout start pad the car goes to, clamped to 0..3; online it is this machine's
        /// slot.
        /// </summary>
        public int StartIndex;

        private readonly List<Hub> hubs = new List<Hub>();
        private readonly List<Huv> huvs = new List<Huv>();
        private readonly List<Partner> partners = new List<Partner>();
        private GameFlow flow;
        private CitySession session;
        private DriftCar car;
        private Transform root;
        private Vector3 returnPos;
        private Quaternion returnRot;
        private float savedOfferInterval;
        private bool environmentApplied;
        private bool savedFrozen;
        /// <summary>
        /// -1 means the traffic cap was never lowered; it is only restored when above 0.
        /// </summary>
        private int savedMaxCars = -1;
        private readonly List<GameObject> hiddenSkies = new List<GameObject>();
        private GameObject underSky;
        /// <summary>
        /// Set by Leave; the waits and the online loops stop as soon as it is true.
        /// </summary>
        private bool leaving;
        private ChaseCamera chase;
        /// <summary>
        /// One past the highest tower slot; SpawnWave divides by it to scale HUV health.
        /// </summary>
        private int hubsPlaced;
        /// <summary>
        /// Each warning flag fires its alert once; the main-hub and wave loops reset the
        /// TickWarnings flags before each run.
        /// </summary>
        private bool hurry;
        private bool hurry2;
        private bool hurry3;
        private bool warned60;
        private bool warned15;
        private bool critical11;
        /// <summary>
        /// Set by the offline accept button or Accept; ends the 60-second hub prompt.
        /// </summary>
        private bool accepted;
        /// <summary>
        /// MissionSeconds is measured from here, once the loading screen closes.
        /// </summary>
        private float startTime;
        private int waveTotal;
        /// <summary>
        /// HUVs killed this wave, shown against waveTotal on the HUD.
        /// </summary>
        private int waveKilled;

        // ------------------------------------------------------------------
        // The shared Undercity: the server keeps the phase, the clock and every
        // member's counts. The local run keeps painting the world and reporting;
        // what the others do comes back as party.uc.* messages.

        public bool Online { get; private set; }
        public int Room { get; private set; }
        /// <summary> Which roster slot is this machine. </summary>
        public int MySlot { get; private set; }
        /// <summary>
        /// The server's phase name; the loops test it against "ready", "accept", "countdown",
        /// "hubs", "hubsCleared", "main", "mainCleared", "wave", "boss" and "failed".
        /// </summary>
        public string ServerPhase { get; private set; } = "";
        public int ServerAttempt { get; private set; }
        public int ServerWave { get; private set; }
        /// <summary>
        /// The last wave sent by ReportWave; party.uc.huvs applies health at once only when it
        /// matches the server's wave.
        /// </summary>
        private int reportedWave;
        /// <summary> Every member's slot, bots included. </summary>
        public readonly List<Slot> Slots = new List<Slot>();
        /// <summary> The finished score sheet the last "party.uc.result" carried. </summary>
        private Dictionary<string, object> result;
        public Dictionary<string, object> OnlineResult { get { return result; } }
        /// <summary>
        /// A time cut from the server, held until the next wave starts and shows its alert.
        /// </summary>
        private float pendingTimeCut;
        /// <summary> The HUV health the server set for the current wave. </summary>
        private float[] waveHealth;
        /// <summary>
        /// ReportHit sends at most one hit every 0.2 seconds.
        /// </summary>
        private float lastHitSent = -10f;
        /// <summary> The counts each slot holds, in roster order, as the server keeps them. </summary>
        private List<int> slotCounts;
        private float huvShareTimer;
        private bool huvsRemote;

        /// <summary> A hub reported to the server but not yet confirmed. </summary>
        private readonly Dictionary<Hub, float> pendingHubs = new Dictionary<Hub, float>();
        /// <summary> Roster slot → 0 for this machine, else the partner's number. </summary>
        private int WhoOf(int slot) { return slot == MySlot ? 0 : slot < MySlot ? slot + 1 : slot; }

        private List<int> SlotCounts()
        {
            // The server's counts are used only when they cover every slot; otherwise they are
            // rebuilt from local scores.
            if (slotCounts != null && slotCounts.Count == Slots.Count) return slotCounts;
            var list = new List<int>();
            for (int s = 0; s < Slots.Count; s++)
            {
                int who = WhoOf(s);
                // A slot with no partner behind it shows 0.
                list.Add(who == 0 ? Score.PartyUc : who <= partners.Count ? partners[who - 1].Score.PartyUc : 0);
            }
            return list;
        }

        /// <summary>
        /// The leader is the first slot that is neither a bot nor gone; when every slot is a bot or
        /// gone, no machine leads.
        /// </summary>
        public bool RunLeader { get { for (int s = 0; s < Slots.Count; s++) if (!Slots[s].Ai && !Slots[s].Gone) return s == MySlot; return false; } }

        private bool InWave { get { return ServerPhase == "wave" || ServerPhase == "boss"; } }

        /// <summary>
        /// Returns null when a stage is already active, when the session, the game flow or the
        /// start data is missing, or when the city has no Undercity layout.
        /// </summary>
        public static UndercityStage BeginOnline(CitySession session, Dictionary<string, object> start, float timeScale = 1f)
        {
            if (Active || !session || !GameFlow.Instance || start == null) return null;
            var layout = UndercityData.For(session.City);
            if (layout == null) return null;

            var stage = session.gameObject.AddComponent<UndercityStage>();
            stage.Online = true;
            stage.Room = MiniJson.I(start, "room");
            // The slot is kept within 0..3, the four start pads.
            stage.MySlot = Mathf.Clamp(MiniJson.I(start, "slot"), 0, 3);
            foreach (var m in (MiniJson.L(start, "members") ?? new List<object>()).OfType<Dictionary<string, object>>())
                stage.Slots.Add(new Slot { Name = MiniJson.S(m, "name"), Level = Mathf.Max(1, MiniJson.I(m, "level", 1)), Ai = MiniJson.B(m, "ai") });
            stage.Partners = Mathf.Max(0, stage.Slots.Count - 1);
            stage.StartIndex = stage.MySlot;
            stage.TimeScale = timeScale * GlobalTimeScale;
            // The coroutine waits in "ready" until the server's first phase message.
            stage.ServerPhase = "ready";
            stage.StartCoroutine(stage.EnterOnline(GameFlow.Instance, session));
            return stage;
        }

        /// <summary> The shared mission: every phase waits for the server to move on. </summary>
        private System.Collections.IEnumerator EnterOnline(GameFlow owner, CitySession citySession)
        {
            Active = this;
            flow = owner;
            session = citySession;
            car = owner ? owner.PlayerCar : null;
            City = session ? session.City : owner.City;
            Layout = UndercityData.For(City);
            // Without a layout or a player car the run ends at once.
            if (Layout == null || !car) { Finish(); yield break; }
            Hud = gameObject.AddComponent<UndercityHud>();
            returnPos = car.transform.position;
            // Only the heading is kept, so the car comes back upright.
            returnRot = Quaternion.Euler(0f, car.transform.eulerAngles.y, 0f);
            if (session)
            {
                savedOfferInterval = session.MissionOfferInterval;
                // A huge interval keeps other mission offers away for the run; Cleanup restores
                // the saved value.
                session.MissionOfferInterval = 1e9f;
            }
            partners.Clear();
            for (int s = 0; s < Slots.Count; s++)
                if (s != MySlot) partners.Add(new Partner { Name = Slots[s].Name, Level = Slots[s].Level });
            root = new GameObject("Undercity").transform;
            if (session && session.Traffic && session.Traffic.transform.parent)
                root.SetParent(session.Traffic.transform.parent, false);
            var ui = UiManager.Instance;
            NuiView loading = null, bar = null;
            if (ui) { loading = ui.Open(160000); bar = ui.Open(180000); if (loading) { for (int i = 0; i < 9; i++) loading.SetVisible("ID_GAMELOADING_TIP0" + i, false); loading.SetVisible("ID_GAMELOADING_MISSIONBATTLE", false); loading.SetVisible("ID_GAMELOADING_UNDERCITY", true); } }
            // Yields a frame after opening the loading views and before the heavy environment and
            // hub building.
            yield return null;
            ApplyEnvironment();
            yield return null;

            BuildHubPhase();
            TeleportToStart();
            // The player cannot drive until the countdown ends.
            car.ExternalControl = true;
            yield return Wait(0.5f);
            if (ui) { ui.Close(loading); ui.Close(bar); }
            AudioLibrary.PlayMusic(this, CityMusic.For(City));
            startTime = Time.time;
            // The exit button asks before quitting, through AskQuit.
            if (UiManager.Instance) UiManager.Instance.On("ID_UC_PLAYEXIT_EXIT", o => AskQuit());
            PartyWindow.Refresh();

            SetState(State.Ready);
            Alert("UC_Ready");
            // Up to 19.2 seconds, scaled, cut short once the server leaves "ready".
            float wait = 19.2f * Mathf.Max(0f, TimeScale);
            while (wait > 0f && ServerPhase == "ready" && !leaving) { wait -= Time.deltaTime; yield return null; }
            SetState(State.StartAnimation);
            yield return StartAnimation(5.6f);

            // The run leader accepts for everyone; the others wait for the server.
            SetState(State.HubAccept);
            if (ServerPhase == "ready" || ServerPhase == "accept")
            {
                // Only the run leader gets a working accept button, and it sends SendAccept; the
                // others see the prompt only.
                if (RunLeader) Alert("UC_HUB_NeedAccept", 60f, SendAccept);
                else Alert("UC_HUB", 60f);
            }
            while ((ServerPhase == "ready" || ServerPhase == "accept") && !leaving) yield return null;
            Hud.CloseAlert();
            // The countdown plays only if the server is in it; a later phase skips it.
            if (ServerPhase == "countdown")
            {
                SetState(State.Countdown);
                AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_START");
                GameEffects.Screen(18, 7.5f);
                while (ServerPhase == "countdown" && !leaving) yield return null;
            }
            // Control comes back whatever phase follows, including a failure.
            car.ExternalControl = false;
            if (ServerPhase == "hubs")
            {
                SetState(State.Hubs);
                Hud.ShowPhase(0); Hud.ShowTip("JUMP", 8f);
                // Falls back to five minutes when the server has sent no clock.
                if (Clock <= 0f) Clock = 300;
                // Counts down locally between server messages, which reset Clock when they carry
                // one.
                while (ServerPhase == "hubs" && !leaving)
                {
                    Clock = Mathf.Max(0f, Clock - Time.deltaTime);
                    if (!hurry && Clock < 60f) { hurry = true; Alert("UC_Hurry", 3f); }
                    if (!hurry2 && Clock < 20f) { hurry2 = true; Alert("UC_Hurry2", 3f); }
                    UpdateHud();
                    yield return null;
                }
            }
            if (ServerPhase == "hubsCleared") { Alert("UC_HUBSuccess1"); SetState(State.HubsCleared); while (ServerPhase == "hubsCleared" && !leaving) yield return null; }
            // Hub-phase targets are removed whether the hubs were cleared or not.
            ClearHubs(HubKind.Tower, HubKind.RedTower, HubKind.Jump);

            // Each main-hub attempt carries its own number from the server.
            while (ServerPhase == "main" && !leaving)
            {
                // Each server attempt number rebuilds the main hub, barriers and UFOs; the inner
                // loop below ends when the attempt changes, and this loop starts the next one.
                Attempt = Mathf.Max(1, ServerAttempt);
                SetState(State.MainIntro);
            car.ExternalControl = true;
            ClearHubs(HubKind.Barrier, HubKind.Main, HubKind.Ufo);
            BuildMainHub();
            TeleportToStart();
            yield return StartAnimation(5.6f);
            SetState(State.MainBriefing);
            Hud.ShowPhase(1);
            // The first attempt shows the main-hub briefing; later ones show the fail lines.
            Alert(Attempt == 1 ? "UC_MainHUB" : Attempt == 2 ? "UC_Fail" : "UC_Fail2");
            UpdateHud();
            yield return Wait(5f);
            car.ExternalControl = false;
            Hud.ShowTip("BARRIER", 8f);
            SetState(State.MainHub);
            warned60 = warned15 = critical11 = false;
            while (ServerPhase == "main" && ServerAttempt == Attempt && !leaving)
            {
                Clock = Mathf.Max(0f, Clock - Time.deltaTime);
                TickWarnings("UC_Hurry4", "UC_Hurry5");
                UpdateHud();
                yield return null;
            }
            }
            if (ServerPhase == "mainCleared")
            {
                MainHubDown = true;
                Alert("UC_HUBSuccess2");
                // MainHubDown is set here too, so the result class counts the main hub even if
                // this machine never saw it fall.
                GameEffects.Screen("critical");
                while (ServerPhase == "mainCleared" && !leaving) yield return null;
            }
            ClearHubs(HubKind.Barrier, HubKind.Main, HubKind.Ufo);

            if (InWave)
            {
                SetState(State.HuvRequest);
                Hud.ShowTip("HUV", 8f);
                AudioLibrary.PlayMusic(this, "bgm/DriftCity_chasing.mp3");
            }
            string[] waveAlerts = { "UC_HUV", "UC_HUVAgain", "UC_HUVAgain2", "UC_HUVAgain3", "UC_BossHUV" };
            while (InWave && !leaving)
            {
                // Wave is kept within 1..5 because it indexes waveAlerts; the raw server number is
                // kept to detect the next wave.
                Wave = Mathf.Clamp(ServerWave, 1, 5);
                int serverWave = ServerWave;
                var boss = ServerPhase == "boss";
                // Every machine spawns the wave locally; ReportWave sends it to the server and
                // ShareWave hides it on machines that don't own the HUVs.
                SpawnWave(UndercityData.Wave(Layout.CityIndex, Wave), boss);
                ReportWave();
                ShareWave();
                SetState(boss ? State.BossWave : State.HuvWave);
                Hud.ShowPhase(boss ? 3 : 2);
                Alert(waveAlerts[Wave - 1]);
                // A cut announced by the server shows its alert 2.5 seconds into the new wave.
                if (pendingTimeCut > 0f) { pendingTimeCut = 0f; StartCoroutine(AlertLater("UC_HUVTimeReduce", 2.5f)); }
                warned60 = warned15 = critical11 = false;
                while (InWave && ServerWave == serverWave && !leaving)
                {
                    Clock = Mathf.Max(0f, Clock - Time.deltaTime);
                    KeepHuvsNear();
                    TickHuvShare();
                    if (boss) TickWarnings("UC_TimeCiritical", "UC_TimeCiritical2");
                    else TickWarnings(null, null);
                    UpdateHud();
                    yield return null;
                }
                // The wave's cars are removed before the next wave or the ending.
                ClearHuvs();
            }
            // A quit or lost connection has already handed the ending to Leave or QuitOnline.
            if (leaving) yield break;
            Hud.HidePlay();
            Hud.SetHuvHealth(null, 0f);
            Hud.SetParty(null);
            // A failed phase, or a result sheet that says not cleared, ends in failure; anything
            // else counts as cleared.
            if (ServerPhase == "failed" || (result != null && !MiniJson.B(result, "cleared")))
            {
                Failed = true;
                Alert("UC_Fail", 4f);
                GameEffects.Screen("quest_fail");
                AudioLibrary.PlaySfx("sfx/SID_QUEST_FAIL");
            }
            else
            {
                Cleared = true;
                SetState(State.Ending);
                GameEffects.Screen("congratulation");
                AudioLibrary.PlaySfx("sfx/SID_QUEST_SUCCESS");
            }
            // Waits up to 30 seconds for the server's result sheet.
            yield return OnlineResultAndLeave(30f);
        }

        /// <summary> The leader's Accept: tells the server which hub slots this machine placed. </summary>
        private void SendAccept()
        {
            // The indices of every tower and red tower this machine placed, which the server uses
            // as the hub slots.
            var slots = hubs.Where(h => h && (h.Kind == HubKind.Tower || h.Kind == HubKind.RedTower))
                            .Select(h => (object)h.Index).ToList();
            SocialNet.Request("uc.phase", new Dictionary<string, object> { ["phase"] = "accept", ["slots"] = slots }, r =>
            {
                // A refusal is only logged; the leader stays on the prompt until the server moves
                // on.
                if (r != null && !MiniJson.B(r, "ok")) Debug.Log("Undercity accept: " + SocialNet.Err(r));
            });
        }

        /// <summary> Tells the server the HUVs this wave spawned, once per wave. </summary>
        private void ReportWave()
        {
            // Runs once per wave number, even if the loop spawns it again.
            if (reportedWave == Wave) return;
            reportedWave = Wave;
            var huvs = this.huvs.Select(h => (object)new Dictionary<string, object> { ["level"] = h.Level, ["boss"] = h.Boss }).ToList();
            SocialNet.Request("uc.wave", new Dictionary<string, object> { ["wave"] = Wave, ["huvs"] = huvs }, null);
            // Health that arrived before this report is applied now.
            if (waveHealth != null) ApplyWaveHealth();
        }

        // ------------------------------------------------------------------
        // HUV sharing: the run leader drives the wave and sends its positions;
        // everyone else shows the leader's cars.

        /// <summary> Whether this machine drives the HUVs. </summary>
        public bool HuvOwner { get { return !Online || RunLeader; } }

        /// <summary>
        /// HUVs past the end of the server's list keep their own max (at least 1); listed ones get
        /// the server value, at least 0.01 so none starts dead. With 4 HUVs and 5 values, waveTotal
        /// is 5.
        /// </summary>
        private void ApplyWaveHealth() { for (int i = 0; i < huvs.Count; i++) { if (i >= waveHealth.Length) huvs[i].Max = huvs[i].Health = Mathf.Max(1f, huvs[i].Max); else huvs[i].Max = huvs[i].Health = Mathf.Max(0.01f, waveHealth[i]); } waveTotal = Mathf.Max(huvs.Count, waveHealth.Length); }

        private void ShareWave()
        {
            // Machines that don't own the HUVs hide their cars and mark them remote until
            // positions arrive.
            huvsRemote = !HuvOwner;
            if (!huvsRemote) return;
            foreach (var h in huvs) if (h.Car) { h.Car.SetRemote(true); ShowHuv(h.Car, false); }
        }
        private void TickHuvShare()
        {
            if (!Online) return;
            // If ownership passes to this machine mid-wave, for example when the leader leaves,
            // its cars are shown again and driven locally.
            if (huvsRemote && HuvOwner)
            {
                huvsRemote = false;
                foreach (var h in huvs) if (h.Car) { ShowHuv(h.Car, true); h.Car.SetRemote(false); }
            }
            if (!HuvOwner) return;
            huvShareTimer -= Time.deltaTime;
            if (huvShareTimer > 0f || huvs.Count == 0) return;
            // The owner sends all car states every 0.2 seconds.
            huvShareTimer = 0.2f;
            // Dead or missing cars are sent as null so list positions still match the HUV indices
            // on every machine.
            var cars = huvs.Select(h => h.Car && h.Alive ? (object)h.Car.NetState().Cast<object>().ToList() : null).ToList();
            if (OnlineSession.Instance && OnlineSession.Instance.Net)
                OnlineSession.Instance.Net.Send("uc.huvpos", new Dictionary<string, object> { ["wave"] = Wave, ["cars"] = cars });
        }
        // numbers off a JSON payload come back as either int, long or double: normalise
        private static float Num(object o) { if (o is double d) return (float)d; if (o is long l) return l; if (o is int i) return i; return 0f; }
        /// <summary> Turns a HUV's renderers and colliders on or off. </summary>
        private static void ShowHuv(TrafficCar c, bool on) { foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = on; foreach (var col in c.GetComponentsInChildren<Collider>(true)) col.enabled = on; }
        /// <summary>
        /// Counts remote cars that have received at least one state.
        /// </summary>
        public int RemoteHuvsShown { get { return huvs.Count(h => h.Car && h.Car.Remote && h.Car.HasRemoteState); } }

        private void ApplyHuvPositions(Dictionary<string, object> m)
        {
            // Ignored on the owner, and when the message's wave, the server's wave and this
            // machine's wave are not all the same.
            if (HuvOwner || MiniJson.I(m, "wave") != ServerWave || Wave != ServerWave) return;
            var cars = MiniJson.L(m, "cars");
            if (cars == null) return;
            for (int i = 0; i < huvs.Count && i < cars.Count; i++)
            {
                var c = huvs[i].Car; if (!c) continue;
                // Entries that are not lists or carry fewer than five numbers are skipped; the
                // first three are the position.
                if (!(cars[i] is List<object> a) || a.Count < 5) continue;
                if (!c.Remote) c.SetRemote(true);
                var first = !c.HasRemoteState;
                c.ApplyRemote(new Vector3(Num(a[0]), Num(a[1]), Num(a[2])), Num(a[3]), Num(a[4]));
                // A car hidden by ShareWave reappears with its first received state.
                if (first) ShowHuv(c, true);
            }
        }

        private void TouchedOnline(Hub hub)
        {
            // Touching the same hub again within a second of its report sends nothing.
            if (pendingHubs.TryGetValue(hub, out float said) && Time.time - said < 1f) return;
            switch (hub.Kind)
            {
                case HubKind.Tower:
                    // Unlike offline, towers only report in the hubs phase and barriers only in
                    // the main-hub phase.
                    if (Phase == State.Hubs) { Report(hub, "hub"); break; }
                    break;
                case HubKind.Barrier:
                    if (Phase == State.MainHub) { Report(hub, "barrier"); break; }
                    break;
                case HubKind.RedTower:
                    // The same airborne rule as offline; a failed jump still bounces the car
                    // locally.
                    if (Phase == State.Hubs && (car.Airborne || Time.time - lastAirborne < 2.5f)) Report(hub, "jump");
                    else Bounce(hub.transform.position, 8f);
                    break;
                case HubKind.Ufo:
                    if (Phase == State.MainHub) Report(hub, "ufo");
                    break;
                case HubKind.Main:
                    if (Phase != State.MainHub) break;
                    if (AliveCount(HubKind.Barrier) > 0)
                    { Bounce(hub.transform.position, 18f); GameEffects.Screen(51); AudioLibrary.PlaySfx("sfx/SID_CHANGE_CRASH"); }
                    else Report(hub, "main");
                    break;
            }
        }

        private void Report(Hub hub, string kind)
        {
            // Marks the hub pending; it is destroyed only when the server's party.uc.event comes
            // back.
            pendingHubs[hub] = Time.time;
            // The slot sent is the hub's Index, which ApplyEvent matches on every machine.
            SocialNet.Request("uc.event", new Dictionary<string, object> { ["kind"] = kind, ["slot"] = hub.Index }, null);
        }

        /// <summary> The debug menu's stand-in for a touch: report the row to the
        /// server, which decides and says the same to everyone. </summary>
        private void DebugReport(HubKind[] kinds)
        {
            foreach (var h in hubs.Where(h => h && h.Alive && kinds.Contains(h.Kind)).ToList())
            {
                // Ramps map to no event and are skipped.
                string kind = h.Kind == HubKind.Tower ? "hub" : h.Kind == HubKind.RedTower ? "jump" : h.Kind == HubKind.Barrier ? "barrier" : h.Kind == HubKind.Ufo ? "ufo" : h.Kind == HubKind.Main ? "main" : null;
                if (kind != null) Report(h, kind);
            }
        }

        /// <summary> Debug: reports a 45-point hit on the first live HUV, past the hit throttle. </summary>
        public bool DebugHitHuv()
        {
            if (!Online || waveHealth == null) return false;
            var h = huvs.FirstOrDefault(x => x.Alive);
            if (h == null) return false;
            // The throttle is reset so the debug hit is sent even right after another hit.
            lastHitSent = -10f;
            ReportHit(h, 45f);
            return true;
        }

        private void ReportHit(Huv h, float damage)
        {
            int index = huvs.IndexOf(h);
            // Only HUVs the server has given health to can be reported, and at most one hit per
            // 0.2 seconds.
            if (index < 0 || waveHealth == null || index >= waveHealth.Length || Time.time - lastHitSent < 0.2f) return;
            lastHitSent = Time.time;
            SocialNet.Request("uc.event", new Dictionary<string, object> { ["kind"] = "hit", ["slot"] = index, ["damage"] = (double)damage }, null);
        }

        /// <summary> The server's party.uc.* messages. </summary>
        public void OnServer(string type, Dictionary<string, object> m)
        {
            switch (type)
            {
                case "party.uc.phase":
                {
                    // A message with no phase keeps the current one.
                    ServerPhase = MiniJson.S(m, "phase", ServerPhase);
                    ServerAttempt = MiniJson.I(m, "attempt");
                    int wave = MiniJson.I(m, "wave");
                    // A new wave number drops the old wave's health until party.uc.huvs sends new
                    // values.
                    if (InWave && wave != ServerWave) waveHealth = null;
                    ServerWave = wave;
                    float clock = (float)MiniJson.N(m, "clock", 0);
                    // A missing or zero clock leaves the local countdown running.
                    if (clock > 0f) Clock = clock;
                    if (MiniJson.N(m, "clockChange", 0) < 0)
                    {
                        // A negative clock change is stored as a positive cut for the next wave's
                        // alert and for LastTimeCut.
                        pendingTimeCut = -(float)MiniJson.N(m, "clockChange", 0);
                        LastTimeCut = pendingTimeCut;
                    }
                    break;
                }
                case "party.uc.event":
                    ApplyEvent(m);
                    break;
                case "party.uc.huvpos":
                    ApplyHuvPositions(m);
                    break;
                case "party.uc.huvs":
                    // Health for a different wave than the server's current one is ignored.
                    if (MiniJson.I(m, "wave") != ServerWave) break;
                    // Values that are not doubles become 0, which ApplyWaveHealth raises to 0.01.
                    waveHealth = (MiniJson.L(m, "health") ?? new List<object>()).Select(o => o is double d ? (float)d : 0f).ToArray();
                    // Applied now only if this machine already spawned and reported the wave;
                    // otherwise ReportWave applies it.
                    if (reportedWave == ServerWave) ApplyWaveHealth();
                    break;
                case "party.uc.left":
                    var gone = Slots.FirstOrDefault(x => x.Name == MiniJson.S(m, "name"));
                    // Marking a slot gone can move RunLeader, and with it HUV ownership, to
                    // another machine.
                    if (gone != null) gone.Gone = true;
                    ChatBox.System("[Undercity] " + MiniJson.S(m, "name") + " left the Rescue Mission.");
                    break;
                case "party.uc.result":
                    // EnterOnline and QuitOnline end their wait once this sheet is stored.
                    result = m;
                    var driver = MiniJson.O(m, "driver");
                    if (driver != null) OnlineSession.ApplyDriver(driver);
                    break;
            }
        }

        private void ApplyEvent(Dictionary<string, object> m)
        {
            // The server's slot number becomes a local who through WhoOf.
            int who = WhoOf(MiniJson.I(m, "who"));
            int slot = MiniJson.I(m, "slot");
            string kind = MiniJson.S(m, "kind");
            var counts = MiniJson.L(m, "counts");
            // Counts in the message replace the per-slot party counts on the HUD.
            if (counts != null) slotCounts = counts.Select(o => o is double d ? (int)d : 0).ToList();
            float clock = (float)MiniJson.N(m, "clock", 0);
            if (clock > 0f) Clock = clock;
            Hub where = null;
            if (kind == "hub" || kind == "jump")
            {
                where = hubs.FirstOrDefault(h => h && h.Alive && h.Index == slot && (h.Kind == HubKind.Tower || h.Kind == HubKind.RedTower));
                // If this machine no longer shows the hub, only the score is counted.
                if (where) Destroyed(where, who);
                else AddCount(who, kind == "jump" ? 1 : 0);
            }
            else if (kind == "barrier")
            {
                where = hubs.FirstOrDefault(h => h && h.Alive && h.Index == slot && h.Kind == HubKind.Barrier);
                if (where) Destroyed(where, who); else AddCount(who, 2);
            }
            else if (kind == "ufo")
            {
                where = hubs.FirstOrDefault(h => h && h.Alive && h.Index == slot && h.Kind == HubKind.Ufo);
                if (where) Destroyed(where, who);
                // The UFO bonus and alert apply even without a local UFO; the added time comes
                // through the clock field.
                UfoBonus += 10; Alert("UC_TimeSave");
            }
            else if (kind == "main")
            {
                where = hubs.FirstOrDefault(h => h && h.Alive && h.Kind == HubKind.Main);
                // With no local main hub the point is still counted and MainHubDown set.
                if (where) Destroyed(where, who); else { AddCount(who, 3); MainHubDown = true; }
            }
            else if (kind == "hit")
            {
                int index = MiniJson.I(m, "index");
                float hp = (float)MiniJson.N(m, "health", 0);
                bool killed = MiniJson.B(m, "killed");
                var huv = index >= 0 && index < huvs.Count ? huvs[index] : null;
                if (huv != null && huv.Alive)
                {
                    // A kill deals health + 1 so Damage finishes the car; otherwise the difference
                    // to the server's health is dealt: 40 down to 28 deals 12.
                    float damage = killed ? huv.Health + 1f : Mathf.Max(0.0001f, huv.Health - hp);
                    Damage(huv, damage, who);
                    // After a non-lethal hit the server's exact health is kept.
                    if (!killed && huv.Alive) huv.Health = hp;
                }
                else
                {
                    var score = who == 0 ? Score : partners[who - 1].Score; score.Hits++;
                    // A hit on a HUV this machine no longer shows still counts the hit and any
                    // kill.
                    if (killed) { if (MiniJson.B(m, "boss")) score.Boss++; else score.Huvs++; waveKilled++; }
                    if (who == 0) Score = score; else partners[who - 1].Score = score;
                }
            }
            // The hub is no longer pending once the server has answered for it.
            if (where) pendingHubs.Remove(where);
            UpdateHud();
        }

        /// <summary> Counts a destroy whose hub this machine no longer shows. </summary>
        private void AddCount(int who, int what)
        {
            // A who beyond the partner list is dropped; what 0 is a hub, 1 a jump, 2 a barrier and
            // anything else the main hub.
            if (who > partners.Count) return;
            var score = who == 0 ? Score : partners[who - 1].Score;
            if (what == 0) score.Hubs++; else if (what == 1) score.Jumps++; else if (what == 2) score.Barriers++; else score.MainHub++;
            if (who == 0) Score = score; else partners[who - 1].Score = score;
        }

        /// <summary> Quitting the shared mission: tells the server and waits briefly for its sheet. </summary>
        private System.Collections.IEnumerator QuitOnline()
        {
            Failed = true;
            Hud.HidePlay();
            Hud.SetHuvHealth(null, 0f);
            Hud.SetParty(null);
            Alert("UC_Fail", 4f);
            GameEffects.Screen("quest_fail");
            AudioLibrary.PlaySfx("sfx/SID_QUEST_FAIL");
            // Any earlier sheet is dropped so the wait below takes the one answering this leave.
            result = null;
            SocialNet.Request("uc.leave", null, null);
            yield return OnlineResultAndLeave(10f);
        }

        private System.Collections.IEnumerator OnlineResultAndLeave(float wait)
        {
            // Counts unscaled time, so a changed time scale does not stretch the wait.
            while (result == null && wait > 0f) { wait -= Time.unscaledDeltaTime; yield return null; }
            SetState(State.Result);
            ClearHuvs();
            // Every hub kind is cleared before the result screen.
            ClearHubs((HubKind[])System.Enum.GetValues(typeof(HubKind)));
            var rows = new List<UndercityHud.ResultRow>();
            int attempts = Mathf.Clamp(Attempt, 1, 3);
            int cls;
            if (result != null)
            {
                Cleared = MiniJson.B(result, "cleared");
                MissionSeconds = (float)MiniJson.N(result, "seconds", Time.time - startTime);
                // The attempt count is kept within 1..3 for the result class.
                attempts = Mathf.Clamp(MiniJson.I(result, "attempts", attempts), 1, 3);
                // A quitting machine takes row 0 as its own; otherwise the sheet's slot,
                // defaulting to MySlot.
                int self = MiniJson.B(result, "quit") ? 0 : MiniJson.I(result, "slot", MySlot);
                var uRows = (MiniJson.L(result, "rows") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
                // At most four rows are shown.
                for (int i = 0; i < uRows.Count && i < 4; i++)
                {
                    var r = uRows[i];
                    var s = MiniJson.O(r, "score");
                    rows.Add(new UndercityHud.ResultRow
                    {
                        Name = MiniJson.S(r, "name"), Level = Mathf.Max(1, MiniJson.I(r, "level", 1)),
                        Self = i == self,
                        Score = new UndercityData.Score { Hubs = MiniJson.I(s, "hubs"), Jumps = MiniJson.I(s, "jumps"), Barriers = MiniJson.I(s, "barriers"), MainHub = MiniJson.I(s, "mainHub"), Huvs = MiniJson.I(s, "huvs"), Boss = MiniJson.I(s, "boss"), Hits = MiniJson.I(s, "hits") },
                        Exp = (long)MiniJson.N(r, "exp"), Mito = (long)MiniJson.N(r, "mito"), Item = MiniJson.S(r, "item"),
                        Boost120 = MiniJson.B(r, "boost120"), Set = MiniJson.B(r, "set")
                    });
                }
                if (self >= 0 && self < rows.Count && rows[self].Boost120) ChatBox.System(MissionText.Get("11114"));
            }
            else
            {
                // With no sheet, only the driver's local score is shown and no reward is applied.
                MissionSeconds = Time.time - startTime;
                rows.Add(new UndercityHud.ResultRow { Name = PlayerProfile.Current?.Name ?? "Driver", Level = PlayerProfile.Current?.Level ?? 1, Self = true, Score = Score });
                RewardError = "No result from the server.";
            }
            // The main hub counts as down when this machine saw it fall or the sheet says so.
            cls = UndercityData.Class(Cleared, attempts, MissionSeconds, MainHubDown || (result != null && MiniJson.B(result, "mainHub")));
            Hud.CloseAlert();
            ResultView = UndercityHud.ShowResult(Cleared, cls, MissionSeconds, attempts, rows);
            // The result stays 7 seconds, scaled, but never below 0.7.
            float t = 7f * Mathf.Max(0.1f, TimeScale);
            while (t > 0f) { t -= Time.deltaTime; yield return null; }
            Leave();
        }

        // ------------------------------------------------------------------
        // The offline run, with bot partners.

        public static UndercityStage Begin(CitySession session, int partners = 3, float timeScale = 1f)
        {
            if (Active || !session || !GameFlow.Instance) return null;
            if (UndercityData.For(session.City) == null) return null;
            var stage = session.gameObject.AddComponent<UndercityStage>();
            // Offline runs take 0 to 3 partners.
            stage.Partners = Mathf.Clamp(partners, 0, 3);
            stage.TimeScale = timeScale * GlobalTimeScale;
            stage.StartCoroutine(stage.Enter(GameFlow.Instance, session));
            return stage;
        }

        public IEnumerator Enter(GameFlow owner, CitySession citySession)
        {
            Active = this;
            flow = owner;
            session = citySession;
            car = owner ? owner.PlayerCar : null;
            City = session ? session.City : owner.City;
            Layout = UndercityData.For(City);
            if (Layout == null || !car) { Finish(); yield break; }
            Hud = gameObject.AddComponent<UndercityHud>();
            returnPos = car.transform.position;
            returnRot = Quaternion.Euler(0f, car.transform.eulerAngles.y, 0f);
            if (session)
            {
                savedOfferInterval = session.MissionOfferInterval;
                session.MissionOfferInterval = 1e9f;
            }
            // Partners are fixed here for the whole offline run.
            MakeParty();
            root = new GameObject("Undercity").transform;
            if (session && session.Traffic && session.Traffic.transform.parent)
                root.SetParent(session.Traffic.transform.parent, false);
            Hud.ShowWaiting(true);
            // A 2-second waiting panel before the loading screen.
            yield return Wait(2f);
            Hud.ShowWaiting(false);
            var ui = UiManager.Instance;
            NuiView loading = null, bar = null;
            if (ui) { loading = ui.Open(160000); bar = ui.Open(180000); if (loading) { for (int i = 0; i < 9; i++) loading.SetVisible("ID_GAMELOADING_TIP0" + i, false); loading.SetVisible("ID_GAMELOADING_MISSIONBATTLE", false); loading.SetVisible("ID_GAMELOADING_UNDERCITY", true); } }
            yield return null;
            ApplyEnvironment();
            // Half the loading gauge is lit once the environment is up, and the whole gauge after
            // building.
            if (bar) for (int i = 0; i < 10; i++) bar.SetVisible("ID_GAMELOADINGBAR_GAUGE0" + i, i < 5);
            yield return null;

            BuildHubPhase();
            TeleportToStart();
            car.ExternalControl = true;
            if (bar) for (int i = 0; i < 10; i++) bar.SetVisible("ID_GAMELOADINGBAR_GAUGE0" + i, true);
            yield return Wait(0.5f);
            if (ui) { ui.Close(loading); ui.Close(bar); }
            AudioLibrary.PlayMusic(this, CityMusic.For(City));
            startTime = Time.time;
            if (UiManager.Instance) UiManager.Instance.On("ID_UC_PLAYEXIT_EXIT", o => AskQuit());

            SetState(State.Ready);
            Alert("UC_Ready");
            yield return Wait(19.2f);
            SetState(State.StartAnimation);
            yield return StartAnimation(5.6f);

            SetState(State.HubAccept);
            accepted = false;
            // The accept button or Accept sets accepted; after 60 seconds, scaled, the run goes on
            // anyway.
            Alert("UC_HUB_NeedAccept", 60f, () => accepted = true);
            float wait = 60f * TimeScale;
            while (!accepted && wait > 0f) { wait -= Time.deltaTime; yield return null; }
            Hud.CloseAlert();
            SetState(State.Countdown);
            AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_START");
            GameEffects.Screen(18, 7.5f);
            yield return Wait(6f);
            car.ExternalControl = false;

            SetState(State.Hubs);
            Hud.ShowPhase(0); Hud.ShowTip("JUMP", 8f);
            // Five minutes for the hubs phase.
            Clock = 300f;
            ResetPartners();
            // Ends when every tower is down, time runs out or the run fails; bots take hubs on
            // their own timers meanwhile.
            while (AliveCount(HubKind.Tower, HubKind.RedTower) > 0 && Clock > 0f && !Failed)
            {
                float dt = Time.deltaTime;
                Clock -= dt;
                StepPartners(dt);
                if (!hurry && Clock < 60f) { hurry = true; Alert("UC_Hurry", 3f); }
                if (!hurry2 && Clock < 20f) { hurry2 = true; Alert("UC_Hurry2", 3f); }
                UpdateHud();
                yield return null;
            }
            if (Failed) yield break;
            // Running out of time with towers left still leads on to the main hub; only the
            // success alert and pause are skipped.
            if (AliveCount(HubKind.Tower, HubKind.RedTower) == 0) { Alert("UC_HUBSuccess1"); SetState(State.HubsCleared); yield return Wait(3f); }
            ClearHubs(HubKind.Tower, HubKind.RedTower, HubKind.Jump);

            // Up to three tries at the main hub.
            Attempt = 0;
            // Up to three attempts; each rebuilds the main hub, barriers and UFOs and restarts
            // from the start pad.
            while (Attempt < 3 && !MainHubDown)
            {
                Attempt++;
                SetState(State.MainIntro);
                car.ExternalControl = true;
                ClearHubs(HubKind.Barrier, HubKind.Main, HubKind.Ufo);
                BuildMainHub();
                TeleportToStart();
                yield return StartAnimation(5.6f);
                SetState(State.MainBriefing);
                Hud.ShowPhase(1);
                Alert(Attempt == 1 ? "UC_MainHUB" : Attempt == 2 ? "UC_Fail" : "UC_Fail2");
                // Three minutes per attempt, plus any UFO bonus.
                Clock = 180f;
                UpdateHud();
                yield return Wait(5f);
                car.ExternalControl = false;
                Hud.ShowTip("BARRIER", 8f);
                SetState(State.MainHub);
                ResetPartners();
                warned60 = warned15 = critical11 = false;
                while (!MainHubDown && Clock > 0f && !Failed)
                {
                    float dt = Time.deltaTime;
                    Clock -= dt;
                    StepPartners(dt);
                    TickWarnings("UC_Hurry4", "UC_Hurry5");
                    UpdateHud();
                    yield return null;
                }
                if (Failed) yield break;
            }
            // Three attempts without the main hub falling fail the run.
            if (!MainHubDown) { yield return Fail(); yield break; }
            Alert("UC_HUBSuccess2");
            GameEffects.Screen("critical");
            yield return Wait(3f);
            ClearHubs(HubKind.Barrier, HubKind.Main, HubKind.Ufo);

            SetState(State.HuvRequest);
            Hud.ShowTip("HUV", 8f);
            // One 240-second clock covers waves 1 to 4; the boss wave sets its own below.
            Clock = 240f;
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_chasing.mp3");
            string[] waveAlerts = { "UC_HUV", "UC_HUVAgain", "UC_HUVAgain2", "UC_HUVAgain3", "UC_BossHUV" };
            float lastWaveSeconds = 0f;
            for (Wave = 1; Wave <= 5; Wave++)
            {
                bool boss = Wave == 5;
                var rows = UndercityData.Wave(Layout.CityIndex, Wave);
                // Empty waves, or waves where no car could spawn, are skipped without a fail.
                if (rows.Count == 0) continue;
                SpawnWave(rows, boss);
                if (huvs.Count == 0) continue;
                SetState(boss ? State.BossWave : State.HuvWave);
                Hud.ShowPhase(boss ? 3 : 2);
                Alert(waveAlerts[Wave - 1]);
                // From wave 2 on, ordinary waves lose time based on how long the previous wave
                // took.
                float cut = !boss && Wave >= 2 ? UndercityData.WaveTimeCut(lastWaveSeconds) : 0f;
                if (cut > 0f)
                {
                    // A cut never takes the clock below one second.
                    Clock = Mathf.Max(1f, Clock - cut);
                    LastTimeCut = cut;
                    StartCoroutine(AlertLater("UC_HUVTimeReduce", 2.5f));
                }
                // The boss clock is 120 seconds plus 6 per jump by anyone: 10 jumps give 180
                // seconds.
                if (boss) Clock = 120f + 6f * (Score.Jumps + partners.Sum(p => p.Score.Jumps));
                ResetPartners();
                warned60 = warned15 = critical11 = false;
                lastWaveSeconds = 0f;
                while (huvs.Any(h => h.Alive) && Clock > 0f && !Failed)
                {
                    float dt = Time.deltaTime;
                    Clock -= dt;
                    lastWaveSeconds += dt;
                    StepPartners(dt);
                    KeepHuvsNear();
                    if (boss) TickWarnings("UC_TimeCiritical", "UC_TimeCiritical2");
                    else TickWarnings(null, null);
                    UpdateHud();
                    yield return null;
                }
                if (Failed) yield break;
                // Any HUV still alive when time runs out fails the run.
                if (huvs.Any(h => h.Alive)) { yield return Fail(); yield break; }
                ClearHuvs();
            }
            Cleared = true;
            MissionSeconds = Time.time - startTime;
            SetState(State.Ending);
            Hud.HidePlay();
            Hud.SetHuvHealth(null, 0f);
            Hud.SetParty(null);
            GameEffects.Screen("congratulation");
            AudioLibrary.PlaySfx("sfx/SID_QUEST_SUCCESS");
            yield return Wait(6f);
            yield return ResultAndLeave();
        }

        /// <summary> Party members first, then named bots up to the partner count. </summary>
        private void MakeParty()
        {
            partners.Clear();
            int level = PlayerProfile.Current?.Level ?? 1;
            // Real party members other than the driver come first, up to the partner count.
            foreach (var m in PartyWindow.Members)
                if (!m.Me && partners.Count < Partners) partners.Add(new Partner { Name = m.Name, Level = Mathf.Max(1, m.Level) });
            for (int i = 0; partners.Count < Partners && i < PartnerNames.Length; i++)
                if (!partners.Any(p => p.Name == PartnerNames[i])) partners.Add(new Partner { Name = PartnerNames[i], Level = Mathf.Max(1, level + i - 1) });
        }

        /// <summary>
        /// Each phase starts every bot on a fresh random delay.
        /// </summary>
        private void ResetPartners() { foreach (var p in partners) p.Next = PartnerDelay(); }

        private float PartnerDelay()
        {
            // Seconds between bot actions: 7–11 in the hubs phase, 14–20 at the main hub, 4–7
            // otherwise.
            if (Phase == State.Hubs) return UnityEngine.Random.Range(7f, 11f);
            if (Phase == State.MainHub) return UnityEngine.Random.Range(14f, 20f);
            return UnityEngine.Random.Range(4f, 7f);
        }

        /// <summary> Bot partners take a hub, a barrier or a 10-point HUV hit now and then. </summary>
        private void StepPartners(float dt)
        {
            // Online, partners are real machines and report through the server.
            if (PartnersPaused || Online) return;
            for (int i = 0; i < partners.Count; i++)
            {
                var p = partners[i];
                p.Next -= dt;
                if (p.Next > 0f) continue;
                p.Next = PartnerDelay();
                if (Phase == State.Hubs)
                {
                    var driverPos = car ? car.transform.position : Vector3.zero;
                    // Sorts by squared distance from the driver plus up to 500² of random jitter
                    // and takes the first, so bots favour towers far from the driver.
                    var target = hubs.Where(h => h && h.Alive && (h.Kind == HubKind.Tower || h.Kind == HubKind.RedTower))
                                     .OrderByDescending(h => (h.transform.position - driverPos).sqrMagnitude + UnityEngine.Random.Range(0f, 250000f))
                                     .FirstOrDefault();
                    // Bot i is credited as partner i+1.
                    if (target) Destroyed(target, i + 1);
                }
                else if (Phase == State.MainHub)
                {
                    var barrier = hubs.FirstOrDefault(h => h && h.Alive && h.Kind == HubKind.Barrier);
                    if (barrier) Destroyed(barrier, i + 1);
                }
                else if (Phase == State.HuvWave || Phase == State.BossWave)
                {
                    var alive = huvs.Where(h => h.Alive).ToList();
                    // A bot deals 10 damage to a random live HUV.
                    if (alive.Count > 0) Damage(alive[UnityEngine.Random.Range(0, alive.Count)], 10f, i + 1);
                }
            }
        }

        private void KeepHuvsNear()
        {
            if (!car || !session || !session.Traffic) return;
            // A HUV more than 900 units from the driver is moved to a lane 150 to 350 units away.
            foreach (var h in huvs) if (h.Alive &&
                (h.Car.transform.position - car.transform.position).sqrMagnitude > 900f * 900f &&
                session.Traffic.TryPickLane(150f, 350f, out int lane, out float off)) h.Car.Place(lane, off);
        }

        /// <summary> Debug: kills every live HUV as the driver. </summary>
        public void DebugKillHuvs() { foreach (var h in huvs.Where(h => h.Alive).ToList()) Damage(h, 1e6f, 0); }

        private void ClearHuvs()
        {
            // Destroys each car object and empties the list, so no HUV survives into the next
            // wave.
            foreach (var h in huvs) if (h.Car) Destroy(h.Car.gameObject);
            huvs.Clear();
        }

        // ------------------------------------------------------------------
        // HUD

        private void UpdateHud()
        {
            if (!Hud) return;
            switch (Phase)
            {
                case State.Hubs:
                case State.HubsCleared:
                    Hud.SetHubs(AliveCount(HubKind.Tower, HubKind.RedTower), HubTotal);
                    Hud.SetParty(PartyCounts(s => s.PartyUc));
                    break;
                case State.HuvWave: case State.BossWave:
                    // The HUD bar is the wave's remaining health over its total; with no health at
                    // all it shows 0.
                    float max = huvs.Sum(h => h.Max), now = huvs.Sum(h => Mathf.Max(0f, h.Health));
                    if (Phase == State.BossWave) Hud.SetBoss(Clock, huvs.Count(h => h.Alive), waveTotal, max > 0 ? now / max : 0f);
                    else Hud.SetHuvs(Clock, waveKilled, waveTotal, max > 0 ? now / max : 0f);
                    Hud.SetParty(PartyCounts(s => s.PartyUc));
                    var nearest = car ? huvs.Where(h => h.Alive).OrderBy(h => (h.Car.transform.position - car.transform.position).sqrMagnitude).FirstOrDefault() : null;
                    // The nearest live HUV's name and health show only within 200 units.
                    if (nearest != null && (nearest.Car.transform.position - car.transform.position).sqrMagnitude < 200f * 200f) Hud.SetHuvHealth(nearest.Info.CarName ?? nearest.Info.UiName, nearest.Health / nearest.Max);
                    else Hud.SetHuvHealth(null, 0f);
                    break;
                case State.MainBriefing: case State.MainHub:
                    // Shows barriers destroyed this attempt out of those built, plus the driver's
                    // run total.
                    Hud.SetMainHub(Clock, CountOf(HubKind.Barrier) - AliveCount(HubKind.Barrier), CountOf(HubKind.Barrier), Score.Barriers);
                    Hud.SetParty(PartyCounts(s => s.PartyUc));
                    break;
            }
        }

        /// <summary> The party's counts: the server's per slot online, else the driver then each partner. </summary>
        private List<int> PartyCounts(Func<UndercityData.Score, int> f)
        {
            // Online, the counts come from the server per slot; the selector is only used offline.
            if (Online) return SlotCounts();
            var list = new List<int> { f(Score) };
            foreach (var p in partners) list.Add(f(p.Score));
            return list;
        }

        public float LastTimeCut { get; private set; }

        /// <summary> Three warnings, once each: 60 and 15 seconds left, and at 11
        /// the critical flash and race countdown sound. </summary>
        private void TickWarnings(string at60, string at15)
        {
            // With no alert key, the threshold is still marked passed.
            if (!warned60 && Clock < 60f) { warned60 = true; if (at60 != null) Alert(at60); }
            if (!warned15 && Clock < 15f) { warned15 = true; if (at15 != null) Alert(at15); }
            if (!critical11 && Clock < 11f)
            {
                critical11 = true;
                GameEffects.Screen(29, 10f);
                AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_COUNT");
            }
        }

        private IEnumerator AlertLater(string key, float seconds)
        {
            // The delay is scaled, but never below 5% of the given time.
            float t = seconds * Mathf.Max(0.05f, TimeScale);
            while (t > 0f && !leaving) { t -= Time.deltaTime; yield return null; }
            // The alert is dropped if the run is leaving or has failed.
            if (!leaving && !Failed) Alert(key);
        }

        private void Alert(string key, float seconds = 0f, Action accept = null)
        {
            var msg = UndercityData.Text(key);
            // LastAlert keeps the last message even without a HUD.
            LastAlert = msg;
            if (Hud) Hud.Alert(msg, seconds, accept);
            // The chat carries the same lines.
            ChatBox.System("[Undercity] " + string.Join(" ", msg.Pages.SelectMany(p => p)));
        }

        /// <summary> Presses the HUD's accept, or accepts the hub prompt directly. </summary>
        public void Accept() { if (Hud && !Hud.PressAccept() && Phase == State.HubAccept) accepted = true; }

        private void SetState(State s)
        {
            Phase = s;
            Debug.Log(string.Format("Undercity {0}: state {1} {2}", City, (int)s, s));
            // Every state change refreshes the HUD, so its panel matches the new phase at once.
            UpdateHud();
        }

        private IEnumerator Wait(float seconds)
        {
            // Ends early on failure or leaving; a TimeScale of 0 ends it at once.
            float t = seconds * Mathf.Max(0f, TimeScale);
            while (t > 0f && !Failed && !leaving) { t -= Time.deltaTime; yield return null; }
        }

        private void TeleportToStart()
        {
            int who = Mathf.Clamp(StartIndex, 0, 3);
            // A missing pad or direction falls back to pad 0.
            var start = Layout.Starts[who] ?? Layout.Starts[0];
            if (start == null || !car) return;
            var heading = UndercityData.Layout.Facing(start, Layout.Directions[who] ?? Layout.Directions[0]);
            // The car is set 0.8 above the ground at its pad, which also becomes its respawn
            // point.
            var pos = Ground(start.Position, 0.8f);
            RaceMission.Teleport(car, pos, heading);
            car.SetSpawn(pos, heading);
            // The online session is told of the jump.
            if (OnlineSession.Instance) OnlineSession.Instance.MarkTeleport();
        }

        /// <summary> The start camera: the city's camera file where there is one,
        /// else an orbit around the car. </summary>
        private IEnumerator StartAnimation(float seconds)
        {
            var cam = Camera.main;
            if (!cam || !car) { yield return Wait(seconds); yield break; }
            chase = cam.GetComponent<ChaseCamera>();
            // The chase camera is paused while the start shot drives the camera.
            if (chase) chase.enabled = false;

            var fileName = string.Format("effects\\undercity\\uc_cam{0}.nif", Layout.CityIndex);
            Transform camNode = null;
            GameObject anim = null;
            if (DriftCityData.Files.Exists(fileName)) try
            {
                anim = new NifSceneBuilder { LogErrors = false }.Load(fileName, root);
                // The camera path is the node named "Cam" in the city's animation, if present.
                camNode = anim.GetComponentsInChildren<Transform>(true).FirstOrDefault(f => f.name == "Cam");
            }
            catch (Exception e) { Debug.LogWarning("Undercity start camera: " + e.Message); }

            float t = 0f, total = seconds * Mathf.Max(0f, TimeScale);
            Vector3 target = car.transform.position + Vector3.up * 1.2f;
            Vector3 orbitFrom = target + car.transform.forward * 18f + Vector3.up * 8f;
            while (t < total && !Failed && !leaving)
            {
                float k = total > 0 ? t / total : 1f;
                Vector3 from = camNode ? camNode.position : Vector3.zero;
                // With no node, or one more than 400 units away, the camera orbits 140° around the
                // car from 18 in front and 8 up.
                if (!camNode || (from - target).sqrMagnitude > 400f * 400f)
                    from = Quaternion.AngleAxis(140f * k, Vector3.up) * (orbitFrom - target) + target;
                cam.transform.position = from;
                cam.transform.rotation = Quaternion.LookRotation((target - from).sqrMagnitude > 0.01f ? (target - from).normalized : Vector3.forward, Vector3.up);
                t += Time.deltaTime;
                yield return null;
            }
            // The animation is removed and the chase camera resumed, even after an early end.
            if (anim) Destroy(anim);
            if (chase) chase.enabled = true;
        }

        /// <summary> The underground look: frozen weather, fewer cars, the undercity
        /// sky in place of the day's and the weatherunder.ini lighting. </summary>
        private void ApplyEnvironment()
        {
            // Applied once per run; RestoreEnvironment clears the flag.
            if (environmentApplied) return;
            environmentApplied = true;
            savedFrozen = WeatherClock.Frozen;
            WeatherClock.Frozen = true; // the underground's own weather, not the day's
            // The traffic cap drops to at most 16 and the current cars are trimmed to that.
            if (session && session.Traffic) { savedMaxCars = session.Traffic.MaxCars; session.Traffic.MaxCars = Mathf.Min(savedMaxCars, 16); session.Traffic.TrimTo(16); }
            // The daytime skies stay down while the underground is up.
            foreach (var sky in FindObjectsByType<SkyFollow>(FindObjectsSortMode.None))
                if (sky && sky.gameObject.activeSelf) { hiddenSkies.Add(sky.gameObject); sky.gameObject.SetActive(false); }
            if (DriftCityData.Files.Exists("effects\\skydome_und_sky.nif")) try
            {
                underSky = new NifSceneBuilder().Load("effects\\skydome_und_sky.nif", root);
                underSky.name = "Undercity Sky";
                var sky = Shader.Find("DriftCity/Sky");
                foreach (var r in underSky.GetComponentsInChildren<Renderer>(true))
                {
                    // Each renderer gets its own sky material holding the original texture;
                    // OwnedAssets ties the material to the sky object.
                    if (sky) { var m = new Material(sky) { name = "sky " + r.name }; OwnedAssets.Track(underSky, m); m.mainTexture = r.sharedMaterial ? r.sharedMaterial.mainTexture : null; r.sharedMaterial = m; }
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                }
                // One skybox per city, picked by the city index; the rest stay off.
                var keep = string.Format("skybox_{0:00}", Layout.CityIndex);
                // City index 3 keeps only the child named skybox_03.
                foreach (Transform t in underSky.transform) t.gameObject.SetActive(t.name.Equals(keep, StringComparison.OrdinalIgnoreCase));
                underSky.AddComponent<SkyFollow>();
            }
            catch (Exception e) { Debug.LogWarning("Undercity sky: " + e.Message); }
            ApplyUnderWeather();
        }

        /// <summary> weatherunder.ini, section 1: the ground and car lights, shadows
        /// and fog. A missing section keeps what is. </summary>
        private static void ApplyUnderWeather()
        {
            static Color Rgb(string s)
            {
                // "170.170.230" splits into 170, 170 and 230, each divided by 255; a missing or
                // unreadable part becomes 1.
                var p = s.Split('.', ':');
                float C(int i) => i < p.Length && float.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f / 255f : 1f;
                return new Color(C(0), C(1), C(2), 1f);
            }
            // With no section "1" the current lighting stays as it is.
            if (!OriginalLook.Ini("init\\weatherunder.ini").TryGetValue("1", out var u)) return;
            // A missing or empty key falls back to the given default.
            string G(string k, string d) => u.TryGetValue(k, out var v) && v.Length > 0 ? v : d;
            void Light(string prefix, string a, string d)
            {
                float alt = OriginalLook.Num(G(prefix + "altitude", a)), dir = OriginalLook.Num(G(prefix + "direction", "-45")), k = OriginalLook.Num(G(prefix + "intensity", "1"));
                // The ground light also sets the scene's ambient colour; the car light sets only
                // its shader values.
                var g = prefix == "ground_" ? "Ground" : "Car";
                Shader.SetGlobalVector("_DC" + g + "Dir", OriginalLook.Direction(alt, dir));
                Shader.SetGlobalVector("_DC" + g + "Amb", Rgb(G(prefix + "ambient", "128.128.128")) * k);
                Shader.SetGlobalVector("_DC" + g + "Diff", Rgb(G(prefix + "diffuse", d)) * k);
                Shader.SetGlobalVector("_DC" + g + "Spec", Rgb(G(prefix + "specular", "160.160.160")) * k);
                if (prefix == "ground_") RenderSettings.ambientLight = Rgb(G(prefix + "ambient", "128.128.128")) * k;
            }
            Light("ground_", "40", "170.170.230");
            Light("car_", "89", "170.170.230");
            Shader.SetGlobalFloat("_DCShadowDark", OriginalLook.Num(G("shadowdark", "0.5")));
            Shader.SetGlobalFloat("_DCShadowAffect", OriginalLook.Num(G("shadowaffect", "0.4")));
            Shader.SetGlobalFloat("_DCEnvStrength", OriginalLook.Num(G("envmapstrength", "0.2")));
            // Fog is on unless the value reads something other than "true".
            RenderSettings.fog = G("fogenable", "true").Trim().ToLowerInvariant() == "true";
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = Rgb(G("fogcolor", "46.65.114"));
            RenderSettings.fogEndDistance = 512f;
            // The default depth 0.7 starts the fog at 512 × 0.3 = 153.6 and ends it at 512.
            RenderSettings.fogStartDistance = 512f * (1f - Mathf.Clamp01(OriginalLook.Num(G("fogdepth", "0.7"))));
            // The camera background takes the fog colour.
            if (Camera.main) Camera.main.backgroundColor = RenderSettings.fogColor;
        }

        private void RestoreEnvironment()
        {
            // Does nothing unless ApplyEnvironment ran, so repeated calls from Cleanup are
            // harmless.
            if (!environmentApplied) return;
            environmentApplied = false;
            WeatherClock.Frozen = savedFrozen;
            foreach (var sky in hiddenSkies) if (sky) sky.SetActive(true);
            hiddenSkies.Clear();
            if (underSky) Destroy(underSky);
            // The saved traffic cap is restored only if one was saved.
            if (session && session.Traffic && savedMaxCars > 0) session.Traffic.MaxCars = savedMaxCars;
            var clock = UnityEngine.Object.FindAnyObjectByType<WeatherClock>();
            // With a weather clock in the scene it relights; otherwise GameFlow reapplies the
            // lighting.
            if (clock) clock.Refresh();
            else if (GameFlow.Instance) GameFlow.Instance.ReapplyLighting();
        }

        // ------------------------------------------------------------------
        // Failure

        private IEnumerator Fail()
        {
            Failed = true;
            // Without a start time the mission time shows 0.
            MissionSeconds = startTime > 0 ? Time.time - startTime : 0f;
            Hud.HidePlay();
            Hud.SetHuvHealth(null, 0f);
            Hud.SetParty(null);
            Alert("UC_Fail", 4f);
            GameEffects.Screen("quest_fail");
            AudioLibrary.PlaySfx("sfx/SID_QUEST_FAIL");
            leaving = false;
            float t = 3f * Mathf.Max(0f, TimeScale);
            // A 3-second pause, scaled, before the score sheet.
            while (t > 0f) { t -= Time.deltaTime; yield return null; }
            yield return ResultAndLeave();
        }

        /// <summary> Asks before quitting; only from the hubs phase until the ending. </summary>
        public void AskQuit()
        {
            // Relies on State's order: quitting is only offered from the hubs phase up to the
            // ending.
            if (Failed || Phase < State.Hubs || Phase >= State.Ending) return;
            MissionUi.Confirm("Leave the Undercity? The mission fails.", Quit);
        }

        private void LateUpdate()
        {
            // If the session or the car disappears mid-run, the mission ends without the return
            // teleport.
            if (Active == this && (!session || !car) && Phase != State.Idle) { StopAllCoroutines(); Finish(); return; }
            // Online, losing the social connection leaves at once.
            if (Active == this && Online && !leaving && !SocialNet.Online && Phase != State.Idle) { StopAllCoroutines(); Leave(); return; }
        }

        public void Quit()
        {
            if (Failed || Phase >= State.Ending) return;
            // The running mission coroutine is stopped before the fail or quit coroutine starts.
            StopAllCoroutines();
            StartCoroutine(Online ? QuitOnline() : Fail());
        }

        /// <summary> The offline score sheet: the driver's reward is granted through
        /// Progress, the partners' rows are shown only. </summary>
        private IEnumerator ResultAndLeave()
        {
            SetState(State.Result);
            ClearHuvs();
            ClearHubs((HubKind[])Enum.GetValues(typeof(HubKind)));
            var me = PlayerProfile.Current;
            int level = me?.Level ?? 1;
            // The reward shown before the grant comes back.
            var (exp, mito) = UndercityData.Reward(level, Score, Cleared, UndercityData.FeeFor(City));
            if (me != null && me.Mito + mito < 0) mito = -me.Mito; // the 0 floor
            int attempts = Mathf.Clamp(Attempt, 1, 3);
            int cls = UndercityData.Class(Cleared, attempts, MissionSeconds, MainHubDown);
            // The driver's row comes first; partner rows follow.
            var rows = new List<UndercityHud.ResultRow> { new UndercityHud.ResultRow { Name = me?.Name ?? "Driver", Level = level, Self = true, Score = Score, Exp = exp, Mito = mito } };
            var (boost, set) = UndercityData.Badges(me);
            rows[0].Boost120 = boost;
            rows[0].Set = set;
            if (boost) ChatBox.System(MissionText.Get("11114"));
            foreach (var p in partners)
            {
                var (pe, pm) = UndercityData.Reward(p.Level, p.Score, Cleared, UndercityData.FeeFor(City));
                // Partner rows are shown only, with mito never below 0.
                rows.Add(new UndercityHud.ResultRow { Name = p.Name, Level = p.Level, Score = p.Score, Exp = pe, Mito = Math.Max(0, pm) });
            }
            bool got = false;
            if (me != null)
            {
                // The run's numbers, sent along with the reward request.
                var metrics = new Dictionary<string, object> {
                    ["city"] = City, ["cleared"] = Cleared, ["seconds"] = (double)MissionSeconds,
                    ["attempts"] = attempts, ["hubs"] = Score.Hubs, ["jumps"] = Score.Jumps,
                    ["barriers"] = Score.Barriers, ["mainHub"] = Score.MainHub,
                    ["huvs"] = Score.Huvs, ["boss"] = Score.Boss, ["partners"] = partners.Count };
                // The callback computes from these locals, not from Score and Cleared.
                var snap = Score; bool won = Cleared;
                Progress.Reward("undercity", metrics, () => {
                    // The grant works the reward out again from the snapshot and applies it to the
                    // profile.
                    var (e2, m2) = UndercityData.Reward(me.Level, snap, won, UndercityData.FeeFor(City));
                    if (me.Mito + m2 < 0) m2 = -me.Mito;
                    int oldLevel = me.Level;
                    me.AddExp(e2);
                    me.Mito += m2;
                    me.HuvCaught += snap.Huvs + snap.Boss;
                    me.BossesCaught += snap.Boss;
                    var r = new Progress.Result { Ok = true, Exp = e2, Mito = m2, LevelUps = me.Level - oldLevel };
                    if (won)
                    {
                        // A cleared run drops one item: i_n_00003 at 35% chance, otherwise a
                        // random chase drop.
                        r.Drop = UnityEngine.Random.value < 0.35f ? "i_n_00003" : Crafting.ChaseDrops[UnityEngine.Random.Range(0, Crafting.ChaseDrops.Length)];
                        me.Give(r.Drop, 1);
                    }
                    return r;
                }, r => {
                    // On failure the error is kept and the row keeps its estimated reward.
                    got = true; if (!r.Ok) { RewardError = r.Error; return; }
                    rows[0].Exp = r.Exp; rows[0].Mito = r.Mito; rows[0].Item = r.Drop;
                });
            }
            float wait = 5f; // only waits out the round trip
            // Without a profile nothing is requested and the wait is skipped.
            while (!got && wait > 0 && me != null) { wait -= Time.unscaledDeltaTime; yield return null; }
            Hud.CloseAlert();
            ResultView = UndercityHud.ShowResult(Cleared, cls, MissionSeconds, attempts, rows);
            float t = 7f * Mathf.Max(0.1f, TimeScale);
            while (t > 0f) { t -= Time.deltaTime; yield return null; }
            Leave();
        }

        private void Leave()
        {
            // Set first, so the loops and waits still running stop.
            leaving = true;
            SetState(State.Left);
            if (ResultView && UiManager.Instance) UiManager.Instance.Close(ResultView);
            ResultView = null;
            if (car)
            {
                car.ExternalControl = false;
                // The car returns to where the mission started, with that point as its respawn.
                RaceMission.Teleport(car, returnPos, returnRot);
                car.SetSpawn(returnPos, returnRot);
                if (OnlineSession.Instance) OnlineSession.Instance.MarkTeleport();
            }
            if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(City));
            Finish();
        }

        private void Finish()
        {
            // Online, the party is told the stage has ended.
            if (Online) UndercityParty.Ended(this);
            Cleanup();
            if (Active == this) Active = null;
            // OnDestroy runs Cleanup again after this; most of its steps check their flag or
            // reference first.
            Destroy(this);
        }

        private void Cleanup()
        {
            RestoreEnvironment();
            ClearHuvs();
            if (root) Destroy(root.gameObject);
            hubs.Clear();
            if (Hud) { Hud.CloseAll(); Destroy(Hud); }
            // The offer interval is restored once and then zeroed, so a second pass leaves it
            // alone.
            if (session && savedOfferInterval > 0) { session.MissionOfferInterval = savedOfferInterval; savedOfferInterval = 0; }
            if (UiManager.Instance) UiManager.Instance.Off("ID_UC_PLAYEXIT_EXIT");
            if (chase) chase.enabled = true;
            if (car) car.ExternalControl = false;
        }

        private void OnDestroy() { if (Active == this) Active = null; Cleanup(); }

        // ------------------------------------------------------------------
        // Road markers

        public List<MissionMarkers.Marker> Markers()
        {
            var list = new List<MissionMarkers.Marker>();
            var player = car ? car.transform.position : Vector3.zero;
            foreach (var h in hubs)
            {
                // Ramps and destroyed hubs get no marker.
                if (!h || !h.Alive || h.Kind == HubKind.Jump) continue;
                // Ordinary towers are marked only within 500 units of the driver.
                if (h.Kind == HubKind.Tower && (h.transform.position - player).sqrMagnitude > 500f * 500f) continue;
                string icon = h.Kind == HubKind.RedTower ? "ID_MINIMAP_ICON_UCTOWER_RED"
                            : h.Kind == HubKind.Barrier ? "ID_MINIMAP_ICON_UCTOWER_BARRIER"
                            : h.Kind == HubKind.Main ? "ID_MINIMAP_ICON_UCTOWER_MAIN"
                            : h.Kind == HubKind.Ufo ? "ID_MINIMAP_ICON_UCTOWER_TRAFFIC"
                            : "ID_MINIMAP_ICON_UCTOWER";
                list.Add(new MissionMarkers.Marker { Icon = icon, Position = h.transform.position, Label = h.Kind.ToString() });
            }
            return list;
        }

        /// <summary> Debug: destroys every live hub of the given kinds, through the
        /// server when online. </summary>
        public void DebugDestroy(int who, params HubKind[] kinds)
        {
            // Online, the server decides, as with a real touch.
            if (Online) { DebugReport(kinds); return; }
            foreach (var h in hubs.Where(h => h && h.Alive && kinds.Contains(h.Kind)).ToList()) Destroyed(h, who);
        }

        public sealed class Slot
        {
            public string Name;
            public int Level;
            public bool Ai;
            /// <summary>
            /// Set by party.uc.left; a gone slot can no longer lead the run.
            /// </summary>
            public bool Gone;
        }

        public sealed class Partner
        {
            public string Name;
            public int Level;
            public UndercityData.Score Score;
            /// <summary>
            /// Seconds until this bot's next action.
            /// </summary>
            public float Next;
        }

        /// <summary>
        /// Models is read at these values, so the order must match that table.
        /// </summary>
        public enum HubKind
        {
            Tower,
            RedTower,
            Barrier,
            Ufo,
            Main,
            Jump
        }

        /// <summary>
        /// AskQuit and Quit compare states by order, so new states must keep the run's sequence.
        /// </summary>
        public enum State
        {
            Idle = 0,
            Ready = 2,
            StartAnimation,
            HubAccept,
            Countdown,
            Hubs,
            HubsCleared,
            MainIntro,
            MainBriefing,
            MainHub,
            HuvRequest,
            HuvWave,
            BossWave,
            Ending,
            Result,
            Left
        }
    }
}
