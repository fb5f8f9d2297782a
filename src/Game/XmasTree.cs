/*
 * Tracks the decorations on four city Christmas trees as 10-bit masks, bits 0–8 for ordinary
 * decorations and bit 9 for the star. Masks come from a shared server tally when online and from
 * the player's own event state otherwise. Open shows one city's dialog and wires its ten slot
 * buttons to Donate, and an animation tick rotates the notice text and refreshes the buttons.
 * Donate sends a request with DonateOffline as the local handler, which checks season, slot and
 * gift box, sets the bit and grants one ticket. The reply then plays an effect, may post a
 * completion chat line and refreshes the dialog and the trees in the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Christmas tree: a tree in each of the four cities fills up as
    /// drivers donate decorations from Santa Gift Boxes, each donation paying
    /// out a ticket; the star goes on last (UI_XmasTreeEvent).</summary>
    public static class XmasTree
    {
        public const int Dialog = 4440000;
        public const string GiftBox = "i_n_00088", Ticket = "i_n_battleEXP_25";
        public static readonly string[] Cities = { "cras", "moonpalace", "koinonia", "oros" };
        /// <summary>
        /// One completion message per city, in the same order as Cities.
        /// </summary>
        static readonly string[] DoneText =
            { "11442", "11440", "11441", "11443" };

        public static NuiView View { get; private set; }
        static string city;
        static float nextNotice;
        /// <summary>
        /// Until this unscaled time the slot buttons stay hidden after a click.
        /// </summary>
        static float clickLock;

        static PlayerProfile P => PlayerProfile.Current;

        /// <summary>
        /// Case is ignored and null becomes an empty name, so "Oros" gives 3 and null gives -1.
        /// </summary>
        public static int CityIndex(string c) =>
            Array.IndexOf(Cities, (c ?? "").ToLowerInvariant());

        /// <summary>Ten bits per city; online reads the server's shared tally.</summary>
        public static int[] Masks()
        {
            var state = SeasonEvents.ServerState;
            var shared = state == null ? null : MiniJson.L(state, "xmas");
            // A shared list shorter than four leaves the missing cities at 0; offline a copy is
            // returned so callers cannot change the stored masks.
            if (OnlineSession.Active && shared != null)
                return Enumerable.Range(0, 4).Select(i => i < shared.Count
                    ? Convert.ToInt32(shared[i]) : 0).ToArray();
            return (int[])EventNet.State(P).XmasMask.Clone();
        }
        /// <summary>
        /// An unknown city reads as an empty tree.
        /// </summary>
        public static int Mask(string c) { int i = CityIndex(c); return i < 0 ? 0 : Masks()[i]; }

        public static int Count(int mask)
        {
            int n = 0;
            // Only bits 0–9 count, so 0x205 gives 3.
            for (int i = 0; i < 10; i++) if ((mask & (1 << i)) != 0) n++;
            return n;
        }
        /// <summary>Which dressing step a tree shows by how full it is.</summary>
        public static int Stage(int count) =>
            count < 2 ? 1 : count < 4 ? 2 : count < 6 ? 3 : count < 8 ? 4 : count < 10 ? 5 : 6;

        public static void Open(string cityName)
        {
            var ui = UiManager.Instance;
            if (!ui || P == null || CityIndex(cityName) < 0) return;
            Close();
            View = ui.Open(Dialog);
            EventArtFallback.Apply(View);
            if (!View) return;
            city = cityName;
            // Zero makes the first tick show a notice at once.
            nextNotice = 0;
            View.gameObject.AddComponent<EventAnim>().Tick = Tick;
            for (int i = 1; i <= 10; i++)
            {
                int slot = i - 1;          // buttons are numbered 1..10
                // The handler reads the static city when clicked, so it targets the most recently
                // opened city; slot is copied per loop pass so each button keeps its own index.
                ui.On("ID_XMASTREEEVENT_BTN_ICON" + i, _ => Donate(city, slot));
            }
            ui.On("ID_XMASTREEEVENT_BTN_EXIT", _ => Close());
            Refresh();
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        static void Tick(float t)
        {
            if (!View) return;
            if (t >= nextNotice)
            {   // a new notice every ten seconds
                nextNotice = t + 10f;
                var txt = ItemCatalog.Clean(EventUi.T(
                    new[] { "11437", "11438", "11439" }[UnityEngine.Random.Range(0, 3)], ""));
                View.SetText("ID_XMASTREEEVENT_STATIC_NOTICE", EventUi.T("10037", "Notice"));
                View.SetText("ID_XMASTREEEVENT_STATIC_NOTICE_TEXT", txt);
            }
            // Ticks redraw only after the click lock has run out.
            if (Time.unscaledTime > clickLock) Refresh();
        }

        public static void Refresh()
        {
            if (!View) return;
            int mask = Mask(city);
            // During the lock box is false, so every slot button is hidden.
            bool box = P.Count(GiftBox) > 0 && Time.unscaledTime > clickLock;
            // The star bit is masked off, so count covers only the nine ordinary slots.
            int count = Count(mask & 0x1FF);
            for (int i = 1; i <= 10; i++)
            {
                bool set = (mask & (1 << (i - 1))) != 0;
                View.SetVisible("ID_XMASTREEEVENT_BTN_SOLD_ICON" + i, set);
                // The star waits for the other nine.
                bool gate = box && !set && (i < 10 || count >= 9);
                View.SetVisible("ID_XMASTREEEVENT_BTN_ICON" + i, gate);
            }
        }

        public static void Donate(string cityName, int slot, Action<bool> done = null)
        {
            if (P == null) { done?.Invoke(false); return; }
            // Set before the request, so buttons hide for half a second whatever the outcome.
            clickLock = Time.unscaledTime + 0.5f;     // a second click while it is on its way
            EventNet.Request("xmas.donate", new Dictionary<string, object> { ["city"] = cityName, ["slot"] = slot },
                () => DonateOffline(P, cityName, slot), r =>
                {
                    if (!r.Ok) { UiPopup.Message(r.Error ?? "That didn't work."); done?.Invoke(false); return; }
                    GameEffects.XmasDecoration();
                    EventNet.Log(r.Grants);
                    // Either the reply's flag or a full 0x3FF mask counts as done; an unknown city
                    // falls back to the first message.
                    if (MiniJson.B(r.Data, "completed") || Mask(cityName) == 0x3FF)
                        ChatBox.System(EventUi.T(
                            DoneText[Mathf.Max(0, CityIndex(cityName))],
                            "The Christmas tree is now fully decorated. Thank you for your support."));
                    // Redraws once more after the season state is reloaded, besides the immediate
                    // redraw below.
                    SeasonEvents.Refresh(() => { Refresh(); EventObjects.Instance?.RefreshTrees(); });
                    Refresh();
                    EventObjects.Instance?.RefreshTrees();
                    done?.Invoke(true);
                });
        }

        public static EventReply DonateOffline(PlayerProfile p, string cityName, int slot)
        {
            int ci = CityIndex(cityName);
            if (!SeasonEvents.Is(EventSeason.Christmas)) return EventReply.Fail("The Christmas event isn't running.");
            // Slots run 0–9, matching buttons 1–10.
            if (ci < 0 || slot < 0 || slot > 9) return EventReply.Fail("There's no tree here.");
            var s = EventNet.State(p);
            int mask = s.XmasMask[ci];
            if ((mask & (1 << slot)) != 0) return EventReply.Fail("That decoration is already on the tree.");
            // The star needs all of bits 0–8 set.
            if (slot == 9 && Count(mask & 0x1FF) < 9)
                return EventReply.Fail(ItemCatalog.Clean(EventUi.T(
                    "11439",
                    "You can donate Star Tree Topper only after 9 other decorations are added to the tree.")));
            // The gift box is taken only after every check has passed.
            if (!EventNet.Take(p, GiftBox)) return EventReply.Fail("You need a Santa Gift Box.");
            // Setting slot 9 on 0x1FF gives 0x3FF, so the reply reports completed.
            s.XmasMask[ci] = mask | (1 << slot);
            var grants = new List<RewardGrant> { new RewardGrant { Kind = GrantKind.Item, ItemId = Ticket, Count = 1 } };
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true,
                Grants = grants,
                Data = { ["completed"] = s.XmasMask[ci] == 0x3FF } };
        }

        public static void Close()
        {
            // Only the view is cleared; the city and click lock stay as they were.
            if (View && UiManager.Instance) UiManager.Instance.Close(View);
            View = null;
        }
    }
}
