/*
 * Maps race events to voice line paths and plays them through AudioLibrary.PlaySfx at volume 1.
 * Ranks 1 to 3 and gate effect types 0 to 7 choose a path. Any other value gives null, which plays
 * nothing and leaves Last unchanged.
 */
using DriftCity.Core;
using DriftCity.Game;
using UnityEngine;

namespace DriftCity
{
    public static class VoiceLines
    {
        public const string First  = "sfx/SID_PVP_VO_FIRST";
        public const string Jump   = "sfx/SID_PVP_VO_JUMP";
        public const string Boost100 = "sfx/SID_PVP_VO_BOOST100";

        // Gate effect voice lines, indexed by effect type.
        private static readonly string[] GateFiles = {
            "sfx/SID_PVP_VO_NOTHING", "sfx/SID_PVP_VO_BOOST50", "sfx/SID_PVP_VO_BOOST100",
            "sfx/SID_PVP_VO_SKIDRUSH", "sfx/SID_PVP_VO_REPAIR", "sfx/SID_PVP_VO_UNTOUCHABLE",
            "sfx/SID_PVP_VO_BOOOOST", "sfx/SID_PVP_VO_TEAMBOOST" };

        // SID_PVP_VO_3RD/2ND/1ST at ranks 3-1, none otherwise.
        public static string RankFile(int rank)
        {
            switch (rank) { case 3: return "sfx/SID_PVP_VO_3RD"; case 2: return "sfx/SID_PVP_VO_2ND"; case 1: return "sfx/SID_PVP_VO_1ST"; }
            return null;
        }
        public static string GateEffectFile(int type)
        {
            // Out-of-range types return null rather than throwing: type 2 gives the BOOST100 line,
            // type 8 gives null.
            return type < 0 || type >= GateFiles.Length ? null : GateFiles[type];
        }

        // Mission battles announce no rank.
        public static void Rank(int rank, bool missionBattle = false)
        {
            // Mission battles return before RankFile is called, so Last keeps its previous value.
            if (!missionBattle) Say(RankFile(rank));
        }
        public static void GateEffect(int type)
        {
            Say(GateEffectFile(type));
        }
        public static void TookLead() { Say(First); }
        public static void Jumped() { Say(Jump); }
        public static void ParkingLotBoost() { Say(Boost100); }

        /// <summary>
        /// Path of the last line passed to PlaySfx; null until one is played.
        /// </summary>
        public static string Last { get; private set; }
        private static void Say(string file)
        {
            if (file == null) return;
            Last = file;
            AudioLibrary.PlaySfx(file, 1f);
        }
    }
}
