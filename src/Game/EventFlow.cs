using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The client half of the holiday events' persistent bookkeeping: daily caps, lotto cards,
    /// the coupon book, day marks and the basket codes.
    /// </summary>
    [Serializable]
    public sealed class EventState
    {
        // Per-game daily caps.
        public int DayTokens; public int DayDrops; public bool DayMission;
        /// <summary>Spin cards won at the capsule machines.</summary>
        public int LottoCards;
        public long HarvestReceipts;

        // The coupon window: one meter per category row 0-9. Per-cell claim state sits in
        // CouponClaimed and cells not seen yet in CouponSeen, both as "cat:index".
        public float[] Coupon = new float[10];
        public List<string> CouponClaimed = new List<string>();
        public List<string> CouponSeen = new List<string>();

        // yyyy-MM-dd (EventNet.Today) of the day mark
        public string Day = "";
        public int DayHuvBase = -1, DayRaceBase = -1;
        public int SeenHuv = -1, SeenRaces = -1;
        // The once-a-day lotto window.
        public string LottoDay = ""; public int[] XmasMask = new int[4];
        // Attendance mark: the day it was last stamped.
        public string AttendDay = "";

        // The basket's codes.
        public System.Collections.Generic.List<string> BasketCodes = new System.Collections.Generic.List<string>();

        public string PropsDay = "";

        /// <summary>
        /// Repairs a deserialized state in place. Coupon keeps up to its first 10 values and is
        /// zero-padded, so a 7-value array keeps 7 and gains 3 zeros. XmasMask of the wrong length
        /// is reset to zeros, not copied.
        /// </summary>
        public void Normalize()
        {
            if (Coupon == null || Coupon.Length != 10) { var c = new float[10]; if (Coupon != null) Array.Copy(Coupon, c, Math.Min(10, Coupon.Length)); Coupon = c; }
            CouponClaimed ??= new System.Collections.Generic.List<string>();
            CouponSeen ??= new System.Collections.Generic.List<string>();
            if (XmasMask == null || XmasMask.Length != 4) XmasMask = new int[4];
            Day ??= ""; LottoDay ??= ""; AttendDay ??= "";
            PropsDay ??= "";
            BasketCodes ??= new System.Collections.Generic.List<string>();
        }
    }

    /// <summary>One row of the item table (useitemclient.tdf).</summary>
    public sealed class UseItemRow
    {
        public string Id, Type, Name, Pool, Col4, Col5, Desc;
        public int Price, Sell, Value;
    }

    /// <summary>Prices and names of the items the holiday events use, and the pools behind
    /// them.</summary>
    public static class EventItems
    {
        private static Dictionary<string, UseItemRow> items;
        private static RewardGroups pools;
        public static RewardGroups Pools
        {
            get
            {
                if (pools != null) return pools;
                byte[] xlt = null;
                // Null Files or a failed read leaves xlt null; Parse still runs on it.
                try { xlt = DriftCityData.Files?.Read(@"init\rewardgroup.xlt"); }
                catch (Exception e) { Debug.LogWarning("rewardgroup.xlt: " + e.Message); }
                return pools = RewardGroups.Parse(xlt);
            }
        }

        /// <summary>Loaded once; the first row of an id wins, ids compared without case.</summary>
        private static Dictionary<string, UseItemRow> Items
        {
            get
            {
                if (items != null) return items;
                items = new Dictionary<string, UseItemRow>(StringComparer.OrdinalIgnoreCase);
                foreach (string[] cols in MissionTables.Read("useitemclient.tdf"))
                {
                    // Rows under ten columns, or with a blank id, are skipped.
                    if (cols.Length < 10 || string.IsNullOrWhiteSpace(cols[0])) continue;
                    var row = new UseItemRow
                    {
                        Id = cols[0].Trim(), Type = cols[1].Trim(),
                        Name = Clean(cols[2]), Pool = Clean(cols[3]), Col4 = Clean(cols[4]), Col5 = Clean(cols[5]),
                        Desc = cols[6] == "n/a" ? "" : cols[6],
                        Price = MissionTables.Int(cols, 7, 0), Sell = MissionTables.Int(cols, 8, 0), Value = MissionTables.Int(cols, 9, 0),
                    };
                    if (!items.ContainsKey(row.Id)) items[row.Id] = row;
                }
                return items;
            }
        }

        /// <summary>'n/a' marks an empty column.</summary>
        private static string Clean(string s) => s == null || s.Trim() == "n/a" ? "" : s.Trim();

        public static UseItemRow Row(string id)
            => id != null && Items.TryGetValue(id.Trim(), out var r) ? r : null;

        public static string Type(string id) => Row(id)?.Type ?? "";
        public static string Pool(string id) => Row(id)?.Pool ?? "";
        /// <summary>The item's name: the fixed names first, then the item catalogue, then the
        /// item table, then the car a key names.</summary>
        public static string Name(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // This lookup is case-sensitive, unlike the item table.
            if (KrOnly.TryGetValue(id, out var kr)) return kr;
            // The item catalogue comes before the item table.
            string wide = null;
            // Catalogue errors are swallowed. A catalogue answer equal to the id itself counts as
            // no name.
            try { var be = new BagEntry(); be.Kind = BagKind.Stack; be.Id = id; wide = ItemCatalog.Name(be); }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(wide) && wide != id) return wide;
            var u = Row(id);
            // A name written in Hangul gives way to the car table's.
            if (u != null && u.Name.Length > 0 && !u.Name.Any(c => c >= '\uac00' && c <= '\ud7a3'))
                return u.Name;
            var player = CarForKey(id);
            // Falls back from UiName to CarName to the id.
            if (player != null) return player.UiName ?? player.CarName ?? id;
            // A Hangul name is still preferred to the bare id.
            return u != null && u.Name.Length > 0 ? u.Name : id;
        }

        /// <summary>An item's description line.</summary>
        public static string Desc(string id)
            => ItemCatalog.Clean(Row(id)?.Desc ?? "");

        /// <summary>pc_* ids name a car by their first seven characters, so every variant of a
        /// model is one prize.</summary>
        public static VehicleInfo CarForKey(string id)
        {
            // The key is the first seven characters, 'pc_' included, so an id must have at least
            // seven.
            if (string.IsNullOrEmpty(id) || !id.StartsWith("pc_", StringComparison.OrdinalIgnoreCase) || id.Length < 7) return null;
            // Lowercased key, matched against the start of each model's base name.
            string stem = id.Substring(0, 7).ToLowerInvariant();
            // Null when the car table is not loaded.
            return GameTables.PlayerCars?.FirstOrDefault(v
                => v.ModelBase.StartsWith(stem));
        }

        public static string Describe(RewardGrant g)
        {
            switch (g.Kind)
            {
                case GrantKind.Exp: return $"{g.Count:N0} EXP";
                case GrantKind.Mito: return $"{g.Count:N0} Mito";
                // The bust line comes from lotto_00001's description, or a fixed line if that is
                // empty.
                case GrantKind.Bust: return Desc("lotto_00001") is { Length: > 0 } bust ? bust : "Sorry, maybe next time!";
                default:
                {
                    var car = CarForKey(g.ItemId);
                    // Cars ignore Count and show their version, at least V1: etc 0 shows V1.
                    if (car != null) return $"{car.UiName ?? car.CarName} (V{Mathf.Max(1, g.Etc)})";
                    // A count of 1 or less shows the name alone; 3 shows "Name x3".
                    return g.Count <= 1 ? Name(g.ItemId) : $"{Name(g.ItemId)} x{g.Count}";
                }
            }
        }

        public static string Icon(RewardGrant g)
        {
            if (g.Kind == GrantKind.Mito) return "i_d_m_10k";
            if (g.Kind == GrantKind.Exp) return "exp_icon";
            if (g.Kind == GrantKind.Bust) return "lotto_00001";
            return g.ItemId; // other items carry their own icon
        }

        // Items whose tables carry no English name.
        private static readonly Dictionary<string, string> KrOnly = new Dictionary<string, string>
        {
            ["i_n_00051"] = "Indy's Fedora", ["i_n_00052"] = "Indy's Whip",
            ["i_n_00053"] = "Crystal Skull", ["i_n_00054"] = "Indiana Jones 4 Raffle Ticket",
        };
    }

    /// <summary>The reply to an event request.</summary>
    public sealed class EventReply
    {
        public bool Ok;
        public string Error;
        public List<RewardGrant> Grants = new List<RewardGrant>();
        public Dictionary<string, object> Data = new Dictionary<string, object>();
        public static EventReply Fail(string error) => new EventReply { Ok = false, Error = error };
    }

    /// <summary>Network when online; local reward when offline.</summary>
    public static class EventNet
    {
        private static PlayerProfile P => PlayerProfile.Current;

        public static void Request(string type, Dictionary<string, object> body, Func<EventReply> offline, Action<EventReply> done)
        {
            EventObjects.Ensure();
            if (!OnlineSession.Active)
            {
                EventReply r;
                // A throwing offline handler becomes a failed reply, and done is still called.
                try { r = offline(); } catch (Exception e) { Debug.LogException(e); r = EventReply.Fail("That didn't work."); }
                // Only a successful offline reply saves the profile. The online path saves nothing
                // here.
                if (r.Ok) { P?.Save(); GameFlow.Instance?.RefreshHud(); }
                done?.Invoke(r);
                return;
            }
            OnlineSession.Instance.Net.Request(type, body ?? new Dictionary<string, object>(), m =>
            {
                // Applied before the reply is built, whether or not it succeeded.
                OnlineSession.ApplyDriver(MiniJson.O(m, "driver")); // driver levels can move
                var reply = new EventReply
                {
                    Ok = MiniJson.B(m, "ok"),
                    Error = MiniJson.S(m, "error", null),
                    Grants = ParseGrants(MiniJson.L(m, "grants")),
                    Data = m,
                };
                done?.Invoke(reply);
            });
        }

        public static List<RewardGrant> ParseGrants(List<object> list)
        {
            var grants = new List<RewardGrant>();
            if (list == null) return grants;
            foreach (var o in list)
            {
                if (!(o is Dictionary<string, object> d)) continue;
                // A missing kind, and any unknown kind, is treated as an item.
                string kind = MiniJson.S(d, "kind", "item");
                grants.Add(new RewardGrant
                {
                    Kind = kind == "exp" ? GrantKind.Exp : kind == "mito" ? GrantKind.Mito : kind == "bust" ? GrantKind.Bust : GrantKind.Item,
                    ItemId = MiniJson.S(d, "item", null),
                    Count = MiniJson.I(d, "count", 1),
                    Etc = MiniJson.I(d, "etc", 0),
                    Days = MiniJson.I(d, "days", 0),
                });
            }
            return grants;
        }

        /// <summary>Apply grants to the local profile. Reply grants are authoritative online; this is
        /// used for offline-only files and the defensive path after a successful purchase.</summary>
        public static void Apply(PlayerProfile p, List<RewardGrant> grants)
        {
            if (p == null || grants == null) return;
            foreach (var g in grants)
                switch (g.Kind)
                {
                    case GrantKind.Exp: p.AddExp(g.Count); break;
                    case GrantKind.Mito: p.Mito += g.Count; break;
                    case GrantKind.Item:
                        // A car key becomes a car only if it is not already owned and fewer than
                        // 40 cars are held. Otherwise the id is given as a stack of at least 1.
                        // Bust grants give nothing.
                        var car = EventItems.CarForKey(g.ItemId);
                        if (car != null && !p.Cars.Exists(c => c.VehicleIndex == car.Index) && p.Cars.Count < 40)
                            p.Cars.Add(new OwnedCar { VehicleIndex = car.Index, Color = 0,
                                Grade = Mathf.Max(0, g.Etc - 1) }); // etc N is grade N-1
                        else ItemPeriods.GiveTimed(p, g.ItemId, Mathf.Max(1, g.Count), g.Days * 24);
                        break;
                }
        }

        public static bool Take(PlayerProfile p, string id, int n = 1)
        {
            if (p == null || string.IsNullOrEmpty(id) || p.Count(id) < n) return false;
            p.Give(id, -n);
            return true;
        }

        /// <summary>
        /// Rolls over at midnight UTC, not local midnight.
        /// </summary>
        public static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

        /// <summary>One chat line per item won.</summary>
        public static void Log(List<RewardGrant> grants)
        {
            // Bust grants write no chat line.
            foreach (var g in grants)
                if (g.Kind != GrantKind.Bust)
                    ChatBox.System("Obtained " + EventItems.Describe(g) + ".");
        }

        /// <summary>The profile's event state, created and normalized on demand.</summary>
        public static EventState State(PlayerProfile p)
        {
            // With no profile, a fresh detached state comes back, and changes to it are kept
            // nowhere.
            if (p == null) return new EventState();
            p.Events ??= new EventState();
            // Normalized on every call, so callers never see null lists or wrong-length arrays.
            p.Events.Normalize();
            return p.Events;
        }

        public static System.Random Rng = new System.Random();
    }
}
