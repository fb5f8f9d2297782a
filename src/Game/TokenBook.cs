/*
 * Loads exchange rows from tokenbook.xlt once, shows two books of five trades each in a dialog,
 * and swaps currency items for gift items. Open picks the book through mode and wires the five
 * buttons to Ask. Refresh fills the item slots and enables only the trades the player can afford.
 * Ask confirms and calls Exchange, which goes through EventNet.Request with ExchangeOffline as the
 * local handler and then refreshes the view. The Mission Girl daily check grants a token through
 * the same request path and then opens book one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    // usevent05: the token book. Rows come from init\tokenbook.xlt: five exchanges per
    // book, each one costing a currency item.
    public sealed class TokenRow
    {
        public int Index;
        public string Currency;
        public int Count;
        public string Tooltip;
        /// <summary>
        /// Holds one entry per valid column triple; the dialog shows only the first three.
        /// </summary>
        public List<(string ItemId, int Count)> Gifts = new List<(string, int)>();
    }

    public static class TokenBook
    {
        static List<TokenRow> rows;

        public static List<TokenRow> Rows
        {
            get
            {
                // rows is assigned before loading, so a missing or unreadable file leaves an empty
                // list that is kept for the rest of the run.
                if (rows != null) return rows;
                rows = new List<TokenRow>();
                byte[] data = null;
                // Try both paths before giving up.
                foreach (string rel in new[] { @"data\init\tokenbook.xlt", @"init\tokenbook.xlt" })
                    try
                    {
                        if (DriftCityData.Files != null && DriftCityData.Files.Exists(rel))
                        {
                            data = DriftCityData.Files.Read(rel);
                            break;
                        }
                    }
                    catch (Exception) { }
                if (data == null) return rows;
                var t = XltTable.Parse(data, 2);
                foreach (var r in t.Rows)
                {
                    // Rows shorter than eight columns, or without a numeric first column, are
                    // skipped.
                    if (r.Length < 8 || !int.TryParse(r[0].Trim(), out int idx)) continue;
                    var row = new TokenRow { Index = idx, Currency = r[2].Trim(), Count = Int(r[3]), Tooltip = r[4] };
                    // Gifts come in triples starting at column 5. For 14 columns, items sit in 6,
                    // 9 and 12 and counts in 7, 10 and 13; the first column of each triple is not
                    // read. Blank, "0" and reserved items are dropped, and so are non-positive
                    // counts.
                    for (int g = 5; g + 2 < r.Length; g += 3)
                    {
                        string item = r[g + 1].Trim();
                        int n = Int(r[g + 2]);
                        if (item.Length == 0 || item == "0" || item.Equals("reserved", StringComparison.OrdinalIgnoreCase) || n <= 0) continue;
                        row.Gifts.Add((item, n));
                    }
                    // The list position, not Index, later decides which book and slot a row fills.
                    if (row.Count > 0 && row.Currency.Length > 0) rows.Add(row);
                }
                return rows;
            }
        }

        /// <summary>
        /// Blank or non-numeric text counts as 0.
        /// </summary>
        static int Int(string s) => int.TryParse((s ?? "").Trim(), out int v) ? v : 0;

        static PlayerProfile P => PlayerProfile.Current;
        public static NuiView View { get; private set; }

        public const int Dialog = 3700000;

        // Which of the two books is open; each has its own five trades.
        static int mode;

        public static void Open(int bookMode)
        {
            var ui = UiManager.Instance;
            if (!ui || P == null) return;
            // Closes any open book first, so only one view exists at a time.
            Close();
            View = ui.Open(Dialog);
            EventArtFallback.Apply(View);
            if (!View) return;
            // Any mode other than 0 or 1 is clamped into range.
            mode = Mathf.Clamp(bookMode, 0, 1);
            EventUi.Backdrop(View, new Vector2(0, 0), new Vector2(414, 531));
            View.SetVisible("ID_TOKENBOOK_BASE", mode == 0);
            View.SetVisible("ID_TOKENBOOK_ITEMTRADE_TITLE", mode == 1);
            for (int i = 1; i <= 5; i++)
            {
                // Copied into a local so each handler keeps its own row. The loop variable i is
                // shared across iterations and would read 6 in every handler.
                int row = i - 1;
                ui.On($"ID_TOKENBOOK_BUTTON{i:00}", _ => Ask(row));
            }
            ui.On("ID_TOKENBOOK_CLOSE", _ => { EventUi.Sfx("SID_SYSWIN_DESTROY"); Close(); });
            Refresh();
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        // This book's five trades: token book 1 is rows 0-4, book 2 is rows 5-9.
        static TokenRow Row(int i)
        {
            var all = Rows;
            // For book 2, third trade: 1*5+2 = 7. Missing rows give null.
            int at = mode * 5 + i;
            return at < all.Count ? all[at] : null;
        }

        public static void Refresh()
        {
            if (!View) return;
            for (int i = 0; i < 5; i++)
            {
                TokenRow row = Row(i);
                for (int g = 0; g < 3; g++)
                {
                    // Each trade has three slots numbered i*3+g+1, e.g. trade 2 (i=1), gift 0 is
                    // slot 04.
                    string pos = $"ID_TOKENBOOK_POSITEM{i * 3 + g + 1:00}";
                    string nm = $"ID_TOKENBOOK_ITEMNAME{i * 3 + g + 1:00}";
                    // A default tuple has a null ItemId, so empty slots get an empty name.
                    var gift = (row != null && g < row.Gifts.Count) ? row.Gifts[g] : default;
                    View.SetText(pos, "");
                    EventUi.Icon(View, pos, gift.ItemId, true);
                    View.SetText(nm, gift.ItemId != null ? $"{EventItems.Name(gift.ItemId)} {gift.Count}" : "");
                }
                View.SetVisible($"ID_TOKENBOOK_BUTTON{i + 1:00}", row != null);
                // The button is enabled only when the player holds at least the row's currency
                // count.
                View.SetEnabled($"ID_TOKENBOOK_BUTTON{i + 1:00}", row != null && P.Count(row.Currency) >= row.Count);
            }
            // How many of this book's currency the player holds.
            TokenRow first = Row(0);
            View.SetVisible("ID_TOKENBOOK_TOKENCOUNT", true);
            // Uses the currency of the book's first trade, and shows 0 when that row is missing.
            View.SetText("ID_TOKENBOOK_TOKENCOUNT", first != null ? P.Count(first.Currency).ToString() : "0");
        }

        static void Ask(int i)
        {
            TokenRow row = Row(i);
            if (row == null) return;
            MissionUi.Confirm(
                EventUi.T("10916", "Do you want to exchange %d %ss with this item?", row.Count, EventItems.Name(row.Currency)),
                () => Exchange(mode * 5 + i));
        }

        public static void Exchange(int row, Action<bool> done = null)
        {
            EventNet.Request("token.exchange", new Dictionary<string, object> { ["row"] = row },
                () => ExchangeOffline(P, row),
                r =>
                {
                    if (!r.Ok) UiPopup.Message(r.Error ?? "That didn't work.");
                    else { EventUi.Sfx("SID_ITEM_BUY"); EventNet.Log(r.Grants); }
                    // Runs on both success and failure, so the buttons and token count match the
                    // new inventory.
                    Refresh();
                    done?.Invoke(r.Ok);
                });
        }

        // The exchange run locally: checks and takes the currency, then grants the row's gifts.
        public static EventReply ExchangeOffline(PlayerProfile p, int row)
        {
            var rows = Rows;
            // Out-of-range rows, including negative ones, fail instead of throwing.
            TokenRow r = row >= 0 && row < rows.Count ? rows[row] : null;
            if (r == null) return EventReply.Fail("No such exchange.");
            if (p.Count(r.Currency) < r.Count)
                return EventReply.Fail($"You need {r.Count} {EventItems.Name(r.Currency)}.");
            // The currency is taken before the gifts are granted, and the count was already
            // checked above.
            p.Give(r.Currency, -r.Count);
            var grants = r.Gifts.Select(g => new RewardGrant { Kind = GrantKind.Item, ItemId = g.ItemId, Count = g.Count }).ToList();
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true, Grants = grants };
        }

        // Mission Girl daily mission: 5 huvs or 3 races since the day's baseline.
        // "Mission Complete" awards one token.
        public static void MissionGirl()
        {
            if (P == null) return;
            EventNet.Request("token.daily", new Dictionary<string, object>(),
                () => DailyOffline(P),
                r =>
                {
                    string ment = r.Ok ? "DayMission_Complete" : r.Error == "already" ? "DayMission_Already" : "DayMission_Ing";
                    if (r.Ok) EventNet.Log(r.Grants);
                    // The dialogue runs on every outcome and opens book one when it ends.
                    MissionUi.Script(EventUi.Ment(ment), "Mission Girl", false, null, () => Open(0));
                });
        }

        public static EventReply DailyOffline(PlayerProfile p)
        {
            var st = EventNet.State(p);
            // Called before the flag and the baselines are read.
            EventObjects.RollDay(p);
            if (st.DayMission) return EventReply.Fail("already");
            int huvs = p.HuvCaught - st.DayHuvBase;
            // Ordinary and PvP races both count. Either target is enough: 2 huvs and 3 races
            // passes, while 4 huvs and 2 races fails with "ing".
            int races = p.RacesEntered + p.PvpRaces - st.DayRaceBase;
            if (huvs < DailyHuvs && races < DailyRaces) return EventReply.Fail("ing");
            st.DayMission = true;
            var grants = new List<RewardGrant> { new RewardGrant { Kind = GrantKind.Item, ItemId = MissionToken, Count = 1 } };
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true, Grants = grants };
        }

        public const string MissionToken = "i_n_00049";
        public const int DailyHuvs = 5, DailyRaces = 3;

        public static void Close()
        {
            if (View && UiManager.Instance) UiManager.Instance.Close(View);
            // Cleared even when nothing was open, so the View checks elsewhere treat the book as
            // closed.
            View = null;
        }
    }
}
