/*
 * Builds a quest catalogue from the motherquest table on first access to All, and runs the quest
 * board, accepting, progress tracking and completion against the current PlayerProfile. Each entry
 * gets a goal type cycled from a fixed list, a goal count and rewards derived from its capped
 * required level, and an optional prerequisite found through a key column. ShowBoard lists active
 * quests, then quests not yet taken. Accepting and completing pass through ShowScript's story
 * dialog before the action or the result message. Notify and TickDistance advance matching active
 * quests and save the profile, but the reward is granted only when Complete is pressed on the
 * board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    public sealed class QuestInfo
    {
        public int Id;
        public string Key;
        public string Title;
        public string StartScript, EndScript;
        public int ReqLevel;
        public QuestEvent Goal;
        public int GoalCount;
        public long RewardExp, RewardMito;
        public int Requires = -1;                    //previous quest id from the .xlt chain
        /// <summary>
        /// The CarBought text ignores GoalCount because Load always sets that count to 1. Unlisted
        /// goals give an empty string.
        /// </summary>
        public string GoalText { get
        {
            switch (Goal)
            {
                case QuestEvent.HuvCaught: return "Catch " + GoalCount + " HUV(s)";
                case QuestEvent.RaceWon: return "Win " + GoalCount + " race(s)";
                case QuestEvent.CarUpgraded: return "Upgrade your car " + GoalCount + " time(s)";
                case QuestEvent.CarBought: return "Buy a new car";
                case QuestEvent.DistanceKm: return "Drive " + GoalCount + " km";
                default: return "";
            }
        }}
    }

    public static class QuestTracker
    {
        static List<QuestInfo> quests;
        static PlayerProfile P => PlayerProfile.Current;
        /// <summary>
        /// The catalogue is built once on first access and cached for the rest of the session.
        /// Find, CompletedKey and ShowBoard all read it through here.
        /// </summary>
        public static List<QuestInfo> All => quests ?? (quests = Load());

        /// <summary>
        /// This is a linear search by Id. It returns null for ids not in the catalogue, and callers
        /// skip those.
        /// </summary>
        static QuestInfo Find(int id) => All.FirstOrDefault(q => q.Id == id);

        // Column 4 of each row names the key of the quest that precedes it; the
        // declared level in column 2 is capped at 1 + 2 * chapter.
        static List<QuestInfo> Load()
        {
            var list = new List<QuestInfo>();
            var t = XltTable.Parse(DriftCityData.Files.Read(@"init\motherquest.xlt"), 2);
            QuestEvent[] goals = { QuestEvent.HuvCaught, QuestEvent.RaceWon, QuestEvent.DistanceKm,
                                   QuestEvent.CarUpgraded, QuestEvent.HuvCaught, QuestEvent.CarBought };
            var byKey = new Dictionary<string, int>();
            var followsRaw = new Dictionary<int, string>();
            int chapter = 0;
            // Rows are processed in Index order. A row without an Index sorts last and is then
            // dropped by the id check.
            foreach (var r in t.Rows.OrderBy(r => t.GetInt(r, "Index", int.MaxValue)))
            {
                int id = t.GetInt(r, "Index", -1);
                string title = t.Get(r, "Mother Quest Title", "");
                if (id < 0 || string.IsNullOrEmpty(title)) continue;
                // Column 2 is read directly. A missing or unparsable value counts as level 1.
                int lim; int declared = r.Length > 2 && int.TryParse(r[2].Trim(), out lim) ? lim : 1;
                // chapter counts only rows that survive the filter. The first kept row is capped
                // at 1, the second at 3 and the third at 5, so a declared 12 on the third row
                // becomes 5.
                int cap = Mathf.Min(declared, 1 + 2 * chapter++);
                // Keys are trimmed for lookup. If two rows share a key, the later row's id wins.
                byKey[t.Get(r, "MotherQuest_ID", "").Trim()] = id;
                if (r.Length > 4) followsRaw[id] = r[4].Trim();
                var q = new QuestInfo { Id = id, Key = t.Get(r, "MotherQuest_ID", ""), Title = title,
                    StartScript = t.Get(r, "Start Script", ""), EndScript = t.Get(r, "End Script", ""),
                    ReqLevel = Mathf.Max(1, cap) };
                // Goals cycle by position through six slots: the 1st and 7th quests both get
                // HuvCaught, and the 6th gets CarBought.
                q.Goal = goals[list.Count % goals.Length];
                int mult = 1 + q.ReqLevel / 15;
                // For ReqLevel 30, mult is 3, giving 15 km for a distance goal or min(4, 6) = 4
                // for the others. For level 1 these are 5 km and 2.
                q.GoalCount = q.Goal == QuestEvent.CarBought ? 1 : q.Goal == QuestEvent.DistanceKm ? 5 * mult : Mathf.Min(1 + mult, 6);
                // For example, ReqLevel 5 gives 1,400 EXP and 9,500 Mito.
                q.RewardExp = 800 + 120 * q.ReqLevel; q.RewardMito = 5000 + 900 * q.ReqLevel;
                list.Add(q);
            }
            // the chain: each row's column 4 key names the quest that precedes it
            foreach (var q in list)
                if (followsRaw.TryGetValue(q.Id, out var p) && byKey.TryGetValue(p, out var prev) && prev != q.Id) q.Requires = prev;
            return list;
        }

        public static bool CompletedKey(PlayerProfile p, string key)
        {
            // Returns false early for a null profile, an empty key or a profile with no completed
            // quests.
            if (p == null || string.IsNullOrEmpty(key) || p.CompletedQuests.Count == 0) return false;
            try
            {
                // An unreadable catalogue counts as "not finished".
                var q = All.FirstOrDefault(x => string.Equals((x.Key ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
                // The catalogue key is trimmed and compared ignoring case, but the key argument is
                // used as given.
                return q != null && p.CompletedQuests.Contains(q.Id);
            }
            catch { return false; }
        }

        // --- board --------------------------------------------------------------

        public static void ShowBoard()
        {
            var rows = new List<ListWindow.Row>();
            foreach (var prog in P.ActiveQuests.ToList())
            {
                var q = Find(prog.QuestId);
                if (q == null) continue;
                // done is fixed when the board is built, and both the button label and its action
                // use that value.
                bool done = prog.Counter >= q.GoalCount;
                rows.Add(new ListWindow.Row("[Active] " + q.Title, q.GoalText + ": " + Mathf.Min(prog.Counter, q.GoalCount) + "/" + q.GoalCount,
                    done ? "Complete" : "Give up", () => { ListWindow.CloseOpen();
                        // Progress is looked up again at click time. If it has gone meanwhile, the
                        // board is simply rebuilt.
                        var pr = P.ActiveQuests.FirstOrDefault(x => x.QuestId == q.Id);
                        if (pr == null) { ShowBoard(); return; }
                        // Giving up drops the progress and its counter with no reward, saves, and
                        // reopens the board.
                        if (done) Complete(q, pr); else { P.ActiveQuests.Remove(pr); P.Save(); ShowBoard(); } }, enabled: true));
            }
            foreach (var q in All)
            {
                if (P.CompletedQuests.Contains(q.Id) || P.ActiveQuests.Any(a => a.QuestId == q.Id)) continue;
                // Locked quests are still listed, but their Accept button is disabled.
                bool open = CanAccept(q);
                rows.Add(new ListWindow.Row(q.Title, "Lv " + q.ReqLevel + "   " + q.GoalText + "   reward EXP " + q.RewardExp.ToString("N0") + ", Mito " + q.RewardMito.ToString("N0"),
                    "Accept", () => { ListWindow.CloseOpen(); ShowScript(q.StartScript, q.Title, true, () => Accept(q)); }, enabled: open));
                // The count includes active rows, so the listing stops once more than 40 rows
                // exist.
                if (rows.Count > 40) break;
            }
            ListWindow.Show("Quests", rows, P.CompletedQuests.Count + " completed   Active quests progress as you play.", null, 620, 520, true);
        }

        public static bool CanAccept(QuestInfo q) => P.Level >= q.ReqLevel
                    && (q.Requires < 0 || P.CompletedQuests.Contains(q.Requires));

        static void Accept(QuestInfo q)
        {
            if (!CanAccept(q))
            {
                // When both checks fail, the prerequisite message takes priority over the level
                // message.
                UiPopup.Message(q.Requires >= 0 && !P.CompletedQuests.Contains(q.Requires)
                    ? "Finish the previous story quest first."
                    : "Needs level " + q.ReqLevel + ".");
                return;
            }
            // Accepting a quest that is already active does nothing and shows no message.
            if (P.ActiveQuests.Any(a => a.QuestId == q.Id)) return;
            if (P.ActiveQuests.Count >= 3) { UiPopup.Message("You can have at most three active quests."); return; }
            P.ActiveQuests.Add(new QuestProgress { QuestId = q.Id }); P.Save();
            UiPopup.Message("Quest accepted: " + q.Title + "\n" + q.GoalText);
        }

        static void Complete(QuestInfo q, QuestProgress prog)
        {
            // Progress.Reward receives this payload, a function that applies the reward locally
            // and returns a Result, and a callback that shows the end script with that Result.
            var p = new Dictionary<string, object> { ["questId"] = q.Id, ["reqLevel"] = q.ReqLevel };
            Progress.Reward("quest", p, () => {
                P.ActiveQuests.RemoveAll(x => x.QuestId == q.Id);
                if (!P.CompletedQuests.Contains(q.Id)) P.CompletedQuests.Add(q.Id);
                // LevelUps is the level difference across AddExp. For example, going from 7 to 9
                // reports 2.
                int lv = P.Level; P.AddExp(q.RewardExp); P.Mito += q.RewardMito;
                return new Progress.Result { Ok = true, Exp = q.RewardExp, Mito = q.RewardMito, LevelUps = P.Level - lv };
            }, r => ShowScript(q.EndScript, q.Title, false, null, () =>
                   UiPopup.Message(r.Ok ? "Quest complete: " + q.Title + "\nEXP +" + r.Exp.ToString("N0") + "   Mito +" + r.Mito.ToString("N0")
                       + (r.LevelUps > 0 ? "\nLevel up! Level " + P.Level : "") : "Quest could not be completed: " + r.Error)));
        }

        // --- tracking -----------------------------------------------------------

        public static void Notify(QuestEvent e, int amount = 1)
        {
            if (P == null) return;
            bool dirty = false;
            foreach (var prog in P.ActiveQuests)
            {
                var q = Find(prog.QuestId);
                // Quests of another goal type or already at their goal are skipped. A counter can
                // overshoot: 4 of 5 plus 3 gives 7, which the board caps in display.
                if (q == null || q.Goal != e || prog.Counter >= q.GoalCount) continue;
                prog.Counter += amount; dirty = true;
                // The message appears once, on the event that reaches the goal, because later
                // events skip finished quests.
                if (prog.Counter >= q.GoalCount) UiPopup.Message("Quest objective done: " + q.Title + "\nOpen Quests (Q) to claim your reward.");
            }
            // The profile is saved only when some counter changed.
            if (dirty) P.Save();
        }

        /// <summary>
        /// Holds the fractional kilometre remainder between calls. It is static, so it is not tied
        /// to a particular profile.
        /// </summary>
        static float accumulatedKm;
        /// Map drive distance advances DistanceKm quests in whole kilometres.
        public static void TickDistance(float kmDelta)
        {
            // Without a profile, the distance is dropped rather than accumulated.
            if (P == null) return;
            accumulatedKm += kmDelta;
            if (accumulatedKm < 1f) return;
            // For example, 0.6 then 0.7 accumulates 1.3, so 1 km is reported and 0.3 carries over.
            int whole = Mathf.FloorToInt(accumulatedKm);
            accumulatedKm -= whole;
            Notify(QuestEvent.DistanceKm, whole);
        }

        // --- story dialog (600000.res) -----------------------------------------

        static List<ScriptPage> pages;
        /// <summary>
        /// pageIndex, dialog and portrait are shared by every ShowScript call, so only one story
        /// dialog is tracked at a time.
        /// </summary>
        static int pageIndex;
        static NuiView dialog;
        static RawImage portrait;

        static void ShowScript(string script, string title, bool accept, Action onAccept, Action after = null)
        {
            pages = NpcScript.Parse(script);
            // A script with no pages skips the dialog and calls onAccept or after straight away.
            if (pages.Count == 0) { if (accept) onAccept?.Invoke(); else after?.Invoke(); return; }
            // Any previous story dialog is closed before the new one opens.
            var m = UiManager.Instance; CloseDialog();
            dialog = m.Open(600000);
            pageIndex = 0;
            // hide the controls the story pages don't use
            foreach (var f in new[] { "ID_QUESTDIALOG_RECV", "ID_QUESTDIALOG_REWARD",
                    "ID_QUESTDIALOG_PREVNEXT_PREV", "ID_QUESTDIALOG_PREVNEXT_NEXT", "ID_QUESTDIALOG_WHATISUC",
                    "ID_QUESTDIALOG_UCACCEPT", "ID_QUESTDIALOG_VCDENY", "ID_QUESTDIALOG_VC44", "ID_QUESTDIALOG_VC88" })
                dialog.SetVisible(f, false);

            // render redraws the current page, and the NEXT and PREV handlers below reuse it.
            Action render = null;
            render = () => {
                var pg = pages[pageIndex];
                dialog.SetText("ID_QUESTDIALOG_NAME", pg.Speaker ?? title);
                dialog.SetText("ID_QUESTDIALOG_CONTENT_1ST", string.Join("\n", pg.Lines));
                dialog.SetText("ID_QUESTDIALOG_CONTENT_2ND", "");
                dialog.SetText("ID_QUESTDIALOG_CONTENT_3RD", "");
                // Accept and Deny appear only on the last page of an accept script. Done appears
                // only on the last page of an end script.
                bool last = pageIndex == pages.Count - 1;
                dialog.SetVisible("ID_QUESTDIALOG_PREV", pageIndex > 0);
                dialog.SetVisible("ID_QUESTDIALOG_NEXT", !last);
                dialog.SetVisible("ID_QUESTDIALOG_ACCEPT", last && accept);
                dialog.SetVisible("ID_QUESTDIALOG_DENY", last && accept);
                dialog.SetVisible("ID_QUESTDIALOG_DONE", last && !accept);
                ShowPortrait(pg.Portrait);
            };
            render();
            m.On("ID_QUESTDIALOG_NEXT", _ => { pageIndex = Mathf.Min(pageIndex + 1, pages.Count - 1); render(); });
            m.On("ID_QUESTDIALOG_PREV", _ => { pageIndex = Mathf.Max(pageIndex - 1, 0); render(); });
            m.On("ID_QUESTDIALOG_ACCEPT", _ => { CloseDialog(); onAccept?.Invoke(); });
            // Deny only closes the dialog, so the quest stays available on the board.
            m.On("ID_QUESTDIALOG_DENY", _ => { CloseDialog(); });
            // after runs once the dialog has closed. From Complete, it shows the reward or error
            // message.
            m.On("ID_QUESTDIALOG_DONE", _ => { CloseDialog(); after?.Invoke(); });
        }

        /// The character is embedded at the bottom-left of the dialog.
        static void ShowPortrait(string name)
        {
            if (!dialog) return;
            // The portrait is created once per dialog. CloseDialog clears the reference so the
            // next dialog builds its own.
            if (!portrait)
            {
                var box = NuiView.NewRect("Portrait", dialog.transform);
                box.anchorMin = box.anchorMax = box.pivot = Vector2.zero;
                box.anchoredPosition = new Vector2(10, 10);
                box.sizeDelta = new Vector2(300, 420);
                // Making it the first sibling draws the portrait behind the dialog's other
                // controls.
                box.SetAsFirstSibling();
                portrait = box.gameObject.AddComponent<RawImage>(); portrait.raycastTarget = false;
            }
            // An empty name or a missing texture hides the portrait.
            var tex = string.IsNullOrEmpty(name) ? null : UiAssets.Texture(name + ".dds");
            portrait.texture = tex; portrait.enabled = tex != null;
            portrait.uvRect = new Rect(0, 1, 1, -1);          //flip vertically
            // Height is fixed at 420 and width follows the texture's aspect, so a 256x512 texture
            // is 210 wide. The Max guard avoids dividing by zero.
            if (tex != null) ((RectTransform)portrait.transform).sizeDelta = new Vector2(420f * tex.width / Mathf.Max(1, tex.height), 420);
        }

        static void CloseDialog()
        {
            if (dialog && UiManager.Instance) UiManager.Instance.Close(dialog);
            // The references are cleared even when the UI manager is gone, so ShowPortrait stops
            // drawing.
            dialog = null; portrait = null;
        }
    }
}
