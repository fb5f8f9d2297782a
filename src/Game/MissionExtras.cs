/*
 * Two static entry points gather a city's mission extras. Attach brings up MissionNet and then
 * attaches each extra to the session in a fixed order. MissionMarkers.All collects the map markers
 * of whichever missions are currently active, with an active underground stage taking the place of
 * its entrance and of the town-only sources.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    public static class MissionExtras
    {
        /// <summary>Attach every mission extra that belongs in a city.</summary>
        public static void Attach(CitySession session, string city)
        {
            // A null or destroyed session stops here, before any extra is attached.
            if (!session) return;
            // MissionNet.Ensure runs before any extra is attached.
            MissionNet.Ensure();
            MitaSpots.Attach(session, city);
            RushTime.Attach(session, city);
            QuestPlayInfo.Attach(session);
            StepQuestRunner.Attach(session, city);
        }
    }

    public static class MissionMarkers
    {
        public struct Marker { public string Icon; public Vector3 Position; public string Label; }

        public static List<Marker> All()
        {
            // A new list is built on each call; it is empty when nothing is active.
            var all = new List<Marker>();
            if (DeliveryService.Active) all.AddRange(DeliveryService.Active.Markers());
            if (PatrolMission.Active) all.AddRange(PatrolMission.Active.Markers());
            // While the stage runs, its markers replace the entrance markers, and the checks below
            // also leave out the town sources.
            if (UndercityStage.Active) all.AddRange(UndercityStage.Active.Markers());
            else if (UndercityEntrance.Instance) all.AddRange(UndercityEntrance.Instance.Markers());
            if (MitaSpots.Instance && !UndercityStage.Active) all.AddRange(MitaSpots.Instance.Markers());
            if (StepQuestRunner.Instance && !UndercityStage.Active) all.AddRange(StepQuestRunner.Instance.Markers());
            if (RushTime.Instance && !UndercityStage.Active) all.AddRange(RushTime.Instance.Markers());
            return all;
        }
    }
}
