/*
 * Loads coupon rows from a table file, tracks per-category progress counters, and runs the coupon
 * book, toast, NPC popup and code-entry dialogs. Count raises a local counter and a pending
 * buffer, and announces rows that have just become claimable. Sync sends the pending buffer to the
 * server at most once every 30 seconds unless forced, then replaces the local counters with the
 * server's. The book lays out 8 pages of 5 slots and picks each slot's row by Grade. Claiming and
 * code redemption go through EventNet.Request, with ClaimOffline and RedeemOffline as the local
 * alternatives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    public static class CouponBook
    {
        public const int Dialog = 3690000, NotifyDialog = 1850000, NpcDialog = 1900000;
        /// <summary>
        /// The enum order matches the Category numbers read from the table and the index into each
        /// of the ten-entry arrays below.
        /// </summary>
        public enum Cat { Battle, Delivery, Chase, Combo, DrivingTime, Drift, SkillPass, Jump, Reckless, GameMode }
        static readonly string[] NameKey = { "10245", "10246", "10247", "10248", "10249", "10250", "10251", "10252", "10253", "10853" };
        static readonly string[] NameFallback = { "Battle Zone", "Delivery", "Chase", "Combo", "Driving Time", "Drift", "Skill Pass", "Jump", "Reckless", "Undercity" };
        static readonly string[] NoticeKey = { "10143", "10144", "10145", "10146", "10147", "10148", "10149", "10150", "10151", "10790" };
        static readonly string[] NotifyKey = { "10270", "10271", "10272", "10273", "10274", "10275", "10276", "10277", "10278", "10792" };
        /// <summary>
        /// Per-category amounts counted since the last Sync; Sync sends them and then zeroes them.
        /// </summary>
        static readonly float[] pending = new float[10];
        /// <summary>
        /// Lazily built cache; once set it is never reloaded, so a missing file leaves it empty for
        /// the rest of the session.
        /// </summary>
        static List<CouponRow> rows;
        /// <summary>
        /// Unscaled time before which an unforced Sync skips the request.
        /// </summary>
        static float nextSync;
        static PlayerProfile P => PlayerProfile.Current;

        public static List<CouponRow> Rows
        {
            get
            {
                if (rows != null) return rows;
                rows = new List<CouponRow>();
                byte[] bytes = null;
                // The first path that exists and reads without throwing wins; an exception on one
                // path just moves on to the next.
                foreach (var p in new[] { @"data\init\coupon.xlt", @"init\coupon.xlt" })
                    try { if (DriftCityData.Files != null && DriftCityData.Files.Exists(p)) { bytes = DriftCityData.Files.Read(p); break; } } catch { }
                if (bytes == null) return rows;
                foreach (var f in XltTable.Parse(bytes, 2).Rows)
                {
                    // A row needs at least 11 fields, with the category in field 9 and the index
                    // in field 1; a row where either fails to parse is skipped.
                    if (f.Length < 11 || !int.TryParse(f[9].Trim(), out int category) || !int.TryParse(f[1].Trim(), out int idx)) continue;
                    var r = new CouponRow
                    {
                        Category = category, Index = idx, Display = f[2].Trim() == "1",
                        Count = Int(f[3]), Minutes = Int(f[4]), CarName = f[5].Trim(), CarId = Int(f[6]), CouponItem = f[7].Trim(), Grade = Int(f[8]),
                    };
                    // Int yields -1 for blank or unparsable text, so a row is dropped only when
                    // both Count and Minutes are negative.
                    if (r.Count < 0 && r.Minutes < 0) continue;
                    rows.Add(r);
                }
                // Sorts by Grade and keeps file order within a grade: grades 3, 2, 3 become the 2
                // row, then the two 3 rows as they appeared in the file.
                rows = rows.Select((x, i) => (x, i)).OrderBy(p => p.x.Grade).ThenBy(p => p.i).Select(p => p.x).ToList();
                return rows;
            }
        }
        static int Int(string s) { return int.TryParse((s ?? "").Trim(), out var v) ? v : -1; }

        public static string CatName(int c) { return c >= 0 && c < 10 ? EventUi.T(NameKey[c], NameFallback[c]) : ""; }
        /// <summary>
        /// Only DrivingTime and Reckless are measured in minutes; every other category counts
        /// times.
        /// </summary>
        public static string Unit(int c) { return c == 4 || c == 8 ? EventUi.T("10257", "Minutes") : EventUi.T("10255", "times"); }

        /// <summary>
        /// DrivingTime and Reckless counters are stored in seconds and reported in whole minutes,
        /// so 150 gives 2; other counters are floored. An out-of-range category gives 0.
        /// </summary>
        public static int Current(PlayerProfile p, int cat)
        {
            var s = EventNet.State(p);
            if (cat < 0 || cat >= 10) return 0;
            float v = s.Coupon[cat];
            return cat == (int)Cat.DrivingTime || cat == (int)Cat.Reckless ? Mathf.FloorToInt(v / 60f) : Mathf.FloorToInt(v);
        }
        public static bool Claimed(PlayerProfile p, CouponRow r) { return EventNet.State(p).CouponClaimed.Contains(r.Key); }
        /// <summary>
        /// A row is claimable only if it is displayed, not yet claimed, and the current count has
        /// reached Need.
        /// </summary>
        public static bool Claimable(PlayerProfile p, CouponRow r) { return r.Display && !Claimed(p, r) && Current(p, r.Category) >= r.Need; }

        /// <summary>
        /// Ignored when there is no profile or the amount is zero or negative, and during Undercity
        /// only GameMode counts. Claimable keys are captured before the increment, so only rows
        /// that cross their threshold on this call, and that were never seen, are announced.
        /// </summary>
        public static void Count(Cat cat, float amount = 1f)
        {
            var p = P; if (p == null || amount <= 0) return;
            if (UndercityStage.Active && cat != Cat.GameMode) return;
            int c = (int)cat;
            var st = EventNet.State(p);
            var before = Rows.Where(r => r.Category == c && Claimable(p, r)).Select(r => r.Key).ToList();
            st.Coupon[c] += amount; pending[c] += amount;
            foreach (var r in Rows.Where(r => r.Category == c && r.Display && Claimable(p, r) && !before.Contains(r.Key) && !st.CouponSeen.Contains(r.Key)))
                Announce(r);
        }
        static void Announce(CouponRow r)
        {
            // The chat line fills in the row's Need; ShowNotify then opens the toast unless one is
            // already showing.
            ChatBox.System(EventUi.T(NoticeKey[r.Category], "%d done. Coupon now available.", r.Need));
            EventUi.Sfx("SID_COUPON");
            ShowNotify();
        }

        /// <summary>
        /// When offline, or throttled without force, done runs at once. Otherwise nextSync is
        /// pushed 30 seconds ahead before the request, so calls made while it is in flight are also
        /// throttled. done runs only when the reply arrives.
        /// </summary>
        public static void Sync(Action done = null, bool force = false)
        {
            if (!OnlineSession.Active) { done?.Invoke(); return; }
            if (!force && Time.unscaledTime < nextSync) { done?.Invoke(); return; }
            nextSync = Time.unscaledTime + 30f;
            var add = pending.Select(x => (object)(double)x).ToList();
            // The buffer is zeroed as soon as it is copied, so counts made after this point go
            // into the next Sync.
            Array.Clear(pending, 0, 10);
            OnlineSession.Instance.Net.Request("coupon.sync", new Dictionary<string, object> { ["add"] = add }, m =>
            {
                var s = EventNet.State(P);
                var cs = MiniJson.L(m, "counters");
                // Server totals replace the local counters outright rather than being added to
                // them, for as many of the ten as the reply holds.
                if (cs != null) for (int i = 0; i < 10 && i < cs.Count; i++) s.Coupon[i] = Convert.ToSingle(cs[i]);
                done?.Invoke();
            });
        }

        /// <summary>
        /// The open book dialog, or null when it is closed.
        /// </summary>
        public static NuiView View { get; private set; }
        static int hovered = -1;

        public static void Open()
        {
            var ui = UiManager.Instance;
            if (ui == null || P == null) return;
            // Closing first means a second Open rebuilds the dialog and its handlers instead of
            // stacking them.
            Close();
            View = ui.Open(Dialog);
            if (View == null) return;
            ui.On("ID_COUPONBOOK_CLOSE", _ => { EventUi.Sfx("SID_SYSWIN_DESTROY"); Close(); });
            for (int page = 0; page < 8; page++)
                for (int j = 1; j <= 5; j++)
                {
                    // The copies give each handler its own page and slot. Page 0 slot 1 binds
                    // ID_COUPONBOOK_V2_BTN01.
                    int pg = page, jj = j;
                    string id = $"ID_COUPONBOOK_V{page + 2}_BTN{j:00}";
                    ui.On(id, _ => { var x = Slot(pg, jj); if (x != null) Claim(x); });
                    var b = View.Control(id);
                    if (b != null) b.Hovered += on => { if (on) Detail(Slot(pg, jj)); };
                }
            // The immediate Refresh shows local counters, and the forced Sync refreshes again once
            // server totals arrive. When offline, Sync calls back synchronously, so both refreshes
            // run here.
            Sync(() => Refresh(), true);
            Refresh();
            // The first displayed row with Grade 2 or more is the first slot of the first page,
            // given the Grade sort.
            Detail(Rows.FirstOrDefault(r => r.Display && r.Grade >= 2));
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        public static CouponRow Slot(int page, int j)
        {
            // Page p shows displayed rows of Grade p + 2 in sorted order, and j is 1-based. It
            // returns null when the grade has fewer than j rows, which hides that slot.
            return Rows.Where(r => r.Display && r.Grade == page + 2).Skip(j - 1).FirstOrDefault();
        }

        public static void Refresh()
        {
            if (View == null || P == null) return;
            for (int page = 0; page < 8; page++)
                for (int j = 1; j <= 5; j++)
                {
                    var r = Slot(page, j);
                    // Numbers the slots 1 to 40 across all pages, so page 2 slot 3 is 13, used in
                    // the two-digit condition and stamp ids.
                    int i = page * 5 + j;
                    string v = $"ID_COUPONBOOK_V{page + 2}_";
                    bool got = r != null && Claimed(P, r), can = r != null && Claimable(P, r);
                    View.SetVisible(v + $"BTN{j:00}", r != null);
                    View.SetEnabled(v + $"BTN{j:00}", can);
                    View.SetVisible(v + $"ALRAM{j:00}", can);
                    View.SetVisible(v + $"CARNAME{j:00}", r != null);
                    if (r != null) OriginalMenus.Plate(View, v + $"CARNAME{j:00}", CarName(r), Car(r));
                    View.SetText($"ID_COUPONBOOK_CONDOTION{i:00}", r != null ? CatName(r.Category) : "");
                    View.SetText($"ID_COUPONBOOK_CONDITIONNUM{i:00}", r != null ? r.Need.ToString() : "");
                    View.SetText($"ID_COUPONBOOK_CURNUM{i:00}", r != null ? $"{Current(P, r.Category)} {Unit(r.Category)}" : "");
                    View.SetVisible($"ID_COUPONBOOK_STAMP{i:00}", got);
                }
        }

        static VehicleInfo Car(CouponRow r)
        {
            var cars = GameTables.PlayerCars;
            // Returns null when the car table is not loaded or no car has the row's CarId.
            return cars == null ? null : cars.FirstOrDefault(v => v.UniqueId == r.CarId);
        }
        /// <summary>
        /// Falls back to the car name written in the coupon table.
        /// </summary>
        static string CarName(CouponRow r) { return Car(r)?.UiName ?? r.CarName; }

        static void Detail(CouponRow r)
        {
            if (View == null || r == null) return;
            var car = Car(r);
            EventUi.Icon(View, "ID_COUPONBOOK_COUPON_POS", r.CouponItem, true);
            View.SetText("ID_COUPONBOOK_CONDITIONTEXT", $"{CatName(r.Category)} {r.Need} {Unit(r.Category)}");
            View.SetText("ID_COUPONBOOK_CONDITIONNUM", $"{Current(P, r.Category)} {Unit(r.Category)}");
            OriginalMenus.Plate(View, "ID_COUPONBOOK_CARNAME", CarName(r), car);
            var g = View.Control("ID_COUPONBOOK_CARGRADE");
            // Grade is shown as at least V1, so a row with Grade 0 or -1 shows V1.
            var tex = OriginalMenus.CmnImage(OriginalMenus.GradeM, "V" + Mathf.Max(1, r.Grade), out var rect);
            var ri = g != null ? g.GetComponentInChildren<RawImage>(true) : null;
            // Without the grade texture or a RawImage under the control, the grade is shown as
            // text instead.
            if (tex && ri) { ri.texture = tex; ri.uvRect = rect; ri.enabled = true; }
            else View.SetText("ID_COUPONBOOK_CARGRADE", "V" + Mathf.Max(1, r.Grade));
            View.SetText("ID_COUPONBOOK_NEEDLEVEL", EventUi.T("10484", "Lv. %u+", car != null ? car.ReqLevel : 1));
            // Stats are 0 when the car is unknown and are padded to width 3, so 85 shows as "[
            // 85]".
            int[] v = { car != null ? car.Speed : 0, car != null ? car.Accel : 0, car != null ? car.Crash : 0, car != null ? car.Boost : 0 };
            string[] k = { "SPD", "ACC", "COL", "BST" };
            for (int i = 0; i < 4; i++) View.SetText("ID_COUPONBOOK_GAUGETEXT_" + k[i], $"[{v[i],3}]");
            View.SetText("ID_COUPONBOOK_GAUGETEXT_PRICE", "-");
        }

        public static void Claim(CouponRow r, Action<bool> done = null)
        {
            if (r == null || P == null) { done?.Invoke(false); return; }
            // A forced Sync runs first so the server holds the latest counters before the claim is
            // checked. ClaimOffline is passed to EventNet.Request as the local alternative.
            Sync(() =>
            {
                EventNet.Request("coupon.claim", new Dictionary<string, object> { ["cat"] = r.Category, ["idx"] = r.Index },
                    () => ClaimOffline(P, r.Category, r.Index), res =>
                {
                    // On failure, the server's error text is shown or a generic message if there
                    // is none, and done gets false.
                    if (!res.Ok) { UiPopup.Message(res.Error ?? "That didn't work.", null); done?.Invoke(false); return; }
                    EventUi.Sfx("SID_COUPON");
                    ChatBox.System(EventUi.T("10847", "You've received a %s Coupon.", CarName(r)));
                    Refresh();
                    done?.Invoke(true);
                });
            }, true);
        }

        public static EventReply ClaimOffline(PlayerProfile p, int cat, int idx)
        {
            var r = Rows.FirstOrDefault(x => x.Category == cat && x.Index == idx);
            // A row that is not displayed cannot be claimed, even if its index exists.
            if (r == null || !r.Display) return EventReply.Fail(EventUi.T("20093", "No coupons available."));
            if (Claimed(p, r)) return EventReply.Fail(EventUi.T("20066", "Failed to obtain the coupon."));
            if (Current(p, cat) < r.Need) return EventReply.Fail(EventUi.T("20066", "Failed to obtain the coupon."));
            var st = EventNet.State(p);
            // The row is also marked seen, so Unseen will not toast it afterwards.
            st.CouponClaimed.Add(r.Key);
            if (!st.CouponSeen.Contains(r.Key)) st.CouponSeen.Add(r.Key);
            // The reward is always a single unit of the row's coupon item.
            var g = new List<RewardGrant> { new RewardGrant { Kind = GrantKind.Item, ItemId = r.CouponItem, Count = 1 } };
            EventNet.Apply(p, g);
            return new EventReply { Ok = true, Grants = g };
        }

        /// <summary>Which coupon unlocks a vehicle.</summary>
        public static string CouponFor(VehicleInfo car)
        {
            return car == null ? null : Rows.FirstOrDefault(r => r.CarId == car.UniqueId)?.CouponItem;
        }
        /// <summary>A vehicle with a coupon row needs its own coupon in the bag;
        /// other vehicles ignore the rule.</summary>
        public static bool CanBuy(PlayerProfile p, VehicleInfo car)
        {
            var need = CouponFor(car);
            // A car with no coupon row is always buyable; a car with one needs a profile holding
            // at least one of that coupon.
            return need == null || (p != null && p.Count(need) > 0);
        }
        public static void SpendCoupon(PlayerProfile p, VehicleInfo car)
        {
            var need = CouponFor(car);
            // Takes one coupon if one is held and does nothing otherwise.
            if (need != null && p != null && p.Count(need) > 0) p.Give(need, -1);
        }

        /// <summary>Read-only card for a bag coupon.</summary>
        public static void UseCouponItem(string item)
        {
            // Item names match case-insensitively; with no matching row the vehicle shows as "-".
            var r = Rows.FirstOrDefault(x => x.CouponItem.Equals(item, StringComparison.OrdinalIgnoreCase));
            UiPopup.Message(EventItems.Name(item) + "\n" + EventItems.Desc(item)
                + "\n\n" + EventUi.T("11804", "Coupon Vehicle") + ": " + (r != null ? CarName(r) : "-"), null);
        }

        public static NuiView NotifyView { get; private set; }

        public static CouponRow Unseen(PlayerProfile p)
        {
            // Picks the first claimable, unseen row in Grade order, which need not be the row
            // whose count just changed.
            return p == null ? null : Rows.FirstOrDefault(r => Claimable(p, r) && !EventNet.State(p).CouponSeen.Contains(r.Key));
        }

        public static void ShowNotify()
        {
            var ui = UiManager.Instance;
            var r = Unseen(P);
            // Only one toast at a time: a call while NotifyView is set returns without queuing.
            if (ui == null || r == null || NotifyView != null) return;
            NotifyView = ui.Open(NotifyDialog);
            if (NotifyView == null) return;
            NotifyView.SetVisible("ID_COUPON_NOTIFY_ACCEPT", false);
            NotifyView.SetVisible("ID_COUPON_NOTIFY_LATER", false);
            // The coupon art then blinks, showing full alpha for the first half of each second and
            // 0.2 for the second half.
            NotifyView.SetText("ID_COUPON_NOTIFY_TXT", EventUi.T(NotifyKey[r.Category], "Coupon is now available.\nOpen the Coupon Book menu (F5) to obtain the Coupon!", r.Need));
            // blinks the coupon art while the toast is up
            NotifyView.gameObject.AddComponent<EventAnim>().Tick = t => { if (NotifyView) EventUi.Alpha(NotifyView, "ID_COUPON_NOTIFY_POS_COUPON", t % 1f < 0.5f ? 1f : 0.2f); };
            EventUi.Icon(NotifyView, "ID_COUPON_NOTIFY_POS_COUPON", r.CouponItem, true);
            // OK marks the row seen so later toasts skip it; the LATER handler only closes the
            // toast.
            ui.On("ID_COUPON_NOTIFY_OK", _ => { Seen(r); CloseNotify(); });
            ui.On("ID_COUPON_NOTIFY_LATER", _ => CloseNotify());
        }
        static void Seen(CouponRow r)
        {
            var s = EventNet.State(P);
            // The seen mark is kept locally in both modes. Online it is also sent to the server,
            // and offline the profile is saved.
            if (!s.CouponSeen.Contains(r.Key)) s.CouponSeen.Add(r.Key);
            if (OnlineSession.Active)
                OnlineSession.Instance.Net.Request("coupon.seen", new Dictionary<string, object> { ["cat"] = r.Category, ["idx"] = r.Index }, _ => { });
            else P?.Save();
        }
        static void CloseNotify()
        {
            if (NotifyView && UiManager.Instance) UiManager.Instance.Close(NotifyView);
            // Cleared even if the view is already gone, so the next ShowNotify can open a new
            // toast.
            NotifyView = null;
        }

        public static NuiView NpcView { get; private set; }

        /// <summary>Coupon manager dialogue: Space opens the book or the coupon
        /// stamp album.</summary>
        public static void ShowNpc()
        {
            var ui = UiManager.Instance;
            // Only one NPC popup at a time; Space closes it before opening the book or the stamp
            // album.
            if (ui == null || NpcView != null) return;
            NpcView = ui.Open(NpcDialog);
            if (NpcView == null) return;
            NpcView.SetText("ID_COUPONPOPUP_NAME", EventUi.T("10644", "Coupon Manager Suyeon"));
            NpcView.SetText("ID_COUPONPOPUP_CONTENT", EventUi.T("10645", "If you want to know about Coupons, press the [Spacebar]."));
            ui.On("ID_COUPONPOPUP_SPACE", _ => { HideNpc(); OpenFromNpc(); });
        }
        public static void OpenFromNpc()
        {
            // CouponStamp.Preferred decides which of the two screens opens.
            if (CouponStamp.Preferred) CouponStamp.Open(); else Open();
        }
        public static void HideNpc()
        {
            if (NpcView && UiManager.Instance) UiManager.Instance.Close(NpcView);
            NpcView = null;
        }

        /// <summary>Coupon code redemption inside the inventory dialog.</summary>
        public static void BindCodeEntry(NuiView v)
        {
            if (v == null || UiManager.Instance == null) return;
            // The inventory refreshes after every attempt, whether or not the code was accepted.
            UiManager.Instance.On("ID_INVEN_COUPON_INPUT", view =>
                RedeemCode(view.GetInput("ID_INVEN_COUPON_TEXT"), _ => InventoryWindow.RefreshIfOpen()));
        }

        public static void RedeemCode(string code, Action<bool> done = null)
        {
            // Codes are trimmed and upper-cased, so " abc " is sent as "ABC".
            code = (code ?? "").Trim().ToUpperInvariant();
            EventNet.Request("coupon.code", new Dictionary<string, object> { ["code"] = code },
                () => RedeemOffline(P, code), r =>
            {
                if (!r.Ok) { UiPopup.Message(r.Error ?? EventUi.T("10755", "This coupon code does not exist or has already been used."), null); done?.Invoke(false); return; }
                UiPopup.Message(EventUi.T("10754", "Coupon has been issued."), null);
                EventNet.Log(r.Grants);
                done?.Invoke(true);
            });
        }

        public static EventReply RedeemOffline(PlayerProfile p, string code)
        {
            var codes = OfflineCodes();
            var s = EventNet.State(p);
            string redeemed = "code:" + code;
            // An empty code, one longer than 10 characters, an unknown code, or one already
            // redeemed is rejected with the same message.
            if (code.Length == 0 || code.Length > 10 || !codes.TryGetValue(code, out var g) || s.CouponSeen.Contains(redeemed))
                return EventReply.Fail(EventUi.T("10755", "This coupon code does not exist or has already been used."));
            // Redeemed codes share the CouponSeen set with row keys, marked with a "code:" prefix,
            // for example "code:ABC".
            s.CouponSeen.Add(redeemed);
            var grants = new List<RewardGrant> { g };
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true, Grants = grants };
        }

        // events.cfg lines `code=X:itemid:count` fill this map.
        static Dictionary<string, RewardGrant> OfflineCodes()
        {
            var m = new Dictionary<string, RewardGrant>(StringComparer.OrdinalIgnoreCase);
            // Both folders are read in order, and m[...] overwrites, so an entry in the second
            // folder replaces one for the same code in the first.
            foreach (var dir in new[] { Application.persistentDataPath, Path.GetDirectoryName(Application.dataPath) })
                try
                {
                    var path = Path.Combine(dir ?? "", "events.cfg");
                    if (!File.Exists(path)) continue;
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        var line = raw.Trim();
                        if (!line.StartsWith("code=", StringComparison.OrdinalIgnoreCase)) continue;
                        // "code=abc:gift:3" gives key ABC, item gift and count 3. A count below 1
                        // is raised to 1, and a missing or unparsable count means 1.
                        var f = line.Substring(5).Split(':');
                        if (f.Length >= 2) m[f[0].Trim().ToUpperInvariant()] = new RewardGrant
                        {
                            Kind = GrantKind.Item, ItemId = f[1].Trim(), Count = f.Length > 2 && int.TryParse(f[2], out var n) ? Mathf.Max(1, n) : 1,
                        };
                    }
                }
                catch { }
            return m;
        }

        public static void Close()
        {
            // View is cleared even when no UiManager exists, so the book counts as closed.
            if (View != null && UiManager.Instance) UiManager.Instance.Close(View);
            View = null;
        }
    }
}
