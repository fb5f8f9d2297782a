/*
 * Runs a timed lap battle on a city track. Enter picks the city's lap track and, when online, asks
 * the server first. Begin and Setup then build a component that owns the car's respawn hook, the
 * play dialog and a large countdown label, and StartRun puts the car on the grid. Each frame,
 * Update moves through countdown, driving, run-over and results. Gate passes become lap times,
 * which feed the rival table, the ranking and the HUD. Offline, rivals are simulated and the round
 * ends on a clock with local payouts; online, server messages arriving through OnMessage supply
 * players, laps and results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>Lap-time battle on the city's lap track. Lap times are measured
    /// by the gates passed along the course. The dialog shows the running lap
    /// clock, a per-lap mark, the personal lap list and the standings. Offline a
    /// round lasts five minutes against simulated rivals and the three fastest
    /// get Mito and experience; online the server runs the round.</summary>
    public sealed class LapTimeBattle : MonoBehaviour
    {
        /// <summary>
        /// The single running battle. It is set in Begin and cleared in Cleanup and OnDestroy, so
        /// Enter and Begin refuse to start a second one while it is set.
        /// </summary>
        public static LapTimeBattle Active { get; private set; }
        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a destroyed component reads as closed even
        /// before Active is cleared.
        /// </summary>
        public static bool IsOpen => Active;

        /// <summary>Dialog ids of the play, notice and result windows.</summary>
        public const int PlayDialog = 3440000;
        public const int NoticeDialog = 3450000;
        public const int ResultDialog = 3460000;

        /// <summary>
        /// Timing values in seconds. StartDelay is the grid countdown, CountdownAt is the time left
        /// when the start effect fires, OfflineRoundSeconds is the length of an offline round, and
        /// NextRunDelay is the pause between finishing a run and returning to the grid.
        /// </summary>
        public static float StartDelay = 10f;
        public static float CountdownAt = 6f;
        public static float OfflineRoundSeconds = 300f;
        public static float NextRunDelay = 3f;

        /// <summary>
        /// Per-battle state. The times are Time.time stamps compared against the current frame
        /// time, and index is the nearest track line point, which both wrong-way detection and
        /// respawn read.
        /// </summary>
        RaceTrack track;
        DriftCar player;
        CitySession session;
        bool online;
        State state;
        GateTracker gates;
        float startAt;
        float lapStart;
        float roundEndsAt;
        float noticeHide;
        float markHide;
        float resultsAt;
        int index;
        float wrongWay;
        float myBest;
        int myRank;
        int lastRank;
        bool countdownFx;
        NuiView play;
        NuiView notice;
        NuiView result;
        /// <summary>
        /// Kept so Cleanup can clear the car's respawn override only when it still holds this
        /// battle's delegate.
        /// </summary>
        Func<(Vector3, Quaternion)?> respawn;
        /// <summary>
        /// UI manager the exit-button handler was bound to.
        /// </summary>
        UiManager hooked;
        /// <summary>
        /// Own lap times in the current round, in order. These drive the lap marks and the
        /// last-five list.
        /// </summary>
        readonly List<float> myLaps = new List<float>();
        /// <summary>
        /// Every driver in the round, keyed by name, including the player's own entry under Me.
        /// </summary>
        readonly Dictionary<string, Rival> field = new Dictionary<string, Rival>();

        public RaceTrack Track => track;
        /// <summary>
        /// Falls back to five laps while no track is set.
        /// </summary>
        public int Laps => track?.Laps ?? 5;
        public int LapsDone => gates?.Laps ?? 0;
        public float Best => myBest;
        public int Rank => myRank;
        public IReadOnlyList<float> MyLaps => myLaps;
        public NuiView PlayView => play;
        public NuiView ResultView => result;
        public NuiView NoticeView => notice;
        /// <summary>
        /// Only drivers with a recorded best lap are ranked, fastest first; a driver whose Best is
        /// still 0 is left out, so RankOf returns 0 for them.
        /// </summary>
        public List<Rival> Ranking => @field.Values.Where(r => r.Best > 0f).OrderBy(r => r.Best).ToList();
        public int Drivers => @field.Count;
        public bool Driving => state == State.Driving;

        /// <summary>The city's lap-time track.</summary>
        public static RaceTrack TrackFor(string city)
        {
            // Picks the first of the city's race tracks whose CityType is 4; null means the city
            // has no lap track and Enter reports it as unavailable.
            return RaceMission.TracksFor(city).FirstOrDefault(t => t.CityType == 4);
        }

        public static void Enter(CitySession s)
        {
            // Needs a session with a live car, and only one battle may run at a time.
            if (Active || s == null || !s.Car) return;
            var t = TrackFor(s.City);
            if (t == null) { PvpLobby.Unavailable(); return; }
            if (OnlineSession.Active)
            {
                // Online entry waits for the server. The battle is built only inside the reply,
                // and the error code 10745 gets its own localized text in place of the raw error
                // string.
                OnlineSession.Instance.Net.Request("lap.enter", null, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        UiPopup.Message(MiniJson.I(r, "code") == 10745 ? Pvp.Text("10745") : MiniJson.S(r, "error"));
                        return;
                    }
                    // Begin can still return null if another battle started while the request was
                    // pending.
                    var a = Begin(s, t, true);
                    if (!a) return;
                    // The server gives the time left in milliseconds; without it the round is
                    // assumed to last 600000 ms, that is 600 s.
                    a.roundEndsAt = Time.time + (float)MiniJson.N(r, "endsIn", 600000d) / 1000f;
                    a.SetPlayers(MiniJson.L(r, "players"));
                    a.StartRun();
                });
                return;
            }
            var b = Begin(s, t, false);
            if (b) b.StartRun();
        }

        /// <summary>
        /// Creates the component and fills session, track, player and online before Setup, because
        /// Setup reads all of them.
        /// </summary>
        static LapTimeBattle Begin(CitySession s, RaceTrack t, bool online)
        {
            // Rechecked here for the delayed online path.
            if (Active) return null;
            PvpLobby.Close();
            var go = new GameObject("Lap Time Battle");
            var a = go.AddComponent<LapTimeBattle>();
            a.session = s;
            a.track = t;
            a.player = s.Car;
            a.online = online;
            Active = a;
            a.Setup();
            return a;
        }

        void Setup()
        {
            // The gate tracker counts gates passed along the track; StartRun replaces it at the
            // start of each run.
            gates = new GateTracker(track);
            var p = PlayerProfile.Current;
            field.Clear();
            // The player's own entry always exists, so OnMyLap can index field[Me] without a
            // check.
            field[Me] = new Rival { Name = Me, Level = p != null ? p.Level : 1, Me = true };
            if (!online)
            {
                roundEndsAt = Time.time + OfflineRoundSeconds;
                var room = new PvpRoom();
                // Random.Range with int bounds excludes the upper one, so there are five to eight
                // simulated rivals.
                for (int count = UnityEngine.Random.Range(5, 9), i = 0; i < count; i++)
                {
                    var ai = Pvp.NewAi(room, p != null ? p.Level : 1);
                    room.Members.Add(ai);
                    // Each rival's first lap completes one simulated lap after the countdown ends.
                    field[ai.Name] = new Rival { Name = ai.Name, Level = ai.Level, Skill = ai.Skill, NextAt = Time.time + StartDelay + LapOf(ai.Skill) };
                }
            }
            respawn = RespawnPoint;
            // While the battle runs, the car respawns at the tracked line point instead of its
            // usual spot.
            player.RespawnOverride = respawn;
            var ui = UiManager.Instance;
            // Binds the exit button, which asks for confirmation before leaving, once for the UI
            // manager present.
            if (ui && hooked != ui)
            {
                hooked = ui;
                ui.On("ID_LAPTIMEPLAY_EXIT", _ =>
                {
                    MissionUi.Confirm(Pvp.Text("10724"), () => { if (Active) Active.Leave(); }, null);
                });
            }
            // Opens the play dialog and hides every control except the exit button; Hud turns the
            // needed parts back on each frame.
            play = ui ? ui.Open(PlayDialog) : null;
            HideAll(play, "ID_LAPTIMEPLAY_EXIT");
            // Large centered label on the UI root used for the 3-2-1 countdown digits; Cleanup
            // destroys it separately because it is not part of any dialog.
            var rect = NuiView.NewRect("lap text", ui ? ui.Root : null);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(1024f, 200f);
            big = rect.gameObject.AddComponent<Text>();
            big.font = UiAssets.Font("Verdana 96", out _, out _);
            big.fontSize = 96;
            big.fontStyle = FontStyle.Bold;
            big.alignment = TextAnchor.MiddleCenter;
            big.color = new Color(1f, 0.85f, 0.2f);
            big.raycastTarget = false;
            rect.gameObject.AddComponent<Outline>().effectColor = Color.black;
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_ROOMENTER");
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_1stpvp_01.mp3");
        }

        /// <summary>Leaves the round; an unfinished lap is thrown away.</summary>
        public void Leave()
        {
            // Online, the server is told about the leave without waiting for a reply; the local
            // teardown follows straight away.
            if (online && OnlineSession.Active) OnlineSession.Instance.Net.Request("lap.leave", null, null);
            Cleanup();
        }


        void Cleanup()
        {
            // Clearing Active first lets a new battle start even while this object is still being
            // destroyed.
            if (Active == this) Active = null;
            var ui = UiManager.Instance;
            // Closes whichever dialogs are open, or destroys them directly when no UI manager is
            // left.
            foreach (var v in new[] { play, notice, result })
                if (v) { if (ui) ui.Close(v); else Destroy(v.gameObject); }
            play = notice = result = null;
            if (big) Destroy(big.gameObject);
            // Gives the car back to the player and removes the respawn hook only if it is still
            // this battle's delegate.
            if(player){if(player.RespawnOverride==respawn)player.RespawnOverride=null;player.ExternalControl=false;}
            // Restores the city music that Setup replaced.
            if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance,CityMusic.For(GameFlow.Instance.City));
            Destroy(gameObject);
        }
        void OnDestroy() { if (Active == this) Active = null; }

        /// <summary>New playfield -> no window survives from this session.</summary>
        public static void Reset() { if (Active) Active.Cleanup(); }

        /// <summary>Puts the car on the start line and begins a run.</summary>
        void StartRun()
        {
            // A fresh tracker restarts the gate count at zero, so lap numbering in Drive starts
            // again for every run.
            gates = new GateTracker(track);
            index = 0;wrongWay = 0f;countdownFx=false;
            var forward=PvpCameraRig.TrackForward(track);
            // Places the car on the ground at grid slot 0, facing along the track.
            var ground=PvpGates.GroundNear(RaceMission.GridSlot(track,0));
            // Online, the session is told this move is a teleport.
            RaceMission.Teleport(player,ground,Quaternion.LookRotation(forward,Vector3.up));if(OnlineSession.Active&&OnlineSession.Instance)OnlineSession.Instance.MarkTeleport();
            // Input stays locked through the countdown.
            player.ExternalControl=true;
            state = State.Countdown;
            startAt = Time.time + StartDelay;
            // The server may send its own start time in milliseconds, which replaces the local
            // ten-second delay.
            if (online) OnlineSession.Instance.Net.Request("lap.start", null, r =>
            {
                if (!MiniJson.B(r, "ok")) return;
                startAt = Time.time + (float)MiniJson.N(r, "startIn", StartDelay * 1000f) / 1000f;
            });
        }

        void Update()
        {
            // Losing the car, or losing the online session during an online battle, ends the
            // battle.
            if (!player) { Cleanup(); return; }
            if (online && !OnlineSession.Active) { Cleanup(); return; }
            float now = Time.time;
            // Offline rivals advance every frame, whatever the player's state.
            if (!online) Simulate(now);
            switch (state)
            {
                case State.Countdown:
                    // Hold the car on the line until the start.
                    player.ExternalControl=true;
                    { var rb=player.GetComponent<Rigidbody>();if(rb) rb.linearVelocity=Vector3.Lerp(rb.linearVelocity,Vector3.zero,.5f); }
                    float left = startAt - now;
                    // The countdown screen effect and start sound fire once per run, when
                    // CountdownAt seconds or fewer remain; StartRun resets the flag.
                    if (left <= CountdownAt && !countdownFx)
                    {
                        countdownFx=true;
                        bool screen=GameEffects.Screen("pvp_countdownstart");if(GameEffects.Sounds)AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_START");if(!screen)countdownFx=true;
                    }
                    if (big)
                        big.text = left <= 3f && left > 0f && !GameEffects.ScreenPlaying("pvp_countdownstart")? Mathf.CeilToInt(left).ToString() : "";
                    if (left <= 0f)
                    {
                        // The first lap's clock starts at the instant control is released.
                        state = State.Driving;lapStart=now;
                        player.ExternalControl = false;
                        if (big) big.text = "";
                    }
                    break;
                case State.Driving:
                    Drive(now);
                    break;
                case State.Results:
                    break;
            }
            // End of the offline round.
            if (state != State.Results && now >= roundEndsAt && !online) EndRoundOffline();
            // Eight seconds after results are shown, ShowResults' resultsAt triggers a fresh
            // round.
            if (state == State.Results && now >= resultsAt) NewRound();
            // Stale notice.
            if (notice && now > noticeHide) { UiManager.Instance?.Close(notice); notice = null; }
            Hud(now);
        }

        void Drive(float now)
        {
            Vector3 pos = player.transform.position;
            // Searches for the nearest line point from the last one, which keeps the tracked
            // position moving along the course.
            index = RaceMission.NearestOnLine(track.Line, pos, index);
            WrongWay();
            // Continues only on a frame where a new gate was passed.
            if (!gates.Update(pos)) return;
            // n is the total gates passed this run. Online, every gate is reported to the server.
            int n = gates.Count;if(online)OnlineSession.Instance.Net.Send("lap.gate", new Dictionary<string, object> { ["n"] = n});
            // A lap completes on each multiple of GatesPerLap. For example, with 8 gates per lap,
            // n = 16 gives done = 2.
            if (n % track.GatesPerLap != 0) return;
            // A full set of gates completes the lap.
            float time = now - lapStart;lapStart = now;
            int done = n / track.GatesPerLap;
            // prev is the previous lap of this round, or -1 for the first, which Mark treats as
            // GOOD.
            float prev = myLaps.Count > 0 ? myLaps[myLaps.Count - 1] : -1f;
            myLaps.Add(time);
            ShowMark(prev,time,now);
            // Offline, every finished lap pays a small reward; online, the lap is credited when
            // the server's lap message arrives.
            if (!online) OnMyLap(time, OfflineLapReward());
            if (done >= track.Laps)
            {
                // After the last lap the run is over, and NextRun returns the car to the grid for
                // another attempt in the same round.
                state = State.RunOver;if(GameEffects.Sounds)AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_OVER");GameEffects.Screen("pvp_finish");StartCoroutine(NextRun());
            }
            else RaceMission.LapEffect(done + 1, track.Laps);
        }

        /// <summary>Starts the next run shortly after the finish.</summary>
        IEnumerator NextRun()
        {
            yield return new WaitForSeconds(NextRunDelay);
            // Restarts only if nothing else, such as results or a new round, has moved the state
            // on during the wait.
            if (state == State.RunOver) StartRun();
        }

        void WrongWay()
        {
            var rb = player.GetComponent<Rigidbody>();
            Vector3 velocity = rb ? rb.linearVelocity : Vector3.zero;
            velocity.y = 0f;
            int count = track.Line.Count;
            // The track direction is taken three line points ahead and wraps around the closed
            // line.
            Vector3 ahead = track.Line[(index + 3) % count] - track.Line[index];
            ahead.y = 0f;
            // Wrong way means moving faster than 3 on the horizontal plane at 120 degrees or more
            // from the track direction, since the dot product of the two unit vectors is at most
            // -0.5.
            bool wrong = velocity.magnitude > 3f && ahead.sqrMagnitude > 0.01f
                         && Vector3.Dot(velocity.normalized, ahead.normalized) <= -0.5f;
            // Time going the wrong way only builds up while it continues without a break.
            wrongWay = wrong ? wrongWay + Time.deltaTime : 0f;
            // After five seconds in a row the warning plays and the timer resets, so it repeats
            // every five seconds while the car keeps going the wrong way.
            if (wrongWay > 5f)
            {
                wrongWay = 0f;
                GameEffects.Screen("pvp_wrongway");if(GameEffects.Sounds)AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_WARNING");
            }
        }

        /// <summary>Respawn goes back on the track at the tracked line point,
        /// pointed along it.</summary>
        (Vector3, Quaternion)? RespawnPoint()
        {
            // Returns null when the track has no usable line.
            if (track == null || track.Line.Count < 2) return null;
            int count = track.Line.Count;
            Vector3 pos = track.Line[index % count];
            Vector3 dir = track.Line[(index + 3) % count] - pos;
            dir.y = 0f;
            if(OnlineSession.Active&&OnlineSession.Instance)OnlineSession.Instance.MarkTeleport();
            // Puts the car half a unit below the ground point found near the line, facing toward
            // the point three ahead, or world forward when the two coincide.
            return (PvpGates.GroundNear(pos)-Vector3.up*.5f,
                    Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward, Vector3.up));
        }

        /// <summary>Mark under each lap compared with the previous one: "POOR" more
        /// than a second slower, "BAD" slower, "GOOD" equal or the first lap,
        /// "COOL" up to a second faster, "GREAT" more than a second faster.</summary>
        public static string Mark(float prev,float lap)
        {
            // For example, with prev = 80: lap 81.5 gives d = 1.5, POOR; 80.5 gives BAD; 80 gives
            // GOOD; 79.2 gives COOL; 78.5 gives GREAT. Exactly one second faster, d = -1, still
            // counts as COOL.
            if(prev<0f)return"GOOD";float d=lap-prev;
            if(d>1f)return"POOR";
            if(d>0f)return"BAD";
            return d>=-1f?d==0?"GOOD":"COOL":"GREAT";
        }
        string mark="";
        /// <summary>
        /// The mark stays on screen for three seconds, as checked in Hud.
        /// </summary>
        void ShowMark(float prev,float lap,float now){mark=Mark(prev,lap);markHide=now+3f;}

        /// <summary>Offline pay for a finished lap. Returns the reward for the chat
        /// notice.</summary>
        (long,long)OfflineLapReward()
        {
            var p=PlayerProfile.Current;if(p==null)return(0,0);
            // Pays 10 experience plus the current level and 50 Mito, so a level 7 driver gets 17
            // experience; the level is compared before and after to announce a level-up.
            long exp=10+p.Level,mito=50;int before=p.Level;p.AddExp(exp);p.Mito+=mito;p.Save();
            GameFlow.Instance?.RefreshHud();
            if(p.Level>before){ChatBox.System("Congratulations! You have leveled up!");GameEffects.LevelUp(null);}
            return(exp,mito);
        }

        void OnMyLap(float lap, (long exp,long mito) reward = default)
        {
            var me = field[Me];
            me.Laps.Add(lap);
            // A record is the round's first lap or any lap faster than the round best.
            bool record = myBest <= 0f || lap < myBest;
            // The rank from before the lap lets the notice tell an improved rank from a held one.
            int before = myRank;
            if (record) { myBest = lap; me.Best = lap; }
            myRank = RankOf(Me);
            // The chat line is skipped when neither reward is positive, as with server laps that
            // carry none.
            if (reward.exp > 0 || reward.mito > 0)ChatBox.System($"Exp +{reward.exp} Mito +{reward.mito}");
            if (record) ShowNotice(lap, before, myRank);
            
            var p = PlayerProfile.Current;
            // The profile's all-time best lap is separate from the round best, and it is saved
            // only when beaten.
            if (p != null && (p.BestLapSeconds <= 0f || lap < p.BestLapSeconds))
            {
                p.BestLapSeconds = lap;
                p.Save();
            }
        }

        /// <summary>
        /// One-based position in Ranking; 0 means the driver has no recorded lap yet.
        /// </summary>
        int RankOf(string name)
        {
            int i = Ranking.FindIndex(x => x.Name == name);
            return i < 0 ? 0 : i + 1;
        }

        /// <summary>New-record pop-up with the lap time and the rank line.</summary>
        void ShowNotice(float lap, int prevRank, int rank)
        {
            var ui = UiManager.Instance;if(!ui)return;
            // Reuses an open notice window, if any, and turns all of its controls on.
            if(!notice)notice=ui.Open(NoticeDialog);if(!notice)return;
            foreach (var v in notice.GetComponentsInChildren<NuiControlView>(true))v.gameObject.SetActive(true);
            notice.SetText("ID_LAPTIMENOTICE_UPPERRECORD",LapText(lap));
            string rankLine;
            // Rank line: text 10712 for first place, 10711 when unranked, 10713 with the rank when
            // it is new or better than before, and 10714 with the rank otherwise.
            if (rank==1)rankLine=Pvp.Text("10712");
            else if (rank==0)rankLine=Pvp.Text("10711");
            else if (prevRank<=0||prevRank>rank)rankLine=Pvp.Text("10713",rank);
            else rankLine=Pvp.Text("10714",rank);
            notice.SetText("ID_LAPTIMENOTICE_LOWERTEXT",rankLine);
            noticeHide = Time.time + 5f;
            if(GameEffects.Sounds)AudioLibrary.PlaySfx("sfx/SID_PVP_RESULT");
        }

        /// <summary>Lap time padded with spaces (" 1'35.620").</summary>
        public static string LapText(float s)
        {
            // Milliseconds are rounded and negatives become 0. For example, 95.62 s gives 95620
            // ms, shown as " 1'35.620" with fields right-aligned with spaces.
            int ms=Mathf.Max(0,Mathf.RoundToInt(s*1000f));
            return $"{ms/60000,2}'{ms/1000%60,2}.{ms%1000,3}";
        }

        /// <summary>The records list uses zero padding ("01'35.620").</summary>
        public static string ListText(float s)
        {
            // Same split into minutes, seconds and milliseconds, but zero-padded, so 95.62 s gives
            // "01'35.620".
            int ms = Mathf.Max(0, Mathf.RoundToInt(s * 1000f));return $"{ms / 60000:00}'{ms / 1000 % 60:00}.{ms % 1000:000}";
        }

        void Simulate(float now)
        {
            // Rivals are frozen while results are showing.
            if (state == State.Results) return;
            foreach (var rival in field.Values.Where(x => !x.Me))
            {
                // Each rival whose scheduled finish time has passed completes a lap with a newly
                // drawn time and is given its next finish time.
                if (now < rival.NextAt) continue;
                float lap = LapOf(rival.Skill);
                rival.Laps.Add(lap);
                if (rival.Best <= 0f || lap < rival.Best) rival.Best = lap;
                rival.NextAt = now + lap;
            }
            // The own rank can shift as rivals improve even when the player sets no lap; the
            // change is recorded for the rank sound.
            int rank = RankOf(Me);
            if (rank != myRank)
            {
                lastRank = myRank;
                myRank = rank;
            }
        }

        /// <summary>Server messages: the player list, the round clock, laps and
        /// round results.</summary>
        internal static void OnMessage(string t, Dictionary<string, object> m)
        {
            var me = Active;
            // Messages are ignored unless an online battle is running.
            if (!me || !me.online) return;
            switch (t)
            {
                case "race.lapPlayers": me.SetPlayers(MiniJson.L(m, "players")); break;
                // The server resends the round clock in milliseconds.
                case "race.lapRound":me.roundEndsAt=Time.time+(float)MiniJson.N(m,"endsIn")/1000f;break;
                case "race.lapLap": me.OnServerLap(m); break;
                case "race.lapResults": me.ShowResults(m); break;
                case "race.lapRejected": UiPopup.Message("Lap rejected by the server: " + MiniJson.S(m, "reason")); break;
                case "race.lapStarting": ChatBox.System(MiniJson.S(m, "name") + " starts a run."); break;
            }
        }

        /// <summary>
        /// Syncs the field with the server's player list. Listed names are added or updated with
        /// level, at least 1, and best time; unlisted names are removed, except the player's own
        /// entry.
        /// </summary>
        void SetPlayers(List<object> list)
        {
            if (list == null) return;
            var names = new HashSet<string>();
            foreach (var d in list.OfType<Dictionary<string, object>>())
            {
                string nm = MiniJson.S(d, "name");
                names.Add(nm);
                if (!field.TryGetValue(nm, out var r)) field[nm] = r = new Rival { Name = nm, Me = nm == Me };
                r.Level = Mathf.Max(1, MiniJson.I(d, "level"));
                r.Best = (float)MiniJson.N(d, "best");
            }
            foreach (string k in field.Keys.Where(k => !names.Contains(k) && k != Me).ToList()) field.Remove(k);
            myRank = RankOf(Me);
        }

        /// <summary>
        /// Applies a lap reported by the server. The sender's best comes from the server, and for
        /// the player the lap also goes through OnMyLap with the server's rewards.
        /// </summary>
        void OnServerLap(Dictionary<string, object> m)
        {
            string nm = MiniJson.S(m, "name");
            if (!field.TryGetValue(nm, out var r)) field[nm] = r = new Rival { Name = nm, Me = nm == Me };
            r.Best = (float)MiniJson.N(m, "best");
            if (nm == Me) OnMyLap((float)MiniJson.N(m, "time"),
                (MiniJson.I(m, "exp"), MiniJson.I(m, "mito")));
            else myRank = RankOf(Me);
        }

        void EndRoundOffline()
        {
            // Ranking is read once, so the top rows and the own rank come from the same ordering.
            var list = Ranking;
            var top = new List<object>();
            // Up to the three fastest drivers are listed with their rewards, and the player is
            // paid here if among them.
            for (int i = 0; i < Mathf.Min(3, list.Count); i++)
            {
                var r = list[i];
                var rew = Rewards(i + 1);
                top.Add(new Dictionary<string, object> {
                    ["name"] = r.Name, ["level"] = (double)r.Level, ["time"] = (double)r.Best, ["rewards"] = rew });
                if (r.Me) PayTop(rew);
            }
            int rank = RankOf(Me);
            // Builds a result in the same shape as the server's results message, so ShowResults
            // and OpenResults serve both modes.
            ShowResults(new Dictionary<string, object> {
                ["top"] = top,
                ["me"] = new Dictionary<string, object> { ["rank"] = (double)rank, ["time"] = (double)myBest,
                    ["rewards"] = rank >= 1 && rank <= 3 ? Rewards(rank) : new List<object>() }
            });
        }

        /// <summary>
        /// Prizes for places 1 to 3. Type 3 is Mito (3000, 2000 or 1000) and type 5 is experience
        /// (500, 300 or 200); any other place gets an empty list.
        /// </summary>
        static List<object> Rewards(int rank)
        {
            int[] mito = { 3000, 2000, 1000 }, exp = { 500, 300, 200 };
            if (rank < 1 || rank > 3) return new List<object>();
            return new List<object> {
                new Dictionary<string, object> { ["type"] = (double)3, ["amount"] = (double)mito[rank - 1] },
                new Dictionary<string, object> { ["type"] = (double)5, ["amount"] = (double)exp[rank - 1] }
            };
        }

        /// <summary>
        /// Applies Mito and experience entries from a reward list to the profile, saves it, and
        /// plays the level-up effect when the level rose.
        /// </summary>
        static void PayTop(List<object> rewards)
        {
            var p = PlayerProfile.Current;
            if (p == null) return;
            int lv = p.Level;
            foreach (var r in rewards.OfType<Dictionary<string, object>>())
            {
                if (MiniJson.I(r, "type") == 3) p.Mito += MiniJson.I(r, "amount");
                else if (MiniJson.I(r, "type") == 5) p.AddExp(MiniJson.I(r, "amount"));
            }
            p.Save();
            GameFlow.Instance?.RefreshHud();
            if (p.Level > lv) GameEffects.LevelUp(null);
        }

        void ShowResults(Dictionary<string, object> m)
        {
            // Results freeze driving and rival simulation, and the car is locked; Update starts
            // the next round eight seconds later.
            state = State.Results;
            player.ExternalControl = true;
            resultsAt = Time.time + 8f;
            if(GameEffects.Sounds)AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_OVER");GameEffects.Screen("pvp_raceover");
            StartCoroutine(OpenResults(m));
        }

        /// <summary>The results window opens a second after the race-over
        /// effect.</summary>
        IEnumerator OpenResults(Dictionary<string, object> m)
        {
            yield return new WaitForSeconds(1f);
            var ui = UiManager.Instance;
            // Stops if the round moved on during the wait.
            if (!ui || state != State.Results) yield break;
            if (!result) result = ui.Open(ResultDialog);
            if (!result) yield break;
            foreach (var v in result.GetComponentsInChildren<NuiControlView>(true)) v.gameObject.SetActive(true);
            // Rows 1ST to 3RD show the top drivers and row 4TH always shows the player.
            string[] suf = { "1ST", "2ND", "3RD", "4TH" };
            var top = (MiniJson.L(m, "top") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
            var my = MiniJson.O(m, "me");
            for (int i = 0; i < 4; i++)
            {
                // The own row is built from the "me" entry, with a time of 0 when it is missing.
                Dictionary<string, object> row = i == 3
                    ? new Dictionary<string, object>
                    {
                        ["name"] = Me, ["level"] = (double)(PlayerProfile.Current?.Level ?? 1),
                        ["time"] = my != null ? MiniJson.N(my, "time") : 0,
                        ["rewards"] = my != null ? MiniJson.L(my, "rewards") : null
                    }
                    : (i < top.Count ? top[i] : null);
                // A top row is shown only when it carries a positive level.
                bool has = row != null && (i == 3 || MiniJson.I(row, "level") > 0);
                foreach (string n in new[] { "LEVEL", "NAME", "RECORD" })
                    result.SetVisible($"ID_LAPTIMERET_{n}{suf[i]}", has);
                if (has)
                {
                    result.SetText("ID_LAPTIMERET_LEVEL" + suf[i], $"Lv {MiniJson.I(row, "level"),2}");
                    result.SetText("ID_LAPTIMERET_NAME" + suf[i], MiniJson.S(row, "name"));
                    result.SetText("ID_LAPTIMERET_RECORD" + suf[i],
                        MiniJson.N(row, "time") > 0 ? LapText((float)MiniJson.N(row, "time")) : "    -");
                }
                // Up to three reward icons per row: type 3 uses the Mito icon, type 5 the
                // experience icon, and anything else uses the entry's "item" name.
                var rewards = has ? (MiniJson.L(row, "rewards") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
                for (int j = 0; j < 3; j++)
                {
                    bool on=j<rewards.Count;
                    result.SetVisible($"ID_LAPTIMERET_REWARDBASE{suf[i]}_{j+1}",on);
                    string icon=on?MiniJson.I(rewards[j],"type")==3?"i_d_m_1m":MiniJson.I(rewards[j],"type")==5?"exp_icon":MiniJson.S(rewards[j],"item"):null;
                    EventUi.Icon(result,$"ID_LAPTIMERET_REWARDICON{suf[i]}_{j+1}",icon,on);
                }
            }
            int rank = my != null ? MiniJson.I(my, "rank") : 0;
            // All rank digit glyphs start hidden, and then the two position slots are filled.
            for (int i = 0; i <= 9; i++)
                result.SetVisible("ID_LAPTIMERET_MYRANK" + i, false);
            // Tens digit only from 10 up, and units only when ranked. For example, rank 12 shows 1
            // and 2, rank 7 shows only 7, and rank 0 shows nothing.
            Glyph(result, "ID_LAPTIMERET_MYRANK", "ID_LAPTIMERET_POSMYRANK1ST", rank >= 10 ? rank / 10 % 10 : -1);
            Glyph(result, "ID_LAPTIMERET_MYRANK", "ID_LAPTIMERET_POSMYRANK2ND", rank > 0 ? rank % 10 : -1);
        }

        void NewRound()
        {
            var ui = UiManager.Instance;
            if (result)
            {
                if (ui) ui.Close(result);
                result = null;
            }
            // Own laps, best and rank start over for the round.
            myLaps.Clear();myBest = 0f;myRank=0;
            foreach (var r in field.Values)
            {
                r.Best = 0f; r.Laps.Clear();
                // Rivals start their first simulated lap after the countdown, as in Setup.
                r.NextAt = Time.time + StartDelay + (r.Me ? 0f : LapOf(r.Skill));
            }
            // Online rounds take their clock from the server instead.
            if (!online) roundEndsAt = Time.time + OfflineRoundSeconds;
            StartRun();
        }

        /// <summary>Test hook: collapse the remaining wait.</summary>
        internal void ForceRoundEnd() { if (!online) EndRoundOffline(); }

        /// <summary>Test hook: hand the car a finished lap on the spot.</summary>
        internal void ForceLap()
        {
            // Skips a running countdown and releases the car, so the lap is credited at once.
            if (state == State.Countdown) { state = State.Driving; lapStart = Time.time - 1f; player.ExternalControl = false; }
            if (state != State.Driving) return;
            // Marks every gate up to the end of the next lap, reporting each one online just as
            // real driving does.
            int need = (gates.Laps + 1) * track.GatesPerLap;
            // The fake lap lasts 72 to 78 seconds.
            lapStart = Time.time - (75f + UnityEngine.Random.Range(-3f, 3f));
            while (gates.Count < need) { gates.Set(gates.Count + 1);
                if (online) OnlineSession.Instance.Net.Send("lap.gate", new Dictionary<string, object> { ["n"] = gates.Count });
            }
            float time = Time.time - lapStart; lapStart = Time.time;
            float prev = myLaps.Count > 0 ? myLaps[myLaps.Count - 1] : -1f;
            myLaps.Add(time);ShowMark(prev,time,Time.time);
            if (!online) OnMyLap(time, OfflineLapReward());
            // Ends the run after the last lap, without the finish effects Drive plays.
            if (gates.Laps >= track.Laps) { state = State.RunOver; StartCoroutine(NextRun()); }
        }

        /// <summary>
        /// The player's name, or "Driver" without a profile; it is the key of the own entry in
        /// field.
        /// </summary>
        static string Me => PlayerProfile.Current?.Name ?? "Driver";

        /// <summary>Lap time of a simulated rival: length / (30 m/s * skill *
        /// 0.95..1.05), at least 5 m/s.</summary>
        float LapOf(float skill) { return track.Length / Mathf.Max(5f, 30f * skill * UnityEngine.Random.Range(0.95f, 1.05f)); }

        /// <summary>Switches off every control of the dialog except the kept
        /// ids.</summary>
        static void HideAll(NuiView v, params string[] keep)
        {
            if (!v) return;
            foreach (var c in v.GetComponentsInChildren<NuiControlView>(true))
            {
                // Controls without an id name count as the empty string, so they stay hidden
                // unless "" is kept.
                string id = c.Data.IdName ?? "";
                c.gameObject.SetActive(keep.Contains(id));
            }
        }

        Text big;

        /// <summary>The raw image of a dialog control.</summary>
        static RawImage Img(NuiView v, string id)
        {
            var c = v ? v.Control(id) : null;
            return c ? c.GetComponentInChildren<RawImage>(true) : null;
        }

        /// <summary>Shows a digit in a placeholder by copying the texture of the
        /// matching glyph control of the set; a negative digit hides it.</summary>
        static void Glyph(NuiView v, string set, string placeholder, int digit)
        {
            var ph = v ? v.Control(placeholder) : null;if (!ph) return;
            ph.gameObject.SetActive(digit >= 0);
            if (digit < 0) return;
            // The glyph source is the set name with the digit appended, for example set + "7".
            var src = Img(v, set + digit); var dst = ph.GetComponentInChildren<RawImage>(true);
            // The placeholder image is shown only when the copied texture exists.
            if (src && dst) { dst.texture = src.texture; dst.uvRect = src.uvRect; dst.color = src.color; dst.enabled = src.texture; }
        }

        void Hud(float now)
        {
            // Redrawn every frame from the current state, so the play dialog always matches the
            // data.
            var w = play; if (w == null) return;
            w.SetVisible("ID_LAPTIMEPLAY_EXIT", true);

            // Lap counter: current lap / laps of the track.
            int cur = Mathf.Min(LapsDone + 1, Laps);
            // Only the units digit of the lap numbers is drawn, and the current lap never goes
            // past the last one.
            Glyph(w, "ID_LAPTIMEPLAY_LAPCNT_CUR", "ID_LAPTIMEPLAY_LAPCNT_POS2ND", cur % 10);
            Glyph(w, "ID_LAPTIMEPLAY_LAPCNT_TOT", "ID_LAPTIMEPLAY_LAPTOT_POS2ND", Laps % 10);
            w.SetVisible("ID_LAPTIMEPLAY_LAPCNT_POSSLASH", true);
            // Current lap clock mm'ss.mmm.
            int msec = Mathf.Clamp(Mathf.FloorToInt((state == State.Driving ? now - lapStart : 0f) * 1000f), 0, 5940000);
            int min = msec / 60000, sec = msec / 1000 % 60, ms = msec % 1000;
            Glyph(w, "ID_LAPTIMEPLAY_BESTTIME_NUM", "ID_LAPTIMEPLAY_CURTIME_MIN1ST", min / 10 % 10);
            Glyph(w, "ID_LAPTIMEPLAY_BESTTIME_NUM", "ID_LAPTIMEPLAY_CURTIME_MIN2ND", min % 10);
            Glyph(w, "ID_LAPTIMEPLAY_BESTTIME_NUM", "ID_LAPTIMEPLAY_CURTIME_SEC1ST", sec / 10);
            Glyph(w, "ID_LAPTIMEPLAY_BESTTIME_NUM", "ID_LAPTIMEPLAY_CURTIME_SEC2ND", sec % 10);
            Glyph(w, "ID_LAPTIMEPLAY_BESTTIME_NUM", "ID_LAPTIMEPLAY_CURTIME_MS1ST", ms / 100);
            Glyph(w, "ID_LAPTIMEPLAY_BESTTIME_NUM", "ID_LAPTIMEPLAY_CURTIME_MS2ND", ms / 10 % 10);
            Glyph(w, "ID_LAPTIMEPLAY_BESTTIME_NUM", "ID_LAPTIMEPLAY_CURTIME_MS3TH", ms % 10);
            w.SetVisible("ID_LAPTIMEPLAY_CURTIME_COMMA", true);

            // Head count.
            int cnt = Drivers;
            w.SetVisible("ID_LAPTIMEPLAY_PLAYERCNTICON", true);
            Glyph(w, "ID_LAPTIMEPLAY_PLAYERCNT_NUM", "ID_LAPTIMEPLAY_PLAYERCNT_POSTEN", cnt >= 10 ? cnt / 10 % 10 : -1);
            Glyph(w, "ID_LAPTIMEPLAY_PLAYERCNT_NUM", "ID_LAPTIMEPLAY_PLAYERCNT_POSONE", cnt % 10);

            // Leader box.
            var ranking = Ranking;
            var top = ranking.FirstOrDefault();
            w.SetVisible("ID_LAPTIMEPLAY_1STPLAYER_NAME", top != null);
            w.SetVisible("ID_LAPTIMEPLAY_1STPLAYER_TIME", top != null);
            w.SetVisible("ID_LAPTIMEPLAY_1STPLAYER_MARK",top!=null);
            if (top != null)
            {
                w.SetText("ID_LAPTIMEPLAY_1STPLAYER_NAME", top.Name);
                w.SetText("ID_LAPTIMEPLAY_1STPLAYER_TIME", LapText(top.Best));
            }

            // Own rank: NORANK without a lap, else the rank glyphs and suffix.
            var ordered = ranking.ToList();
            int rank = myRank;
            w.SetVisible("ID_LAPTIMEPLAY_NORANK",rank==0);
            for (int i = 0; i <= 9; i++)
            {
                // One glyph per digit value is toggled for units and tens.
                w.SetVisible("ID_LAPTIMEPLAY_RANKONE" + i, rank>0&&rank%10==i);
                w.SetVisible("ID_LAPTIMEPLAY_RANKTEN" + i, rank>=10&&rank/10%10==i);
            }
            // 11th..13th take "th".
            int lastTwo=rank%100;int suffixDigit=lastTwo>=11&&lastTwo<=13?0:rank%10;
            w.SetVisible("ID_LAPTIMEPLAY_RANK_ST",rank>0&&suffixDigit==1);
            w.SetVisible("ID_LAPTIMEPLAY_RANK_ND",rank>0&&suffixDigit==2);
            w.SetVisible("ID_LAPTIMEPLAY_RANK_RD",rank>0&&suffixDigit==3);
            w.SetVisible("ID_LAPTIMEPLAY_RANK_TH",rank>0&&(suffixDigit==0||suffixDigit>3));
            // Sound on a rank change.
            if(rank!=lastRank&&rank>0&&GameEffects.Sounds)AudioLibrary.PlaySfx("sfx/SID_PVP_ROBBY_TEAM");
            lastRank=rank;
            // Standings list: up to four rows around the own rank.
            int from = Mathf.Max(0, rank - 3);
            for (int i = 0; i < 6; i++)
            {
                int ix = from + i;
                // Only the first four of the six slots are used; slots 4 and 5 stay hidden.
                bool has=i<4&&ix<ordered.Count;
                w.SetVisible("ID_LAPTIMEPLAY_LISTBASE" + i, has);
                w.SetVisible("ID_LAPTIMEPLAY_LISTNAME" + i, has);
                w.SetVisible("ID_LAPTIMEPLAY_LISTRECORD" + i, has);
                if (has)
                {
                    var r = ordered[ix];
                    w.SetText("ID_LAPTIMEPLAY_LISTNAME" + i, Pvp.Ordinal(ix+1)+" "+r.Name);
                    w.SetText("ID_LAPTIMEPLAY_LISTRECORD" + i, ListText(r.Best));
                    var bg = w.Control("ID_LAPTIMEPLAY_LISTBASE" + i);
                    // The player's own row is shown as selected.
                    if (bg) bg.Selected = r.Me;
                }
            }

            // Personal best and the last five laps.
            w.SetVisible("ID_LAPTIMEPLAY_MYRECBASE", true);
            w.SetVisible("ID_LAPTIMEPLAY_MYBESTRECORD", true);
            w.SetText("ID_LAPTIMEPLAY_MYBESTRECORD", myBest > 0 ? LapText(myBest) : "    -");
            string[] suf = { "1ST", "2ND", "3RD", "4TH", "5TH" };
            // Shows the last five laps with their round lap numbers. For example, with 7 laps,
            // rows show laps 3 to 7, since n = 7 - 5 + i + 1.
            var laps = myLaps.Skip(Mathf.Max(0, myLaps.Count - 5)).ToList();
            for (int i = 0; i < 5; i++)
            {
                bool has = i < laps.Count;
                int n = myLaps.Count - laps.Count + i + 1;
                // A lap matching the round best, within float tolerance, uses the best-lap control
                // instead of the normal one.
                bool best = has && Mathf.Approximately(laps[i], myBest);
                w.SetVisible("ID_LAPTIMEPLAY_MYREC" + suf[i], has && !best);
                w.SetVisible("ID_LAPTIMEPLAY_MYBEST" + suf[i], has && best);
                if (has) w.SetText("ID_LAPTIMEPLAY_" + (best ? "MYBEST" : "MYREC") + suf[i],
                    $"{n,2}Lap {LapText(laps[i])}");
            }

            // Mark of the last lap.
            foreach (string k in new[] { "POOR", "BAD", "GOOD", "COOL", "GREAT" })
                w.SetVisible("ID_LAPTIMEPLAY_MARK" + k, now < markHide && mark == k);
        }

        public sealed class Rival
        {
            public string Name;
            public int Level;
            public float Best;
            public float Skill;
            public float NextAt;
            public bool Me;
            public readonly List<float> Laps = new List<float>();
        }

        /// <summary>
        /// State flow: StartRun sets Countdown, the countdown end gives Driving, the last lap gives
        /// RunOver and another StartRun, and ShowResults gives Results until NewRound.
        /// </summary>
        enum State
        {
            Joining,
            Countdown,
            Driving,
            RunOver,
            Results,
        }
    }
}
