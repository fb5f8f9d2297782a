/*
 * Keeps a per-account wish list of shop product ids and shows it in a nine-row scrolling menu.
 * Open wires the scroll buttons, each row's click to the wish list checkout, and each ✕ to Toggle
 * for the product then in that row, before Refresh fills the rows from Products. Toggle replaces
 * P.WishList with an edited copy, sends it to the server when online or saves locally otherwise,
 * then redraws and raises Changed. Refresh clamps the shared scroll offset, so the up and down
 * buttons never page past either end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// VShop Wish.air (2540000): up to 50 shop products kept on the account,
    /// nine shown at a time. ID_VSHOP_WISHLIST_CLOSE&lt;i&gt; is the small ✕ marked on
    /// each entry; ID_VSHOP_WISHLIST_LIST&lt;i&gt; is the row itself, which opens
    /// the wish list checkout.
    /// </summary>
    public static class VShopWish
    {
        static NuiView view;
        public static bool IsOpen => view;
        public static event Action Changed;
        public static NuiView View => view;
        /// <summary>
        /// Index of the first product shown; row i shows product scroll + i.
        /// </summary>
        static int scroll;

        static PlayerProfile P => PlayerProfile.Current;
        public static void Open()
        {
            var ui = UiManager.Instance;
            view = OriginalMenus.Open(2540000);
            if (!view) return;
            scroll = 0;
            ui.On("ID_VSHOP_WISHLIST_BTN_UP", _ => { scroll = Mathf.Max(0, scroll - 1); Refresh(); });
            ui.On("ID_VSHOP_WISHLIST_BTN_DN", _ => { scroll++; Refresh(); });
            for (int i = 0; i < 9; i++)
            {
                // Copying i gives each close handler its own row; capturing i itself would leave
                // every handler reading 9.
                int slot = i;
                ui.On("ID_VSHOP_WISHLIST_LIST" + i, _ => Checkout.ShowWishList(null));
                var close = view.Control("ID_VSHOP_WISHLIST_CLOSE" + i);
                // The handler reads Products again at click time, so it removes whatever sits in
                // that row after scrolling.
                if (close) OriginalMenus.Clickable((RectTransform)close.transform,
                    () => { var all = Products(); if (scroll + slot < all.Count) Toggle(all[scroll + slot]); });
            }
            Refresh();
        }
        public static void Close()
        {
            OriginalMenus.CloseView(view);
            view = null;
        }
        public static List<ShopProduct> Products()
        {
            if (P == null) return new List<ShopProduct>();
            // Ids that ShopProduct.ById cannot resolve are left out of the display but stay in
            // WishList.
            return P.WishList.Select(ShopProduct.ById).Where(p => p != null).ToList();
        }
        public static bool Contains(ShopProduct p) => p != null && P != null && P.WishList.Contains(p.Id);
        public static void Toggle(ShopProduct p)
        {
            if (p == null || P == null) return;
            // The edit is made on a copy and assigned back only at the end, so a full list returns
            // with WishList unchanged.
            var list = new List<int>(P.WishList);
            if (list.Contains(p.Id)) list.Remove(p.Id);
            else
            {
                // The 50 cap applies only to additions; removing an entry always works.
                if (list.Count >= 50) { UiPopup.Message("The wish list is full."); return; }
                list.Add(p.Id);
                ChatBox.System(p.Name + " added to your wish list.");
            }
            P.WishList = list;
            if (OnlineSession.Active)
                SocialNet.Request("wish.set", new Dictionary<string, object> { ["items"] = list.Cast<object>().ToList() }, _ => { });
            else P.Save();
            Refresh();
            Changed?.Invoke();
        }

        public static void Refresh()
        {
            if (!view) return;
            var all = Products();
            // With 12 products, scroll is clamped to 0..3, so the last page shows products 3 to
            // 11.
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, all.Count - 9));
            for (int i = 0; i < 9; i++)
            {
                var p = scroll + i < all.Count ? all[scroll + i] : null;
                view.SetVisible("ID_VSHOP_WISHLIST_CLOSE" + i, p != null);
                // The entry is drawn as a shop tile that lets clicks through to the row.
                var entry = view.Control("ID_VSHOP_WISHLIST_LIST" + i);
                if (!entry) continue;
                OriginalMenus.Remove(entry.transform, "item");
                if (p != null)
                    OriginalMenus.ItemTile(entry.transform, Vector2.zero, new Vector2(42, 42),
                        p.Icon, p.Name, p.Swatch).GetComponent<Graphic>().raycastTarget = false;
            }
            view.SetEnabled("ID_VSHOP_WISHLIST_BTN_UP", scroll > 0);
            // With 12 products and scroll at 3, 3 < 3 is false and the down button is disabled.
            view.SetEnabled("ID_VSHOP_WISHLIST_BTN_DN", scroll < all.Count - 9);
        }
    }
}
