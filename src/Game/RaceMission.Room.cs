using System;
using System.Linq;
using UnityEngine;

namespace DriftCity.Game
{
    public sealed partial class RaceMission
    {
        /// <summary>
        /// Puts the room on the grid and starts the fly-by: the player (racers[0], unless the
        /// player only watches) and an AI car for every other member, each at its slot.
        /// </summary>
        private void BeginRoom(RaceTrack t, DriftCar playerCar, TrafficSystem traffic, PvpRoom room, Action<PvpRaceResult> done)
        {
            Active = this;
            track = t; player = playerCar; this.room = room; this.done = done;
            var me = room.Me;
            // A room the player has no seat in is watched.
            spectator = me == null;
            realMatch = room.RealMatch;
            mission = room.Mission > 0;
            phase = Phase.FlyBy; phaseTime = 0; raceTime = 0; endAt = -1f;

            var fwd = t.Line[Mathf.Min(3, t.Line.Count - 1)] - t.Line[0]; fwd.y = 0;
            var rot = Quaternion.LookRotation(fwd.sqrMagnitude < 0.0001f ? Vector3.forward : fwd.normalized, Vector3.up);
            // Input stays blocked until Go, for spectators too.
            player.ExternalControl = true;
            if (!spectator)
            {
                Teleport(player, Ground(GridSlot(t, me.Slot)), rot);
                player.RespawnOverride = RespawnPoint;
                myGates = new GateTracker(t);
                // Mission stats are applied after real match stats, so they win when both are set.
                if (realMatch) { var f = Pvp.RealMatchStats(); player.ApplyStats(f.Item1, f.Item2, f.Item3, f.Item4); }
                if (mission) { var f = PvpMissionBattle.FixedStats; player.ApplyStats(f.Item1, f.Item2, f.Item3, f.Item4); }
                if (realMatch) RealMatchSkin.Apply(player.gameObject, me.Slot);
                racers.Add(new Racer { Car = player, Member = me, Name = me.Name });
            }
            foreach (var m in room.Members.Where(x => x != me))
            {
                var car = SpawnAi(m, Ground(GridSlot(t, m.Slot)), rot, t, realMatch ? m.Slot : -1);
                racers.Add(new Racer { Car = car, Ai = car.GetComponent<AiDriver>(), Member = m, Name = m.Name });
            }
            BattleQuickSlots.InLowerHalf = InLowerHalf;

            if (traffic) prevTraffic = MakeWayForPathTraffic(traffic, t, room, racers.Count, out pathTraffic);

            BuildGates();
            BuildHud();
            rig = PvpCameraRig.Ensure();
            // The ready shot only makes sense over a fly-by; a practice start goes straight to the
            // countdown.
            if (!spectator && flyBy > 0) rig.BeginReady(t, racers.Count);
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_1stpvp_01.mp3");
        }

        /// <summary>
        /// Ambient traffic makes way for the course's seeded path traffic, the same on every
        /// client. Returns the ambient cap to restore after the race.
        /// </summary>
        internal static int MakeWayForPathTraffic(TrafficSystem traffic, RaceTrack t, PvpRoom room, int drivers, out PvpPathTraffic path)
        {
            int cap = traffic.MaxCars;
            traffic.MaxCars = 0; traffic.TrimTo(0);
            int seed = PvpPathTraffic.SeedFor(room.Id, t.Track, drivers);
            path = PvpPathTraffic.Start(traffic, t.City, t.Id,
                PvpTraffic.CountFor(CityMapInfo.CityIndex(t.City), t.Id, drivers, room.MapFlags, seed), seed);
            return cap;
        }
    }
}
