/*
 * Runs the post-race reward card pick: sixteen face-down cards, one pick per local player, reveal,
 * then a callback. Everything is static state shared between Open, the per-frame Tick driven by a
 * hidden Runner object, and the coroutines it hosts. Offline, cards are drawn locally, AI rivals
 * take cards on timers and the player's reward is granted at once. Online, cards start blank and
 * are filled in from the "race.pick" reply and from server pick messages through OnPicked. When
 * every card is shown, AutoClose or the OK button calls Close(true), which fires the callback
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Result reward selection. Offline opponents use local PVP_REWARD_* rows on this machine; online races ask the
    /// server for one shared card roll and every human client reveals the same result.</summary>
    public static class PvpRewardPick
    {
        public const int Dialog = 4310000, Cards = 16;
        public const float OfflineSeconds = 10f;

        static NuiView view;
        static Runner runner;
        static Card[] cards;
        static int cursor, myPick = -1;
        static float openedAt;
        static Action done;
        /// <summary>
        /// closing makes sure AutoClose is started only once per open.
        /// </summary>
        static bool online, closing;
        static List<string> offlinePickers;
        /// <summary>
        /// The UiManager that the slot click handlers were registered on, so they are not added
        /// again.
        /// </summary>
        static UiManager hooked;

        public sealed class Card
        {
            public int Type, Amount;
            public string Item;
            public bool Shown;
            public string Picker = "";
        }

        public static bool IsOpen => view;
        public static NuiView View => view;
        public static IReadOnlyList<Card> Shown => cards;
        public static int MyPick => myPick;
        public static bool AllShown => cards != null && cards.All(c => c.Shown);
        static bool Wide => Pvp.Config("PVPReward8X2", 1) != 0;

        /// <summary>
        /// Arena 4 and up uses the high group, 2 and 3 the mid group, and anything lower the low
        /// group.
        /// </summary>
        public static string Group(int arena)
        {
            if (arena >= 4)
                return "rw_battle_high";
            return arena >= 2 ? "rw_battle_mid" : "rw_battle_low";
        }

        public static Card[] Draw(int arena)
        {
            var rows = Pvp.RewardGroup(Group(arena));
            var r = new Card[Cards];
            // Negative probabilities count as zero, both in the total and in the walk below.
            float total = rows.Sum(x => Mathf.Max(0f, x.Prob));
            for (int i = 0; i < Cards; i++)
            {
                // With no rows or zero total weight, the cards alternate between type 3 with 300
                // and type 5 with 100.
                if (rows.Count == 0 || total <= 0f) { r[i] = new Card { Type = i % 2 == 0 ? 3 : 5, Amount = i % 2 == 0 ? 300 : 100 }; continue; }
                // Weighted choice: with weights 1 and 3 and a roll of 0.5, pick is 2, drops to 1
                // after the first row and to -2 after the second, so the second row wins. The last
                // row is the default if pick never goes below zero.
                float pick = UnityEngine.Random.value * total;
                var row = rows[rows.Count - 1];
                foreach (var x in rows)
                {
                    pick -= Mathf.Max(0f, x.Prob);
                    if (pick < 0f) { row = x; break; }
                }
                // "Exp" rows become type 5 and "Mito" rows type 3. Any other row becomes an item
                // card of type 1 with at least one unit.
                r[i] = row.Type == "Exp" ? new Card { Type = 5, Amount = row.Count }
                     : row.Type == "Mito" ? new Card { Type = 3, Amount = row.Count }
                     : new Card { Type = 1, Item = row.Item, Amount = Mathf.Max(1, row.Count) };
            }
            return r;
        }

        public static void Open(int arena, IEnumerable<string> aiPickers, Action onDone)
        {
            var ui = UiManager.Instance;
            // done is stored first so that Finish still runs the caller's callback when no UI or
            // view is available.
            done = onDone;
            if (!ui) { Finish(); return; }
            // Closes any view still open without running a callback and stops its coroutines.
            Close(false);
            online = OnlineSession.Active;
            // Online cards are blank placeholders until the server reveals them.
            cards = online ? Enumerable.Range(0, Cards).Select(_ => new Card()).ToArray() : Draw(arena);
            foreach (var x in cards) x.Shown = false;
            offlinePickers = (aiPickers ?? Enumerable.Empty<string>()).ToList();
            myPick = -1;
            closing = false;
            if (hooked != ui)
            {
                hooked = ui;
                // Each handler captures its own slot copy; using i directly would make every
                // handler see the final loop value.
                for (int i = 0; i < Cards; i++)
                {
                    int slot = i;
                    ui.On(string.Format("ID_PVP_REWARD_SLOT{0:00}", i + 1), _ => Pick(slot));
                }
            }
            view = ui.Open(Dialog);
            if (!view) { Finish(); return; }
            var cell = view.Control("ID_PVP_REWARD_SLOT01");
            var baseIcon = view.Control("ID_PVP_REWARD_BASE");
            // Moves the base icon next to the slot cells, copies the first cell's anchors and
            // pivot, keeps its position, and makes it the first sibling so it draws behind the
            // cells.
            if (cell && baseIcon && baseIcon.transform.parent != cell.transform.parent)
            {
                var rt = (RectTransform)baseIcon.transform;
                var pos = rt.anchoredPosition;
                rt.SetParent(cell.transform.parent, false);
                var anchor = (RectTransform)cell.transform;
                rt.anchorMin = anchor.anchorMin;
                rt.anchorMax = anchor.anchorMax;
                rt.pivot = anchor.pivot;
                rt.anchoredPosition = pos;
                rt.SetAsFirstSibling();
            }
            cursor = new[] { 4, 5, 9, 10 }[UnityEngine.Random.Range(0, 4)];
            openedAt = Time.time;
            view.SetText("ID_PVP_REWARD_DESC", Pvp.Text("11799"));
            var ok = Pvp.ById(view, 4310073);
            if (ok)
            {
                ok.gameObject.SetActive(true);
                // OK stays disabled until Refresh sees every card shown; the click entry also
                // checks AllShown.
                ok.Interactable = false;
                var trigger = ok.gameObject.GetComponent<EventTrigger>();
                if (!trigger) trigger = ok.gameObject.AddComponent<EventTrigger>();
                var pointerClick = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
                pointerClick.callback.AddListener(_ => { if (AllShown) Confirm(); });
                trigger.triggers.Add(pointerClick);
            }
            // The runner is created once and reused; its Update drives Tick.
            if (!runner) runner = new GameObject("PvP Reward Pick").AddComponent<Runner>();
            if (!online) runner.StartCoroutine(OfflineRivals());
            Refresh();
        }

        public static void Pick(int slot)
        {
            if (!view || myPick >= 0 || slot < 0 || slot >= Cards || cards[slot].Shown) return;
            cursor = slot;
            if (online)
            {
                // myPick is set before the reply comes back, which blocks further picks. A failed
                // reply clears it again and shows the server's error.
                myPick = slot;
                OnlineSession.Instance.Net.Request("race.pick", new Dictionary<string, object> { ["slot"] = slot }, r =>
                {
                    if (!MiniJson.B(r, "ok")) { myPick = -1; if (view) UiPopup.Message(MiniJson.S(r, "error")); return; }
                    var c = MiniJson.O(r, "card");
                    if (c != null)
                        Reveal(MiniJson.I(c, "slot"), PlayerProfile.Current?.Name ?? "", MiniJson.I(c, "type"), MiniJson.I(c, "amount"), MiniJson.S(c, "item"));
                });
                Refresh();
                return;
            }
            myPick = slot;
            // Offline, the reward is applied to the profile and saved right away.
            Grant(cards[slot]);
            cards[slot].Picker = PlayerProfile.Current?.Name ?? "Driver";
            cards[slot].Shown = true;
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_RESULT");
            Refresh();
        }

        /// <summary>
        /// Server message that reveals picks, including other drivers' picks, on every online
        /// client.
        /// </summary>
        internal static void OnPicked(Dictionary<string, object> m)
        {
            if (cards == null) return;
            foreach (var p in (MiniJson.L(m, "picks") ?? new List<object>()).OfType<Dictionary<string, object>>())
                Reveal(MiniJson.I(p, "slot"), MiniJson.S(p, "name"), MiniJson.I(p, "type"), MiniJson.I(p, "amount"), MiniJson.S(p, "item"));
        }

        static void Reveal(int slot, string name, int type, int amount, string item)
        {
            if (cards == null || slot < 0 || slot >= Cards) return;
            var c = cards[slot];
            c.Type = type; c.Amount = amount; c.Item = item; c.Picker = name ?? ""; c.Shown = true;
            // Matching the local profile name also restores myPick when the server reports this
            // player's own card.
            if (!string.IsNullOrEmpty(name) && name == PlayerProfile.Current?.Name) myPick = slot;
            Refresh();
        }

        static void Grant(Card c)
        {
            var p = PlayerProfile.Current;
            if (p == null) return;
            // The level is taken before the grant so that an experience card that crosses a level
            // can be detected.
            int lvl = p.Level;
            if (c.Type == 3) p.Mito += c.Amount;
            else if (c.Type == 5) p.AddExp(c.Amount);
            else if (c.Type == 1 && !string.IsNullOrEmpty(c.Item)) p.Give(c.Item, c.Amount);
            p.Save();
            GameFlow.Instance?.RefreshHud();
            ChatBox.System(CardText(c));
            if (p.Level > lvl) { ChatBox.System("Congratulations! You have leveled up!"); GameEffects.LevelUp(null); }
        }

        public static string CardText(Card c)
        {
            switch (c.Type)
            {
                case 3: return Pvp.Text("11197", c.Amount);
                // Type 4 never comes out of Draw; it is only handled here and in Refresh.
                case 4: return Pvp.Text("11199", c.Amount);
                case 5: return Pvp.Text("11198", c.Amount);
                default: return string.IsNullOrEmpty(c.Item) ? "" : EventItems.Name(c.Item) + (c.Amount > 1 ? " x" + c.Amount : "");
            }
        }

        static IEnumerator OfflineRivals()
        {
            // Iterates a snapshot of the names. Each AI waits 0.4–1.6 seconds, then takes a random
            // hidden card other than the one under the cursor. The loop stops if the view closes
            // or nothing is left.
            foreach (string name in offlinePickers.ToList())
            {
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.4f, 1.6f));
                if (!view) yield break;
                var free = Enumerable.Range(0, Cards).Where(i => !cards[i].Shown && i != cursor).ToList();
                if (free.Count == 0) yield break;
                int slot = free[UnityEngine.Random.Range(0, free.Count)];
                cards[slot].Picker = name;
                cards[slot].Shown = true;
                Refresh();
            }
        }

        static void Tick()
        {
            if (!view) return;
            Keys();
            float age = Time.time - openedAt;
            // Offline, after 10 seconds a player who has not picked gets a random hidden card, and
            // then every card is shown.
            if (!online && age >= OfflineSeconds && !AllShown)
            {
                if (myPick < 0)
                {
                    var free = Enumerable.Range(0, Cards).Where(i => !cards[i].Shown).ToList();
                    if (free.Count > 0) Pick(free[UnityEngine.Random.Range(0, free.Count)]);
                }
                foreach (var c in cards) c.Shown = true;
                Refresh();
            }
            // Offline, the rest of the cards are revealed early once the player has picked and
            // every AI name appears as a picker.
            if (!online && myPick >= 0 && offlinePickers.All(n => cards.Any(c => c.Picker == n)) && !AllShown)
            {
                foreach (var c in cards) c.Shown = true;
                Refresh();
            }
            // AutoClose confirms 3 seconds after everything is shown, unless the player confirms
            // first.
            if (AllShown && !closing) { closing = true; runner.StartCoroutine(AutoClose()); }
            DrawLights(age);
        }

        static IEnumerator AutoClose()
        {
            yield return new WaitForSeconds(3f);
            if (view) Confirm();
        }

        static void Keys()
        {
            var k = Keyboard.current;
            if (k == null || UiPopup.IsOpen) return;
            int cols = Wide ? 8 : 4;
            // Left and right stay within the row, while up and down wrap around the grid. With 4
            // columns, up from 1 gives (1 - 4 + 16) % 16 = 13.
            if (k.leftArrowKey.wasPressedThisFrame && cursor % cols > 0) cursor--;
            if (k.rightArrowKey.wasPressedThisFrame && cursor % cols < cols - 1) cursor++;
            if (k.upArrowKey.wasPressedThisFrame) cursor = (cursor - cols + Cards) % Cards;
            if (k.downArrowKey.wasPressedThisFrame) cursor = (cursor + cols) % Cards;
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame)
            {
                // Once everything is shown, the same key confirms instead of picking.
                if (AllShown) Confirm(); else Pick(cursor);
            }
            if (k.anyKey.wasPressedThisFrame) Refresh();
        }

        static void DrawLights(float t)
        {
            // The B light shows for the first 2.5 seconds, Y from 2.5 to 5, and R from 5 on; each
            // light has a grey counterpart showing when it is off.
            bool b = t < 2.5f, y = t >= 2.5f && t < 5f, r = t >= 5f;
            view.SetVisible("ID_PVP_REWARD_SIGNAL_B", b);
            view.SetVisible("ID_PVP_REWARD_SIGNAL_GREY_B", !b);
            view.SetVisible("ID_PVP_REWARD_SIGNAL_Y", y);
            view.SetVisible("ID_PVP_REWARD_SIGNAL_GREY_Y", !y);
            view.SetVisible("ID_PVP_REWARD_SIGNAL_R", r);
            view.SetVisible("ID_PVP_REWARD_SIGNAL_GREY_R", !r);
        }

        public static void Refresh()
        {
            if (!view || cards == null) return;
            for (int i = 0; i < Cards; i++)
            {
                string n = (i + 1).ToString("00");
                var c = cards[i];
                var slot = view.Control("ID_PVP_REWARD_SLOT" + n);
                // A card is clickable only while it is hidden and the local player has not picked
                // yet.
                if (slot) { slot.gameObject.SetActive(true); slot.Interactable = !c.Shown && myPick < 0; }
                // Hidden cards get a null icon; item cards use their item key as the icon.
                string icon = !c.Shown ? null
                            : c.Type == 3 ? "i_d_m_1m"
                            : c.Type == 4 ? "i_n_00050"
                            : c.Type == 5 ? "exp_icon" : c.Item;
                if (slot) EventUi.Icon(view, "ID_PVP_REWARD_SLOT" + n, icon, true);
                view.SetVisible("ID_PVP_REWARD_SEL" + n, i == cursor && !AllShown);
                view.SetVisible("ID_PVP_REWARD_NAME" + n, c.Shown && c.Picker.Length > 0);
                view.SetText("ID_PVP_REWARD_NAME" + n, c.Picker);
                view.SetVisible("ID_PVP_REWARD_ITEM" + n, c.Shown);
                view.SetText("ID_PVP_REWARD_ITEM" + n, c.Shown ? CardText(c) : "");
            }
            var ok = Pvp.ById(view, 4310073);
            if (ok) ok.Interactable = AllShown;
        }

        static void Confirm() { Close(true); }

        static void Finish()
        {
            // done is cleared before the call so the callback runs once even if it reopens the
            // dialog.
            var f = done;
            done = null;
            f?.Invoke();
        }

        public static void Close(bool finish)
        {
            var ui = UiManager.Instance;
            // Without a UiManager, the view's object is destroyed directly.
            if (view) { if (ui) ui.Close(view); else UnityEngine.Object.Destroy(view.gameObject); }
            view = null;
            if (runner) runner.StopAllCoroutines();
            if (finish) Finish();
        }

        sealed class Runner : MonoBehaviour
        {
            void Update() => PvpRewardPick.Tick();
        }
    }
}
