using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game.Services
{
    public static class RentalCars
    {
        public const int MitoPerDollar = 1000;
        const long DayMs = 86400000L;

        static List<RentalRow> catalog;
        static float nextLocal;
        static readonly (string Tab, string CatKey, string TitleKey)[] Tabs =
        {
            ("SPD", "RENTACAR_SPD", "Speed Type Rental Car"), ("ACC", "RENTACAR_ACC", "Accel Type Rental Car"),
            ("COL", "RENTACAR_COL", "Crash Type Rental Car"), ("BST", "RENTACAR_BST", "Boost Type Rental Car"),
            ("ETC", "RENTACAR_ETC", "General Type Rental Car"),
        };

        static PlayerProfile P => PlayerProfile.Current;
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public static bool IsRental(OwnedCar c) => c != null && c.RentKind > 0;

        /// <summary>Why you cannot sell this car, or null if you can.</summary>
        public static string SellRefusal(OwnedCar c) => IsRental(c) ? MissionText.Get("10950") : null;

        public static string AuctionRefusal(OwnedCar c) => IsRental(c) ? MissionText.Get("10951") : null;
        public static string UpgradeRefusal(OwnedCar c) => IsRental(c) ? MissionText.Get("10952") : null;

        /// <summary>Refuelling is refused on a mileage rental.</summary>
        public static string RefuelRefusal(OwnedCar c) => c != null && c.RentKind == 2 ? MissionText.Get("10953") : null;

        public static string TimeLeft(OwnedCar c)
        {
            // Non-rentals and rentals without an end time show nothing.
            if (!IsRental(c) || c.RentUntil <= 0) return "";
            var ms = System.Math.Max(0L, c.RentUntil - Now);
            var ts = TimeSpan.FromMilliseconds(ms);
            // A rental that has run out shows "0h 00m", not a negative time. For example, 1.5 days
            // shows "1 D" and 5,400,000 ms shows "1h 30m".
            return ts.TotalDays >= 1 ? $"{(int)ts.TotalDays} D" : $"{(int)ts.TotalHours}h {ts.Minutes:00}m";
        }

        /// <summary>
        /// This loads lazily and once. FromServer replaces the cached list, so after an online
        /// fetch the server's rows are what it returns.
        /// </summary>
        public static List<RentalRow> Catalog => catalog ?? (catalog = LoadCatalog());

        static List<RentalRow> LoadCatalog()
        {
            var list = new List<RentalRow>();
            var fs = DriftCityData.Files;
            try
            {
                // Missing data files give an empty catalog. Catalog caches that empty list until
                // ResetCatalog.
                if (fs == null || !fs.Exists(@"init\visualitem.xlt") || !fs.Exists(@"init\vshopitem.xlt")) return list;

                // The shop items are the rentable cars themselves: a price for 7 or 30 days, and the item id.
                var byItem = new Dictionary<string, RentalRow>();
                var shop = XltTable.Parse(fs.Read(@"init\vshopitem.xlt"), 2);
                foreach (var x in shop.Rows)
                {
                    if (shop.Get(x, "Support", "") != "1") continue;
                    var item = shop.Get(x, "ItemName", "").Trim().ToLowerInvariant();
                    // The first shop row for an item name wins, and later duplicates are ignored.
                    if (!item.StartsWith("pc_rent") || byItem.ContainsKey(item)) continue;
                    var row = new RentalRow
                    {
                        Id = shop.GetInt(x, "UniqueId"), Item = item,
                        Name = shop.Get(x, "MarketName", "").Trim(), Desc = shop.Get(x, "Desc (Tooltip)", "").Trim(),
                    };
                    foreach (var (w, p) in new[] { ("Period 7D", "$Price 7D"), ("Period 30D", "$Price 30D") })
                    {
                        var days = shop.GetInt(x, w);
                        var dollars = shop.GetInt(x, p);
                        // Dollars become Mito through a long multiply. For example, 15 dollars
                        // gives 15,000 Mito, and large prices cannot overflow int.
                        if (days > 0 && dollars > 0) row.Periods.Add((days, dollars * (long)MitoPerDollar));
                    }
                    // A shop item with no valid period cannot be matched by any car row.
                    if (row.Periods.Count > 0) byItem[item] = row;
                }

                // Rows of type 30 name the shop item they are bought by and carry "car id, grade, rental kind".
                var cars = XltTable.Parse(fs.Read(@"init\visualitem.xlt"), 1);
                foreach (var x in cars.Rows)
                {
                    // Column 1 is the row type, column 3 the shop item, and column 6 the
                    // space-separated "car id, grade, kind".
                    if (x.Length < 7 || x[1].Trim() != "30") continue;
                    var item = x[3].Trim().ToLowerInvariant();
                    if (!byItem.TryGetValue(item, out var row)) continue;
                    var t = x[6].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length < 3 || !int.TryParse(t[0], out var uid) || !int.TryParse(t[1], out var gradeNo)
                        || !int.TryParse(t[2], out var kind) || (kind != 1 && kind != 2))
                        continue; // only kinds 1 and 2 are rentals
                    var info = GameTables.PlayerCars?.FirstOrDefault(c => c.UniqueId == uid);
                    if (info == null) continue;
                    // The floor of 1 keeps the clamp's upper bound from going below 0 for a car
                    // with no grades.
                    var grades = Mathf.Max(1, ShopData.Grades(info).Count);
                    row.Vehicle = info.Index;
                    row.CarName = info.UiName ?? info.CarName;
                    row.Kind = kind;
                    // Keep the grade within the ones the car actually has.
                    row.Grade = Mathf.Clamp(gradeNo - 1, 0, grades - 1);
                    // The tab comes from the last letter of the item name. An item ending in 's'
                    // goes to SPD, and any letter not listed goes to ETC.
                    row.Tab = item[^1] switch { 's' => "SPD", 'c' => "COL", 'a' => "ACC", 'b' => "BST", _ => "ETC" };
                    list.Add(row);
                }
            }
            catch (Exception e) { Debug.LogWarning("rental cars: " + e.Message); }
            return list;
        }

        static void FromServer(List<object> rows)
        {
            var list = new List<RentalRow>();
            // A missing rentals list gives an empty catalog, not the previous one.
            foreach (var x in rows ?? new List<object>())
            {
                if (x is not Dictionary<string, object> m) continue;
                var r = new RentalRow
                {
                    Id = MiniJson.I(m, "id"), Item = MiniJson.S(m, "item", ""), Name = MiniJson.S(m, "name", ""),
                    Desc = MiniJson.S(m, "desc", ""), Vehicle = MiniJson.I(m, "vehicle"), CarName = MiniJson.S(m, "carName", ""),
                    Grade = MiniJson.I(m, "grade"), Kind = MiniJson.I(m, "kind"), Tab = MiniJson.S(m, "tab", "ETC"),
                };
                if (MiniJson.L(m, "periods") is { } ps)
                    foreach (var p0 in ps) if (p0 is Dictionary<string, object> p)
                        r.Periods.Add((MiniJson.I(p, "days", 0), (long)MiniJson.N(p, "mito", 0)));
                list.Add(r);
            }
            catalog = list;
        }

        public static void Open()
        {
            // Online, this reads as off until the server's feature list has arrived, so the first
            // open can be refused.
            if (!ServerSwitches.Rentals) { UiPopup.Message(MissionText.Get("10745")); return; }
            if (ServicesNet.Online)
            {
                ServicesNet.Request("rental.list", null, r =>
                {
                    // On failure the previous catalog is kept and the tabs are not shown.
                    if (r == null || !MiniJson.B(r, "ok")) { UiPopup.Message(ServicesNet.Text(r)); return; }
                    FromServer(MiniJson.L(r, "rentals"));
                    ShowTabs();
                });
                return;
            }
            ShowTabs();
        }

        /// <summary>Lists the five categories you pick the car to rent from.</summary>
        static void ShowTabs()
        {
            var rows = new List<ListWindow.Row>();
            foreach (var (tab, _, titleKey) in Tabs)
            {
                var n = Catalog.Count(x => x.Tab == tab);
                rows.Add(new ListWindow.Row(titleKey, $"{n} cars", n > 0 ? "Open" : null,
                    () => ShowTab(tab), n > 0));
            }
            ListWindow.Show("Rent-a-Car", rows, $"Mito {P?.Mito ?? 0:N0}   Rentals are new cars: renting again gives you another car.", null);
        }

        static void ShowTab(string tab)
        {
            var rows = new List<ListWindow.Row>
            {
                new("< Back", null, "Back", ShowTabs),
            };
            foreach (var r in Catalog.Where(x => x.Tab == tab))
            {
                foreach (var (days, mito) in r.Periods)
                {
                    // A mileage lease counts the miles, not the days.
                    var leaseIs = r.Mileage ? $"until the Mittron runs out (max {days} days, no refuelling)" : $"{days} days";
                    rows.Add(new ListWindow.Row($"{r.Name}  ({days} D)", $"{leaseIs}  -  {mito:N0} Mito", "Rent",
                        () => Confirm(r, days, mito), (P?.Mito ?? 0) >= mito));
                }
            }
            ListWindow.Show(Tabs.First(t => t.Tab == tab).TitleKey, rows, $"Mito {P?.Mito ?? 0:N0}", null);
        }

        static void Confirm(RentalRow r, int days, long mito)
        {
            UiPopup.Show($"Rent {r.Name} for {days} days for {mito:N0} Mito?", b =>
            {
                if (b != "ID_POPUP_YES") return;
                // The list closes only after the rental succeeds. A refusal leaves it open.
                Rent(r, days, ok => { if (ok) { ListWindow.CloseOpen(); UiPopup.Message($"{r.Name}: it's in your garage now ({days} D).", null); } });
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <param name="done">Called when the answer comes back, so a shop isn't left waiting.</param>
        public static void Rent(RentalRow r, int days, System.Action<bool> done = null)
        {
            var p = P;
            // done is called on every path, including refusals, so a waiting caller always gets an
            // answer.
            if (p == null || r == null) { done?.Invoke(false); return; }
            if (ServicesNet.Online)
            {
                ServicesNet.Request("rental.rent", new Dictionary<string, object> { ["id"] = r.Id, ["days"] = days }, m =>
                {
                    // Online, the profile is not changed here. The server's reply carries the new
                    // state, which Request applies before this callback.
                    var ok = m is not null && MiniJson.B(m, "ok");
                    if (!ok) UiPopup.Message(ServicesNet.Text(m));
                    else
                    {
                        GameFlow.Instance?.ApplyCarStats();
                        GameFlow.Instance?.RefreshHud();
                    }
                    done?.Invoke(ok);
                });
                return;
            }
            // The default of a value tuple is (0, 0), so Days == 0 below means this item has no
            // such period.
            var p0 = r.Periods.FirstOrDefault(x => x.Days == days);
            var why = p0.Days == 0 ? "This item is not sold for that period."
                : p.Cars.Count >= 40 ? $"garage full"
                : p.Mito < p0.Price ? "not enough Mito" : null;
            if (why != null) { UiPopup.Message(why); done?.Invoke(false); return; }
            // Mito is taken before the car is added, and both are saved together below.
            p.Mito -= p0.Price;
            p.Cars.Add(new OwnedCar
            {
                VehicleIndex = r.Vehicle, Grade = r.Grade, RentKind = r.Kind,
                RentUntil = Now + days * DayMs, RentItem = r.Id, RentName = r.Name,
            });
            p.CurrentCar = p.Cars.Count - 1; // a rental is something you just took out, so you drive it
            p.Save();
            GameFlow.Instance?.ApplyCarStats();
            GameFlow.Instance?.RefreshHud();
            done?.Invoke(true);
        }

        /// <summary>Called by <see cref="ServicesHost"/> once a second: finds rentals that have run out and
        /// hands them back.</summary>
        public static void Tick()
        {
            var p = P;
            if (p?.Cars == null) return;
            // The returning flag blocks a second return of the same dry car while a server reply
            // is still pending.
            if (p.Car is { RentKind: 2 } dryCar && MittronFuel.Empty && !returning && !GameFlow.MissionActive)
                ReturnDry(p, dryCar);
            // The fuel check above runs every tick, online too. Expiry by date runs here only
            // offline, and at most every 5 seconds even though Tick is called every second.
            if (ServicesNet.Online || Time.unscaledTime < nextLocal) return; // the server does this itself
            nextLocal = Time.unscaledTime + 5;
            var now = Now;
            // This walks backwards because Remove deletes while the loop runs. Going forwards
            // would skip the car that slides into the freed slot.
            for (var i = p.Cars.Count - 1; i >= 0; i--)
            {
                var c = p.Cars[i];
                if (c.RentKind <= 0 || c.RentUntil <= 0 || c.RentUntil > now) continue;
                var (name, wasCurrent) = Remove(p, i);
                p.Save();
                OnReturned(name, wasCurrent);
            }
        }

        static bool returning;

        /// <summary>A mileage rental whose Mittron has run out is over, so the car goes back on its own.</summary>
        static void ReturnDry(PlayerProfile p, OwnedCar car)
        {
            // The car may already be gone from the list. In that case nothing is returned and the
            // flag stays clear.
            var idx = p.Cars.IndexOf(car);
            if (idx < 0) return;
            returning = true;
            if (ServicesNet.Online)
            {
                // The slot is the car's index at request time. Remove keeps indices consistent
                // only for local removals.
                ServicesNet.Request("rental.return", new() { ["slot"] = idx, ["reason"] = "fuel" }, r =>
                {
                    // This is cleared whatever the reply is. If the return failed and the car is
                    // still current with an empty tank, the next tick asks again.
                    returning = false;
                    if (r is not null && MiniJson.B(r, "ok")) OnReturned(MiniJson.S(r, "returned", car.RentName ?? "rental car"), MiniJson.B(r, "current"));
                });
                return;
            }
            var (name, cur) = Remove(p, idx);
            p.Save();
            returning = false;
            OnReturned(name, cur);
        }

        /// <summary>Hands a car back: removes it and keeps the "which one is mine" pointing at a car that is
        /// actually there.</summary>
        public static (string name, bool wasCurrent) Remove(PlayerProfile p, int i)
        {
            var c = p.Cars[i];
            var was = p.CurrentCar == i;
            p.Cars.RemoveAt(i);
            // FindIndex gives -1 when only rentals are left, so Max turns that into slot 0. The
            // clamp below then keeps the index inside the list, and it is 0 when the garage is
            // empty.
            if (was) p.CurrentCar = Mathf.Max(0, p.Cars.FindIndex(x => !IsRental(x)));
            else if (p.CurrentCar > i) p.CurrentCar--;
            p.CurrentCar = Mathf.Clamp(p.CurrentCar, 0, Mathf.Max(0, p.Cars.Count - 1));
            // The stored rental name is preferred, then the car's UI name, and then a fixed text.
            var name = !string.IsNullOrEmpty(c.RentName) ? c.RentName : GameTables.Car(c.VehicleIndex)?.UiName ?? "rental car";
            return (name, was);
        }

        /// <summary>What the car was called when it last went back.</summary>
        public static string LastReturned { get; private set; }

        /// <summary>Tells the player a rental was returned, in chat and in a popup, and sends them back to the
        /// parking lot if it was the car they were driving.</summary>
        public static void OnReturned(string name, bool current)
        {
            LastReturned = name;
            var text = MissionText.Get(current ? "10968" : "10969");
            ChatBox.System(text);
            GameFlow.Instance?.ApplyCarStats();        // you may have just handed back the car you were driving
            GameFlow.Instance?.RefreshHud();
            UiPopup.Message(text, () =>
            {
                var g = GameFlow.Instance;
                // This only runs once the popup is dismissed, and it never pulls the player out of
                // a mission.
                if (current && g && g.InCity && !GameFlow.MissionActive) g.ReturnToParkingLot();
            });
        }

        public static void ResetCatalog() => catalog = null;
    }

    /// <summary>The server's answer for things the player decides, which live in <see cref="ServicesNet"/>
    /// rather than scattered across the screens that ask.</summary>
    public static class ServicesNet
    {
        /// <summary>Whether the session is genuinely online - what every Request call sits behind.</summary>
        public static bool Online => OnlineSession.Active;

        /// <summary>Everything that needs an account sits behind this one door, so none of them can forget the
        /// offline case or reach for the network when there is none.</summary>
        public static void Request(string type, Dictionary<string, object> body, Action<Dictionary<string, object>> reply)
        {
            // Offline callers get an ordinary refusal, so they go through their failure path
            // without a null check.
            if (!Online) { reply?.Invoke(new Dictionary<string, object> { ["ok"] = false, ["error"] = "offline" }); return; }
            Hook();
            OnlineSession.Instance.Net.Request(type, body ?? new(), r =>
            {
                // Driver state is applied before the caller's callback, so the caller sees the
                // updated profile.
                if (r is not null && MiniJson.O(r, "driver") is not null) OnlineSession.ApplyDriver(MiniJson.O(r, "driver"));
                reply?.Invoke(r);
            });
        }

        /// <summary>Turns a reply into the text the player is shown: no reply at all, a numbered game text,
        /// or the server's own error.</summary>
        public static string Text(Dictionary<string, object> r, string fallback = "The server refused that.")
        {
            if (r is null) return "No answer from the server.";
            // A numeric key is resolved the way the game resolves it everywhere else.
            var key = MiniJson.S(r, "key", null);
            // Only a five-character key starting with a digit is looked up, for example "10950".
            if (!string.IsNullOrEmpty(key) && key.Length == 5 && char.IsDigit(key[0]))
            {
                var t = GameTables.Text(key);
                // A lookup that returns the key itself or nothing falls through to the server's
                // error or text.
                if (!string.IsNullOrEmpty(t) && t != key)
                    return MissionText.Printf(t, new object[] { MiniJson.S(r, "name", null) ?? "" });
            }
            return MiniJson.S(r, "error", null) ?? MiniJson.S(r, "text", null) ?? fallback;
        }

        static NetClient hooked;

        public static void Hook()
        {
            var s = OnlineSession.Instance;
            // A handler is attached only when the net client changes. The old one is detached
            // first, so each push is handled once.
            if (s == null || s.Net == null || hooked == s.Net) return;
            if (hooked) hooked.Message -= OnMessage;
            hooked = s.Net;
            hooked.Message += OnMessage;
            ServerSwitches.Invalidate(); // what one account may refuse is no good to another sitting after it
        }

        static void OnMessage(string t, Dictionary<string, object> m)
        {
            // A failing push handler is logged and does not stop the caller's message loop.
            try
            {
                if (t == "pchan") PrivateChannel.OnPush(m);
                if (t == "rental.returned") RentalCars.OnReturned(MiniJson.S(m, "name", null), MiniJson.B(m, "current"));
            }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>
    /// Whether the server is running a feature. Offline each switch has its own default; online a switch
    /// the server has not answered yet reads as off, and the server is asked again after five seconds.
    /// </summary>
    public static class ServerSwitches
    {
        static Dictionary<string, object> features;
        static bool asking;

        /// <summary>
        /// Setting askedAt to -999 makes the next switch read ask the server at once.
        /// </summary>
        public static void Invalidate() { features = null; askedAt = -999; }

        public static void Refresh(Action done = null)
        {
            if (!ServicesNet.Online) { done?.Invoke(); return; }
            asking = true; askedAt = Time.unscaledTime;
            ServicesNet.Request("features", null, r =>
            {
                asking = false;
                if (r != null && MiniJson.B(r, "ok")) features = MiniJson.O(r, "features");
                done?.Invoke();
            });
        }

        static bool Online(string name, bool offline)
        {
            if (!ServicesNet.Online) return offline;
            // At most one request runs at a time. A failed reply leaves features null, and the
            // server is asked again once 5 seconds have passed.
            if (features == null && !asking && Time.unscaledTime - askedAt > 5) Refresh();
            // A switch the server's list does not name reads as off.
            return features != null && MiniJson.B(features, name);
        }

        static bool DeliverySeason => SeasonEvents.Is(EventSeason.Valentine) || SeasonEvents.Is(EventSeason.Harvest) || SeasonEvents.Is(EventSeason.Halloween);
        static float askedAt = -999;

        public static bool PrivateChat => Online("privateChat", false);
        /// <summary>Whether cars may be rented. Offline they always may.</summary>
        public static bool Rentals => Online("rentals", true);

        public static bool Instant => Online("instant", true);
        /// <summary>Delivery missions. Offline they exist only during their seasonal events.</summary>
        public static bool EventDelivery => Online("eventDelivery", DeliverySeason);

        public static bool Recommend => Online("recommend", false);
        public static bool PersonalShop => Online("personalShop", true);

        /// <summary>Whether the server has been asked, as opposed to holding its reply. A shop that is about
        /// to build a refusal needs this distinction, because the refusal agrees with both answers.</summary>
        public static bool Known => !ServicesNet.Online || features != null;

        /// <summary>A test or a demo saying what is on, without waiting on a server that is not running.</summary>
        public static void Override(string name, bool on) { (features ??= new())[name] = on; }
    }

    /// <summary>
    /// Ticks the account-level background work that belongs to the whole session rather than one screen:
    /// rentals coming due, and recommendations.
    /// </summary>
    public sealed class ServicesHost : MonoBehaviour
    {
        public static ServicesHost Instance { get; private set; }
        float nextCheck;
        CitySession lastCity;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        public static ServicesHost Ensure()
        {
            // This uses Unity's destroyed-object check, so a destroyed host is recreated.
            if (Instance) return Instance;
            var go = new GameObject("Services");
            DontDestroyOnLoad(go);
            return Instance = go.AddComponent<ServicesHost>();
        }

        void Update()
        {
            // Unscaled time keeps the checks running while the game's timescale is 0.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            try
            {
                if (ServicesNet.Online) ServicesNet.Hook();
                RentalCars.Tick();
                var city = CitySession.Current;
                // Entering a city is reported once per change of city, not every second.
                if (city && city != lastCity) Recommend.OnCityEntered();
                lastCity = city;
                Recommend.Tick();
            }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>Who holds the channel you are standing in.</summary>
    public static class StationOwners
    {
        public const string FillOp = "station.fill";

        public static string Owner { get; private set; } = "";
        public static int OwnerMark { get; private set; }

        /// <summary>
        /// Offline, the key is the city plus "-1", for example "cras-1".
        /// </summary>
        public static string ChannelKey => ServicesNet.Online && OnlineSession.Instance && !string.IsNullOrEmpty(OnlineSession.Instance.Channel)
            ? OnlineSession.Instance.Channel : (GameFlow.Instance ? GameFlow.Instance.City : "cras") + "-1";

        /// <summary>Fills the owner tag under the controls: the holder's name, and their mark drawn through
        /// <see cref="Social.SocialUi.ShowMark"/>.</summary>
        public static void Fill(NuiView view, string prefix, Action done = null)
        {
            if (ServicesNet.Online)
            {
                ServicesNet.Request("station.info", null, r =>
                {
                    Owner = r != null && MiniJson.B(r, "ok") ? MiniJson.S(r, "owner") ?? "" : "";
                    // The mark is read even from a refusal, but it is shown only when an owner
                    // name came back.
                    OwnerMark = r != null ? MiniJson.I(r, "ownerMark") : 0;
                    // The view may have been destroyed while the request was pending. The owner is
                    // still stored and done still runs.
                    if (!view) { done?.Invoke(); return; }
                    view.SetText(prefix + "OWNTEAM", Owner.Length > 0 ? MissionText.Get("10168", Owner) : MissionText.Get("10169"));
                    Social.SocialUi.ShowMark(view, prefix + "OWNTEAMMARK", Owner.Length > 0 ? OwnerMark : 0);
                    done?.Invoke();
                });
                return;
            }
            // Same shape over the demo table, so a demo reads and can be shown a holder rather than an empty line.
            Social.ChannelBattle.Load();
            var ch = Social.ChannelBattle.Channels.FirstOrDefault(c => c.Key == ChannelKey);
            Owner = ch?.Owner?.Name ?? "";
            OwnerMark = ch?.Owner?.Mark ?? 0;
            if (!view) { done?.Invoke(); return; }
            view.SetText(prefix + "OWNTEAM", Owner.Length > 0 ? MissionText.Get("10168", Owner) : MissionText.Get("10169"));
            Social.SocialUi.ShowMark(view, prefix + "OWNTEAMMARK", Owner.Length > 0 ? OwnerMark : 0);
            done?.Invoke();
        }
    }

    /// <summary>Which city the world map is showing, and where the scroll arrows go.</summary>
    public static class WorldMapPages
    {
        public static readonly string[] Pages = { "moonpalace", "koinonia", "cras", "oros", "taipei" };
        public static string Current { get; private set; } = "";

        public static int IndexOf(string city) => Array.IndexOf(Pages, city);
        /// <summary>Moon Palace is always open; every other city opens with the player's progress.</summary>
        public static bool Open(string city) => city == "moonpalace" || QuestUnlocks.CityOpen(PlayerProfile.Current, city);

        /// <summary>Wires the two scroll buttons of one page, disabled where there is no page to go to.</summary>
        public static void Hook(NuiView v, string prefix, string city, Action<string> show)
        {
            Current = city;
            var ui = UiManager.Instance;
            if (!v || !ui) return;
            // A city not in Pages gives -1, which disables both arrows.
            var i = IndexOf(city);
            v.SetEnabled($"ID_VIEWMAP_{prefix}_LEFT", i > 0);
            v.SetEnabled($"ID_VIEWMAP_{prefix}_RIGHT", i >= 0 && i < Pages.Length - 1 && Open(Pages[i + 1]));
            // The target is worked out at click time, so an unlock that happened after the page
            // was drawn counts.
            ui.On($"ID_VIEWMAP_{prefix}_LEFT", _ => { var t = Step(city, -1); if (t != null) show(t); });
            ui.On($"ID_VIEWMAP_{prefix}_RIGHT", _ => { var t = Step(city, 1); if (t != null) show(t); });
        }

        public static string Step(string city, int dir)
        {
            var i = IndexOf(city);
            if (i < 0) return null;
            var t = i + dir;
            // Stepping left never checks whether the city is open.
            if (dir < 0) return t < 0 ? null : Pages[t];
            // Stepping past a map that is not open yet is refused with the cancel sound, not with nothing.
            if (t >= Pages.Length || !Open(Pages[t])) { UiSounds.Cancel(); return null; }
            return Pages[t];
        }
    }
}
