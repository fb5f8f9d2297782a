using System.Linq;
using UnityEngine;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Always-on contextual prompt on the main city screen, one kind at a time:
    /// the map-loading prompt while the GPS map refreshes after entering a city; beginner
    /// quest announce / get / ing / request-house steps until the Rookie gate is satisfied;
    /// "erand ing" while a delivery run is live; "Time Attack ing" while a time battle /
    /// race run is live; and the thrown-HUV "Find the X" beat while a chase mission runs.</summary>
    public sealed class GuideTextDriver : MonoBehaviour
    {
        const int SimpleDialog = 920000;
        const int AdvDialog = 930000;

        static GuideTextDriver instance;
        NuiView view;
        bool adv;
        float nextPoll;
        /// <summary>The kind currently on screen, or none.</summary>
        GuideKind? shown;

        string city;
        int questCount = -1;
        float emptySince = -1f;
        float lastGauge = -1f;

        // ---- Thrown-HUV beats ----
        ChaseMission chase;
        bool huvSeen;
        bool huvHit;
        TrafficCar huvCar;

        /// <summary>Window after a city (re)load during which the map-loading prompt is up.</summary>
        float gpsUntil;
        float gpsFrom;
        /// <summary>The city's name has come up since this city was entered.</summary>
        bool named;

        /// <summary>The kind the guide is showing right now (for tests and the designer).</summary>
        public static GuideKind? Shown => instance ? instance.shown : null;
        /// <summary>The open scratch view, or null (for tests).</summary>
        public static NuiView View => instance ? instance.view : null;

        public static void Ensure()
        {
            // Only one driver ever exists, and none is created outside Play mode, so edit-mode
            // code never leaves a stray object in the scene.
            if (instance || !Application.isPlaying) return;
            var go = new GameObject("Drift City Guide Text");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<GuideTextDriver>();
        }

        /// <summary>Dismiss the visible guide line.</summary>
        public static void Clear()
        {
            if (instance) instance.Show(null);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        /// <summary>True while the player's car is in a city session with the UI up.</summary>
        static bool InCity(out GameFlow flow)
        {
            flow = GameFlow.Instance;
            return flow && flow.PlayerCar && CitySession.Current && UiManager.Instance;
        }

        void Update()
        {
            if (!InCity(out var flow))
            {
                if (view) { UiManager.Instance?.Close(view); view = null; }
                // Clearing city makes the next city entry count as a change, which brings the
                // map-loading prompt back. Clearing chase makes the next live mission reset the
                // HUV beats.
                shown = null; questCount = -1; city = null; chase = null; lastGauge = -1f;
                return;
            }

            // Polling runs four times a second on unscaled time, so it keeps running when
            // timeScale is 0. Picking the kind still happens every frame.
            if (Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + 0.25f; Poll(flow); }

            var want = GuideText.Pick();
            if (want != shown) Show(want);

            // The loading prompt blinks once a second.
            if (shown == GuideKind.GpsLoading && view)
            {
                var gps = view.Control(GuideText.ControlId(GuideKind.GpsLoading, adv));
                // The period is one second: visible for the first half, hidden for the second. At
                // t = 3.2 the prompt shows; at t = 3.7 it is hidden.
                if (gps) gps.gameObject.SetActive(Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f);
            }
        }

        void Show(GuideKind? k)
        {
            shown = k;

            if (k is null)
            {
                // A null kind hides every control but keeps the screen open for reuse.
                if (view) foreach (var t in view.Controls) t.gameObject.SetActive(false);
                return;
            }

            // A Simple<->Adv switch reopens the screen in the other layout.
            bool wantAdv = GameOptions.MainUIType != 0;
            if (view && wantAdv != adv)
            {
                UiManager.Instance.Close(view);
                view = null;
            }

            if (!view)
            {
                adv = wantAdv;
                view = UiManager.Instance.Open(adv ? AdvDialog : SimpleDialog);
                if (!view) return;
                // The screen is interaction-transparent.
                foreach (var g in view.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                    g.raycastTarget = false;
            }

            // At most one control is visible at a time: the one for the current kind.
            foreach (var t in view.Controls) t.gameObject.SetActive(false);
            var ctl = view.Control(GuideText.ControlId(k.Value, adv));
            if (ctl) ctl.gameObject.SetActive(true);
        }

        void Poll(GameFlow flow)
        {
            var on = GuideText.polled;
            on.Clear();

            var p = PlayerProfile.Current;
            var ui = UiManager.Instance;

            // Entering another city shows the map-loading prompt for at most 4 seconds.
            if (!string.Equals(city, flow.City, System.StringComparison.OrdinalIgnoreCase))
            {
                city = flow.City;
                gpsUntil = Time.unscaledTime + 4f;
                gpsFrom = Time.unscaledTime;
                named = false;
            }
            if (Time.unscaledTime < gpsUntil)
            {
                // It ends early once the minimap's disc is ready, after at least 1.5 seconds.
                var m = flow.GetComponent<Minimap>();
                // Entering at t = 10 sets the prompt to end at 14. If the disc is ready at 11, the
                // prompt still shows until just past 11.5. Setting gpsUntil to 0 ends it for this
                // city.
                if (m && m.Map != null && m.Disc && Time.unscaledTime > gpsFrom + 1.5f) gpsUntil = 0;
                else on.Add(GuideKind.GpsLoading);
            }
            else if (!named)
            {
                // Once the map-loading prompt is over, the city's name comes up.
                named = true;
                var cityKind = GuideText.CityKind(city);
                if (cityKind != null) GuideText.Flash(cityKind.Value, 3f);
            }

            if (p != null)
            {
                // The running step quest (the beginner quest among them) counts with the board's
                // quests: finished, it waits to be reported at its station.
                bool step = StepQuests.Running(p) != null;
                int n = p.ActiveQuests.Count + (step ? 1 : 0);
                questCount = n;

                bool ready = step && p.StepQuest.Counter > 0;
                foreach (var prog in p.ActiveQuests)
                {
                    var def = QuestTracker.All.FirstOrDefault(q => q.Id == prog.QuestId);
                    // One finished quest is enough. A progress entry with no matching definition
                    // never counts as finished.
                    if (def != null && prog.Counter >= def.GoalCount) ready = true;
                }

                // Priority order: a finished quest comes first, then any quest in progress, then
                // the Rookie gate, then the prompt to get a quest.
                if (ready) on.Add(GuideKind.RequestHouseGo);
                else if (n > 0) on.Add(GuideKind.QuestIng);
                else if (!QuestUnlocks.Of(p).Rookie) on.Add(GuideKind.BeginnerQuest);
                else on.Add(GuideKind.QuestGet);
            }

            // The delivery board is open, or its selection menu is on screen.
            if (DeliveryService.BoardOpen || (ui && ui.Find(400000)))
                on.Add(GuideKind.RequestHouseSelect);

            var svc = DeliveryService.Active;
            if (svc && svc.Job != null) on.Add(GuideKind.ArbeitIng);

            // Time attack or race run.
            if (LapTimeBattle.Active || RaceMission.Active) on.Add(GuideKind.TimeAttackIng);

            // The chase's own offer (860000 is the instant and patrol missions' call).
            if (ChaseScreens.OfferView) on.Add(GuideKind.HuvStart);

            // A new chase mission resets the HUV beats.
            var ch = ChaseMission.Active;
            // This is a reference compare, so the beats also reset when a mission ends, because
            // Active becomes null.
            if (ch != chase)
            {
                chase = ch;
                huvSeen = huvHit = false;
                huvCar = null;
            }
            if (ch)
            {
                if (!huvCar)
                {
                    // This scene-wide search repeats every poll until a car whose name starts with
                    // "HUV " is found.
                    foreach (var tc in Object.FindObjectsByType<TrafficCar>(FindObjectsSortMode.None))
                        if (tc && tc.name.StartsWith("HUV "))
                        {
                            huvCar = tc;
                            tc.Hit += OnHuvHit;
                            break;
                        }
                }

                // The "find" beat fires at most once per chase, the first time the player comes
                // within 80 units.
                if (huvCar && !huvSeen && flow.PlayerCar
                    && Vector3.Distance(huvCar.transform.position, flow.PlayerCar.transform.position) < 80f)
                {
                    huvSeen = true;
                    // Cuts the 4-character "HUV " prefix that the search above matched.
                    var name = huvCar.name.Substring(4); // TrafficCar keeps the uiname on its name.
                    bool boss = System.Linq.Enumerable.Any(GameTables.BossHuvs, b => b.UiName == name);
                    GuideText.Flash(boss ? GuideKind.HuvFindBoss : GuideKind.HuvFind, 4f);
                }
            }
            // A boss's HP bar (the Rush's boss, a boss chase) is titled; a found HUV is to be
            // crashed into until it stops.
            if (RushTime.Joined || (ch && ch.Boss)) on.Add(GuideKind.BossHp);
            else if (ch && huvSeen) on.Add(GuideKind.HuvCrash);

        }

        void OnHuvHit(Collision c)
        {
            // Counts once per chase, and only for collisions with something that has a DriftCar.
            if (huvHit || !c.collider || !c.collider.GetComponentInParent<DriftCar>()) return;
            var flow = GameFlow.Instance;
            // Only the player's own car counts.
            if (!flow || c.collider.GetComponentInParent<DriftCar>() != flow.PlayerCar) return;
            huvHit = true;
            GuideText.Flash(GuideKind.HuvFind, 0.01f);
        }
    }
}
