/*
 * Runs the city currently being driven: Begin must be called first to record the city, car and
 * HUD, create the traffic under the world object, attach trains and passers-by, load the road map
 * and start the timers. Each frame, Update adds the car's movement to the player's distance and
 * quest progress, reads the hotkeys through Pressed and counts down to the next chase offer. The
 * offer view is kept in one field and checked through offerOpen, so only one offer is open at a
 * time and the timer stands still while it is. StartChase is where a chase actually begins.
 */
using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity.Game
{
    /// <summary>
    /// The city being played. It owns the traffic for that city, keeps count of
    /// the distance driven, handles the hotkeys and offers chases from time to time.
    /// </summary>
    public sealed class CitySession : MonoBehaviour
    {
        public string City;
        public DriftCar Car;
        public Hud Hud;
        public TrafficSystem Traffic { get; private set; }

        /// <summary>
        /// Seconds until the next chase offer. Begin sets it to 25, so the first offer comes sooner
        /// than the later ones, which come every MissionOfferInterval seconds.
        /// </summary>
        private float offerTimer;
        /// <summary>
        /// Car position at the end of the last frame, used to measure how far it moved.
        /// </summary>
        private Vector3 lastPos;

        /// <summary>The city you are driving in, for the parts of the game that are not on the car.</summary>
        public static CitySession Current { get; private set; }

        public void Begin(string city, DriftCar car, Hud hud, Transform world)
        {
            // Current is set before anything else, so code that runs during the rest of Begin can
            // already reach this session.
            Current = this;
            City = city;
            Car = car;
            Hud = hud;

            var go = new GameObject("Traffic");
            go.transform.SetParent(world, false);
            Traffic = go.AddComponent<TrafficSystem>();
            Traffic.Init(city, car.transform);

            // Their hosts go under the world, which leaving the city destroys: the session is only
            // a component of GameFlow's object, which outlives the city.
            Trains.Attach(this, city)?.transform.SetParent(world, false);
            Passerby.Attach(this, city)?.transform.SetParent(world, false);

            RoadMapQuery.Load(city);
            // First offer after 25 s. Later offers use MissionOfferInterval.
            offerTimer = 25f;
            lastPos = car.transform.position;
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
            if (offer && UiManager.Instance) UiManager.Instance.Close(offer);
        }

        private void Update()
        {
            // A missing or destroyed car stops all per-frame work, hotkeys included.
            if (!Car) return;

            var profile = PlayerProfile.Current;
            if (profile != null)
            {
                // The frame's movement divided by 1000, so the value is in thousandths of a world
                // unit. For example, 15 units in one frame adds 0.015.
                var moved = Vector3.Distance(lastPos, Car.transform.position) / 1000f;
                // A frame that moves 200 or more units, such as a 500-unit respawn giving 0.5, is
                // not counted. The position below is still updated, so counting carries on
                // normally from the next frame.
                if (moved < 0.2f) // negating the jump when respawning
                {
                    profile.DistanceKm += moved;
                    QuestTracker.TickDistance(moved);
                }
            lastPos = Car.transform.position;
            }

            // While a menu is open, only the map (M) and horn (N) keys further down still work,
            // and the offer timer does not run.
            var paused = GameFlow.Instance && GameFlow.Instance.MenuOpen;
            if (!paused)
            {
                // H and B are ignored during a mission. B asks for a boss chase.
                if (Pressed(KeyCode.H) && !GameFlow.MissionActive) ChaseMission.StartFromCall(this, boss: false);
                if (Pressed(KeyCode.B) && !GameFlow.MissionActive) ChaseMission.StartFromCall(this, boss: true);
                if (Pressed(KeyCode.I)) Menus.Inventory();
                // While a race is watched, G joins its ghost battle (PvpGhost.Draw) instead.
                if (Pressed(KeyCode.G) && !PvpSpectate.Watching) Menus.Garage();
                if (Pressed(KeyCode.P)) Menus.Shop();
                if (Pressed(KeyCode.Q)) Menus.Quests();
                if (Pressed(KeyCode.T)) RaceMission.Offer(this);
                if (Pressed(KeyCode.C) && !GameFlow.BlockedByMission()) Menus.CityTravel();
                if (Pressed(KeyCode.L)) WorkshopMenus.Licences();
                if (Pressed(KeyCode.U)) WorkshopMenus.PartsShop();
            }
            if (Pressed(KeyCode.M)) Menus.WorldMap();
            if (Pressed(KeyCode.N)) GameFlow.Instance?.Horn();

            // The countdown only runs when no mission is active, the game is not paused and no
            // offer is open.
            if (!GameFlow.MissionActive && !paused && !offerOpen)
            {
                offerTimer -= Time.deltaTime;
                if (offerTimer <= 0f)
                {
                    // The timer is reset before OfferChase, which may decide not to show anything.
                    // In that case the next attempt comes a full interval later.
                    offerTimer = MissionOfferInterval;
                    OfferChase();
                }
            }
        }

        public void StartChase(bool boss)
        {
            // While any chase, race or online race is active, this does nothing and shows no
            // message.
            if (ChaseMission.Active || RaceMission.Active || OnlineRace.Active) return;
            // An open offer is closed first, so it cannot remain on screen once the chase has
            // begun.
            if (offerOpen) UiManager.Instance.Close(offer);
            var mission = ChaseMission.Begin(Traffic, Car, boss);
            // Begin gives nothing back when no target car is found, and the player is told to try
            // again instead.
            if (!mission)
            {
                UiPopup.Message("No HUV could be found nearby. Try again on a bigger road.");
                return;
            }

            // The outcome of the chase is passed to the quest tracker as a won or lost event.
            mission.Finished += won =>
            {
                QuestTracker.Notify(won ? QuestEvent.ChaseWon : QuestEvent.ChaseLost);
            };
        }

        private void OfferChase()
        {
            if (offerOpen) return;
            // Offers are shown only once the player's quest progress unlocks them.
            if (!QuestUnlocks.ChaseOffer(PlayerProfile.Current)) return;
            offer = ChaseMission.Offer(this, boss: false);
        }

        private NuiView offer;
        /// <summary>
        /// True only when an offer view exists, the UI manager exists and it reports that view as
        /// open. A view that was closed elsewhere therefore counts as not open.
        /// </summary>
        private bool offerOpen =>
            offer && UiManager.Instance && UiManager.Instance.IsOpen(offer);

        public float MissionOfferInterval = 75f;
        private readonly Dictionary<KeyCode, System.Action> hotkeys = new();

        /// <summary>
        /// Reports whether the key went down this frame. It returns false when there is no
        /// keyboard, when the chat is being typed in, or when the selected UI object has an
        /// InputField. Keys not in the switch below are never pressed.
        /// </summary>
        private static bool Pressed(KeyCode key)
        {
            var k = Keyboard.current;
            if (k == null || ChatBox.Typing) return false; // no hotkeys while typing in chat
            // A key typed into an input field is not a hotkey either.
            if (UnityEngine.EventSystems.EventSystem.current &&
                UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject &&
                UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                    .GetComponent<UnityEngine.UI.InputField>())
                return false;
            return key switch
            {
                KeyCode.H => k.hKey.wasPressedThisFrame,
                KeyCode.B => k.bKey.wasPressedThisFrame,
                KeyCode.I => k.iKey.wasPressedThisFrame,
                KeyCode.G => k.gKey.wasPressedThisFrame,
                KeyCode.P => k.pKey.wasPressedThisFrame,
                KeyCode.Q => k.qKey.wasPressedThisFrame,
                KeyCode.M => k.mKey.wasPressedThisFrame,
                KeyCode.T => k.tKey.wasPressedThisFrame,
                KeyCode.C => k.cKey.wasPressedThisFrame,
                KeyCode.N => k.nKey.wasPressedThisFrame,
                KeyCode.L => k.lKey.wasPressedThisFrame,
                KeyCode.U => k.uKey.wasPressedThisFrame,
                _ => false,
            };
        }
    }
}
