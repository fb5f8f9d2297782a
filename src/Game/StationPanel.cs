using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using DriftCity.Game.Services;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    // The station panel, opened while the car is near a station.
    public sealed class StationPanel : MonoBehaviour
    {
        public CitySession Session;
        public float Radius = 30f;

        List<CityMapInfo.Icon> stations;
        NuiView view;
        CityMapInfo.Icon current;
        float nextCheck;
        bool blink;
        bool beginner;
        bool eventPair;
        bool instantOn;
        public static StationPanel Attach(CitySession session, string city)
        {
            // The panel lives on the session's object, which outlives the session: a panel left by
            // an earlier visit is reused. Stations are the city's stations plus any
            // Factions post icon not already among them, so none is listed twice.
            if (!session.TryGetComponent(out StationPanel panel)) panel = session.gameObject.AddComponent<StationPanel>();
            panel.Session = session;
            panel.stations = CityMapInfo.Stations(city);
            panel.stations.AddRange(CityMapInfo.Icons(city).FindAll(i =>
                Factions.IsRooPost(i.Id) && !panel.stations.Contains(i)));
            StepQuestRunner.Attach(session, city);
            return panel;
        }

        void Update()
        {
            var gf = GameFlow.Instance;
            var car = gf ? gf.PlayerCar : null;
            if (!car || stations == null) return;
            // Keys runs every frame, ahead of the quarter-second throttle, because
            // wasPressedThisFrame is true for one frame only.
            if (view) Keys();
            if (Time.unscaledTime < nextCheck) return;
            // The check runs four times a second. Unscaled time keeps it going when timeScale is
            // 0.
            nextCheck = Time.unscaledTime + 0.25f;
            // Each check also flips the blink, so badges alternate every 0.25 s.
            if (view && current != null) Badges(current);
            CityMapInfo.Icon nearest = null;
            // Squared distances avoid a square root. A radius of 30 compares against 900.
            float best = Radius * Radius;
            var pos = car.transform.position;
            foreach (var s in stations)
            {
                // Only the horizontal plane counts; height is ignored.
                float d = (new Vector2(s.Position.x, s.Position.z) - new Vector2(pos.x, pos.z)).sqrMagnitude;
                // The comparison is strict, so on a tie the station earlier in the list wins.
                if (d < best) { best = d; nearest = s; }
            }

            // No panel while a mission other than a delivery or patrol is on,
            // unless a step quest is running outside a chase.
            if (GameFlow.MissionActive && !DeliveryService.Active && !PatrolMission.Active)
            {
                var p = PlayerProfile.Current;
                if (StepQuests.Running(p) == null || ChaseMission.Active) nearest = null;
            }
            // A station whose panel closed or failed to open, while still nearest, is opened again
            // on the next check.
            if (nearest == current && (current == null || view)) return;
            // The old panel is always closed before another station's opens.
            Close();
            current = nearest;
            if (nearest != null) Open(nearest);
        }

        // A post marked ROO in the city icon tables is a Roo station.
        public static bool IsRooStation(CityMapInfo.Icon station)
        {
            return station != null && Factions.IsRooPost(station.Id);
        }

        void Open(CityMapInfo.Icon station)
        {
            var ui = UiManager.Instance;
            view = ui.Open(400000);
            // `current` is already set, so a failed open is retried on the next check.
            if (view == null) return;
            bool roo = IsRooStation(station);
            // Before the Rookie's quests are done the panel shows the beginner's
            // buttons instead of the usual ones.
            beginner = !QuestUnlocks.Current.Rookie;
            eventPair = ServerSwitches.EventDelivery;
            // The instant mission is not offered at a Factions post.
            instantOn = !roo && ServerSwitches.Instant;
            // The board's button: time attack at a Factions post, the job board
            // elsewhere, each in its event form when that switch is on.
            var boardButton = roo ? (eventPair ? "ID_ENTRANCE_RQHOUSE_EVENTTIMEATTACK" : "ID_ENTRANCE_RQHOUSE_TIMEATTACK")
                : (eventPair ? "ID_ENTRANCE_RQHOUSE_EVENTARBEIT" : "ID_ENTRANCE_RQHOUSE_ARBEIT");
            // The title, charger and garage buttons always show, and TEAMROO shows only at a
            // Factions post. The rest depend on the beginner state.
            foreach (var c in view.Controls)
            {
                var name = c.Data.IdName;
                bool shown = name == "ID_ENTRANCE_RQHOUSE_TITLE" || name == "ID_ENTRANCE_RQHOUSE_MITRON" || name == "ID_ENTRANCE_RQHOUSE_PARKINGLOT"
                    || (roo && name == "ID_ENTRANCE_RQHOUSE_TEAMROO")
                    || (!beginner && (name == "ID_ENTRANCE_RQHOUSE_CHASING" || name == boardButton || (instantOn && name == "ID_ENTRANCE_RQHOUSE_INSTANT") || name == (roo ? "ID_ENTRANCE_RQHOUSE_SECRETMISSION" : "ID_ENTRANCE_RQHOUSE_QUEST")))
                    || (beginner && (name == "ID_ENTRANCE_RQHOUSE_BEGINNERQUEST" || name == "ID_ENTRANCE_RQHOUSE_ING_BEGINNERQUES"));
                c.gameObject.SetActive(shown);
            }
            view.SetText("ID_ENTRANCE_RQHOUSE_TITLE", station.Name);
            Badges(station);
            // The story and the Rookie's quests open from the panel: the panel
            // hides while the quest window is open and comes back when it closes.
            var StepQuest = new System.Action<NuiView>(v =>
            {
                if (v) v.gameObject.SetActive(false);
                StepQuestRunner.OpenStation(station, () => { if (v) v.gameObject.SetActive(true); });
            });
            ui.On("ID_ENTRANCE_RQHOUSE_QUEST", StepQuest);
            ui.On("ID_ENTRANCE_RQHOUSE_SECRETMISSION", StepQuest);
            ui.On("ID_ENTRANCE_RQHOUSE_BEGINNERQUEST", StepQuest);
            // MITRON opens the charger; the panel comes back when it closes.
            ui.On("ID_ENTRANCE_RQHOUSE_MITRON", v =>
            {
                if (v) v.gameObject.SetActive(false);
                MittronCharger.Open(() => { if (v) v.gameObject.SetActive(true); });
            });
            // The chase is a race, refused while a delivery or patrol is running.
            ui.On("ID_ENTRANCE_RQHOUSE_CHASING", _ =>
            {
                if (DeliveryService.Active || PatrolMission.Active)
                {
                    // The refusal text depends on whether a delivery or a patrol is running.
                    UiPopup.Message(MissionText.Get(DeliveryService.Active ? Factions.DeliveryText("10623") : "10622"), null);
                    return;
                }
                // Without a session the chase does nothing.
                if (Session) RaceMission.Offer(Session);
            });
            // The job board. The panel hides while it is open and comes back when
            // a job is taken or the board is shut.
            var Board = new System.Action<NuiView>(v =>
            {
                // A Factions post's board is only for its members, unless a delivery runs.
                if (roo && !Factions.IsRoo && !DeliveryService.Active)
                {
                    UiPopup.Message(MissionText.Get("10199"), null);
                    return;
                }
                if (v) v.gameObject.SetActive(false);
                DeliveryService.OpenBoard(Session, station, () => { if (v) v.gameObject.SetActive(true); });
            });
            ui.On("ID_ENTRANCE_RQHOUSE_ARBEIT", Board);
            ui.On("ID_ENTRANCE_RQHOUSE_TIMEATTACK", Board);
            ui.On("ID_ENTRANCE_RQHOUSE_EVENTARBEIT", Board);
            ui.On("ID_ENTRANCE_RQHOUSE_EVENTTIMEATTACK", Board);
            ui.On("ID_ENTRANCE_RQHOUSE_PARKINGLOT", _ =>
            {
                Close();
                // With `current` cleared, the next check treats the nearest station as new and may
                // open its panel again.
                current = null;
                GameFlow.Instance?.ReturnToParkingLot();
            });
            // The instant mission: offered when none is running.
            ui.On("ID_ENTRANCE_RQHOUSE_INSTANT", _ =>
            {
                var job = InstantMissions.Instance;
                // Nothing happens without the instant mission service or while one is already
                // running.
                if (!job || job.Current != null) return;
                // A refused offer shows a message.
                if (!job.Offer(null)) UiPopup.Message(MissionText.Get("10745"), null);
            });
        }

        // Whether the open panel is the beginner's.
        public bool Beginner
        {
            get { return view && beginner; }
        }

        // Each row's state and the blinking badges, refreshed while the panel is open.
        void Badges(CityMapInfo.Icon station)
        {
            if (!view) return;
            // The blink also flips on open, since Open calls this.
            blink = !blink;
            var p = PlayerProfile.Current;
            bool roo = IsRooStation(station);
            bool hasTask = StepQuests.Running(p) != null;
            // Once the Rookie state has changed the panel is closed, so the next one
            // opens with its own buttons.
            if (beginner == QuestUnlocks.Of(p).Rookie) { Close(); current = null; return; }
            bool storyOffered = !hasTask && p != null && StepQuests.AvailableAt(station.Id, p).Count > 0;
            if (beginner)
            {
                view.SetEnabled("ID_ENTRANCE_RQHOUSE_BEGINNERQUEST", !hasTask && storyOffered);
                view.SetVisible("ID_ENTRANCE_RQHOUSE_ING_BEGINNERQUES", hasTask);
                return;
            }
            bool allDone = StepQuests.Running(p) == null && QuestUnlocks.StoryOver(p);
            view.SetEnabled(roo ? "ID_ENTRANCE_RQHOUSE_SECRETMISSION" : "ID_ENTRANCE_RQHOUSE_QUEST", !allDone);
            storyOffered &= !allDone;
            // The quest button gives way to the instant mission once the story is
            // done or no quest is left to take.
            bool point = instantOn && !hasTask && (allDone || !StepQuests.All.Any(q => StepQuests.Available(p, q)));
            bool grabbed = InstantMissions.Instance && InstantMissions.Instance.Current != null;
            // At a Factions post the quest button is already hidden, so only the plain quest
            // button is toggled.
            if (!roo) view.SetVisible("ID_ENTRANCE_RQHOUSE_QUEST", !point);
            view.SetVisible("ID_ENTRANCE_RQHOUSE_INSTANT", point);
            if (point) view.SetEnabled("ID_ENTRANCE_RQHOUSE_INSTANT", !grabbed);
            view.SetVisible("ID_ENTRANCE_RQHOUSE_ING_QUEST", hasTask || (point && grabbed));
            // Exactly one of each badge pair shows per tick, depending on blink, which makes it
            // appear to blink.
            view.SetVisible("ID_ENTRANCE_RQHOUSE_QUESTNEW1", storyOffered && !DeliveryService.Active && blink);
            view.SetVisible("ID_ENTRANCE_RQHOUSE_QUESTNEW2", storyOffered && !DeliveryService.Active && !blink);
            // A running delivery has its own badge, and keeps the board's button enabled.
            view.SetVisible("ID_ENTRANCE_RQHOUSE_ING_QUICKSVC", DeliveryService.Active);
            string boardButton = roo ? (eventPair ? "ID_ENTRANCE_RQHOUSE_EVENTTIMEATTACK" : "ID_ENTRANCE_RQHOUSE_TIMEATTACK")
                : (eventPair ? "ID_ENTRANCE_RQHOUSE_EVENTARBEIT" : "ID_ENTRANCE_RQHOUSE_ARBEIT");
            // The board's button needs the Arbeit unlock and no running step quest; a running
            // delivery overrides both.
            view.SetEnabled(boardButton, (!hasTask || DeliveryService.Active) && (QuestUnlocks.Of(p).Arbeit || DeliveryService.Active));
            // Outside "oros" every station counts as the player's own. In "oros" it counts only
            // when being a post matches the player's membership.
            bool own = Session == null || Session.City != "oros" || roo == Factions.IsRoo;
            bool jobs = !DeliveryService.Active && !hasTask && own && p != null
                && DeliveryService.JobsAt(station.Id, p.Level).Count > 0;
            // In the Valentine, harvest and Halloween seasons the board's badge is
            // the event one.
            bool eventSeason = SeasonEvents.Is(EventSeason.Valentine) || SeasonEvents.Is(EventSeason.Harvest) || SeasonEvents.Is(EventSeason.Halloween);
            view.SetVisible("ID_ENTRANCE_RQHOUSE_QSNEW1", jobs && !eventSeason && blink);
            view.SetVisible("ID_ENTRANCE_RQHOUSE_QSNEW2", jobs && !eventSeason && !blink);
            view.SetVisible("ID_ENTRANCE_RQHOUSE_QSEVENT1", jobs && eventSeason && blink);
            view.SetVisible("ID_ENTRANCE_RQHOUSE_QSEVENT2", jobs && eventSeason && !blink);
        }

        // The keys 1 to 5 press the shown control whose J field holds that digit.
        void Keys()
        {
            var kb = Keyboard.current;
            // Keys are ignored while chat is being typed or a menu is open.
            if (kb == null || ChatBox.Typing || GameFlow.Instance && GameFlow.Instance.MenuOpen) return;
            var keys = new[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key };
            for (int i = 0; i < keys.Length; i++)
            {
                if (!keys[i].wasPressedThisFrame) continue;
                foreach (var c in view.Controls)
                {
                    if (!c.isActiveAndEnabled) continue;
                    // The J value is compared with the digit's character code. Key 3 matches a J
                    // of '3', which is 51, not 3.
                    if (Core.NuiControl.Int(c.Data.Nation, "J", 0) != '1' + i) continue;
                    UiSounds.Click();
                    // Only the first matching active control is clicked, once per frame.
                    view.Click(c.Data.IdName);
                    return;
                }
            }
        }

        void Close()
        {
            if (view) UiManager.Instance?.Close(view);
            view = null;
        }

        /// <summary>
        /// The view is closed when the component is destroyed.
        /// </summary>
        void OnDestroy() { Close(); }
        public CityMapInfo.Icon Current
        {
            get { return current; }
        }
    }
}
