/*
 * Fetches another driver's worn custom parts from the server into the shared Last list and shows
 * them as a buy list. Open checks the server switch and then calls Load. Load clears Last and
 * fills it from the "pshop.list" answer, and Show runs only when Load succeeds. Show gives parts
 * that don't fit or are already owned one info row each, and gives every other part one buy row
 * per rental period. A buy row is enabled only when the player's Mito covers that period's price,
 * and buying goes through ShopPeriods.Buy for the current car.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game.Services
{
    /// <summary>
    /// Another driver's custom parts on sale: lists the parts a driver wears and lets the player buy them
    /// for the current car at the custom shop's period prices.
    /// </summary>
    public static class PersonalShop
    {
        public sealed class Goods
        {
            public int Item;
            public bool Fits;
            public bool Owned;
            public string Slot = "";
            /// <summary>
            /// Each entry pairs a rental length in days with its Mito price; Show labels a length
            /// of 0 days as unlimited.
            /// </summary>
            public readonly List<(int Days, long Price)> Periods = new();
        }

        /// <summary>
        /// Shared by Load and Show. Load clears it before asking the server, so after a refused
        /// request it stays empty.
        /// </summary>
        public static readonly List<Goods> Last = new();
        public static string LastName { get; private set; } = "";

        /// <summary>
        /// Opens the goods of driver `driver`, unless the feature is switched off on the server.
        /// </summary>
        public static void Open(string driver)
        {
            if (!ServerSwitches.PersonalShop)
            {
                UiPopup.Message(MissionText.Get("10745")); // PID_STR_CLOSEMODE
                return;
            }
            Load(driver, ok => { if (ok) Show(); });
        }

        /// <summary>Loads the goods of driver `driver` from the server.</summary>
        public static void Load(string driver, Action<bool> done)
        {
            Last.Clear();
            LastName = driver ?? "";
            // Offline, done gets true with an empty list, so Show displays only the "wears no
            // custom parts" row.
            if (!ServicesNet.Online) { done?.Invoke(true); return; }
            ServicesNet.Request("pshop.list", new Dictionary<string, object> { ["name"] = driver ?? "" }, resp =>
            {
                if (resp == null || !MiniJson.B(resp, "ok"))
                {
                    UiPopup.Message(ServicesNet.Text(resp, "The server refused that."));
                    done?.Invoke(false);
                    return;
                }
                // The name from the server's answer replaces the requested one, falling back to
                // driver when the answer has none.
                LastName = MiniJson.S(resp, "name", driver);
                // Entries that are not dictionaries are skipped, and a missing goods list yields
                // no goods.
                foreach (var it in (MiniJson.L(resp, "goods") ?? new List<object>()).OfType<Dictionary<string, object>>())
                {
                    var g = new Goods
                    {
                        Item = MiniJson.I(it, "item"), Slot = MiniJson.S(it, "slot", ""),
                        Fits = MiniJson.B(it, "fits"), Owned = MiniJson.B(it, "owned"),
                    };
                    foreach (var p in (MiniJson.L(it, "periods") ?? new List<object>()).OfType<Dictionary<string, object>>())
                        g.Periods.Add((MiniJson.I(p, "days"), (long)MiniJson.N(p, "price")));
                    Last.Add(g);
                }
                done?.Invoke(true);
            });
        }

        static void Show()
        {
            var me = PlayerProfile.Current;
            var rows = new List<ListWindow.Row>();
            foreach (var g in Last)
            {
                var part = PartsCatalog.Get(g.Item);
                string name = part?.Name ?? $"custom part {g.Item}";
                if (!g.Fits) { rows.Add(new ListWindow.Row(name, "Doesn't fit your car.")); continue; }
                if (g.Owned) { rows.Add(new ListWindow.Row(name, "Owned")); continue; }
                foreach (var p in g.Periods)
                {
                    // The Buy callback below captures days, and price also decides whether this
                    // row's button is enabled.
                    int days = p.Days;
                    long price = p.Price;
                    string cap = days == 0 ? ItemCatalog.Text("10288", "Unlimited") : ItemCatalog.Text("10280", "%d D", days);
                    rows.Add(new ListWindow.Row(name + "  (" + cap + ")",
                        string.Format("{0:N0} Mito", price), "Buy",
                        () =>
                        {
                            // Clicking does nothing when the part is not in the catalog or there
                            // is no profile.
                            if (part == null || me == null) return;
                            ShopPeriods.Buy(me.CurrentCar, part, days, r =>
                            {
                                // On a failed buy the list stays open; on success it closes before
                                // the popup appears.
                                if (!r.Ok) return;
                                ListWindow.CloseOpen();
                                UiPopup.Message(part.Name + ": bought for your car.");
                            });
                        }, me != null && me.Mito >= price));
                }
            }
            if (rows.Count == 0) rows.Add(new ListWindow.Row(LastName + " wears no custom parts."));
            ListWindow.Show(LastName + "'s goods", rows,
                string.Format("Mito {0:N0}   Bought for your current car at the custom shop's prices.", me?.Mito ?? 0), null,
                620, 520, true);
        }
    }
}
