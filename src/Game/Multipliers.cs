/*
 * Adds up the percent bonuses that a payout of a given kind gets from Golden Time, the Christmas
 * season and the anniversary, and shows the active bonuses as badges. For combines them into one
 * Bonus with EXP, Mito and one flag bit per source. Golden Time comes from an override, then from
 * the server's multipliers state when online, then from the local hour checked against the parsed
 * hours. BonusBadges is a persistent component created after the first scene load: once a second
 * it announces Golden Time changes in chat and rebuilds a dialog of badges for item boosts,
 * Christmas progress, the Mita boost and the anniversary. Badge positions are kept relative to
 * each control's original x, and the Mita minute count updates every frame.
 */
using System;
using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The standing reward multipliers for Race, Chase and Undercity payouts.
    ///
    /// <para><b>Golden Time</b> — by default every day from 20:00 to 22:00;
    /// races, chases and the Undercity give +50% EXP and Mito.  Online the
    /// server decides; offline the local clock and the seasons config are used.</para>
    ///
    /// <para><b>Santa's Bonus</b> — during the Christmas season races and
    /// chases give +25% EXP, +50% on Dec 24 and Dec 25.</para>
    ///
    /// <para><b>Anniversary</b> — every kind except "combo" gives +200% EXP and Mito.</para>
    /// </summary>
    public static class Multipliers
    {
        public const int GoldenPct = 50;

        public const int SantaPct = 25;
        public const int SantaDayPct = 50;

        /// <summary>
        /// Flag bits returned in Bonus.Flags: 8 for Golden Time, 512 and 1024 for the two Santa
        /// levels and 2048 for the anniversary; they combine with bitwise or.
        /// </summary>
        public const int FlagGolden = 0b0000_1000;
        public const int FlagSanta25 = 0b0010_0000_0000;
        public const int FlagSanta50 = 0b0100_0000_0000;

        public const int FlagAnniversary = 0b1000_0000_0000;

        /// <summary>Anniversary bonus: EXP and Mito.</summary>
        public const int AnniversaryPct = 200;

        /// <summary>Forces Golden Time on or off; null uses the server or the clock.</summary>
        public static bool? GoldenOverride;

        /// <summary>A fixed clock; null uses the system clock.</summary>
        public static DateTime? Now;

        /// <summary>
        /// Now serves as both local and UTC time, so a fixed clock skips any time-zone difference.
        /// </summary>
        private static DateTime LocalNow { get { return Now ?? DateTime.Now; } }

        private static DateTime UtcNow { get { return Now.HasValue ? Now.Value : DateTime.UtcNow; } }

        /// <summary>From the server when online, otherwise the seasons config
        /// <c>golden</c> key, re-read every 5 seconds; 20-22 by default.</summary>
        public static (int From, int To) GoldenHours
        {
            get
            {
                // Online, the server's goldenHours string wins, with "20-22" if the key is absent;
                // the config value is used only when there is no server state.
                if (ServerState is Dictionary<string, object> s)
                    return ParseHours(MiniJson.S(s, "goldenHours", "20-22"));
                // goldenRead starts at -100, so the first call reads the config; later calls reuse
                // the cached string for five seconds of real time.
                if (Time.realtimeSinceStartup - goldenRead > 5f || goldenRead < 0f)
                {
                    goldenCfg = SeasonEvents.ConfigValue("golden");
                    goldenRead = Time.realtimeSinceStartup;
                }
                return ParseHours(goldenCfg ?? "20-22");
            }
        }

        private static string goldenCfg; private static float goldenRead = -100f;

        public static int GoldenFrom { get { return GoldenHours.From; } }
        public static int GoldenTo { get { return GoldenHours.To; } }

        /// <summary>e.g. "20-22", "21-22", "off". Endpoints 0-24.</summary>
        public static (int, int) ParseHours(string text)
        {
            // Blank text gives the 20-22 default; "off", "none" or "0" give (-1, -1), which
            // InHours treats as never.
            if (string.IsNullOrWhiteSpace(text)) return (20, 22);
            text = text.Trim().ToLowerInvariant();
            if (text == "off" || text == "none" || text == "0") return (-1, -1);
            string[] p = text.Split('-');
            // Both ends must be 0 to 24 and must differ, and 24 wraps to 0: "0-24" becomes (0, 0),
            // which InHours treats as all day, and "22-24" becomes (22, 0). Other text, such as
            // "20 to 22", gives the default.
            if (p.Length == 2 && int.TryParse(p[0], out int a) && int.TryParse(p[1], out int b)
                && a >= 0 && a <= 24 && b >= 0 && b <= 24 && a != b)
                return (a % 24, b % 24);
            return (20, 22);
        }

        public static bool InHours(int hour, (int From, int To) h)
        {
            if (h.From < 0) return false;
            // Equal or reversed ends wrap past midnight: for (22, 2) the hours 22, 23, 0 and 1
            // count but 2 does not, and for (0, 0) every hour counts.
            return h.From < h.To ? hour >= h.From && hour < h.To : hour >= h.From || hour < h.To;
        }

        /// <summary>The server's verdict when it has one.</summary>
        private static Dictionary<string, object> ServerState
        {
            get
            {
                // Without an online session or without the server's season state there is no
                // verdict, and the local rules apply.
                if (!OnlineSession.Active) return null;
                var season = SeasonEvents.ServerState;
                return season == null ? null : MiniJson.O(season, "multipliers");
            }
        }

        public static bool Golden
        {
            get
            {
                if (GoldenOverride.HasValue) return GoldenOverride.Value;
                // With a fixed clock set, the server's flag is ignored and the computed hour
                // decides.
                if (ServerState is Dictionary<string, object> s && Now == null)
                    return MiniJson.B(s, "golden");
                return InHours(LocalNow.Hour, GoldenHours);
            }
        }

        /// <summary>In the Christmas season: 50% on Dec 24 and 25, 25% otherwise.</summary>
        public static int Santa
        {
            get
            {
                if (!SeasonEvents.Is(EventSeason.Christmas)) return 0;
                DateTime n = UtcNow;
                // Uses the fixed or the UTC date, so Dec 24 and 25 are UTC days unless a clock is
                // set.
                return n.Month == 12 && (n.Day == 24 || n.Day == 25) ? SantaDayPct : SantaPct;
            }
        }

        public static bool Anniversary { get { return SeasonEvents.Is(EventSeason.Anniversary); } }

        private static bool GoldenKind(string kind)
        {
            return kind == "race" || kind == "chase" || kind == "undercity";
        }
        private static bool SantaKind(string kind)
        {
            return kind == "race" || kind == "chase";
        }

        /// <summary>Every kind except "combo".</summary>
        private static bool AnniversaryKind(string kind)
        {
            // Null or empty kinds get no anniversary bonus.
            return !string.IsNullOrEmpty(kind) && kind != "combo";
        }

        public struct Bonus
        {
            public int Exp;
            public int Mito;
            public int Flags;
        }

        public static Bonus For(string kind)
        {
            var bonus = default(Bonus);
            try
            {
                // Sources add up: a race on Dec 24 in Golden Time during the anniversary gives Exp
                // 50 + 50 + 200 = 300, Mito 50 + 200 = 250 and flags 8 | 1024 | 2048 = 3080. Santa
                // adds EXP only.
                if (GoldenKind(kind) && Golden)
                {
                    bonus.Exp += GoldenPct;
                    bonus.Mito += GoldenPct;
                    bonus.Flags |= FlagGolden;
                }
                int s = SantaKind(kind) ? Santa : 0;
                if (s > 0)
                {
                    bonus.Exp += s;
                    bonus.Flags |= s >= SantaDayPct ? FlagSanta50 : FlagSanta25;
                }
                if (AnniversaryKind(kind) && Anniversary)
                {
                    bonus.Exp += AnniversaryPct;
                    bonus.Mito += AnniversaryPct;
                    bonus.Flags |= FlagAnniversary;
                }
            }
            catch (Exception) { }
            // An exception in any check is swallowed, and the bonus keeps whatever was added
            // before it.
            return bonus;
        }

        /// <summary>The result flags for what a race pays right now; 0 outside every event.</summary>
        public static int ResultFlags()
        {
            // Race is a kind that all three sources cover, so its flags carry every active bonus.
            return For("race").Flags;
        }

        /// <summary>The chat message when Golden Time starts or ends.</summary>
        public static string GoldenText(bool on)
        {
            // GoldenTo prints with two digits, for example "until 22:00", and an end of 0 prints
            // 00:00.
            return on
                ? $"Golden Time! Races, chases and the Undercity give {GoldenPct}% more EXP and Mito until {GoldenTo:00}:00."
                : "Golden Time is over.";
        }
    }

    /// <summary>
    /// The bonus badges beside the main button bar.  A small dialog of
    /// slices, shown only while a bonus pays; each badge sits further left
    /// by the widths of the badges before it.
    /// </summary>
    public sealed class BonusBadges : MonoBehaviour
    {
        public const int Dialog = 3030000;
        public const int MainBar = 3010000;    // nui_mainbutton
        public const int BasicBar = 3020000;   // nui_mainbutton_bas
        /// <summary>
        /// Prefix of every badge control name in the dialog.
        /// </summary>
        private const string P = "ID_MAINBUTTON_EXP_";

        private static BonusBadges instance;
        private NuiView view;
        private float next;
        /// <summary>The first part of every badge currently shown.
        /// Only this class writes it.</summary>
        public static readonly List<string> Shown = new List<string>();

        /// <summary>
        /// Runs after the first scene loads, so the badge object exists without being placed in any
        /// scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() { Ensure(); }

        public static void Ensure()
        {
            if (instance) return;
            GameObject go = new GameObject("Bonus Badges");
            // Survives scene changes; Ensure creates nothing more while instance is alive.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<BonusBadges>();
        }

        public static void RefreshNow()
        {
            // Clearing next also lets the following Update tick at once and restart the one-second
            // spacing.
            if (instance) { instance.next = 0f; instance.Tick(); }
        }

        private void Update()
        {
            // Uses unscaled time, so pausing or slowing the game does not delay the badges.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            Tick();
        }

        private bool wasGolden; private bool goldenKnown;

        private void Tick()
        {
            UiManager ui = UiManager.Instance;
            PlayerProfile p = PlayerProfile.Current;
            bool bar = ui && p != null && (ui.Find(MainBar) || ui.Find(BasicBar));
            if (bar)
            {
                bool golden = Multipliers.Golden;
                // goldenKnown skips the first reading, so no chat message appears at startup, only
                // on later changes while a button bar is found.
                if (goldenKnown && golden != wasGolden)
                    ChatBox.System(Multipliers.GoldenText(golden));
                wasGolden = golden;
                goldenKnown = true;
            }
            // Badges need a main or basic button bar and no OriginalMenus open; otherwise the list
            // is empty and the dialog closes.
            var want = bar && !OriginalMenus.IsOpen ? Wanted(p) : new List<(string[] Parts, int Width)>();

            Shown.Clear();
            if (want.Count == 0)
            {
                if (view && ui) ui.Close(view);
                view = null;
                // Base positions are dropped with the view, and a reopened dialog's controls are
                // measured again.
                baseX.Clear();
                return;
            }

            if (!view)
            {
                view = ui.Open(Dialog);
                baseX.Clear();
                if (!view) return;
                // Records each control's x by IdName before any shift, so later shifts start from
                // these values instead of adding up.
                foreach (NuiControlView c in view.Controls)
                    if (c.transform is RectTransform rt)
                        baseX[c.Data.IdName ?? ""] = rt.anchoredPosition.x;
            }

            foreach (NuiControlView c in view.Controls)
                c.gameObject.SetActive(false);

            // Each badge moves left by 40 plus the widths of the badges before it: with an EXP
            // item (78) and a Mita boost, the EXP badge sits 40 left and the Mita parts 118 left
            // of their base.
            float gap = 40f;
            foreach (var b in want)
            {
                foreach (string part in b.Parts)
                {
                    NuiControlView c = view.Control(part);
                    // Parts missing from the dialog are skipped, but the badge still adds its
                    // width.
                    if (!c) continue;
                    c.gameObject.SetActive(true);
                    if (c.transform is RectTransform rt && baseX.TryGetValue(part, out float bx))
                        rt.anchoredPosition = new Vector2(bx - gap, rt.anchoredPosition.y);
                }
                // Shown gets the first part of each badge, in display order.
                Shown.Add(b.Parts[0]);
                gap += b.Width;
            }
        }

        /// <summary>The badges to show for the player, each with its parts and width.</summary>
        public static List<(string[] Parts, int Width)> Wanted(PlayerProfile p)
        {
            var list = new List<(string[] Parts, int Width)>();
            if (p == null) return list;
            try
            {
                // List order sets the left-to-right shifting; the item checks use "race" as the
                // kind.
                if (ItemUse.ExpBonus(p, "race") > 0)
                    list.Add((new[] { P + "ONLYEXP1" }, 78));
                if (ItemUse.MitoBonus(p, "race") > 0)
                    list.Add((new[] { P + "ONLYMITO1" }, 78));
                if (ItemUse.DoubleDrops(p))
                    list.Add((new[] { P + "ITEM2X" }, 53));
                // The Christmas badge number is the finished city count clamped to 4; zero shows
                // no badge.
                int xmas = Mathf.Clamp(SeasonEvents.XmasCitiesDone, 0, 4);
                if (xmas > 0)
                    list.Add((new[] { P + "MITO_XMAS" + xmas }, 111));
                // Mita 500.
                int v = MitaDrink.Value;
                if (v > 100)
                {
                    bool hallo = SeasonEvents.Is(EventSeason.Halloween);
                    string mid = hallo ? "_HALLO" : "";
                    // The boost percent picks the image: 150 gives X2, 200 X3 and 250 X4, while
                    // 500 or more gives X10, or X5 at Halloween. The three parts share a width of
                    // 93, or 97 at Halloween.
                    string val = v >= 500 ? (hallo ? "X5" : "X10") : v >= 250 ? "X4" : v >= 200 ? "X3" : "X2";
                    list.Add((new[] { P + "MITABASE" + mid, P + "MITATEXT" + mid, P + "MITA" + val + mid }, (hallo ? 94 : 90) + 3));
                }
                if (Multipliers.Anniversary)
                    list.Add((new[] { P + "3RD" }, 111));
            }
            catch (Exception) { }
            return list;
        }

        private void LateUpdate()
        {
            // Every frame, so the minute count stays current.
            if (view && view.gameObject.activeInHierarchy)
            {
                int left = MitaMinutesLeft();
                // Both text controls get the count, so whichever variant is active shows it.
                view.SetText(P + "MITATEXT", left.ToString("0"));
                view.SetText(P + "MITATEXT_HALLO", left.ToString("0"));
            }
        }

        /// <summary>
        /// Original x positions of the dialog controls by name, valid only for the current view.
        /// </summary>
        private readonly Dictionary<string, float> baseX = new Dictionary<string, float>();

        private static int MitaMinutesLeft()
        {
            try
            {
                if (!System.DateTime.TryParse(MissionRecords.Current.MitaUntil, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out System.DateTime until))
                    return 0;
                // Rounds up and caps at 99: 29.2 minutes left shows 30, and a passed time shows 0;
                // a missing or unparseable time also gives 0.
                return Mathf.Clamp(Mathf.CeilToInt((float)(until - System.DateTime.UtcNow).TotalMinutes), 0, 99);
            }
            catch (Exception) { return 0; }
        }
    }

}
