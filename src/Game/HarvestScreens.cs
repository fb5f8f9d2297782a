/*
 * Runs five seasonal event dialogs from shared static state: harvest box crafting, a receipt
 * exchange shown as a three-reel spin, basket wrapping and viewing, an EXP digit popup and gift
 * sending. Every dialog except the EXP popup opens through Open, which registers the button
 * handlers once per UiManager, and each view lives in a static field that Close clears. An action
 * disables its button, calls EventNet.Request with a server action, an offline fallback roll and a
 * reply callback, and stores the result. An EventAnim Tick then reveals that result once enough
 * animation time has passed since the timestamp recorded in the reply. Completion callbacks are
 * read and cleared before they are invoked, so whichever of the reveal or the close comes first
 * reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game {
    /// <summary>Seasonal event dialogs: harvest box crafting, receipt exchange, basket wrapping,
    /// the EXP popup and gifting. Each action is requested from the server and falls back
    /// to an offline roll when there is no session.</summary>
    public static class HarvestScreens {
        /// <summary>
        /// Dialog ids passed to UiManager.Open; the first four go through Open, while ShowExp opens
        /// ExpDialog directly.
        /// </summary>
        public const int AutumnDialog = 4670000;
        public const int ThanksDialog = 4680000;
        public const int ValenDialog = 4660000;
        public const int ExpDialog = 4690000;
        public const int GiftDialog = 4700000;

        /// <summary>
        /// UiManager whose button handlers are already registered; Hook compares against it so
        /// handlers are added once per manager instance and again for a new one.
        /// </summary>
        static DriftCity.UI.UiManager hooked;

        /* --------------------------------------------------------- harvest --- */

        static NuiView autumn;
        /// <summary>
        /// Caller's callback for the crafting dialog, invoked once with whether a box was revealed.
        /// </summary>
        static Action<bool> autumnDone;
        static int autumnState;    // 0 idle, 1 crafting, 2 done
        /// <summary>
        /// Grade 0 to 2 from the craft reply; -1 means no reply yet, which keeps AutumnTick from
        /// revealing.
        /// </summary>
        static int autumnGrade = -1;
        /// <summary>
        /// EventAnim time when the craft reply arrived; the reveal waits 1.4 seconds from here.
        /// </summary>
        static float autumnAt;

        public static NuiView AutumnView => autumn;
        public static int AutumnGrade => autumnGrade;

        /// <summary>
        /// Writes "have/need" into a count control and colours every child Text red when have is
        /// short, otherwise brown. A missing view or control is ignored. have is taken modulo 100
        /// for two digits, so 123 of 5 shows as "23/05" with the fallback format.
        /// </summary>
        static void SetCount(NuiView v, string id, int have, int need) {
            var c = v ? v.Control(id) : null;
            if (!c) return;
            var text = EventUi.T(have < need ? "11581" : "11580", "%02d/%02d", have % 100, need);
            // Colour tags in the localized text are stripped so the colour set below is the only
            // one applied.
            c.SetText(Regex.Replace(text, "</?COLOR[^>]*>", ""));
            var red = have < need;
            var col = red ? new Color32(157, 10, 14, 255) : new Color32(96, 57, 19, 255);
            foreach (var t in c.GetComponentsInChildren<Text>(true)) t.color = col;
        }

        /// <summary>The greeting texts carry engine colour codes (alpha first,
        /// closing </COLOR>); convert them to Unity rich text.</summary>
        public static string RichColor(string s)
            => Regex.Replace(s ?? "", "<COLOR #([0-9A-Fa-f]{2})([0-9A-Fa-f]{6})>", "<color=#$2$1>").Replace("</COLOR>", "</color>");

        /// <summary>
        /// Shows the text in chat and, when ServerNotices.Ensure returns an instance, as a
        /// four-second emergency notice.
        /// </summary>
        static void Notice(string text) {
            ChatBox.System(text);
            var n = ServerNotices.Ensure(null);
            if (n) n.Emergency(text, 4f, false, false);
        }

        /// <summary>
        /// Maps the button ids of all five dialogs to this class's handlers; callers run it through
        /// Open before a view exists.
        /// </summary>
        static void Hook(DriftCity.UI.UiManager ui) {
            if (hooked == ui) return;
            hooked = ui;
            ui.On("ID_AUTUMN_CLOSE", _ => CloseAutumn());
            ui.On("ID_AUTUMN_MAKE_BUTTON", _ => Make());
            ui.On("ID_THANKSGIVING_EXIT", _ => CloseThanks());
            ui.On("ID_THANKSGIVING_EXCHAGE", _ => Exchange());
            ui.On("ID_VALEN_CLOSE", _ => CloseValen());
            ui.On("ID_VALEN_WRAP", _ => Wrap());
            ui.On("ID_VALEN_EAT", _ => Eat());
            // The send button reads the basket field at click time, so it gifts whichever basket
            // the valen dialog currently shows.
            ui.On("ID_VALEN_SEND", _ => OpenGift(basket));
            ui.On("ID_EVENT_GIFT_CLOSE", _ => CloseGift());
            ui.On("ID_EVENT_GIFT_SEARCHBUTTON", _ => Search());
            ui.On("ID_EVENT_GIFTBUTTON", _ => SendGift());
        }

        /// <summary>
        /// Returns null when there is no UiManager or no current profile, and every caller treats
        /// null as a failed open. The create sound and art fallback run only for a view that
        /// opened.
        /// </summary>
        static NuiView Open(int id) {
            var ui = DriftCity.UI.UiManager.Instance;
            if (!ui || PlayerProfile.Current == null) return null;
            Hook(ui);
            var v = ui.Open(id);
            if (v) {
                EventUi.Sfx("SID_SYSWIN_CREATE");
                EventArtFallback.Apply(v);
            }
            return v;
        }

        /// <summary>
        /// Takes the field by ref so the caller's static slot is nulled even when the UiManager is
        /// already gone.
        /// </summary>
        static void Close(ref NuiView v) {
            if (v && DriftCity.UI.UiManager.Instance) DriftCity.UI.UiManager.Instance.Close(v);
            v = null;
        }

        /// <summary>
        /// Current player profile; the item counts and names below are read from it.
        /// </summary>
        static PlayerProfile P => PlayerProfile.Current;

        /// <summary>
        /// Closing first settles any previous crafting callback with its own result. If the dialog
        /// cannot open, done gets false at once and nothing is stored. The state is reset, all
        /// result images hidden behind the "no result" image, and the counts and button refreshed.
        /// </summary>
        public static void OpenAutumn(string recipe, Action<bool> done) {
            CloseAutumn();
            autumn = Open(AutumnDialog);
            if (!autumn) { done?.Invoke(false); return; }
            autumnDone = done;
            autumnState = 0;
            autumnGrade = -1;
            // EventAnim calls AutumnTick with its running time, and Make reads the same clock
            // through T.
            autumn.gameObject.AddComponent<EventAnim>().Tick = AutumnTick;
            foreach (var g in new[] { "BAD", "GOOD", "BEST" }) autumn.SetVisible("ID_AUTUMN_RESULT_" + g, false);
            autumn.SetVisible("ID_AUTUMN_RESULT_NO", true);
            RefreshAutumn();
        }

        /// <summary>
        /// Shows the four ingredient counts from Harvest.BoxIngredients and both box counts. Make
        /// is enabled only when every ingredient is sufficient, at least one box of either kind is
        /// owned and no craft is in progress.
        /// </summary>
        static void RefreshAutumn() {
            if (!autumn) return;
            var enough = true;
            for (int i = 0; i < 4; i++) {
                var (id, need) = Harvest.BoxIngredients[i];
                SetCount(autumn, $"ID_AUTUMN_FOOD{i + 1}_COUNT", P.Count(id), need);
                enough &= P.Count(id) >= need;
            }
            SetCount(autumn, "ID_AUTUMN_BOX1_COUNT", P.Count("event_normalbox_n"), 1);
            SetCount(autumn, "ID_AUTUMN_BOX2_COUNT", P.Count("event_icebox_n"), 1);
            autumn.SetEnabled("ID_AUTUMN_MAKE_BUTTON",
                enough && (P.Count("event_normalbox_n") > 0 || P.Count("event_icebox_n") > 0) && autumnState != 1);
        }

        /// <summary>
        /// autumnState is set to 1 before the request so repeated clicks and the refresh keep the
        /// button locked. The ice box is used whenever one is owned, otherwise the normal box, and
        /// the same flag goes to the server and the offline roll.
        /// </summary>
        public static void Make() {
            if (!autumn || autumnState == 1) return;
            var ice = P.Count("event_icebox_n") > 0;
            autumn.SetEnabled("ID_AUTUMN_MAKE_BUTTON", false);
            EventUi.Sfx("SID_ITEM_INSTALL");
            autumnState = 1;
            EventNet.Request("harvest.craft", new Dictionary<string, object> { ["ice"] = ice },
                () => Harvest.CraftBoxOffline(P, ice, EventNet.Rng), r => {
                    // On failure the lock is released and the counts refreshed, which re-enables
                    // the button if the items are still there.
                    if (!r.Ok) {
                        autumnState = 0;
                        DriftCity.UI.UiPopup.Message(r.Error, null);
                        RefreshAutumn();
                        return;
                    }
                    // Grade comes from the first grant's Etc, clamped to 0..2, so Etc 5 becomes 2
                    // and a reply with no grants becomes 0.
                    autumnGrade = Mathf.Clamp(r.Grants.FirstOrDefault()?.Etc ?? 0, 0, 2);
                    // Timestamp for the delayed reveal; 0 if the dialog closed before the reply.
                    autumnAt = autumn ? autumn.GetComponent<EventAnim>().T : 0f;
                    EventNet.Log(r.Grants);
                });
        }

        /// <summary>
        /// Animates the side stars every tick and reveals the craft result once. f = floor(t*7) % 4
        /// steps about seven times a second; at t = 0.5, f = 3 and all three sizes show, then it
        /// wraps to none.
        /// </summary>
        static void AutumnTick(float t) {
            if (!autumn) return;
            int f = Mathf.FloorToInt(t * 7f) % 4;
            var sizes = new[] { "S", "M", "L" };
            for (int s = 0; s < 3; s++) {
                autumn.SetVisible("ID_AUTUMN_STAR_" + sizes[s] + "_LEFT", s < f);
                autumn.SetVisible("ID_AUTUMN_STAR_" + sizes[s] + "_RIGHT", s < f);
            }
            // The reveal needs a craft in progress, a known grade and 1.4 seconds since the reply.
            // Setting state 2 stops it repeating and lets CloseAutumn report success.
            if (autumnState == 1 && autumnGrade >= 0 && t - autumnAt >= 1.4f) {
                autumnState = 2;
                autumn.SetVisible("ID_AUTUMN_RESULT_NO", false);
                var names = new[] { "BAD", "GOOD", "BEST" };
                for (int g = 0; g < 3; g++) autumn.SetVisible("ID_AUTUMN_RESULT_" + names[g], g == autumnGrade);
                GameEffects.HarvestBoxMade();
                Notice(EventUi.T(new[] { "11909", "11910", "11911" }[autumnGrade],
                    new[] { "Small distribution box manufacturing succeeded",
                            "Medium distribution box manufacturing succeeded",
                            "Large distribution box manufacturing succeeded" }[autumnGrade]));
                // Cleared before invoking so a later CloseAutumn does not call the same callback a
                // second time.
                var d = autumnDone;
                autumnDone = null;
                d?.Invoke(true);
                // State 2 is no longer 1, so this refresh re-enables Make for another craft when
                // items remain.
                RefreshAutumn();
            }
        }

        /// <summary>
        /// Reports true only when a result was revealed, so closing during the 1.4-second wait
        /// reports false.
        /// </summary>
        public static void CloseAutumn() {
            var done = autumnDone;
            autumnDone = null;
            Close(ref autumn);
            done?.Invoke(autumnState == 2);
        }

        /* ----------------------------------------------------- thanksgiving --- */

        static readonly string[] ReelItems = { "event_meat_n", "event_fruit_n", "event_fish_n", "event_vegetable_n" };
        /// <summary>
        /// Reel index triples into ReelItems for a rank-0 spin. None of the ten has three equal
        /// entries, so a miss never lands three of a kind.
        /// </summary>
        static readonly int[][] Mixed = {
            new[] { 0, 1, 2 }, new[] { 1, 2, 3 }, new[] { 2, 3, 0 }, new[] { 3, 0, 1 },
            new[] { 0, 0, 1 }, new[] { 1, 1, 2 }, new[] { 2, 2, 3 }, new[] { 3, 3, 0 },
            new[] { 0, 2, 0 }, new[] { 1, 3, 1 } };

        static NuiView thanks;
        /// <summary>
        /// Full gauge width captured at open; RefreshThanks scales from it rather than from the
        /// already resized control.
        /// </summary>
        static float gaugeWidth = -1;
        /// <summary>
        /// -1 while idle; otherwise the rank being spun, which also locks the buttons and drives
        /// ThanksTick.
        /// </summary>
        static int spinRank = -1;
        static float spinStart;
        static EventReply spinReply;
        /// <summary>
        /// Final ReelItems index for each of the three reels.
        /// </summary>
        static int[] reelTarget = new int[3];

        public static NuiView ThanksView => thanks;
        /// <summary>
        /// True from a successful exchange reply until the last reel stops or the dialog closes.
        /// </summary>
        public static bool Spinning => spinRank >= 0;

        /// <summary>Rank that was rolled on the last exchange (-1 = nothing special).</summary>
        public static int LastExchangeRank { get; private set; } = -1;

        /// <summary>
        /// Reopens the dialog fresh, records the gauge's full width, adds a backdrop, hides the
        /// machine and item controls, starts the tick and shows the first three items on the reels.
        /// </summary>
        public static void OpenThanks() {
            CloseThanks();
            thanks = Open(ThanksDialog);
            if (!thanks) return;
            var gauge = thanks.Control("ID_THANKSGIVING_GAGE");
            // A missing gauge gives width 0, so the refresh leaves nothing visible to scale.
            gaugeWidth = gauge ? ((RectTransform)gauge.transform).sizeDelta.x : 0f;
            // Put a dark panel behind the back control, matching its placement.
            var back = thanks.Control("ID_THANKSGIVING_BACK");
            if (back) {
                var br = (RectTransform)back.transform;
                var bd = DriftCity.UI.NuiView.NewRect("event backdrop", br.parent);
                bd.anchorMin = br.anchorMin; bd.anchorMax = br.anchorMax; bd.pivot = br.pivot;
                bd.anchoredPosition = br.anchoredPosition; bd.sizeDelta = br.sizeDelta;
                // First sibling draws before the other children of the parent, so the backdrop
                // sits behind the back control. Its raycast target also catches clicks there.
                bd.SetAsFirstSibling();
                var g = bd.gameObject.AddComponent<UnityEngine.UI.Image>();
                g.color = new Color(0.16f, 0.12f, 0.07f, 0.94f);
                g.raycastTarget = true;
            }
            foreach (var id in new[] { "ID_THANKSGIVING_MACHINE_ITEM_01", "ID_THANKSGIVING_MACHINE_ITEM_02",
                "ID_THANKSGIVING_MACHINE_ITEM_03", "ID_THANKSGIVING_ITEM_01", "ID_THANKSGIVING_ITEM_02",
                "ID_THANKSGIVING_ITEM_03", "ID_THANKSGIVING_ITEM_04" })
                thanks.SetVisible(id, false);
            thanks.gameObject.AddComponent<EventAnim>().Tick = ThanksTick;
            spinRank = -1;
            // Idle reels show meat, fruit and fish until a spin starts.
            for (int i = 0; i < 3; i++) EventUi.Icon(thanks, $"ID_THANKSGIVING_DEF{i + 1}", ReelItems[i], true);
            RefreshThanks();
        }

        public static void RefreshThanks() {
            if (!thanks) return;
            var total = Harvest.ReceiptTotal;
            var online = OnlineSession.Active;
            // The Steps thresholds are divided by 1000 online and by 10000 offline before the total
            // is compared with them. Integer division truncates here.
            var div = online ? 1000 : 10000;
            // Harvest.Step maps the receipt total to a reward step using the same divisor.
            var step = Harvest.Step(total, div);
            var pct = 1f;
            // For steps up to 4 the gauge shows progress from the previous threshold to the
            // current one, with 0 below step 1. For example, step 2 with thresholds 10 and 30
            // after division and a total of 20 gives 0.5. Higher steps show a full gauge.
            if (step <= 4) {
                var lo = step == 1 ? 0 : Harvest.Steps[step - 2] / div;
                var hi = Harvest.Steps[step - 1] / div;
                // The hi > lo test avoids dividing by zero; equal thresholds count as full.
                pct = hi > lo ? Mathf.Clamp01((total - lo) / (float)(hi - lo)) : 1f;
            }
            var gauge = thanks.Control("ID_THANKSGIVING_GAGE");
            if (gauge) {
                var rt = (RectTransform)gauge.transform;
                rt.sizeDelta = new Vector2(gaugeWidth * pct, rt.sizeDelta.y);
            }
            thanks.SetText("ID_THANKSGIVING_PERCENT", $"{Mathf.RoundToInt(pct * 100f)}%");
            // Star i shows when step >= i, so step 3 lights stars 1 to 3.
            for (int i = 1; i <= 5; i++) thanks.SetVisible($"ID_THANKSGIVING_STAR_{i:00}", step > i - 1);
            var caps = new[] { "1st", "2nd", "3rd", "4th" };
            for (int i = 1; i <= 4; i++) {
                thanks.SetText($"ID_THANKSGIVING_{i}TH", EventUi.T((11902 + i).ToString(),
                    new[] { "First", "Second", "Third", "Fourth" }[i - 1]));
                // Reward names are looked up per step, capped at 5, and per place, with an empty
                // fallback.
                thanks.SetText($"ID_THANKSGIVING_NAME_{i:00}", EventUi.T($"reward_step_{Mathf.Min(step, 5):00}_{caps[i - 1]}", ""));
            }
            // Both buttons stay locked while a spin runs and are freed by the refresh at the end
            // of ThanksTick.
            thanks.SetEnabled("ID_THANKSGIVING_EXCHAGE", spinRank < 0);
            thanks.SetEnabled("ID_THANKSGIVING_EXIT", spinRank < 0);
        }

        /// <summary>
        /// A receipt is checked locally before the server is asked. The buttons are disabled for
        /// the request; on failure the refresh re-enables them because spinRank is still -1.
        /// </summary>
        public static void Exchange() {
            if (!thanks || spinRank >= 0) return;
            if (P.Count("event_receipt_01") <= 0) {
                ChatBox.System(EventUi.T("11912",
                    "Need more receipt item.\nDistribute ingredients to restaurants to obtain receipt."));
                return;
            }
            thanks.SetEnabled("ID_THANKSGIVING_EXCHAGE", false);
            thanks.SetEnabled("ID_THANKSGIVING_EXIT", false);
            EventNet.Request("harvest.exchange", new Dictionary<string, object>(),
                () => Harvest.ExchangeOffline(P, EventNet.Rng), r => {
                    if (!r.Ok) { DriftCity.UI.UiPopup.Message(r.Error, null); RefreshThanks(); return; }
                    spinReply = r;
                    // The rank is read from the reply data, default 0, and clamped to 0..4.
                    // Setting it starts ThanksTick.
                    spinRank = Mathf.Clamp(MiniJson.I(r.Data, "rank", 0), 0, 4);
                    // Rank 1 or more lands three of item rank-1, so rank 3 shows three fish. Rank
                    // 0 picks a random mixed pattern.
                    reelTarget = spinRank >= 1
                        ? new[] { spinRank - 1, spinRank - 1, spinRank - 1 }
                        : Mixed[EventNet.Rng.Next(Mixed.Length)];
                    spinStart = thanks ? thanks.GetComponent<EventAnim>().T : 0f;
                    EventUi.Sfx("SID_GACHA_START");
                });
        }

        /// <summary>
        /// f counts 0.03-second frames since the spin started. Each reel cycles (f+i) % 4 until its
        /// stop frame of 37, 45 or 53, about 1.11, 1.35 and 1.59 seconds, then shows its target.
        /// After the third stop the result is shown once.
        /// </summary>
        static void ThanksTick(float t) {
            if (!thanks || spinRank < 0) return;
            int f = Mathf.FloorToInt((t - spinStart) / 0.03f);
            var stops = new[] { 37, 45, 53 };
            for (int i = 0; i < 3; i++)
                EventUi.Icon(thanks, $"ID_THANKSGIVING_DEF{i + 1}", ReelItems[f < stops[i] ? (f + i) % 4 : reelTarget[i]], true);
            if (f < stops[2]) return;

            var r = spinReply;
            var rank = spinRank;
            // Cleared before the popups so later ticks return early and the reward is shown only
            // once.
            spinRank = -1;
            spinReply = null;
            var g = r.Grants.FirstOrDefault();
            var title = EventUi.T("11900", "Fall Harvest Event: Reward for Distribution center Receipt");
            // A reply without grants shows the "try again" popup; otherwise the first grant is
            // announced in chat and a popup.
            if (g == null) {
                EventPopup.Show("lotto_00001", title, EventUi.T("11898", "Boom ! Try again"));
                EventUi.Sfx("SID_PVP_LOSE");
            } else {
                ChatBox.System(EventUi.T("11907", "You obtained 1 %s item by exchanging receipts.", EventItems.Describe(g)));
                EventPopup.Show(EventItems.Icon(g), title, EventUi.T("11908", "Congrats!\nYou've obtained %s", EventItems.Describe(g)));
                EventUi.Sfx("SID_ITEM_DROP_GET1");
            }
            EventNet.Log(r.Grants);
            // Kept for readers after the spin ends, since spinRank is already reset.
            LastExchangeRank = rank;
            // On a server, the authoritative state is what this screen should show;
            // pull it before releasing the lock so the tally is already truthful.
            if (OnlineSession.Active) SeasonEvents.Refresh(RefreshThanks);
            else RefreshThanks();
        }

        /// <summary>
        /// Resetting spinRank stops a running spin without its reward popup and unlocks the screen
        /// for the next open.
        /// </summary>
        public static void CloseThanks() { spinRank = -1; Close(ref thanks); }

        /* ------------------------------------------------------------- valen --- */

        /// <summary>Splits a basket code: code-1 = grade*8 + wrapping*4 + (eggs-1).</summary>
        public static (int Chocolate, int Wrapping, int Eggs) Decode(int b)
            => b >= 1 ? ((b - 1) / 8, (b - 1) / 4 & 1, (b - 1) % 4 + 1) : (0, 0, 0);

        /// <summary>
        /// Maps the basket code's eggs field 1..4 to the egg counts 1, 4, 6 and 10 named in the
        /// controls. For code 14, Decode gives grade 1, wrapping 1 and eggs 2, which shows 4 eggs.
        /// </summary>
        static readonly int[] GradeEggs = { 0, 1, 4, 6, 10 };

        static NuiView valen;
        static string recipe;        // recipe item being wrapped
        /// <summary>
        /// Set only in view mode; ID_VALEN_SEND and Eat act on it.
        /// </summary>
        static string basket;        // the basket being viewed/exchanged (stored code)
        static Action<bool> valenDone;
        /// <summary>
        /// Basket code from the wrap reply or the stored list; 0 means none, and the wrap reveal
        /// needs a positive code.
        /// </summary>
        static int valenCode;        // result of the wrap
        static int valenState;       // 0 idle 1 working 2 done
        static float valenAt;
        /// <summary>
        /// EXP sum waiting to be shown after eating; -1 means nothing pending.
        /// </summary>
        static long eatenExp = -1;

        public static NuiView ValenView => valen;
        public static int ValenCode => valenCode;

        /// <summary>Open valen for wrapping a basket recipe.</summary>
        public static void OpenRecipe(string recipeItem, Action<bool> done) {
            // A recipe without an entry in Harvest.BasketNeeds is refused with done(false) and no
            // dialog. When OpenValen fails it has already called done.
            if (!Harvest.BasketNeeds.ContainsKey(recipeItem)) { done?.Invoke(false); return; }
            OpenValen(done);
            if (!valen) return;
            recipe = recipeItem;
            basket = null;
            valenCode = 0;
            ValenMode(craft: true);
            RefreshValen();
        }

        /// <summary>Open valen for the basket the player clicked.</summary>
        public static void OpenBasket(string basketItem, Action<bool> done) {
            // The code stored for this basket item decides which eggs and wrapping title show,
            // with 0 when none was stored.
            OpenValen(done);
            if (!valen) return;
            recipe = null;
            basket = basketItem;
            valenCode = StoredCode(basketItem);
            ValenMode(craft: false);
            ShowBasket(valenCode, basketItem);
        }

        /// <summary>
        /// Closing first settles the previous callback and also closes the EXP and gift popups tied
        /// to this dialog.
        /// </summary>
        static void OpenValen(Action<bool> done) {
            CloseValen();
            valen = Open(ValenDialog);
            if (!valen) { done?.Invoke(false); return; }
            valenDone = done;
            valenState = 0;
            eatenExp = -1;
            valen.gameObject.AddComponent<EventAnim>().Tick = ValenTick;
            // Hide every chocolate control; the recipe or the basket's code decides which to show.
            foreach (var c in valen.Controls)
                if (c.Data.IdName != null && c.Data.IdName.Contains("CHOCOLET")) c.gameObject.SetActive(false);
        }

        /// <summary>
        /// Craft mode shows the recipe background, the wrap button and the material counts. View
        /// mode shows the box background with eat and send. All titles start hidden for the later
        /// refresh to choose.
        /// </summary>
        static void ValenMode(bool craft) {
            valen.SetVisible("ID_VALEN_RECIPE_BACK", craft);
            valen.SetVisible("ID_VALEN_BOX_BACK", !craft);
            valen.SetVisible("ID_VALEN_WRAP", craft);
            valen.SetVisible("ID_VALEN_EAT", !craft);
            valen.SetVisible("ID_VALEN_SEND", !craft);
            foreach (var id in new[] { "WRAP1_COUNT", "WRAP2_COUNT", "BLACK_COUNT", "WHITE_COUNT", "PINK_COUNT" })
                valen.SetVisible("ID_VALEN_" + id, craft);
            foreach (var id in new[] { "TITLE_H", "TITLE_S", "TITLE_CAREFUL", "TITLE_TWINK" })
                valen.SetVisible("ID_VALEN_" + id, false);
        }

        /// <summary>
        /// Only acts in craft mode. The needs tuple gives black, white and pink chocolate counts
        /// for the recipe.
        /// </summary>
        static void RefreshValen() {
            if (!valen || recipe == null) return;
            var (b, w, pk) = Harvest.BasketNeeds[recipe];
            bool twink = P.Count("twinkling_wrapping") > 0;
            bool careful = P.Count("careful_wrapping") > 0;
            // Twinkling wrapping is used when owned, otherwise careful, so the one used needs 1
            // and the other 0. With neither owned, both need 1 and stay red.
            int needTwinkling = twink ? 1 : (careful ? 0 : 1);
            int needCareful = twink ? 0 : 1;
            SetCount(valen, "ID_VALEN_WRAP2_COUNT", P.Count("twinkling_wrapping"), needTwinkling);
            SetCount(valen, "ID_VALEN_WRAP1_COUNT", P.Count("careful_wrapping"), needCareful);
            SetCount(valen, "ID_VALEN_BLACK_COUNT", P.Count("black_chocolete"), b);
            SetCount(valen, "ID_VALEN_WHITE_COUNT", P.Count("white_chocolete"), w);
            SetCount(valen, "ID_VALEN_PINK_COUNT", P.Count("pink_chocolete"), pk);

            // The first character of the recipe id picks the variant: 'h' and 's' have titles, and
            // 'g' only has a candidate image.
            char sub = recipe[0];
            valen.SetVisible("ID_VALEN_TITLE_H", sub == 'h');
            valen.SetVisible("ID_VALEN_TITLE_S", sub == 's');
            // Recipe candidates only before a result is shown.
            if (valenState != 2) {
                valen.SetVisible("ID_VALEN_G_CHOCOLET_NO", sub == 'g');
                valen.SetVisible("ID_VALEN_H_CHOCOLET_N", sub == 'h');
                valen.SetVisible("ID_VALEN_S_CHOCOLET_N", sub == 's');
            }

            // Wrapping needs either wrapping, every chocolate amount and the recipe item itself,
            // and stays disabled while a wrap is in progress.
            bool ready = (twink || careful) && P.Count("black_chocolete") >= b
                      && P.Count("white_chocolete") >= w && P.Count("pink_chocolete") >= pk
                      && P.Count(recipe) > 0;
            valen.SetEnabled("ID_VALEN_WRAP", ready && valenState != 1);
        }

        public static void Wrap() {
            // The lock is set before the request, as in Make.
            if (!valen || recipe == null || valenState == 1) return;
            valen.SetEnabled("ID_VALEN_WRAP", false);
            EventUi.Sfx("SID_ITEM_INSTALL");
            valenState = 1;
            // Copied so the fallback and reply use the recipe clicked even if the dialog is
            // reopened with another.
            var rc = recipe;
            EventNet.Request("event.basket", new Dictionary<string, object> { ["recipe"] = rc },
                () => Harvest.BasketOffline(P, rc, EventNet.Rng), r => {
                    if (!r.Ok) { valenState = 0; DriftCity.UI.UiPopup.Message(r.Error, null); RefreshValen(); return; }
                    var g = r.Grants.FirstOrDefault();
                    // The code comes from the first grant's Etc. It is stored under the granted
                    // item id, so opening that basket later shows the same eggs and wrapping.
                    valenCode = g != null ? g.Etc : 0;
                    if (g != null) StoreCode(g.ItemId, valenCode);
                    valenAt = valen ? valen.GetComponent<EventAnim>().T : 0f;
                    EventNet.Log(r.Grants);
                });
        }

        /// <summary>
        /// Hides every egg-count variant and candidate image, then shows the one matching the
        /// code's grade and egg count. Code 14 shows ID_VALEN_H_CHOCOLET4.
        /// </summary>
        static void ShowBasket(int code, string basketItem) {
            if (!valen) return;
            var (g, wr, c) = Decode(code);
            if (code < 1 && basketItem != null) { // older grants only carried the chocolate item id
                // Grade comes from the item id's first letter among g, h, s, with 0 for any other
                // letter. The eggs field is set to 1, so one egg shows.
                g = System.Math.Max(0, "ghs".IndexOf(basketItem[0]));
                c = 1;
            }
            var subs = new[] { "G", "H", "S" };
            foreach (var s in subs)
                foreach (var n in new[] { "1", "4", "6", "10" }) valen.SetVisible($"ID_VALEN_{s}_CHOCOLET{n}", false);
            valen.SetVisible("ID_VALEN_G_CHOCOLET_NO", false);
            valen.SetVisible("ID_VALEN_H_CHOCOLET_N", false);
            valen.SetVisible("ID_VALEN_S_CHOCOLET_N", false);
            if (c >= 1) valen.SetVisible($"ID_VALEN_{subs[g]}_CHOCOLET{GradeEggs[c]}", true);
            // The wrapping title shows only in view mode; the reveal after a wrap passes null and
            // skips it.
            if (basketItem != null && recipe == null) {
                valen.SetVisible("ID_VALEN_TITLE_CAREFUL", wr == 0);
                valen.SetVisible("ID_VALEN_TITLE_TWINK", wr == 1);
            }
        }

        /// <summary>
        /// Stars step every half second through 0 to 3. The wrap result appears 1.4 seconds after
        /// its reply, and the EXP popup 1 second after eating. Both use valenAt, which only one
        /// action sets at a time.
        /// </summary>
        static void ValenTick(float t) {
            if (!valen) return;
            int f = Mathf.FloorToInt(t / 0.5f) % 4;
            var sizes = new[] { "S", "M", "L" };
            for (int s = 0; s < 3; s++) {
                valen.SetVisible("ID_VALEN_STAR_" + sizes[s] + "_LEFT", s < f);
                valen.SetVisible("ID_VALEN_STAR_" + sizes[s] + "_RIGHT", s < f);
            }
            // Also covers a basket reopened in view mode: valenState stays 0 there, so the reveal
            // never runs.
            if (valenState == 1 && valenCode > 0 && t - valenAt >= 1.4f) {
                valenState = 2;
                ShowBasket(valenCode, null);
                GameEffects.ChocolateWrapped();
                // The notice shows the egg count, not the eggs field: code 14 reports 4.
                Notice(EventUi.T("11578", "You have painted %d eggs successfully!", GradeEggs[Decode(valenCode).Eggs]));
                var d = valenDone;
                valenDone = null;
                d?.Invoke(true);
                RefreshValen();
            }
            // the exp popup appears a moment after eating
            if (eatenExp >= 0 && t - valenAt >= 1f) {
                ShowExp(eatenExp);
                eatenExp = -1;
            }
        }

        /// <summary>
        /// Needs a viewed basket that is still owned. Eat and send are disabled for the request and
        /// re-enabled on failure if the dialog is still open.
        /// </summary>
        public static void Eat() {
            if (!valen || basket == null || P.Count(basket) <= 0) return;
            valen.SetEnabled("ID_VALEN_EAT", false);
            valen.SetEnabled("ID_VALEN_SEND", false);
            EventUi.Sfx("SID_ITEM_USE");
            string b = basket;
            EventNet.Request("event.box", new Dictionary<string, object> { ["item"] = b },
                () => LuckyBag.OpenOffline(P, b, EventNet.Rng), r => {
                    if (!r.Ok) { DriftCity.UI.UiPopup.Message(r.Error, null); if (valen) { valen.SetEnabled("ID_VALEN_EAT", true); valen.SetEnabled("ID_VALEN_SEND", true); } return; }
                    if (valen) foreach (var c in valen.Controls)
                        if (c.Data.IdName != null && c.Data.IdName.Contains("CHOCOLET")) c.gameObject.SetActive(false);
                    // Sum of every EXP grant's count; with none the sum is 0 and the popup still
                    // shows a pending 0.
                    eatenExp = r.Grants.Where(g => g.Kind == GrantKind.Exp).Sum(g => g.Count);
                    valenAt = valen ? valen.GetComponent<EventAnim>().T : 0f;
                    EventNet.Log(r.Grants);
                    // The callback gets true after eating, and clearing it keeps CloseValen from
                    // reporting again.
                    var d = valenDone;
                    valenDone = null;
                    d?.Invoke(true);
                });
        }

        /// <summary>
        /// Called after the basket is gifted away, so it can no longer be eaten or sent.
        /// </summary>
        static void BasketGone() {
            if (!valen) return;
            valen.SetEnabled("ID_VALEN_EAT", false);
            valen.SetEnabled("ID_VALEN_SEND", false);
            foreach (var c in valen.Controls)
                if (c.Data.IdName != null && c.Data.IdName.Contains("CHOCOLET")) c.gameObject.SetActive(false);
        }

        /// <summary>
        /// Child popups close first, then the dialog. The callback, if still pending, reports
        /// whether a wrap was revealed.
        /// </summary>
        public static void CloseValen() {
            var done = valenDone;
            valenDone = null;
            CloseExp();
            CloseGift();
            Close(ref valen);
            done?.Invoke(valenState == 2);
        }

        /// <summary>Remember an unopened basket's code across reopens. Each item id keeps only its
        /// latest code.</summary>
        static int StoredCode(string item) {
            // Entries are "item=code" strings. The '=' in the prefix keeps item "a" from matching
            // "ab=3". Of several entries the last wins, and an unparsable number gives 0, e.g.
            // "x=14" yields 14.
            var codes = EventNet.State(P).BasketCodes;
            string last = codes.LastOrDefault(x => x.StartsWith(item + "="));
            return last != null && int.TryParse(last.Substring(item.Length + 1), out var v) ? v : 0;
        }
        /// <summary>
        /// Drops earlier entries for the id before appending, leaving at most one per item. An
        /// empty id is ignored.
        /// </summary>
        static void StoreCode(string item, int code) {
            if (string.IsNullOrEmpty(item)) return;
            var list = EventNet.State(P).BasketCodes;
            list.RemoveAll(x => x.StartsWith(item + "="));
            list.Add($"{item}={code}");
        }

        /* -------------------------------------------------------- event_exp ---- */

        public static NuiView ExpView => exp;
        /// <summary>
        /// Reused across calls, so a second ShowExp updates the open popup instead of opening
        /// another.
        /// </summary>
        static NuiView exp;

        /// <summary>Show n (0..9999) on the exp popup's digit controls.</summary>
        public static void ShowExp(long n) {
            // Opens the dialog directly, without the handler hook, create sound or art fallback
            // that Open adds.
            var ui = DriftCity.UI.UiManager.Instance;
            if (!ui) return;
            if (!exp) exp = ui.Open(ExpDialog);
            if (!exp) return;
            // Each place value has its own set of digit controls; hide the places not shown.
            n = Math.Max(0, Math.Min(9999, n));
            var divs = new[] { 1, 10, 100, 1000 };
            var digits = new[] { (int)(n % 10), (int)(n / 10 % 10), (int)(n / 100 % 10), (int)(n / 1000 % 10) };
            for (int p = 0; p < 4; p++) {
                // Ones and tens always show. Hundreds show when hundreds or thousands are
                // non-zero, thousands only when non-zero. So 7 shows as 07, 305 as 305, and 1205
                // shows all four digits with the comma.
                bool show = p < 2 || (p == 2 && (digits[2] != 0 || digits[3] != 0)) || (p == 3 && digits[3] != 0);
                for (int d = 0; d < 10; d++)
                    exp.SetVisible($"ID_EVENT_E_EXP_NUMBER_{divs[p]}_{d}", show && d == digits[p]);
            }
            exp.SetVisible("ID_EVENT_E_EXP_PLUS", true);
            exp.SetVisible("ID_EVENT_E_EXP", true);
            exp.SetVisible("ID_EVENT_E_EXP_COMMA", digits[3] != 0);
            EventUi.Sfx("SID_LEVEL_UP");
        }

        /// <summary>
        /// Called from CloseValen so the popup does not outlive its dialog.
        /// </summary>
        static void CloseExp() => Close(ref exp);

        /* ---------------------------------------------------------- event_gift --- */

        public static NuiView GiftView => gift;
        static NuiView gift;
        /// <summary>
        /// Basket item to send, fixed when the dialog opens.
        /// </summary>
        static string giftItem;
        /// <summary>
        /// Name from the last successful search, as spelled by the server; SendGift requires the
        /// typed name to match it.
        /// </summary>
        static string checkedName;

        /// <summary>
        /// The item must still be owned. Both slot images are hidden and the basket shows in SLOTX.
        /// The info text depends on whether the Valentine season is active.
        /// </summary>
        public static void OpenGift(string basketItem) {
            if (basketItem == null || P.Count(basketItem) <= 0) return;
            CloseGift();
            gift = Open(GiftDialog);
            if (!gift) return;
            giftItem = basketItem;
            checkedName = null;
            foreach (var s in new[] { "ID_EVENT_GIFT_SLOT0", "ID_EVENT_GIFT_SLOT1" }) gift.SetVisible(s, false);
            EventUi.Icon(gift, "ID_EVENT_GIFT_SLOTX", basketItem, true);
            gift.SetText("ID_EVENT_GIFT_ITEMINFO",
                SeasonEvents.Is(EventSeason.Valentine)
                    ? EventUi.T("11576", "[Easter Bonus Reward]\nExchange Egg Baskets with your friends and receive three additional items : Easter Rabbit Doll, Battle Zone EXP Ticket, and Passive Assist.")
                    : EventUi.T("11606", "The event period has ended.\nBonus rewards for gift exchanges will now be reduced."));
            gift.SetText("ID_EVENT_GIFT_INFO", EventUi.T("11577", "Please enter a message for this gift."));
        }

        static void Search() {
            if (!gift) return;
            var name = gift.GetInput("ID_EVENT_GIFT_EDIT_RECIEVER").Trim();
            // Names shorter than two characters after trimming are rejected before any request.
            if (name.Length < 2) { ChatBox.System(EventUi.T("10285", "Incorrect character name.")); return; }
            // Offline the check is refused and any earlier confirmed name is dropped, so sending
            // stays blocked.
            if (!OnlineSession.Active) {
                checkedName = null;
                ChatBox.System("Gifts travel through the online server: there is no one to send to offline.");
                return;
            }
            EventNet.Request("valen.check", new Dictionary<string, object> { ["name"] = name },
                () => EventReply.Fail("offline"), r => {
                    // A failed check clears the confirmed name. The comparison in SendGift ignores
                    // case, so "Rex" found as "REX" still matches.
                    checkedName = r.Ok ? MiniJson.S(r.Data, "name", null) : null;
                    ChatBox.System(r.Ok
                        ? EventUi.T("10107", "Correct character name.")
                        : EventUi.T("10106", "Incorrect character name."));
                });
        }

        /// <summary>
        /// Checks run in order and only the first failure is reported: name length, a confirmed
        /// name matching the typed one, a non-empty message, and not the player's own name.
        /// </summary>
        public static void SendGift(Action<bool> done = null) {
            if (!gift) { done?.Invoke(false); return; }
            var name = gift.GetInput("ID_EVENT_GIFT_EDIT_RECIEVER").Trim();
            var msg = gift.GetInput("ID_EVENT_GIFT_EDIT_CONTENT").Trim();
            string why = name.Length < 2 ? EventUi.T("10285", "Incorrect character name.")
                       : !string.Equals(name, checkedName, StringComparison.OrdinalIgnoreCase)
                           ? EventUi.T("10286", "Press the 'Search' button to check the availability of driver name.")
                       : msg.Length == 0 ? EventUi.T("11010", "Type your message here.")
                       : string.Equals(name, P.Name, StringComparison.OrdinalIgnoreCase) ? EventUi.T("10287", "You cannot send a gift to yourself.")
                       : null;
            if (why != null) { ChatBox.System(why); done?.Invoke(false); return; }
            // The fallback always fails, so gifting works only through the server.
            EventNet.Request("valen.gift", new Dictionary<string, object> { ["item"] = giftItem, ["to"] = name, ["message"] = msg },
                () => EventReply.Fail("offline"), r => {
                    if (!r.Ok) { ChatBox.System(r.Error); done?.Invoke(false); return; }
                    // The recipient shown is the one in the reply, or the typed name when the
                    // reply has none.
                    ChatBox.System(EventUi.T("11033", "The message has been sent to %s.", MiniJson.S(r.Data, "to", name)));
                    EventNet.Log(r.Grants);
                    EventUi.Sfx("SID_ITEM_SEND");
                    // After a successful gift the gift dialog closes and the valen dialog's basket
                    // controls are disabled and hidden.
                    CloseGift();
                    BasketGone();
                    done?.Invoke(true);
                });
        }

        /// <summary>
        /// Also called from CloseValen and before each OpenGift, so only one gift dialog exists at
        /// a time.
        /// </summary>
        public static void CloseGift() => Close(ref gift);
    }
}
