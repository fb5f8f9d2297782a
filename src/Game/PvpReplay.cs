/*
 * Records a PvP race by sampling each car's pose at a fixed interval, stores it as a recording
 * that converts to and from JSON, and plays it back with rebuilt car visuals under the spectator
 * HUD. A Recorder component added to a race host samples a caller-supplied set of cars. Its Finish
 * attaches places and times and passes the recording to PvpReplay.SetLast, which keeps it as Last,
 * may add it to the session gallery and writes it to disk. PvpReplay.Play checks the city and
 * track, then creates a ReplayPlayer, held as Current until it ends. The player advances its own
 * clock, poses each car and derives laps and standings for the HUD.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.Net;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// A recorded PvP race: the track, the cars and their sampled poses, and the final
    /// places and times. The last recording is written to play_record.r0.json.
    /// </summary>
    public sealed class ReplayRecording
    {
        public string City = "";
        public string Track = "";
        public string Title = "";
        public string Challenger = "";
        public string Label = "";
        /// <summary>
        /// Never below 1: both FromJson and Recorder.Begin clamp it with Mathf.Max.
        /// </summary>
        public int Laps = 1;
        /// <summary>
        /// FromJson also defaults a missing channel to -1.
        /// </summary>
        public int Channel = -1;
        public bool Team;
        public int Round;
        public int Match;
        /// <summary>
        /// One entry per recorded driver, in the order each was first sampled or first named in the
        /// results.
        /// </summary>
        public readonly List<ReplayCar> Cars = new List<ReplayCar>();
        /// <summary>
        /// Seconds on the recording's own race clock; playback runs until two seconds past this.
        /// </summary>
        public float Duration;
        /// <summary>
        /// Unix seconds in UTC, set by Recorder.Begin.
        /// </summary>
        public long At;
        public string Owner = "";

        /// <summary>
        /// Only the track part is lower-cased, so two keys differing only in city case don't match.
        /// </summary>
        public string TrackKey => City + "/" + (Track ?? "").ToLowerInvariant();

        public RaceTrack FindTrack()
        {
            // With no city there is no track list to search, so playback is refused upstream.
            if (string.IsNullOrEmpty(City)) return null;
            return RaceMission.TracksFor(City)
                .FirstOrDefault(t => Pvp.TrackKey(t) == TrackKey);
        }

        /// <summary>
        /// Integers and floats are stored as doubles, which is the form FromJson's number check (v
        /// is double) expects back.
        /// </summary>
        public Dictionary<string, object> ToJson() => new Dictionary<string, object>
        {
            ["city"] = City, ["track"] = Track, ["title"] = Title,
            ["laps"] = (double)Laps, ["team"] = Team, ["round"] = (double)Round,
            ["duration"] = (double)Duration, ["owner"] = Owner, ["challenger"] = Challenger,
            ["channel"] = (double)Channel, ["at"] = (double)At,
            ["cars"] = Cars.Select(c => (object)new Dictionary<string, object>
            {
                ["name"] = c.Name, ["team"] = (double)c.Team, ["car"] = (double)c.Car, ["paint"] = (double)c.Paint,
                ["place"] = (double)c.Place, ["time"] = (double)c.Time, ["ai"] = c.Ai,
                ["f"] = c.F.Select(x => (object)(double)x).ToList()
            }).ToList()
        };

        /// <summary>
        /// Returns null only for a null dictionary; missing keys fall back to the MiniJson defaults
        /// given here.
        /// </summary>
        public static ReplayRecording FromJson(Dictionary<string, object> d)
        {
            if (d == null) return null;
            var r = new ReplayRecording
            {
                City = MiniJson.S(d, "city"), Track = MiniJson.S(d, "track"), Title = MiniJson.S(d, "title"),
                Laps = Mathf.Max(1, MiniJson.I(d, "laps", 1)), Team = MiniJson.B(d, "team"),
                Round = MiniJson.I(d, "round"), Duration = (float)MiniJson.N(d, "duration"),
                Owner = MiniJson.S(d, "owner"), Challenger = MiniJson.S(d, "challenger"),
                Channel = MiniJson.I(d, "channel", -1), At = (long)MiniJson.N(d, "at")
            };
            // Entries under "cars" that are not objects are skipped rather than failing the load.
            foreach (var c in (MiniJson.L(d, "cars") ?? new List<object>()).OfType<Dictionary<string, object>>())
            {
                // Car defaults to -1 when absent, which makes playback use the first player car
                // model.
                var rc = new ReplayCar
                {
                    Name = MiniJson.S(c, "name"), Team = MiniJson.I(c, "team"), Car = MiniJson.I(c, "car", -1),
                    Paint = MiniJson.I(c, "paint"), Place = MiniJson.I(c, "place"),
                    Time = (float)MiniJson.N(c, "time"), Ai = MiniJson.B(c, "ai")
                };
                // Any sample value that isn't a JSON number is kept as 0 so the values after it
                // stay in place.
                foreach (object v in MiniJson.L(c, "f") ?? new List<object>())
                    rc.F.Add(v is double x ? (float)x : 0f);
                // Drops a trailing partial frame so every frame has five values, e.g. 12 values
                // lose the last 2 and leave 2 frames.
                if (rc.F.Count % 5 != 0) rc.F.RemoveRange(rc.F.Count - rc.F.Count % 5, rc.F.Count % 5);
                r.Cars.Add(rc);
            }
            // Duration missing (a hand-edited / old file): end at the last sample.
            if (r.Duration <= 0f)
                r.Duration = r.Cars.Select(c => c.Frames > 0 ? c.F[(c.Frames - 1) * 5] : c.Time)
                    .DefaultIfEmpty(0f).Max();
            return r;
        }

        /// <summary>The RACE RESULTS sheet data; team races score points by place.</summary>
        public PvpRaceResult ToResult(RaceTrack track)
        {
            // Spectator is set so the results sheet is the watching kind; with no track the stored
            // track string serves as the name.
            var res = new PvpRaceResult { Track = track, TrackName = track != null ? Pvp.TrackName(track) : Track, Team = Team, Spectator = true };
            // Cars without a place (0 or less) sort as 99, i.e. after every placed car.
            foreach (ReplayCar c in Cars.OrderBy(c => c.Place > 0 ? c.Place : 99))
                res.Entries.Add(new PvpResultEntry { Name = c.Name, Place = c.Place, Time = c.Time, Team = c.Team, Ai = c.Ai });
            if (Team)
            {
                int N = Cars.Count;
                foreach (PvpResultEntry e in res.Entries)
                {
                    // Points are car count minus place plus one, e.g. with 4 cars first scores 4
                    // and fourth scores 1; unplaced cars score 0.
                    e.Points = e.Place > 0 ? (N - e.Place + 1) : 0;
                    if (e.Team == 0) res.TeamA += e.Points; else res.TeamB += e.Points;
                }
                // Winner is 0 for team A, 1 for team B and 2 for a tie.
                res.Winner = res.TeamA > res.TeamB ? 0 : (res.TeamB > res.TeamA ? 1 : 2);
            }
            return res;
        }
    }

    /// <summary>
    /// Static hub for the last recording, the session gallery, the save file and the single active
    /// playback.
    /// </summary>
    public static class PvpReplay
    {
        /// <summary>
        /// Seconds of race clock between pose samples.
        /// </summary>
        public const float Interval = 0.2f;
        /// <summary>
        /// Cap on the session gallery; older entries beyond this are dropped.
        /// </summary>
        public const int MaxLocal = 40;

        /// <summary>In-memory gallery: last recordings of crew rounds played this session.</summary>
        public static readonly List<ReplayRecording> Local = new List<ReplayRecording>();
        /// <summary>
        /// Set by SetLast on every finished recording, crew round or not.
        /// </summary>
        public static ReplayRecording Last { get; private set; }

        /// <summary>
        /// What the crew center's replay gallery offers offline: this session's crew rounds, or with none the
        /// last race recorded (this session's, else the one saved on this machine), so it can be watched again.
        /// </summary>
        public static IReadOnlyList<ReplayRecording> Gallery =>
            Local.Count > 0 ? Local : (Last ?? LoadSaved()) is { } last ? new[] { last } : Array.Empty<ReplayRecording>();
        /// <summary>
        /// At most one playback at a time; Play stops the previous one, and Ended clears this when
        /// its player goes away.
        /// </summary>
        public static ReplayPlayer Current { get; private set; }
        public static bool Playing => Current != null;

        /// <summary>When false, recordings are kept in memory only.</summary>
        public static bool SaveFiles = true;
        public static string SavePath => Path.Combine(Application.persistentDataPath, "play_record.r0.json");

        // ---------------------------------------------------------------- recording

        /// <summary>A finished recording becomes "last"; crew rounds also enter the gallery.</summary>
        internal static void SetLast(ReplayRecording r, bool crewRound)
        {
            if (r == null) return;
            Last = r;
            // Crew rounds enter the offline gallery only while no online session is active; Local
            // holds the newest first.
            if (crewRound && !OnlineSession.Active)
            {
                Local.Insert(0, r);
                // Trims from the end, so with 41 entries the oldest one is removed.
                if (Local.Count > MaxLocal) Local.RemoveRange(MaxLocal, Local.Count - MaxLocal);
            }
            if (!SaveFiles) return;
            // A write failure is only logged; the recording stays in memory as Last.
            try { File.WriteAllText(SavePath, MiniJson.Write(r.ToJson())); }
            catch (Exception e) { Debug.LogWarning("replay not saved: " + e.Message); }
        }

        /// <summary>Last save's replay (play_record.r0.json); null when none or unreadable.</summary>
        public static ReplayRecording LoadSaved()
        {
            // Any read or parse error yields null, so the gallery falls back to an empty list.
            try { return File.Exists(SavePath) ? ReplayRecording.FromJson(MiniJson.ParseObject(File.ReadAllText(SavePath))) : null; }
            catch { return null; }
        }

        // ----------------------------------------------------------------- playback

        /// <summary>
        /// Play a recording now (the player must be in the recorded city). done() runs after
        /// the spectator RACE RESULTS sheet closes.
        /// </summary>
        public static bool Play(ReplayRecording rec, Action done, out string why, bool ghostTicket = false)
        {
            why = null;
            // A recording needs at least one car with sampled frames to be playable.
            if (rec == null || rec.Cars.Count == 0 || rec.Cars.All(c => c.Frames == 0))
            { why = "This replay has no recorded race."; return false; }
            CitySession cs = CitySession.Current;
            // Playback uses the loaded city's tracks, so a different city is refused with a
            // message naming the recorded one.
            if (!cs || cs.City != rec.City)
            {
                why = "This race was run in " + DriftCity.Social.SocialUi.CityName(rec.City) + ". Travel there to watch its replay.";
                return false;
            }
            RaceTrack track = rec.FindTrack();
            if (track == null) { why = "This replay's track isn't available here."; return false; }
            // Stopping the old player without results skips its results sheet; its done callback
            // still runs.
            if (Current) Current.Stop(false);
            var go = new GameObject("PvP Replay");
            Current = go.AddComponent<ReplayPlayer>();
            Current.Begin(rec, track, done, ghostTicket);
            return true;
        }

        /// <summary>
        /// Clears Current only when it is this player, so a player ending after being replaced does
        /// not clear the newer one.
        /// </summary>
        internal static void Ended(ReplayPlayer p) { if (Current == p) Current = null; }

        // --------------------------------------------------------------- recorder

        /// <summary>Samples one race at PvpReplay.Interval seconds on the race clock.</summary>
        public sealed class Recorder : MonoBehaviour
        {
            /// <summary>name -> (team, car id, paint, ai, pose transform) per sample call.</summary>
            public Func<IEnumerable<(string Name, int Team, int Car, int Paint, bool Ai, Transform T)>> Source;
            /// <summary>
            /// Filled in place while sampling; Finish completes and returns the same object.
            /// </summary>
            public ReplayRecording Recording { get; private set; }
            /// <summary>
            /// Keyed by driver name, so a name seen twice in one sample updates a single car.
            /// </summary>
            readonly Dictionary<string, ReplayCar> cars = new Dictionary<string, ReplayCar>();
            /// <summary>
            /// Race-clock seconds since Begin, built from frame deltas.
            /// </summary>
            float clock;
            float next;
            bool stopped;

            public static Recorder Begin(GameObject host, RaceTrack track, string title, bool team, int laps,
                Func<IEnumerable<(string, int, int, int, bool, Transform)>> source)
            {
                // Returns null without a host or track, so callers must handle a missing recorder.
                if (!host || track == null) return null;
                var rec = host.AddComponent<Recorder>();
                rec.Source = source;
                rec.Recording = new ReplayRecording
                {
                    City = track.City, Track = track.Track, Title = title ?? "", Team = team,
                    Laps = Mathf.Max(1, laps), At = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                // Takes the first sample at clock 0 so every car seen at start has a pose from
                // time zero.
                rec.Sample();
                return rec;
            }

            void Update()
            {
                if (stopped) return;
                clock += Time.deltaTime;
                // At most one sample per frame; with long frames samples are just further apart,
                // not caught up.
                if (clock >= next) Sample();
                if (clock > 900f) stopped = true;   // cap at 15 minutes
            }

            void Sample()
            {
                // Set before the Source check so a missing source doesn't make every frame try to
                // sample.
                next = clock + Interval;
                if (Source == null) return;
                foreach (var s in Source())
                {
                    if (string.IsNullOrEmpty(s.Name)) continue;
                    // Team, car, paint and AI flag are taken from the first sample only.
                    if (!cars.TryGetValue(s.Name, out ReplayCar c))
                    {
                        cars[s.Name] = c = new ReplayCar { Name = s.Name, Team = s.Team, Car = s.Car, Paint = s.Paint, Ai = s.Ai };
                        Recording.Cars.Add(c);
                    }
                    // Cars whose transform is gone are still listed but get no pose for this
                    // sample.
                    if (s.T) c.Add(clock, s.T.position, s.T.eulerAngles.y);
                }
            }

            /// <summary>Ends recording; results attach Place/Time to the recorded cars.</summary>
            public ReplayRecording Finish(IEnumerable<PvpResultEntry> results, bool crewRound,
                int round = 0, string owner = "", string challenger = "")
            {
                // A final sample captures the finishing poses unless the 15-minute cap already
                // stopped recording.
                if (!stopped) Sample();
                stopped = true;
                ReplayRecording r = Recording;
                r.Duration = clock;
                r.Round = round;
                r.Owner = owner ?? "";
                r.Challenger = challenger ?? "";
                if (results != null)
                    foreach (PvpResultEntry e in results)
                    {
                        // Drivers missing from the samples are added with no frames; playback then
                        // moves them along the racing line at their finishing pace.
                        if (!cars.TryGetValue(e.Name ?? "", out ReplayCar c))
                        {
                            cars[e.Name ?? ""] = c = new ReplayCar { Name = e.Name ?? "", Team = e.Team, Ai = e.Ai };
                            r.Cars.Add(c);
                        }
                        c.Place = e.Place;
                        c.Time = e.Time;
                    }
                // Hands the finished recording to SetLast, which also saves it when SaveFiles is
                // on.
                SetLast(r, crewRound);
                return r;
            }
        }
    }

    /// <summary>
    /// Playback of one recording: posed cars driven by the interpolated samples,
    /// shown through the spectator HUD.
    /// </summary>
    public sealed class ReplayPlayer : MonoBehaviour
    {
        public ReplayRecording Recording { get; private set; }
        public RaceTrack Track { get; private set; }
        public float Speed = 1f;
        public float Clock { get; private set; }

        /// <summary>
        /// Skips cars whose visual could not be built or was destroyed.
        /// </summary>
        public IEnumerable<Transform> CarTransforms => cars.Where(c => c.Car).Select(c => c.Car.transform);

        /// <summary>
        /// Per car: the recorded data, its visual, laps counted so far, the last nearest
        /// racing-line index, and whether the lap's midpoint has been passed since the last lap.
        /// </summary>
        readonly List<(ReplayCar R, GameObject Car, int Laps, int LineIndex, bool Cross)> cars =
            new List<(ReplayCar, GameObject, int, int, bool)>();
        Action done;
        PvpRoom room;
        DriftCar player;
        bool finished, heldPlayer;

        internal void Begin(ReplayRecording rec, RaceTrack track, Action onDone, bool ghostTicket)
        {
            Recording = rec;
            Track = track;
            done = onDone;
            player = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            // Only takes control if nobody else had it, so Stop and OnDestroy release just what
            // this player took.
            if (player && !player.ExternalControl) { player.ExternalControl = true; heldPlayer = true; }  // the player's car is held while watching

            room = new PvpRoom
            {
                Title = string.IsNullOrEmpty(rec.Title) ? Pvp.Text("10057") : rec.Title,
                Team = rec.Team, Max = Mathf.Max(rec.Cars.Count, 1), Spectating = true
            };
            // In team races team 0 takes even slots and team 1 odd ones, e.g. car 3 on team 1 gets
            // slot 7; ids start at 1000.
            for (int i = 0; i < rec.Cars.Count; i++)
                room.Members.Add(new PvpMember
                {
                    Id = 1000 + i, Name = rec.Cars[i].Name,
                    Slot = rec.Team ? (rec.Cars[i].Team == 0 ? i * 2 % 16 : (i * 2 + 1) % 16) : i,
                    Ai = rec.Cars[i].Ai
                });

            foreach (ReplayCar c in rec.Cars)
            {
                // If no vehicle info is found, the car gets no visual and is skipped from then on.
                VehicleInfo v = c.Car >= 0 ? GameTables.Car(c.Car) : GameTables.PlayerCars.FirstOrDefault();
                GameObject g = null;
                if (v != null)
                {
                    Vector3 p0; Quaternion q0;
                    c.Sample(0f, out p0, out q0);
                    g = CarFactory.BuildVisual(v, Mathf.Clamp(c.Paint, 0, 3), p0, q0);
                    g.name = "Replay " + c.Name;
                    // Visuals are pose-only: no collisions and a kinematic body so physics doesn't
                    // move them.
                    foreach (Collider col in g.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                    Rigidbody rb = g.GetComponent<Rigidbody>();
                    if (rb) rb.isKinematic = true;
                    // Cars with neither frames nor a finishing time stay hidden for the whole
                    // playback.
                    g.SetActive(c.Frames > 0 || c.Time > 0f);
                }
                cars.Add((c, g, 0, 0, false));
            }

            // The HUD pulls standings from Drivers and TeamPoints; the last callback reports
            // whether the race is between start and end.
            PvpSpectate.BeginViewing(room, track, Drivers, TeamPoints,
                () => Stop(true), () => Clock > 0f && Clock < Recording.Duration);
            PvpGhost.BeginRace(ghostTicket);
            if (PvpSpectate.ViewingView)
                PvpSpectate.ViewingView.SetText("ID_PVP_VIEWING_ROOMNAME", room.Title + "  " + Pvp.Text("10057"));
            PvpHud.ShowRound(rec.Round);
            ChatBox.System(Pvp.Text("10057"));
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_1stpvp_01.mp3");
            // Places every car at its starting pose before the first Update.
            Pose(0f);
        }

        void Update()
        {
            if (finished) return;
            Clock += Time.deltaTime * Speed;
            Pose(Clock);
            // Leaves two seconds after the recorded end before closing and showing results.
            if (Clock >= Recording.Duration + 2f) Stop(true);
        }

        public void Pose(float t)
        {
            int n = Track.Line.Count;
            for (int i = 0; i < cars.Count; i++)
            {
                (ReplayCar R, GameObject Car, int Laps, int LineIndex, bool Cross) c = cars[i];
                if (!c.Car) continue;
                Vector3 p; Quaternion q;
                // Sample interpolates between recorded frames at time t.
                if (c.R.Frames > 0) c.R.Sample(t, out p, out q);
                else
                {
                    if (c.R.Time <= 0f) continue;            // DNF - never posed, hidden
                    // With no frames, position is spread evenly over the full race distance by the
                    // finishing time, e.g. length 1000, 3 laps, time 60 and t 30 give d 1500 and
                    // 500 along the current lap.
                    float dist = Track.Length * Track.Laps;
                    float d = Mathf.Clamp01(t / c.R.Time) * dist;
                    float along = d % Mathf.Max(1f, Track.Length);
                    // Picks the first racing-line point whose cumulative distance reaches the lap
                    // offset, or the last point if none does.
                    int k = Track.Cum.FindIndex(v => v >= along);
                    if (k < 0) k = n - 1;
                    p = RaceMission.Ground(Track.Line[k]) - Vector3.up * 0.3f;
                    // Faces two points ahead on the line, flattened; if that is too short the
                    // current rotation is kept.
                    Vector3 ahead = Track.Line[(k + 2) % n] - Track.Line[k]; ahead.y = 0f;
                    q = ahead.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(ahead.normalized, Vector3.up) : c.Car.transform.rotation;
                }
                c.Car.transform.SetPositionAndRotation(p, q);
                // Lap count: derived from consecutive poses along the racing line.
                int prog = RaceMission.NearestOnLine(Track.Line, p, c.LineIndex);
                // A lap only counts after passing the middle fifth of the line, so jitter near the
                // start point can't add laps.
                if (prog > n * 0.4f && prog < n * 0.6f) c.Cross = true;
                // Going from the last fifth to the first fifth adds a lap; going backwards across
                // the start removes one and re-arms the midpoint flag.
                if (c.LineIndex > n * 0.8f && prog < n * 0.2f && c.Cross) { c.Cross = false; c.Laps++; }
                else if (c.LineIndex < n * 0.2f && prog > n * 0.8f && c.Laps > 0) { c.Laps--; c.Cross = true; }
                // The tuple is a copy, so the updated laps, index and flag are written back to the
                // list.
                cars[i] = (c.R, c.Car, c.Laps, prog, c.Cross);
            }
        }

        List<PvpSpectate.Driver> Drivers()
        {
            int n = Mathf.Max(1, Track.Line.Count);
            return cars.Where(c => c.Car).Select(c =>
            {
                // A car counts as finished only once the playback clock reaches its recorded time.
                bool done = c.R.Place > 0 && c.R.Time > 0f && Clock >= c.R.Time;
                // Finished cars rank above all others, earlier finish times higher; the rest rank
                // by laps times line length plus line index.
                float prog = done ? 1e6f - c.R.Time : (c.Laps * n + c.LineIndex);
                return new PvpSpectate.Driver
                {
                    Name = c.R.Name, Car = c.Car.transform, Progress = prog, Team = c.R.Team,
                    Done = done, Place = done ? c.R.Place : 0,
                    Fraction = done ? 1f : Mathf.Clamp01((c.Laps * n + c.LineIndex) / Mathf.Max(1f, n * Track.Laps))
                };
            }).OrderByDescending(d => d.Progress).ToList();
        }

        (int A, int B) TeamPoints()
        {
            int n = cars.Count, a = 0, b = 0;
            foreach (var c in cars)
                if (c.R.Place > 0 && c.R.Time > 0f && Clock >= c.R.Time)
                {
                    // Same points rule as ToResult, but counted only for cars that have finished
                    // by the current clock.
                    int pt = n - c.R.Place + 1;
                    if (c.R.Team == 0) a += pt; else b += pt;
                }
            return (a, b);
        }

        /// <summary>Ends the playback; showResults shows the normal spectator RACE RESULTS sheet first.</summary>
        public void Stop(bool showResults)
        {
            // Guards against a second call from the HUD's stop callback, Update, or Play replacing
            // this player.
            if (finished) return;
            finished = true;
            PvpGhost.Exit(null, true);
            PvpSpectate.EndViewing();
            PvpHud.HideRound();
            // Car visuals are separate objects and are not destroyed with this component's object.
            foreach (var c in cars) if (c.Car) Destroy(c.Car);
            cars.Clear();
            if (heldPlayer && player) player.ExternalControl = false;
            if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            PvpReplay.Ended(this);
            // The callback is copied so the results sheet's close handler can still run it after
            // this object is destroyed.
            Action cb = done;
            if (showResults && DriftCity.UI.UiManager.Instance)
                PvpResults.Show(Recording.ToResult(Track), () => cb?.Invoke());
            else cb?.Invoke();
            // OnDestroy then sees finished set and only repeats the Ended call.
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Destruction without Stop (for example when the scene unloads) still removes the
            // visuals and releases the player's car, but shows no results and calls no callback.
            if (!finished)
            {
                foreach (var c in cars) if (c.Car) Destroy(c.Car);
                if (heldPlayer && player) player.ExternalControl = false;
            }
            PvpReplay.Ended(this);
        }
    }
}
