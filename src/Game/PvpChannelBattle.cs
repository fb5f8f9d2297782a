/*
 * Models a PvP room lobby: members, host, a fixed 16-entry slot grid and the settings packed into
 * a room-mode bit mask. Slots and Members are kept in step by Add, Remove and Move: each used slot
 * holds the Id of the member whose Slot points back at it. 0 marks a free slot and -1 a slot past
 * Max. In team rooms, slot parity is the team, so OpenSlot balances joins by choosing an even or
 * odd free slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    public sealed class PvpMember
    {
        public int Id;
        public string Name;
        public bool Ready, Ai, Me;
        public int Slot;
        /// <summary>
        /// Even slots are team 0, odd slots team 1, so slot 5 plays for team 1.
        /// </summary>
        public int Team => Slot & 1;
        public int Level = 1;
        public VehicleInfo Car;
        public float Lap, Skill = 0.90f;
    }

    public sealed class PvpRoom
    {
        public string Title = "";
        public int Max = 16;
        public bool Team;
        public bool Practice;
        public bool Locked;
        public string Password = "";
        public bool Spectate = true;
        public bool NoGate;
        public bool Crew;
        public bool ChannelBattleRound;
        public int Wager;
        public int Mission;
        public int Observers;
        public string CrewA = "";
        public string CrewB = "";
        public List<string> ObserverNames = new List<string>();
        public bool Spectating;
        public int Arena;
        public int MapFlags = 32;
        public string State = "lobby";
        public RaceTrack Track;
        public string TrackKey;
        public string TrackName;
        public int Laps;
        public int Id;
        public int HostId;
        public bool Online;
        public readonly List<PvpMember> Members = new List<PvpMember>();
        /// <summary>Slot positions. Original full room: 0..15, Team uses even/odd as opposing grids.</summary>
        public readonly int[] Slots = new int[SlotCount];
        public const int SlotCount = 16;

        /// <summary>
        /// Any one of the crew flag, the round flag or the title suffix marks the room as a channel
        /// battle.
        /// </summary>
        public bool IsChannelBattle => Crew || ChannelBattleRound || (Title ?? "").EndsWith("Channel Battle");
        public PvpMember Me => Members.FirstOrDefault(m => m.Me);
        public bool IAmHost => Me != null && Me.Id == HostId;
        public PvpMember Host => Members.FirstOrDefault(m => m.Id == HostId);

        public PvpMember At(int slot)
        {
            // Free (0) and disabled (-1) slots both give null.
            if (slot < 0 || slot >= SlotCount || Slots[slot] <= 0) return null;
            return Members.FirstOrDefault(m => m.Id == Slots[slot]);
        }
        public bool Waiting => State == "lobby";
        public bool RealMatch => Arena == 6;
        public int Players => Members.Count;
        /// <summary>Host's Start enables only when at least two drivers exist and every guest is ready.</summary>
        public bool CanStart => Members.Count > 1 && Members.All(m => m.Ready || m.Id == HostId);

        /// <summary>
        /// Slots below Max become free (0) and the rest become -1, which Free, Add and Move never
        /// use.
        /// </summary>
        public void ResetSlots()
        {
            for (int i = 0; i < SlotCount; i++)
                Slots[i] = i < Max ? 0 : -1;
        }

        public int OpenSlot(int team = -1)
        {
            // With no team requested, the new member joins the smaller team, and ties go to team
            // 0. With 3 on team 0 and 2 on team 1, 3 <= 2 fails, so team 1 is chosen and the first
            // free odd slot is used. If that team is full, any free slot is taken.
            if (Team && team < 0)
            {
                int red = Members.Count(m => m.Team == 0);
                team = red <= Members.Count - red ? 0 : 1;
                int exact = Free(team);
                return exact < 0 ? Free(-1) : exact;
            }
            return Free(Team ? team : -1);
        }

        /// <summary>
        /// Returns the lowest free slot below Max with the given parity, or any parity when parity
        /// is negative, and -1 if none is free.
        /// </summary>
        int Free(int parity)
        {
            for (int i = 0; i < Max && i < SlotCount; i++)
                if (Slots[i] == 0 && (parity < 0 || (i & 1) == parity)) return i;
            return -1;
        }

        public PvpMember Add(PvpMember m, int slot = -1)
        {
            if (slot < 0) slot = OpenSlot();
            // A full room returns null and leaves the member out of Members.
            if (slot < 0) return null;
            m.Slot = slot;
            Slots[slot] = m.Id;
            Members.Add(m);
            return m;
        }

        public void Remove(PvpMember m)
        {
            if (m == null) return;
            // Clears the slot only if it still holds this member's Id, so another member's slot is
            // never cleared.
            if (m.Slot >= 0 && m.Slot < SlotCount && Slots[m.Slot] == m.Id) Slots[m.Slot] = 0;
            Members.Remove(m);
            // The host role passes to the first non-AI member left, or to the first member if all
            // are AI.
            if (m.Id == HostId && Members.Count > 0) HostId = (Members.FirstOrDefault(x => !x.Ai) ?? Members[0]).Id;
        }

        public void Move(PvpMember m, int slot)
        {
            // The target must be a free slot below Max; an occupied or disabled slot leaves the
            // member in place.
            if (m == null || slot < 0 || slot >= Max || Slots[slot] != 0) return;
            Slots[m.Slot] = 0;
            Slots[slot] = m.Id;
            m.Slot = slot;
        }

        // ROOM_INFO_MODE encoding: 1 team, 4 password, 128 observers, 256 real match, 1024 no gate, bits 12..14 = wager.
        public int Flags => (Team ? 1 : 0) | (HasPassword ? 4 : 0) | (Spectate ? 128 : 0)
                          | (RealMatch ? 256 : 0) | (NoGate ? 1024 : 0) | ((Wager & 7) << 12);
        /// <summary>Lock is a visible state even before the host has set a password.</summary>
        public bool HasPassword => Locked || !string.IsNullOrEmpty(Password);
        /// <summary>
        /// A set Track wins; otherwise TrackName is passed through the text lookup, and an empty
        /// name gives "".
        /// </summary>
        public string MapName => Track != null ? Pvp.TrackName(Track) : string.IsNullOrEmpty(TrackName) ? "" : Pvp.Text(TrackName);
    }
}
