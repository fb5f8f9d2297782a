/*
 * Drives the PVP race HUD, which is built from UiManager dialogs. Open creates the rank, lap,
 * timer and best-lap dialogs, and Prepare hides their digit, icon and roster images. Set then
 * turns on the matching digit images and copies digit textures into the clock slots. SetOrder
 * fills up to 16 roster rows, GoalIn shows a banner that Tick hides after two seconds, and Close
 * disposes of everything. The static ShowRound and HideRound manage one countdown overlay on their
 * own, shared by all instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>Full PVP dialogs 138 rank, 139 laps, 140 timer, 141 best lap and goal-in HUD.</summary>
    public sealed class PvpHud
    {
        /// <summary>
        /// Each field is null until Open, or when its dialog failed to open, and every method
        /// checks before use.
        /// </summary>
        private DriftCity.UI.NuiView rank, laps, time, best, goal;
        private float goalHide;
        private readonly List<string> lastNames = new();
        /// <summary>
        /// Static, so there is a single countdown overlay for all HUD instances.
        /// </summary>
        private static DriftCity.UI.NuiView roundView;

        /// <summary>
        /// Countdown round overlay (dialog 142). Round N lights its own "ID_TC_ROUNDNUMBER" numeral.
        /// </summary>
        public static DriftCity.UI.NuiView RoundView => roundView;

        public static void ShowRound(int round)
        {
            var ui = DriftCity.UI.UiManager.Instance;
            // A round outside 1..3, or no UI manager, hides the overlay instead.
            if (round <= 0 || round > 3 || !ui) { HideRound(); return; }
            // Opened lazily and reused for later rounds.
            if (!roundView) roundView = ui.Open(1420000);
            if (!roundView) return;
            // Only rounds 1-3 are toggled; the scene's other controls are left alone.
            for (int i = 1; i <= 3; i++)
                roundView.SetVisible("ID_TC_ROUNDNUMBER" + i, i == round);
        }

        public static void HideRound()
        {
            if (roundView)
            {
                if (DriftCity.UI.UiManager.Instance) DriftCity.UI.UiManager.Instance.Close(roundView);
                else UnityEngine.Object.Destroy(roundView.gameObject);
            }
            roundView = null;
        }

        public static PvpHud Open()
        {
            var ui = DriftCity.UI.UiManager.Instance;
            // Returns null when there is no UI manager. Individual dialogs may still be null.
            if (!ui) return null;
            var hud = new PvpHud
            {
                rank = ui.Open(1380000),
                laps = ui.Open(1390000),
                time = ui.Open(1400000),
                best = ui.Open(1410000)
            };
            hud.Prepare();
            return hud;
        }

        private void Prepare()
        {
            Pvp.HideUnnamedTexts(rank);
            // Hide digit, icon and roster controls; Set and SetOrder show the ones in use.
            foreach (var view in new[] { rank, laps, time, best })
                if (view)
                    foreach (var c in view.GetComponentsInChildren<DriftCity.UI.NuiControlView>(true))
                    {
                        var id = c.Data.IdName ?? "";
                        // Matched by substring, so "ID_PVP_RANK_MY1ST_3" is hidden through "1ST_"
                        // and every "_NUM" source image is hidden too.
                        if (id.Contains("_NUM") || id.Contains("1ST_") || id.Contains("2ND_") ||
                            id.Contains("_ON") || id.Contains("_OFF") || id.Contains("CHKSPEC") ||
                            id.Contains("MYICON") || id.Contains("_SKIP") || id.Contains("TOGO") ||
                            id.Contains("TOTAL")) c.gameObject.SetActive(false);
                    }
            // The position and slash controls are shown again after the sweep.
            Pvp.Show(rank ? rank.Control("ID_PVP_RANK_POS") : null, true);
            Pvp.Show(rank ? rank.Control("ID_PVP_RANK_SLASH") : null, true);
            // MIN1ST stays hidden: the clock shows single-digit minutes only.
            foreach (var id in new[] { "ID_PVP_RACETIME", "ID_PVP_RACETIME_MINUTE", "ID_PVP_RACETIME_SECOND", "ID_PVP_RACETIME_MIN2ND", "ID_PVP_RACETIME_SEC1ST", "ID_PVP_RACETIME_SEC2ND",
                "ID_PVP_RACETIME_MS1ST", "ID_PVP_RACETIME_MS2ND", "ID_PVP_RACETIME_MS3TH" }) Pvp.Show(time ? time.Control(id) : null, true);
            Pvp.Show(time ? time.Control("ID_PVP_RACETIME_MIN1ST") : null, false);
            foreach (var id in new[] { "ID_PVP_BESTTIME", "ID_PVP_BESTTIME_MINUTE", "ID_PVP_BESTTIME_SECOND", "ID_PVP_BESTTIME_MIN2ND", "ID_PVP_BESTTIME_SEC1ST", "ID_PVP_BESTTIME_SEC2ND",
                "ID_PVP_BESTTIME_MS1ST", "ID_PVP_BESTTIME_MS2ND", "ID_PVP_BESTTIME_MS3TH" }) Pvp.Show(best ? best.Control(id) : null, true);
            Pvp.Show(best ? best.Control("ID_PVP_BESTTIME_MIN1ST") : null, false);
        }

        /// <summary>
        /// Based only on the rank dialog.
        /// </summary>
        public bool IsOpen => rank;

        public void Set(int place, int field, int lap, int totalLaps, float raceTime, float bestLap)
        {
            // 2-digit race position and roster number.
            TwoDigits(rank, "ID_PVP_RANK_MY1ST_", "ID_PVP_RANK_MY2ND_", place);
            TwoDigits(rank, "ID_PVP_RANK_ALL1ST_", "ID_PVP_RANK_ALL2ND_", field);
            // Lap values are clamped to 0..9 because only the units digit is drawn.
            OneDigit(laps, "ID_PVP_LAPS_TOGO2ND_", Mathf.Clamp(lap, 0, 9));
            OneDigit(laps, "ID_PVP_LAPS_TOTAL2ND_", Mathf.Clamp(totalLaps, 0, 9));
            Clock(time, "ID_PVP_RACETIME", raceTime);
            Clock(best, "ID_PVP_BESTTIME", bestLap);
        }

        public void SetOrder(IList<(string Name, int Percent, bool Ghost)> rows)
        {
            if (!rank) return;
            // Real and ghost rows are different children of the rank dialog, not one dialog repeated.
            for (int i = 0; i < 16; i++)
            {
                bool has = i < rows.Count;
                var onCtl = i < 8 ? rank.Control("ID_PVP_RANK_ID_ON" + (i + 1)) : rank.Control("ID_PVP_RANK_ID_CHKSPEC" + (i + 1));
                var offCtl = i < 8 ? rank.Control("ID_PVP_RANK_ID_OFF" + (i + 1)) : null;
                // Icon ids are zero-based and two-digit, so slot index 3 uses MYICON03.
                var icon = rank.Control($"ID_PVP_RANK_MYICON{i:00}");
                bool ghost = has && rows[i].Ghost;
                string text = has ? $"{rows[i].Name}({Mathf.Clamp(rows[i].Percent, 0, 100)}%)" : "";
                if (offCtl)
                {
                    // Ghost rows use the ON control and real rows use the OFF control.
                    Pvp.Show(onCtl, ghost); Pvp.Show(offCtl, has && !ghost);
                    if (ghost) onCtl.SetText(text);
                    else if (has) offCtl.SetText(text);
                }
                else
                {
                    // In slots 9-16, any row shows in the single control.
                    Pvp.Show(onCtl, has);
                    if (has) onCtl.SetText(text);
                }
                Pvp.Show(icon, ghost);
            }
        }

        public void GoalIn(int place, string name)
        {
            var ui = DriftCity.UI.UiManager.Instance;
            if (!ui) return;
            if (!goal) goal = ui.Open(1640000);
            if (!goal) return;
            goal.gameObject.SetActive(true);
            Pvp.Show(goal.Control("ID_PVP_GOALIN_1"), place == 1);
            Pvp.Show(goal.Control("ID_PVP_GOALIN_ST"), place == 1);
            // First place shows just the name next to the separate "1" and "ST" images. Other
            // places put the ordinal and two spaces before the name.
            goal.SetText("ID_PVP_GOALIN_ID", place == 1 ? name : Pvp.Ordinal(place) + "  " + name);
            // Tick hides the banner once this time has passed.
            goalHide = Time.time + 2f;
        }

        public void Tick()
        {
            // Hide the goal-in banner two seconds after it was shown.
            if (goal && goal.gameObject.activeSelf && Time.time > goalHide)
                goal.gameObject.SetActive(false);
        }

        public void Close()
        {
            var ui = DriftCity.UI.UiManager.Instance;
            foreach (var v in new[] { rank, laps, time, best, goal })
                if (v)
                {
                    if (ui) ui.Close(v);
                    else UnityEngine.Object.Destroy(v.gameObject);
                }
            // Fields are nulled so IsOpen reads false and later calls do nothing.
            rank = laps = time = best = goal = null;
        }

        /// <summary>Shows only the 0..9 image that matches the digit.</summary>
        private static void OneDigit(DriftCity.UI.NuiView v, string prefix, int digit)
        {
            if (!v) return;
            for (int i = 0; i <= 9; i++) Pvp.Show(v.Control(prefix + i), i == digit);
        }

        /// <summary>
        /// The tens image is shown only from 10 up; the units image is always shown.
        /// </summary>
        private static void TwoDigits(DriftCity.UI.NuiView v, string tens, string units, int n)
        {
            if (!v) return;
            n = Mathf.Clamp(n, 0, 99);
            // For 42, tens image 4 and units 2 are shown. For 7, every tens image is hidden.
            for (int i = 0; i <= 9; i++) Pvp.Show(v.Control(tens + i), n >= 10 && i == n / 10);
            OneDigit(v, units, n % 10);
        }

        private static RawImage Image(DriftCity.UI.NuiView v, string id)
        {
            var c = v ? v.Control(id) : null;
            // First RawImage under the control, including inactive children.
            return c ? c.GetComponentInChildren<RawImage>(true) : null;
        }

        private static void Clock(DriftCity.UI.NuiView v, string prefix, float seconds)
        {
            if (!v) return;
            // Capped at 599999 ms, 9:59.999, because only one minute digit is shown. E.g. 83.456 s
            // gives min 1, sec 23, ms 456.
            int ms = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0, seconds) * 1000), 0, 599999);
            int min = ms / 60000, sec = ms / 1000 % 60, msPart = ms % 1000;
            // Each slot receives the texture of the matching "_NUM" digit image.
            var parts = new[] { ("_MIN2ND", min), ("_SEC1ST", sec / 10), ("_SEC2ND", sec % 10), ("_MS1ST", msPart / 100), ("_MS2ND", msPart / 10 % 10), ("_MS3TH", msPart % 10) };
            foreach (var (suffix, n) in parts)
            {
                var target = Image(v, prefix + suffix);
                var source = Image(v, prefix + "_NUM" + n);
                // Copies texture, UV rect and color, and enables the slot only when the source
                // image has a texture.
                if (target && source) { target.texture = source.texture; target.uvRect = source.uvRect; target.color = source.color; target.enabled = source.texture; }
            }
        }
    }
}
