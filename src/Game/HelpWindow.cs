/*
 * Loads the help chapters and index titles from the localize tables once, opens the help screen,
 * wires its buttons, lays out the collapsible six-category index and fills the content pane for
 * one chapter. The state is static and shared: `chapters` is cached for the process, `view` and
 * `current` track the open screen, and `collapsed` survives closing and reopening. Open runs Load
 * before Show, and Show indexes `chapters` directly, so Show does nothing until the screen exists.
 * Layout and Show can run in either order and both re-place the index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>The in-city Help advanced window.</summary>
    /// <remarks>
    /// A collapsible tree of `ID_HELPADV_<CHAPTER>` buttons, the `ID_HELPADV_CHAPTER` label,
    /// PREV/NEXT and the picture rectangles. The chapter and index titles come from
    /// `localize\h1.xlt`-`h21.xlt` and `helpindex.xlt`.
    /// </remarks>
    public static class HelpWindow
    {
        public const int Dialog = 1930000;

        /// <summary>
        /// The chapter button ids in index order.
        /// </summary>
        static readonly string[] Buttons =
        {
            "CAR_CONTROL", "CAR_CHANGE", "COMM", "COMM_CHAT", "COMM_EMOT", "COMM_PARTY",
            "COMM_TMCREATE", "COMM_TEAMJOIN", "MISSION_QUEST", "MISSION_QUICK", "MISSION_CHASE",
            "GAME_COMBO", "GAME_BATTLEZONE", "GAME_CHANNELPLAY", "ITEM_CHANNELBATTLE",
            "GAME_AUCTION", "ITEM_REMODEL", "ITEM_PART", "SHOP_USE", "SHOP_CAR", "SHOP_USE_PARTSHOP"
        };

        /// <summary>
        /// Category c covers Buttons[CategoryStart[c]] up to but not including
        /// Buttons[CategoryStart[c + 1]]. For example, category 2 is indices 8 to 10, MISSION_QUEST
        /// to MISSION_CHASE. The last entry, 21, must equal Buttons.Length.
        /// </summary>
        static readonly int[] CategoryStart = { 0, 2, 8, 11, 16, 18, 21 };

        static readonly bool[] collapsed = new bool[6];

        public sealed class Chapter
        {
            public string Title = "";
            public List<string> Lines = new List<string>();
            public bool Picture;
            /// <summary>
            /// A value of 0 shows the key-control image and 1 shows the combo image. Any other
            /// value shows neither, even when Picture is set.
            /// </summary>
            public int PictureIndex;
        }

        /// <summary>
        /// Null means not loaded yet, and Load uses it as its once-only flag.
        /// </summary>
        static List<Chapter> chapters;

        /// <summary>
        /// The button labels from helpindex.xlt, falling back to the button id.
        /// </summary>
        static string[] indexTitles;
        /// <summary>
        /// A missing category title stays empty, so Open leaves that label's authored text alone.
        /// </summary>
        static string[] categoryTitles;

        /// <summary>
        /// Prefers the Value_US column, falling back to Value when it is blank; the result is never
        /// null.
        /// </summary>
        static string Value(XltTable t, string[] row)
        {
            var us = t.Get(row, "Value_US", "");
            return (string.IsNullOrWhiteSpace(us) ? t.Get(row, "Value", "") : us) ?? "";
        }

        /// <summary>
        /// Parses a two-column localize file into Key -> English value.
        /// </summary>
        static Dictionary<string, string> ReadKeys(string file)
        {
            // Keys match case-insensitively and are trimmed. When a key repeats, the later row
            // overwrites the earlier one.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing file or data source yields an empty map, so every caller falls back to
                // its defaults.
                if (DriftCityData.Files == null || !DriftCityData.Files.Exists(file)) return map;
                var t = XltTable.Parse(DriftCityData.Files.Read(file), headerRow: 2);
                foreach (var row in t.Rows)
                {
                    var key = t.Get(row, "Key", "");
                    if (!string.IsNullOrEmpty(key)) map[key.Trim()] = Value(t, row);
                }
            }
            catch (Exception e)
            {
                // A parse failure is only logged, and whatever rows were read before it are still
                // returned.
                Debug.LogWarning(file + ": " + e.Message);
            }
            return map;
        }

        static void Load()
        {
            if (chapters != null) return;

            var index = ReadKeys(@"localize\helpindex.xlt");
            indexTitles = new string[Buttons.Length];
            for (int i = 0; i < Buttons.Length; i++)
                indexTitles[i] = index.TryGetValue("Index" + i, out var v) ? v.Trim() : Buttons[i];
            categoryTitles = new string[6];
            for (int i = 0; i < 6; i++)
                categoryTitles[i] = index.TryGetValue("Category" + i, out var v) ? v.Trim() : "";

            chapters = new List<Chapter>();
            for (int ch = 0; ch < Buttons.Length; ch++)
            {
                // Chapter files are numbered from 1, so chapter 0 reads h1.xlt and chapter 20
                // reads h21.xlt.
                var t = ReadKeys($@"localize\h{ch + 1}.xlt");
                var c = new Chapter();
                c.Title = t.TryGetValue("Title", out var title) ? title.Trim() : indexTitles[ch];
                c.Picture = t.TryGetValue("ShowPicture", out var sp) && sp.Trim() == "1";
                c.PictureIndex = t.TryGetValue("PictureIndex", out var pi) && int.TryParse(pi.Trim(), out var pn) ? pn : 0;
                // A missing or non-numeric MaxLine gives no lines. Missing Line keys become blank
                // lines, and TrimEnd keeps leading spaces for indentation.
                int lines = t.TryGetValue("MaxLine", out var ml) && int.TryParse(ml.Trim(), out var mn) ? mn : 0;
                for (int i = 0; i < lines; i++)
                    c.Lines.Add(t.TryGetValue("Line" + i, out var ln) ? ln.TrimEnd() : "");
                // Trailing blank lines are dropped; with MaxLine 5 and only Line0 to Line2
                // present, three lines remain.
                while (c.Lines.Count > 0 && string.IsNullOrWhiteSpace(c.Lines[c.Lines.Count - 1]))
                    c.Lines.RemoveAt(c.Lines.Count - 1);
                chapters.Add(c);
            }
        }

        /// <summary>Chapter <paramref name="index"/>'s title and lines (for tests).</summary>
        public static Chapter Get(int index)
        {
            Load();
            // Out-of-range indices return null rather than throwing.
            return index < 0 || index >= chapters.Count ? null : chapters[index];
        }

        /// <summary>True while the window is on screen.</summary>
        public static bool IsOpen => view;

        /// <summary>The open chapter.</summary>
        public static int Current => current;

        public static NuiView View => view;

        /// <summary>Buttons in the authored index order (for tests).</summary>
        public static int ChapterCount => Buttons.Length;

        static NuiView view;
        static int current;

        /// <summary>Opens the window on a 0-based chapter index.</summary>
        public static void Open(int chapter = 0)
        {
            Load();
            // Handlers and labels are set up only when the screen is created; calling Open while
            // it is already open just re-lays the index and switches chapter.
            if (!view)
            {
                view = OriginalMenus.OpenScreen(Dialog);
                if (!view) return;
                // Clearing `view` on close makes the next Open rebuild and rewire the screen.
                OriginalMenus.OnClose(() => view = null);

                var ui = UiManager.Instance;
                ui.On("ID_HELPADV_CLOSE", _ => Close());
                ui.On("ID_HELPADV_PREV", _ => Show(current - 1));
                ui.On("ID_HELPADV_NEXT", _ => Show(current + 1));
                for (int i = 0; i < Buttons.Length; i++)
                {
                    // Each closure captures its own copy of the index, so every button opens its
                    // own chapter rather than the final loop value.
                    int n = i;
                    ui.On("ID_HELPADV_" + Buttons[i], _ => Show(n));
                }
                for (int c = 0; c < 6; c++)
                {
                    int cat = c;
                    ui.On("ID_HELPADV_MINUS" + c, _ => { collapsed[cat] = true; Layout(); });
                    ui.On("ID_HELPADV_PLUS" + c, _ => { collapsed[cat] = false; Layout(); });
                }

                view.SetVisible("ID_HELPADV_MENU_SCROLL", false);
                for (int c = 0; c < 6; c++)
                {
                    var label = view.Control("ID_HELPADV_INDEX0" + (c + 1));
                    if (label && !string.IsNullOrEmpty(categoryTitles[c])) label.SetText(categoryTitles[c]);
                }
                for (int i = 0; i < Buttons.Length; i++)
                {
                    // A long title keeps only the part before " / ".
                    var title = indexTitles[i];
                    // Only titles longer than 26 characters are cut, e.g. "Chase Mission / Patrol
                    // and Instant" becomes "Chase Mission". The three leading spaces indent the
                    // button text.
                    if (title.Length > 26 && title.Contains(" / "))
                        title = title.Substring(0, title.IndexOf(" / ", StringComparison.Ordinal));
                    view.SetText("ID_HELPADV_" + Buttons[i], "   " + title);
                }
            }
            Layout();
            Show(chapter);
        }

        public static void Close()
        {
            if (!view) return;
            OriginalMenus.Close();
            view = null;
        }

        public static void Show(int chapter)
        {
            if (!view) return;
            // Clamping keeps PREV and NEXT at the ends harmless; Show(-1) shows chapter 0.
            chapter = Mathf.Clamp(chapter, 0, Buttons.Length - 1);
            current = chapter;
            var c = chapters[chapter];

            // A collapsed category is expanded when it holds the chosen chapter, so the selected
            // button is visible; chapter 9 reopens category 2.
            for (int cat = 0; cat < 6; cat++)
                if (chapter >= CategoryStart[cat] && chapter < CategoryStart[cat + 1] && collapsed[cat])
                {
                    collapsed[cat] = false;
                    Layout();
                }

            view.SetText("ID_HELPADV_CHAPTER", c.Title);

            view.SetVisible("ID_HELPADV_IMG_KEYCTRL", c.Picture && c.PictureIndex == 0);
            view.SetVisible("ID_HELPADV_IMG_COMBO", c.Picture && c.PictureIndex == 1);

            var contents = view.Control("ID_HELPADV_CONTENTS");
            if (contents)
            {
                // Text left by earlier chapters is blanked; the "help text" caption itself is
                // reused.
                foreach (var stale in contents.GetComponentsInChildren<Text>(true))
                    if (stale.name != "help text") stale.text = "";

                // Picture chapters show their image with no text.
                var t = OriginalMenus.Caption(contents.transform, "help text",
                    c.Picture ? "" : string.Join("\n", c.Lines),
                    "Calibri 12 400", new Color(0.87f, 0.85f, 0.8f), TextAnchor.UpperLeft, true);
                t.lineSpacing = 1.15f; // line spacing ratio 23/20
                t.verticalOverflow = VerticalWrapMode.Truncate;
                var rt = (RectTransform)t.transform;
                var size = ((RectTransform)contents.transform).sizeDelta;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(8, -12);
                // The caption fills the pane minus 16 units of padding, at least 200 on each side.
                // A zero-sized pane falls back to 605 by 404.
                rt.sizeDelta = new Vector2(Mathf.Max(200f, size.x > 0 ? size.x - 16 : 643 - 38),
                                           Mathf.Max(200f, size.y > 0 ? size.y - 16 : 404));
            }

            for (int i = 0; i < Buttons.Length; i++)
            {
                var t = view.Control("ID_HELPADV_" + Buttons[i]);
                if (t) t.Selected = i == chapter;
            }

            // PREV is disabled on the first chapter and NEXT on the last.
            view.SetEnabled("ID_HELPADV_PREV", chapter > 0);
            view.SetEnabled("ID_HELPADV_NEXT", chapter < Buttons.Length - 1);
        }

        /// <summary>
        /// Lays out the help tree from y = 68: each category's MINUS/PLUS toggle and title,
        /// its child buttons (hidden while collapsed) and the rule under it.
        /// </summary>
        static void Layout()
        {
            if (!view) return;
            // Each visible button sits 17 below the one before it. A collapsed category's buttons
            // are hidden and do not advance the cursor. Open category 0 from 68 puts its title at
            // 72, buttons at 89 and 106 and the rule at 126, and category 1 starts at 131.
            // Collapsed, the rule is at 92 and the next category starts at 101.
            float y = 68f;
            for (int c = 0; c < 6; c++)
            {
                bool open = !collapsed[c];
                Place("ID_HELPADV_MINUS" + c, -1f, y, open);
                Place("ID_HELPADV_PLUS" + c, -1f, y, !open);
                Place("ID_HELPADV_INDEX0" + (c + 1), 21f, y + 4, true);

                float ly = y + 4;
                for (int i = CategoryStart[c]; i < CategoryStart[c + 1]; i++)
                {
                    float by = ly + 17;
                    Place("ID_HELPADV_" + Buttons[i], 2f, by, open);
                    if (open) ly = by;
                }
                // A rule under every category but the last.
                if (c < 5)
                    Place("ID_HELPADV_LINE" + c, 0, ly + 20, true);
                y = ly + 25 + (open ? 0 : 4);
            }
        }

        /// <summary>
        /// Missing controls are skipped. The y value is negated because anchoredPosition grows
        /// upward, so a larger y places the control lower.
        /// </summary>
        static void Place(string id, float x, float y, bool visible)
        {
            var t = view.Control(id);
            if (!t) return;
            t.gameObject.SetActive(visible);
            ((RectTransform)t.transform).anchoredPosition = new Vector2(x, -y);
        }
    }
}
