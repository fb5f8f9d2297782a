/*
 * Runs the client side of a trade between two drivers over the online session: requests and offers
 * go to the server, and the dialog is redrawn from the server's "trade.state" messages. Local
 * actions (offering, withdrawing, setting money) edit the offer list and offerMito, and then
 * SendOffer resends the whole offer. When a state for the current trade id arrives, Refresh
 * replaces the local offer with the server's "me" side and rebuilds the bag minus what is offered.
 * Open has to run first: it sets the trade id, resets the per-trade fields and wires the buttons
 * and slots to closures that read offer, bag and state. Closed and Cancel both end in CloseView,
 * after which IsOpen is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity.Game
{
    /// <summary>
    /// The trade dialog: two panels of eight offer slots each (yours and the other
    /// driver's), the money row, the three sort buttons and the 20-slot inventory
    /// page beside them.
    /// 
    /// The ninth slot on each panel is hidden; nothing ever places an item there.
    /// 
    /// Offering part of a stack asks for the quantity first, and the server's
    /// state message always decides what is on each side.
    /// </summary>
    public static class TradeWindow
    {
        /// <summary>
        /// Number of offer slots wired and drawn on each panel, and also the limit on how many
        /// distinct entries can be offered.
        /// </summary>
        const int MySlots = 8;
        /// <summary>
        /// Inventory tiles per page; BagAt turns a tile index into a list index as page * 20 +
        /// tile.
        /// </summary>
        const int BagSlots = 20;
        /// <summary>
        /// Local offer as (catalog key, quantity) pairs in slot order, so slot k shows offer[k].
        /// Keys are unique because both Offer overloads reject a key already present.
        /// </summary>
        static readonly List<(string key, int count)> offer = new List<(string, int)>();
        /// <summary>
        /// Rebuilt on every Refresh from the sorted inventory, with offered quantities subtracted;
        /// BagAt pages through it.
        /// </summary>
        static List<BagEntry> bag = new List<BagEntry>();

        static NuiView view;
        static NuiView invite;
        /// <summary>
        /// Id of the open trade; state messages with another id are dropped, and closed messages
        /// with another id are dropped unless they are declines.
        /// </summary>
        static int tradeId;
        static int bagPage;
        /// <summary>
        /// Sort mode passed to ItemCatalog.Sorted: 0, 1 or 2 from the date, type and mito buttons.
        /// Open does not reset it, so it carries over to the next trade.
        /// </summary>
        static int sort;
        static string partner;
        /// <summary>
        /// Money on offer; Refresh overwrites it with the server's "me.mito" whenever the state
        /// lists my items.
        /// </summary>
        static long offerMito;
        /// <summary>
        /// Last "trade.state" for tradeId; it is null from Open until the first state arrives,
        /// which is why Theirs, Confirm and Refresh check it.
        /// </summary>
        static Dictionary<string, object> state;

        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;

        /// <summary>
        /// Uses Unity's object truth test, so this is false once CloseView sets the view to null or
        /// the view object is destroyed.
        /// </summary>
        public static bool IsOpen => view;
        public static NuiView View => view;
        public static string Partner => partner;
        public static int TradeId => tradeId;
        public static Dictionary<string, object> State => state;

        /// <summary>Why the last trade ended ("done", "declined", "failed", or
        /// anything else for a cancelled one).</summary>
        public static string LastResult { get; private set; }

        /// <summary>
        /// Invites another driver to trade. Their client raises the request and
        /// the trade opens when they accept.
        /// </summary>
        public static void Request(string name)
        {
            // Offline there is no server to relay the invite, so the player gets a message
            // instead.
            if (!OnlineSession.Active)
            {
                UiPopup.Message("Trading with other drivers needs the online server. It isn't available offline.");
                return;
            }

            if (string.IsNullOrEmpty(name))
                return;

            // A good reply only means the invite went out; the window itself opens later on
            // "trade.open".
            OnlineSession.Instance.Net.Request("trade.request", new Dictionary<string, object> { ["name"] = name }, m =>
            {
                if (!MiniJson.B(m, "ok"))
                    UiPopup.Message(MiniJson.S(m, "error") ?? ItemCatalog.Text("20046", "Failed to create a trade."));
                else ChatBox.System("You asked " + name + " to trade.");
            });
        }

        /// <summary>Handles the trade messages that arrive on this socket.</summary>
        public static void OnMessage(string type, Dictionary<string, object> m)
        {
            // Lets every incoming message be passed in; anything without the "trade." prefix is
            // ignored.
            if (type == null || !type.StartsWith("trade."))
                return;

            switch (type)
            {
                case "trade.invite": Invited(MiniJson.I(m, "id"), MiniJson.S(m, "from")); break;
                case "trade.open": Open(MiniJson.I(m, "id"), MiniJson.S(m, "with")); break;
                case "trade.state":
                    // A state for a different trade would otherwise overwrite the open window's
                    // state.
                    if (MiniJson.I(m, "id") == tradeId)
                    {
                        state = m;
                        Refresh();
                    }
                    break;
                case "trade.closed": Closed(m); break;
            }
        }

        static void Invited(int id, string from)
        {
            // Only one invite popup is kept; a newer invite replaces the older popup.
            if (invite && Ui)
                Ui.Close(invite);

            invite = UiPopup.Show(ItemCatalog.Text("10726", "%s has requested a deal. Accept?", from), b =>
            {
                // Cleared first so the next invite does not try to close this already answered
                // popup.
                invite = null;
                if (!OnlineSession.Active)
                    return;

                // Any button other than accept, deny included, sends a decline for this id.
                OnlineSession.Instance.Net.Request(b == "ID_POPUP_ACCEPT" ? "trade.accept" : "trade.decline", new Dictionary<string, object> { ["id"] = id }, r =>
                {
                    // A failed decline is not reported; only a failed accept is.
                    if (!MiniJson.B(r, "ok") && b == "ID_POPUP_ACCEPT")
                        UiPopup.Message(MiniJson.S(r, "error") ?? ItemCatalog.Text("20046", "Failed to create a trade."));
                });
            }, "ID_POPUP_ACCEPT", "ID_POPUP_DENY");
        }

        static void Open(int id, string with)
        {
            // Every per-trade field is reset before the view opens, so an earlier trade's offer,
            // money or state cannot show up in this one.
            tradeId = id;
            partner = with;
            offer.Clear();
            offerMito = 0;
            state = null;
            bagPage = 0;
            LastResult = null;

            // A view left from an earlier trade is closed before the new one is opened.
            if (view && Ui)
                Ui.Close(view);

            // If the dialog cannot be opened, the fields stay reset but nothing is wired, and
            // IsOpen stays false.
            view = Ui.Open(1190000);
            if (!view)
                return;

            ListWindow.CloseOpen();
            OriginalMenus.Close();

            Ui.On("ID_TRADE_CLOSE", _ => Cancel());
            // Toggles: it sends the opposite of the locked flag the server last reported for my
            // side, so before any state it sends lock = true.
            Ui.On("ID_TRADE_MY_LOCK", _ => Send("trade.lock", new Dictionary<string, object> { ["lock"] = !MiniJson.B(Me(), "locked") }));
            Ui.On("ID_TRADE_MY_TRADE", _ => Confirm());
            // Both numbers given to the popup are clamped into int range: the player's mito, and
            // the current money offer, which is never passed below 1. For example, 3,000,000,000
            // mito is passed as 2,147,483,647.
            Ui.On("ID_TRADE_MY_MONEY_1", _ =>
                CountPopup.Show(ItemCatalog.Text("11042", "Please enter the amount to exchange."),
                    (int)Math.Min(int.MaxValue, P.Mito), (int)Math.Max(1, Math.Min(int.MaxValue, offerMito)), n =>
                    {
                        offerMito = n;
                        SendOffer();
                    }));

            // Previous stops at page 0. Next has no upper bound here, because Refresh clamps
            // bagPage to the last page.
            Ui.On("ID_TRADE_PREVPAGE", _ => { bagPage = Mathf.Max(0, bagPage - 1); Refresh(); });
            Ui.On("ID_TRADE_NEXTPAGE", _ => { bagPage++; Refresh(); });
            Ui.On("ID_TRADE_SORT_DATE", _ => { sort = 0; Refresh(); });
            Ui.On("ID_TRADE_SORT_TYPE", _ => { sort = 1; Refresh(); });
            Ui.On("ID_TRADE_SORT_MITO", _ => { sort = 2; Refresh(); });

            // The ninth slot is never used on either panel.
            OriginalMenus.Hide(view, "ID_TRADE_MY_SLOT9", "ID_TRADE_OPP_SLOT9");

            // The partner's Lock and Trade buttons are only shown, never pressed here.
            foreach (var control in new[] { "ID_TRADE_OPP_LOCK", "ID_TRADE_OPP_TRADE" })
                view.SetEnabled(control, false);

            for (int i = 0; i < MySlots; i++)
            {
                // Each closure captures its own copy k; capturing i would give every slot the
                // loop's final value.
                int k = i;

                var mine = view.Control("ID_TRADE_MY_SLOT" + (i + 1));
                if (mine)
                {
                    var s = ItemSlot.On(mine.transform);
                    // Shows the catalog entry for offer[k] with the offered quantity in place of
                    // the bag quantity, or nothing when k is past the end of the offer.
                    s.Entry = () => k < offer.Count ? WithCount(ItemCatalog.Find(P, offer[k].key), offer[k].count) : null;
                    // Either click withdraws the slot. Later entries then move one slot left,
                    // because Withdraw removes by index.
                    s.LeftClick = _ => Withdraw(k);
                    s.RightClick = s.LeftClick;
                    // A drop on any of my slots goes through Offer, which appends, so the slot it
                    // lands on does not set the position.
                    s.Dropped = e => Offer(e);
                    s.Accept = e => true;
                }

                var theirs = view.Control("ID_TRADE_OPP_SLOT" + (i + 1));
                if (theirs)
                    ItemSlot.On(theirs.transform).Entry = () => Theirs(k);
            }

            for (int i = 0; i < BagSlots; i++)
            {
                int k = i;
                var slot = view.Control("ID_TRADE_INVEN_SLOT" + (i + 1));
                if (!slot)
                    continue;

                var s = ItemSlot.On(slot.transform);
                // Reads through BagAt, so the tile follows bagPage and the current bag list.
                s.Entry = () => BagAt(k);
                s.LeftClick = e => Offer(e);
                s.DoubleClick = s.LeftClick;
            }

            // The Esc handler lives on the view's GameObject, so it is removed together with the
            // view.
            view.gameObject.AddComponent<EscKey>();

            AudioLibrary.PlaySfx("sfx/SID_ITEM_CLICK");
            Refresh();
        }

        static BagEntry WithCount(BagEntry e, int count)
        {
            // Parts are single items and keep their own count; every other kind shows the quantity
            // given.
            if (e != null && e.Kind != BagKind.Part)
                e.Count = count;

            return e;
        }

        /// <summary>
        /// A missing side gives an empty dictionary instead of null, so the flag and list lookups
        /// have an object to read.
        /// </summary>
        static Dictionary<string, object> Me() => MiniJson.O(state, "me") ?? new Dictionary<string, object>();
        static Dictionary<string, object> Them() => MiniJson.O(state, "them") ?? new Dictionary<string, object>();

        static BagEntry BagAt(int i)
        {
            // For example, page 2 and tile 5 give index 45; an index past the bag gives null, an
            // empty tile.
            int k = bagPage * BagSlots + i;
            return k >= 0 && k < bag.Count ? bag[k] : null;
        }
        static BagEntry Theirs(int k)
        {
            // Builds a display entry from state.them.items[k]. A missing list, an index past the
            // end, a non-object entry or an unknown kind all give an empty slot.
            var items = state != null ? MiniJson.L(Them(), "items") : null;
            if (items == null || k >= items.Count || items[k] is not Dictionary<string, object> e)
                return null;

            switch (MiniJson.S(e, "kind"))
            {
                case "stack":
                    return new BagEntry { Kind = BagKind.Stack, Id = MiniJson.S(e, "id"), Count = MiniJson.I(e, "count", 1) };
                case "shop":
                    return new BagEntry { Kind = BagKind.Shop, ItemId = MiniJson.I(e, "itemId"), Count = MiniJson.I(e, "count", 1) };
                case "part":
                    return new BagEntry
                    {
                        Kind = BagKind.Part,
                        Part = new PerfPart { Uid = MiniJson.I(e, "uid"), Type = MiniJson.I(e, "type"), Grade = MiniJson.I(e, "grade"), Enhance = MiniJson.I(e, "enhance") }
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Checks run in order (tradeable, not already offered, free slot). Stacks of more than one
        /// ask for a quantity; parts and single items are added with 1.
        /// </summary>
        public static void Offer(BagEntry e)
        {
            if (!view || e == null)
                return;

            if (!ItemUse.Tradeable(e))
            {
                UiPopup.Message(ItemCatalog.Text("10393", "This item cannot be traded."));
                return;
            }

            // A key already on offer is ignored without a message; to change its quantity the
            // entry has to be withdrawn first.
            if (offer.Any(o => o.key == e.Key))
                return;

            if (offer.Count >= MySlots)
            {
                UiPopup.Message(ItemCatalog.Text("10392", "You cannot trade anymore."));
                return;
            }

            if (e.Kind != BagKind.Part && e.Count > 1)
            {
                // Nothing is added until the callback runs with the chosen n; that callback then
                // appends and resends.
                CountPopup.Show(ItemCatalog.Text("10394", "Enter the quantity you want to trade."), e.Count, e.Count, n =>
                {
                    offer.Add((e.Key, n));
                    SendOffer();
                });
            }
            else
            {
                offer.Add((e.Key, 1));
                SendOffer();
            }
        }

        /// <summary>Adds a stack with an already chosen quantity, clamped to
        /// what the stack holds.</summary>
        public static void Offer(BagEntry e, int count)
        {
            // Same limits as the other overload, but without the tradeable check, and every
            // failure returns silently.
            if (!view || e == null || offer.Any(o => o.key == e.Key) || offer.Count >= MySlots)
                return;

            // For example, asking for 50 from a stack of 12 offers 12, and asking for 0 offers 1.
            offer.Add((e.Key, Mathf.Clamp(count, 1, e.Count)));
            SendOffer();
        }

        public static void OfferMito(long mito)
        {
            // Clamped to 0 through the player's mito: asking for 500 with 300 held offers 300, a
            // negative amount offers 0, and with no profile it offers 0.
            offerMito = Math.Max(0, Math.Min(mito, P != null ? P.Mito : 0));
            SendOffer();
        }

        static void Withdraw(int k)
        {
            // A click on an empty slot gives an index past the offer and does nothing.
            if (k < 0 || k >= offer.Count)
                return;

            offer.RemoveAt(k);
            SendOffer();
        }

        static void SendOffer()
        {
            // The whole offer is sent every time, not a change. Keys that ItemCatalog.Find no
            // longer resolves are left out of the message, but they stay in the list until Refresh
            // replaces it.
            var items = new List<object>();
            foreach (var (key, count) in offer)
            {
                var e = ItemCatalog.Find(P, key);
                if (e != null) items.Add(e.Ref(count));
            }

            AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP");
            Send("trade.offer", new Dictionary<string, object> { ["items"] = items, ["mito"] = offerMito });
        }

        /// <summary>ID_TRADE_MY_LOCK locks everything on offer until unlocked.</summary>
        public static void Lock(bool on)
        {
            // Sends the value given, unlike the lock button, which toggles the server's last flag.
            Send("trade.lock", new Dictionary<string, object> { ["lock"] = on });
        }

        /// <summary>ID_TRADE_MY_TRADE, once both have locked.</summary>
        public static void Confirm()
        {
            // Every part the other driver offers needs a free part slot here
            int theirParts = state == null ? 0
                : MiniJson.L(Them(), "items")?.Count(o => o is Dictionary<string, object> e && MiniJson.S(e, "kind") == "part") ?? 0;

            if (P != null && P.PerfParts.Count + theirParts > 60)
            {
                UiPopup.Message(ItemCatalog.Text("10269", "Inventory is full"));
                return;
            }
            // Send turns the null body into an empty dictionary.
            Send("trade.confirm", null);
        }

        public static void Cancel()
        {
            // The reply is ignored and the view closes at once, online or not. A later
            // "trade.closed" for this id still runs Closed, and CloseView accepts a view that is
            // already gone.
            if (OnlineSession.Active)
                OnlineSession.Instance.Net.Request("trade.cancel", new Dictionary<string, object>(), _ => { });

            CloseView();
        }

        static void Send(string type, Dictionary<string, object> body)
        {
            // Offline, these actions are dropped without a message.
            if (!OnlineSession.Active)
                return;

            OnlineSession.Instance.Net.Request(type, body ?? new Dictionary<string, object>(), m =>
            {
                // Only failures are shown; success shows up through the next trade.state.
                if (!MiniJson.B(m, "ok"))
                    UiPopup.Message(MiniJson.S(m, "error") ?? "The server refused that.");
            });
        }

        static void Closed(Dictionary<string, object> m)
        {
            // Declines pass through even when their id differs from the open trade; every other
            // message for another trade is ignored.
            if (MiniJson.I(m, "id") != tradeId && MiniJson.S(m, "reason") != "declined")
                return;

            // A decline for another request only reports it and leaves an open trade alone.
            if (MiniJson.I(m, "id") != tradeId && IsOpen)
            {
                ChatBox.System((MiniJson.S(m, "by") ?? "The other driver") + " declined the trade.");
                return;
            }

            // From here the message is either for this trade or a decline while no trade is open.
            // Both record the reason and close.
            var reason = MiniJson.S(m, "reason");
            LastResult = reason;
            switch (reason)
            {
                case "done":
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_BUY");
                    ChatBox.System("Trade with " + partner + " completed.");
                    break;
                case "declined":
                    ChatBox.System((MiniJson.S(m, "by") ?? "The other driver") + " declined the trade.");
                    break;
                case "failed":
                    UiPopup.Message(MiniJson.S(m, "error") ?? ItemCatalog.Text("20055", "Failed to trade items."));
                    break;
                default:
                    ChatBox.System("The trade was cancelled.");
                    break;
            }

            CloseView();
            // Runs for every outcome, so the inventory window and quick slots match whatever the
            // trade left in the profile.
            InventoryWindow.RefreshIfOpen();
            QuickSlots.Refresh();
        }

        static void CloseView()
        {
            // The quantity popup and tooltip are closed so neither outlives the dialog.
            CountPopup.Close();
            ItemTooltip.Hide();

            if (view && Ui)
                Ui.Close(view);

            // Cleared even when Ui is missing, so IsOpen reports closed.
            view = null;
        }

        static void Refresh()
        {
            // Redraws everything from state, offer and the profile; without a view or a profile
            // there is nothing to draw.
            if (!view || P == null)
                return;

            view.SetText("ID_TRADE_MY_NAME", P.Name);
            view.SetText("ID_TRADE_OPP_NAME", partner ?? "");
            view.SetText("ID_TRADE_MYMITO", $"{P.Mito:N0}");

            var me = state != null ? Me() : null;
            var them = state != null ? Them() : null;

            // Your amount, and theirs
            view.SetText("ID_TRADE_MY_MONEY_TEXT_1", $"{(me != null ? (long)MiniJson.N(me, "mito") : offerMito):N0}");
            view.SetText("ID_TRADE_MY_MONEY_TEXT_2", $"{(them != null ? (long)MiniJson.N(them, "mito") : 0):N0}");

            bool mineLocked = me != null && MiniJson.B(me, "locked");
            bool theirLocked = them != null && MiniJson.B(them, "locked");
            OriginalMenus.Pressed(view.Control("ID_TRADE_MY_LOCK"), mineLocked);
            OriginalMenus.Pressed(view.Control("ID_TRADE_OPP_LOCK"), theirLocked);
            OriginalMenus.Pressed(view.Control("ID_TRADE_MY_TRADE"), me != null && MiniJson.B(me, "confirmed"));
            OriginalMenus.Pressed(view.Control("ID_TRADE_OPP_TRADE"), them != null && MiniJson.B(them, "confirmed"));
            view.SetEnabled("ID_TRADE_MY_TRADE", mineLocked && theirLocked && (me == null || !MiniJson.B(me, "confirmed")));

            // What's on my side. The server's numbers are the deal.
            var mineItems = me != null ? MiniJson.L(me, "items") : null;
            // These keys go to ItemCatalog.Find and are matched against BagEntry.Key below, so
            // they must use the same form; any kind other than stack or shop is keyed as a part by
            // uid.
            if (mineItems != null)
            {
                offer.Clear();
                foreach (var e in mineItems.OfType<Dictionary<string, object>>())
                {
                    var key = MiniJson.S(e, "kind") == "stack" ? "s:" + MiniJson.S(e, "id")
                        : MiniJson.S(e, "kind") == "shop" ? "i:" + MiniJson.I(e, "itemId")
                        : "p:" + MiniJson.I(e, "uid");
                    // The server's count is used, with a floor of 1.
                    offer.Add((key, Mathf.Max(1, MiniJson.I(e, "count", 1))));
                }

                offerMito = (long)MiniJson.N(me, "mito");
            }

            // Offer slots on both panels first
            for (int i = 0; i < MySlots; i++)
            {
                var mine = view.Control("ID_TRADE_MY_SLOT" + (i + 1));
                var mineEntry = i < offer.Count ? WithCount(ItemCatalog.Find(P, offer[i].key), offer[i].count) : null;
                if (mine)
                    Tile(mine, mineEntry, new Vector2(21, 20));
                Badge("ID_TRADE_MY_SLOT_UPGRADE" + (i + 1).ToString("00"), mineEntry);

                var theirs = view.Control("ID_TRADE_OPP_SLOT" + (i + 1));
                var theirsEntry = Theirs(i);
                if (theirs)
                    Tile(theirs, theirsEntry, new Vector2(21, 20));
                Badge("ID_TRADE_OPP_SLOT_UPGRADE" + (i + 1).ToString("00"), theirsEntry);
            }

            // ... and what's left in the bag after the offer is taken off the top
            var offered = offer.GroupBy(o => o.key).ToDictionary(g => g.Key, g => g.Sum(o => o.count));
            bag = new List<BagEntry>();
            foreach (var e in ItemCatalog.Sorted(ItemCatalog.Bag(P), sort))
            {
                if (offered.TryGetValue(e.Key, out int off))
                {
                    // Offered parts and fully offered stacks leave the bag
                    if (e.Kind == BagKind.Part || e.Count - off <= 0)
                        continue;

                    e.Count -= off;
                }

                bag.Add(e);
            }

            // Rounds up: 41 entries give 3 pages, and an empty bag still has 1 page. bagPage is
            // then clamped into that range, which is what bounds the next-page button.
            int pages = Mathf.Max(1, (bag.Count + BagSlots - 1) / BagSlots);
            bagPage = Mathf.Clamp(bagPage, 0, pages - 1);
            view.SetText("ID_TRADE_CURRPAGE", (bagPage + 1).ToString());
            view.SetText("ID_TRADE_MAXPAGE", pages.ToString());

            for (int i = 0; i < BagSlots; i++)
            {
                var slot = view.Control("ID_TRADE_INVEN_SLOT" + (i + 1));
                var e = BagAt(i);
                if (slot)
                    Tile(slot, e, new Vector2(11, 10));
                Badge("ID_TRADE_INVEN_SLOT_UPGRADE" + (i + 1).ToString("00"), e);
            }

            UiPopup.BringToFront();
        }

        /// <summary>An item tile inside a trade slot, replacing whatever tile
        /// was already in that slot.</summary>
        static void Tile(NuiControlView slot, BagEntry e, Vector2 at)
        {
            // Any earlier tile is removed first, so a null entry leaves the slot empty.
            OriginalMenus.Remove(slot.transform, "item");
            if (e == null)
                return;

            // ItemSlot owns interaction
            foreach (var g in OriginalMenus.ItemTile(slot.transform, at, new Vector2(46, 46), e.Icon, e.Name, ItemCatalog.Swatch(e), e.Count).GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                g.raycastTarget = false;
        }

        static void Badge(string id, BagEntry e)
        {
            // Shows "+N" only for parts enhanced above 0, for example "+3", and hides the badge
            // otherwise.
            bool show = e != null && e.Kind == BagKind.Part && e.Part.Enhance > 0;
            view.SetVisible(id, show);
            if (show)
            {
                view.SetText(id, $"+{e.Part.Enhance}");
                // Moved to the last sibling so the badge draws above the tile that Tile has just
                // added.
                view.Control(id)?.transform.SetAsLastSibling();
            }
        }

        sealed class EscKey : MonoBehaviour
        {
            void Update()
            {
                // Esc is left alone while a message popup is open or chat is being typed.
                if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame || UiPopup.IsOpen || ChatBox.Typing)
                    return;

                ListWindow.ClosedFrame = Time.frameCount;
                UiSounds.Cancel();

                // With a quantity popup open, the first Esc closes only that popup; the next Esc
                // cancels the trade.
                if (CountPopup.IsOpen)
                {
                    CountPopup.Close();
                    return;
                }

                TradeWindow.Cancel();
            }
        }
    }
}
