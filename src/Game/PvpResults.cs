/*
 * Runs the post-race PvP result screens on a fixed timeline and fills them from a server race
 * result. Show closes any earlier sequence, stores the result and starts Run as a coroutine on a
 * new GameObject. Run opens the wager dialog, the single list, or the team point and team list
 * pair at ShowAt. For team races it swaps to the final team dialog at TeamSwapAt, then closes
 * everything at CloseAt and invokes the callback. Refresh fills whichever views are open and
 * manages the bonus dialogs, and all state is static, so one sequence exists at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game {
// Result sequence: single races open the list dialog (1470000); team races
// show TEAMPOINT (1630000) over OURRESULT16 (1540000), then swap to
// TEAMRESULT16 (1550000). Content comes from the server race result.
public static class PvpResults {
    // timeline seconds
    public static float ShowAt = 3f, TeamSwapAt = 8f, CloseAt = 13f;

    /// <summary>
    /// Views of the running sequence; each is null while not shown, and CloseView resets it to
    /// null.
    /// </summary>
    static NuiView main, teamPoint, teamFinal;
    static PvpRaceResult current;
    /// <summary>
    /// A non-null runner is what IsOpen reports, and destroying its GameObject ends the sequence.
    /// </summary>
    static Runner runner;
    /// <summary>
    /// Keeps GameEffects.GoldenTime to one call per sequence, since Bonuses runs on every Refresh;
    /// Close resets it.
    /// </summary>
    static bool goldenShown;

    public static bool IsOpen => runner != null;
    public static PvpRaceResult Current => current;
    /// Live result-list view to drive slot effects.
    public static NuiView View => main != null ? main : teamFinal;

    public static void Show(PvpRaceResult result, Action done) {
        // Closing first destroys the previous runner, which stops its coroutine, and releases the
        // old views before the new result is stored.
        Close();
        current = result;
        var go = new GameObject("PvP Results");
        runner = go.AddComponent<Runner>();
        runner.StartCoroutine(Run(result, done));
    }

    static IEnumerator Run(PvpRaceResult r, Action done) {
        // Every wait is measured from this start time, so the defaults open the list at 3 s, swap
        // team views at 8 s and close at 13 s, whatever the frame timing; without a UiManager
        // nothing opens, but the timing and callback still run.
        float t0 = Time.time;
        while (Time.time - t0 < ShowAt) yield return null;
        var ui = UiManager.Instance;
        // A positive wager takes precedence over the team flag.
        if (ui != null && r.Wager > 0) {
            // wager race: dedicated 1:1 result dialog
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RESULT", 1f);
            main = PvpWager.Open(r);
            while (Time.time - t0 < CloseAt) yield return null;
            Close();
            done?.Invoke();
            yield break;
        }
        if (ui != null) {
            if (GameEffects.Sounds) AudioLibrary.PlaySfx(r.Team ? "sfx/SID_PVP_TEAMPOINT" : "sfx/SID_PVP_RESULT", 1f);
            if (r.Team) {
                CloseBonuses();
                main = ui.Open(1540000);
                teamPoint = ui.Open(1630000);
            } else {
                main = ui.Open(1470000);
            }
            // The views open empty, so they are filled from the stored result straight away.
            Refresh();
        }
        if (r.Team) {
            while (Time.time - t0 < TeamSwapAt) yield return null;
            if (ui != null) {
                // With main closed, View falls back to teamFinal, and Refresh closes the bonus
                // dialogs.
                CloseView(ref main);
                CloseView(ref teamPoint);
                CloseBonuses();
                teamFinal = ui.Open(1550000);
                var me = r.Mine;
                // A Winner value of 2 counts as a win for either team; without a local entry the
                // result counts as a loss.
                bool win = me != null && (r.Winner == me.Team || r.Winner == 2);
                if (GameEffects.Sounds) AudioLibrary.PlaySfx(win
                    ? "sfx/SID_PVP_RESULT_TEAMWIN" : "sfx/SID_PVP_RESULT_TEAMLOSE", 1f);
                Refresh();
            }
        }
        while (Time.time - t0 < CloseAt) yield return null;
        Close();
        done?.Invoke();
    }

    public static void Refresh() {
        if (current == null) return;
        // The filler is chosen by main's dialog id, so main determines whether single or team
        // bonus ids are used.
        if (main != null && main.Dialog.Id == 1470000) { Single(main, current); Bonuses(current, false); }
        if (main != null && main.Dialog.Id == 1540000) { TeamList(main, current); Bonuses(current, true); }
        if (main == null) CloseBonuses();
        if (teamPoint != null) TeamPoints(teamPoint, current);
        if (teamFinal != null) TeamFinal(teamFinal, current);
    }

    public static void Close() {
        CloseBonuses();
        goldenShown = false;
        CloseView(ref main);
        CloseView(ref teamPoint);
        CloseView(ref teamFinal);
        // If Close is called from outside mid-sequence, the coroutine dies with its GameObject and
        // done is never invoked.
        if (runner != null) UnityEngine.Object.Destroy(runner.gameObject);
        runner = null;
    }

    static void CloseView(ref NuiView v) {
        if (v != null) {
            // Without a UiManager the view is destroyed directly instead.
            if (UiManager.Instance != null) UiManager.Instance.Close(v);
            else UnityEngine.Object.Destroy(v.gameObject);
        }
        v = null;
    }

    // separate bonus dialogs (based at 1480000 single / 1560000 team);
    // shown grouped per racer and only when earned
    static readonly Dictionary<int, NuiView> bonusViews = new Dictionary<int, NuiView>();
    /// <summary>
    /// Bonus dialogs open now, keyed by dialog id, each a multiple of 10000.
    /// </summary>
    public static IReadOnlyDictionary<int, NuiView> BonusViews => bonusViews;

    static void Bonuses(PvpRaceResult r, bool team) {
        var ui = UiManager.Instance;
        if (ui == null) return;
        int baseId = team ? 1560000 : 1480000;
        // Each bonus kind sits in its own 10000-wide block of control ids. For example, a
        // single-race local racer at index 2 with bit 2 and Exp above 0 yields 1480000 + 10000 + 1
        // + 2 = 1490003.
        int ids = baseId, teamIds = baseId + 10000, tag = baseId + 20000,
            skin = baseId + 30000, vinyl = baseId + 40000, mis = baseId + 50000;
        var show = new List<int>();
        // Only the first 16 entries have slots.
        int n = Mathf.Min(r.Entries.Count, 16);
        for (int i = 0; i < n; i++) {
            var e = r.Entries[i];
            int b = e.Bonus;
            // Other racers can only get the bit-1 mark in the base block; the remaining bits apply
            // to the local racer.
            if (!e.Me) {                       // TEAM1..TEAM16_IDS row
                if ((b & 1) != 0) show.Add(ids + 1 + i);
                continue;
            }
            if ((b & 1) != 0 && e.Mito > 0) show.Add(teamIds + 17 + i);
            if ((b & 2) != 0 && e.Exp > 0) show.Add(teamIds + 1 + i);
            bool we = (b & 16) != 0, lt = (b & 32) != 0;
            // When both flags are set, the combined row at +33 replaces the two separate ones.
            if (we && lt) show.Add(tag + 33 + i);
            else if (we) show.Add(tag + 1 + i);
            else if (lt) show.Add(tag + 17 + i);
            bool wf = (b & 512) != 0, ds = (b & 1024) != 0;
            if (wf && ds) show.Add(skin + 33 + i);
            else if (wf) show.Add(skin + 1 + i);
            else if (ds) show.Add(skin + 17 + i);
            // Tree values 1 to 4 pick one of four 16-control groups; for example, Tree 3 at index
            // 0 gives vinyl + 33.
            if (e.Tree >= 1 && e.Tree <= 4) show.Add(vinyl + 1 + 16 * (e.Tree - 1) + i);
            if ((b & 2048) != 0) show.Add(mis + 1 + i);
            if ((b & 8) != 0 && !goldenShown) { goldenShown = true; GameEffects.GoldenTime(); }
        }
        // open only needed bonus dialogs, close the rest, then hide every
        // bonus block not in the grouped list
        var need = new HashSet<int>(show.Select(id => id / 10000 * 10000));
        // The keys are copied because entries are removed inside the loop.
        foreach (var stale in bonusViews.Keys.ToList())
            if (!need.Contains(stale)) { var v = bonusViews[stale]; CloseView(ref v); bonusViews.Remove(stale); }
        foreach (int bid in need) {
            // A missing view or a destroyed one, which compares equal to null, is opened again.
            if (!bonusViews.TryGetValue(bid, out var bv) || bv == null) {
                bv = ui.Open(bid);
                if (bv == null) continue;
                bonusViews[bid] = bv;
            }
            // Inactive children are included so hidden controls can be turned back on; controls
            // without Data stay hidden.
            foreach (var c in bv.GetComponentsInChildren<NuiControlView>(true))
                c.gameObject.SetActive(c.Data != null && show.Contains(c.Data.Id));
        }
    }

    static void CloseBonuses() {
        foreach (var v in bonusViews.Keys.ToList()) {
            var bv = bonusViews[v];
            CloseView(ref bv);
        }
        bonusViews.Clear();
    }

    /// <summary>
    /// Finishers show their time, and non-finishers show distance. For example, 11900 m gives "DNF
    /// - 11.9km", while 985 m uses text 10215 if it starts with "DNF", otherwise "DNF -  985m".
    /// </summary>
    static string Row(PvpResultEntry e) {
        if (e.Place > 0) return Pvp.Time(e.Time);
        // dialog format: "DNF - 11.9km", or "DNF - 9985m"
        if (e.DnfMeters >= 1000f) return string.Format("DNF - {0,4:0.0}km", e.DnfMeters / 1000f);
        string m = Pvp.Text("10215", new object[] { Mathf.RoundToInt(e.DnfMeters) });
        return m.StartsWith("DNF")
            ? m
            : string.Format("DNF - {0,4}m", Mathf.RoundToInt(e.DnfMeters));
    }

    /// <summary>
    /// Positive values get an explicit plus sign; zero and negatives use the plain number.
    /// </summary>
    static string Ladder(PvpResultEntry e) =>
        e.Ladder > 0 ? string.Format("+{0}", e.Ladder) : e.Ladder.ToString();

    /// <summary>
    /// Each of the 16 slots has controls in blocks of 16 ids from 1470011. The local racer uses
    /// separate controls from the others, and slots past the entry count are hidden.
    /// </summary>
    static void Single(NuiView v, PvpRaceResult r) {
        Pvp.HideUnnamedTexts(v);
        var E = r.Entries;
        // The ladder column title appears if any entry shows a ladder change.
        bool any = E.Any(e => e.LadderShown);
        Pvp.Show(v.Control("ID_PVP_RESULT16_SINGLE_LADDERRANKTITLE"), any);
        for (int i = 0; i < 16; i++) {
            var e = i < E.Count ? E[i] : null;
            bool has = e != null;
            bool me = has && e.Me;
            bool fin = has && e.Place > 0;
            Pvp.Show(Pvp.ById(v, 1470011 + i), me);
            Pvp.Show(Pvp.ById(v, 1470027 + i), fin);
            Pvp.Show(Pvp.ById(v, 1470043 + i), has && !fin);
            Pvp.Show(Pvp.ById(v, 1470059 + i), me);
            Pvp.Show(Pvp.ById(v, 1470075 + i), me);
            Pvp.Show(Pvp.ById(v, 1470091 + i), me);
            Pvp.Show(Pvp.ById(v, 1470107 + i), me && e.LevelUp);
            Text(v, 1470123 + i, has && !me, has ? string.Format("Lv {0}", e.Level) : "");
            Text(v, 1470139 + i, me, has ? string.Format("Lv {0}", e.Level) : "");
            Text(v, 1470155 + i, has && !me, has ? e.Name : "");
            Text(v, 1470171 + i, me, has ? e.Name : "");
            Text(v, 1470187 + i, has && !me, has ? Row(e) : "");
            Text(v, 1470203 + i, me, has ? Row(e) : "");
            Text(v, 1470219 + i, me, has ? e.Exp.ToString("N0") : "");
            Text(v, 1470235 + i, me, has ? e.Mito.ToString("N0") : "");
            Text(v, 1470251 + i, has && e.LadderShown, has ? Ladder(e) : "");
            Pvp.Show(Pvp.ById(v, 1470268 + i), has && e.LadderShown && e.Ladder > 0);
            Pvp.Show(Pvp.ById(v, 1470284 + i), has && e.LadderShown && e.Ladder < 0);
        }
    }

    /// <summary>
    /// A missing control is ignored, and the text is only set when the control is shown.
    /// </summary>
    static void Text(NuiView v, int id, bool on, string text) {
        var c = Pvp.ById(v, id);
        if (c == null) return;
        c.gameObject.SetActive(on);
        if (on) c.SetText(text);
    }

    /// <summary>
    /// This works like Single, but it adds team colour markers for teams 0 and 1 and a points
    /// column. Here the lower arrow block, 1540153, is for negative ladder changes.
    /// </summary>
    static void TeamList(NuiView v, PvpRaceResult r) {
        Pvp.HideUnnamedTexts(v);
        var E = r.Entries;
        bool any = E.Any(e => e.LadderShown);
        Pvp.Show(v.Control("ID_DIALOG_PVP_OURRESULT16_LADDERTITLE"), any);
        for (int i = 0; i < 16; i++) {
            var e = i < E.Count ? E[i] : null;
            bool has = e != null;
            bool fin = has && e.Place > 0;
            Pvp.Show(Pvp.ById(v, 1540008 + i), has && e.Me);
            Pvp.Show(Pvp.ById(v, 1540024 + i), has && e.Team == 0);
            Pvp.Show(Pvp.ById(v, 1540040 + i), has && e.Team == 1);
            Pvp.Show(Pvp.ById(v, 1540056 + i), fin);
            Pvp.Show(Pvp.ById(v, 1540072 + i), has && !fin);
            Text(v, 1540088 + i, has, has ? e.Name : "");
            Text(v, 1540104 + i, has, has ? Row(e) : "");
            Text(v, 1540120 + i, has, has ? e.Points.ToString() : "");
            Text(v, 1540136 + i, has && e.LadderShown, has ? Ladder(e) : "");
            Pvp.Show(Pvp.ById(v, 1540153 + i), has && e.LadderShown && e.Ladder < 0);
            Pvp.Show(Pvp.ById(v, 1540169 + i), has && e.LadderShown && e.Ladder > 0);
        }
    }

    static void TeamPoints(NuiView v, PvpRaceResult r) {
        Digits(v, "ID_PVP_TEAMPOINT_A_", r.TeamA);
        Digits(v, "ID_PVP_TEAMPOINT_B_", r.TeamB);
        // The ten digit source controls, 1630009 onward, are hidden after Digits has copied from
        // them.
        for (int i = 0; i < 10; i++) Pvp.Show(Pvp.ById(v, 1630009 + i), false);
    }

    /// Copies each digit's texture from the hidden 0-9 digit controls.
    static void Digits(NuiView v, string prefix, int n) {
        // Values are clamped to three digits. For example, 47 gives digits 0, 4, 7; the hundreds
        // place is hidden because it is below 100, but the tens place always shows, so 7 appears
        // as "07".
        n = Mathf.Clamp(n, 0, 999);
        foreach (var (pos, digit) in new[] { ("3RD", n / 100), ("2ND", n / 10 % 10), ("1ST", n % 10) }) {
            var dst = v.Control(prefix + pos);
            var src = Pvp.ById(v, 1630009 + digit);
            var di = dst != null ? dst.GetComponentInChildren<RawImage>(true) : null;
            var si = src != null ? src.GetComponentInChildren<RawImage>(true) : null;
            if (di != null && si != null) {
                di.texture = si.texture;
                di.uvRect = si.uvRect;
                // The image is disabled when the source digit has no texture.
                di.enabled = si.texture != null;
                dst.gameObject.SetActive(pos != "3RD" || n >= 100);
            }
        }
    }

    static void TeamFinal(NuiView v, PvpRaceResult r) {
        Pvp.HideUnnamedTexts(v);
        var me = r.Mine;
        bool win = me != null && (r.Winner == me.Team || r.Winner == 2);
        int mine = me?.Team ?? 0;
        // A win is perfect when the first k finishing entries in list order all belong to the
        // local team, where k is that team's entry count.
        bool perfect = win && r.Entries.Where(e => e.Place > 0).Take(r.Entries.Count(e => e.Team == mine)).All(e => e.Team == mine);
        Pvp.Show(v.Control("ID_DIALOG_PVP_RESULT16_WIN"), win && !perfect);
        Pvp.Show(v.Control("ID_DIALOG_PVP_RESULT16_PERFECT"), perfect);
        Pvp.Show(v.Control("ID_DIALOG_PVP_RESULT16_LOSE"), !win);
        Pvp.Show(v.Control("ID_PVP_RESULT16_ATEAM_WINPIC1"), r.Winner == 0 || r.Winner == 2);
        Pvp.Show(v.Control("ID_PVP_RESULT16_ATEAM_LOSEPIC1"), r.Winner == 1);
        Pvp.Show(v.Control("ID_PVP_RESULT16_BTEAM_WINPIC1"), r.Winner == 1 || r.Winner == 2);
        Pvp.Show(v.Control("ID_PVP_RESULT16_BTEAM_LOSEPIC1"), r.Winner == 0);
        // 16 slots: team A in the first 8, team B in the last 8,
        // first 8 of each team shown.
        var A = r.Entries.Where(e => e.Team == 0).Take(8).ToList();
        var B = r.Entries.Where(e => e.Team == 1).Take(8).ToList();
        for (int i = 0; i < 16; i++) {
            // Slots 0 to 7 hold team A and slots 8 to 15 hold team B; racers past the eighth on a
            // team are not shown.
            var e = i < 8 ? (i < A.Count ? A[i] : null) : (i - 8 < B.Count ? B[i - 8] : null);
            bool has = e != null;
            bool isMe = has && e.Me;
            Pvp.Show(Pvp.ById(v, 1550018 + i), isMe);
            Pvp.Show(Pvp.ById(v, 1550034 + i), isMe);
            Text(v, 1550056 + i, has, has ? e.Name : "");
            Text(v, 1550072 + i, has, has ? string.Format("Lv {0}", e.Level) : "");
            Pvp.Show(Pvp.ById(v, 1550088 + i), isMe && e.LevelUp);
            Text(v, 1550104 + i, isMe, isMe ? e.Exp.ToString("N0") : "");
            Pvp.Show(Pvp.ById(v, 1550125 + i), isMe);
            Pvp.Show(Pvp.ById(v, 1550141 + i), isMe);
            Text(v, 1550157 + i, isMe, isMe ? e.Mito.ToString("N0") : "");
        }
    }

    /// <summary>
    /// Runner is an empty MonoBehaviour that only hosts the coroutine.
    /// </summary>
    sealed class Runner : MonoBehaviour { }
}
}
