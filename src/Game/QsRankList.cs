/*
 * Shows a ranking dialog for a delivery job, keeping the job, period, page, rows and the player's
 * rank, best time and team in shared static state. Show opens the dialog once, wires its buttons
 * and then calls Load. Load fills the rows either from the online session's "qs.rank" request or
 * from local mission records, and both paths end in Render. Render rebuilds the visible page from
 * scratch, so paging and week switching only change state and redraw. Close reports a
 * just-finished run through GameEffects.ArbeitDone before closing the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;

namespace DriftCity.Game {
    /// Quick-service ranking list: renders ten-row pages of a job's records,
    /// with page buttons and a switch to the previous week's board.
    public static class QsRankList {
        /// <summary>
        /// DialogId is the dialog opened through UiManager.Open. PageSize drives the NEXT handler's
        /// bound check and the row loop in Render.
        /// </summary>
        public const int DialogId = 2830000, PageSize = 10;

        static NuiView view;
        static DeliveryJob job;
        /// <summary>
        /// Show clamps period to 0..2. page is zero-based. previous selects last week's board
        /// instead of the current one.
        /// </summary>
        static int period, page;
        static bool previous;
        /// <summary>
        /// A positive runSeconds marks a run that has just finished. Close uses it to grant the
        /// rank result once and then resets it to 0.
        /// </summary>
        static float runSeconds, myBest;
        static int myRank;
        static RectTransform content;
        static List<Row> rows = new List<Row>();
        static string myTeam = "";

        public sealed class Row {
            public int Rank;
            public string Name, Team;
            public float Seconds;
        }

        /// <summary>
        /// Returns null unless the stored view still exists and the UI manager reports it open.
        /// Handlers and the network callback can therefore bail out after the dialog is gone.
        /// </summary>
        public static NuiView View { get { return view && UiManager.Instance && UiManager.Instance.IsOpen(view) ? view : null; } }
        public static IReadOnlyList<Row> Rows => rows;
        public static string MyTeam => myTeam;
        public static int Period => period;

        public static void Show(DeliveryJob j, int periodIndex, float seconds = 0) {
            if (j == null) return;
            // For example, periodIndex 5 becomes 2 and -1 becomes 0, so PeriodText stays within
            // three table entries.
            job = j; period = Mathf.Clamp(periodIndex, 0, 2); runSeconds = seconds;
            page = 0; previous = false;
            var m = UiManager.Instance;
            if (!m) return;
            // Handlers are bound only when the dialog is newly opened. Calling Show again while it
            // is open keeps the bindings, resets the state and reloads.
            if (!View) {
                view = m.Open(DialogId);
                if (!view) return;
                AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE");
                m.On("ID_QSRANKLIST_CLOSE", _ => Close());
                m.On("ID_QSRANKLIST_SPACE", _ => Close());
                m.On("ID_QSRANKLIST_TIMEATTACKSPACE", _ => Close());
                // Switching weeks changes the whole row set, so it returns to page 0 and fetches
                // again.
                m.On("ID_QSRANKLIST_PREVWEEK", _ => { previous = !previous; page = 0; Load(); });
                m.On("ID_QSRANKLIST_PREV", _ => { page = Mathf.Max(0, page - 1); Render(); });
                // With 23 rows, page 1 advances because 20 < 23. On page 2, 30 < 23 fails, so the
                // page stays put and only redraws.
                m.On("ID_QSRANKLIST_NEXT", _ => { if ((page + 1) * PageSize < rows.Count) page++; Render(); });
            }
            // When Factions.IsRoo is true, the time-attack title and its own space button replace
            // the plain space button.
            bool time = Factions.IsRoo;
            view.SetVisible("ID_QSRANKLIST_TIMEATTACK_TITLE", time); view.SetVisible("ID_QSRANKLIST_SPACE", !time);
            view.SetVisible("ID_QSRANKLIST_TIMEATTACKSPACE", time);
            view.SetText("ID_QSRANKLIST_TITLE", j.Title);
            Load();
        }

        public static void Close() {
            // The result is granted only while a view exists and a run time was supplied. Zeroing
            // runSeconds stops a second Close from repeating it.
            if (view && runSeconds > 0) { GameEffects.ArbeitDone(myRank); runSeconds = 0; }
            if (view && UiManager.Instance) { AudioLibrary.PlaySfx("sfx/SID_SYSWIN_DESTROY"); UiManager.Instance.Close(view); }
            view = null; content = null;
        }

        /// <summary>
        /// Current-week labels use text keys 10904+index and previous-week labels use 10901+index.
        /// For example, period 1 with before=true reads key "10902".
        /// </summary>
        public static string PeriodText(int index, bool before) =>
            GameTables.Text(((before ? 10901 : 10904) + index).ToString());

        static void Load() {
            if (!View) return;
            view.SetText("ID_QSRANKLIST_PERIOD", PeriodText(period, previous));
            if (OnlineSession.Active) {
                // The job is captured at request time. The reply is dropped if Show has since
                // switched jobs or the dialog has closed.
                var jb = job;
                OnlineSession.Instance.Net.Request("qs.rank", new Dictionary<string, object> {
                    ["job"] = jb.Key, ["period"] = period, ["previous"] = previous
                }, m => {
                    if (jb != job || !View) return;
                    rows = new List<Row>();
                    // A missing "rows" entry counts as an empty list, and entries that are not
                    // dictionaries are skipped.
                    foreach (var r in (MiniJson.L(m, "rows") ?? new List<object>()).OfType<Dictionary<string, object>>())
                        rows.Add(new Row { Rank = MiniJson.I(r, "rank"), Name = MiniJson.S(r, "name") ?? "",
                            Team = MiniJson.S(r, "team") ?? "", Seconds = (float)MiniJson.N(r, "seconds") });
                    myRank = MiniJson.I(m, "myRank");
                    myBest = (float)MiniJson.N(m, "myBest");
                    myTeam = MiniJson.S(m, "myTeam") ?? "";
                    Render();
                });
            } else {
                var records = MissionRecords.Current.For(job.Key).Best;
                string me = PlayerProfile.Current?.Name ?? "Driver";
                myTeam = Teams.CrewName;
                // Offline there is no previous-week data, so that board is empty. Otherwise each
                // stored best time becomes a row under the player's own name, ranked by its
                // position in the list.
                rows = previous ? new List<Row>() : records.Select((s, i) => new Row { Rank = i + 1, Name = me, Team = myTeam, Seconds = s }).ToList();
                // Offline, the player is rank 1 whenever any record exists, and the best time is
                // the first entry of Best.
                myRank = rows.Count > 0 ? 1 : 0; myBest = records.Count > 0 ? records[0] : 0;
                Render();
            }
        }

        static void Render() {
            if (!View) return;
            var list = view.Control("ID_QSRANKLIST_LIST");
            if (list) {
                // The old row container is destroyed so rows from the previous page or load don't
                // remain.
                if (content) UnityEngine.Object.Destroy(content.gameObject);
                content = NuiView.NewRect("Rows", list.transform);
                content.anchoredPosition = Vector2.zero;
                content.sizeDelta = new Vector2(540, 410);
                for (int i = 0; i < PageSize; i++) {
                    int index = page * PageSize + i;
                    if (index >= rows.Count) break;
                    var r = rows[index];
                    // Rows are spaced 36 units downward from -8: row 0 sits at -8 and row 3 at
                    // -116.
                    float y = -i * 36 - 8;
                    // A row whose name equals the current profile name gets a highlight bar.
                    // Offline, every row matches.
                    bool mine = r.Name == PlayerProfile.Current?.Name;
                    var col = new Color32(48, 28, 8, 255);
                    if (mine) {
                        var bg = NuiView.NewRect("Mine", content);
                        bg.anchoredPosition = new Vector2(4, y + 7);
                        bg.sizeDelta = new Vector2(532, 36);
                        var im = bg.gameObject.AddComponent<Image>();
                        im.color = new Color32(245, 199, 37, 192);
                        im.raycastTarget = false;
                    }
                    Cell(content, 20, y, 70, r.Rank.ToString(), col, TextAnchor.MiddleCenter);
                    Cell(content, 116, y, 186, string.IsNullOrEmpty(r.Team) ? "-" : r.Team, col, TextAnchor.MiddleCenter);
                    Cell(content, 279, y, 152, r.Name, col, TextAnchor.MiddleCenter);
                    Cell(content, 447, y, 100, MissionText.Clock(r.Seconds), col, TextAnchor.MiddleCenter);
                }
            }
            // Without a rank, text 10907 is given Mathf.Max(100, rows.Count), so 37 rows still
            // pass 100.
            view.SetText("ID_QSRANKLIST_MYRANK", myRank > 0 ? myRank.ToString() : MissionText.Get("10907", Mathf.Max(100, rows.Count)));
            view.SetText("ID_QSRANKLIST_MYTEAM", string.IsNullOrEmpty(myTeam) ? "-" : myTeam);
            // MYRECORD shows the run just finished, while MYBESTRECORD shows the best time from
            // the loaded data.
            view.SetText("ID_QSRANKLIST_MYRECORD", runSeconds > 0 ? MissionText.Clock(runSeconds) : "-");
            view.SetText("ID_QSRANKLIST_MYBESTRECORD", myBest > 0 ? MissionText.Clock(myBest) : "-");
            view.SetText("ID_QSRANKLIST_MYBESTRANK", myRank > 0 ? myRank.ToString() : "-");
        }

        /// <summary>
        /// Each cell is a bold, 22-unit-high, size-13 label at the given position and width. Null
        /// text shows as empty.
        /// </summary>
        static void Cell(Transform parent, float x, float y, float w, string text, Color color, TextAnchor align) {
            var t = MissionUi.Label(parent, new Vector2(x, y), new Vector2(w, 22), 13, color, align);
            t.fontStyle = FontStyle.Bold; t.text = text ?? "";
        }
    }
}
