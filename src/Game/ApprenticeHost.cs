using System.Collections;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The guide at the training lot. She greets new drivers, marks the
    /// battle area with a beacon, takes the player to the course city and
    /// brings them back afterwards.
    /// </summary>
    public sealed class ApprenticeHost : MonoBehaviour
    {
        /// <summary>
        /// A single host, kept across scene loads by Ensure.
        /// </summary>
        private static ApprenticeHost instance;
        private bool wasInLot, introShown;
        private MissionBeacon beacon;

        /// <summary>
        /// Created at load, so it is already watching for the lot before any course is asked for.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Boot() { Ensure(); }

        public static ApprenticeHost Ensure()
        {
            if (instance) return instance;
            var go = new GameObject("Apprentice");
            // It must survive scene loads, because it runs the travel to the course city and the
            // return to the lot.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ApprenticeHost>();
            return instance;
        }

        /// <summary>
        /// A new game: the intro is shown again the next time the lot is
        /// entered, and no pending talk is kept.
        /// </summary>
        public static void ResetSession()
        {
            if (instance) { instance.introShown = false; instance.wasInLot = false; }
            ApprenticeCourse.ErinaPending = false;
        }

        /// <summary>Show one of the instructor's rows; "Next" closes it.</summary>
        public void Talk(int row, System.Action then)
        {
            string text = Apprentice.Script(row);
            // A row with no text runs the follow-up at once, so a chain of talks never stalls.
            if (string.IsNullOrEmpty(text)) { then?.Invoke(); return; }
            MissionUi.Script(text, "Instructor Duffy", false, null, then);
        }

        private void Update()
        {
            var flow = GameFlow.Instance;
            bool inLot = flow && flow.InParkingLot && ParkingLotStage.Current;
            // Fires only on the frame the player enters the lot, not on every frame spent there.
            if (inLot && !wasInLot) StartCoroutine(Arrived());
            // The beacon belongs to the lot and is removed as soon as the player leaves.
            if (!inLot && beacon) { Destroy(beacon.gameObject); beacon = null; }
            wasInLot = inLot;
        }

        private IEnumerator Arrived()
        {
            // Let the stage (and its PLAYER spawn) finish first.
            yield return new WaitForSeconds(0.5f);
            var flow = GameFlow.Instance;
            // The player may have left the lot during the wait.
            if (!flow || !flow.InParkingLot) yield break;

            var profile = PlayerProfile.Current;
            // A pending talk after a course takes the place of the intro. The intro is shown once
            // per session.
            if (ApprenticeCourse.ErinaPending)
            {
                ApprenticeCourse.ErinaPending = false;
                Talk(12, null);
            }
            else if (Apprentice.IsApprentice(profile) && !introShown)
            {
                introShown = true;
                Talk(0, null);                  // opening lines
            }

            // One beacon at a time, and only for a new driver.
            if (Apprentice.IsApprentice(profile) && !beacon && ParkingLotStage.Current)
            {
                // Mark the battle area for the new driver.
                var at = ParkingLotStage.Current.PointIn(ParkingLotStage.Area.Battle);
                if (at != null)
                {
                    beacon = MissionBeacon.Create("Apprentice Beacon", null, new Color(1f, 0.8f, 0.2f, 0.35f));
                    beacon.MoveTo(at.Value);
                }
            }
        }

        /// <summary>
        /// Outside the course city the player is taken to Moon Palace first
        /// and the course is switched on there.
        /// </summary>
        public void StartCourse(bool lesson) { StartCoroutine(TravelAndStart(lesson)); }

        private IEnumerator TravelAndStart(bool lesson)
        {
            var flow = GameFlow.Instance;
            if (!flow) yield break;
            var profile = PlayerProfile.Current;
            string prev = profile != null ? profile.City : null;

            var s = CitySession.Current;
            if (!flow.InCity || !s || s.City != "moonpalace")
            {
                flow.TravelTo("moonpalace");
                float t = 0;
                // Also waits for the player's car. It gives up after 900 s of unscaled time, so a
                // changed time scale doesn't stretch the wait.
                while (t < 900 && (!flow.InCity || !CitySession.Current || CitySession.Current.City != "moonpalace" || !flow.PlayerCar)) { t += Time.unscaledDeltaTime; yield return null; }
                s = CitySession.Current;
                // If the travel didn't reach the course city, no course is built.
                if (!s || s.City != "moonpalace") yield break;
                yield return new WaitForSeconds(1f);   // let the player settle before the countdown
            }
            else prev = null;   // already in the city: stay there afterwards

            ApprenticeCourse.Create(s, lesson, prev);
        }

        /// <summary>
        /// After the reward panel. At the lot she speaks right away;
        /// elsewhere the player is sent back to the lot and she speaks there.
        /// </summary>
        public void AfterReward(string prevCity = null)
        {
            var flow = GameFlow.Instance;
            // The pending flag is only needed when a scene change comes in between.
            if (flow && flow.InParkingLot) { Talk(12, null); return; }
            ApprenticeCourse.ErinaPending = true;   // speak when the lot is reloaded
            BackToLot(prevCity);
        }

        public void BackToLot(string prevCity)
        {
            var profile = PlayerProfile.Current;
            // The saved city is changed back only when it differs. An online driver's profile is
            // not saved locally.
            if (profile != null && !string.IsNullOrEmpty(prevCity) && profile.City != prevCity)
            {
                profile.City = prevCity;
                if (!profile.OnlineDriver) profile.Save();
            }
            var flow = GameFlow.Instance;
            // Always ends at the lot, even when no city change was needed.
            if (flow) flow.ReturnToParkingLot();
        }
    }
}
