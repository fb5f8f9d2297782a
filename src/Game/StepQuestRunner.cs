/*
 * Runs a multi-step quest for the player's car. Each frame Update checks the current step's timer,
 * speed band, trailing distance and crash count, and whether the car has reached the step's post.
 * Accepting, passing, failing, abandoning and claiming each go through Progress.Op or
 * Progress.Reward, which change the PlayerProfile, and the runner moves on only in the callback;
 * the static pending flag holds Update back until then. The step index and a done counter live in
 * the profile, so Quest, Step, Done and CurrentStep are all read from it. Static entry points
 * reach the live runner through Instance, which Attach sets, and the beacon, minimap markers and
 * HUD panels follow the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    // Runs the mother and side step quests: talk at a giver, reach posts, keep speed, trail a HUV,
    // survive crash+time gauges - plus the ROO chase. It stacks over whichever city the player is in;
    // every step of progress is reported to the server.
    public sealed class StepQuestRunner : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach and cleared in OnDestroy only while it still points at this runner; the
        /// static quest calls use it with ?. so they skip the runner's part when none exists.
        /// </summary>
        public static StepQuestRunner Instance { get; private set; }

        public CitySession Session;
        /// <summary>
        /// Compared with MissionPosts.CityOf(post) so the beacon and minimap marker appear only in
        /// the post's own city, and passed to QuestTrailCar.Spawn and StepQuests.GiversIn.
        /// </summary>
        public string City;

        /// <summary>
        /// Horizontal distances from MissionPosts.Flat. PostRadius counts the car as at a step or
        /// end post; step arrival also needs under 40 units of height difference. GiverRadius is
        /// how close a giver's post must be before its offer opens, and StakeoutRadius is how near
        /// the trailed car must pass during a stakeout.
        /// </summary>
        public float PostRadius = 25f;
        public float GiverRadius = 18f;
        public float StakeoutRadius = 45f;

        /// <summary>
        /// Seconds a speed or trailing limit may be broken without a break before the step fails;
        /// the running totals drop back to zero as soon as the car is inside the limit again.
        /// </summary>
        public const float GraceSeconds = 10f;
        /// <summary>
        /// A Stop post only counts below this speed; at 11 km/h or more the arrival is simply tried
        /// again on the next frame.
        /// </summary>
        public const float StopKmh = 11f;

        /// <summary>
        /// View ids handed to UiManager.Open for the time, crash, speed, trailing, too-close and
        /// crash-effect panels.
        /// </summary>
        public const int TimeId = 730000, CrashId = 740000, SpeedId = 750000, FollowId = 760000, QuestionId = 770000, EffectId = 780000;

        /// <summary>
        /// Counts down only for steps whose Seconds is above zero, starting from
        /// StepQuests.StepSeconds for the step and the current try count.
        /// </summary>
        private float timeLeft;
        /// <summary>
        /// Unbroken seconds outside the speed band and, below, outside the trailing range; either
        /// one passing GraceSeconds fails the step.
        /// </summary>
        private float speedBad;
        private float followBad;
        /// <summary>
        /// Seconds the trailed car has spent within StakeoutRadius, or after finishing its route,
        /// during a stakeout; more than two completes the step.
        /// </summary>
        private float stakeoutPassed;
        /// <summary>
        /// After a counted crash this runs down for one second, so a collision lasting several
        /// frames adds a single crash; it only runs while the gauges are not blocked.
        /// </summary>
        private float crashCooldown;
        /// <summary>
        /// Time.time at which UpdateHud closes the crash-effect panel, set 1.5 seconds after the
        /// latest crash.
        /// </summary>
        private float effectHide;
        /// <summary>
        /// Time.time before which Givers does not scan again.
        /// </summary>
        private float nextGiverCheck;
        /// <summary>
        /// Counts down to the next beacon Refresh, every quarter second.
        /// </summary>
        private float beaconCheck;
        private int crashes;
        /// <summary>
        /// When false, Update calls BeginStep. Advance and Fail set it to true themselves so a step
        /// is not restarted while a report or the penalty dialog is out.
        /// </summary>
        private bool stepStarted;
        /// <summary>
        /// waitingChase holds the timer after a Chase step has been passed until chaseWon or
        /// chaseLost, set by the chase's Finished event, tell Update to advance or fail.
        /// </summary>
        private bool waitingChase;
        private bool chaseWon;
        private bool chaseLost;
        /// <summary>
        /// Marks that a stakeout has spawned its car, which switches Update from arrival checks to
        /// the stakeout rules.
        /// </summary>
        private bool targetSpawned;
        /// <summary>
        /// Static, so it outlives a replaced runner: true from Report until its callback. Meanwhile
        /// Update stops before any step logic and ForceAdvance does nothing.
        /// </summary>
        private static bool pending;
        /// <summary>
        /// The one post whose offer or end dialog was just closed, with the Time.time before which
        /// it is not reopened: 60 seconds for a giver, 20 for the end post.
        /// </summary>
        private string declinedPost;
        private float declinedUntil;

        /// <summary>
        /// Captures three signed decimal numbers as groups 1 to 3; PlayScript uses only the first
        /// jump tag in a script.
        /// </summary>
        private static readonly Regex JumpTag = new Regex(@"<jump\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*>");
        /// <summary>
        /// Matches ROO or OMD in any letter case; PlayScript upper-cases the capture before
        /// comparing it.
        /// </summary>
        private static readonly Regex EndingTag = new Regex(@"<ending\s+(ROO|OMD)\s*>", RegexOptions.IgnoreCase);

        /// <summary>
        /// Read fresh on every use, so each member sees the current profile's progress.
        /// </summary>
        private static PlayerProfile P { get { return PlayerProfile.Current; } }

        /// <summary>
        /// Reuses a runner already on the session's object or adds one, then points Instance at it;
        /// a null or destroyed session gives null. Clearing pending drops any wait left by an
        /// earlier runner's report.
        /// </summary>
        public static StepQuestRunner Attach(CitySession session, string city)
        {
            if (!session) { return null; }
            StepQuestRunner runner;
            if (!session.TryGetComponent(out runner)) { runner = session.gameObject.AddComponent<StepQuestRunner>(); }
            runner.Session = session;
            runner.City = city;
            Instance = runner;
            pending = false;
            return runner;
        }

        private void OnDestroy()
        {
            // ClearStep removes the panels and the trailed car; the beacon and crash sensor this
            // runner created are destroyed after it.
            if (Instance == this) { Instance = null; }
            ClearStep();
            if (beacon) { Destroy(beacon.gameObject); }
            if (sensor) { Destroy(sensor); }
        }

        // ------------------------------------------------------------------ state machine

        /// <summary>The running quest, if any.</summary>
        public StepQuest Quest { get { return StepQuests.Running(P); } }

        /// <summary>Current step index; equal to Steps.Count while sitting on the end post.</summary>
        public int Step { get { return P?.StepQuest?.Step ?? 0; } }

        /// <summary>True once the player is on the end post waiting to finish the quest.</summary>
        public bool Done { get { return P?.StepQuest != null && P.StepQuest.QuestId > 0 && P.StepQuest.Counter > 0; } }

        /// <summary>The step in progress (or null on the end post).</summary>
        public QuestStep CurrentStep { get { StepQuest q = Quest; int s = Step; return q == null || s < 0 || s >= q.Steps.Count ? null : q.Steps[s]; } }

        /// <summary>The previous step, which decides whether the player is still to trail the HUV.</summary>
        public QuestStep PreviousStep { get { StepQuest q = Quest; int s = Step - 1; return q == null || s < 0 || s >= q.Steps.Count ? null : q.Steps[s]; } }

        public float TimeLeft { get { return timeLeft; } }

        /// <summary>
        /// Passed to StepQuests when working out a step's time, crash and trailing limits; Report
        /// raises it each time step 0 is reported, up to 10.
        /// </summary>
        public static int Tries { get { return P?.StepQuestTries ?? 0; } }

        public int Crashes { get { return crashes; } }

        public QuestTrailCar Target { get { return target; } }

        /// <summary>Whether the HUV to be trailed during the <em>current</em> step is up ahead.</summary>
        public bool Trailing { get { return target && PreviousStep != null && (PreviousStep.Kind == StepKind.Trail || PreviousStep.Kind == StepKind.TrailFar); } }

        /// <summary>
        /// Prefers GameFlow's player car; the session's car is used only when no GameFlow instance
        /// exists.
        /// </summary>
        private DriftCar Car { get { return GameFlow.Instance ? GameFlow.Instance.PlayerCar : Session ? Session.Car : null; } }

        // ------------------------------------------------------------------ taking quests

        /// <summary>The station's giver: its running quest first, then any it offers - browsable
        /// with ◀ ▶.</summary>
        public static void OpenStation(CityMapInfo.Icon station, Action closed = null)
        {
            PlayerProfile me = P;
            // Even with no station or profile the closed callback runs, so the caller's flow goes
            // on.
            if (station == null || me == null) { if (closed != null) { closed(); } return; }
            StepQuest running = StepQuests.Running(me);
            if (running != null)
            {
                // A finished quest (Counter above zero) opens its end dialog only at its own end
                // post, compared ignoring case; any other station only shows a message with the
                // running quest's title.
                if (me.StepQuest.Counter > 0 && string.Equals(running.EndPost, station.Id, StringComparison.OrdinalIgnoreCase))
                {
                    Instance?.OpenEnd(closed);
                    return;
                }
                UiPopup.Message(MissionText.Get("10192") + "\n" + running.Title, closed);
                return;
            }
            var list = StepQuests.AvailableAt(station.Id, me);
            if (list.Count == 0) { UiPopup.Message(MissionText.Get("10191"), closed); return; }
            Offer(list, 0, closed);
        }

        /// <summary>
        /// The quest last put in the accept dialog; it stays set after the dialog closes.
        /// </summary>
        public static StepQuest OfferedQuest { get; private set; }

        /// <summary>The accept dialog, browsing through <paramref name="list"/> without moving.</summary>
        public static void Offer(List<StepQuest> list, int index, Action closed = null)
        {
            if (list == null || list.Count == 0) { return; }
            // Wraps the index into range both ways. Example: three quests and index -1 give ((-1 %
            // 3) + 3) % 3 = 2, the last one.
            index = ((index % list.Count) + list.Count) % list.Count;
            StepQuest q = list[index];
            // Browse buttons exist only with two or more quests; each reopens the dialog one place
            // over and relies on the wrap above.
            Action prev = list.Count > 1 ? (Action)(() => Offer(list, index - 1, closed)) : null;
            Action next = list.Count > 1 ? (Action)(() => Offer(list, index + 1, closed)) : null;
            OfferedQuest = q;
            // Accepting closes the script, runs Accept, then calls closed; cancelling only calls
            // closed, which givers use to start their cooldown.
            MissionUi.Script(q.StartScript, q.Title, true, () => { MissionUi.CloseScript(); Accept(q); closed?.Invoke(); },
                () => closed?.Invoke(), "ID_QUESTDIALOG_RECV", prev, next);
        }

        public static void Accept(StepQuest q)
        {
            PlayerProfile me = P;
            if (me == null || q == null) { return; }
            // Only one step quest may run, and none may start while a chase, delivery, patrol,
            // race or online race is active.
            if (StepQuests.Running(me) != null) { UiPopup.Message(MissionText.Get("10192")); return; }
            if (ChaseMission.Active || DeliveryService.Active || PatrolMission.Active || RaceMission.Active || OnlineRace.Active)
            { UiPopup.Message(MissionText.Get("10186")); return; } // can't start one while on another job
            // Refusal gives null when the quest may be taken, otherwise the text to show.
            string blocked = StepQuests.Refusal(me, q);
            if (blocked != null) { UiPopup.Message(blocked); return; }
            int id = q.Number;
            // Stamping the time here stops an arrival within MinStepGap of accepting from
            // counting, such as a first post at the giver's own spot.
            lastReportAt = Time.unscaledTime;
            // Progress.Op gets the operation name, its arguments, the change to make to the
            // profile and a callback with the result; the first step only begins in that callback,
            // and only when the result is Ok.
            Progress.Op("quest.accept", new Dictionary<string, object> { ["number"] = id }, () =>
            {
                // New progress starts at step 0 with Counter 0, which means not done, and the try
                // count starts over.
                me.StepQuest = new QuestProgress { QuestId = id, Step = 0, Counter = 0 };
                me.StepQuestTries = 0;
                return new Progress.Result { Ok = true };
            }, r =>
            {
                if (!r.Ok) { return; }
                AudioLibrary.PlaySfx("sfx/SID_ARBEIT_ACCEPT");
                ChatBox.System(MissionText.Get("10122", q.Title));
                Instance?.BeginStep();
            });
        }

        public static void Abandon()
        {
            StepQuest q = StepQuests.Running(P);
            if (q == null) { return; }
            // The step is cleared before the abandon is reported; Refresh runs in the callback
            // whatever the result, hiding the beacon once no quest runs.
            Instance?.ClearStep();
            int id = q.Number;
            Progress.Op("quest.abandon", new Dictionary<string, object> { ["number"] = id }, () =>
            {
                P.StepQuest = new QuestProgress();
                P.StepQuestTries = 0;
                return new Progress.Result { Ok = true };
            }, r => { if (r.Ok) { ChatBox.System(MissionText.Get("10124", q.Title)); } Instance?.Refresh(); });
        }

        /// <summary>After a failure: the penalty dialog's retry button.</summary>
        public static void Retry()
        {
            // Restarts from the first step: reporting step 0 raises the try count, and BeginStep
            // then reads limits for the new count.
            StepQuest q = StepQuests.Running(P);
            if (q == null) { return; }
            Instance?.ClearStep();
            Report(q, 0, false, () => Instance?.BeginStep());
        }

        /// <summary>
        /// Writes the step index and the done flag to the profile; done becomes Counter 1, which
        /// Done reads. While the result is out pending holds Update, and after runs only on an Ok
        /// result.
        /// </summary>
        private static void Report(StepQuest q, int step, bool done, Action after)
        {
            pending = true;
            lastReportAt = Time.unscaledTime;
            Progress.Op("quest.step", new Dictionary<string, object> { ["number"] = q.Number, ["step"] = step, ["done"] = done }, () =>
            {
                P.StepQuest.Step = step;
                P.StepQuest.Counter = done ? 1 : 0;
                // Each report of step 0, which Retry makes, adds one try up to 10; Accept resets
                // the count separately.
                if (step == 0) { P.StepQuestTries = Mathf.Min(10, P.StepQuestTries + 1); }
                return new Progress.Result { Ok = true };
            }, r => { pending = false; if (r.Ok) { after?.Invoke(); } });
        }

        // ------------------------------------------------------------------ the step in progress

        public void BeginStep()
        {
            // Starts the current step fresh after clearing the last one: the timer comes from
            // StepSeconds with the current tries, crashes go to zero, and a crash sensor is added
            // to the car if there is none. With no quest it only refreshes, which hides the
            // beacon.
            ClearStep();
            if (Quest == null) { Refresh(); return; }
            stepStarted = true;
            QuestStep st = CurrentStep;
            timeLeft = StepQuests.StepSeconds(st, Tries);
            crashes = 0;
            if (!sensor && Car) { sensor = Car.gameObject.AddComponent<QuestCrashSensor>(); }
            Refresh();
        }

        public void ClearStep()
        {
            // Resets the per-step flags and gauges, destroys the trailed car and closes every HUD
            // panel; timeLeft, crashes, the beacon and the sensor are left for BeginStep, Advance
            // and OnDestroy.
            stepStarted = false;
            waitingChase = chaseWon = chaseLost = targetSpawned = false;
            speedBad = followBad = stakeoutPassed = 0f;
            if (target) { Destroy(target.gameObject); }
            target = null;
            var ui = UiManager.Instance;
            if (ui)
            {
                // The array is a snapshot of the six fields, so panels never opened show up as
                // null and are skipped.
                foreach (NuiView v in new[] { timeView, crashView, speedView, followView, questionView, effectView })
                { if (v) { ui.Close(v); } }
            }
            timeView = crashView = speedView = followView = questionView = effectView = null;
        }

        /// <summary>Beacon on the post of whichever step is live, shown only in the post's own city.</summary>
        private void Refresh()
        {
            StepQuest q = Quest;
            if (q == null) { if (beacon) { beacon.Hide(); } return; }
            // The live post is the end post once Done, otherwise the current step's post.
            string post = Done ? q.EndPost : CurrentStep?.Post;
            CityMapInfo.Icon icon = MissionPosts.Find(post);
            // The model is chosen when the beacon is first created, from the step live at that
            // moment; later calls only move or hide it.
            if (!beacon) { beacon = MissionBeacon.Create("Quest Beacon", MarkerNif(q, Done ? null : CurrentStep), new Color(0.3f, 0.9f, 1f, 0.35f)); }
            DriftCar car = Car;
            // The beacon shows only when the post is found, lies in this runner's city and the car
            // is not already within PostRadius of it.
            bool atPost = car && icon != null && MissionPosts.Flat(car.transform.position, icon.Position) < PostRadius;
            if (icon != null && MissionPosts.CityOf(post) == City && !atPost) { beacon.MoveTo(icon.Position); return; }
            beacon.Hide();
        }

        /// <summary>The beacon model a quest's posts show, by track and step kind.</summary>
        public static string MarkerNif(StepQuest q, QuestStep st)
        {
            // A null step means the end post; Stop and Stakeout share the stop model, and any
            // other kind not named here uses the normal one.
            string kind = st == null ? "end" :
                st.Kind == StepKind.Pass ? "pass" :
                st.Kind == StepKind.Stop || st.Kind == StepKind.Stakeout ? "stop" : "normal";
            // A step naming its own marker (mq_* or sq_*) - else by track.
            if (st != null && !string.IsNullOrEmpty(st.Marker) && (st.Marker.StartsWith("mq_") || st.Marker.StartsWith("sq_")))
            { return "game\\" + st.Marker + ".nif"; }
            // Example: a side quest's Pass step gives game\sq_pass_cityhall.nif; main quests end
            // in Factions.MarkerSide instead of cityhall.
            if (!q.IsMain) { return "game\\sq_" + kind + "_cityhall.nif"; }
            return "game\\mq_" + kind + "_" + Factions.MarkerSide + ".nif";
        }

        // ------------------------------------------------------------------ watching

        private void Update()
        {
            // Each frame runs in order: keep the sensor on the driven car, offer givers when no
            // quest runs, wait out a pending report, restart the step if needed, refresh the
            // beacon, handle the end post once Done, then the gauges, the post and the HUD.
            DriftCar car = Car;
            PlayerProfile me = P;
            if (!car || me == null) { return; }
            // After a change of car the old sensor is removed and a new one added, so crashes are
            // counted on the car being driven.
            if (sensor == null || sensor.gameObject != car.gameObject)
            {
                if (sensor) { Destroy(sensor); } // left this car for another
                sensor = car.gameObject.AddComponent<QuestCrashSensor>();
            }
            StepQuest q = Quest;
            if (q == null)
            {
                if (stepStarted) { ClearStep(); }
                if (beacon) { beacon.Hide(); }
                Givers(car);
                return;
            }
            // Nothing is checked while a report is out, so a step cannot be passed or failed
            // twice.
            if (pending) { return; }
            if (!stepStarted) { BeginStep(); }
            beaconCheck -= Time.deltaTime;
            if (beaconCheck <= 0f) { beaconCheck = 0.25f; Refresh(); }
            if (Done) { EndPost(car, q); return; }
            QuestStep st = CurrentStep;
            if (st == null) { return; }
            // While a script dialog, the undercity stage or the parking lot is active, the timer,
            // speed, trailing and crash gauges and arrival are all paused.
            bool blocked = MissionUi.ScriptOpen || UndercityStage.Active || (GameFlow.Instance && GameFlow.Instance.InParkingLot);
            float dt = Time.deltaTime;
            Vector3 at = car.transform.position;
            // the chase is being run: keep the gauges paused until it lands
            if (waitingChase)
            {
                // A chase result is acted on even while blocked: a win passes the step that
                // followed the Chase step, a loss fails it.
                if (chaseWon) { waitingChase = false; Advance(q); return; }
                if (chaseLost) { waitingChase = false; Fail(q); return; }
            }
            if (!blocked)
            {
                // The timer holds during a chase; once it drops below zero the step fails.
                if (st.Seconds > 0 && !waitingChase)
                {
                    timeLeft -= dt;
                    if (timeLeft < 0f) { Fail(q); return; }
                }
                if (st.SpeedMin > 0 || st.SpeedMax > 0)
                {
                    float kph = car.SpeedKmh;
                    // A SpeedMax of zero means no upper limit. Example: SpeedMin 60 and SpeedMax 0
                    // fail the step after more than ten unbroken seconds below 60 km/h.
                    bool bad = kph < st.SpeedMin || (st.SpeedMax > 0 && kph > st.SpeedMax);
                    speedBad = bad ? speedBad + dt : 0f;
                    if (speedBad > GraceSeconds) { Fail(q); return; }
                }
                if (Trailing)
                {
                    float gap = MissionPosts.Flat(at, target.transform.position);
                    int max = StepQuests.StepFollowMax(st, Tries);
                    // A trailing max of zero likewise removes the far bound, while FollowMin
                    // always applies.
                    bool outOfRange = gap < st.FollowMin || (max > 0 && gap > max);
                    followBad = outOfRange ? followBad + dt : 0f;
                    if (followBad > GraceSeconds) { Fail(q); return; }
                }
                if (sensor)
                {
                    bool hitTarget;
                    // TakeHit is told which object is the trailed car and reports through
                    // hitTarget whether that car was struck; striking it while trailing fails the
                    // step at once, whatever the crash limit.
                    if (sensor.TakeHit(out hitTarget, target ? target.gameObject : null))
                    {
                        if (hitTarget && Trailing) { Fail(q); return; }
                        // At most one crash a second is counted, and the count stops at 9 to fit
                        // the digit panels. Example: with a limit of 3 the third counted crash
                        // fails the step; with a limit of 0 crashes are counted but never shown
                        // and never fail.
                        if (crashCooldown <= 0f)
                        {
                            crashCooldown = 1f;
                            crashes = Mathf.Min(9, crashes + 1);
                            int max = StepQuests.StepCrashes(st, Tries);
                            if (max > 0) { ShowCrashEffect(max); if (crashes >= max) { Fail(q); return; } }
                        }
                    }
                }
                crashCooldown -= dt;
            }
            // arriving at the step's post
            CityMapInfo.Icon icon = MissionPosts.Find(st.Post);
            // Arrival needs both the flat PostRadius and under 40 units of height difference, so a
            // post on a road above or below does not count.
            bool inPost = icon != null && MissionPosts.Flat(at, icon.Position) < PostRadius && Mathf.Abs(at.y - icon.Position.y) < 40f;
            if (st.Kind == StepKind.Stakeout && targetSpawned)
            {
                // by the time the HUV has rolled past, the player must still be in the post
                if (!inPost && !blocked) { Fail(q); return; }
                // Time near the car, or after it finished its route, adds up; more than two
                // seconds of it, or the car being gone, passes the stakeout.
                if (target && (MissionPosts.Flat(at, target.transform.position) < StakeoutRadius || target.Finished))
                { stakeoutPassed += dt; }
                if (!target || stakeoutPassed > 2f) { Advance(q); return; }
            }
            else if (inPost && !blocked && !waitingChase)
            {
                // A step right after a Chase step is passed by the chase result, not by arriving.
                // The gap check stops a second arrival being reported too soon: after a report at
                // 100.0 s of unscaled time, the next arrival counts from 101.2 s.
                if ((PreviousStep == null || PreviousStep.Kind != StepKind.Chase) && Time.unscaledTime - lastReportAt >= MinStepGap) // one report per step
                { ArriveAt(q, st, icon, car); }
            }
            // The HUD updates only on frames where no branch above returned.
            UpdateHud(q, st, car);
        }

        /// <summary>Shortest time between two step reports.</summary>
        public const float MinStepGap = 1.2f;
        /// <summary>
        /// Static and set well in the past, so the first arrival after loading is never held back
        /// by MinStepGap.
        /// </summary>
        private static float lastReportAt = -10f;

        private void ArriveAt(StepQuest q, QuestStep st, CityMapInfo.Icon icon, DriftCar car)
        {
            // Each kind plays its step script and advances, except a Stop reached too fast, which
            // waits for a later frame, and a Stakeout, which only spawns its car and leaves the
            // passing to Update.
            switch (st.Kind)
            {
                case StepKind.Arrive:
                    Arrived("10126", q, icon);
                    PlayStepScript(q, st);
                    Advance(q);
                    break;
                case StepKind.Stop:
                    if (car.SpeedKmh >= StopKmh) { break; }
                    Arrived("10126", q, icon);
                    PlayStepScript(q, st);
                    Advance(q);
                    break;
                case StepKind.Pass:
                    Arrived("10127", q, icon);
                    PlayStepScript(q, st);
                    Advance(q);
                    break;
                case StepKind.Trail:
                case StepKind.TrailFar:
                    // Without a car to trail the step still passes, without its script, and the
                    // next step has no trailing gauge because Trailing needs a target.
                    if (!SpawnTarget(q)) { Arrived("10126", q, icon); Advance(q); break; }
                    Arrived("10128", q, icon);
                    PlayStepScript(q, st);
                    // keepTarget carries the spawned car over into the next step, where it is
                    // trailed.
                    Advance(q, keepTarget: true);
                    break;
                case StepKind.Stakeout:
                    // Stops a stakeout spawning again while the player sits in the post.
                    if (targetSpawned) { break; }
                    targetSpawned = true;
                    // If the spawn fails target stays null, and Update passes the stakeout on its
                    // next frame.
                    SpawnTarget(q);
                    Arrived("10129", q, icon);
                    PlayStepScript(q, st);
                    break;
                case StepKind.Chase:
                    // StartChase runs before Advance because a chase that could not begin counts
                    // as won, and Advance carries that flag over.
                    StartChase(q);
                    Arrived("10126", q, icon);
                    PlayStepScript(q, st);
                    Advance(q, chase: true);
                    break;
            }
        }

        private static void Arrived(string id, StepQuest q, CityMapInfo.Icon icon)
        {
            // The chat line gets the quest title and the post's name, or an empty name when the
            // post is unknown.
            AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_ACCEPT");
            ChatBox.System(MissionText.Get(id, q.Title, icon?.Name ?? ""));
        }

        private static void PlayStepScript(StepQuest q, QuestStep st) { PlayScript(st.Script, q.Title); }

        /// <summary>Step and post scripts can move the player and end the game: <c>&lt;jump x y z&gt;</c>
        /// teleports the player's car and <c>&lt;ending ROO|OMD&gt;</c> plays the ending credits.</summary>
        public static void PlayScript(string script, string title)
        {
            // A null or empty script does nothing, including no ending credits.
            if (string.IsNullOrEmpty(script)) { return; }
            Match jump = JumpTag.Match(script);
            DriftCar car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            if (jump.Success && car)
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // The tag's first number becomes x, its third y and its second z, parsed with the
                // invariant culture so a dot is always the decimal sign. The point goes through
                // RaceMission.Ground and the car keeps its rotation.
                var at = new Vector3(float.Parse(jump.Groups[1].Value, inv), float.Parse(jump.Groups[3].Value, inv), float.Parse(jump.Groups[2].Value, inv));
                RaceMission.Teleport(car, RaceMission.Ground(at), car.transform.rotation);
            }
            Match ending = EndingTag.Match(script);
            // The credits get true for ROO and false for OMD.
            Action afterScript = ending.Success ? () => EndingCredits.Play(ending.Groups[1].Value.ToUpperInvariant() == "ROO") : (Action)null;
            // With text or sub_text tags the credits wait for the dialog to close; otherwise they
            // play at once.
            if (script.Contains("<text") || script.Contains("<sub_text")) { MissionUi.Script(script, title, false, null, afterScript); }
            else { afterScript?.Invoke(); }
        }

        private void Advance(StepQuest q, bool keepTarget = false, bool chase = false)
        {
            // Passing the last step reports Steps.Count with done set, which puts the player on
            // the end post, where CurrentStep is null and Done is true.
            int next = Step + 1;
            bool finished = next >= q.Steps.Count;
            QuestTrailCar trailed = keepTarget ? target : null;
            if (trailed) { target = null; } // ClearStep would destroy it
            // Chase flags are saved because ClearStep wipes them, and StartChase may already have
            // set chaseWon when no chase could start.
            bool won = chaseWon, lost = chaseLost;
            ClearStep();
            if (trailed) { target = trailed; }
            // Waiting only applies when a step follows the chase; a Chase as the last step
            // finishes the quest at once.
            waitingChase = chase && !finished;
            if (chase) { chaseWon = won; chaseLost = lost; }
            stepStarted = true; // keeps Update from restarting the step while the report is out
            AudioLibrary.PlaySfx("sfx/SID_QUEST_SUCCESS");
            Report(q, finished ? q.Steps.Count : next, finished, () =>
            {
                // The timer for the next step is set only once the report has gone through; on the
                // end post it is zero.
                timeLeft = !finished && next < q.Steps.Count ? StepQuests.StepSeconds(q.Steps[next], Tries) : 0;
                crashes = 0;
                // A trailed car kept into a finished quest is removed here.
                if (finished && target) { Destroy(target.gameObject); target = null; }
                Refresh();
            });
        }

        /// <summary>Ends the step in failure and opens the penalty dialog (retry or give up).</summary>
        private void Fail(StepQuest q)
        {
            // Read before ClearStep resets it, so a running ChaseMission can still be quit.
            bool wasChase = waitingChase;
            ClearStep();
            if (ChaseMission.Active && wasChase) { ChaseMission.Active.Quit(); }
            AudioLibrary.PlaySfx("sfx/SID_QUEST_CANCEL");
            GameEffects.Screen("quest_fail");
            ChatBox.System(MissionText.Get("10137", q.Title));
            stepStarted = true; // keeps the retry from restarting mid-dialog
            Failed = true;
            // Both answers clear Failed first; retry restarts from step 0, and giving up abandons
            // the quest.
            MissionUi.Confirm(MissionText.Get("10125"), () => { Failed = false; Retry(); }, () => { Failed = false; Abandon(); });
        }

        /// <summary>True while the penalty dialog is open.</summary>
        public bool Failed { get; private set; }

        /// <summary>Completes the step in progress at once (it waits for the pending report to land).</summary>
        public void ForceAdvance()
        {
            StepQuest q = Quest;
            // Does nothing while a report is out or on the end post.
            if (q != null && !Done && !pending) { Advance(q); }
        }

        /// <summary>Fails the step in progress at once.</summary>
        public void FailNow()
        {
            StepQuest q = Quest;
            // Works on the end post too, opening the same penalty dialog.
            if (q != null) { Fail(q); }
        }

        // ------------------------------------------------------------------ trailing / chase

        private bool SpawnTarget(StepQuest q)
        {
            // An existing car is reused; a failed spawn posts a chat line with the path id and
            // returns false.
            if (target) { return true; }
            target = QuestTrailCar.Spawn(City, q.PathId, q.Vehicle);
            if (!target) { ChatBox.System(MissionText.Get("10142", q.PathId)); return false; }
            return true;
        }

        /// <summary>Starts a ChaseMission after the quest's HUV.</summary>
        private void StartChase(StepQuest q)
        {
            chaseWon = chaseLost = false;
            DriftCar player = Car;
            // The vehicle is looked up among ordinary HUVs first, then among boss HUVs, which sets
            // boss; if neither list has it the index stays -1.
            int huv = GameTables.Huvs.FindIndex(h => h.UniqueId == q.Vehicle);
            bool boss = false;
            if (huv < 0) { huv = GameTables.BossHuvs.FindIndex(h => h.UniqueId == q.Vehicle); boss = huv >= 0; }
            ChaseMission chase = Session && player
                ? ChaseMission.Begin(Session.Traffic, player, boss, huv, 0f, 0, 0f, true)
                : null;
            if (!chase) { chaseWon = true; return; } // no traffic body to run from - treat as caught
            // the quest's ROO target picks the patrol set
            typeof(ChaseMission).GetField("TeamRoo")?.SetValue(chase, q.RooTarget);
            // The handler only sets flags; Update turns them into Advance or Fail on its next
            // frame.
            chase.Finished += won => { if (won) { chaseWon = true; } else { chaseLost = true; } };
        }

        /// <summary>The chase's own end banner: play it when the chase ends, whether the player
        /// caught them or not.</summary>
        public static void RooChaseBanner(bool caught, UnityEngine.Transform huv = null)
        {
            // The screen and sound follow caught, and the HUV explodes only when caught and a
            // transform is given.
            GameEffects.Screen(caught ? "beat_success" : "beat_fail");
            AudioLibrary.PlaySfx(caught ? "sfx/SID_HUV_SUCCESS" : "sfx/SID_HUV_FAIL");
            if (caught && huv) { GameEffects.HuvExplosion(huv); }
        }

        // ------------------------------------------------------------------ end post & givers

        private QuestTrailCar target;
        private MissionBeacon beacon;
        private NuiView timeView, crashView, speedView, followView, questionView, effectView;
        private QuestCrashSensor sensor;

        private void EndPost(DriftCar car, StepQuest q)
        {
            // Does nothing while a script or the penalty dialog is open, or when the end post is
            // unknown.
            if (MissionUi.ScriptOpen || Failed) { return; }
            CityMapInfo.Icon dest = MissionPosts.Find(q.EndPost);
            if (dest == null) { return; }
            // Within PostRadius at under 30 km/h the end dialog opens; closing it without claiming
            // keeps it shut for 20 seconds.
            if (MissionPosts.Flat(car.transform.position, dest.Position) < PostRadius && car.SpeedKmh < 30f)
            {
                if (declinedPost == q.EndPost && Time.time < declinedUntil) { return; }
                OpenEnd(() => { declinedPost = q.EndPost; declinedUntil = Time.time + 20f; });
            }
        }

        public void OpenEnd(Action closed = null)
        {
            StepQuest q = Quest;
            // Runs closed right away when there is nothing to claim. In the dialog, accepting
            // closes the script and claims, and closed is only the cancel path.
            if (q == null || !Done) { if (closed != null) { closed(); } return; }
            MissionUi.Script(q.EndScript, q.Title, true, () => { MissionUi.CloseScript(); Claim(q); },
                closed, "ID_QUESTDIALOG_REWARD");
        }

        public static void Claim(StepQuest q)
        {
            PlayerProfile me = P;
            if (me == null || q == null) { return; }
            int num = q.Number;
            // The reward applies only while the profile still shows this quest as finished, so a
            // second claim gets the error. It adds experience, Mito and one of each item, records
            // the quest once, sets the faction for ROO (1) or OMD (0) unlocks and clears the
            // progress; LevelUps is the level gained across AddExp.
            Progress.Reward("stepquest", new Dictionary<string, object> { ["number"] = num }, () =>
            {
                if (me.StepQuest == null || me.StepQuest.QuestId != num || me.StepQuest.Counter <= 0)
                { return new Progress.Result { Error = "quest not finished" }; }
                int before = me.Level;
                me.AddExp(q.Exp);
                me.Mito += q.Mito;
                foreach (string item in q.Items) { me.Give(item, 1); }
                if (!me.StepQuestsDone.Contains(num)) { me.StepQuestsDone.Add(num); }
                if (q.Unlock == QuestUnlock.Roo) { me.Faction = 1; }
                if (q.Unlock == QuestUnlock.Omd) { me.Faction = 0; }
                me.StepQuest = new QuestProgress();
                me.StepQuestTries = 0;
                return new Progress.Result { Ok = true, Exp = q.Exp, Mito = q.Mito, LevelUps = me.Level - before };
            }, r =>
            {
                // On failure the message gets any error text on a second line.
                if (!r.Ok) { UiPopup.Message(MissionText.Get("10190") + (string.IsNullOrEmpty(r.Error) ? "" : "\n" + r.Error)); return; }
                AudioLibrary.PlaySfx("sfx/SID_QUEST_SUCCESS");
                GameEffects.Screen("quest_success");
                ChatBox.System(MissionText.Get("10121", q.Title));
                foreach (string item in q.Items) { ChatBox.System("Obtained " + Crafting.Name(item) + "."); }
                if (q.Unlock == QuestUnlock.Roo || q.Unlock == QuestUnlock.Omd)
                {
                    ChatBox.System(MissionText.Get(q.Unlock == QuestUnlock.Roo ? "10676" : "10671"));
                }
                ChaseScreens.RewardPopup(r.Exp, r.Mito);
                // No quest runs any more, so clearing and refreshing hides the panels and the
                // beacon.
                Instance?.ClearStep();
                Instance?.Refresh();
            });
        }

        /// <summary>Step-quest givers face the player on their post.</summary>
        private void Givers(DriftCar car)
        {
            // Scans at most every 0.3 seconds, and only at under 30 km/h with no script, mission,
            // delivery, patrol, menu or parking lot in the way.
            if (Time.time < nextGiverCheck) { return; }
            nextGiverCheck = Time.time + 0.3f;
            if (MissionUi.ScriptOpen || GameFlow.MissionActive || DeliveryService.Active || PatrolMission.Active || car.SpeedKmh > 30f) { return; }
            if (GameFlow.Instance && (GameFlow.Instance.MenuOpen || GameFlow.Instance.InParkingLot)) { return; }
            Vector3 at = car.transform.position;
            foreach (StepQuest q in StepQuests.GiversIn(City, P))
            {
                CityMapInfo.Icon post = MissionPosts.Find(q.StartPost);
                if (post == null || post.IsStation) { continue; } // stations offer through OpenStation
                // Posts that Factions.IsRooPost marks are never offered here.
                if (Factions.IsRooPost(post.Id)) { continue; }
                if (MissionPosts.Flat(at, post.Position) > GiverRadius) { continue; }
                if (Mathf.Abs(at.y - post.Position.y) > 40f) { continue; } // not a giver on another floor
                if (declinedPost == post.Id && Time.time < declinedUntil) { continue; }
                string postId = post.Id;
                // Only the first giver in range is offered; closing its dialog in any way,
                // accepting included, puts its post on a 60 second cooldown.
                Offer(StepQuests.AvailableAt(postId, P), 0, () => { declinedPost = postId; declinedUntil = Time.time + 60f; });
                return;
            }
        }

        // ------------------------------------------------------------------ minimap, HUD and log

        /// <summary>Minimap markers: the live post and trailed HUV, or the givers while no quest runs.</summary>
        public IEnumerable<MissionMarkers.Marker> Markers()
        {
            // With a quest running it yields at most two markers, the live post when it lies in
            // this city and the trailed car, then stops. With no quest it yields one start marker
            // for each giver whose post is found: main, repeat or side.
            PlayerProfile me = P;
            StepQuest q = Quest;
            if (q != null)
            {
                string post = Done ? q.EndPost : CurrentStep?.Post;
                CityMapInfo.Icon icon = MissionPosts.Find(post);
                if (icon != null && MissionPosts.CityOf(post) == City)
                {
                    string kind = q.IsMain
                        ? (Done ? "ID_MINIMAP_ICON_MQ_END" : "ID_MINIMAP_ICON_MQ_NORMAL")
                        : (Done ? "ID_MINIMAP_ICON_SQ_END" : "ID_MINIMAP_ICON_SQ_NORMAL");
                    yield return new MissionMarkers.Marker { Icon = kind, Position = icon.Position, Label = icon.Name };
                }
                if (target)
                {
                    yield return new MissionMarkers.Marker { Icon = "ID_MINIMAP_ICON_HUV", Position = target.transform.position, Label = q.Title };
                }
                yield break;
            }
            if (me == null) { yield break; }
            foreach (StepQuest giver in StepQuests.GiversIn(City, me))
            {
                CityMapInfo.Icon icon = MissionPosts.Find(giver.StartPost);
                if (icon == null) { continue; }
                string kind = giver.IsMain ? "ID_MINIMAP_ICON_MQ_START" : giver.IsRepeat ? "ID_MINIMAP_ICON_REPEATQUEST" : "ID_MINIMAP_ICON_SQ_START";
                yield return new MissionMarkers.Marker { Icon = kind, Position = icon.Position, Label = giver.Title };
            }
        }

        private void UpdateHud(StepQuest q, QuestStep st, DriftCar car)
        {
            UiManager ui = UiManager.Instance;
            if (!ui) { return; }
            // Each panel opens or closes through Panel, depending on whether its gauge applies to
            // this step and nothing hides the HUD.
            bool hidden = DeliveryService.Active || UndercityStage.Active || (GameFlow.Instance && GameFlow.Instance.InParkingLot);
            timeView = Panel(timeView, TimeId, !hidden && st.Seconds > 0);
            if (timeView) { Digits(timeView, "ID_QUESTPLAYINFO_TIME_", "ID_QUESTPLAYINFO_TIME_NUM", Mathf.Max(0f, timeLeft)); }
            int maxCrashes = StepQuests.StepCrashes(st, Tries);
            crashView = Panel(crashView, CrashId, !hidden && maxCrashes > 0);
            if (crashView)
            {
                // Each panel has digit images 0 to 9; only the one matching the limit and the one
                // matching the count stay visible.
                for (int i = 0; i <= 9; i++)
                {
                    crashView.SetVisible("ID_QUESTPLAYINFO_CRASH_MAX_" + i, i == maxCrashes);
                    crashView.SetVisible("ID_QUESTPLAYINFO_CRASH_" + i, i == crashes);
                }
            }
            speedView = Panel(speedView, SpeedId, !hidden && (st.SpeedMin > 0 || st.SpeedMax > 0));
            if (speedView)
            {
                float kph = car.SpeedKmh;
                speedView.SetText("ID_QUESTPLAYINFO_SPEED_MIN", st.SpeedMin.ToString("000"));
                speedView.SetText("ID_QUESTPLAYINFO_SPEED_MAX", st.SpeedMax.ToString("000"));
                bool bad = kph < st.SpeedMin || (st.SpeedMax > 0 && kph > st.SpeedMax);
                // Within 15 km/h of a limit counts as near. Example: with SpeedMin 60 and SpeedMax
                // 100, 70 is near (yellow), 80 is fine (green) and 105 is bad (red).
                bool near = !bad && (kph < st.SpeedMin + 15 || (st.SpeedMax > 0 && kph > st.SpeedMax - 15));
                // Bad blinks about three times a second and near twice a second, while fine stays
                // lit.
                bool lit = bad ? Mathf.Repeat(Time.time, 0.333f) < 0.1667f : near ? Mathf.Repeat(Time.time, 0.5f) < 0.25f : true;
                Color tint = bad ? Color.red : near ? Color.yellow : Color.green;
                foreach (string id in new[] { "ID_QUESTPLAYINFO_SPEED_MIN", "ID_QUESTPLAYINFO_SPEED_MAX" })
                {
                    NuiControlView control = speedView.Control(id);
                    Text label = control ? control.GetComponentInChildren<Text>(true) : null;
                    if (label)
                    {
                        label.color = tint;
                        label.enabled = lit;
                    }
                }
            }
            followView = Panel(followView, FollowId, Trailing && !hidden);
            bool tooClose = false;
            if (followView)
            {
                float gap = MissionPosts.Flat(car.transform.position, target.transform.position);
                FollowGauge(followView, st, gap, StepQuests.StepFollowMax(st, Tries));
                // The question panel comes up when the gap is within 10 m of FollowMin.
                tooClose = gap < st.FollowMin + 10;
            }
            questionView = Panel(questionView, QuestionId, tooClose);
            // The crash-effect panel closes once the 1.5 seconds set by ShowCrashEffect have
            // passed.
            if (effectView && Time.time > effectHide)
            {
                ui.Close(effectView);
                effectView = null;
            }
        }

        private static NuiView Panel(NuiView view, int id, bool show)
        {
            UiManager ui = UiManager.Instance;
            if (!show)
            {
                // When hidden, the view is closed and null is returned, so the next show opens it
                // fresh.
                if (view && ui) { ui.Close(view); }
                return null;
            }
            // A view that is still open is kept, so a panel is opened once and updated in place.
            if (view && ui.IsOpen(view)) { return view; }
            view = ui.Open(id);
            if (!view) { return null; }
            MissionUi.ApplyDialogOffset(view);
            // Hides the ten TIME_NUM source images, which Digits only copies from.
            for (int i = 0; i <= 9; i++) { view.SetVisible("ID_QUESTPLAYINFO_TIME_NUM" + i, false); }
            return view;
        }

        /// <summary>Writes mm:ss.fff into seven digit slots, copying each digit from its atlas image.</summary>
        public static void Digits(NuiView v, string slot, string num, float seconds)
        {
            // Clamped to 99:59.999. Example: 83.4567 s gives 83456 ms, so 1 minute, 23 seconds and
            // 456 ms.
            int ms = Mathf.Clamp(Mathf.FloorToInt(seconds * 1000f), 0, 5999999);
            int minutes = ms / 60000;
            int secs = ms / 1000 % 60;
            int frac = ms % 1000;
            // Index 0 is the last millisecond digit and 6 the tens of minutes; 83.4567 s fills
            // slots 0 to 6 with 6, 5, 4, 3, 2, 1, 0.
            int[] digits = { frac % 10, frac / 10 % 10, frac / 100, secs % 10, secs / 10, minutes % 10, minutes / 10 };
            for (int i = 0; i < 7; i++)
            {
                RawImage dst = MissionUi.Image(v, slot + i);
                RawImage src = MissionUi.Image(v, num + digits[i]);
                if (dst && src)
                {
                    dst.texture = src.texture;
                    dst.uvRect = src.uvRect;
                    // A slot whose source image has no texture is hidden.
                    dst.enabled = src.texture;
                }
            }
        }

        private static void FollowGauge(NuiView v, QuestStep st, float gap, int followMax)
        {
            v.SetText("ID_QUESTPLAYINFO_FOLLOW_DISTANCE", string.Format("{0}m", Mathf.RoundToInt(gap)));
            // The gauge spans followMax plus 20 m, at least 20 m, in ten segments. Example:
            // followMax 100 and FollowMin 30 give 12 m segments; segments 2 to 8 (24 to 108 m)
            // light up because they reach past 30 and start below 100.
            float scale = Mathf.Max(20f, followMax + 20f);
            for (int i = 0; i < 10; i++)
            {
                float from = scale * i / 10f;
                float to = scale * (i + 1) / 10f;
                v.SetVisible("ID_QUESTPLAYINFO_FOLLOW_MAGENTA" + i, to > st.FollowMin && from < (followMax > 0 ? followMax : scale));
            }
            NuiControlView arrow = v.Control("ID_QUESTPLAYINFO_FOLLOW_ARROW");
            NuiControlView bar = v.Control("ID_QUESTPLAYINFO_FOLLOW_GREY");
            if (arrow && bar)
            {
                RectTransform barRect = (RectTransform)bar.transform;
                RectTransform arrowRect = (RectTransform)arrow.transform;
                // The arrow is centred at gap / scale along the grey bar, held to the bar's two
                // ends.
                float x = barRect.anchoredPosition.x + barRect.sizeDelta.x * Mathf.Clamp01(gap / scale);
                arrowRect.anchoredPosition = new Vector2(x - arrowRect.sizeDelta.x / 2f, arrowRect.anchoredPosition.y);
            }
        }

        private void ShowCrashEffect(int max)
        {
            // Opens the effect panel if needed, shows the current count and the limit (capped at
            // 9), keeps the panel up for 1.5 seconds from now and plays a sound.
            UiManager ui = UiManager.Instance;
            if (!ui) { return; }
            if (!effectView || !ui.IsOpen(effectView))
            {
                effectView = ui.Open(EffectId);
                if (effectView) { MissionUi.ApplyDialogOffset(effectView); }
            }
            if (!effectView) { return; }
            for (int i = 0; i <= 9; i++)
            {
                effectView.SetVisible("ID_QUESTPLAYEFFECT_CUR_" + i, i == crashes);
                effectView.SetVisible("ID_QUESTPLAYEFFECT_MAX_" + i, i == Mathf.Min(9, max));
            }
            effectHide = Time.time + 1.5f;
            AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_DENY");
        }

        /// <summary>The quest log: the running quest (with give up), the last 30 finished ones and the main board.</summary>
        public static void ShowLog()
        {
            PlayerProfile me = P;
            if (me == null) { return; }
            var rows = new List<ListWindow.Row>();
            StepQuest running = StepQuests.Running(me);
            if (running != null)
            {
                // The running row shows the finished text or (step/total) with the step's text;
                // once finished it has no give-up action.
                bool done = me.StepQuest.Counter > 0;
                string line = done ? GameTables.Text("10178")
                    : running.Steps.Count > me.StepQuest.Step
                        ? string.Format("({0}/{1}) {2}", me.StepQuest.Step + 1, running.Steps.Count, running.Steps[me.StepQuest.Step].Text)
                        : "";
                rows.Add(new ListWindow.Row(MissionText.Get("10183", running.Title), line, done ? "-" : "Give up", () =>
                {
                    if (done) { return; }
                    ListWindow.CloseOpen();
                    MissionUi.Confirm(MissionText.Get("10194"), Abandon, null);
                }, !done, null));
            }
            // Claim appends each number once, so reversing puts the latest claims first; numbers
            // no longer found are skipped.
            foreach (int number in me.StepQuestsDone.AsEnumerable().Reverse().Take(30))
            {
                StepQuest q = StepQuests.Find(number);
                if (q == null) { continue; }
                rows.Add(new ListWindow.Row(MissionText.Get("10195", q.Title),
                    string.Format("{0}  EXP {1:N0}  Mito {2:N0}", q.Category, q.Exp, q.Mito), "", null, false, null));
            }
            rows.Add(new ListWindow.Row("Mother quests", "The remake's main quest board", "Open", () =>
            {
                ListWindow.CloseOpen();
                QuestTracker.ShowBoard();
            }, true, null));
            // The footer shows the number of quests done and the faction, Team ROO for 1 and OMD
            // otherwise.
            ListWindow.Show("Quests", rows,
                string.Format("{0} step quests completed   {1}", me.StepQuestsDone.Count, Factions.Of(me) == 1 ? "Team ROO" : "OMD"),
                null, 620f, 520f, true);
        }
    }
}
