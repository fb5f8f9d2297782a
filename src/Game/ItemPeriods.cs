using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Item usage periods. Each purchase and trial has one, and expiry sweeps the item out of the
    ///     player's data.</summary>
    public static class ItemPeriods
    {
        static PlayerProfile P => PlayerProfile.Current;

        static float nextCheck;
        static bool asking;

        /// <summary>True when the timestamp has run out. 0 means no clock at all.</summary>
        public static bool Expired(long until, long now)
        {
            // Zero or below means the item has no clock, and a timestamp equal to now already
            // counts as expired.
            return until > 0 && until <= now;
        }

        public static bool Expired(long until)
        {
            return Expired(until, ItemUse.Now);
        }

        /// <summary>The expiry date of whatever this row stands for. Items keep theirs on the stack,
        ///     parts on the part itself.</summary>
        public static long Until(BagEntry e)
        {
            if (e == null || P == null) return 0;
            if (e.Kind == BagKind.Part) return e.Part?.Until ?? 0;
            if (e.Kind == BagKind.Stack)
            {
                return P.Items.Find(x => x.Id == e.Id)?.Until ?? 0;
            }
            return 0;
        }

        public static bool IsTimed(BagEntry e)
        {
            return Until(e) > 0;
        }

        /// <summary>True when the item is gone even though it is still listed. We take it out the same
        ///     instant the clock runs out, but the check runs on a timer, so a row can be seen past its
        ///     date for a moment. Everything that lets the item do something reads this rather than
        ///     waiting for the sweep.</summary>
        public static bool IsExpired(BagEntry e)
        {
            if (e == null) return false;
            if (e.Kind == BagKind.Part)
            {
                SetPartRow set = SetParts.Of(e.Part);
                // A part of an expired set is expired whatever its own timestamp says.
                if (set != null && set.Expired) return true;
            }
            return Expired(Until(e));
        }

        public static int HoursLeft(long until)
        {
            if (until <= 0) return 0;
            // Partial hours round up, so 90 minutes left (5,400,000 ms) shows as 2. A past date
            // clamps to 0.
            return Mathf.Max(0, Mathf.CeilToInt((until - ItemUse.Now) / 3_600_000f));
        }

        /// <summary>The period line, translated: "Usage period: %d hours" / "Unlimited".</summary>
        public static string Line(BagEntry e)
        {
            if (IsExpired(e)) return ItemCatalog.Text("10795", "Expired");
            long until = Until(e);
            if (until > 0) return ItemCatalog.Text("10398", "Usage period: %d hours", HoursLeft(until));
            // An untimed stack that is a set part shows the period it would carry.
            SetPartRow set = e != null && e.Kind == BagKind.Stack ? SetParts.Get(e.Id) : null;
            if (set != null && set.PeriodHours > 0)
                return ItemCatalog.Text("10398", "Usage period: %d hours", set.PeriodHours);
            return ItemCatalog.Text("10282", "Usage Period: Unlimited");
        }

        /// <summary>Hand an item out with the period bought on it.</summary>
        public static void GiveTimed(PlayerProfile p, string id, int count, int hours)
        {
            if (p == null || string.IsNullOrEmpty(id) || count <= 0) return;
            p.Give(id, count);
            if (hours <= 0) return;
            StackItem s = p.Items.Find(i => i.Id == id);
            long now = ItemUse.Now;
            // Time is added onto whatever is left, so 10 hours left plus 24 bought gives 34, while
            // a lapsed item counts from now. The long constant keeps the multiplication from
            // overflowing int.
            s.Until = Math.Max(s.Until, now) + hours * 3_600_000L;
        }

        /// <summary>Remove whatever has run out. Returns the names so the caller can say what went.
        ///     Parts pulled off a set follow the protocol's CHANGE rule: if the set has an expired
        ///     counterpart, the part changes into it.</summary>
        public static List<string> Sweep(PlayerProfile p, long now)
        {
            List<string> gone = new List<string>();
            if (p == null) return gone;

            // Iterates a copy because the loop removes from the list.
            foreach (StackItem s in p.Items.ToList())
            {
                if (!Expired(s.Until, now)) continue;
                gone.Add(ItemCatalog.Name(new BagEntry { Kind = BagKind.Stack, Id = s.Id }));
                p.Items.Remove(s);
            }
            foreach (PerfPart part in p.PerfParts.ToList())
            {
                if (!Expired(part.Until, now)) continue;
                SetPartRow set = SetParts.Of(part);
                gone.Add(set?.Name ?? ItemCatalog.PartName(part));
                SetPartRow other = set != null ? SetParts.Get(set.Counterpart) : null;
                if (other != null && other.Expired)
                {
                    // Swap over. The expired form keeps the slots the timed one held.
                    part.Item = other.Id;
                    // A zero clock makes the expired form untimed, so later sweeps leave it alone.
                    part.Until = 0;
                    continue;
                }
                // Empties every slot holding this part before removal, so no car points at a part
                // that no longer exists.
                foreach (OwnedCar c in p.Cars)
                    for (int i = 0; i < c.PerfSlots.Length; i++)
                        if (c.PerfSlots[i] == part.Uid) c.PerfSlots[i] = -1;
                p.PerfParts.Remove(part);
            }
            return gone;
        }

        public static bool AnyDue(PlayerProfile p, long now)
        {
            return p != null &&
                   (p.Items.Any(i => Expired(i.Until, now)) || p.PerfParts.Any(x => Expired(x.Until, now)));
        }

        /// <summary>The startup check. Cheap while nothing is due, so the caller can poll it from Update.</summary>
        public static void Check(bool force = false)
        {
            PlayerProfile p = P;
            if (p == null || asking) return;
            // Unscaled time keeps the five-second throttle running while the game is paused or
            // slowed.
            if (!force && Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 5f;

            // One timestamp serves both the name list and the sweep, so the chat lines match
            // exactly what gets removed.
            long now = ItemUse.Now;
            if (!AnyDue(p, now)) return;

            // Names are gathered first because the sweep deletes the entries they come from.
            List<string> names = p.Items.Where(i => Expired(i.Until, now))
                .Select(i => ItemCatalog.Name(new BagEntry { Kind = BagKind.Stack, Id = i.Id }))
                .Concat(p.PerfParts.Where(x => Expired(x.Until, now))
                    .Select(x => SetParts.Of(x)?.Name ?? ItemCatalog.PartName(x))).ToList();
            // Blocks further checks until the callback runs. It is cleared there even when the
            // operation fails.
            asking = true;
            Progress.Op("item.expire", new Dictionary<string, object>(), () =>
            {
                Sweep(p, now);
                return new Progress.Result { Ok = true };
            }, r =>
            {
                asking = false;
                if (!r.Ok) return;
                foreach (string n in names)
                    Net.ChatBox.System((n.Length > 0 ? n + ": " : "") + ItemCatalog.Text("10454", "This item has already expired."));
                GameFlow.Instance?.ApplyCarStats();    // some of them changed what the engine is putting out
                InventoryWindow.RefreshIfOpen();
                QuickSlots.Refresh();
            });
        }
    }
}
