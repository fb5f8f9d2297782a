/*
 * Runs the fall harvest season event: crafting ingredient boxes, delivering finished boxes to a
 * restaurant for receipts, exchanging receipts for tiered rewards, plus basket crafting and piece
 * combining. UI entry points go through Request, which passes EventNet a message type, a body and
 * an offline function. The *Offline methods hold the rules: they check and deduct items on the
 * PlayerProfile and return an EventReply whose Grants drive the popups. Delivered receipts add up
 * in EventNet.State(p).HarvestReceipts, which Step turns into the reward tier that exchanges use.
 * EventPopup queues result dialogs so they appear one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
public static class Harvest
{
    /// <summary>
    /// Raw tier thresholds; Step divides each by its scale before comparing, so at the default
    /// scale of 10,000 they become 100, 1,000, 5,000 and 10,000.
    /// </summary>
    public static readonly long[] Steps = { 1_000_000, 10_000_000, 50_000_000, 100_000_000 };

    public const string Recipe = "event_box_recipe_n";
    public const string NormalBox = "event_normalbox_n";
    public const string IceBox = "event_icebox_n";
    public const string Receipt = "event_receipt_01";

    /// <summary>
    /// Items and counts used up for each box crafted.
    /// </summary>
    public static readonly (string ItemId, int Count)[] BoxIngredients =
    {
        ("event_vegetable_n", 12), ("event_fish_n", 6), ("event_fruit_n", 4), ("event_meat_n", 3),
    };
    /// <summary>
    /// Order matters: DeliverOffline hands in the first box held in this list, so result_03 goes
    /// before result_02 and result_01.
    /// </summary>
    public static readonly string[] Boxes = { "eventbox_result_03", "eventbox_result_02", "eventbox_result_01" };

    private static PlayerProfile P => PlayerProfile.Current;

    private static int StepScale => OnlineSession.Active ? 1000 : 10_000;

    public static void CraftBox(string recipe, Action<bool> done) => HarvestScreens.OpenAutumn(recipe, done);

    public static EventReply CraftBoxOffline(PlayerProfile p, bool ice, System.Random rng)
    {
        // All checks run before any deduction, so a failed craft leaves the profile unchanged.
        if (p.Count(Recipe) <= 0) return EventReply.Fail("You need the Box Recipe.");
        string box = ice ? IceBox : NormalBox;
        if (p.Count(box) <= 0) return EventReply.Fail($"You need a {EventItems.Name(box)}.");
        foreach (var (id, n) in BoxIngredients)
            if (p.Count(id) < n) return EventReply.Fail($"Not enough {EventItems.Name(id)} ({p.Count(id)}/{n}).");
        foreach (var (id, n) in BoxIngredients) p.Give(id, -n);
        p.Give(box, -1);
        // Take(1) keeps at most one grant, however many the pool draw returns.
        var gs = EventItems.Pools.Draw(ice ? "box_recipe_ice_result" : "box_recipe_normal_result", p.Level, rng).Take(1).ToList();
        EventNet.Apply(p, gs);
        return new EventReply { Ok = true, Grants = gs };
    }

    public static void Restaurant(string city) => MissionUi.Script(EventUi.Ment("GHRestaurant"), "Restaurant Chef", true, () =>
    {
        MissionUi.CloseScript();
        // With no finished box, the chef offers a box for sale instead of sending a delivery
        // request.
        if (!Boxes.Any(b => P.Count(b) > 0)) { OfferBoxes(); return; }
        Request("harvest.deliver", new(), () => DeliverOffline(P, EventNet.Rng), r =>
        {
            // Only grants of the receipt item are counted; other grants in the reply are ignored
            // for the popup text.
            int receipts = r.Grants.Where(g => g.ItemId == Receipt).Sum(g => g.Count);
            // Grade 3 or more picks Accept1, grade 2 picks Accept2, and anything lower picks
            // Accept3.
            int grade = MiniJson.I(r.Data, "grade");
            MissionUi.Script(EventUi.Ment(grade >= 3 ? "GHRestaurantAccept1" : grade == 2 ? "GHRestaurantAccept2" : "GHRestaurantAccept3"),
                "Restaurant Chef",
                onClose: () => EventPopup.Show(Receipt, EventUi.T("11899", "Fall Harvest Event : Reward for restaurant supplement"),
                    EventUi.T("11902", "You obtained %d items for Reward for restaurant supplement.", receipts)));
        }, () => MissionUi.Script(EventUi.Ment("GHRestaurantAcceptFail"), "Restaurant Chef"));
    });

    private static void OfferBoxes()
    {
        // Falls back to 500 when the normal box has no row, and never shows a price below 1.
        long price = Math.Max(1, EventItems.Row(NormalBox)?.Price ?? 500);
        string pitch = EventItems.Desc(Recipe);
        // Only the last line of the cleaned fail dialogue is reused as the lead-in to the purchase
        // question.
        MissionUi.Confirm($"{ItemCatalog.Clean(EventUi.Ment("GHRestaurantAcceptFail")).Split('\n').LastOrDefault()}\n\n" +
            $"{pitch}\nBuy a {EventItems.Name(NormalBox)} for {price:N0} Mito?",
            () => Request("harvest.buybox", new() { ["ice"] = false }, () => BuyBoxOffline(P, false),
                r => ChatBox.System($"Obtained {EventItems.Name(NormalBox)}.")));
    }

    public static EventReply BuyBoxOffline(PlayerProfile p, bool ice)
    {
        string box = ice ? IceBox : NormalBox;
        int price = EventItems.Row(box)?.Price ?? (ice ? 1000 : 500);
        // Cost is floored at 1, so a zero or negative table price still charges 1 Mito.
        long cost = Math.Max(1, price);
        if (p.Mito < cost) return EventReply.Fail(EventUi.T("10293", "You do not have enough Mito for this transaction."));
        p.Mito -= cost;
        p.Give(box, 1);
        var gs = new List<RewardGrant> { new() { Kind = GrantKind.Item, ItemId = box, Count = 1 } };
        // A recipe is added only when the player holds none, and it is reported as a second grant.
        if (p.Count(Recipe) <= 0) { p.Give(Recipe, 1); gs.Add(new() { Kind = GrantKind.Item, ItemId = Recipe, Count = 1 }); }
        return new EventReply { Ok = true, Grants = gs };
    }

    public static EventReply DeliverOffline(PlayerProfile p, System.Random rng)
    {
        if (!SeasonEvents.Is(EventSeason.Harvest)) return EventReply.Fail("The harvest event isn't running.");
        // Picks the first box in Boxes order that the player holds.
        string box = Boxes.FirstOrDefault(b => p.Count(b) > 0);
        if (box == null) return EventReply.Fail("no box");
        p.Give(box, -1);
        // Receipts per grade come from the box row's Value. A missing row or a value below 1 gives
        // 1.
        int step = Math.Max(1, EventItems.Row(box)?.Value ?? 1);
        // An empty evaluation draw counts as grade 1. For example, grade 2 and a box Value of 5
        // give 10 receipts.
        int grade = EventItems.Pools.Draw("restaurant_evaluation", p.Level, rng).FirstOrDefault()?.Count ?? 1;
        int receipts = grade * step;
        var gs = new List<RewardGrant> { new() { Kind = GrantKind.Item, ItemId = Receipt, Count = receipts } };
        EventNet.Apply(p, gs);
        // This running total is what ExchangeOffline passes to Step to choose the reward tier.
        EventNet.State(p).HarvestReceipts += receipts;
        // Grade is stored as a double; Restaurant reads it back with MiniJson.I.
        return new EventReply { Ok = true, Grants = gs, Data = { ["grade"] = (double)grade } };
    }

    /// <summary>
    /// Uses the local total when offline or before any server state has loaded, otherwise the
    /// server's harvestReceipts field.
    /// </summary>
    public static long ReceiptTotal =>
        !OnlineSession.Active || SeasonEvents.ServerState == null
            ? EventNet.State(P).HarvestReceipts
            : (long)MiniJson.N(SeasonEvents.ServerState, "harvestReceipts");

    public static int Step(long total, int scale = 10_000)
    {
        int step = 1;
        // Each threshold reached adds one tier. For example, a total of 1,200 at scale 10,000
        // passes 100 and 1,000, giving step 3. The cap of 5 matches the four thresholds plus the
        // base step.
        foreach (long x in Steps) if (total >= x / scale) step++;
        return Mathf.Min(step, 5);
    }

    public static void Distribution(string city) =>
        MissionUi.Script(EventUi.Ment("GHDistribution"), "Distribution Center Clerk", true, () =>
        {
            MissionUi.CloseScript();
            // Online, the server event state is refreshed before the thanks screen opens, so it
            // shows current totals.
            if (OnlineSession.Active) SeasonEvents.Refresh(HarvestScreens.OpenThanks);
            else HarvestScreens.OpenThanks();
        });

    public static EventReply ExchangeOffline(PlayerProfile p, System.Random rng)
    {
        // The receipt is taken first, so it is spent even when the tier has no reward rows.
        if (!EventNet.Take(p, Receipt, 1)) return EventReply.Fail(EventUi.T("11912", "Need more receipt item."));
        // Uses the default scale of 10,000. For example, step 3 reads pool receipt_reward_step_03.
        int step = Step(EventNet.State(p).HarvestReceipts);
        var rows = EventItems.Pools.Rows($"receipt_reward_step_{step:00}").Where(x => x.Probability > 0).ToList();
        var r = new EventReply { Ok = true };
        if (rows.Count == 0) return r;
        // Weighted pick. For probabilities 50, 30 and 20 and a draw of 0.6, roll is 60;
        // subtracting 50 leaves 10, and subtracting 30 goes below zero, so the second row wins.
        // win starts at the last row in case rounding keeps roll from going below zero.
        double roll = rng.NextDouble() * rows.Sum(x => x.Probability);
        var win = rows.Last();
        foreach (var row in rows) { roll -= row.Probability; if (roll < 0) { win = row; break; } }
        r.Data["rank"] = (double)win.Etc;
        // Only ranks 1 to 4 grant an item, drawn from the pool the winning row names. Other ranks
        // return a reply with only the rank.
        if (win.Etc is >= 1 and <= 4)
        {
            r.Grants = EventItems.Pools.Draw(win.ItemId, p.Level, rng).Take(1).ToList();
            EventNet.Apply(p, r.Grants);
        }
        return r;
    }

    #region Basket
    public static void CraftBasket(string recipe, Action<bool> done) => HarvestScreens.OpenRecipe(recipe, done);

    /// <summary>
    /// Chocolate counts (black, white, pink) that each basket recipe needs.
    /// </summary>
    public static readonly Dictionary<string, (int Black, int White, int Pink)> BasketNeeds = new()
        { { "g_choco_recipe", (10, 0, 0) }, { "h_choco_recipe", (3, 7, 0) }, { "s_choco_recipe", (3, 3, 4) } };

    public static EventReply BasketOffline(PlayerProfile p, string recipe, System.Random rng)
    {
        if (!BasketNeeds.TryGetValue(recipe, out var need) || p.Count(recipe) <= 0) return EventReply.Fail("You need the recipe.");
        // Twinkling wrapping is used before careful wrapping when both are held.
        string wrap = p.Count("twinkling_wrapping") > 0 ? "twinkling_wrapping" : p.Count("careful_wrapping") > 0 ? "careful_wrapping" : null;
        if (wrap == null) return EventReply.Fail($"You need {EventItems.Name("careful_wrapping")}.");
        if (p.Count("black_chocolete") < need.Black || p.Count("white_chocolete") < need.White || p.Count("pink_chocolete") < need.Pink)
            return EventReply.Fail("Not enough eggs.");
        p.Give(wrap, -1); p.Give("black_chocolete", -need.Black);
        if (need.White > 0) p.Give("white_chocolete", -need.White);
        if (need.Pink > 0) p.Give("pink_chocolete", -need.Pink);
        // Pool name is built from the recipe's first letter and the wrapping, such as
        // rw_g_recipe_twinkling for g_choco_recipe with twinkling wrapping.
        string pool = "rw_" + recipe[0] + "_recipe_" + (wrap == "twinkling_wrapping" ? "twinkling" : "careful");
        var gs = EventItems.Pools.Draw(pool, p.Level, rng).Take(1).ToList();
        EventNet.Apply(p, gs);
        return new EventReply { Ok = true, Grants = gs };
    }
    #endregion

    #region Combine
    /// <summary>
    /// Handles two row kinds. A piece row names its result in Col4 and the number of copies needed
    /// in Col5. A reward_piece row names a pool in Col4; the pool's rows list the needed items, and
    /// the first usable EtcStr is the result. Returns null for anything else.
    /// </summary>
    public static (string Result, List<(string Item, int Count)> Need)? PieceSet(string item)
    {
        var row = EventItems.Row(item);
        if (row == null) return null;
        if (row.Type == "piece" && row.Col4.Length > 0 && int.TryParse(row.Col5, out int n) && n > 0) return (row.Col4, new() { (item, n) });
        if (row.Type == "reward_piece" && EventItems.Pools.Has(row.Col4))
        {
            var rows = EventItems.Pools.Rows(row.Col4);
            string result = rows.Select(r => r.EtcStr).FirstOrDefault(s => !string.IsNullOrEmpty(s) && s != "n/a");
            if (result == null) return null;
            // Counts below 1 become 1. Distinct removes only exact item and count duplicates.
            return (result, rows.Select(r => (r.ItemId, Math.Max(1, r.Count))).Distinct().ToList());
        }
        return null;
    }

    public static void Combine(string item, Action<bool> done) =>
        Request("event.combine", new() { ["item"] = item }, () => CombineOffline(P, item), r =>
        {
            // The popup shows the first grant's item and always reports a count of 1.
            EventPopup.Show(r.Grants.FirstOrDefault()?.ItemId, EventUi.T("sumfest_event1", "Event!!"),
                EventUi.T("sumfest_event2", "You have used %s and obtained %s %d!", EventItems.Name(item), EventItems.Name(r.Grants.FirstOrDefault()?.ItemId), 1));
            done?.Invoke(true);
        }, () => done?.Invoke(false));

    public static EventReply CombineOffline(PlayerProfile p, string item)
    {
        var set = PieceSet(item);
        if (set == null) return EventReply.Fail("This can't be combined.");
        foreach (var (id, n) in set.Value.Need) if (p.Count(id) < n) return EventReply.Fail(EventUi.T("11901", "Combination Failed. Not all pieces are gathered."));
        foreach (var (id, n) in set.Value.Need) p.Give(id, -n);
        var gs = new List<RewardGrant> { new() { Kind = GrantKind.Item, ItemId = set.Value.Result, Count = 1 } };
        EventNet.Apply(p, gs);
        return new EventReply { Ok = true, Grants = gs };
    }
    #endregion

    #region Request
    private static void Request(string type, Dictionary<string, object> body, Func<EventReply> offline, Action<EventReply> ok, Action fail = null) =>
        EventNet.Request(type, body, offline, r =>
        {
            // Failures show their error unless it is null or the internal no box marker. The fail
            // callback runs either way. Successes play the drop sound and log grants before the ok
            // callback.
            if (!r.Ok) { if (r.Error != "no box" && r.Error != null) UiPopup.Message(r.Error); fail?.Invoke(); return; }
            EventUi.Sfx("SID_ITEM_DROP_GET1"); EventNet.Log(r.Grants); ok?.Invoke(r);
        });
    #endregion
}

/// <summary>
/// Shows result dialogs one at a time from a FIFO queue. Show starts the chain when no dialog is
/// open, and each OK press closes the current dialog and opens the next.
/// </summary>
public static class EventPopup
{
    public static void Show(string icon, string title, string text)
    {
        queue.Enqueue((icon, title, text));
        // When a dialog is already open, the new entry waits until OK is pressed on the current
        // one.
        if (!view) Next();
    }

    private static readonly System.Collections.Generic.Queue<(string Icon, string Title, string Text)> queue = new();
    public const int Dialog = 3340000;
    private static DriftCity.UI.NuiView view;
    public static DriftCity.UI.NuiView View => view;

    private static void Next()
    {
        var ui = DriftCity.UI.UiManager.Instance;
        // Without a UI manager, all pending popups are dropped.
        if (!ui) { queue.Clear(); return; }
        if (view) ui.Close(view);
        view = null;
        if (queue.Count == 0) return;
        var (icon, title, text) = queue.Dequeue();
        view = ui.Open(Dialog);
        // If the dialog fails to open, view stays null, so the remaining entries wait for the next
        // Show to restart the chain.
        if (!view) return;
        view.SetText("ID_SEASONEVENT_TITLE", title ?? "");
        view.SetText("ID_SEASONEVENT_CONTENTS", text ?? "");
        view.SetVisible("ID_SEASONEVENT_POS_ITEM", true);
        EventUi.Icon(view, "ID_SEASONEVENT_POS_ITEM", string.IsNullOrEmpty(icon) ? "i_d_m_10k" : icon, true);
        // The OK handler calls Next again, which closes this dialog and moves on until the queue
        // is empty.
        ui.On("ID_SEASONEVENT_OK", _ => Next());
        EventUi.Sfx("SID_SYSWIN_CREATE");
    }
    public static void CloseAll()
    {
        // Clears pending popups before closing the open one, so no further dialogs follow.
        queue.Clear();
        if (view && DriftCity.UI.UiManager.Instance) DriftCity.UI.UiManager.Instance.Close(view);
        view = null;
    }
}
}
