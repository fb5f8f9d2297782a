/*
 * Sells scratch cards, scratches one at a time in a single dialog, and tracks how many cards were
 * scratched today against three milestone thresholds. BuyCard swaps Mito for a card. Open builds
 * the dialog, and its button calls Scratch. Scratch sends a request with ScratchOffline as the
 * local handler, stores exactly three prizes and restarts the EventAnim clock, whose Tick uncovers
 * one column every two seconds. All state is static and belongs to one open dialog at a time;
 * Close clears it and reports any pending callback as false.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using Stash = System.Collections.Generic.Dictionary<string, object>;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>Scratch card window. Scratching spends one card, draws loot from the card's pool and adds
    /// one to the day's total; the total decides which milestone prizes the gauge shows.</summary>
    public static class Lotto
    {
        public const int Dialog = 3860000;
        public static readonly int[] Goals = { 50, 150, 500 };
        public static readonly int[] OfflineGoals = { 5, 15, 50 };
        public static readonly string[] GoalPrizes = { "lotto_00002", "lotto_00003", "lotto_00004" };
        /// <summary>Battle EXP bonus percent per milestone cleared.</summary>
        public static readonly int[] GoalExpPct = { 5, 10, 30 };
        static PlayerProfile P { get { return PlayerProfile.Current; } }

        static NuiView view;
        static string card;
        static List<DriftCity.Core.RewardGrant> prizes;
        static System.Action<bool> onDone;
        static bool scratching;

        public static NuiView View { get { return view; } }
        public static bool IsOpen { get { return (bool)view; } }
        public static IReadOnlyList<DriftCity.Core.RewardGrant> LastPrizes { get { return prizes; } }
        public static bool Done { get { return (bool)view && prizes != null && !scratching; } }

        /// <summary>
        /// The price is taken from the catalogue row, or 500 when the row or its price is missing,
        /// raised to at least 1 and then multiplied by 100: a row price of 3 gives 300, a missing
        /// row gives 50000, and a price of 0 gives 100.
        /// </summary>
        public static long CardPrice(string cardId) { return System.Math.Max(1, EventItems.Row(cardId)?.Price ?? 500) * 100; }

        /// <summary>The scratch cards on sale right now — those whose pool the catalogue ships.</summary>
        public static IEnumerable<string> Cards
        {
            get
            {
                // This is a fixed list that is filtered at each read, so a card whose pool the
                // catalogue lacks is not offered.
                return new[] { "lotto_scratchies_Natura", "lotto_scratchies_Dew", "lotto_scratchies_Serpens",
                    "lotto_scratchies_SoraGT", "lotto_scratchies_Leopard", "lotto_scratchies_widow" }
                    .Where(c => EventItems.Pools.Has(EventItems.Pool(c)));
            }
        }

        public static void BuyCard(string cardId, System.Action<bool> done = null)
        {
            DriftCity.Game.EventNet.Request("lotto.buy", new Stash { { "item", cardId } }, () =>
            {
                // This is the local handler: it checks the type and the balance before it changes
                // anything, so a rejected purchase leaves Mito and the inventory untouched.
                if (EventItems.Type(cardId) != "lotto") return EventReply.Fail("That isn't a scratch card.");
                var price = CardPrice(cardId);
                if (P.Mito < price) return EventReply.Fail(EventUi.T("10293", "You do not have enough Mito for this transaction."));
                P.Mito -= price;
                P.Give(cardId, 1);
                return new EventReply { Ok = true };
            }, r =>
            {
                // The reply callback runs on success and on failure alike, and passes r.Ok to done
                // in both cases.
                if (!r.Ok) DriftCity.UI.UiPopup.Message(r.Error ?? "That didn't work.");
                else { EventUi.Sfx("SID_ITEM_BUY"); DriftCity.Net.ChatBox.System("Obtained " + EventItems.Name(cardId) + "."); }
                done?.Invoke(r.Ok);
            });
        }

        /// <summary>Cards scratched today + the thresholds (online: the server's count; offline: the local day's).</summary>
        public static (int cards, int[] goals) Gauge()
        {
            var srv = SeasonEvents.ServerState;
            // When online, the server's count is paired with the larger Goals. Offline, a count
            // saved on an earlier day reads as 0, so the gauge resets at the day boundary without
            // any write.
            if (OnlineSession.Active && srv != null) return (MiniJson.I(srv, "lottoCards"), Goals);
            var st = DriftCity.Game.EventNet.State(P);
            return ((st.LottoDay == DriftCity.Game.EventNet.Today ? st.LottoCards : 0), OfflineGoals);
        }

        /// <summary>EXP bonus percent for the highest of today's scratch milestones that has been reached.</summary>
        public static int BattleExpBonusPct
        {
            // The loop checks all three thresholds in order and keeps the last one reached, which
            // is the highest because the thresholds ascend. For example, 20 offline cards clear 5
            // and 15, which gives 10.
            get { var (cards, goals) = Gauge(); int pct = 0; for (int i = 0; i < 3; i++) if (cards >= goals[i]) pct = GoalExpPct[i]; return pct; }
        }

        public static void Open(string cardId, System.Action<bool> done)
        {
            var ui = UiManager.Instance;
            if (!ui || P == null) { done?.Invoke(false); return; }
            // Close runs before the new callback is stored, so the previous dialog's pending
            // callback receives false and the new one is not fired by mistake.
            Close();
            view = ui.Open(Dialog);
            EventArtFallback.Apply(view);
            // When the dialog could not be created, done gets false and the static state stays as
            // Close left it.
            if (!view) { done?.Invoke(false); return; }
            card = cardId; onDone = done; prizes = null; scratching = false;
            EventUi.Backdrop(view, new Vector2(12, 128), new Vector2(330, 450));
            // EventAnim calls Tick every frame from now on, but Tick does nothing until Scratch
            // sets scratching.
            view.gameObject.AddComponent<EventAnim>().Tick = Tick;
            view.SetText("ID_LOTTO_TITLE", EventUi.T("10976", "100% Success Instant Scratch Card"));
            for (int c = 1; c <= 3; c++) view.SetText("ID_LOTTO_PRIZETEXT_" + c, EventUi.T("10978", "What item will you win?"));
            for (int c = 1; c <= 3; c++)
            for (int i = 1; i <= 6; i++)
            {
                // Each of the three columns has six cover panels; only the first one is shown, at
                // full opacity, until a scratch starts.
                view.SetVisible($"ID_LOTTO_PRIZESCRATCH_{c}{i}", i == 1);
                EventUi.Alpha(view, $"ID_LOTTO_PRIZESCRATCH_{c}{i}", 1f);
            }
            view.SetEnabled("ID_LOTTO_GETPRIZE", true);
            view.SetEnabled("ID_LOTTO_CANCEL", true);
            ShowGauge();
            ui.On("ID_LOTTO_GETPRIZE", _ => Scratch());
            ui.On("ID_LOTTO_CANCEL", _ => Close());
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        /// <summary>The "today's cards" row: how far the bar has filled toward the next milestone.</summary>
        static void ShowGauge()
        {
            if (!view) return;
            var (cards, goals) = Gauge();
            // Example: 200 online cards clear two milestones, so prev is 150, next is 500 and frac
            // is 50/350, about 0.14. Past the last milestone, the bar is full. Max(1, …) guards
            // the division.
            int cleared = goals.Count(G => cards >= G);
            int prev = cleared == 0 ? 0 : goals[cleared - 1];
            int next = cleared < 3 ? goals[cleared] : goals[2];
            float frac = cleared >= 3 ? 1 : Mathf.Clamp01((float)(cards - prev) / Mathf.Max(1, next - prev));
            var bar = view.Control("ID_LOTTO_GAUGE");
            if (bar) foreach (var img in bar.GetComponentsInChildren<UnityEngine.UI.RawImage>(true))
            {
                var rt = img.rectTransform; var g0 = img.gameObject.GetComponent<GaugeWidth>();
                // GaugeWidth stores the first-seen width and UV rect, so each refresh scales from
                // the full size instead of shrinking the already scaled bar again.
                if (!g0) { g0 = img.gameObject.AddComponent<GaugeWidth>(); g0.Width = rt.sizeDelta.x; g0.Uv = img.uvRect; }
                rt.sizeDelta = new Vector2(g0.Width * frac, rt.sizeDelta.y);
                img.uvRect = new Rect(g0.Uv.x, g0.Uv.y, g0.Uv.width * frac, g0.Uv.height);
            }
            // The current icon shows the prize of the highest milestone cleared, or lotto_00001
            // when none is cleared. The next icon stays on the last prize once all three are
            // cleared.
            EventUi.Icon(view, "ID_LOTTO_SERVERPRIZE_CURRENT", cleared > 0 ? GoalPrizes[cleared - 1] : "lotto_00001");
            EventUi.Icon(view, "ID_LOTTO_SERVERPRIZE_NEXT", cleared < 3 ? GoalPrizes[cleared] : GoalPrizes[2]);
        }

        sealed class GaugeWidth : MonoBehaviour { public float Width; public Rect Uv; }

        public static void Scratch()
        {
            // Only one scratch is allowed per opening: once prizes are set, or while the reveal is
            // running, further presses are ignored.
            if (!view || scratching || prizes != null) return;
            view.SetEnabled("ID_LOTTO_GETPRIZE", false);
            view.SetEnabled("ID_LOTTO_CANCEL", false);
            // The card id is copied before the request, so both the request and the local handler
            // use the card chosen when the player pressed the button.
            var c = card;
            DriftCity.Game.EventNet.Request("lotto.scratch", new Stash { { "item", c } }, () => ScratchOffline(P, c, DriftCity.Game.EventNet.Rng), r =>
            {
                // On failure only Cancel is re-enabled; the scratch button stays disabled. The
                // callback is fired and then nulled, so Close will not report a second time.
                if (!r.Ok) { DriftCity.UI.UiPopup.Message(r.Error ?? "That didn't work."); if (view) view.SetEnabled("ID_LOTTO_CANCEL", true); onDone?.Invoke(false); onDone = null; return; }
                // The grants are cut to three and padded with Bust entries, so Tick and Reveal
                // always have a prize for every column; a single grant gets two fillers.
                prizes = r.Grants.Take(3).ToList();
                while (prizes.Count < 3) prizes.Add(new DriftCity.Core.RewardGrant { Kind = DriftCity.Core.GrantKind.Bust, ItemId = "lotto_00001" });
                scratching = true;
                // Restart sets the clock to 0 for the reveal, and the gauge refreshes to include
                // this card.
                if (view) { view.GetComponent<EventAnim>().Restart(); ShowGauge(); }
                // Success is reported as soon as the prizes arrive, before the animation ends.
                onDone?.Invoke(true); onDone = null;
            });
        }

        /// <summary>Spend one card and draw its prizes; bumps the day's total. Pure on a profile.</summary>
        public static EventReply ScratchOffline(PlayerProfile p, string cardId, System.Random rng)
        {
            // Every check runs before Take, so a rejected scratch spends no card.
            if (EventItems.Type(cardId) != "lotto") return EventReply.Fail("That isn't a scratch card.");
            var pool = EventItems.Pool(cardId);
            if (!EventItems.Pools.Has(pool)) return EventReply.Fail("This card can't be scratched.");
            if (!DriftCity.Game.EventNet.Take(p, cardId, 1)) return EventReply.Fail("You don't have that card.");
            var prizes = EventItems.Pools.Draw(pool, p.Level, rng);
            DriftCity.Game.EventNet.Apply(p, prizes);
            var st = DriftCity.Game.EventNet.State(p);
            // A stored day other than today resets the count first, so the first scratch of a new
            // day records 1.
            if (st.LottoDay != DriftCity.Game.EventNet.Today) { st.LottoDay = DriftCity.Game.EventNet.Today; st.LottoCards = 0; }
            st.LottoCards++;
            return new EventReply { Ok = true, Grants = prizes };
        }

        static void Tick(float t)
        {
            if (!view || !scratching || prizes == null) return;
            // One column opens every two seconds. At t = 3.1, revealed is 1: column 1 shows its
            // prize, column 2 flickers, and column 3 keeps its cover.
            int revealed = Mathf.Clamp((int)(t / 2f), 0, 3);
            for (int c = 1; c <= 3; c++)
            {
                // The third column flickers among five panels, the others among six; Random.Range
                // with integers excludes its upper bound, which gives 1..panels.
                int panels = c == 3 ? 5 : 6;
                if (c - 1 < revealed)
                {
                    Reveal(c);
                }
                else if (c - 1 == revealed)
                {
                    int pick = Random.Range(1, panels + 1);
                    for (int i = 1; i <= 6; i++)
                    {
                        string id = $"ID_LOTTO_PRIZESCRATCH_{c}{i}";
                        view.SetVisible(id, i == pick);
                        if (i == pick) EventUi.Alpha(view, id, Random.Range(0.4f, 1f));
                    }
                    view.SetText("ID_LOTTO_PRIZETEXT_" + c, EventUi.T("10979", "Scratching the card to see the winning item."));
                }
            }
            // At six seconds, clearing scratching stops further ticks through the guard above and
            // makes Done true. The final reveal also covers any column skipped between frames.
            if (t >= 2f * 3f)
            {
                scratching = false;
                for (int c = 1; c <= 3; c++) Reveal(c);
                view.SetEnabled("ID_LOTTO_CANCEL", true);
                EventUi.Sfx("SID_ITEM_DROP_GET2");
                DriftCity.Net.ChatBox.System(EventUi.T("10977", "Any winning item will be saved in your [F3] inventory."));
                DriftCity.Game.EventNet.Log(prizes);
            }
        }

        static void Reveal(int c)
        {
            if (!view || prizes == null || c > prizes.Count) return;
            var g = prizes[c - 1];
            // All six panels are hidden and panel 1 is reused to show the prize icon at full
            // opacity.
            for (int i = 1; i <= 6; i++) view.SetVisible($"ID_LOTTO_PRIZESCRATCH_{c}{i}", false);
            var id = $"ID_LOTTO_PRIZESCRATCH_{c}1";
            view.SetVisible(id, true);
            EventUi.Alpha(view, id, 1f);
            EventUi.Icon(view, id, EventItems.Icon(g));
            view.SetText("ID_LOTTO_PRIZETEXT_" + c, EventItems.Describe(g));
        }

        public static void Close()
        {
            // The callback is copied and nulled before it is invoked, so a Close reached from
            // inside it cannot fire it twice. prizes is kept, so LastPrizes still reads after
            // closing.
            if (view && UiManager.Instance) UiManager.Instance.Close(view);
            view = null; scratching = false;
            if (onDone != null) { var d = onDone; onDone = null; d(false); }
        }
    }
}
