/*
 * Builds and tears down the licence card and another driver's licence page. A name lookup resolves
 * to a card taken from the player's own profile, a server reply or a generated AI card. The card
 * overload then opens frame, page and card, fills the item slot and texts from the mounted
 * licence, and stacks them with the card on top. The three open views are held in static fields
 * that CloseOther and CloseCard clear, so each ShowOther starts by closing whatever was open.
 */
using System;
using DriftCity.UI;
using DriftCity.Net;
using DriftCity.Social;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity.Game
{
    /// The licence page of the driver-info window: the card dialog, the page
    /// shell holding ID_INVEN_LICENSE_POSITEM with TITLE / DESC / EFFECT, and
    /// the frame that carries the close button.
    public static class LicencePages
    {
        /// <summary>
        /// Window ids passed to UiManager.Open.
        /// </summary>
        public const int CardDialog = 710000;
        public const int OtherBase = 3070000;
        public const int LicencePage = 3080000;

        private static NuiView card, frame, page;
        /// <summary>
        /// The card whose page is open; null after CloseOther.
        /// </summary>
        private static DriverInfoScreen.Card shown;
        public static NuiView Card => card;
        public static NuiView Frame => frame;
        public static NuiView Page => page;
        public static DriverInfoScreen.Card Shown => shown;

        public static NuiView ShowCard(DriverInfoScreen.Card c = null)
        {
            // A null argument shows the player's own card.
            c = c ?? DriverInfoScreen.MyCard();
            if (c == null || !UiManager.Instance) return null;
            // The dialog is opened once and reused until CloseCard clears the field.
            if (!card) card = UiManager.Instance.Open(CardDialog);
            if (!card) return null;
            // Exactly one of the eight portraits is visible because Avatar is clamped to 1..8: 3
            // shows CHAR02, 0 shows CHAR00 and 12 shows CHAR07.
            for (int n = 0; n < 8; n++)
                card.SetVisible($"ID_LICENSE_CHAR{n:00}", n == Mathf.Clamp(c.Avatar, 1, 8) - 1);
            card.SetText("ID_LICENSE_ID", c.Name);
            card.SetText("ID_LICENSE_LEVEL", ItemCatalog.Text("10390", "Beginner"));
            DateTime now = DateTime.Now;
            // The issue date is the current local date, with month and day unpadded.
            card.SetText("ID_LICENSE_ISSUEDATE", $"{now.Year}-{now.Month}-{now.Day}");
            card.transform.SetAsLastSibling();
            return card;
        }

        public static void CloseCard()
        {
            // The field is cleared even when no UiManager exists, so the next ShowCard opens a
            // fresh dialog.
            if (card && UiManager.Instance) UiManager.Instance.Close(card);
            card = null;
        }

        /// Open another driver's window by name: over the server when online,
        /// the built-in AI roster locally, your own window for your own name.
        public static void ShowOther(string name, Action<bool> done = null)
        {
            // Every path reports through done: false for a blank name, an error reply or an
            // unknown AI name, and true once a window is shown.
            if (string.IsNullOrWhiteSpace(name)) { done?.Invoke(false); return; }
            var mine = PlayerProfile.Current;
            // The comparison trims the input and ignores case.
            if (mine != null && string.Equals(name.Trim(), mine.Name, StringComparison.OrdinalIgnoreCase))
            { ShowOther(DriverInfoScreen.MyCard()); done?.Invoke(true); return; }
            if (SocialNet.Online)
            {
                // The reply arrives later, so done fires from the callback after this method has
                // returned.
                SocialNet.Request("driver.info", new System.Collections.Generic.Dictionary<string, object>
                { ["name"] = name.Trim() }, r =>
                {
                    if (r == null || !MiniJson.B(r, "ok"))
                    { UiPopup.Message(SocialNet.Err(r)); done?.Invoke(false); return; }
                    ShowOther(DriverInfoScreen.FromServer(r));
                    done?.Invoke(true);
                });
                return;
            }
            string ai = SocialStore.AiName(name);
            if (ai == null) { UiPopup.Message(name.Trim() + " does not exist."); done?.Invoke(false); return; }
            DriverInfoScreen.Card local = DriverInfoScreen.AiCard(ai);
            var all = Licences.All;
            // The AI licence is chosen deterministically from at most the first twelve licences:
            // Level 3 and a five-letter name give (21 + 5) % 12 = 2.
            if (all.Count > 0) local.Licence = all[(local.Level * 7 + local.Name.Length) % Mathf.Min(all.Count, 12)].Id;
            ShowOther(local);
            done?.Invoke(true);
        }

        /// Open the frame, page and card together; close through the frame's
        /// CLOSE or Esc and all three go.
        public static NuiView ShowOther(DriverInfoScreen.Card c)
        {
            if (c == null || !UiManager.Instance) return null;
            // Closing first keeps only one set of these windows open and resets the statics before
            // they are refilled.
            CloseOther();
            UiManager ui = UiManager.Instance;
            shown = c;
            frame = ui.Open(OtherBase);
            page = ui.Open(LicencePage);
            if (page) OriginalMenus.Hide(page, "ID_MAINBUTTON_HOTKEY_SKILLBOOK", "ID_INVEN_LICENSE_HOVER1ST",
                "ID_INVEN_LICENSE_HOVER2ND", "ID_INVEN_LICENSE_HOVER3RD", "ID_INVEN_LICENSE_HOVER4TH");
            ui.On("ID_OTHERLISENCEBASE_CLOSE", _ => { UiSounds.Cancel(); CloseOther(); });
            // A negative Licence means none is mounted.
            Licence l = c.Licence >= 0 ? Licences.Get(c.Licence) : null;
            if (page)
            {
                var pos = page.Control("ID_INVEN_LICENSE_POSITEM");
                if (pos)
                {
                    // The item slot carries the mounted licence's own artwork,
                    // and hovering it raises the licence tooltip.
                    foreach (UnityEngine.UI.RawImage r in pos.GetComponentsInChildren<UnityEngine.UI.RawImage>(true))
                        if (r.transform.parent == pos.transform) r.enabled = l == null;
                    // Removes any tile left from an earlier fill before a new one is added.
                    OriginalMenus.Remove(pos.transform, "item");
                    if (l != null)
                    {
                        var tile = OriginalMenus.ItemTile(pos.transform, Vector2.zero, new Vector2(64, 64),
                            l.IdName, l.Name, count: 1);
                        // The tile ignores raycasts, so pointer hover falls through to the slot,
                        // which carries the tooltip.
                        foreach (var g in tile.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) g.raycastTarget = false;
                        LicenceInfo.AttachTooltip(pos.transform as RectTransform, l);
                    }
                }
                page.SetText("ID_INVEN_LICENSE_TITLE", l != null ? l.Name : c.Name + " has no licence mounted.");
                page.SetText("ID_INVEN_LICENSE_DESC", l != null ? ItemCatalog.Clean(l.Info) : "");
                page.SetText("ID_INVEN_LICENSE_EFFECT", l != null ? "- " + ItemCatalog.Clean(l.EffectText) : "");
            }
            ShowCard(c);
            // Raising frame, page, then card in this order leaves the card topmost and the page
            // above the frame.
            if (frame) frame.transform.SetAsLastSibling();
            if (page) page.transform.SetAsLastSibling();
            if (card) card.transform.SetAsLastSibling();
            // Esc closes these, unless a message box is open or chat is being typed.
            frame?.gameObject.AddComponent<EscCloses>();
            return frame;
        }

        public static void CloseOther()
        {
            UiManager ui = UiManager.Instance;
            if (ui)
            {
                if (frame) ui.Close(frame);
                if (page) ui.Close(page);
            }
            // Cleared even when UiManager is gone, so stale views are never reused.
            page = null; frame = null;
            CloseCard();
            shown = null;
            ItemTooltip.Hide();
        }

        private sealed class EscCloses : MonoBehaviour
        {
            private void Update()
            {
                // Polls the Input System keyboard each frame; with no keyboard device present, Esc
                // never closes the windows.
                if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame
                    && !UiPopup.IsOpen && !ChatBox.Typing) LicencePages.CloseOther();
            }
        }
    }
}
