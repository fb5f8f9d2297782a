/*
 * Runs what the inventory's item menu does once a row is chosen: use, fit, paint, sell or discard.
 * Use sorts a bag entry by kind, then by id. Unless the call is quiet, it asks for confirmation in
 * a popup. The state change then runs inside Progress.Op: the first lambda edits the current
 * profile and returns a Result, and the second plays sounds, refreshes the inventory and quick
 * slots and reports to the caller's done action. Drinks add timed ItemBuff entries to the profile,
 * which Active prunes on every read and the EXP, Mito and drop bonus queries consult. Event items
 * are opened through a module found by reflection at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DriftCity.Game.Services;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The "use it" behaviour of the inventory's item menu: drinks, repair kits, fuel and the
    /// temporary booster, Mito cheques, paints, and selling.
    ///
    /// A drink gives a one-hour buff (EXP, Mito or double item drops); the same buff kind cannot
    /// be stacked while it runs.
    /// </summary>
    public static class ItemUse
    {
        /// <summary>
        /// Returned by ExpBonus while an "exp" buff runs, and shown in Describe's drink text.
        /// </summary>
        public const int ExpDrinkPct = 30;             // +30% EXP
        /// <summary>
        /// Returned by MitoBonus while a "mito" buff runs, and shown in Describe's drink text.
        /// </summary>
        public const int MitoDrinkPct = 50;             // +50% Mito
        /// <summary>
        /// Buff lifetime in milliseconds, 60 × 60 × 1000 = 3,600,000, which Consume adds to Now;
        /// the L suffixes make the whole product a long.
        /// </summary>
        public const long DrinkMs = 60L * 60L * 1000L;          // 1 hour

        /// <summary>
        /// Read fresh on every access, so lambdas that Progress.Op runs later see whatever profile
        /// is current at that moment.
        /// </summary>
        private static PlayerProfile P
        {
            get { return PlayerProfile.Current; }
        }

        /// <summary>
        /// Builds the argument dictionary passed to Progress.Op from name/value tuples;
        /// ToDictionary throws if a name repeats, so each name may appear once.
        /// </summary>
        private static Dictionary<string, object> D(params(string, object)[] kv)
        {
            return kv.ToDictionary(x => x.Item1, x => x.Item2);
        }

        // ------------------------------------------------------------------ clock

        public static long Now
        {
            // Unix milliseconds in UTC, the same unit as ItemBuff.Until, so buff expiry and time
            // left are plain comparisons and subtractions.
            get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        }

        /// <summary>Buff kinds each drink grants.</summary>
        public static readonly Dictionary<string, string[]> Drinks = new Dictionary<string, string[]>
        {
            { "i_d_drk_01", new[] { "exp" } },
            { "i_d_drk_02", new[] { "mito" } },
            { "i_d_drk_03", new[] { "drop" } },
            { "3ddrink",    new[] { "exp", "mito", "drop" } },
            { "i_package_02",    new[] { "exp", "mito", "drop" } }
        };

        /// <summary>
        /// Items that act at once and leave no buff; the value is the effect name that ApplyEffect
        /// switches on.
        /// </summary>
        private static readonly Dictionary<string, string> Instant = new Dictionary<string, string>
        {
            // effects: repair | boost | fuel  (boost refills the booster gauge)
            { "i_d_repair01", "repair" },
            { "mitron_oil", "boost" }, { "mitron_oil2", "boost" }, { "mitron_oil3", "boost" },
            // Mittron fuel canisters
            { "i_n_00004", "fuel" }, { "i_n_00005", "fuel" }, { "i_n_00006", "fuel" }
        };

        /// <summary>Mito paid per item when sold to the shop counter.</summary>
        private static readonly Dictionary<string, int> CounterSell = new Dictionary<string, int>
        {
            { "i_n_00003", 2500 }, { "i_n_00003_plus", 5000 }, { "i_n_00003_deluxe", 10000 },
            { "i_n_Seed_N", 5000 }, { "i_n_Seed_S", 20000 }, { "i_n_Seed_H", 60000 },
            { "user_create_kit1", 1500 }, { "user_create_kit2", 3000 }, { "user_create_kit3", 6000 }
        };

        /// <summary>Base sell price of a performance part, by grade.</summary>
        private static readonly int[] PartSell = { 8000, 32000, 120000, 300000 };

        /// <summary>Mito cheques: "i_d_m_&lt;n&gt;k", "...m" or "...g" pay n thousand, million or
        /// billion Mito.</summary>
        public static long ChequeValue(string id)
        {
            // Null becomes an empty string, which fails the match; the pattern is anchored at both
            // ends, so "i_d_m_5k" matches but "i_d_m_5kx" does not.
            var m = Regex.Match(id ?? "", @"^i_d_m_(\d+)(k|m|g)$");
            // 0 means "not a cheque", which Describe, QuickUsable, Use and Consume test with > 0.
            if (!m.Success) return 0;
            // long.Parse throws OverflowException when the digit run is longer than a long can
            // hold.
            long n = long.Parse(m.Groups[1].Value);
            // Example: "i_d_m_25m" gives n = 25 and a multiplier of 1,000,000, so 25,000,000 Mito;
            // the regex only lets g reach the last branch.
            return n * (m.Groups[2].Value == "k" ? 1000L
                       : m.Groups[2].Value == "m" ? 1000000L : 1000000000L);
        }

        /// <summary>Event items (lucky bags, lotto and gacha tickets, coupons, gift boxes): the events
        /// module decides when present, otherwise the id does.</summary>
        public static bool IsEventItem(string id)
        {
            // Null and empty ids return before the reflection lookup.
            if (string.IsNullOrEmpty(id)) return false;
            // Asks the events module's IsBag; EventApi returns null when no module type with that
            // method is loaded.
            object isBag = EventApi("IsBag", id);
            // Only a bool result decides; any other non-null return falls through to the id rules
            // below.
            if (isBag is bool) return (bool)isBag;
            // Fallback by id prefix, by substring, or by the one exact parts-box id.
            return id.StartsWith("lotto_") || id.StartsWith("gacha_") || id.StartsWith("coupon_")
                || id.StartsWith("event_") || id.StartsWith("sumfest_eventbox") || id.StartsWith("i_sp_giftbox")
                || id.Contains("luckybag") || id.Contains("tokenbook") || id == "i_d_partsbox";
        }

        /// <summary>What using an item does — null when it isn't usable as-is.</summary>
        public static string Describe(string id)
        {
            // A null result here also makes the stack row fail Usable.
            if (string.IsNullOrEmpty(id)) return null;
            string[] kinds;
            // The first matching group wins, in order: drinks, special drinks, cheques, instant
            // items, crafting items, event items. For "3ddrink" this gives "+30% EXP, +50% Mito,
            // double item drops for an hour (not on quests)".
            if (Drinks.TryGetValue(id, out kinds))
                return string.Join(", ", kinds.Select(k => k == "exp" ? $"+{ExpDrinkPct}% EXP"
                    : k == "mito" ? $"+{MitoDrinkPct}% Mito" : "double item drops"))
                    + " for an hour (not on quests)";
            if (SpecialDrink.Is(id)) return SpecialDrink.Describe(id);
            long cheque = ChequeValue(id);
            if (cheque > 0) return $"Use it to receive {cheque:N0} Mito.";
            string instantKind;
            if (Instant.TryGetValue(id, out instantKind))
                return instantKind == "repair" ? "Repairs your car on the spot." : instantKind == "fuel"
                    ? $"Adds {MittronFuel.ItemLitres(id)} litres of Mittron fuel." : "Fills your booster gauge.";
            // A non-null crafting text both describes the item and marks it usable.
            string craftUse = Crafting.UseText(id);
            if (craftUse != null) return craftUse;
            if (IsEventItem(id)) return "Right-click to open it.";
            // Null tells Usable and callers that Use has nothing to do with this id.
            return null;
        }

        /// <summary>The rows whose context menus display Use.
        /// Sell, Discard and Send to Warehouse remain independent of
        /// Use and of one another.</summary>
        public static bool Usable(BagEntry e)
        {
            // Parts and licences always show Use. Shop rows show it only when their ItemId matches
            // a known paint. Stack rows show it when Describe finds an effect, when they are set
            // parts, or for the two restore ids, which Use sends to the restore window.
            return e != null && (e.Kind == BagKind.Part || e.Kind == BagKind.Licence
                || (e.Kind == BagKind.Shop && ShopData.Paints.Any(x => x.UniqueId == e.ItemId))
                || (e.Kind == BagKind.Stack && (Describe(e.Id) != null
                    || SetParts.Is(e.Id) || e.Id == "i_d_set_ch01" || e.Id == "i_d_set_ch02")));
        }
        /// <summary>
        /// Narrower than Usable: only stack items Use can handle directly, namely drinks, special
        /// drinks, instant items, cheques and ids starting with "i_bacchus_"; crafting and event
        /// items are left out.
        /// </summary>
        public static bool QuickUsable(BagEntry e)
        {
            return e != null && e.Kind == BagKind.Stack && (Drinks.ContainsKey(e.Id) || SpecialDrink.Is(e.Id)
                || Instant.ContainsKey(e.Id) || ChequeValue(e.Id) > 0 || e.Id.StartsWith("i_bacchus_"));
        }

        /// <summary>Selling prices come from the counter's sell table and from a part's grade and
        /// enhancement.</summary>
        public static long SellPrice(BagEntry e)
        {
            // Null rows are worth 0.
            if (e == null) return 0;
            if (e.Kind == BagKind.Stack)
            {
                int each;
                // Per-item counter price times the whole row count; ids missing from CounterSell
                // are worth 0.
                return CounterSell.TryGetValue(e.Id, out each) ? (long)each * e.Count : 0;
            }
            // The grade is clamped to 0–3 to pick the base price, and each enhancement level adds
            // 10%. Example: grade 1 with Enhance 5 gives 32000 × 1.5 = 48,000; grade 7 is priced
            // as grade 3.
            if (e.Kind == BagKind.Part && e.Part != null)
                return (long)Mathf.Floor(PartSell[Mathf.Clamp(e.Part.Grade, 0, 3)]
                    * (1f + 0.1f * e.Part.Enhance));
            return 0;      // licences and paints aren't resold to the shop
        }

        /// <summary>Mito returned for one item, independent of the size of a bulk sale.</summary>
        public static long UnitSellPrice(BagEntry e)
        {
            // Non-stack rows are single items, so their unit price is SellPrice itself; null also
            // goes there and returns 0.
            if (e == null || e.Kind != BagKind.Stack) return SellPrice(e);
            int each;
            // A single item's counter price, unlike SellPrice, which multiplies by the row count.
            return CounterSell.TryGetValue(e.Id, out each) ? each : 0;
        }

        /// <summary>Whether a row can be traded.
        /// Licences and unconsumed timed items cannot.</summary>
        public static bool Tradeable(BagEntry e)
        {
            // A timed row becomes tradeable again once it has expired.
            return e != null && e.Kind != BagKind.Licence && (!ItemPeriods.IsTimed(e) || ItemPeriods.IsExpired(e));
        }

        // ------------------------------------------------------------------ buffs

        /// <summary>Active buffs, expired ones dropped.</summary>
        public static List<ItemBuff> Active(PlayerProfile p)
        {
            // A null profile gets a new empty list, so callers need no null checks; nothing keeps
            // that list.
            if (p == null) return new List<ItemBuff>();
            // Creating the list on the profile lets the buffs Consume appends to the returned list
            // persist.
            if (p.Buffs == null) p.Buffs = new List<ItemBuff>();
            long now = Now;
            // Prunes the profile's own list in place; a buff whose Until equals now already counts
            // as expired. The live list is returned, and Consume adds to it directly.
            p.Buffs.RemoveAll(b => b == null || b.Until <= now);
            return p.Buffs;
        }

        /// <summary>
        /// Goes through Active, so expired buffs are removed before the kind is matched.
        /// </summary>
        public static bool HasBuff(PlayerProfile p, string kind)
        {
            return Active(p).Any(b => b.Id == kind);
        }

        /// <summary>Quests pay no item bonus.</summary>
        public static int ExpBonus(PlayerProfile p, string kind)
        {
            // kind is the reward source, and only "quest" is excluded; the result is 30 or 0.
            return kind != "quest" && HasBuff(p, "exp") ? ExpDrinkPct : 0;
        }

        public static int MitoBonus(PlayerProfile p, string kind)
        {
            // Same rule for Mito: 50 or 0, and 0 for quests.
            return kind != "quest" && HasBuff(p, "mito") ? MitoDrinkPct : 0;
        }

        public static bool DoubleDrops(PlayerProfile p)
        {
            // Unlike EXP and Mito, takes no source, so quests get no exclusion here.
            return HasBuff(p, "drop");
        }

        /// <summary>Drink tooltip text: "Active: 42:10 left" or null.</summary>
        public static string BuffLine(string id)
        {
            string[] kinds;
            // Only drinks in the Drinks table have a countdown; special drinks and other ids
            // return null.
            if (!Drinks.TryGetValue(id ?? "", out kinds)) return null;
            // For a multi-buff drink, the matching buff that runs longest is shown. A buff of the
            // same kind gained from another drink also matches.
            ItemBuff b = Active(P).Where(x => kinds.Contains(x.Id)).OrderByDescending(x => x.Until).FirstOrDefault();
            if (b == null) return null;
            // Example: 2,530,000 ms left is 42 minutes 10 seconds, giving "Active: 42:10 left".
            TimeSpan left = TimeSpan.FromMilliseconds(b.Until - Now);
            // TotalMinutes is not capped at 59, so more than an hour left shows as 60 or more
            // minutes.
            return $"Active: {(int)left.TotalMinutes}:{left.Seconds:00} left";
        }

        // ------------------------------------------------------------------ use

        public static void Use(BagEntry e, bool quiet = false, Action<bool> done = null, int carSlot = -1)
        {
            // done is optional; when given it gets false if there is no entry or no profile.
            if (e == null || P == null) { if (done != null) done(false); return; }
            if (carSlot < 0) carSlot = P.CurrentCar;     // fit the car whose window is open
            // Parts, paints and licences hand done on to their own handler; everything after works
            // on stack ids.
            switch (e.Kind)
            {
                case BagKind.Part:    Equip(e.Part, carSlot, done); return;
                case BagKind.Shop:    ApplyPaint(e, carSlot, quiet, done); return;
                case BagKind.Licence: LicenceInfo.Mount(e.LicenceId, done); return;
            }
            string id = e.Id;
            // The rename item is not consumed here; opening the rename window reports false.
            if (id == "i_changenick") { DriverRename.Open(); if (done != null) done(false); return; }
            // Runs after the part, paint and licence branches, so only stack ids reach this expiry
            // check.
            if (ItemPeriods.IsExpired(e))
            {
                Refuse(ItemCatalog.Text("10454", "This item has already expired.",Array.Empty<object>()), quiet);
                if (done != null) done(false);
                return;
            }
            // Set parts go to the chosen car slot, which may differ from the current car.
            if (SetParts.Is(id)) { SetParts.Fit(carSlot, id, done); return; }
            if (id == "i_d_set_ch01" || id == "i_d_set_ch02")
            {
                // Nothing is consumed here; the restore window makes the choice, so done gets
                // false.
                InventoryWindow.ShowRestore(id);                  // pick what to restore — nothing auto
                if (done != null) done(false);
                return;
            }
            
            // Quiet uses skip the Undercity check and continue.
            if (UndercityStage.Active && !quiet)
            {
                Refuse(ItemCatalog.Text("11478", "This item cannot be used in Undercity. Please move to the city and make the request again.",Array.Empty<object>()),quiet);
                if (done != null) done(false);
                return;
            }
            // Crafting items are used through WorkshopMenus.UseItem. A quiet use acts without
            // asking and reports true.
            string crUse = Crafting.UseText(id);
            if (crUse != null)
            {
                if (quiet) { WorkshopMenus.UseItem(id); if (done != null) done(true); }
                else UiPopup.Show($"{e.Name}  x{P.Count(id)}\n{crUse}\nUse it now?", b =>
                {
                    // The popup callback receives the id of the pressed button, and only the yes
                    // id uses the item.
                    if (b == "ID_POPUP_YES") WorkshopMenus.UseItem(id);
                    if (done != null) done(b == "ID_POPUP_YES");
                }, "ID_POPUP_YES", "ID_POPUP_NO");
                return;
            }
            // Special drinks handle their own consumption; the callback only refreshes the UI and
            // passes the result on.
            if (SpecialDrink.Is(id))
            {
                SpecialDrink.Use(id, ok =>
                {
                    InventoryWindow.RefreshIfOpen();
                    QuickSlots.Refresh();
                    if (done != null) done(ok);
                });
                return;
            }
            // Event items are opened by the events module, not consumed here.
            if (IsEventItem(id)) { OpenEventItem(id, done); return; }
            // Consume can only handle drinks, instant items and cheques, so anything else is
            // refused here.
            if (!Drinks.ContainsKey(id) && !Instant.ContainsKey(id) && ChequeValue(id) <= 0)
            {
                Refuse(ItemCatalog.Text("11100", "You cannot use this item at this time.",Array.Empty<object>()),quiet);
                if (done != null) done(false);
                return;
            }
            // A quiet use skips the confirmation popup.
            if (quiet) { Consume(id, done); return; }
            // The prompt shows the item name, the count held and the Describe text.
            UiPopup.Show($"{e.Name}  x{P.Count(id)}\n{Describe(id)}\nUse it now?", b =>
            {
                // Any answer other than yes reports false without consuming.
                if (b == "ID_POPUP_YES") Consume(id, done); else if (done != null) done(false);
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>A use that can't happen, reported in chat when quiet and in a popup otherwise.</summary>
        private static void Refuse(string text, bool quiet)
        {
            // quiet sends the text to the chat box; otherwise a popup shows it.
            if (quiet) ChatBox.System(text); else UiPopup.Message(text);
        }

        /// <summary>
        /// Both lambdas capture effect and mito, so the result handler reuses what the change
        /// function found. The change function checks the count, applies the buff or credit, and
        /// removes one item. The handler shows the effect only on success, but refreshes the UI
        /// either way.
        /// </summary>
        private static void Consume(string id, Action<bool> done)
        {
            // The slot is only sent as an op argument; the effect later applies to whatever car
            // GameFlow holds.
            int slot = P.CurrentCar;
            string effect = null;     // captured so the success handler can speak
            long mito = 0;
            Progress.Op("item.use", D(("id", id), ("slot", slot)), () =>
            {
                // The count is checked again inside the op, because it can change between the
                // popup and the answer.
                if (P.Count(id) <= 0) return new Progress.Result { Error = "You don't have that." };
                string[] group;
                if (Drinks.TryGetValue(id, out group))
                {
                    var active = Active(P);
                    // The drink is refused if any one of its buff kinds is running, so a drink
                    // with three kinds cannot add the two that are free.
                    if (group.Any(k => active.Any(b => b.Id == k))) return new Progress.Result { Error = ItemCatalog.Text("11059", "Having too much Special Drink will cause serious health problem. Please wait until the effect wears off.",Array.Empty<object>()) };
                    // Every kind from one drink gets the same expiry, Now + one hour.
                    foreach (var kind in group) active.Add(new ItemBuff { Id = kind, Until = Now + DrinkMs });
                    effect = "drink";
                }
                else if (ChequeValue(id) > 0)
                {
                    mito = ChequeValue(id);
                    // The cheque is credited inside the op, and Result.Mito reports the amount.
                    P.Mito += mito;
                    effect = "mito";
                }
                else { string ik; effect = Instant.TryGetValue(id, out ik) ? ik : null; }
                // Exactly one item is taken per use, whichever branch ran.
                P.Give(id, -1);
                return new Progress.Result { Ok = true, Mito = mito };
            }, r =>
            {
                if (r.Ok)
                {
                    // When effect is still null, it is worked out from the id in the same order as
                    // above.
                    if (effect == null) { string ik; effect = Drinks.ContainsKey(id) ? "drink"
                        : ChequeValue(id) > 0 ? "mito" : Instant.TryGetValue(id, out ik) ? ik : null; }
                    // The visible effect runs only after a successful op.
                    ApplyEffect(id, effect);
                }
                // Refreshed on failure too, so the windows show the real counts.
                InventoryWindow.RefreshIfOpen();
                QuickSlots.Refresh();
                if (done != null) done(r.Ok);
            });
        }

        /// <summary>
        /// Applies the visible side of a use to the live car and posts a chat line; the profile
        /// changes are already made in Consume.
        /// </summary>
        private static void ApplyEffect(string id, string effect)
        {
            GameFlow gf = GameFlow.Instance;
            // Unity's bool test on objects is false for destroyed objects, so car is null when
            // there is no live GameFlow.
            DriftCar car = gf ? gf.PlayerCar : null;
            // The item's display name for the chat line.
            string itemName = ItemCatalog.Name(new BagEntry { Kind = BagKind.Stack, Id = id });
            switch (effect)
            {
                case "repair":
                    { CarEffects effects = car ? car.GetComponentInChildren<CarEffects>() : null;
                    // Unity's implicit bool skips the reset when the car has no CarEffects child.
                    if (effects) effects.Damage01 = 0f;
                    // The second argument is true only for the id "i_d_repair02".
                    GameEffects.RepairGirl(car, id == "i_d_repair02"); break; }
                case "fuel":     MittronFuel.Add(MittronFuel.ItemLitres(id)); AudioLibrary.PlaySfx("sfx/SID_CHARGINGSTATION_FINISH", 1f); break;
                // The gauge is set to 1 only when a car exists; the sound plays either way.
                case "boost":    if (car) car.BoostGauge = 1f; AudioLibrary.PlaySfx("sfx/SID_TURBO_USE", 1f); break;
                // Drinks, cheques and a null effect land here and play the install sound.
                default:         AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL", 1f); break;
            }
            // Example: cheque "i_d_m_5k" posts "Used <name>. Mito +5,000"; drinks append their
            // Describe text in brackets.
            ChatBox.System("Used " + itemName + "." + (effect == "mito" ? $" Mito +{ChequeValue(id):N0}"
                : effect == "drink" ? " (" + Describe(id) + ")" : ""));
            // Refreshes the HUD so new Mito or fuel shows at once.
            if (gf) gf.RefreshHud();
        }

        /// <summary>Fit a part to the slot of its type on <paramref name="carSlot"/>: it comes off any
        /// other car first, and whatever was there stays in the bag.</summary>
        public static void Equip(PerfPart part, int carSlot, Action<bool> done = null)
        {
            // A slot outside P.Cars is rejected before any message.
            if (part == null || P == null || carSlot < 0 || carSlot >= P.Cars.Count)
            { if (done != null) done(false); return; }
            if (ItemPeriods.Expired(part.Until))
            {
                // An expired part shows a message, then ItemPeriods.Check(true) runs before the
                // refusal.
                UiPopup.Message(ItemCatalog.Text("10454","This item has already expired."), null);
                ItemPeriods.Check(true); if (done != null) done(false); return;
            }
            // A non-null refusal string from RentalCars blocks the upgrade.
            string refuse = RentalCars.UpgradeRefusal(P.Cars[carSlot]);
            if (refuse != null) { UiPopup.Message(refuse); if (done != null) done(false); return; }
            SetPartRow sp = SetParts.Of(part);
            // Set parts use their set row's level requirement.
            if (sp != null && P.Level < sp.Level)
            { UiPopup.Message(ItemCatalog.Text("10451","Your level is not high enough to equip this item.")); if (done != null) done(false); return; }
            // Other parts below grade 3 use PerfRules.ReqLevel by grade; grade 3 and above get no
            // level check here.
            if (sp == null && part.Grade < 3 && P.Level < PerfRules.ReqLevel[part.Grade])
            { UiPopup.Message(ItemCatalog.Text("10451","Your level is not high enough to equip this item.")); if (done != null) done(false); return; }
            // Only the current car is blocked during a mission, and no message is shown; other
            // slots stay editable.
            if (carSlot == P.CurrentCar && GameFlow.BlockedByMission()) { if (done != null) done(false); return; }
            // Copied into locals so the op lambdas don't depend on the part object.
            int uid = part.Uid, type = part.Type;
            Progress.Op("perf.fit", D(("slot", carSlot), ("type", type), ("uid", uid)), () =>
            {
                // Checks again that the part is still owned, since it may be sold or discarded
                // before the op runs.
                if (!P.PerfParts.Exists(x => x.Uid == uid)) return new Progress.Result { Error = "No such part." };
                // Clearing this uid from every slot of every car keeps a part fitted in one place
                // at most. Example: a part on car 0, type 2, fitted to car 1 leaves car 0's slot
                // at -1.
                foreach (var c in P.Cars)
                    for (int t = 0; t < c.PerfSlots.Length; t++)
                        if (c.PerfSlots[t] == uid) c.PerfSlots[t] = -1;     // off any other car first
                // type indexes the slot directly; -1 marks an empty slot, and overwriting only
                // unlinks the previous part.
                P.Cars[carSlot].PerfSlots[type] = uid;
                return new Progress.Result { Ok = true };
            }, r =>
            {
                if (r.Ok)
                {
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL", 1f);
                    // Recomputes the driven car's stats from its new slots.
                    GameFlow.Instance?.ApplyCarStats();
                }
                InventoryWindow.RefreshIfOpen();
                if (done != null) done(r.Ok);
            });
        }
        public static void Unequip(int carSlot, int type, Action<bool> done = null)
        {
            // type must be 0–3, the range of slots this method accepts.
            if (P == null || carSlot < 0 || carSlot >= P.Cars.Count || type < 0 || type > 3)
            { if (done != null) done(false); return; }
            if (carSlot == P.CurrentCar && GameFlow.BlockedByMission()) { if (done != null) done(false); return; }
            // Reuses the fit operation with uid -1, which empties the slot.
            Progress.Op("perf.fit", D(("slot", carSlot), ("type", type), ("uid", -1)), () =>
            {
                P.Cars[carSlot].PerfSlots[type] = -1;
                return new Progress.Result { Ok = true };
            }, r =>
            {
                if (r.Ok) GameFlow.Instance?.ApplyCarStats();
                InventoryWindow.RefreshIfOpen();
                if (done != null) done(r.Ok);
            });
        }

        /// <summary>Paint is per car: it recolours the car whose window is open.</summary>
        private static void ApplyPaint(BagEntry e, int carSlot, bool quiet, Action<bool> done)
        {
            // A shop row is matched to a paint by its ItemId.
            PaintItem paint = ShopData.Paints.FirstOrDefault(x => x.UniqueId == e.ItemId);
            if (paint == null) { UiPopup.Message(ItemCatalog.Text("10449", "This item is not equippable.",Array.Empty<object>()),null); if (done != null) done(false); return; }
            // The slot is clamped into the car list; with 3 cars, slot 5 paints car 2.
            OwnedCar car = P.Cars[Mathf.Clamp(carSlot, 0, P.Cars.Count - 1)];
            string carName = OriginalMenus.CarName(car);
            // A car already wearing this paint is refused, so nothing is saved or pushed.
            if (car.PaintItem == paint.UniqueId)
            {
                UiPopup.Message($"Your {carName} already wears {paint.Name}.");
                if (done != null) done(false); return;
            }
            // Shared by the quiet and confirmed paths: saves the profile, pushes it when online,
            // and repaints only if the painted car is the current one.
            Action apply = () =>
            {
                car.PaintItem = paint.UniqueId;
                P.Save();
                if (OnlineSession.Active) OnlineSession.Instance.PushProfileUpdate();
                if (P.Cars.IndexOf(car) == P.CurrentCar) GameFlow.Instance?.RepaintCar();
                AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL", 1f);
                InventoryWindow.RefreshIfOpen();
                if (done != null) done(true);
            };
            if (quiet) { apply(); return; }
            // Any answer other than yes reports false and leaves the car as it was.
            UiPopup.Show($"{paint.Name} paint\nApply it to your {carName}?", id => { if (id == "ID_POPUP_YES") apply(); else if (done != null) done(false); },
                "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>Remove items from the bag (sell / discard).</summary>
        public static void Discard(BagEntry e, int count, Action<bool> done = null)
        {
            // Null rows and a missing profile report false.
            if (e == null || P == null) { if (done != null) done(false); return; }
            // Licences and unexpired timed items are refused before the count is clamped.
            string refusal = DiscardRefusal(e);
            if (refusal != null) { UiPopup.Message(refusal); if (done != null) done(false); return; }
            // Parts always count as one; other counts are clamped to 1..Count, so asking for 0 of
            // a stack of 7 removes 1 and asking for 50 removes 7.
            count = e.Kind == BagKind.Part ? 1 : Mathf.Clamp(count, 1, e.Count);
            var args = e.Ref(count);
            // The key is kept so the op can find the row again.
            string key = e.Key;
            Progress.Op("item.discard", args, () =>
            {
                // Looks the row up again by key, since the passed entry may be out of date when
                // the op runs.
                BagEntry now = ItemCatalog.Find(P, key);
                if (now == null || now.Count < count) return new Progress.Result { Error = "You don't have that." };
                Remove(now, count);
                return new Progress.Result { Ok = true };
            }, r => { if (r.Ok) AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP", 1f); QuickSlots.Refresh(); InventoryWindow.RefreshIfOpen(); if (done != null) done(r.Ok); });
        }

        /// <summary>Why a row cannot be discarded, or null.  Licences are surrender-only; a
        /// paid, unconsumed timed item (drink, repair kit, perf part, luxury car) cannot be
        /// discarded at all — its days are the thing you paid for.</summary>
        public static string DiscardRefusal(BagEntry e)
        {
            // Null is not refused here; Discard rejects null before calling this.
            if (e == null) return null;
            if (e.Kind == BagKind.Licence) return ItemCatalog.Text("10456", "This item cannot be discarded.");
            if (ItemPeriods.IsTimed(e) && !ItemPeriods.IsExpired(e))
                return ItemCatalog.Text("10455", "You cannot discard paid-for items that have expiration dates.");
            return null;
        }

        /// <summary>Sell items to the shop for Mito.</summary>
        public static void Sell(BagEntry e, int count, Action<bool> done = null)
        {
            if (e == null || P == null) { if (done != null) done(false); return; }
            // Uses the same count clamp as Discard.
            count = e.Kind == BagKind.Part ? 1 : Mathf.Clamp(count, 1, e.Count);
            // The unit price is taken before the op and captured, so the credit uses this value.
            long unit = UnitSellPrice(e);
            // A price of 0 blocks the sale, which covers licences, paints and stacks missing from
            // CounterSell.
            if (unit <= 0) { UiPopup.Message("This item cannot be sold."); if (done != null) done(false); return; }
            string key = e.Key;
            Progress.Op("item.sell", e.Ref(count), () =>
            {
                BagEntry now = ItemCatalog.Find(P, key);
                if (now == null || now.Count < count) return new Progress.Result { Error = "You don't have that." };
                Remove(now, count);
                // Example: selling 3 of "i_n_00003" at 2,500 each credits 7,500 Mito.
                P.Mito += unit * count;
                return new Progress.Result { Ok = true, Mito = unit * count };
            }, r =>
            {
                if (r.Ok) { AudioLibrary.PlaySfx("sfx/SID_ITEM_SELL", 1f);
                    // The chat line uses the same unit × count as the credit.
                    ChatBox.System($"Sold for {unit * count:N0} Mito."); }
                QuickSlots.Refresh(); InventoryWindow.RefreshIfOpen(); if (done != null) done(r.Ok);
            });
        }

        /// <summary>
        /// Callers have already checked that the row holds at least count items.
        /// </summary>
        private static void Remove(BagEntry e, int count)
        {
            switch (e.Kind)
            {
                // Stacks are reduced through Give with a negative count.
                case BagKind.Stack: P.Give(e.Id, -count); break;
                case BagKind.Shop:
                    InventoryItem si = P.Inventory.Find(x => x.ItemId == e.ItemId);
                    // Takes the first inventory item with this ItemId and removes it once its
                    // count reaches zero or below.
                    if (si != null) { si.Count -= count; if (si.Count <= 0) P.Inventory.Remove(si); }
                    break;
                case BagKind.Part:
                    // Unlinks the part from every car before deleting it, so no slot keeps the uid
                    // of a removed part.
                    foreach (var c in P.Cars)
                        for (int t = 0; t < c.PerfSlots.Length; t++)
                            if (c.PerfSlots[t] == e.Part.Uid) c.PerfSlots[t] = -1;
                    P.PerfParts.RemoveAll(x => x.Uid == e.Part.Uid);
                    break;
            }
        }

        // ------------------------------------------------------------------ event items

        /// <summary>Types that may hold the events module (lucky bags, tickets, coupons, parts boxes),
        /// looked up at runtime.</summary>
        private static readonly string[] EventTypes =
        {
            "DriftCity.Game.LuckyBag", "DriftCity.Game.Events.LuckyBag", "DriftCity.Game.EventItems"
        };

        /// <summary>
        /// Type.GetType with a bare name only searches the calling assembly and mscorlib, so every
        /// loaded assembly is scanned next. The (string, Action&lt;bool&gt;) overload is preferred
        /// over (string), and the first type with either wins. A null return from the method
        /// becomes true, so callers can tell "handled" from "no module", which is null.
        /// </summary>
        private static object EventApi(string method, string id, Action<bool> done = null)
        {
            foreach (string name in EventTypes)
            {
                Type t = Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(name)).FirstOrDefault(x => x != null);
                if (t == null) continue;
                var with = t.GetMethod(method, BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string), typeof(Action<bool>) }, null);
                if (with != null) return with.Invoke(null, new object[] { id, done }) ?? true;
                var solo = t.GetMethod(method, BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string) }, null);
                if (solo != null) return solo.Invoke(null, new object[] { id }) ?? true;
            }
            // Null means no listed type had a matching method.
            return null;
        }

        private static void OpenEventItem(string id, Action<bool> done)
        {
            object settled = null;
            // The wrapped callback refreshes the bag and quick slots before passing the module's
            // result on.
            try { settled = EventApi("Open", id, ok => { InventoryWindow.RefreshIfOpen();
                QuickSlots.Refresh(); if (done != null) done(ok); }); }
            catch (Exception ex) { Debug.LogException(ex); }
            // Any non-null result means the module took over, and done will come through the
            // wrapped callback.
            if (settled != null) return;
            Debug.LogWarning("Inventory: no events module to open " + id + " (expected "
                + "DriftCity.Game.LuckyBag.Open(string, Action<bool>))");
            // With no module, the item stays in the bag, a popup explains why, and done gets
            // false.
            UiPopup.Message(ItemCatalog.Name(new BagEntry { Kind = BagKind.Stack, Id = id })
                + "\nThis item is opened by the event system, which isn't available here yet.");
            if (done != null) done(false);
        }
    }
}
