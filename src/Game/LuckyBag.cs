/*
 * Decides which inventory items are used rather than kept, and sends each to the dialog or action
 * for its type. Items that no branch claims open a six-slot bag window. GetPrize sends a request
 * with OpenOffline as the local handler and keeps up to six grants; the EventAnim clock then fades
 * the slots in one per second. EventAnim and EventTime at the end supply the per-frame clock that
 * this window and the Lotto window share.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using Stash = System.Collections.Generic.Dictionary<string, object>;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Lucky bag window: six item slots filled one by one after the open animation.
    /// Also routes other usable items to their own dialogs.</summary>
    public static class LuckyBag
    {
        public const int Dialog = 4180000;
        /// <summary>
        /// Types in this list count as usable only when their pool exists.
        /// </summary>
        static readonly string[] BoxTypes = { "giftbox", "giftbox_lv", "giftbox_car", "luckybag", "chocolet_item" };
        static readonly string[] TokenTypes = { "day_mission" };

        static PlayerProfile P { get { return PlayerProfile.Current; } }

        static NuiView view;
        static string bagItem;
        static System.Action<bool> onDone;
        static List<DriftCity.Core.RewardGrant> prizes;
        static bool got;

        public static NuiView View { get { return view; } }
        public static bool IsOpen { get { return (bool)view; } }
        public static IReadOnlyList<DriftCity.Core.RewardGrant> LastPrizes { get { return prizes; } }

        /// <summary>True for items the player "uses" rather than keeps.</summary>
        public static bool IsBag(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            string ty = EventItems.Type(itemId);
            // boxes and bags that draw from a pool
            if (System.Array.IndexOf(BoxTypes, ty) >= 0 && EventItems.Pools.Has(EventItems.Pool(itemId))) return true;
            // items that open their own dialogs or just show their description
            if (ty == "lotto" || ty == "coupon" || ty == "event_box_recipe" || ty == "recipe_item" || ty == "deliverybox_item" || ty == "event_autumn") return true;
            // gacha items qualify only with this case-insensitive id prefix.
            if (ty == "gacha" && itemId.StartsWith("gacha_observe_v", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (ty == "gacha_key") return true;                                                            // gacha parts to compound
            // tokens that redeem for something
            if (System.Array.IndexOf(TokenTypes, ty) >= 0 || itemId == "i_n_00096" || itemId == "repeat_token") return true;
            // An item that belongs to a Harvest piece set counts as usable, because it combines.
            return Harvest.PieceSet(itemId) != null;                                                       // a piece combines into its reward
        }

        public static void Open(string itemId, System.Action<bool> done)
        {
            string ty = EventItems.Type(itemId);
            // The player must hold at least one of the item before any route is taken.
            if (P == null || P.Count(itemId) <= 0) { done?.Invoke(false); return; }
            // The branches are tried in order and the first match wins. Routes that only show a
            // page or a message report false at once.
            if (ty == "lotto") { Lotto.Open(itemId, done); return; }
            if (ty == "gacha") { Gacha.OpenSlot(itemId, done); return; }
            if (ty == "gacha_key") { GachaInven.Compound(itemId, done); return; }
            if (ty == "chocolet_item") { HarvestScreens.OpenBasket(itemId, done); return; }
            if (ty == "coupon") { CouponBook.UseCouponItem(itemId); done?.Invoke(false); return; }
            if (System.Array.IndexOf(TokenTypes, ty) >= 0 || itemId == "i_n_00049")
            { TokenBook.Open(0); done?.Invoke(false); return; }
            if (itemId == "i_n_00096" || itemId == "repeat_token")
            { TokenBook.Open(1); done?.Invoke(false); return; }
            if (ty == "event_box_recipe") { Harvest.CraftBox(itemId, done); return; }
            if (ty == "recipe_item") { Harvest.CraftBasket(itemId, done); return; }
            if (ty == "deliverybox_item" || ty == "event_autumn") { DriftCity.UI.UiPopup.Message(EventItems.Desc(itemId)); done?.Invoke(false); return; }   // show the item, don't grant anything
            if (Harvest.PieceSet(itemId) != null) { Harvest.Combine(itemId, done); return; }
            var row = EventItems.Row(itemId);
            // A catalogue Value above the player's level blocks opening, and OpenOffline repeats
            // this check.
            if (row != null && row.Value > P.Level)
                { DriftCity.UI.UiPopup.Message(EventUi.T("10297", "Your current level is not high enough.")); done?.Invoke(false); return; }
            // Only items that no branch above claimed reach the bag window; OpenOffline checks
            // later whether a pool exists.
            Show(itemId, done);
        }

        static void Show(string itemId, System.Action<bool> done)
        {
            var ui = UiManager.Instance;
            if (!ui) { done?.Invoke(false); return; }
            // Close runs first, so the previous callback gets false before this one is stored.
            Close();
            view = ui.Open(Dialog);
            EventArtFallback.Apply(view);
            if (!view) { done?.Invoke(false); return; }
            bagItem = itemId; onDone = done; prizes = null; got = false;
            view.gameObject.AddComponent<EventAnim>().Tick = Tick;
            for (int i = 1; i <= 6; i++)
            {
                EventUi.Icon(view, "ID_LUCKYBAG_ICON_" + i, null);
                view.SetText("ID_LUCKYBAG_ITEMTEXT_" + i, EventUi.T("10978", "What item will you win?"));
            }
            view.SetEnabled("ID_LUCKYBAG_GETPRIZE", true);
            view.SetEnabled("ID_LUCKYBAG_CANCEL", true);
            ui.On("ID_LUCKYBAG_GETPRIZE", _ => GetPrize());
            ui.On("ID_LUCKYBAG_CANCEL", _ => Close());
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        /// <summary>Open the bag: the server rolls the prizes, then the animation starts.</summary>
        public static void GetPrize()
        {
            // got is set before any await, so a second press cannot send another request. Show
            // resets it, and nothing else does.
            if (!view || got) return; got = true;
            view.SetEnabled("ID_LUCKYBAG_GETPRIZE", false);
            view.SetEnabled("ID_LUCKYBAG_CANCEL", false);
            var item = bagItem;
            DriftCity.Game.EventNet.Request("event.box", new Stash { { "item", item } }, () => OpenOffline(P, item, DriftCity.Game.EventNet.Rng), r =>
            {
                if (!r.Ok) { DriftCity.UI.UiPopup.Message(r.Error ?? "That didn't work."); if (view) view.SetEnabled("ID_LUCKYBAG_CANCEL", true); onDone?.Invoke(false); onDone = null; return; }
                // The window shows at most six grants, while Log receives the full list.
                prizes = r.Grants.Take(6).ToList();
                // Tick stays idle until prizes is set; Restart then starts the fade-in from 0.
                if (view) view.GetComponent<EventAnim>().Restart();
                EventUi.Sfx("SID_ITEM_DROP_GET1");
                DriftCity.Game.EventNet.Log(r.Grants);
                onDone?.Invoke(true); onDone = null;
            });
        }

        /// <summary>Use one bag and draw its pool. Pure on a profile — no server call.</summary>
        public static EventReply OpenOffline(PlayerProfile p, string item, System.Random rng)
        {
            // The pool and level are checked before Take, so a failed open consumes nothing.
            string pool = EventItems.Pool(item);
            if (!EventItems.Pools.Has(pool)) return EventReply.Fail("This item can't be opened.");
            var row = EventItems.Row(item);
            if (row != null && row.Value > p.Level) return EventReply.Fail(EventUi.T("10297", "Your current level is not high enough."));
            if (!DriftCity.Game.EventNet.Take(p, item, 1)) return EventReply.Fail("You don't have that item.");
            var prizes = EventItems.Pools.Draw(pool, p.Level, rng);
            DriftCity.Game.EventNet.Apply(p, prizes);
            return new EventReply { Ok = true, Grants = prizes };
        }

        static void Tick(float t)
        {
            if (!view || prizes == null) return;
            for (int i = 0; i < 6; i++)
            {
                string icon = "ID_LUCKYBAG_ICON_" + (i + 1);
                string txt = "ID_LUCKYBAG_ITEMTEXT_" + (i + 1);
                // Slots with no prize get an empty label.
                if (i >= prizes.Count) { view.SetText(txt, ""); continue; }
                // Slot i fades in over [i, i+1]. At t = 2.5, slots 0 and 1 are full, slot 2 is at
                // half opacity, and later slots have no icon.
                float f = Mathf.Clamp01(t - i);     // one item pops out every ~1s
                EventUi.Icon(view, icon, f > 0 ? EventItems.Icon(prizes[i]) : null);
                EventUi.Alpha(view, icon, f);
                // Item grants are described as a single item and wrapped in "Obtained %d %s" with
                // the real count, so three of an item read as count 3 plus the one-item
                // description.
                if (t > i + 1) view.SetText(txt, prizes[i].Kind == DriftCity.Core.GrantKind.Item
                    ? EventUi.T("10096", "Obtained %d %s", prizes[i].Count, EventItems.Describe(new DriftCity.Core.RewardGrant { Kind = DriftCity.Core.GrantKind.Item, ItemId = prizes[i].ItemId, Count = 1, Etc = prizes[i].Etc }))
                    : EventItems.Describe(prizes[i]));
            }
            // Cancel returns once the last slot has finished: with four prizes that happens after
            // t = 4.01, and never later than six seconds.
            if (t > Mathf.Min(6f, prizes.Count + 0.01f)) view.SetEnabled("ID_LUCKYBAG_CANCEL", true);
        }

        public static void Close()
        {
            if (view && UiManager.Instance) UiManager.Instance.Close(view);
            view = null;
            // As in Lotto, a pending callback is nulled first and then receives false.
            if (onDone != null) { var d = onDone; onDone = null; d(false); }
        }
    }

    /// <summary>Animation clock for the event UIs: ticks while the dialog is open.</summary>
    public sealed class EventAnim : MonoBehaviour
    {
        /// <summary>
        /// Tick receives the elapsed clock every frame, including before Restart, so each callback
        /// checks its own state.
        /// </summary>
        public System.Action<float> Tick;
        public float Speed = 1f;
        public float T;
        public void Restart() { T = 0; }
        void Update()
        {
            // Using unscaled time keeps the animations running when Time.timeScale is 0. The
            // per-instance Speed and the global EventTime.Scale multiply the elapsed time.
            T += Time.unscaledDeltaTime * Speed * EventTime.Scale;
            Tick?.Invoke(T);
        }
    }

    /// <summary>Global speed for the scripted animations.</summary>
    public static class EventTime { public static float Scale = 1f; }
}
