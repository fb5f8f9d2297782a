/*
 * Runs a daily collect-and-hand-in event: three prop items sit in posts drawn from a city's pool,
 * the player picks each one up, and an NPC swaps the full set for a reward once per day. Found and
 * AtNpc do quick local checks, then go through EventNet.Request, passing FindOffline or
 * ClaimOffline as the local handler and a callback that shows dialogue, logs grants and queues a
 * follow-up event. The day of the last claim lives in EventNet.State(P).PropsDay, which both the
 * pre-check and the claim read, so a second hand-in on the same day is refused on either path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DriftCity.Game
{
    // Operation Indy (usevent40): three props hidden in posts of each city, handed in
    // to the NPC once a day for a reward.
    public static class PropEvent
    {
        /// <summary>
        /// Index 0-2 here lines up with PropText and PropOb, and with the idx that Found receives.
        /// </summary>
        public static readonly string[] Props = { "i_n_00051", "i_n_00052", "i_n_00053" };

        static PlayerProfile P => PlayerProfile.Current;

        /// <summary>
        /// Any city not listed returns null, so callers get no NPC post there.
        /// </summary>
        public static string NpcPost(string city)
        {
            switch (city)
            {
                case "moonpalace": return "post_1st_00658";
                case "koinonia":   return "post_2nd_00595";
                case "cras":       return "post_3rd_00607";
                case "oros":       return "post_4rd_00618";
                default:           return null;
            }
        }

        // Posts that may hide props: 80 per city.
        public static List<string> Pool(string city)
        {
            // Moonpalace uses 80 consecutive numbers, 666 to 745. The other cities step by two, so
            // koinonia runs 603, 605 … 761, zero-padded to five digits, e.g. post_2nd_00603.
            // Unknown cities get an empty list.
            switch (city)
            {
                case "moonpalace":
                    return Enumerable.Range(666, 80).Select(n => "post_1st_" + n.ToString("00000")).ToList();
                case "koinonia":
                    return Enumerable.Range(0, 80).Select(i => "post_2nd_" + (603 + 2 * i).ToString("00000")).ToList();
                case "cras":
                    return Enumerable.Range(0, 80).Select(i => "post_3rd_" + (615 + 2 * i).ToString("00000")).ToList();
                case "oros":
                    return Enumerable.Range(0, 80).Select(i => "post_4rd_" + (185 + 2 * i).ToString("00000")).ToList();
                default:
                    return new List<string>();
            }
        }

        // Three distinct posts from the city's pool.
        public static string[] Pick(string city, Random rng)
        {
            var pool = Pool(city);
            // With fewer than three candidates the loop below could never collect three distinct
            // ids, so an empty array is returned. Only unknown cities reach this case.
            if (pool.Count < 3) return new string[0];
            var chosen = new List<string>();
            // Draws with replacement and discards repeats until three distinct ids are held. With
            // 80 candidates, repeats are rare.
            while (chosen.Count < 3)
            {
                var id = pool[rng.Next(pool.Count)];
                if (!chosen.Contains(id)) chosen.Add(id);
            }
            return chosen.ToArray();
        }

        /// <summary>
        /// If no text is found for the key, the after callback still runs at once, so chained steps
        /// such as queued events still happen. $name becomes the player's name, or Driver when
        /// there is no profile or name.
        /// </summary>
        static void Say(string key, Action after = null)
        {
            string ment = EventUi.Ment(key);
            if (string.IsNullOrEmpty(ment)) { after?.Invoke(); return; }
            MissionUi.Script(ment.Replace("$name", P?.Name ?? "Driver"), "Indiana Jones", false, null, after);
        }

        static readonly string[] PropText = { "Event_Indy4_01", "Event_Indy4_03", "Event_Indy4_02" };
        static readonly int[] PropOb = { 32, 33, 34 };

        public static void Found(int idx, Action<bool> done = null)
        {
            // Out-of-range indices and props already held both report false without a request, so
            // one prop can't be collected twice.
            if (idx < 0 || idx > 2) { done?.Invoke(false); return; }
            if (P.Count(Props[idx]) > 0) { done?.Invoke(false); return; }
            EventNet.Request("props.find", new Dictionary<string, object> { ["idx"] = idx },
                () => FindOffline(P, idx),
                r =>
                {
                    if (!r.Ok) { DriftCity.Net.ChatBox.System(r.Error); done?.Invoke(false); return; }
                    EventNet.Log(r.Grants);
                    // The event for PropOb[idx] is queued only after the dialogue ends, while
                    // done(true) fires right away without waiting for it.
                    Say(PropText[idx], () => ObEvent.Queue(PropOb[idx]));
                    done?.Invoke(true);
                });
        }

        // The NPC who takes the three props.
        public static void AtNpc(Action<bool> done = null)
        {
            // Both checks repeat what ClaimOffline tests, so the player gets the right line
            // without a round trip.
            if (EventNet.State(P).PropsDay == EventNet.Today)
            {
                Say("Event_Indy4_already");
                done?.Invoke(false);
                return;
            }
            if (Props.Any(x => P.Count(x) <= 0))
            {
                Say("Event_Indy4_ing");
                done?.Invoke(false);
                return;
            }
            EventNet.Request("props.claim", new Dictionary<string, object>(),
                () => ClaimOffline(P),
                r =>
                {
                    if (!r.Ok)
                    {
                        // The reply error maps back onto the two dialogue keys: "already" picks
                        // the same-day line, and anything else picks the still-collecting line.
                        Say(r.Error == "already" ? "Event_Indy4_already" : "Event_Indy4_ing");
                        done?.Invoke(false);
                        return;
                    }
                    // Recorded locally here too, so the day check at the top of AtNpc refuses a
                    // second claim today even when a remote reply answered instead of
                    // ClaimOffline.
                    EventNet.State(P).PropsDay = EventNet.Today;
                    EventNet.Log(r.Grants);
                    Say("Event_Indy4_clear", () => ObEvent.Queue(35));
                    // Asks the EventObjects instance, when there is one, to pick prop positions
                    // again after a successful hand-in.
                    EventObjects.Instance?.RepickProps();
                    done?.Invoke(true);
                });
        }

        /// <summary>
        /// The prop is added only when the player holds none, so a repeated call succeeds with an
        /// empty grant list rather than a second copy.
        /// </summary>
        public static EventReply FindOffline(PlayerProfile p, int idx)
        {
            if (!SeasonEvents.Is(EventSeason.Indy4)) return EventReply.Fail("The event isn't running.");
            var grants = new List<Core.RewardGrant>();
            if (p.Count(Props[idx]) <= 0) grants.Add(new Core.RewardGrant { Kind = Core.GrantKind.Item, ItemId = Props[idx], Count = 1 });
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true, Grants = grants };
        }

        public static EventReply ClaimOffline(PlayerProfile p)
        {
            if (!SeasonEvents.Is(EventSeason.Indy4)) return EventReply.Fail("The event isn't running.");
            var st = EventNet.State(p);
            if (st.PropsDay == EventNet.Today) return EventReply.Fail("already");
            if (Props.Any(x => p.Count(x) <= 0)) return EventReply.Fail("ing");
            // Takes one of each of the three props. The check above guarantees every count is at
            // least one.
            foreach (var pr in Props) p.Give(pr, -1);
            st.PropsDay = EventNet.Today;
            var grants = new List<Core.RewardGrant>
            {
                new Core.RewardGrant { Kind = Core.GrantKind.Item, ItemId = "i_n_00054", Count = 1 },
                new Core.RewardGrant { Kind = Core.GrantKind.Mito, Count = 5000 },
            };
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true, Grants = grants };
        }
    }
}
