using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The beginner's timed drift course: a countdown, three gates that each
    /// want a drift or a boost, then the finish, grading and reward.
    /// </summary>
    public sealed class ApprenticeCourse : MonoBehaviour
    {
        /// <summary>
        /// The running course, or null. Setup sets it and Cleanup and OnDestroy clear it.
        /// TutorialButton, BattleZone and Begin refuse to start a second course while it is set.
        /// </summary>
        public static ApprenticeCourse Active { get; private set; }
        /// <summary>
        /// The instructor row the course is at. Show copies its row here, except rows 2 and 8. Once
        /// it is 8 (the timed run), restarts keep it at 8. Check, OnGate and the HUD all branch on
        /// it.
        /// </summary>
        public int Step { get; private set; }
        public bool Lesson { get; private set; }
        /// <summary>Seconds since GO.</summary>
        public float Clock { get; private set; }
        public bool Racing => phase == Phase.Racing;
        public RaceTrack Track => track;
        /// <summary>Finish time in seconds (grading lower is better).</summary>
        public static float LastSeconds { get; private set; }
        /// <summary>Grade of the last finish; -1 before any.</summary>
        public static int LastGrade { get; private set; } = -1;
        /// <summary>Set when the guide should speak once the lot is reloaded.</summary>
        public static bool ErinaPending { get; internal set; }
        public static bool SendNewDriversToLot = true;
        /// <summary>
        /// Seconds before GO; only the last three are shown as digits.
        /// </summary>
        public static float CountdownSeconds = 6f;

        private enum Phase { Script, Countdown, Racing, Done }

        private Phase phase;
        /// <summary>
        /// Stays -1 when the session has no traffic. Cleanup restores the cap only when this is
        /// above 0.
        /// </summary>
        private int prevTraffic = -1;
        private RaceTrack track;
        private DriftCar car;
        private CitySession session;
        private GateTracker gates;
        private readonly List<GameObject> posts = new List<GameObject>();
        private float phaseTime;
        private float driftNow, driftBest;
        /// <summary>
        /// Seconds since the instructor dialog was last open. Show resets it, so each new row
        /// starts the 0.6 s wait in Check afresh.
        /// </summary>
        private float dialogClosedFor;
        private bool countdownFx;
        /// <summary>The step the course was aborted at (0 after a normal end).</summary>
        public static int ReturnStep;

        /// <summary>
        /// Most significant cell first: the minute digit goes into LAP6TH and the last millisecond
        /// digit into LAP1ST. DriftSlots use the same order.
        /// </summary>
        private static readonly string[] LapSlots = { "LAP6TH", "LAP5TH", "LAP4TH", "LAP3RD", "LAP2ND", "LAP1ST" };
        private static readonly string[] DriftSlots = { "DRIFT06", "DRIFT05", "DRIFT04", "DRIFT03", "DRIFT02", "DRIFT01" };

        // The mission view: the big timer and countdown in the centre, the
        // time, distance and keyboard panels.
        private NuiView timeView;
        private NuiView distView;
        private NuiView keyView;
        private PvpHud hud;
        private PvpMinimap minimap;
        private Text bigText;
        private GameObject hudRoot;

        /// <summary>The gates crossed, in order. For the grader and the lesson.</summary>
        public GateTracker Gates => gates;
        /// <summary>Longest drift in seconds since the last gate.</summary>
        public float DriftBest => driftBest;

        private bool failGate1, failGate2;

        /// <summary>
        /// The button that takes the new driver into the course. A new driver
        /// is asked whether to take the lesson or skip it; a repeat player
        /// gets a confirm for the timed run.
        /// </summary>
        public static void TutorialButton()
        {
            // Ignored while a course or another mission runs, so the button can't stack a second
            // course.
            if (Active || GameFlow.MissionActive) return;
            PlayerProfile p = PlayerProfile.Current;
            if (p == null) return;
            if (Apprentice.IsApprentice(p))
            {
                // A new driver who declines the lesson goes to Skip. A repeat player who declines
                // gets nothing further.
                MissionUi.Confirm(GameTables.Text("11340"), () => Begin(true), Skip);
            }
            else
                MissionUi.Confirm(GameTables.Text("11469"), () => Begin(false), null);
        }

        /// <summary>
        /// The new driver reached the battle zone: the instructor speaks and,
        /// if asked to, offers the course afterwards.
        /// </summary>
        public static bool BattleZone(bool thenAsk)
        {
            // Returns false without speaking for a player past the course, or while a course runs.
            if (!Apprentice.IsApprentice(PlayerProfile.Current) || Active) return false;
            ApprenticeHost.Ensure().Talk(1, thenAsk ? (System.Action)TutorialButton : null);
            return true;
        }

        public static void Skip()
        {
            // Skip the race: the reward pick is offered as for a timed-out run.
            if (PvpLobby.IsOpen) PvpLobby.Close();
            // Uses the same 1000 s figure that Finish refuses as a best time. Cancelling the pick
            // leaves the player where they are.
            ApprenticeRewardPick.Open(3, 1000f, ok =>
            {
                if (ok) ApprenticeHost.Ensure().AfterReward(null);
            });
        }

        public static void Begin(bool lesson)
        {
            if (Active) return;
            // Starting a race closes the lobby.
            if (PvpLobby.IsOpen) PvpLobby.Close();
            ApprenticeHost.Ensure().StartCourse(lesson);
        }

        /// <summary>Build the course on the stage the host is standing on.</summary>
        internal static ApprenticeCourse Create(CitySession s, bool lesson, string prevCity)
        {
            RaceTrack t = Apprentice.Track;
            // The course needs the track and a car in the session. Otherwise a message is shown
            // and nothing is built.
            if (t == null || !s || !s.Car) { UiPopup.Message(GameTables.Text("10745"), null); return null; }
            var go = new GameObject("Apprentice Course");
            var c = go.AddComponent<ApprenticeCourse>();
            c.prevCity = prevCity;
            c.Setup(s, t, lesson);
            return c;
        }

        private string prevCity;  // the city the player came from (to step back to afterwards)

        /// <summary>Build the course on the stage handing it over.</summary>
        private void Setup(CitySession s, RaceTrack t, bool lesson)
        {
            Active = this;
            session = s; car = s.Car; track = t;
            Lesson = lesson;
            // No traffic on the course while it runs.
            if (s.Traffic) { prevTraffic = s.Traffic.MaxCars; s.Traffic.MaxCars = 0; s.Traffic.TrimTo(0); }
            // Visible gate posts; they go away with the course.
            BuildPosts();
            BuildHud();
            Apprentice.ReportStart();
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_1stpvp_01.mp3");
            Restart(lesson ? 2 : -1);   // teaching first, or straight to the countdown
        }

        /// <summary>Put the player back at the start line and their state as a new driver's.</summary>
        private void Restart(int script)
        {
            failGate1 = false; failGate2 = false; driftNow = driftBest = 0; dialogClosedFor = 0; Clock = 0;
            gates = new GateTracker(track);
            Vector3 start = track.Line[0];
            // The heading runs from the first line point to the fourth (or the last, on a shorter
            // line), flattened. If the points coincide it falls back to world forward.
            Vector3 heading = track.Line[Mathf.Min(3, track.Line.Count - 1)] - track.Line[0];
            heading.y = 0;
            if (heading.sqrMagnitude < 0.0001f) heading = Vector3.forward;
            heading.Normalize();
            // 8 m behind the start line, facing along the track, on the ground.
            Vector3 pos = RaceMission.Ground(start - heading * 8f);
            RaceMission.Teleport(car, pos, Quaternion.LookRotation(heading, Vector3.up));
            // The car stays held until GO in Update, and Cleanup hands control back.
            car.ExternalControl = true;
            car.BoostGauge = 0;
            // Once the timed run has started, restarts keep it. Otherwise the step follows the
            // mode chosen at the start.
            if (Step != 8) Step = Lesson ? 2 : 8;
            if (script >= 0) { phase = Phase.Script; Show(script); }
            else StartCountdown();
        }

        private void StartCountdown()
        {
            phase = Phase.Countdown; phaseTime = 0;
            // When the effect plays, it carries the countdown and the big text stays empty. It is
            // only tried for countdowns of 6 s or more.
            countdownFx = CountdownSeconds >= 6f && GameEffects.Screen("pvp_countdownstart", 0f);
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_START");
        }

        private void Show(int row)
        {
            // Rows 2 and 8 open a run, so showing them leaves Step as Restart set it.
            if (row is 2 or 8) { /* keep the lesson / timed step */ }
            else Step = row;
            dialogClosedFor = 0;
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_ALERT");
            ApprenticeHost.Ensure().Talk(row, null);
        }

        private void Update()
        {
            if (phase == Phase.Done) return;
            if (!car) { End(false); return; }   // wouldn't happen, but leave no soft lock
            hud?.Tick();
            bool open = MissionUi.ScriptOpen;
            // Counts up only while no dialog is open.
            dialogClosedFor = open ? 0 : dialogClosedFor + Time.deltaTime;
            switch (phase)
            {
                case Phase.Script:
                    car.ExternalControl = true;
                    // The countdown starts on the frame the dialog closes.
                    if (!open) StartCountdown();
                    break;
                case Phase.Countdown:
                    phaseTime += Time.deltaTime;
                    var rb = car.GetComponent<Rigidbody>();
                    // Halves the speed every frame, so the car settles at the line during the
                    // countdown.
                    if (rb) rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, Vector3.zero, 0.5f);
                    // With a 6 s countdown, 2.4 s left shows "3" (rounded up), and "GO!" appears
                    // at 0.
                    float left = CountdownSeconds - phaseTime;
                    // The screen effect carries the countdown when it plays;
                    // otherwise only the last three seconds are shown.
                    if (bigText) bigText.text = countdownFx ? ""
                        : left > 3 ? ""
                        : left > 0 ? Mathf.CeilToInt(left).ToString() : "GO!";
                    // GO releases the car and starts the race clock together. Clock only advances
                    // in Tick.
                    if (left <= 0) { phase = Phase.Racing; phaseTime = 0; car.ExternalControl = false; }
                    break;
                case Phase.Racing:
                    phaseTime += Time.deltaTime;
                    if (bigText && phaseTime > 1f) bigText.text = "";   // "GO!" lingers a moment
                    Tick(Time.deltaTime);
                    break;
            }
            UpdateHud();
        }

        private void Tick(float dt)
        {
            Clock += dt;
            driftNow = car.DriftState != DriftState.None ? driftNow + dt : 0;
            // A 0.4 s drift is dropped once it ends. A 0.8 s drift is kept until a gate uses it.
            if (driftNow > driftBest) driftBest = driftNow;
            // What counts as a drift is the longest drift since the last
            // gate; a short one is forgotten once it ends.
            if (driftNow == 0 && driftBest < 0.5001f) driftBest = 0;

            // Count - 1 is the line just crossed. An index past the last gate is the end line.
            if (gates.Update(car.transform.position)) OnGate(gates.Count - 1);

            // Finish sets the phase to Done, so Check never runs on or after the finish frame.
            if (phase != Phase.Racing) return;
            Check();
        }

        /// <summary>Add drift seconds directly (test fixture - no drifting to make).</summary>
        public void SimulateDrift(float seconds) { driftBest = Mathf.Max(driftBest, seconds); }
        /// <summary>Advance the clock past a gate without waiting it out.</summary>
        public void AddTime(float seconds) { Clock += seconds; }

        /// <summary>A gate was crossed (radius test in GateTracker).</summary>
        private void OnGate(int index)
        {
            // The end line finishes only the timed run. During the lesson, crossing it does
            // nothing.
            if (index >= track.Gates.Count) { if (Step == 8) Finish(); return; }
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_LAPS");
            // Past the lesson steps the gates only count toward the finish.
            if (Step > 7) return;
            switch (index)
            {
                case 0:  // GATE 1: a drift by here
                    // After a miss the player is about to be sent back, so the gate passes
                    // unchecked until the restart.
                    if (Step == 3) break;
                    // Each gate uses up the drift it counted, so the next gate needs a new one.
                    if (driftBest < 0.5001f) { failGate1 = true; Show(3); } else driftBest = 0;
                    break;
                case 1:  // GATE 2: a drift by here, then a full boost gauge
                    if (Step == 3) break;
                    if (driftBest < 0.5001f) { failGate2 = true; Show(3); break; }
                    driftBest = 0;
                    // The gauge is filled to 0.97, and GATE 3 checks whether it is still there.
                    car.BoostGauge = 0.97f; Show(5);
                    break;
                case 2:  // GATE 3
                    if (Step == 3) break;
                    // Row 7 if the gauge was not spent before GATE 3, row 6 if it was.
                    Show(car.BoostGauge < 0.97f ? 6 : 7);
                    break;
            }
        }

        private void Check()
        {
            int g = gates.Count;
            switch (Step)
            {
                case 2:   // timed
                    // Deadlines on the race clock: GATE 1 by 12 s, GATE 2 by 22 s.
                    if (g == 0 && Clock >= 12) { failGate1 = true; Show(3); return; }
                    if (g == 1 && Clock >= 22) { failGate2 = true; Show(3); return; }
                    break;
                case 3:   // left behind: back to the line
                    // at1 covers a miss at GATE 1 and at2 a miss at GATE 2. The restart waits
                    // until 14 s or 24 s, two seconds past that gate's deadline, even when the
                    // miss came earlier.
                    bool at1 = g == 0 || failGate1, at2 = !at1 && (g == 1 || failGate2);
                    if ((at1 && Clock >= 14) || (at2 && Clock >= 24)) { Step = 2; Restart(8); }
                    break;
                case 7:
                    // 0.6 s after the row is closed, the run starts over at the line with row 8.
                    if (dialogClosedFor > 0.6f) { Step = 2; Restart(8); }
                    break;
                case 6:
                    // Row 6 leads straight to the countdown for the timed run.
                    if (dialogClosedFor > 0.6f) { Step = 8; Restart(-1); }
                    break;
            }
        }

        private void Finish()
        {
            float t = Clock;
            int grade = Apprentice.Grade(t);
            LastSeconds = t; LastGrade = grade;
            car.ExternalControl = true;
            var rb = car.GetComponent<Rigidbody>();
            if (rb) rb.linearVelocity = Vector3.zero;
            GameEffects.Screen("pvp_raceover", 0f);
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_OVER");
            PlayerProfile p = PlayerProfile.Current;
            // A best of 0 or less means none is stored yet. Times of 1000 s and over never count.
            if (p != null && t < 1000f && (p.ApprenticeBest <= 0 || t < p.ApprenticeBest))
            {
                // Online, the time is recorded on the server; only an
                // offline run stores a local best.
                if (!OnlineSession.Active) { p.ApprenticeBest = t; p.Save(); }
            }
            phase = Phase.Done;
            // The line for the grade, then the pick panel.
            Step = Apprentice.GradeScript(grade);
            ApprenticeHost.Ensure().Talk(Step, () =>
            {
                // Only a new driver gets the reward pick; anyone else goes straight back.
                if (Apprentice.IsApprentice(PlayerProfile.Current))
                    ApprenticeRewardPick.Open(grade, t, ok =>
                    {
                        // Only a confirmed pick counts as rewarded. A cancel returns the player
                        // without the guide's talk.
                        if (ok) End(true); else End(false);
                    });
                else End(false);
            });
        }

        private void End(bool rewarded)
        {
            phase = Phase.Done;
            // A normal end leaves no step to resume.
            ReturnStep = 0;
            // Everything ApprenticeHost needs, captured before Cleanup
            // destroys this object.
            var host  = ApprenticeHost.Ensure();
            string back = prevCity;
            Cleanup();
            if (rewarded) host.AfterReward(back);   // her talk, then the lot (or city) return
            else host.BackToLot(back);
        }

        /// <summary>
        /// Close the course and remember the step it was at.
        /// </summary>
        public void Abort()
        {
            // Kept so the caller can tell which step the player left at.
            ReturnStep = Step;
            phase = Phase.Done;
            Cleanup();
        }

        private void Cleanup()
        {
            if (Active == this) Active = null;
            // The posts are separate objects, so each is destroyed here.
            foreach (var p in posts) if (p) Destroy(p);
            posts.Clear();
            var ui = UiManager.Instance;
            foreach (var v in new[] { timeView, distView, keyView })
                if (v)
                {
                    // Goes through the UI manager when it exists; otherwise the view objects are
                    // destroyed directly.
                    if (ui) ui.Close(v);
                    else Destroy(v.gameObject);
                }
            timeView = distView = keyView = null;
            hud?.Close(); hud = null;
            minimap?.Close(); minimap = null;
            if (hudRoot) Destroy(hudRoot);
            if (car) car.ExternalControl = false;
            // Only a cap above 0 is put back. A session that started at 0 keeps 0.
            if (session && session.Traffic && prevTraffic > 0) session.Traffic.MaxCars = prevTraffic;
            // The course music gives way to the current city's music.
            if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction without Cleanup, such as a scene unload, so Active never points at a
        /// destroyed course.
        /// </summary>
        private void OnDestroy() { if (Active == this) Active = null; hud?.Close(); minimap?.Close(); }

        private void BuildPosts()
        {
            var shader = Shader.Find("Sprites/Default");
            int i = 0;
            foreach (var g in track.Gates.Concat(new[] { track.End }))
            {
                // True only for the end line, which is appended after the gates and gets thicker
                // yellow posts.
                bool last = i++ == track.Gates.Count;
                foreach (var p in new[] { g.A, g.B })
                {
                    var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    // Without a collider, the car drives through the posts.
                    Object.Destroy(post.GetComponent<Collider>());
                    float gy = 0;
                    float best = float.MaxValue;
                    // The height comes from the track point nearest in x and z, before GroundNear
                    // places the post.
                    foreach (var q in track.Line)
                    {
                        float d = (q.x - p.x) * (q.x - p.x) + (q.z - p.z) * (q.z - p.z);
                        if (d < best) { best = d; gy = q.y; }
                    }
                    post.transform.position = PvpGates.GroundNear(new Vector3(p.x, gy, p.z)) + Vector3.up * 5f;
                    // A Unity cylinder is 2 units tall, so a y scale of 6 makes a 12 m post.
                    // Raised 5 m, its base sits 1 m below the ground point.
                    post.transform.localScale = new Vector3(last ? 1.6f : 1f, 6f, last ? 1.6f : 1f);
                    post.GetComponent<Renderer>().sharedMaterial = OwnedAssets.Track(post, new Material(shader)
                    {
                        color = last ? new Color(1f, 0.85f, 0.1f, 0.5f) : new Color(0.2f, 0.8f, 1f, 0.35f)
                    });
                    posts.Add(post);
                }
            }
        }

        private void BuildHud()
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            hudRoot = NuiView.NewRect("Apprentice HUD", ui.Root).gameObject;
            NuiView.Stretch((RectTransform)hudRoot.transform);

            // The big countdown text.
            var t = NuiView.NewRect("text", hudRoot.transform);
            t.anchorMin = t.anchorMax = t.pivot = new Vector2(0.5f, 0.5f);
            t.sizeDelta = new Vector2(1024, 200);
            bigText = t.gameObject.AddComponent<Text>();
            bigText.font = UiAssets.Font("Verdana 96", out _, out _);
            bigText.fontSize = 96; bigText.fontStyle = FontStyle.Bold;
            bigText.alignment = TextAnchor.MiddleCenter;
            // Clicks pass through the text.
            bigText.raycastTarget = false;
            // Yellow with a black outline.
            bigText.color = new Color(1f, 0.85f, 0.2f);
            t.gameObject.AddComponent<Outline>().effectColor = Color.black;

            hud = PvpHud.Open();
            minimap = PvpMinimap.Open(track);
            // The three panels: time, distance and keys.
            timeView = ui.Open(830000);
            distView = ui.Open(840000);
            keyView  = ui.Open(850000);
            foreach (var v in new NuiView[] { timeView, distView, keyView })
                if (v)
                {
                    MissionUi.ApplyDialogOffset(v);
                    // `*_NUMBER..`: digit sources, not part of the picture.
                    foreach (var c in v.GetComponentsInChildren<NuiControlView>(true))
                        if (c.Data.IdName != null
                            && (c.Data.IdName.Contains("_NUMBER") || c.Data.IdName.EndsWith("NUMBERMINUS")))
                            c.gameObject.SetActive(false);
                }
            // The 4th distance cell is placed one step beyond the 3rd, at the
            // same spacing as the 3rd from the 2nd.
            if (distView)
            {
                var r4 = distView.Control("ID_APPRENTICE_DISTANCE_POS4TH");
                var r3 = distView.Control("ID_APPRENTICE_DISTANCE_POS3RD");
                var r2 = distView.Control("ID_APPRENTICE_DISTANCE_POS2ND");
                if (r4 && r3 && r2)
                {
                    var r = (RectTransform)r4.transform;
                    var s = (RectTransform)r3.transform;
                    var d = (RectTransform)r2.transform;
                    r.anchorMin = s.anchorMin; r.anchorMax = s.anchorMax; r.pivot = s.pivot;
                    // For example, with POS2ND at x 100 and POS3RD at x 60, POS4TH goes to x 20.
                    r.anchoredPosition = s.anchoredPosition + (s.anchoredPosition - d.anchoredPosition);
                }
            }
        }

        /// <summary>The 6-cell digital timer: minutes, seconds, milliseconds.</summary>
        private static void Digits(NuiView v, string prefix, string[] slots, float seconds)
        {
            if (!v) return;
            // There is only one minute cell, so the time stops at 9:59.999 (599999 ms).
            int ms = Mathf.Clamp(Mathf.FloorToInt(seconds * 1000), 0, 599999);
            int min = ms / 60000, sec = ms / 1000 % 60, frac = ms % 1000;
            // 75.4321 s gives 75432 ms, which is 1 min, 15 s and 432 ms, shown in the cells as 1 1
            // 5 4 3 2.
            int[] n = { min % 10, sec / 10, sec % 10, frac / 100, frac / 10 % 10, frac % 10 };
            // Digit d is copied from NUMBER(d+1): 0 from NUMBER01, 9 from NUMBER10.
            for (int i = 0; i < 6; i++) Copy(v, prefix + slots[i], prefix + "NUMBER" + (n[i] + 1).ToString("00"));
        }

        private static void Copy(NuiView v, string dstId, string srcId)
        {
            var dst = MissionUi.Image(v, dstId);
            var src = MissionUi.Image(v, srcId);
            if (!dst || !src) return;
            dst.texture = src.texture;
            dst.uvRect = src.uvRect;
            // A cell whose source has no texture is hidden.
            dst.enabled = src.texture;
        }

        private void UpdateHud()
        {
            // Shows zero until GO; after the finish, the final time stays up.
            float shown = phase == Phase.Racing || phase == Phase.Done ? Clock : 0;
            hud?.Set(1, 1, 1, 1, shown, 0);
            if (minimap != null && minimap.IsOpen && car)
                minimap.Draw(car.transform, -1, new List<(Transform, int)>());
            if (timeView)
            {
                Digits(timeView, "ID_APPRENTICE_TIME_", LapSlots, shown);

                // The drift timer, shown until GATE 2 is passed.
                bool show = Step <= 7 && gates != null && gates.Count < 2;
                foreach (var s in DriftSlots.Concat(new[] { "DRIFTSECOND", "DRIFTMS", "DRIFTMARK", "DRIFTICON" }))
                    timeView.SetVisible("ID_APPRENTICE_TIME_" + s, show);
                if (show)
                {
                    int ms = Mathf.Clamp(Mathf.FloorToInt(driftBest * 1000), 0, 599999);
                    int sec = ms / 1000 % 60, frac = ms % 1000;
                    int[] n = { ms / 60000 % 10, sec / 10, sec % 10, frac / 100, frac / 10 % 10, frac % 10 };
                    for (int i = 0; i < 6; i++)
                        Copy(timeView, "ID_APPRENTICE_TIME_" + DriftSlots[i],
                            "ID_APPRENTICE_TIME_NUMBER" + (n[i] + 1).ToString("00"));
                }
            }
            if (distView)
            {
                // The distance left to the finish in metres, up to 4 digits;
                // it blinks from 1200 m on.
                int left = Mathf.Clamp(Mathf.RoundToInt(car
                    ? Vector3.Distance(Flat(car.transform.position), Flat(track.End.Centre)) : 0), 0, 9999);
                string[] slot = { "POS4TH", "POS3RD", "POS2ND", "POS1ST" };
                // 1234 m gives cells 1 2 3 4. At 45 m only the last two cells show, because of the
                // rule below.
                int[] dn = { left / 1000, left / 100 % 10, left / 10 % 10, left % 10 };
                // From 1200 m on, the digits are hidden for the second half of every 0.5 s.
                bool hide = left <= 1200 && Mathf.Repeat(Time.time, 0.5f) > 0.25f;
                for (int i = 0; i < 4; i++)
                {
                    Copy(distView, "ID_APPRENTICE_DISTANCE_" + slot[i],
                        "ID_APPRENTICE_DISTANCE_NUMBER" + (dn[i] + 1).ToString("00"));
                    // POS4TH only shows from 1000 m up, POS3RD from 100.
                    bool show = i == 0 ? left >= 1000 : i == 1 ? left >= 100 : true;
                    distView.SetVisible("ID_APPRENTICE_DISTANCE_" + slot[i], show && !hide);
                }
                distView.SetVisible("ID_APPRENTICE_DISTANCE_POINT", false);
                distView.SetVisible("ID_APPRENTICE_DISTANCE_METER", true);
            }
            if (keyView)
            {
                int g = gates != null ? gates.Count : 0;
                // The key hints are only for the lesson steps and vanish after the finish.
                bool live = Step <= 7 && phase != Phase.Done;
                // Before GATE 1 the hint is SHIFT with RIGHT, and before GATE 2 it is SHIFT with
                // LEFT. Between GATE 2 and GATE 3 it is CTRL with UP.
                bool shiftHint = live && g < 2, ctrlHint = live && g == 2;
                keyView.SetVisible("ID_APPRENTICE_KEY_SHIFT", shiftHint);
                keyView.SetVisible("ID_APPRENTICE_KEY_CTRL", ctrlHint);
                keyView.SetVisible("ID_APPRENTICE_KEY_PLUS", shiftHint || ctrlHint);
                keyView.SetVisible("ID_APPRENTICE_KEY_RIGHT", live && g == 0);
                keyView.SetVisible("ID_APPRENTICE_KEY_LEFT", live && g == 1);
                keyView.SetVisible("ID_APPRENTICE_KEY_UP", ctrlHint);
            }
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0, v.z); }
    }
}
