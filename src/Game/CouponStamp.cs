using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>The coupon window: a stack of catalogue rows, five cells each. Each cell shows
    /// the reward's own icon, the amount it needs, and a stamp once it is claimed.</summary>
    public static class CouponStamp
    {
        public const int Dialog = 1910000;
        private const string S = "ID_COUPONSTAMP_";
        private static PlayerProfile P => PlayerProfile.Current;

        /// <summary>The categories shown, one per row; rows past the last are hidden.</summary>
        private static readonly List<int> rowCats = new List<int>();
        public static IReadOnlyList<int> RowCategories => rowCats;

        /// <summary>True when the season config asks for the stamp book ('couponbook' = 'stamp').</summary>
        public static bool Preferred => string.Equals(SeasonEvents.ConfigValue("couponbook"), "stamp", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the col-th displayed row of the category in Index order. With displayed Indexes
        /// 3, 7 and 9 and col 1, the second row (Index 7) is used. Null when the category has no
        /// more than col displayed rows.
        /// </summary>
        public static CouponRow Cell(int cat, int col)
        {
            return CouponBook.Rows.Where(r => r.Category == cat && r.Display).OrderBy(r => r.Index).Skip(col).FirstOrDefault();
        }

        private static NuiView view;
        public static NuiView View => view;

        public static void Open()
        {
            var ui = UiManager.Instance;
            // Without a UI manager or a current profile nothing opens.
            if (!ui || P == null) return;
            // Closing first means a second Open replaces the window instead of stacking another.
            Close();

            // Handlers are bound once per UiManager instance. A new manager gets them bound again.
            Hook(ui);
            view = ui.Open(Dialog);
            // Runs before the null check below; Apply itself returns 0 for a null view.
            EventArtFallback.Apply(view);
            if (!view) return;

            // The message box stays down; claimable cells blink instead.
            view.SetVisible(S + "MSGBOX", false);
            view.gameObject.AddComponent<EventAnim>().Tick = Blink;
            Refresh();
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        private static void Hook(DriftCity.UI.UiManager ui)
        {
            // Compared by reference, so the same manager never gets its 50 cell handlers twice.
            if (hooked == ui) return;
            hooked = ui;
            ui.On(S + "CLOSE", _ =>
            {
                EventUi.Sfx("SID_SYSWIN_DESTROY");
                Close();
            });
            // 10 bands of 5 cells, the same grid Refresh and Blink walk.
            for (int r = 0; r < 10; r++)
                for (int c = 0; c < 5; c++)
                {
                    // Each lambda needs its own copies. Capturing r and c directly would hand
                    // every handler their final values, 10 and 5.
                    int rr = r, cc = c; // closures
                    // The handler gets the band, not the category; Claim maps it through rowCats.
                    ui.On($"{S}SLOT{r}_COUPON_POS{c}", _ => Claim(rr, cc));
                }
        }

        /// <summary>Lists the categories that have displayed rows, in ascending order, and redraws
        /// every row: title, record and cells for a used row, everything hidden for the rest.</summary>
        public static void Refresh()
        {
            if (!view) return;
            // Bands are packed with no gaps. With categories 1 and 4 displayed, band 0 is category
            // 1, band 1 is category 4, and bands 2-9 are hidden.
            rowCats.Clear();
            for (int c = 0; c < 10; c++)
                if (CouponBook.Rows.Any(r => r.Category == c && r.Display)) rowCats.Add(c);
            for (int band = 0; band < 10; band++)
            {
                bool on = band < rowCats.Count;
                foreach (var piece in new[] { $"BASETILE{band:00}", "TITLE_SLOT" + band, "RECORD_SLOT" + band, "SLIDER_SLOT" + band })
                    view.SetVisible(S + piece, on);
                // A cat of -1 hides all five cells of an unused band.
                for (int col = 0; col < 5; col++) DrawCell(band, col, on ? rowCats[band] : -1);
                if (on)
                {
                    int cat = rowCats[band];
                    view.SetText(S + "TITLE_SLOT" + band, CouponBook.CatName(cat));
                    // Category 9's record has two right-aligned figures (widths 7 and 4), and the
                    // second is always 0 here. Every other category has one figure of width 8.
                    view.SetText(S + "RECORD_SLOT" + band, cat == 9
                        ? $"{CouponBook.Current(P, cat),7} {CouponBook.Unit(cat)} & {0,4} {CouponBook.Unit(cat)}"
                        : $"{CouponBook.Current(P, cat),8} {CouponBook.Unit(cat)}");
                }
            }
        }

        private static void DrawCell(int r, int c, int cat)
        {
            CouponRow row = cat >= 0 ? Cell(cat, c) : null;
            string cellKey = $"SLOT{r}_";
            bool claim = row != null && CouponBook.Claimable(P, row);
            bool done = row != null && CouponBook.Claimed(P, row);
            view.SetVisible($"{S}{cellKey}TEXT{c}", row != null);
            view.SetVisible($"{S}{cellKey}CARIMGM{c}", row != null);
            // The clickable coupon shows only while the cell is claimable.
            view.SetVisible($"{S}{cellKey}COUPON_POS{c}", claim);
            // Hover always starts hidden; Blink lights it on its next tick.
            view.SetVisible($"{S}{cellKey}COUPON_HOVER{c}", false);
            view.SetVisible($"{S}{cellKey}STAMP{c}", done);
            // An empty cell is fully hidden above; text and icon are only set for a real row.
            if (row == null) return;
            view.SetText($"{S}{cellKey}TEXT{c}", $"{row.Need}");
            EventUi.Icon(view, $"{S}{cellKey}CARIMGM{c}", row.CouponItem, true);
        }

        private static void Blink(float t)
        {
            if (!view) return;
            // Lit for the second half of each second: t = 2.3 is dark, t = 2.7 is lit.
            bool lit = (t % 1f) >= 0.5f;
            // a half second each way
            for (int r = 0; r < rowCats.Count && r < 10; r++)
                for (int c = 0; c < 5; c++)
                {
                    var row = Cell(rowCats[r], c);
                    view.SetVisible($"{S}SLOT{r}_COUPON_HOVER{c}", lit && row != null && CouponBook.Claimable(P, row));
                }
        }

        /// <summary>Claims the cell at row r, column c if it is claimable, then redraws.</summary>
        public static void Claim(int r, int c, System.Action<bool> done = null)
        {
            // A band past the packed categories has no cell; the callback gets false and no
            // request is made.
            if (r >= rowCats.Count) { done?.Invoke(false); return; }
            CouponRow row = Cell(rowCats[r], c);
            if (row == null || !CouponBook.Claimable(P, row)) { done?.Invoke(false); return; }
            CouponBook.Claim(row, ok =>
            {
                // Redraws whether or not the claim succeeded, and before the caller hears back.
                Refresh();
                done?.Invoke(ok);
            });
        }

        public static void Close()
        {
            // With no window open this only clears the field.
            if (view && UiManager.Instance) UiManager.Instance.Close(view);
            view = null;
        }
        /// <summary>
        /// The manager whose handlers are bound, compared in Hook.
        /// </summary>
        private static DriftCity.UI.UiManager hooked;
    }
}
