using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    public sealed partial class OnlineRace
    {
        /// <summary>
        /// race.start: "room" is the room snapshot as race.room sends it (track, racers with their
        /// slots, team, wager, mission, arena, noGate), "you" the local driver's racer id, "slot"
        /// its grid slot, "startIn" the milliseconds until race.go, "round" the tournament or
        /// channel round, and "spectator" true when the local player only watches.
        /// </summary>
        static void Begin(Dictionary<string, object> m)
        {
            var session = CitySession.Current ?? PvpLobby.Session;
            if (!session || !session.Car) return;
            // A race still running is replaced by the new one.
            if (Active) Active.Cleanup();
            PvpRoom room = PvpWaitRoom.FromServer(MiniJson.O(m, "room") ?? new Dictionary<string, object>());
            if (room.Track == null || room.Track.Line.Count == 0) { UiPopup.Message(Pvp.Text("10204")); SendLeave(false); return; }
            PvpWaitRoom.OnRaceStarting();

            PlayerIdHint = MiniJson.I(m, "you", room.Me?.Id ?? 0);
            var race = new GameObject("Online Race").AddComponent<OnlineRace>();
            race.watchedRoom = room;
            race.spectator = MiniJson.B(m, "spectator") || room.Me == null;
            race.team = room.Team;
            race.wager = room.Wager;
            race.mission = room.Mission;
            race.arena = room.Arena;
            race.roomId = room.Id;
            race.round = MiniJson.I(m, "round");
            race.realMatch = room.RealMatch;
            race.gated = !room.NoGate;
            race.drivers = room.Members.Count;
            var ai = new List<(int id, PvpMember m, int grid)>();
            foreach (var x in room.Members)
            {
                race.names[x.Id] = x.Name;
                race.teams[x.Id] = x.Team;
                if (x.Ai) ai.Add((x.Id, x, x.Slot));
                // Other drivers' cars get their real match look as they appear.
                else if (race.realMatch && x.Id != PlayerIdHint) race.rmSlots[x.Name ?? ""] = x.Slot;
            }

            if (session.Traffic)
                race.prevTraffic = RaceMission.MakeWayForPathTraffic(session.Traffic, room.Track, room, race.drivers, out race.pathTraffic);
            race.Setup(room.Track, session.Car, MiniJson.I(m, "slot", room.Me?.Slot ?? 0),
                (float)MiniJson.N(m, "startIn", RaceMission.IntroSeconds * 1000f) / 1000f, ai);
        }
    }
}
