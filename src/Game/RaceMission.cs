/*
 * Runs one race session as a MonoBehaviour that steps through fly-by, countdown, racing and
 * finished phases each frame, and loads the raceable track list from the game's track table on
 * first use. StartRoom sets up an instance, and Update advances a phase clock, holds every car
 * still before the start, then each frame finds every racer's nearest point on the track line and
 * counts laps either through the player's gate tracker or by line crossings. Finished ranks a
 * finisher and opens the ten-second closing window. EndRace then builds the result, records the
 * replay, pays the player and shows the results screen, while Cleanup, run at once or 2.5 s later,
 * removes AI cars, flags and HUD and hands the car back. Order ranks the racers and feeds the HUD,
 * minimap, spectator view and results alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// A scored race: fly-by -> countdown -> laps against the room's racers,
    /// then a results screen that pays Exp/MITO.
    /// </summary>
    public sealed partial class RaceMission : MonoBehaviour
    {
        /// <summary>
        /// Default for countdownLength; the countdown screen effect is only tried when the
        /// countdown lasts at least 6 s, so the 4 s practice countdown always shows digits.
        /// </summary>
        public const float CountdownSeconds = 6f;

        public const float ReadyUntil = 19.5f;

        /// <summary>
        /// Offer and StartRoom refuse to start anything while this is set; Cleanup and OnDestroy
        /// clear it only if it still points at the instance being torn down.
        /// </summary>
        public static RaceMission Active { get; private set; }

        /// <summary>
        /// StartRoom turns this into the fly-by length by subtracting 6, so the default 22 gives a
        /// 16 s fly-by before the countdown.
        /// </summary>
        public static float IntroSeconds = 22f;

        /// <summary>
        /// Number of AI cars a practice race built by Begin adds around the player.
        /// </summary>
        public int Opponents = 3;
        /// <summary>
        /// Only the initial value of flyBy; StartRoom and Begin both overwrite it.
        /// </summary>
        public const float FlyBySeconds = 3f;
        /// <summary>
        /// Update ends the race once raceTime reaches endAt, which Finished sets to the first
        /// finish time plus this.
        /// </summary>
        public const float TenCount = 10f;          // time left for the others after the first finisher
        /// <summary>
        /// The counter restarts after each warning, so a car that keeps going the wrong way is
        /// warned again every 5 s.
        /// </summary>
        public const float WrongWaySeconds = 5f;    // wrong way for 5 s -> warning

        /// <summary>
        /// Phases only move forward, in this order; Update does nothing once Finished is reached.
        /// </summary>
        private enum Phase { FlyBy, Countdown, Racing, Finished }

        /// <summary>
        /// Per-car race state; Order, the HUD, the minimap, the replay recorder and the results all
        /// read from this list.
        /// </summary>
        private sealed class Racer
        {
            public DriftCar Car;
            public AiDriver Ai;                     // null for the player
            public PvpMember Member;                // null for the player - result rows need team/level
            public string Name;
            /// <summary>
            /// Index of the nearest point on track.Line, kept from frame to frame so the next
            /// search can look near it.
            /// </summary>
            public int Index;
            /// <summary>
            /// Completed laps; a line-counted car can lose one again by crossing the start
            /// backwards.
            /// </summary>
            public int Lap;
            /// <summary>
            /// Set to RunLap * line count + Index: on a 200-point line, lap 1 at point 50 gives
            /// 250.
            /// </summary>
            public float Progress;                  // for standings
            public bool Done;
            /// <summary>
            /// raceTime when the car finished; Order and the results rank finishers by it.
            /// </summary>
            public float FinishTime;
            /// <summary>
            /// raceTime when the current lap began; each lap's time is raceTime minus this.
            /// </summary>
            public float LapStart;
            public float BestLap;
            public bool Half;                       // passed the mid line since last lap
            /// <summary>
            /// Stays 0 until Finished; set to one more than the number of racers already done.
            /// </summary>
            public int Place;                       // finish order
        }

        private RaceTrack track;
        private DriftCar player;
        private readonly List<Racer> racers = new List<Racer>();
        private PvpRoom room;
        /// <summary>
        /// Called with the result once the results screen is closed; stays null for a plain
        /// practice race.
        /// </summary>
        private Action<PvpRaceResult> done;
        /// <summary>
        /// Counts only during the Racing phase, starting from 0 at Go.
        /// </summary>
        private float raceTime;
        /// <summary>
        /// Seconds since the current phase began; also reset when the player finishes so the finish
        /// text stays up for a second.
        /// </summary>
        private float phaseTime;
        /// <summary>
        /// Negative until the first finisher, then the raceTime at which the race ends for everyone
        /// still running.
        /// </summary>
        private float endAt = -1f;
        /// <summary>
        /// Seconds the player has kept driving against the line; reset to 0 on any frame that isn't
        /// wrong-way.
        /// </summary>
        private float wrongWay;
        private Phase phase = Phase.FlyBy;
        private readonly List<GameObject> gates = new List<GameObject>();
        private Text bigText;
        private GameObject hudRoot;
        private PvpHud hud;
        private PvpMinimap minimap;
        private PvpCameraRig rig;
        /// <summary>
        /// Cleanup raises the city traffic limit back to this only when it is above 0 and higher
        /// than the current limit.
        /// </summary>
        private int prevTraffic = -1;
        /// <summary>
        /// True when the countdown screen effect started; the big-text digits are then left blank.
        /// </summary>
        private bool countdownFx;
        private float flyBy = FlyBySeconds;
        private float countdownLength = CountdownSeconds;
        /// <summary>
        /// Makes the switch to the start camera happen only once per fly-by.
        /// </summary>
        private bool startCam;
        private bool spectator;
        private PvpPathTraffic pathTraffic;

        /// <summary>True when this race is only watched.</summary>
        public bool Spectator => spectator;
        public RaceTrack Track => track;
        public PvpRoom Room => room;
        private bool realMatch;
        private bool mission;
        private PvpReplay.Recorder recorder;
        public PvpReplay.Recorder Recorder => recorder;
        /// <summary>
        /// Used for the player's laps only while it reports itself usable; otherwise the player is
        /// counted by the line like everyone else.
        /// </summary>
        private GateTracker myGates;        // our checkpoint pairs
        public GateTracker Gates => myGates;

        // Tracks from pvptrackinfo.xlt: Support=1 rows; type 0 starts a track, 1 sets its end, 2 adds a gate.
        private static List<RaceTrack> tracks;
        /// <summary>
        /// Reads the table row by row, keeping the track opened by the last accepted type-0 row as
        /// the one later end and gate rows attach to. A regular track is kept only when its city
        /// folder has an aipath.nac of at least 20 points; casino tracks without a path are set
        /// aside and given a line from their gates after all rows are read. The city name must be
        /// lower-case to match, since cities are stored lower-cased.
        /// </summary>
        public static List<RaceTrack> TracksFor(string cityName)
        {
            if (tracks == null)
            {
                tracks = new List<RaceTrack>();
                GameFileSystem fs = DriftCityData.Files;
                XltTable r = XltTable.Parse(fs.Read(@"init\pvptrackinfo.xlt"), 2);
                HashSet<string> seen = new HashSet<string>();
                // Each gate end takes its x from the named column and its z from the column right
                // after it.
                int posStart = r.Col("pos_start"), posEnd = r.Col("pos_end");
                PvpGate Gate(string[] f)
                {
                    // A missing column (index -1), a short row or an unparsable field all read as
                    // 0; invariant culture keeps the decimal point fixed whatever the system
                    // locale.
                    float X(int i) => i < 0 || i >= f.Length || !float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? 0f : v;
                    // Gate points keep their table x and z as read and a height of 0; BuildGates
                    // later takes their height from the nearest line point.
                    return new PvpGate(new Vector3(X(posStart), 0, X(posStart + 1)), new Vector3(X(posEnd), 0, X(posEnd + 1)));
                }
                // The track that type 1 and type 2 rows attach to; null means those rows are
                // dropped.
                RaceTrack c = null;
                var casinos = new List<RaceTrack>();
                foreach (var f in r.Rows)
                {
                    // Any unsupported row also detaches the current track, so gate rows after it
                    // are lost until the next accepted type-0 row.
                    if (r.Get(f, "Support", "") != "1") { c = null; continue; }
                    int type = r.GetInt(f, "type", -1);
                    // A type-1 row replaces End, which starts out as the same gate as Start.
                    if (type == 1 && c != null) c.End = Gate(f);
                    else if (type == 2 && c != null) c.Gates.Add(Gate(f));
                    else if (type == 0)
                    {
                        // Cleared first so that a type-0 row rejected below doesn't leave its
                        // gates attaching to the previous track.
                        c = null;
                        string city = r.Get(f, "city", "").Trim().ToLowerInvariant();
                        string code = r.Get(f, "track", "").Trim();
                        if (city == "kononia") city = "koinonia";  // the table spells the city kononia
                        // The city/code key is claimed before the path check, so the first row for
                        // a pair wins even if it is then rejected, and later duplicates are
                        // skipped.
                        if (city.Length == 0 || code.Length == 0 || !seen.Add(city + "/" + code)) continue;
                        // LapCount defaults to 2 and is clamped to 1..5; Recommend has surrounding
                        // quotes and spaces stripped.
                        var t = new RaceTrack
                        {
                            City = city, Track = code,
                            Name = r.Get(f, "name", ""),
                            Laps = Mathf.Clamp(r.GetInt(f, "LapCount", 2), 1, 5),
                            Id = r.GetInt(f, "Id", -1), Ai = r.Get(f, "AI") == "1", New = r.Get(f, "New") == "1",
                            Reverse = r.Get(f, "Reverse") == "1", CityType = r.GetInt(f, "CityType", 1),
                            Recommend = (r.Get(f, "Recommend", "") ?? "").Trim('"', ' '),
                            MinX = r.GetFloat(f, "minx"), MinY = r.GetFloat(f, "miny"),
                            MaxX = r.GetFloat(f, "maxx"), MaxY = r.GetFloat(f, "maxy"),
                        };
                        // Start and End begin as the same gate; a later type-1 row gives the track
                        // a separate end.
                        t.Start = t.End = Gate(f);
                        if (string.IsNullOrEmpty(t.Name)) t.Name = city + " " + code;
                        // The track code is lower-cased in the path but kept as read in the Track
                        // field.
                        string nac = city + "\\" + code.ToLowerInvariant() + "\\aipath.nac";
                        if (!fs.Exists(nac))
                        {
                            // Casino tracks without a path get a line built from their gates below.
                            if (t.CityType == 3 || t.CityType == 4) { casinos.Add(t); c = t; }
                            // Rows that aren't casino types leave c null here, so their gate rows
                            // are ignored.
                            continue;
                        }
                        // Paths under 20 control points are rejected.
                        var line = RacePath.ParseNac(Cp949.Decode(fs.Read(nac)));
                        // A rejected path also leaves c null, so the track's gate rows are
                        // discarded with it.
                        if (line.Count < 20) continue;
                        foreach (var v in line) t.Line.Add(DriftCityData.ToUnity(v));
                        // Cum[i] is the distance along the line from point 0 to point i and Length
                        // the total, with no closing segment from the last point back to the
                        // first: points (0,0,0), (3,0,4), (3,0,10) give Cum 0, 5, 11 and Length
                        // 11.
                        t.Cum.Add(0);
                        for (int i = 1; i < t.Line.Count; i++) { t.Length += Vector3.Distance(t.Line[i - 1], t.Line[i]); t.Cum.Add(t.Length); }
                        tracks.Add(t);
                        c = t;
                    }
                }
                // Runs after every row is read so BuildLine can look at all regular tracks of the
                // same city; a casino track is added only when it succeeds, after all regular
                // tracks.
                foreach (var rt in casinos)
                {
                    if (PvpGates.BuildLine(rt, tracks.Where(x => x.City == rt.City))) tracks.Add(rt);
                }
                Debug.Log($"Drift City: {tracks.Count} raceable tracks");
            }
            // Returns a new list on each call, so callers can change it without touching the
            // cache.
            return tracks.Where(x => x.City == cityName).ToList();
        }

        /// <summary>Opens the race lobby unless another mode is running or the driver is still a rookie.</summary>
        public static void Offer(CitySession session)
        {
            // Returns without any message when another race mode is already running or there is no
            // session.
            if (Active || OnlineRace.Active || ChaseMission.Active || LapTimeBattle.Active || session == null) return;
            // The race lobby is the battle zone, shut to a driver still in the rookie stage.
            string refusal = QuestUnlocks.BattleZoneRefusal(PlayerProfile.Current);
            // A non-null refusal text is shown to the player instead of opening the lobby.
            if (refusal != null) { UiPopup.Message(refusal); return; }
            PvpLobby.Open(session);
        }

        /// <summary>
        /// Upper-cases the first letter and turns underscores into spaces: "old_town" becomes "Old
        /// town"; null or empty gives "Track".
        /// </summary>
        internal static string Pretty(string s) => string.IsNullOrEmpty(s) ? "Track" : char.ToUpperInvariant(s[0]) + s.Substring(1).Replace('_', ' ');

        /// <summary>Starts the race of an established room.</summary>
        public static RaceMission StartRoom(PvpRoom room, CitySession session, Action<PvpRaceResult> done)
        {
            // Returns null, starting nothing, when a race is already active, the room has no
            // track, or the session has no car.
            if (Active || room?.Track == null || session == null || !session.Car) return null;
            var m = new GameObject("Race"); var mission = m.AddComponent<RaceMission>();
            // Clamped at 0 so an IntroSeconds under 6 gives no fly-by instead of a negative one.
            mission.flyBy = Mathf.Max(0, IntroSeconds - 6);
            // A practice room runs as the quick practice race, with the room's callback kept.
            if (room.Practice) { mission.Begin(room.Track, session.Car, session.Traffic, room); mission.done = done; }
            else mission.BeginRoom(room.Track, session.Car, session.Traffic, room, done);
            // Applied to both practice and regular rooms once the race is set up.
            if (room.IsChannelBattle) GameEffects.ChannelRound();
            return mission;
        }

        /// <summary>Practice race against AI opponents with a short countdown.</summary>
        private void Begin(RaceTrack t, DriftCar playerCar, TrafficSystem traffic, PvpRoom given = null)
        {
            // A practice room that seats the player (a championship heat, a lobby practice room)
            // races its own drivers.
            if (given?.Me != null) { flyBy = 0; countdownLength = 4; BeginRoom(t, playerCar, traffic, given, null); return; }
            // With no room seating the player, builds a local practice room that only this race
            // uses.
            var room = new PvpRoom { Title = "Race", Max = 8, Arena = 5, Track = t, Practice = true };
            room.ResetSlots();
            var p = PlayerProfile.Current;
            // The player's member is added with Opponents as the second argument and becomes the
            // room host.
            var me = room.Add(new PvpMember { Id = 1, Name = p?.Name ?? "You", Level = p?.Level ?? 1, Me = true, Ready = true }, Opponents);
            room.HostId = me.Id;
            // Each AI is created at the player's level, or level 1 with no profile.
            for (int i = 0; i < Opponents; i++) room.Add(Pvp.NewAi(room, p?.Level ?? 1), i);
            // With no fly-by the FlyBy phase ends on the first frame, and the start-camera switch
            // in Update is skipped because it requires flyBy above 0.
            flyBy = 0; countdownLength = 4;
            BeginRoom(t, playerCar, traffic, room, null);
        }

        /// AI car with AiDriver, held until the start
        internal static DriftCar SpawnAi(PvpMember m, Vector3 pos, Quaternion rot, RaceTrack t, int realMatchSlot = -1)
        {
            // Car choice order: the real-match car when a slot is given, else the member's own
            // car, else the first player car in the table.
            VehicleInfo info = realMatchSlot >= 0 ? Pvp.RealMatchCar() : null;
            info = info ?? m.Car ?? GameTables.PlayerCars.FirstOrDefault();
            // The second argument is a random integer from 0 to 3, since Random.Range's upper
            // bound is exclusive for ints.
            var car = CarFactory.BuildDrivable(info, UnityEngine.Random.Range(0, 4), pos, rot);
            if (realMatchSlot >= 0) CarPaint.ApplyRealMatch(car.gameObject, info, Pvp.RealMatchLookFor(realMatchSlot));
            car.name = "AI " + m.Name;
            var g = ShopData.Grade(info, 0);
            // Stats come from grade 0 of the chosen car; with no grade data the car keeps its
            // built stats.
            if (g != null) car.ApplyStats(g.Accel, g.Speed, g.Crash, g.Boost);
            // The car is driven by the AiDriver, not player input, and Hold keeps it still until
            // Go releases every AI.
            car.ExternalControl = true;
            var ai = car.gameObject.AddComponent<AiDriver>();
            car.gameObject.AddComponent<CarEffects>();
            ai.Line = t.Line; ai.Skill = m.Skill; ai.Hold = true;
            return car;
        }

        /// <summary>
        /// Places grid slots in pairs behind line point 0, facing along the line: slot 0 sits 8 m
        /// back on the left, slot 1 8 m back on the right, slot 4 8 + 2 * 9 = 26 m back on the
        /// left.
        /// </summary>
        internal static Vector3 GridSlot(RaceTrack t, int slot)
        {
            var start = t.Line[0];
            // Direction from point 0 to point 3, or to the last point on shorter lines, flattened
            // to the ground plane.
            var fwd = (t.Line[Mathf.Min(3, t.Line.Count - 1)] - start); fwd.y = 0;
            // Falls back to world forward when the first points coincide, so Normalize never works
            // on a zero vector.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // Cross(up, forward) points to the car's right, so even slots sit 2.6 m to its left
            // and odd slots 2.6 m to its right.
            var right = Vector3.Cross(Vector3.up, fwd);
            return start - fwd * (8f + (slot / 2) * 9f) + right * (slot % 2 == 0 ? -2.6f : 2.6f);
        }

        /// <summary>Drop to the road below the given point.</summary>
        internal static Vector3 Ground(Vector3 p)
        {
            // Casts from 30 m above the point over 80 m, so a road up to 50 m below it is found;
            // the car is then set 0.8 m above the hit.
            if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var hit, 80f))
                return hit.point + Vector3.up * 0.8f;
            return p + Vector3.up;   // no road collider below
        }

        /// <summary>Moves a car and clears its velocity.</summary>
        internal static void Teleport(DriftCar car, Vector3 pos, Quaternion rot)
        {
            // Sets the Rigidbody pose as well as the transform so physics doesn't move the car
            // back on the next step; the car needs a Rigidbody.
            var rb = car.GetComponent<Rigidbody>();
            rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
            car.transform.SetPositionAndRotation(pos, rot);
            rb.position = pos; rb.rotation = rot;
        }

        /// <summary>
        /// Creates colour-tinted, collider-free cylinders as flags, keeping them in gates so
        /// Cleanup can destroy them; a room flagged NoGate gets none.
        /// </summary>
        private void BuildGates()
        {
            if (room != null && room.NoGate) return;
            var shader = Shader.Find("Sprites/Default");
            // Flags at both ends of every gate, the goal last and larger.
            if (track.Gates.Count > 0)
            {
                int n = 0;
                // End is appended after the gates so the goal comes last; n is its index, and goal
                // is true only when n equals the gate count.
                foreach (var g in track.Gates.Concat(new[] { track.End }))
                {
                    bool goal = n++ == track.Gates.Count;
                    foreach (var p in new[] { g.A, g.B })
                    {
                        var flag = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(flag.GetComponent<Collider>());
                        // Gate points are stored at height 0, so the flag's height starts from the
                        // nearest line point's height before being grounded.
                        var ground = PvpGates.GroundNear(new Vector3(p.x, NearestY(p), p.z));
                        flag.transform.position = ground + Vector3.up * 5f;
                        flag.transform.localScale = new Vector3(goal ? 1.6f : 1f, 6, goal ? 1.6f : 1);
                        flag.GetComponent<Renderer>().sharedMaterial = OwnedAssets.Track(flag, new Material(shader) { color = goal ? new Color(1f, 0.85f, 0.10f, 0.5f) : new Color(0.2f, 0.8f, 1, 0.35f) });
                        gates.Add(flag);
                    }
                }
                return;
            }
            // No gates: markers every 150 m along the line.
            float run = 0;
            // Walks the line adding up segment lengths and places a flag once 150 m have built up
            // since the last one; with points 60 m apart, flags go on points 0, 3, 6 and so on.
            for (int i = 0; i < track.Line.Count; i++)
            {
                if (i > 0) run += Vector3.Distance(track.Line[i - 1], track.Line[i]);
                if (i != 0 && run < 150) continue;
                run = 0;
                var flag = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(flag.GetComponent<Collider>());
                flag.transform.position = track.Line[i] + Vector3.up * 6;
                // The first flag, on point 0, is the larger yellow start marker.
                flag.transform.localScale = new Vector3(i == 0 ? 2.5f : 1.2f, 6, i == 0 ? 2.5f : 1.2f);
                flag.GetComponent<Renderer>().sharedMaterial = OwnedAssets.Track(flag, new Material(shader) { color = i == 0 ? new Color(1, 0.85f, 0.1f, 0.5f) : new Color(0.2f, 0.8f, 1, 0.35f) });
                gates.Add(flag);
            }
        }

        /// <summary>
        /// Compares only horizontal distance and returns the height of the closest line point, or
        /// p's own height when the line is empty.
        /// </summary>
        private float NearestY(Vector3 p)
        {
            float best = float.MaxValue, keep = p.y;
            foreach (var v in track.Line) { float d = (v.x - p.x) * (v.x - p.x) + (v.z - p.z) * (v.z - p.z); if (d < best) { best = d; keep = v.y; } }
            return keep;
        }

        /// <summary>
        /// A spectator gets the spectate view instead of the driving HUD, so hud stays null and
        /// UpdateHud only draws the minimap.
        /// </summary>
        private void BuildHud()
        {
            var ui = UiManager.Instance;
            hudRoot = NuiView.NewRect("Race HUD", ui.Root).gameObject;
            NuiView.Stretch((RectTransform)hudRoot.transform);
            bigText = Label(hudRoot.transform, new Vector2(0, 0), new Vector2(1024, 200), 96, TextAnchor.MiddleCenter, true);
            minimap = PvpMinimap.Open(track);
            if (spectator)
            {
                // The first callback both ends this race and leaves the waiting room; the second
                // tells the view whether the race is running.
                PvpSpectate.BeginViewing(room, track, Drivers, TeamPoints, () => { Abort(); PvpWaitRoom.Quit(); }, () => phase == Phase.Racing);
                PvpGhost.BeginRace(false);
                return;
            }
            hud = PvpHud.Open();
        }

        /// <summary>
        /// Racers whose car is gone are skipped, so Place counts only drivers still shown. Fraction
        /// is Progress over line points times laps: a 200-point line over 3 laps at Progress 300
        /// gives 0.5, and a finisher always 1.
        /// </summary>
        private System.Collections.Generic.List<PvpSpectate.Driver> Drivers() => Order().Where(r => r.Car).Select((r, i) => new PvpSpectate.Driver
        {
            Name = r.Name, Car = r.Car.transform, Progress = r.Progress, Team = r.Member?.Team ?? 0, Done = r.Done, Place = i + 1,
            Fraction = r.Done ? 1 : Mathf.Clamp01(r.Progress / Mathf.Max(1f, track.Line.Count * track.Laps)),
        }).ToList();

        // Team points: n - place + 1 for every finisher
        private (int, int) TeamPoints()
        {
            // Team 0 collects for side A and every other team number for side B; with 4 racers,
            // first place scores 4 points and fourth scores 1.
            int n = racers.Count, a = 0, b = 0;
            foreach (var x in racers.Where(x => x.Done && x.Place > 0))
                if ((x.Member?.Team ?? 0) == 0) a += n - x.Place + 1; else b += n - x.Place + 1;
            return (a, b);
        }

        /// <summary>
        /// A bold yellow text with a black outline that ignores raycasts; centered anchors it to
        /// the middle of the parent instead of its default anchor.
        /// </summary>
        private static Text Label(Transform parent, Vector2 pos, Vector2 size, int fontSize, TextAnchor anchor, bool centered = false)
        {
            var t = NuiView.NewRect("text", parent);
            if (centered) { t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f); t.pivot = new Vector2(0.5f, 0.5f); }
            t.anchoredPosition = pos; t.sizeDelta = size;
            var txt = t.gameObject.AddComponent<Text>();
            txt.font = UiAssets.Font("Verdana " + fontSize, out _, out _);
            txt.fontSize = fontSize; txt.fontStyle = FontStyle.Bold; txt.alignment = anchor;
            txt.raycastTarget = false;
            txt.color = new Color(1f, 0.85f, 0.2f);
            var sh = t.gameObject.AddComponent<Outline>();
            sh.effectColor = Color.black; sh.effectDistance = new Vector2(2, -2);
            return txt;
        }

        /// <summary>
        /// Treats the first racer as the player's; a spectator has no racer of its own, so this is
        /// null then.
        /// </summary>
        private Racer Me
        {
            get { return spectator || racers.Count == 0 ? null : racers[0]; }
        }

        /// <summary>
        /// Before the start, cars are held and the phase clock is run down; while racing, each
        /// car's lap and progress are updated from its nearest line point, then the wrong-way
        /// check, HUD and end conditions run.
        /// </summary>
        private void Update()
        {
            if (phase == Phase.Finished) return;
            // Losing the player's car aborts the race outright, without results or payout.
            if (!player) { Abort(); return; }
            hud?.Tick();
            phaseTime += Time.deltaTime;
            if (phase == Phase.FlyBy || phase == Phase.Countdown)
            {
                // Halves each car's velocity every frame so cars settle on the grid and don't roll
                // forward before Go.
                foreach (var r in racers) if (r.Car) { var rb = r.Car.GetComponent<Rigidbody>(); rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, Vector3.zero, 0.5f); }
                if (!player.ExternalControl) player.ExternalControl = true;
                if (phase == Phase.FlyBy)
                {
                    // Switch to the start camera shortly before the countdown
                    if (!startCam && flyBy > 0 && flyBy - phaseTime <= 13.5f)
                    {
                        startCam = true;
                        // With the default 16 s fly-by this fires 2.5 s in. If the start camera
                        // can't begin, the ready view is used instead unless it is already
                        // showing.
                        if (rig && !rig.BeginStart(track) && rig.Current != PvpCameraRig.Mode.Ready) rig.BeginReady(track, room.Members.Count);
                    }
                    if (phaseTime >= flyBy) StartCountdown();
                }
                else
                {
                    // With a 6 s countdown the first 3 seconds stay blank, then ceil gives 3, 2,
                    // 1: 2.4 s left shows "3". Go runs on the same frame the time reaches 0.
                    float left = countdownLength - phaseTime;
                    // with the countdown screen effect shown, no digits
                    if (!countdownFx) bigText.text = left > 3f ? "" : left > 0 ? Mathf.CeilToInt(left).ToString() : "GO!";
                    if (left <= 0) Go();
                }
                UpdateHud();
                return;
            }
            // Clears the GO! or finish text one second after phaseTime was last reset.
            if (bigText.text.Length > 0 && phaseTime > 1f) bigText.text = "";
            raceTime += Time.deltaTime;
            int len = track.Line.Count;
            foreach (var r in racers)
            {
                if (r.Done || !r.Car) continue;
                // The search starts from the car's last index so it normally looks only a short
                // way around it.
                int near = Nearest(r.Car.transform.position, r.Index, len);
                // the player counts laps through the gates when they are usable, everyone else by the line
                if (r.Car == player && myGates != null && myGates.Usable)
                {
                    bool advanced = myGates.Update(player.transform.position);
                    // Gate effects fire only for gates that don't close a lap, and only in ranked
                    // rooms that use gates.
                    if (advanced && myGates.Count % track.GatesPerLap != 0 && room != null && !room.NoGate && !room.Practice)
                        PvpGateEffects.OnGate(player, Order().IndexOf(r) + 1, racers.Count, room.Team, racers.Where(x => x.Car && x.Car != player).Select(x => x.Car.gameObject));
                    // A lap closes when the gate count reaches a multiple of the gates per lap,
                    // and the tracker's own lap count is taken as-is.
                    if (advanced && myGates.Count % track.GatesPerLap == 0)
                    {
                        r.Lap = myGates.Laps;
                        float lt = raceTime - r.LapStart; r.LapStart = raceTime;
                        if (r.BestLap <= 0 || lt < r.BestLap) r.BestLap = lt;
                        if (r.Lap >= track.Laps) Finished(r);
                        else LapEffect(r.Lap + 1, track.Laps);
                    }
                    // Half marks the middle passed here too, so RunLap knows the car has left the grid.
                    if (near > len * 0.4f && near < len * 0.6f) r.Half = true;
                    // Progress on the player's gate-counted path still comes from the line, so
                    // standings compare every car the same way.
                    r.Index = near; r.Progress = RunLap(r, len) * len + r.Index;
                }
                else
                {
                    // Half is set only while the car is in the middle 40-60% of the line, which
                    // keeps a car that just backs over the start from counting a lap.
                    if (near > len * 0.4f && near < len * 0.6f) r.Half = true;
                    // A lap counts when the car jumps from the last 20% of the line to the first
                    // 20% with Half set: on a 200-point line, from point 170 to point 10.
                    if (r.Index > len * 0.8f && near < len * 0.2f && r.Half)
                    {
                        r.Half = false; r.Lap++;
                        float lt = raceTime - r.LapStart; r.LapStart = raceTime;
                        if (r.BestLap <= 0 || lt < r.BestLap) r.BestLap = lt;
                        if (r.Lap >= track.Laps) Finished(r);
                        else if (r.Car == player) LapEffect(r.Lap + 1, track.Laps);
                    }
                    else if (r.Index < len * 0.2f && near > len * 0.8f && r.Lap > 0)
                    { r.Lap--; r.Half = true; }
                    // Index is updated after the crossing checks, since those compare the previous
                    // index with the new one.
                    r.Index = near; r.Progress = RunLap(r, len) * len + r.Index;
                }
            }
            WrongWay();
            UpdateHud();
            // Everyone done, the ten-count after the first finisher ran out, or the 12-minute cap passed.
            if (racers.All(r => r.Done || !r.Car) || (endAt > 0 && raceTime >= endAt) || raceTime > 720f) EndRace();
        }

        /// <summary>
        /// Starts the Countdown phase; a spectator's camera begins watching the current leader.
        /// </summary>
        private void StartCountdown()
        {
            phase = Phase.Countdown; phaseTime = 0;
            if (rig) rig.Release();
            if (spectator && rig) { var d = Drivers(); rig.BeginWatch(d.Count > 0 ? d[0].Car : null, track); }

            countdownFx = countdownLength >= 6 && GameEffects.Screen("pvp_countdownstart");
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_START");
        }

        /// <summary>
        /// lapNow is the lap about to start: with 3 laps, finishing lap 1 passes 2 and shows the
        /// lap-2 screen, and finishing lap 2 passes 3 and shows the final-lap screen. Laps 2 to 7
        /// have their own screens.
        /// </summary>
        internal static void LapEffect(int lapNow, int laps)
        {
            if (lapNow >= laps) { GameEffects.Screen("pvp_finallap"); if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_FINAL"); }
            else if (lapNow >= 2 && lapNow <= 7) { GameEffects.Screen("pvp_lap" + lapNow); if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_LAPS"); }
        }

        /// <summary>
        /// Gives control to the player, releases the AI and starts the replay recorder; LapStart is
        /// set to 0 because raceTime starts from 0 here.
        /// </summary>
        private void Go()
        {
            phase = Phase.Racing; phaseTime = 0;
            bigText.text = countdownFx || spectator ? "" : "GO!";
            if (!spectator) player.ExternalControl = false;
            foreach (var r in racers) { r.LapStart = 0; if (r.Ai) r.Ai.Hold = false; }
            if (room.Mission > 0) PvpMissionBattle.Begin(track, room.Mission, room.Id, spectator ? null : player);
            var owned = PlayerProfile.Current?.Car;
            // The recorder reads the racers through this delegate: the player's entry uses the
            // profile car's index and colour, the others their member car index and slot modulo 4.
            recorder = PvpReplay.Recorder.Begin(gameObject, track, room.Title, room.Team, track.Laps, () => racers.Select(r =>
                (r.Name, r.Member?.Team ?? 0, r.Car == player && !spectator ? owned?.VehicleIndex ?? -1 : r.Member?.Car?.Index ?? -1, (r.Car == player && !spectator ? owned?.Color ?? 0 : (r.Member?.Slot ?? 0) % 4), r.Ai != null, r.Car ? r.Car.transform : null)));
        }

        /// <summary>
        /// Can run several times in one frame; each call counts the racers already done, so places
        /// follow call order.
        /// </summary>
        private void Finished(Racer r)
        {
            r.Done = true;
            r.FinishTime = raceTime;
            r.Place = racers.Count(x => x.Done && x != r) + 1;
            if (r.Ai) r.Ai.Hold = true;
            if (endAt < 0)
            {
                endAt = raceTime + TenCount;
                // The ten-count screen and sound play only when the player is still racing.
                if (racers.Any(x => !x.Done && x.Car == player))
                {
                    GameEffects.Screen("pvp_tencount");
                    if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_COUNT");
                }
            }
            if (r.Car == player)
            {
                var prof = PlayerProfile.Current;
                // Reports a personal best when this race's best lap beats the saved one or none is
                // saved yet.
                GameEffects.RaceFinished(r.Place == 1, prof != null && r.BestLap > 0 && (prof.BestLapSeconds <= 0 || r.BestLap < prof.BestLapSeconds), r.Place);
                bigText.text = r.Place == 1 ? "WIN!" : Pvp.Ordinal(r.Place);
                // Resets the phase clock so the WIN!/place text stays up for one second.
                phaseTime = 0;
                if (rig) rig.BeginGoalIn(track, 2.5f);
            }
            else { hud?.GoalIn(r.Place, r.Name);
                // a watched racer's top three finishes move the camera to the goal
                if ((spectator || (Me != null && Me.Done)) && rig && r.Place <= 3) rig.BeginGoalIn(track, 2);
            }
        }

        /// <summary>
        /// Warns when the player has driven against the line direction for more than
        /// WrongWaySeconds; slow cars, under 3 units per second, never count.
        /// </summary>
        private void WrongWay()
        {
            var me = Me;
            if (me == null || me.Done || !player) return;
            var rb = player.GetComponent<Rigidbody>();
            var v = rb ? rb.linearVelocity : Vector3.zero; v.y = 0;
            int n = track.Line.Count;
            // The line direction is taken three points ahead of the player's index, wrapping at
            // the end of the line.
            var runsLine = track.Line[(me.Index + 3) % n] - track.Line[me.Index]; runsLine.y = 0;
            // A dot product of -0.5 or less means the car heads more than 120 degrees away from
            // the line direction.
            bool wrong = v.magnitude > 3f && runsLine.sqrMagnitude > 0.01f && Vector3.Dot(v.normalized, runsLine.normalized) <= -0.5f;
            wrongWay = wrong ? wrongWay + Time.deltaTime : 0f;
            if (wrongWay > WrongWaySeconds)
            {
                wrongWay = 0;
                GameEffects.Screen("pvp_wrongway"); if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_WARNING");
            }
        }

        /// <summary>
        /// A finisher's key, 1e9 minus its finish time, is always above any runner's Progress, so
        /// finishers lead and an earlier finish ranks higher. The key is a double: a float's step
        /// at 1e9 is 64, which made finishes within a minute tie.
        /// </summary>
        private List<Racer> Order() => racers.OrderByDescending(r => r.Done ? 1e9 - r.FinishTime : r.Progress).ToList();

        /// <summary>
        /// The lap the progress counts from. The grid stands behind the start line, on the line's
        /// last points, so a car that hasn't crossed it yet (lap 0, short of the middle, in the
        /// last 20%) has the whole race still ahead: lap -1, not a lap nearly run.
        /// </summary>
        private static int RunLap(Racer r, int len) => r.Lap == 0 && !r.Half && r.Index > len * 0.8f ? -1 : r.Lap;

        /// <summary>
        /// The minimap draws the player's car and team only when there is a player racer and the
        /// room is a team room; the HUD shows the lap in progress, capped at the lap count, and
        /// each racer's share of the race, 100 once done.
        /// </summary>
        private void UpdateHud()
        {
            if (minimap != null && minimap.IsOpen)
                minimap.Draw(Me != null ? player.transform : null, Me != null && room.Team ? Me.Member?.Team ?? 0 : -1,
                    racers.Where(r => r != Me && r.Car).Select(r => (r.Car.transform, r.Member?.Team ?? -1)).ToList());
            if (hud == null || Me == null) return;
            var order = Order();
            var me = Me;
            int place = order.IndexOf(me) + 1;
            hud.Set(place, racers.Count, Mathf.Min(me.Lap + 1, track.Laps), track.Laps, raceTime, me.BestLap);
            int n = track.Line.Count;
            hud.SetOrder(order.Select(r => (r.Name, r.Done ? 100 : Mathf.RoundToInt(100f * Mathf.Clamp01(r.Progress / Mathf.Max(1f, n * track.Laps))), r.Car == player)).ToList());
        }

        /// <summary>
        /// Thin wrapper over NearestOnLine for this race's track; the last argument isn't used.
        /// </summary>
        private int Nearest(Vector3 p, int from, int n) => NearestOnLine(track.Line, p, from);

        /// <summary>
        /// When the point at the previous index is within 80 m of p (6400 is 80 squared), searches
        /// only from 12 points behind to 40 ahead, wrapping around the line; otherwise searches the
        /// whole line. Negative from values wrap as well.
        /// </summary>
        internal static int NearestOnLine(List<Vector3> line, Vector3 p, int from)
        {
            int n = line.Count;
            // The double modulo maps any from, including negatives, into 0..n-1.
            if ((line[((from % n) + n) % n] - p).sqrMagnitude > 6400f)
            {
                int found = 0; float b = float.MaxValue;
                for (int i = 0; i < n; i++) { float d = (line[i] - p).sqrMagnitude; if (d < b) { b = d; found = i; } }
                return found;
            }
            int best = from; float bestD = float.MaxValue;
            for (int i = -12; i <= 40; i++)
            {
                int c = ((from + i) % n + n) % n;
                float d = (line[c] - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Metres a racer still had to drive, used as a retiree's distance short of the finish:
        /// with Length 1000 over 2 laps, on lap 1 at Cum 300 it gives 2000 - 1300 = 700. It is 0
        /// when Cum and Line differ in size.
        /// </summary>
        private float Remaining(Racer r) => track.Cum.Count == track.Line.Count
            ? Mathf.Max(0, track.Laps * track.Length - (RunLap(r, track.Line.Count) * track.Length + track.Cum[Mathf.Clamp(r.Index, 0, track.Cum.Count - 1)]))
            : 0;

        /// <summary>Ends the race at once for inspection - the player takes
        /// the given place, everyone else splits the rest.</summary>
        internal void ForceFinish(int playerPlace)
        {
            // Starts the race first if it hasn't begun, so the finish runs with the player freed
            // and the recorder running.
            if (phase == Phase.Finished) return;
            if (phase != Phase.Racing) Go();
            // Raises the clock to at least the time needed at 40 units per second over the whole
            // race, so forced times aren't implausibly short.
            raceTime = Mathf.Max(raceTime, track.Length * track.Laps / 40f);
            var rest = racers.Where(r => r.Car != player || spectator).ToList();
            // Finishing times are spread 1.5 s apart by place, and the best lap is the average lap
            // time.
            void Finish(Racer r, int pl) { r.Done = true; r.Place = pl; r.Lap = track.Laps; r.FinishTime = raceTime + pl * 1.5f; r.BestLap = r.FinishTime / track.Laps; }
            int place = 1;
            // Other racers take places in list order, with the player slotted in when the count
            // reaches playerPlace: playerPlace 2 with three opponents gives opponent, player,
            // opponent, opponent.
            foreach (var r in rest) { if (!spectator && place == playerPlace) Finish(racers[0], place++); Finish(r, place++); }
            // A playerPlace past the field leaves the player last.
            if (!spectator && !racers[0].Done) Finish(racers[0], place);
            EndRace();
        }

        /// <summary>
        /// Runs once per race; the steps run in order: result, replay, quest notice, payout,
        /// cleanup timer, then the reward pick or results screen.
        /// </summary>
        private void EndRace()
        {
            if (phase == Phase.Finished) return;
            phase = Phase.Finished;
            foreach (var r in racers) { if (r.Ai) r.Ai.Hold = true; }
            if (player && !spectator) player.ExternalControl = false;
            var me = Me; bool dnf = me != null && !me.Done;
            // The retire screen plays when the player's racer isn't done; a spectator always gets
            // the race-over screen.
            GameEffects.Screen(dnf ? "pvp_retire" : "pvp_raceover");
            if (GameEffects.Sounds) AudioLibrary.PlaySfx(dnf ? "sfx/SID_PVP_RACE_RETIRE" : "sfx/SID_PVP_RACE_OVER");
            var res = BuildResult();
            if (recorder) recorder.Finish(res.Entries, room.IsChannelBattle && !spectator, 0, room.CrewA, room.CrewB);
            var mine = res.Mine; if (mine != null) QuestTracker.Notify(mine.Place == 1 ? QuestEvent.RaceWon : QuestEvent.RaceFinished);
            PayOut(res);
            var flow = GameFlow.Instance;
            // The cleanup timer runs on GameFlow because Cleanup destroys this object; without
            // GameFlow cleanup happens at once.
            if (flow) flow.StartCoroutine(EndAfter(2.5f));
            else Cleanup();
            // The callback is copied into a local so the results closure doesn't depend on this
            // component, which Cleanup destroys.
            var cb = done;
            void Show() => PvpResults.Show(res, () => cb?.Invoke(res));
            if (res.Pick)
            {
                // The reward pick is shown first and opens the results screen when it closes.
                PvpRewardPick.Open(room.Arena, racers.Where(r => r.Ai).Select(r => r.Name), Show);
                return;
            }
            Show();
        }

        /// <summary>
        /// Pick is allowed only for a watched-by-no-one, non-practice, no-wager race in arena 0..4
        /// with at least two racers and a callback to report to.
        /// </summary>
        private PvpRaceResult BuildResult()
        {
            int n = racers.Count;
            var res = new PvpRaceResult
            {
                Track = track, TrackName = Pvp.TrackName(track), Team = room.Team, BestLap = Me?.BestLap ?? 0,
                Wager = room.Wager, Arena = room.Arena, Spectator = spectator,
                Pick = !spectator && !room.Practice && room.Wager == 0 && room.Arena >= 0 && room.Arena <= 4 && n >= 2 && done != null,
            };
            // Finished racers rank first, by finish time
            foreach (var r in Order().Where(x => x.Done).OrderBy(x => x.FinishTime)) { Line(r, res.Entries.Count + 1); }
            // Retired racers rank after the finishers, by how far they got.
            foreach (var r in Order().Where(x => !x.Done)) Line(r, 0);
            // A retiree gets time 0 and the distance still left; a finisher gets its time and 0 m.
            void Line(Racer r, int pl) => res.Entries.Add(new PvpResultEntry
            {
                Name = r.Name, Level = r.Member?.Level ?? 1, Place = pl, Time = r.Done ? r.FinishTime : 0,
                Me = !spectator && r.Car == player, Ai = r.Ai != null, Team = r.Member?.Team ?? 0,
                DnfMeters = r.Done ? 0 : Remaining(r),
            });
            if (room.Team)
            {
                // n - place + 1 points per finisher
                foreach (var e in res.Entries) { e.Points = e.Place > 0 ? n - e.Place + 1 : 0; if (e.Team == 0) res.TeamA += e.Points; else res.TeamB += e.Points; }
                // Winner 0 is team A, 1 team B, 2 a tie.
                res.Winner = res.TeamA > res.TeamB ? 0 : res.TeamB > res.TeamA ? 1 : 2;
            }
            // Ladder points count only when the player takes part and at least one other racer is
            // present.
            bool counts = !spectator && Pvp.LadderCounts(room, n) && racers.Count(r => r.Car != player) > 0;
            foreach (var e in res.Entries) { e.LadderShown = counts; e.Ladder = counts ? Pvp.LadderDelta(e.Place, n) : 0; }
            return res;
        }

        /// <summary>Settles the wager, ladder points and the Exp/MITO reward for the player.</summary>
        private void PayOut(PvpRaceResult res)
        {
            // Nothing is paid when there is no profile, the player has no entry, or fewer than two
            // racers ran.
            var p = PlayerProfile.Current; var mine = res.Mine;
            if (p == null || mine == null || racers.Count < 2) return;
            if (res.Wager > 0)
            {
                int total = Pvp.WagerFee(res.Wager);
                var pay = PvpWager.Payouts(res.Entries.Select(e => (e.Name, e.Place, e.Team)).ToList(), total, res.Team, res.Winner);
                // Each entry's wager change is its payout minus the fee; an entry with no payout
                // loses the whole fee.
                foreach (var e in res.Entries) e.WagerDelta = pay.TryGetValue(e.Name, out var g) ? g - total : -total;
                // The player's MITO never drops below 0 from a wager loss.
                p.Mito = Math.Max(0, p.Mito + mine.WagerDelta);
                foreach (var e in res.Entries) e.WagerMito = e.Me ? p.Mito : 0;
                p.Save();
                PvpWager.ChatLines(res);
            }
            // In a team race the winning side and both sides on a tie are paid as first place and
            // the losing side as third; otherwise the player's place is used, and a retiree's
            // place 0 becomes the number of racers.
            int paid = res.Team ? (mine.Team == res.Winner || res.Winner == 2 ? 1 : 3) : mine.Place;
            if (paid <= 0) paid = racers.Count;
            if (mine.LadderShown)
            {
                p.LadderPoints = Mathf.Max(0, p.LadderPoints + mine.Ladder);
                p.PvpRaces++; if (mine.Place == 1) p.PvpWins++;
            }
            // Reads the first racer's best lap, which is the player's in a non-spectator race.
            float bestLap = racers[0].BestLap;
            // The place reported with the reward is clamped to 1..8.
            var data = new Dictionary<string, object> { ["place"] = Mathf.Clamp(paid, 1, 8), ["bestLap"] = (double)bestLap, ["city"] = track.City, ["arena"] = room.Arena };
            int arena = room.Arena;
            // The first delegate applies Exp, MITO and the race statistics to the profile; the
            // second copies the returned reward onto the player's result row and refreshes the
            // results screen, doing nothing when the reward failed.
            Progress.Reward("race", data, () =>
            {
                var (e, m) = Pvp.Reward(p.Level, paid, arena);
                int was = p.Level; p.AddExp(e); p.Mito += m; p.RacesEntered++;
                if (paid == 1) p.RacesWon++;
                if (bestLap > 0 && (p.BestLapSeconds <= 0 || bestLap < p.BestLapSeconds)) p.BestLapSeconds = bestLap;
                return new Progress.Result { Ok = true, Exp = e, Mito = m, LevelUps = p.Level - was };
            }, r => { if (!r.Ok) return; mine.Exp = r.Exp; mine.Mito = r.Mito; mine.LevelUp = r.LevelUps > 0; mine.Bonus = Pvp.BonusFlags(p); mine.Tree = Pvp.TreeStage(); PvpResults.Refresh(); });
        }

        /// <summary>
        /// Checks the component still exists, since Abort may have destroyed it while waiting.
        /// </summary>
        private IEnumerator EndAfter(float seconds) { yield return new WaitForSeconds(seconds); if (this) Cleanup(); }

        /// <summary>
        /// Stops the race with no result, payout or callback.
        /// </summary>
        public void Abort() { phase = Phase.Finished; Cleanup(); }

        /// <summary>
        /// Destroys only AI cars, leaving the player's car in the city with control and its respawn
        /// override cleared; rerunning car stats and removing the skin undo real-match and mission
        /// changes.
        /// </summary>
        private void Cleanup()
        {
            if (pathTraffic) Destroy(pathTraffic.gameObject);
            BattleQuickSlots.InLowerHalf = null;
            if (Active == this) Active = null;
            foreach (var r in racers) if (r.Ai && r.Car) Destroy(r.Car.gameObject);
            foreach (var g in gates) if (g) Destroy(g);
            if (hudRoot) Destroy(hudRoot);
            hud?.Close(); hud = null; minimap?.Close(); minimap = null;
            if (spectator) PvpSpectate.EndViewing();
            if (rig) rig.Release();
            PvpMissionBattle.End();
            var session = CitySession.Current;
            if (player)
            {
                PvpGateEffects.Clear(player);
                player.ExternalControl = false; player.RespawnOverride = null;
                if ((realMatch || mission) && GameFlow.Instance) GameFlow.Instance.ApplyCarStats();
                RealMatchSkin.Remove(player.gameObject);
            }
            realMatch = mission = false;
            // Raises the traffic limit back only if the race lowered it below the saved value.
            if (session && session.Traffic && prevTraffic > 0 && session.Traffic.MaxCars < prevTraffic) session.Traffic.MaxCars = prevTraffic;
            if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            Destroy(gameObject);
        }

        /// <summary>
        /// Repeats the release steps so destroying this object without Cleanup still frees the HUD,
        /// camera and mission state; Cleanup's own Destroy leads here too.
        /// </summary>
        private void OnDestroy()
        {
            if (Active == this) Active = null;
            hud?.Close(); minimap?.Close(); if (rig) rig.Release();
            if (realMatch || mission) { if (player && GameFlow.Instance) GameFlow.Instance.ApplyCarStats(); }
            if (realMatch && player) RealMatchSkin.Remove(player.gameObject);
            PvpMissionBattle.End();
        }

        /// <summary>True when the player runs in the lower half of the standings.</summary>
        private bool InLowerHalf()
        {
            // With 5 racers, count/2 is 2, so third place and below count as the lower half; with
            // 4, third and fourth do. A player not in the list gives false.
            var order = Order();
            int i = order.FindIndex(r => r.Car == player);
            return i >= 0 && i + 1 > order.Count / 2;
        }

        /// <summary>Respawn on the line at the player's last position, facing the race direction.</summary>
        private (Vector3, Quaternion)? RespawnPoint()
        {
            // Uses the first racer's line index and faces three points ahead, wrapping at the end
            // of the line, falling back to world forward when those points coincide.
            if (track == null || racers.Count == 0) return null;
            int i = racers[0].Index, n = track.Line.Count;
            var at = track.Line[i];
            var fwd = track.Line[(i + 3) % n] - at; fwd.y = 0;
            return (Ground(at), Quaternion.LookRotation(fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward, Vector3.up));
        }
    }
}
