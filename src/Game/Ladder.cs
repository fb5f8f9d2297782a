/*
 * Runs the ranking dialog: Open shows the frame and dialog, builds a fixed grid of row labels,
 * wires button handlers once per UiManager and loads the current page. Load takes rows from a
 * server request when an online session is active, or from a locally generated table otherwise,
 * and both paths end in Fill. Fill writes the rows into the grid and updates the page buttons and
 * arrows. The grid, the page index and the total row count are static state shared by these
 * methods, and Close clears it.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.UI;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// NUI 3910000/3930000 ranking and detail dialogs.
    /// </summary>
    public static class Ladder
    {
        const int Frame = 3910000;
        const int Dialog = 3930000;
        const int Rows = 10;

        static NuiView frame;
        static NuiView view;
        static int page;
        static int total;
        static UiManager hooked;
        /// <summary>
        /// Uses Unity's object truth test, so this is false once the dialog has been closed or
        /// destroyed.
        /// </summary>
        public static bool IsOpen => view;
        public static NuiView View => view;

        public static void Open()
        {
            var ui = UiManager.Instance;
            if (!ui)
                return;
            if (!view)
            {
                frame = ui.Open(Frame);
                view = ui.Open(Dialog);
                if (!view)
                    return;
                Build();
            }
            // Handlers are registered once per UiManager instance, so reopening through the same
            // manager does not add duplicate handlers.
            if (hooked != ui)
            {
                hooked = ui;
                ui.On("ID_LADDER_RANKTAB_CLOSE", _ => Close());
                ui.On("ID_LADDER_RANKTAB_TABBTN5TH", _ => Social.ChannelBattle.OpenCrewLadder());
                ui.On("ID_LADDER_TABSERVER_LEFT", _ => Page(page - 1));
                ui.On("ID_LADDER_TABSERVER_RIGHT", _ => Page(page + 1));
                for (var r = 0; r < Rows; r++)
                {
                    var k = r;
                    // Keeps the current block of ten pages and picks button k within it, e.g. page
                    // 13 and k 3 give 10 + 3 = 13.
                    ui.On("ID_LADDER_TABSERVER_PAGE" + r, _ => Page(page / Rows * Rows + k));
                }
                ui.On("ID_LADDER_TABSERVER_SEARCH", _ => Load());
                ui.On("ID_LADDER_TABSERVER_DETAIL", _ => PvpLobby.Unavailable());
            }
            page = 0;
            if (!OnlineSession.Active)
            {
                // Offline, the list opens on the page holding the player's own row, e.g. index 23
                // gives page 2.
                var me = PlayerProfile.Current?.Name;
                var idx = OfflineTable().FindIndex(x => x.name == me);
                if (idx >= 0)
                    page = idx / Rows;
            }
            Load();
        }

        public static void Close()
        {
            var ui = UiManager.Instance;
            Social.ChannelBattle.CloseLadder();
            // Falls back to destroying the objects directly when no UiManager is available.
            foreach (var v in new[] { frame, view })
                if (v)
                {
                    if (ui)
                        ui.Close(v);
                    else
                        Object.Destroy(v.gameObject);
                }
            view = null;
            frame = null;
            // With the labels cleared, a later Fill writes no rows until Build runs again.
            cells.Clear();
        }

        static readonly List<Text[]> cells = new List<Text[]>();
        /// <summary>
        /// Column x offsets; each label's width runs up to the next column minus 8, e.g. 312 - 144
        /// - 8 = 160, and the last column is 90 wide.
        /// </summary>
        static readonly float[] Columns = { 18, 144, 312, 520, 748 };

        static void Build()
        {
            cells.Clear();
            var root = view.Control("ID_LADDER_TABSERVER_LB");
            if (!root)
                return;
            for (var r = 0; r < Rows; r++)
            {
                var cs = new Text[Columns.Length];
                for (var i = 0; i < Columns.Length; i++)
                    cs[i] = MissionUi.Label(root.transform,
                        new Vector2(Columns[i], -(r * 41 + Rows)),
                        new Vector2(i + 1 < Columns.Length ? Columns[i + 1] - Columns[i] - 8 : 90, 24),
                        14, new Color(0.16f, 0.08f, 0f), TextAnchor.MiddleLeft);
                cells.Add(cs);
            }
        }

        static void Page(int p)
        {
            // Rounds up to whole pages, with at least one page, e.g. a total of 35 gives 4 pages,
            // so p is clamped to 0..3.
            var pages = Mathf.Max(1, (total + Rows - 1) / Rows);
            page = Mathf.Clamp(p, 0, Mathf.Min(199, pages - 1));
            Load();
        }

        /// <summary>Current row strings as shown in the dialog.</summary>
        public static IReadOnlyList<string[]> Shown =>
            cells.Select(r => r.Select(t => t.text).ToArray()).ToList();

        static void Load()
        {
            if (OnlineSession.Active)
            {
                OnlineSession.Instance.Net.Request("race.ladder",
                    new Dictionary<string, object> { ["page"] = page }, r =>
                    {
                        // Responses that arrive after the dialog has closed, or that are not
                        // marked ok, are ignored.
                        if (!view || !MiniJson.B(r, "ok"))
                            return;
                        total = MiniJson.I(r, "total");
                        // A missing rows list counts as empty, and entries that are not objects
                        // are dropped.
                        Fill((MiniJson.L(r, "rows") ?? new List<object>())
                            .OfType<Dictionary<string, object>>()
                            .Select(x => (MiniJson.I(x, "rank"), MiniJson.S(x, "name"),
                                MiniJson.I(x, "races"), MiniJson.I(x, "wins"), MiniJson.I(x, "points")))
                            .ToList());
                    });
                return;
            }
            var t = OfflineTable();
            total = t.Count;
            Fill(t.Skip(page * Rows).Take(Rows).ToList());
        }

        /// <summary>Offline ladder table. The player's own row is real race history; the rest are deterministic AI standings.</summary>
        static List<(int rank, string name, int races, int wins, int points)> OfflineTable()
        {
            var rows = new List<(string name, int races, int wins, int points)>();
            var me = PlayerProfile.Current;
            // Only a current profile adds a player row; the 20 named AI rows are always present.
            if (me != null)
                rows.Add((me.Name, me.PvpRaces, me.PvpWins, me.LadderPoints));
            string[] AiNames =
            {
                "Rio", "Duke", "Mika", "Jin", "Sora", "Kai", "Nova", "Taro", "Yuna", "Leon",
                "Hana", "Max", "Zed", "Aki", "Rex", "Luna", "Ivan", "Mei", "Toby", "Ken",
            };
            foreach (var n in AiNames)
            {
                // Hashes the name into a seed; the mask clears the sign bit so the seed is
                // non-negative, and each name gets the same standings on every call.
                var seed = 23063;
                foreach (var ch in n) seed = seed * 31 + ch;
                var rnd = new System.Random(seed & int.MaxValue);
                var races = rnd.Next(Rows, 300);
                var wins = rnd.Next(0, races / 3);
                rows.Add((n, races, wins, 880 + rnd.Next(0, 420)));
            }

            // Ranks come from sorted position, with ties on points broken by name, so every row
            // gets a distinct rank.
            return rows.OrderByDescending(x => x.points).ThenBy(x => x.name)
                .Select((x, i) => (i + 1, x.name, x.races, x.wins, x.points)).ToList();
        }

        static void Fill(List<(int rank, string name, int races, int wins, int points)> rows)
        {
            for (var r = 0; r < cells.Count; r++)
            {
                // Rows beyond the data, for example on a short last page, are blanked.
                var has = r < rows.Count;
                var cs = cells[r];
                cs[0].text = has ? rows[r].rank.ToString() : "";
                cs[1].text = has ? rows[r].name : "";
                // This column is always a dash for filled rows.
                cs[2].text = has ? "-" : "";
                cs[3].text = has ? $"{rows[r].races} ({rows[r].wins} W)" : "";
                cs[4].text = has ? $"{rows[r].points} pt" : "";
            }

            var first = page / Rows * Rows;
            var pages = Mathf.Max(1, (total + Rows - 1) / Rows);
            for (var p = 0; p < Rows; p++)
            {
                var btn = view.Control($"ID_LADDER_TABSERVER_PAGE{p}");
                if (!btn)
                    continue;
                // Only page numbers that exist are shown, as three digits, e.g. page index 4 is
                // shown as "005".
                var has = first + p < pages;
                btn.gameObject.SetActive(has);
                if (has)
                {
                    btn.SetText((first + p + 1).ToString("000"));
                    btn.Selected = first + p == page;
                }
            }

            view.SetEnabled("ID_LADDER_TABSERVER_LEFT", page > 0);
            view.SetEnabled("ID_LADDER_TABSERVER_RIGHT", page + 1 < pages);
        }
    }
}
