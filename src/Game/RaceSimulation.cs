using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DriftCity.Game
{
    // PRT + segm + checkpoints.pvp + RAK — the track set, and the spaces its numbers live in.

    /// <summary>A Click-to-Go race track: PRT + segm + checkpoints.pvp + RAK.</summary>
    public sealed class RaceTrack
    {
        public string City, Track;           // folder: data\<City>\<Track>\
        public string Name;                  // PRT row name (localized, also the eng text bank key)
        public int Id, Laps;                 // 0-based id into the city's PRT block / laps travelled
        public float Length;                 // track.ini
        public bool Ai, New;
        public int CityType = 1;
        public string Recommend = "";        // arena rec byte per kArena\arena.ini slot: 1 = recommended
        /// <summary>
        /// An index outside the string counts as not recommended: with "0100", arena 1 is true and
        /// arena 4 is false.
        /// </summary>
        public bool Recommended(int arena) => arena >= 0 && arena < Recommend.Length && Recommend[arena] == '1';
        public bool Reverse;                 // ControlType = 2 reverses the direction
        public List<float> Cum = new List<float>();   // cumulative path length per line node (0..Length)
        public List<Vector3> Line = new List<Vector3>(); // the PRT polyline, driving direction already applied
        public PvpGate Start, End;
        public readonly List<PvpGate> Gates = new List<PvpGate>();  // one lap: gates 0..2 then the end gate — dir = first→second,
                                                                    // the driver's WAY OUT of the area
        public float MinX, MinY, MaxX, MaxY; // XW/XE/ZS/ZN envelope
        /// <summary>
        /// Only Track is lowercased: City "X" and Track "Loop" give "X\loop".
        /// </summary>
        public string Dir => City + "\\" + Track.ToLowerInvariant();
        /// <summary>
        /// The End gate counts on top of Gates, so 3 gates give 4 per lap.
        /// </summary>
        public int GatesPerLap => Gates.Count + 1;
    }

    /// <summary>One finisher line of the Race Results window — a player row (PointState/Ladder/RaceTime,
    /// col_0/col_1/col_2) or a Computer row (col_3).</summary>
    public sealed class PvpResultEntry
    {
        public string Name;
        public int Place, Team, Points, Ladder, Level = 1;
        public float Time, DnfMeters;    // seconds (col_2) / dnf distance (col_4) — 0 for finishers
        public bool Me, Ai;
        public bool LadderShown;
        public bool LevelUp;
        public long Exp;                   // Col24 race exp
        public long Mito;                  // Col_Mito
        public int Bonus;                  // Col_ACEBonus
        public int Tree;                   // Col_Tree
        public long WagerDelta;            // Race Betting: signed total
        public long WagerMito;             // betting payout in Mito
    }

    /// <summary>Everything the scene controller measured at the end of a PVP run, handed to the Result screen.</summary>
    public sealed class PvpRaceResult
    {
        public RaceTrack Track;
        public string TrackName;             // RACEINFO.txt name as rendered IN GAME (English text bank)
        public bool Team, Online;
        public int TeamA, TeamB;             // team race score
        public int Arena = -1;               // layouts.pvp area the race came from
        public float BestLap;                // local best lap
        public int Wager;                    // resolved wager amount
        public bool Pick;                    // player chose 1st vs 2nd on the pre-race window
        public bool Spectator;               // observer mode, no player row
        public int Winner = -1;              // winning team for team races, the finisher's team otherwise; -1 local / unknown
        public List<PvpResultEntry> Entries = new List<PvpResultEntry>(); // finishers, best first
        /// <summary>
        /// Null when no entry is the local player, as for a spectator. When several match, the
        /// first one wins.
        /// </summary>
        public PvpResultEntry Mine => Entries.FirstOrDefault(e => e.Me);
    }
}
