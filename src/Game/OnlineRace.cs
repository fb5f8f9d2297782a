/*
 * Runs one online race as a Unity component and routes the server's race messages. A static
 * handler sends "race.*" messages to the lobby, wait room, chat and tournament screens, and passes
 * per-race messages to the single Active race. An instance sets up the grid, HUD, gate posts and
 * AI cars in Setup, counts down in Update until Go, then tracks lap progress on the racing line or
 * gate ring each frame and reports it to the server. Results and Cleanup end the race. Static
 * state is shared between the two sides: Active, pendingWager (held until the results arrive),
 * listening and PlayerIdHint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    public sealed partial class OnlineRace : MonoBehaviour
    {
        /// <summary>
        /// The race that receives per-race messages. Setup sets it; Results, Cleanup and OnDestroy
        /// clear it only while it still points at this instance, so a newer race that took over is
        /// left alone.
        /// </summary>
        public static OnlineRace Active { get; private set; }
        public PvpReplay.Recorder Recorder { get { return recorder; } }
        /// <summary>
        /// Shorthand for the session singleton; it can be null or destroyed, so callers test it
        /// before use.
        /// </summary>
        static OnlineSession S { get { return OnlineSession.Instance; } }

        public static bool InLobby
        {
            // && binds tighter than ||, so this is true when the wait room exists and is online,
            // or when any race is Active.
            get { return PvpWaitRoom.Room != null && PvpWaitRoom.Room.Online || Active; }
        }

        public bool Spectator { get { return spectator; } }
        public GateTracker Gates { get { return gates; } }

        RaceTrack track;
        DriftCar player;
        int myId;
        /// <summary>
        /// lap counts completed laps; index is the racing-line vertex nearest the car, carried
        /// between frames as the search hint for NearestOnLine.
        /// </summary>
        int lap, index;
        /// <summary>
        /// Set once the car passes the middle of the line (40–60 % of the vertices). A forward wrap
        /// counts as a lap only while it is set, so circling near the start line adds no laps.
        /// </summary>
        bool half;
        bool running, done, finishedSent;
        int finishPlace;                 // Place() as it stood at the local finish, 0 before it
        bool countdownFx, countdownStarted;
        /// <summary>
        /// Announced race end, in raceTime seconds; -1 means the server has announced no end.
        /// </summary>
        float endAt = -1f;
        bool spectator;
        bool startCam;
        /// <summary>
        /// Seconds left before the start while not running. After Go it is reused as the time that
        /// "GO!" stays on screen.
        /// </summary>
        float countdown;
        float raceTime;
        float sendTimer;
        float lapStart;
        float bestLap;
        /// <summary>
        /// Seconds spent moving against the line without a break; WrongWay resets it to zero.
        /// </summary>
        float wrongWay;

        List<object> standings;          // latest race.standings ranking
        Text bigText;
        GameObject hudRoot;
        PvpHud hud;
        PvpMinimap minimap;
        PvpCameraRig rig;
        GateTracker gates;
        float rmScan;
        const float GoFallback = 2f;         // no server go (straggler reconnect)
        const float LostDistance = 80f;
        /// <summary>
        /// When set, Drive and FinishSoon count laps from gate passes instead of from positions on
        /// the line.
        /// </summary>
        bool gated;
        /// <summary>
        /// Makes Setup apply fixed stats and a slot skin to the player. ReleasePlayer restores the
        /// car's own stats and clears the flag.
        /// </summary>
        bool realMatch;

        /// <summary>
        /// Kept so ReleasePlayer and OnDestroy can tell whether the car's RespawnOverride is still
        /// this race's delegate before clearing it.
        /// </summary>
        Func<(Vector3, Quaternion)?> respawnFn;
        bool team;
        int wager;
        int drivers;
        int round;
        int mission;
        int roomId;
        PvpReplay.Recorder recorder;
        Dictionary<string, object> lastWager;
        PvpRoom watchedRoom;
        PvpPathTraffic pathTraffic;

        readonly List<GameObject> gatePosts = new List<GameObject>();
        readonly List<Material> gateMaterials = new List<Material>();
        /// <summary>
        /// Roster of id to driver name. It feeds the replay roster, the minimap and the Drivers
        /// fallback used when no standings have arrived.
        /// </summary>
        readonly Dictionary<int, string> names = new Dictionary<int, string>();
        readonly Dictionary<int, int> teams = new Dictionary<int, int>();
        readonly Dictionary<int, DriftCar> aiCars = new Dictionary<int, DriftCar>();
        /// <summary>
        /// Car index of each AI driver, or -1 when the member has no car; the replay roster reads
        /// it.
        /// </summary>
        readonly Dictionary<int, int> aiCarIndex = new Dictionary<int, int>();

        // ===== lobby handoff (static so the menu prefab drives it) =====
        static void OnRaceMessage(string t, Dictionary<string, object> m)
        {
            // Every "race.lap…" type goes to the lap-time battle and returns here, so the switch
            // below never sees those messages.
            if (t.StartsWith("race.lap")) { LapTimeBattle.OnMessage(t, m); return; }
            // Per-race cases act only when a race is Active and are dropped otherwise.
            // race.results is the exception and still shows a sheet with no track.
            switch (t)
            {
                case "race.room":
                    PvpWaitRoom.OnServerRoom(MiniJson.O(m, "room"));
                    break;
                case "race.rooms":
                    if (PvpLobby.IsOpen && PvpLobby.View) PvpLobby.SetServerRooms(MiniJson.L(m, "rooms"));
                    break;
                case "race.kicked": PvpWaitRoom.OnKicked(MiniJson.S(m, "reason")); break;
                case "race.start": Begin(m); break;
                case "race.go": if (Active) Active.Go(); break;
                case "race.gateEffect": if (Active) Active.OnGateEffect(m); break;
                case "race.standings": if (Active) Active.standings = MiniJson.L(m, "racers"); break;
                case "race.finished": if (Active) Active.OnFinished(m); break;
                case "race.endTime":
                    // "in" is milliseconds and defaults to 30000 when absent. For example,
                    // raceTime 42 with in = 30000 gives endAt = 42 + 30 = 72.
                    if (Active) Active.endAt = Active.raceTime + (float)MiniJson.N(m, "in", 30000) / 1000f;
                    break;
                case "race.rejected":
                    UiPopup.Message("Race result rejected by the server: " + MiniJson.S(m, "reason"));
                    break;
                case "race.chat": PvpChat.Receive(MiniJson.S(m, "from"), MiniJson.S(m, "text")); break;
                case "race.invite": PvpSocial.OnInvited(m); break;
                case "race.picked": PvpRewardPick.OnPicked(m); break;
                // Held until race.results; ToResult uses it only when its id matches the result's
                // id.
                case "race.wager": pendingWager = m; break;
                case "race.rm": OnRealMatch(m); break;
                case "race.tour": Tournament.OnServer(MiniJson.O(m, "tour")); break;
                case "race.tourReward": Tournament.OnReward(m); break;
                case "race.results":
                    // Results can arrive after the race object is gone; the static path then
                    // builds the sheet without a RaceTrack or best lap.
                    if (Active) Active.Results(m); else ShowResults(m, null);
                    break;
            }
        }

        static void OnRealMatch(Dictionary<string, object> m)
        {
            // The open state and timers are applied for every message; only a known notice also
            // produces a chat line below.
            Pvp.SetRealMatch(MiniJson.B(m, "open"), MiniJson.N(m, "endsIn"), MiniJson.N(m, "startsIn"));
            string notice = MiniJson.S(m, "notice");
            string msg = null;
            if (notice == "end") msg = Pvp.Text("10845");
            else if (notice == "ending")
            {
                // endsIn is in milliseconds and is rounded to whole seconds. 45000 gives 45, shown
                // with the seconds text; 150000 gives 150, shown as CeilToInt(2.5) = 3 minutes.
                int sec = Mathf.RoundToInt((float)MiniJson.N(m, "endsIn") / 1000f);
                msg = sec < 60 ? Pvp.Text("10843", sec) : Pvp.Text("10844", Mathf.CeilToInt(sec / 60f));
            }
            else if (notice == "start") msg = "Real Match has started.";
            // An absent or unrecognised notice stops here after the state update, with no chat
            // line or lobby refresh.
            if (string.IsNullOrEmpty(msg)) return;
            ChatBox.System(msg);
            PvpChat.System(msg);
            if (PvpLobby.IsOpen) PvpLobby.Refresh();
        }

        /// <summary>Leaves the wait room and any running race.</summary>
        public static void LeaveLobby(bool immediate = false)
        {
            // Read before the wait room is reset, so the decision to send a leave uses the state
            // as it was on entry.
            var online = PvpWaitRoom.Room != null && PvpWaitRoom.Room.Online;
            if (online || PvpWaitRoom.IsOpen) PvpWaitRoom.Reset();
            if (LapTimeBattle.Active) LapTimeBattle.Reset();
            // An active race sends its own leave from Abort (unless it already finished), so the
            // message is sent directly only when there is no race object.
            if (Active) Active.Abort(immediate);
            else if (online) SendLeave(immediate);
        }

        static void SendLeave(bool immediate)
        {
            var net = S ? S.Net : null;
            // With no session or no connection the leave is not sent at all.
            if (!net || !net.Connected) return;
            // The immediate form uses SendNow with an argument of 800; the other form is a Request
            // with no payload and no callback.
            if (immediate) net.SendNow("race.leave", new Dictionary<string, object>(), 800);
            else net.Request("race.leave", null, null);
        }

        // ===== results =====
        /// <summary>Builds the result sheet from race.results. Spectators get the same
        /// sheet as drivers.</summary>
        static PvpRaceResult ToResult(Dictionary<string, object> m, RaceTrack t, float myBestLap, bool watched)
        {
            // Rows are matched to the local driver by profile name alone. Every row carrying that
            // name is marked Me unless the sheet is for a spectator.
            string me = PlayerProfile.Current?.Name;
            var res = new PvpRaceResult
            {
                Track = t, Online = true, BestLap = myBestLap, Spectator = watched,
                Wager = MiniJson.I(m, "wager"),
                Arena = m.ContainsKey("arena") ? MiniJson.I(m, "arena") : -1,
            };
            var trackObj = MiniJson.O(m, "track");
            // The name comes from the local track when there is one, else from the server's track
            // object, else it is empty.
            res.TrackName = t != null ? Pvp.TrackName(t)
                : trackObj != null ? Pvp.Text(MiniJson.S(trackObj, "name")) : "";
            // A teamPoints object is the only thing that switches the sheet to team layout.
            var tp = MiniJson.O(m, "teamPoints");
            if (tp != null)
            {
                res.Team = true;
                res.TeamA = MiniJson.I(tp, "a");
                res.TeamB = MiniJson.I(tp, "b");
                res.Winner = MiniJson.I(m, "winner");
            }
            var wagerByName = new Dictionary<string, Dictionary<string, object>>();
            // Wager rows are keyed by driver name, so with duplicate names the last entry wins. A
            // pendingWager from another race id is ignored.
            if (pendingWager != null && MiniJson.I(pendingWager, "id") == MiniJson.I(m, "id"))
                foreach (var e in (MiniJson.L(pendingWager, "entries") ?? new List<object>()).OfType<Dictionary<string, object>>())
                    wagerByName[MiniJson.S(e, "name")] = e;
            foreach (var r in (MiniJson.L(m, "results") ?? new List<object>()).OfType<Dictionary<string, object>>()
                         .OrderBy(x => MiniJson.I(x, "place") == 0 ? 99 : MiniJson.I(x, "place")))
            {
                var reward = MiniJson.O(r, "reward");
                var entry = new PvpResultEntry
                {
                    Name = MiniJson.S(r, "name"),
                    Level = Mathf.Max(1, MiniJson.I(r, "level")),
                    Place = MiniJson.B(r, "dnf") ? 0 : MiniJson.I(r, "place"),
                    Time = (float)MiniJson.N(r, "time"),
                    Me = !watched && MiniJson.S(r, "name") == me,
                    Team = MiniJson.I(r, "team"),
                    Points = MiniJson.I(r, "points"),
                    Ladder = MiniJson.I(r, "ladder"),
                    LadderShown = r.ContainsKey("ladder"),
                    Exp = reward != null ? MiniJson.I(reward, "exp") : 0,
                    Mito = reward != null ? MiniJson.I(reward, "mito") : 0,
                    LevelUp = reward != null && MiniJson.I(reward, "levelUps") > 0,
                    Ai = MiniJson.B(r, "ai"),
                };
                if (wagerByName.TryGetValue(entry.Name, out var wage))
                {
                    entry.WagerDelta = MiniJson.I(wage, "delta");
                    entry.WagerMito = (long)MiniJson.N(wage, "mito");
                }
                // A server-sent bonus takes priority. Otherwise only the local driver's rewarded
                // row gets flags computed from the profile.
                if (r.ContainsKey("bonus")) entry.Bonus = MiniJson.I(r, "bonus");
                else if (entry.Me && reward != null) entry.Bonus = Pvp.BonusFlags(PlayerProfile.Current);
                if (entry.Me && reward != null) entry.Tree = Pvp.TreeStage();
                res.Entries.Add(entry);
            }
            // Spectators never get the reward pick, even if the message carries one.
            res.Pick = !watched && MiniJson.O(m, "pick") != null;
            return res;
        }

        static void ShowResults(Dictionary<string, object> m, RaceTrack t, float myBestLap = 0f, bool watched = false)
        {
            var res = ToResult(m, t, myBestLap, watched);
            // Wager chat lines need both a wager and the held wager message. pendingWager is then
            // cleared either way, so it cannot attach to the next race's results.
            if (res.Wager > 0 && pendingWager != null) PvpWager.ChatLines(res);
            pendingWager = null;
            bool tour = MiniJson.B(m, "tour");
            // With a pick, the reward picker opens first and the results sheet opens from its
            // callback. Both paths finish with OnRaceOver and, for tournament races, reopen the
            // tournament.
            if (res.Pick)
                PvpRewardPick.Open(res.Arena, null, () => PvpResults.Show(res, () => { PvpWaitRoom.OnRaceOver(); if (tour) Tournament.Open(CitySession.Current ?? PvpLobby.Session); }));
            else
                PvpResults.Show(res, () => { PvpWaitRoom.OnRaceOver(); if (tour) Tournament.Open(CitySession.Current ?? PvpLobby.Session); });
        }

        /// <summary>
        /// Places the local car on the grid, spawns the AI drivers and builds the HUD, minimap,
        /// gate posts and camera. aiSlots pairs a roster id and member with its grid slot.
        /// </summary>
        void Setup(RaceTrack t, DriftCar car, int slot, float startIn,
            List<(int id, PvpMember m, int grid)> aiSlots)
        {
            // Set before anything else so messages that arrive during setup already reach this
            // race.
            Active = this;
            track = t;
            player = car;
            myId = PlayerIdHint;
            // A negative start delay from the server clamps to an immediate start.
            countdown = Mathf.Max(0f, startIn);

            // Grid nose-to-tail behind the start line, pointing down the line.
            Vector3 a = t.Line[0];
            // Facing is taken from the first line point toward the fourth (or the last, on a line
            // shorter than four points), flattened. A degenerate direction falls back to world
            // forward.
            Vector3 fwd = t.Line[Mathf.Min(3, t.Line.Count - 1)] - a; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);

            // Takes input away from the player until Go; Update keeps re-asserting it during the
            // countdown.
            player.ExternalControl = true;
            // Spectators never take a grid slot.
            if (!spectator)
            {
                Vector3 start = RaceMission.Ground(RaceMission.GridSlot(t, slot));
                RaceMission.Teleport(player, start, rot);
                S.MarkTeleport();
                respawnFn = RespawnPoint;
                player.RespawnOverride = respawnFn;
                gates = new GateTracker(t);
                // Real-match stats are applied first and mission stats after, so a race with both
                // ends up with the mission's fixed stats.
                if (realMatch)
                {
                    var f = Pvp.RealMatchStats();
                    player.ApplyStats(f.Item1, f.Item2, f.Item3, f.Item4);
                }
                if (mission > 0)
                {
                    var f = PvpMissionBattle.FixedStats;
                    player.ApplyStats(f.Item1, f.Item2, f.Item3, f.Item4);
                }
                if (realMatch) RealMatchSkin.Apply(player.gameObject, slot);
            }
            // Outside a real match, stale remote slot data is dropped so SkinRemotes has nothing
            // to skin.
            if (!realMatch) rmSlots.Clear();
            // Each AI car spawns on its own grid slot facing the same way as the player. In a real
            // match the grid number is also passed as the skin slot, otherwise -1.
            index = 0; foreach (var s in aiSlots) { aiCars[s.id] = RaceMission.SpawnAi(s.m, RaceMission.Ground(RaceMission.GridSlot(t, s.grid)), rot, t, realMatch ? s.grid : -1); aiCarIndex[s.id] = s.m.Car?.Index ?? -1; }

            var ui = UiManager.Instance;
            hudRoot = NuiView.NewRect("Online Race HUD", ui.Root).gameObject;
            NuiView.Stretch((RectTransform)hudRoot.transform);
            bigText = Label(Vector2.zero, new Vector2(1024f, 200f), 96, TextAnchor.MiddleCenter, true);
            minimap = PvpMinimap.Open(t);
            // Spectators get the spectate view, fed by the Drivers list, the team totals, an exit
            // action (abort and reopen the lobby) and a running check. Drivers get the race HUD
            // instead.
            if (spectator)
            {
                PvpSpectate.BeginViewing(watchedRoom, t, Drivers, TeamPoints, () => { Abort(); PvpLobby.Reopen(); }, () => running);
                PvpGhost.BeginRace(false);
            }
            else
                hud = PvpHud.Open();
            BuildGatePosts(t);
            PvpHud.ShowRound(round);
            rig = PvpCameraRig.Ensure();
            // The ready camera starts only when the countdown is longer than 7 s, which is where
            // Update's start-camera window begins.
            if (!spectator && countdown > 7f)
                rig.BeginReady(t, drivers);
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_1stpvp_01.mp3");
        }

        void BuildGatePosts(RaceTrack t)
        {
            // The two translucent materials are shared by every post and tracked in gateMaterials
            // so Cleanup or OnDestroy can destroy them. They are created even when the room has
            // gates turned off.
            var sh = Shader.Find("Sprites/Default");
            var startMat = new Material(sh) { color = new Color(1f, 0.85f, 0.1f, 0.5f) };
            var markerMat = new Material(sh) { color = new Color(0.2f, 0.8f, 1f, 0.35f) };
            gateMaterials.Add(startMat);
            gateMaterials.Add(markerMat);
            if (watchedRoom != null && watchedRoom.NoGate) return;
            // Prefer the real trigger pairs and include the finish gate.
            if (t.Gates.Count > 0)
            {
                int k = 0;
                // The finish gate is added after the regular gates, so k equals Gates.Count only
                // for it. With 4 gates, the fifth pair gets the larger start posts.
                foreach (var g in t.Gates.Concat(new[] { t.End }))
                {
                    bool start = k++ == t.Gates.Count;
                    foreach (var p in new[] { g.A, g.B })
                    {
                        // Each post takes its height from the line vertex nearest in the
                        // horizontal plane, then GroundNear settles it before it is lifted 5
                        // units.
                        float ground = 0f; float best = float.MaxValue;
                        foreach (var v in t.Line)
                        {
                            float dx = v.x - p.x, dz = v.z - p.z, d = dx * dx + dz * dz;
                            if (d < best) { best = d; ground = v.y; }
                        }
                        // The collider is removed so posts are markers that cars can drive
                        // through.
                        var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Destroy(post.GetComponent<Collider>());
                        post.transform.position = PvpGates.GroundNear(
                            new Vector3(p.x, ground, p.z)) + Vector3.up * 5f;
                        post.transform.localScale = new Vector3(start ? 1.6f : 1f, 6f, start ? 1.6f : 1f);
                        post.GetComponent<Renderer>().sharedMaterial = start ? startMat : markerMat;
                        gatePosts.Add(post);
                    }
                }
                return;
            }
            // Without gate pairs, a post marks vertex 0 and then the first vertex where at least
            // 150 units of line have built up since the last post. With 60-unit segments the next
            // post is at vertex 3 (180 units), and the count restarts from there.
            float along = 0f;  // fallback: coarse flags along the racing line
            for (int i = 0; i < t.Line.Count; i++)
            {
                if (i > 0) along += Vector3.Distance(t.Line[i - 1], t.Line[i]);
                if (i != 0 && along < 150f) continue;
                along = 0f;
                var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(post.GetComponent<Collider>());
                post.transform.position = t.Line[i] + Vector3.up * 6f;
                post.transform.localScale = new Vector3(i == 0 ? 2.5f : 1.2f, 6f, i == 0 ? 2.5f : 1.2f);
                post.GetComponent<Renderer>().sharedMaterial = i == 0 ? startMat : markerMat;
                gatePosts.Add(post);
            }
        }

        /// <summary>Nearest good asphalt spot ahead along the racing line.</summary>
        (Vector3, Quaternion)? RespawnPoint()
        {
            // Returning null leaves the car's default respawn in place. This happens after the
            // race is done or when the line is too short to aim along.
            if (track == null || track.Line.Count < 2 || done) return null;
            // The spot is the tracked line index, so a respawn lands at the car's last counted
            // progress.
            int n = track.Line.Count, i = Mathf.Clamp(index, 0, n - 1);
            Vector3 pt = track.Line[i], fwd = Vector3.zero;
            // Steps forward, wrapping around the line, until a flattened direction of at least 0.1
            // length is found. This skips duplicate or stacked points.
            for (int k = 1; k < n && fwd.sqrMagnitude < 0.01f; k++)
            { fwd = track.Line[(i + k) % n] - pt; fwd.y = 0f; }
            if (fwd.sqrMagnitude < 0.01f) fwd = player ? player.transform.forward : Vector3.forward;
            fwd.y = 0f;
            if (S) S.MarkTeleport();
            // The point is set half a unit below the ground height that RaceMission.Ground
            // returns.
            return (RaceMission.Ground(pt) - Vector3.up * 0.5f, Quaternion.LookRotation(fwd.normalized, Vector3.up));
        }

        Text Label(Vector2 pos, Vector2 size, int fontSize, TextAnchor anchor, bool centered)
        {
            var rt = NuiView.NewRect("text", hudRoot.transform);
            // A centered label is anchored and pivoted at the screen middle, so pos is an offset
            // from the centre; otherwise the rect keeps its default anchors.
            if (centered) { rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f); }
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var t = rt.gameObject.AddComponent<Text>();
            t.font = UiAssets.Font("Verdana " + fontSize, out _, out _);
            t.fontSize = fontSize;
            t.fontStyle = FontStyle.Bold;
            t.alignment = anchor;
            // Turned off so the label never catches clicks meant for the UI beneath it.
            t.raycastTarget = false;
            t.color = new Color(1f, 0.85f, 0.2f);
            var o = rt.gameObject.AddComponent<Outline>();
            o.effectColor = Color.black;
            o.effectDistance = new Vector2(2f, -2f);
            return t;
        }

        void Go()
        {
            // Can be called more than once: by race.go, by the countdown fallback in Update and by
            // FinishSoon. Only the first call before the race ends does anything.
            if (running || done) return;
            running = true;
            countdown = 1f;                                  // keep "GO!" up briefly
            // The text stays blank when the countdown screen effect is playing or for spectators.
            if (bigText) bigText.text = countdownFx || spectator ? "" : "GO!";
            if (player && !spectator) player.ExternalControl = false;
            // AI drivers are held from spawning until here, and again by OnFinished once they
            // finish.
            foreach (var ai in aiCars.Values)
                if (ai)
                {
                    var drv = ai.GetComponent<AiDriver>();
                    if (drv) drv.Hold = false;
                }
            if (mission > 0) PvpMissionBattle.Begin(track, mission, roomId, spectator ? null : player);
            var owned = PlayerProfile.Current?.Car;
            // The roster goes to the recorder as a function rather than a list. Each tuple is
            // name, team (0 if unknown), car index (the owned car's vehicle index for the local
            // driver, the AI index, else -1), colour (own car only), an AI flag and the live
            // transform from CarOf.
            recorder = PvpReplay.Recorder.Begin(gameObject, track, watchedRoom?.Title ?? "", team, track.Laps,
                () => names.Select(kv =>
                {
                    string n = kv.Value;
                    int tm = teams.TryGetValue(kv.Key, out var t) ? t : 0;
                    int car = kv.Key == myId && !spectator ? owned?.VehicleIndex ?? -1
                        : aiCarIndex.TryGetValue(kv.Key, out var c) ? c : -1;
                    int col = kv.Key == myId && !spectator ? owned?.Color ?? 0 : 0;
                    return (n, tm, car, col, aiCars.ContainsKey(kv.Key), CarOf(kv.Key, kv.Value));
                }));
        }

        void OnFinished(Dictionary<string, object> m)
        {
            int id = MiniJson.I(m, "id");
            // A finished AI is held so it stops driving past the line.
            if (aiCars.TryGetValue(id, out var ai) && ai)
            {
                var drv = ai.GetComponent<AiDriver>();
                if (drv) drv.Hold = true;
            }
            if (id == myId && !spectator) return;          // own finish screen shows races/over
            hud?.GoalIn(MiniJson.I(m, "place"), MiniJson.S(m, "name"));
            // The podium camera runs only for spectators or after the local finish, so a driver
            // still racing keeps their own camera.
            if (spectator || finishedSent)
            {
                // Only podium drivers get the finish-line camera.
                if (rig && MiniJson.I(m, "place") <= 3) rig.BeginGoalIn(track, 2.0f);
            }
        }

        void Update()
        {
            // Order matters here. A finished race does nothing, a lost player car aborts (sending
            // a leave), and a dropped session only cleans up, since there is no connection to
            // notify.
            if (done) return;
            if (!player) { Abort(); return; }
            if (!OnlineSession.Active) { Cleanup(); return; }

            hud?.Tick();
            // While real-match slots exist, remote cars are rescanned for skinning every 0.5 s
            // instead of every frame.
            if (rmSlots.Count > 0) { if ((rmScan -= Time.deltaTime) <= 0f) { rmScan = 0.5f; SkinRemotes(); } }

            if (!running)
            {
                // Countdown phases: the start camera between 19.5 s and 7 s left, the countdown
                // effect and sound at 6 s, and a fallback Go at -2 s. With startIn = 20 the start
                // camera begins half a second in.
                countdown -= Time.deltaTime;
                if (!startCam && !spectator && countdown <= 19.5f && countdown > 7f)
                {
                    startCam = true;
                    if (rig) rig.BeginStart(track);
                }
                if (!countdownStarted && countdown <= 6f)
                {
                    countdownStarted = true;
                    if (rig && !spectator) rig.Release();    // camera detaches from the player car
                    if (spectator && rig && rig.Current != PvpCameraRig.Mode.Watch)
                    { var ds = Drivers(); rig.BeginWatch(ds.Count > 0 ? ds[0].Car : null, track); }
                    // The screen effect is tried only if at least 5.5 s remain when the 6-second
                    // mark is first seen. When it plays, the numeric text below is suppressed.
                    countdownFx = countdown >= 5.5f && GameEffects.Screen("pvp_countdownstart");
                    if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_START");
                }
                if (!countdownFx && !spectator)
                    bigText.text = countdown > 0f && countdown <= 6f ? Mathf.CeilToInt(countdown).ToString() : "";
                if (!player.ExternalControl) player.ExternalControl = true;  // respawn mid-holding
                if (!spectator)
                {
                    // Hold the grid until the race starts.
                    var hold = player.GetComponent<Rigidbody>();
                    // Velocity is halved toward zero each frame, so the car settles on the grid
                    // without a hard stop.
                    if (hold) hold.linearVelocity = Vector3.Lerp(hold.linearVelocity, Vector3.zero, 0.5f);
                }
                if (countdown <= -GoFallback) Go();          // straggler missed go; start anyway
                UpdateHud();
                return;
            }
            // After Go, countdown starts at 1, so "GO!" is cleared about one second later.
            if (countdown > 0f) { countdown -= Time.deltaTime; if (countdown <= 0f) bigText.text = ""; }

            // 10 s before the announced end time.
            float was = raceTime;
            raceTime += Time.deltaTime;
            // Fires once, on the frame raceTime first reaches 10 s before the end. With endAt = 72
            // that is at raceTime 62.
            if (endAt > 0f && !finishedSent && !spectator && was < endAt - 10f && raceTime >= endAt - 10f)
            { GameEffects.Screen("pvp_tencount"); if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_COUNT"); }

            // Local progress is tracked and sent only until the local finish; spectators never
            // drive.
            if (!finishedSent && !spectator) Drive();
            UpdateHud();
        }

        /// <summary>
        /// Updates lap and line index from the car's position and reports progress to the server.
        /// </summary>
        void Drive()
        {
            int n = track.Line.Count;
            Vector3 carPos = player.transform.position;
            // Progress is tracked on the shared racing line; a car far off it rescans the whole line.
            int ni = RaceMission.NearestOnLine(track.Line, carPos, index);
            if ((track.Line[ni] - carPos).sqrMagnitude > 80f * 80f) ni = NearestOnWholeLine(track.Line, carPos);

            bool lapped = false;
            // In gate mode each new pass sends the gate count. A lap ends when the count is a
            // multiple of GatesPerLap; with 5 per lap, passes 5 and 10 end laps 1 and 2.
            if (gated && gates != null && gates.Usable)
            {
                // Gate-ring race: laps come from the gate passes, not from the line's geometry.
                if (gates.Update(carPos))
                {
                    S.Net.Send("race.gate", new Dictionary<string, object> { { "n", gates.Count } });
                    if (gates.Count % track.GatesPerLap == 0) { lap = gates.Laps; lapped = true; LapDone(); }
                }
            }
            else
            {
                // Line mode on a 100-point line: half is set between vertices 40 and 60, and
                // moving from 85 to 5 with half set counts a lap.
                if (ni > n * 0.4f && ni < n * 0.6f) half = true;
                if (index > n * 0.8f && ni < n * 0.2f && half) { half = false; lap++; lapped = true; LapDone(); }
                else if (index < n * 0.2f && ni > n * 0.8f && lap > 0) { lap--; half = true; lapped = true; }
            }
            index = ni;

            WrongWay();

            sendTimer -= Time.deltaTime;
            // Progress is sent every 0.5 s, or at once on the frame the lap changes in either
            // direction.
            if (sendTimer <= 0f || lapped)
            {
                sendTimer = 0.5f;
                S.Net.Send("race.progress", new Dictionary<string, object>
                    {
                        { "lap", lap }, { "idx", index }, { "n", n }, { "finished", finishedSent }
                    });
            }
        }

        void LapDone()
        {
            // bestLap of 0 means no lap has been timed yet, so the first lap always sets it.
            float dt = raceTime - lapStart;
            lapStart = raceTime;
            if (bestLap <= 0f || dt < bestLap) bestLap = dt;
            // The finish is reached when the completed lap count reaches the track's lap total.
            if (lap >= track.Laps)
            {
                // The place is taken before the finish flag, with which Place would put the local
                // driver ahead of every rival.
                int place = finishPlace = Place();
                finishedSent = true;
                var prof = PlayerProfile.Current;
                // The second argument reports a new personal best: the best lap beats the
                // profile's, or the profile has none yet.
                GameEffects.RaceFinished(place == 1,
                    prof != null && bestLap > 0f && (prof.BestLapSeconds <= 0f || bestLap < prof.BestLapSeconds), place);
                bigText.text = place == 1 ? "WIN!" : "FINISH!";
                if (rig) rig.BeginGoalIn(track, 2.5f);   // hold the finish area while we watch the line
            }
            else
            {
                // lap + 1 is the lap just starting, shown against the total.
                RaceMission.LapEffect(lap + 1, track.Laps);
            }
        }

        /// <summary>Warns after about five seconds of driving against the racing line.</summary>
        void WrongWay()
        {
            var rb = player.GetComponent<Rigidbody>();
            Vector3 vel = rb ? rb.linearVelocity : Vector3.zero; vel.y = 0f;
            int n = track.Line.Count;
            // The line direction is taken three vertices ahead, wrapping, which smooths out small
            // kinks in the line.
            Vector3 dir = track.Line[(index + 3) % n] - track.Line[index]; dir.y = 0f;
            // The car counts as going the wrong way when it moves faster than 3 units/s at 120° or
            // more from the line (dot ≤ -0.5).
            bool going = vel.magnitude > 3f && dir.sqrMagnitude > 0.01f && Vector3.Dot(vel.normalized, dir.normalized) <= -0.5f;
            // Any frame in the right direction resets the timer, so only continuous wrong-way
            // driving triggers the warning.
            wrongWay = going ? wrongWay + Time.deltaTime : 0f;
            if (wrongWay > 5f)       // ~5s the wrong way -> warning
            {
                wrongWay = 0f;
                GameEffects.Screen("pvp_wrongway");
                if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_WARNING");
            }
        }

        /// <summary>Continuous progress 0..1 from a standings row.</summary>
        float Progress(Dictionary<string, object> r)
        {
            int n = Mathf.Max(1, track.Line.Count);
            // total is vertices times laps. For n = 200 and 3 laps, lap 1 at idx 50 gives 250 /
            // 600 ≈ 0.42.
            float total = Mathf.Max(1f, (float)n * track.Laps);
            // A finished row is 1 even if it also carries a server "p" value.
            if (MiniJson.B(r, "finished")) return 1f;
            if (r.ContainsKey("p")) return (float)MiniJson.N(r, "p");      // server authority
            return Mathf.Clamp01((MiniJson.I(r, "lap") * n + MiniJson.I(r, "idx")) / total);
        }

        float MyProgress()
        {
            int n = Mathf.Max(1, track.Line.Count);
            if (finishedSent) return 1f;
            // Same formula as Progress, using the local lap and index; a local finish counts as 1.
            return Mathf.Clamp01((lap * n + index) / Mathf.Max(1f, (float)n * track.Laps));
        }

        /// <summary>The live transform for a roster id, whoever is driving it.</summary>
        Transform CarOf(int id, string name)
        {
            // Looks in AI cars, then the local car (not for spectators), then remote cars matched
            // by driver name. Returns null when none is found.
            if (aiCars.TryGetValue(id, out var ai) && ai) return ai.transform;
            if (id == myId && !spectator && player) return player.transform;
            var remotes = S ? S.Remotes : null;
            if (remotes)
                foreach (var rem in remotes.All)
                    if (rem && rem.DriverName == name) return rem.transform;
            return null;
        }

        /// <summary>Every driver in the room, for spectator cameras.</summary>
        List<PvpSpectate.Driver> Drivers()
        {
            // With standings, every row gets server progress, used for both Progress and Fraction.
            // Without them, the roster is listed with progress 0, so the sort keeps roster order.
            var list = new List<PvpSpectate.Driver>();
            if (standings != null)
                foreach (var o in standings.OfType<Dictionary<string, object>>())
                    list.Add(new PvpSpectate.Driver {
                        Name = MiniJson.S(o, "name"), Car = CarOf(MiniJson.I(o, "id"), MiniJson.S(o, "name")),
                        Progress = Progress(o), Fraction = Progress(o),
                        Team = MiniJson.I(o, "team"), Done = MiniJson.B(o, "finished")
                    });
            else
                foreach (var kv in names)
                    list.Add(new PvpSpectate.Driver { Name = kv.Value, Car = CarOf(kv.Key, kv.Value),
                        Team = teams.TryGetValue(kv.Key, out var t) ? t : 0 });
            // Frontrunners first.
            return list.OrderByDescending(d => d.Progress).ToList();
        }

        /// <summary>Team-mode banner numbers from the live standings (both 0 without standings).</summary>
        (int a, int b) TeamPoints()
        {
            int a = 0, b = 0;
            if (standings == null) return (0, 0);
            // Finishers are ordered by time, and the k-th earns n - k points, where n is the
            // standings count. With 4 racers, a team-0 finisher then a team-1 finisher give a = 4
            // and b = 3. Any team other than 0 scores for b.
            var finishers = standings.OfType<Dictionary<string, object>>()
                .Where(o => MiniJson.B(o, "finished")).OrderBy(o => (float)MiniJson.N(o, "time")).ToList();
            int n = standings.Count;
            for (int k = 0; k < finishers.Count; k++)
                if (MiniJson.I(finishers[k], "team") == 0) a += n - k; else b += n - k;
            return (a, b);
        }

        void UpdateHud()
        {
            if (track == null) return;
            // The minimap gets every other car that has a live transform. Team is -1 outside team
            // mode, which the minimap receives for the local car as well.
            if (minimap != null && minimap.IsOpen)
            {
                var others = new List<(Transform t, int team)>();
                foreach (var kv in names)
                {
                    if (kv.Key == myId && !spectator) continue;
                    var tr = CarOf(kv.Key, kv.Value);
                    if (tr) others.Add((tr, team ? (teams.TryGetValue(kv.Key, out var tm) ? tm : 0) : -1));
                }
                minimap.Draw(spectator ? null : player.transform,
                    team && !spectator ? (teams.TryGetValue(myId, out var me) ? me : 0) : -1, others);
            }
            if (hud == null) return;
            // The field size comes from the standings, else the roster, and is at least 1.
            int total = Mathf.Max(1, standings?.Count ?? names.Count);
            // The shown lap is capped at the lap total, so a finished driver does not see lap 4 of
            // 3.
            hud.Set(Place(), total, Mathf.Min(lap + 1, track.Laps), track.Laps, raceTime, bestLap);
            var rows = new List<(string name, int pct, bool me, float p)>();
            if (standings != null)
                foreach (var o in standings.OfType<Dictionary<string, object>>())
                {
                    bool me = MiniJson.I(o, "id") == myId;
                    // The local row uses local progress rather than the server's row, so it does
                    // not lag behind the car.
                    float p = me ? MyProgress() : Progress(o);
                    rows.Add((MiniJson.S(o, "name"), Mathf.RoundToInt(100f * Mathf.Clamp01(p)), me, p));
                }
            else rows.Add((PlayerProfile.Current?.Name ?? "", Mathf.RoundToInt(100f * MyProgress()), true, 0f));
            hud.SetOrder(rows.OrderByDescending(x => x.p).Select(x => (x.name, x.pct, x.me)).ToList());
        }

        static int NearestOnWholeLine(List<Vector3> line, Vector3 p)
        {
            // The first minimum wins ties; an empty line returns 0.
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < line.Count; i++)
            {
                float d = (line[i] - p).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>Local place estimate from progress for the HUD.</summary>
        int Place()
        {
            // With no standings the HUD shows first place.
            if (standings == null) return 1;
            // After the local finish the place it was taken in stands: a rival finishing later
            // doesn't outrank it, and one that finished earlier still does.
            if (finishPlace > 0) return finishPlace;
            // A finished rival counts as 1.5, above any unfinished progress, which is at most 1.
            // Once finishedSent is set (the automation's finish) the local value is 2, so no rival
            // outranks it.
            float mine = finishedSent ? 2f : MyProgress();
            int place = 1;
            foreach (var o in standings.OfType<Dictionary<string, object>>())
            {
                if (MiniJson.I(o, "id") == myId) continue;
                float p = MiniJson.B(o, "finished") ? 1.5f : Progress(o);
                // Only rivals strictly ahead push the place down. Local 0.4 against rivals at 0.5,
                // finished and 0.3 gives place 3.
                if (p > mine) place++;
            }
            return place;
        }

        void Results(Dictionary<string, object> m)
        {
            // Set first so Update stops tracking and a later Abort sends no leave.
            done = true;
            // The recorder gets the same entries as the results sheet, plus whether this was a
            // numbered round.
            if (recorder) recorder.Finish(ToResult(m, track, bestLap, spectator).Entries,
                round > 0, round);
            if (Active == this) Active = null;
            // The player car is handed back before the results sheet opens.
            ReleasePlayer();
            if (spectator)
            {
                PvpSpectate.EndViewing();
                GameEffects.Screen("pvp_raceover");
                // Cleanup is delayed 2.5 s so the race-over effect plays before the race objects
                // go away.
                Invoke(nameof(Cleanup), 2.5f);
                ShowResults(m, track, 0f, true);
                return;
            }
            string me = PlayerProfile.Current?.Name;
            // The own row is found by profile name, skipping AI rows that might share the name.
            var mine = (MiniJson.L(m, "results") ?? new List<object>()).OfType<Dictionary<string, object>>()
                .FirstOrDefault(x => MiniJson.S(x, "name") == me && !MiniJson.B(x, "ai"));
            // No row, or a dnf row, gives place 0, which selects the retire effect, sound and
            // "DNF" text.
            int place = mine != null && !MiniJson.B(mine, "dnf") ? MiniJson.I(mine, "place") : 0;
            if (place == 1) QuestTracker.Notify(QuestEvent.RaceWon);
            else QuestTracker.Notify(QuestEvent.RaceLost);
            var prof = PlayerProfile.Current;
            // The profile best lap is updated only by a timed lap that beats it, or when the
            // profile has none.
            if (prof != null && bestLap > 0f && (prof.BestLapSeconds <= 0f || bestLap < prof.BestLapSeconds))
                prof.BestLapSeconds = bestLap;
            GameEffects.Screen(place > 0 ? "pvp_raceover" : "pvp_retire");
            if (GameEffects.Sounds) AudioLibrary.PlaySfx(place > 0 ? "sfx/SID_PVP_RACE_OVER" : "sfx/SID_PVP_RACE_RETIRE");
            if (bigText) bigText.text = place == 1 ? "WIN!" : place > 0 ? Pvp.Ordinal(place) : "DNF";
            Invoke(nameof(Cleanup), 2.5f);
            ShowResults(m, track, bestLap, false);
        }

        // ===== automation =====
        internal void ForceFinish() { StartCoroutine(FinishSoon()); }

        System.Collections.IEnumerator FinishSoon()
        {
            // Starts the race if the go has not come yet, so progress can be reported.
            if (!running) Go();
            if (gated && gates != null && gates.Usable)
            {
                // Gate mode raises the count one gate every 0.1 s and reports each one. The lap is
                // set at each lap boundary, and finishedSent on the last lap, which stops Drive.
                while (gates.Count < gates.Total && !done)
                {
                    gates.Set(gates.Count + 1);
                    S.Net.Send("race.gate", new Dictionary<string, object> { { "n", gates.Count } });
                    if (gates.Count % track.GatesPerLap == 0)
                    {
                        lap = gates.Laps;
                        if (lap >= track.Laps) finishedSent = true;
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                yield break;
            }
            // Line mode reports each remaining lap every 0.25 s at index 0, flagging the last as
            // finished. LapDone is not called, so finishPlace stays 0.
            for (int l = lap + 1; l <= track.Laps && !done; l++)
            {
                lap = l; half = false;
                bool fin = l >= track.Laps;
                if (fin) finishedSent = true;
                S.Net.Send("race.progress", new Dictionary<string, object>
                    { { "lap", l }, { "idx", 0 }, { "finished", fin } });
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// The public form is the non-immediate leave.
        /// </summary>
        public void Abort() => Abort(false);

        // ===== real match: remote car skins =====
        readonly Dictionary<string, int> rmSlots = new Dictionary<string, int>();   // remote driver name -> real match slot
        readonly List<GameObject> rmSkinned = new List<GameObject>();              // remote cars skinned for the real match

        /// <summary>Skins remote cars that have a real match slot; cars already skinned
        /// carry the component and are skipped.</summary>
        void SkinRemotes()
        {
            // Matches remote cars to slots by driver name; a null name is matched as an empty
            // string.
            var rem = S ? S.Remotes : null;
            if (!rem) return;
            foreach (var r in rem.All)
            {
                if (!r) continue;
                // Only cars that RealMatchSkin.Apply reports as skinned are recorded, so
                // UnskinRemotes removes exactly those.
                if (rmSlots.TryGetValue(r.DriverName ?? "", out var s)
                    && !r.GetComponent<RealMatchSkin>() && RealMatchSkin.Apply(r.gameObject, s))
                    rmSkinned.Add(r.gameObject);
            }
        }

        void UnskinRemotes()
        {
            foreach (var g in rmSkinned) RealMatchSkin.Remove(g);
            rmSkinned.Clear();
            // The slots are cleared as well, so the Update rescan stops until new slots are set.
            rmSlots.Clear();
        }

        void Abort(bool immediate)
        {
            // A leave is sent only while results have not been handled.
            if (!done) SendLeave(immediate);
            PvpWaitRoom.Reset();
            Cleanup();
        }

        void ReleasePlayer()
        {
            // Another race already owns the player.
            if (!player || Active != null && Active != this) return;
            // The override is cleared only if it is still this race's delegate, so one installed
            // later by other code is kept.
            if (player.RespawnOverride == respawnFn) player.RespawnOverride = null;
            player.ExternalControl = false;
            PvpGateEffects.Clear(player);
            if (realMatch || mission > 0)
            {
                // Restore the player's own car stats.
                if (GameFlow.Instance) GameFlow.Instance.ApplyCarStats();
            }
            if (realMatch) RealMatchSkin.Remove(player.gameObject);
            // Cleared so that a second release does not restore stats or remove a skin again.
            realMatch = false; mission = 0;
        }

        /// <summary>Applies a gate ring's effect to the driver named in the event.</summary>
        void OnGateEffect(Dictionary<string, object> m)
        {
            int type = MiniJson.I(m, "type");
            string who = MiniJson.S(m, "name");
            // The local driver's effect applies to their car, with every live AI car and every
            // RemoteCar in the scene passed as other cars. A spectator watching that driver gets
            // only the watched-view effect.
            if (!spectator && who == PlayerProfile.Current?.Name)
                PvpGateEffects.Apply(player, type, aiCars.Values.Where(c => c).Select(c => c.gameObject)
                    .Concat(FindObjectsByType<RemoteCar>(FindObjectsSortMode.None).Select(c => c.gameObject)));
            else if (spectator && PvpSpectate.WatchedName == who) PvpGateEffects.Watched(type);
        }

        void Cleanup()
        {
            // Cancels the delayed Cleanup from Results, so an earlier manual Cleanup does not run
            // twice.
            CancelInvoke();
            if (pathTraffic) Destroy(pathTraffic.gameObject);
            var s = CitySession.Current;
            // The saved ambient traffic cap is restored only if one was recorded (above 0).
            if (s && s.Traffic && prevTraffic > 0) s.Traffic.MaxCars = prevTraffic;
            // Taken before Active is cleared. If another race is already Active, the shared round
            // banner, mission battle, camera, player car and music are left to it.
            bool rehomed = Active != null && Active != this;
            done = true;
            if (Active == this) Active = null;
            foreach (var p in gatePosts) if (p) Destroy(p);
            gatePosts.Clear();
            foreach (var m in gateMaterials) if (m) Destroy(m);
            gateMaterials.Clear();
            foreach (var ai in aiCars.Values) if (ai) Destroy(ai.gameObject);
            aiCars.Clear();
            UnskinRemotes();
            if (hudRoot) Destroy(hudRoot);
            hud?.Close();
            hud = null;
            minimap?.Close();
            minimap = null;
            if (!rehomed)
            {
                PvpHud.HideRound();
                PvpMissionBattle.End();
            }
            if (recorder) Destroy(recorder);
            if (spectator) PvpSpectate.EndViewing();
            if (!rehomed)
            {
                if (rig) rig.Release();
                ReleasePlayer();
                if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            }
            // Unity's null check on this skips destroying a component whose object is already
            // gone.
            if (this) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Runs even if Cleanup was skipped and releases the same resources; lists Cleanup has
            // already emptied make these loops no-ops.
            if (Active == this) Active = null;
            // Never let the race's gate materials outlive it.
            foreach (var m in gateMaterials) if (m) Destroy(m);
            gateMaterials.Clear();
            hud?.Close();
            minimap?.Close();
            foreach (var ai in aiCars.Values) if (ai) Destroy(ai.gameObject);
            UnskinRemotes();
            if (player && player.RespawnOverride == respawnFn) player.RespawnOverride = null;
        }

        /// <summary>Clear lobby state (e.g. signed out).</summary>
        public static void Reset()
        {
            PvpWaitRoom.Reset();
            PvpResults.Close();
            PvpRewardPick.Close(false);
            PvpChat.Reset();
            if (PvpLobby.IsOpen) PvpLobby.Close();
            if (LapTimeBattle.Active) LapTimeBattle.Reset();
            // The championship and the GM's reward pick belong to the account signed out.
            Tournament.Reset();
            PvpTourRewardGm.Reset();
            // Unsubscribes only if Listen subscribed, and clears the flag so a later Listen
            // subscribes again.
            if (listening && S) S.RaceMessage -= OnRaceMessage;
            listening = false;
            // A running race is torn down without sending a leave.
            if (Active) Active.Cleanup();
        }
        /// <summary>
        /// Copied into myId by Setup, so it must be set before a race starts.
        /// </summary>
        static int PlayerIdHint;
        /// <summary>
        /// Guards against subscribing the handler twice.
        /// </summary>
        static bool listening;
        /// <summary>
        /// The latest race.wager message, held until results use it or ShowResults clears it.
        /// </summary>
        static Dictionary<string, object> pendingWager;

        /// <summary>Starts listening for race messages and opens the race lobby.</summary>
        public static void ShowLobby(CitySession session)
        {
            // Needs an active online session and a city session; otherwise nothing is opened or
            // subscribed.
            if (!OnlineSession.Active || !session) return;
            Listen();
            PvpLobby.Open(session);
        }

        internal static void Listen()
        {
            // Repeat calls do nothing while subscribed. The real-match state is requested once per
            // subscription and applied only when the reply is ok.
            if (listening || !S) return;
            listening = true;
            S.RaceMessage += OnRaceMessage;
            S.Net.Request("race.rm", null, r =>
            {
                if (MiniJson.B(r, "ok")) Pvp.SetRealMatch(MiniJson.B(r, "open"), MiniJson.N(r, "endsIn"), MiniJson.N(r, "startsIn"));
            });
        }
        int arena = -1;
        public int Round { get { return round; } }
        int prevTraffic = -1;            // saved ambient-car cap to restore
    }
}
