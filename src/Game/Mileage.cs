using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game {
    /// <summary>
    /// Shop price/mileage logic.
    /// </summary>
    public static class Mileage {
        public const int PerMito = 100;
        public const int Rate = 10;

        static PlayerProfile P => PlayerProfile.Current;

        /// <summary>Cost in mileage for an item priced at `mito` Mito.</summary>
        public static long Price(long mito) {
            // Mito is divided by 100, rounded up and multiplied by 10, with a floor of 10. For
            // example, 1250 Mito gives 12.5, rounded up to 13, so the cost is 130. Zero or a
            // negative price costs 10.
            return Math.Max(10, (long)Math.Ceiling(mito / (double)Rate / Rate) * Rate);
        }

        /// <summary>Earned by spending Mito in the solo tools.</summary>
        public static void Earn(long mitoSpent) {
            // Online play never earns here. Integer division drops the remainder: spending 250
            // Mito earns 2.
            if (Net.OnlineSession.Active || P == null || mitoSpent <= 0) return;
            P.Mileage += mitoSpent / PerMito;
            P.Save();
        }

        /// <summary>Buys with Mileage: no Mito is charged. Offline the grant happens
        /// here; logged in, the SERVER grants and deducts (plus the date period).</summary>
        public static void Buy(ShopProduct product, int carSlot, Action<bool> done) {
            if (P == null || product == null) { done?.Invoke(false); return; }
            var cost = product.MileagePrice;
            // This check also runs before an online request, so a short balance never reaches the
            // server.
            if (P.Mileage < cost) {
                UiPopup.Message("You do not have enough mileage.");
                done?.Invoke(false);
                return;
            }

            // The online branch never changes Mileage locally. The server's reply decides the
            // outcome.
            if (Net.OnlineSession.Active) {
                Social.SocialNet.Request("shop.mileage",
                    new Dictionary<string, object> { ["slot"] = carSlot, ["item"] = product.Ref() },
                    r => {
                        var ok = Net.MiniJson.B(r, "ok");
                        if (!ok) UiPopup.Message(Social.SocialNet.Err(r));
                        else ShopLog.Add("buy", product.Name, cost, "mileage", "");
                        done?.Invoke(ok);
                    });
                return;
            }

            // An out-of-range slot leaves no car. A part then fails, and a paint is still bagged
            // but not applied.
            var car = carSlot >= 0 && carSlot < P.Cars.Count ? P.Cars[carSlot] : null;
            if (product.Part != null) {
                // If there is no car or the grant is refused, the purchase stops before anything
                // is deducted.
                if (car == null || !ShopPeriods.Grant(car, product.Part, product.Period.Days, ItemUse.Now)) {
                    UiPopup.Message("already owned");
                    done?.Invoke(false);
                    return;
                }
            }
            else {
                P.AddItem(product.Paint.UniqueId, 1);
                if (car != null) car.PaintItem = product.Paint.UniqueId;
            }
            // Mileage is deducted only after the grant succeeds, so a failed purchase never costs
            // points.
            P.Mileage -= cost;
            P.Save();
            ShopLog.Add("buy", product.Name, cost, "mileage", "");
            done?.Invoke(true);
        }
    }

    /// <summary>Buy history log of the current save slot, newest first.</summary>
    [Serializable]
    public sealed class ShopLog {
        [Serializable]
        public sealed class Entry {
            public string Kind, Item, Currency, Other;
            /// <summary>
            /// At is in Unix milliseconds, UTC.
            /// </summary>
            public long Price, At;
        }

        public string Driver;
        public List<Entry> Entries = new List<Entry>();

        static ShopLog current;
        static string currentPath;

        /// <summary>
        /// The log sits next to the save file, one file per save slot. It falls back to
        /// persistentDataPath when the save path has no directory.
        /// </summary>
        static string PathFor() {
            return Path.Combine(Path.GetDirectoryName(PlayerProfile.SavePath) ?? Application.persistentDataPath,
                $"shops_{PlayerProfile.Slot}.json");
        }

        public static ShopLog Current {
            get {
                var path = PathFor();
                // The cached log is reused only for the same file and the same driver name.
                if (current != null && currentPath == path && current.Driver == PlayerProfile.Current?.Name) return current;
                current = null;
                try {
                    if (File.Exists(path)) current = JsonUtility.FromJson<ShopLog>(File.ReadAllText(path));
                }
                catch (Exception e) {
                    Debug.LogWarning("shop log: " + e.Message);
                }
                // An unreadable file, or one written for another driver, is replaced by an empty
                // log. It is overwritten on the next Add.
                if (current == null || current.Driver != PlayerProfile.Current?.Name) {
                    current = new ShopLog { Driver = PlayerProfile.Current?.Name };
                }
                // Add writes to this same path.
                currentPath = path;
                return current;
            }
        }

        public static void Add(string kind, string item, long price, string currency = "mito", string other = "") {
            // History is kept only offline with a loaded profile. Otherwise the call does nothing.
            if (Net.OnlineSession.Active || PlayerProfile.Current == null) return;
            var log = Current;
            log.Entries.Insert(0, new Entry {
                Kind = kind, Item = item, Price = price, Currency = currency, Other = other,
                At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            // Only the 200 newest entries are kept, because each new entry is inserted at the
            // front.
            if (log.Entries.Count > 200) log.Entries.RemoveRange(200, log.Entries.Count - 200);
            Save(log);
        }

        /// <summary>
        /// A renamed driver keeps the slot's log: read under the old name (call it before the
        /// profile takes the new one), it is written under the new name, so Current doesn't take
        /// the driver for another and the next Add doesn't overwrite the rows.
        /// </summary>
        public static void Rename(string name) {
            var log = Current;
            log.Driver = name;
            Save(log);
        }

        static void Save(ShopLog log) {
            try { File.WriteAllText(currentPath, JsonUtility.ToJson(log)); }
            catch (Exception e) { Debug.LogWarning("shop log save: " + e.Message); }
        }
    }
}
