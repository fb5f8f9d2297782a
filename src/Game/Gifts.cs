/*
 * Runs the send-gift dialog for one shop item. Show checks that the player is online and at least
 * GiftLevel, opens the view, stores a copy of the item in product and wires the search, gift and
 * cancel buttons. Send checks the name and the Mito balance against that stored product, then
 * posts a gift.send request whose reply settles the outcome. The static view and product are
 * shared by all calls, so Show must run before Send.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game {
    /// <summary>
    /// Send-gift screen: buys the shop item for another driver by name through a
    /// gift.send request; the server refuses names it does not know. The first
    /// period and the note ride with the request.
    /// </summary>
    public static class Gifts {
        public const int GiftLevel = 5;
        static NuiView view;
        static ShopProduct product;

        static PlayerProfile P => PlayerProfile.Current;

        public static bool IsOpen => view;
        public static NuiView View => view;

        public static void Show(ShopProduct p) {
            if (p == null || P == null) return;
            if (!Net.OnlineSession.Active) {
                UiPopup.Message("Gifts are sent to other drivers: play online to send one.");
                return;
            }
            if (P.Level < GiftLevel) {
                UiPopup.Message($"You need level {GiftLevel} to send gifts.");
                return;
            }
            var ui = UiManager.Instance;
            // Closing first leaves at most one dialog in the static field before the new one is
            // opened.
            Close();
            view = ui.Open(2840000);
            if (!view) return;

            // Copies the item with Days = 0, so Period, Price and the expiry line come from
            // ShopPeriods.Pick for 0 days, not from the caller's choice.
            p = new ShopProduct { Part = p.Part, Paint = p.Paint, Days = 0 };
            product = p;

            // Only the first period button and label stay visible; the other three are hidden.
            for (int i = 0; i < 4; i++) {
                var slot = new[] { "1ST", "2ND", "3RD", "4TH" }[i];
                view.SetVisible($"ID_VSHOP_SENDGIFT_BTN_PERIOD_{slot}", i == 0);
                view.SetVisible($"ID_VSHOP_SENDGIFT_TXT_PERIOD_{slot}", i == 0);
            }
            view.SetText("ID_VSHOP_SENDGIFT_TXT_PERIOD_1ST", ShopPeriods.Button(p.Period));
            var firstP = view.Control("ID_VSHOP_SENDGIFT_BTN_PERIOD_1ST");
            if (firstP) OriginalMenus.Pressed(firstP, true);
            view.SetText("ID_VSHOP_SENDGIFT_SAMPLE_NAME", p.Name);
            var pos = view.Control("ID_VSHOP_SENDGIFT_SAMPLE_POS");
            if (pos) {
                pos.SetText("");
                OriginalMenus.ItemTile(pos.transform, Vector2.zero, new Vector2(64, 64), p.Icon, p.Name, p.Swatch, 0, 1);
            }
            view.SetText("ID_VSHOP_SENDGIFT_SAMPLE_PRICE", $"{p.Price:N0}");
            view.SetText("ID_VSHOP_SENDGIFT_TXT_EXPIREDATE", ShopPeriods.Line(p.Period));
            view.SetText("ID_VSHOP_SENDGIFT_TXT_PRICE", $"{p.Price:N0} Mito");
            view.SetText("ID_VSHOP_SENDGIFT_TXT_OWN", $"{P.Mito:N0} Mito");
            // Shows the shortfall: a price of 1,500 with 1,200 owned gives 300 Mito, and any
            // balance at or above the price gives 0.
            view.SetText("ID_VSHOP_SENDGIFT_TXT_INSUFFIECIENT", P.Mito >= p.Price ? "0 Mito" : $"{p.Price - P.Mito:N0} Mito");
            view.SetText("ID_VSHOP_SENDGIFT_TXT_INFO", "The receiver gets a note with the item. Paints go to the bag, parts onto the car the receiver drives (it must fit).");

            var comment = view.Control("ID_VSHOP_SENDGIFT_EDIT_COMMENT")?.Input;
            if (comment) comment.characterLimit = 80;
            var name = view.Control("ID_VSHOP_SENDGIFT_EDIT_USERNAME")?.Input;
            if (name) name.characterLimit = 16;

            ui.On("ID_VSHOP_SENDGIFT_BTN_SEARCH", _ => Search());
            // The handler reads the static view when clicked, so it sends whatever the two fields
            // hold at that moment.
            ui.On("ID_VSHOP_SENDGIFT_BTN_GIFT", _ => {
                Send(view.GetInput("ID_VSHOP_SENDGIFT_EDIT_USERNAME"), view.GetInput("ID_VSHOP_SENDGIFT_EDIT_COMMENT"));
            });
            ui.On("ID_VSHOP_SENDGIFT_BTN_CANCEL", _ => Close());
        }

        static void Search() {
            var name = view ? view.GetInput("ID_VSHOP_SENDGIFT_EDIT_USERNAME").Trim() : "";
            if (name.Length == 0) {
                UiPopup.Message(MissionText.Get("11009"));
                return;
            }
            // The self check ignores case, so the player's own name with different capitalization
            // is also refused.
            if (string.Equals(name, P.Name, StringComparison.OrdinalIgnoreCase)) {
                UiPopup.Message("You cannot send a gift to yourself.");
                return;
            }
            // No request is made here; the message only echoes the trimmed name.
            Net.ChatBox.System($"{name} will receive the gift if that driver exists.");
        }

        /// <summary>Buys the item for a driver by their name.</summary>
        public static void Send(string to, string comment, Action<bool> done = null) {
            to = (to ?? "").Trim();
            if (to.Length == 0) {
                UiPopup.Message(MissionText.Get("11009"));
                done?.Invoke(false);
                return;
            }
            // Compares against the product stored by Show, so the balance check uses the Days = 0
            // price.
            if (P.Mito < product.Price) {
                UiPopup.Message(MissionText.Get("10500"));
                done?.Invoke(false);
                return;
            }
            // Kept in a local so the reply names the item that was sent even if a later Show
            // replaces product.
            var sent = product;
            Social.SocialNet.Request("gift.send", new Dictionary<string, object> {
                ["to"] = to, ["item"] = sent.Ref(), ["comment"] = comment ?? ""
            }, r => {
                var ok = Net.MiniJson.B(r, "ok");
                if (!ok) UiPopup.Message(Social.SocialNet.Err(r));
                else {
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_BUY");
                    // The name and price come from the reply, falling back to the typed name and
                    // 0.
                    Net.ChatBox.System($"You sent {sent.Name} to {Net.MiniJson.S(r, "to", to)} (-{(long)Net.MiniJson.N(r, "price", 0):N0} Mito).");
                    Close();
                }
                // Runs for both outcomes, so the HUD is refreshed and done receives ok whether or
                // not the server accepted.
                GameFlow.Instance?.RefreshHud();
                done?.Invoke(ok);
            });
        }

        public static void Close() {
            if (view) UiManager.Instance?.Close(view);
            view = null;
        }
    }
}
