/*
 * Handles drinking a timed special drink item. Use checks the item and the current Mita drink
 * strength, then requests event.drink with DrinkOffline as the local handler. On success it writes
 * the value and a 30-minute expiry into MissionRecords.Current. The stronger of the current and
 * new values is kept, so a weaker drink never lowers the effect.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.Net;

namespace DriftCity.Game
{
    // usevent16: special drinks, each lasting 30 minutes from the moment you drink it.
    // The percentage is the Mita drink value, so a special drink is a timed Mita drink.
    // A new one is refused while the current effect is too strong.
    public static class SpecialDrink
    {
        /// <summary>
        /// Drink strength per item id; only ids listed here count as special drinks.
        /// </summary>
        public static readonly Dictionary<string, int> Values = new Dictionary<string, int>
        {
            { "i_n_halloween", 200 },
            { "i_n_buff",      150 },
        };

        public static bool Is(string id) => id != null && Values.ContainsKey(id);

        public static string Describe(string id)
            => Is(id) ? $"Special Drink {Values[id]}% effect for 30 minutes (mission EXP)." : null;

        public static void Use(string id, Action<bool> done)
        {
            var p = PlayerProfile.Current;
            if (p == null || !Is(id) || p.Count(id) <= 0) { done?.Invoke(false); return; }
            // At a current value of 250 or more no further drink is taken. DrinkOffline repeats
            // this check for the local path.
            if (MitaDrink.Value >= 250)
            {
                ChatBox.System(EventUi.T("11059",
                    "Having too much Special Drink will cause serious health problem. Please wait until the effect wears off."));
                done?.Invoke(false);
                return;
            }
            EventNet.Request("event.drink", new Dictionary<string, object> { ["item"] = id },
                () => DrinkOffline(p, id),
                r =>
                {
                    if (!r.Ok) { ChatBox.System(r.Error); done?.Invoke(false); return; }
                    // Uses the value from the reply when present, else this table's entry for the
                    // item.
                    int value = r.Data.ContainsKey("value") ? MiniJson.I(r.Data, "value") : Values[id];
                    var rec = MissionRecords.Current;
                    rec.MitaValue = Math.Max(MitaDrink.Value, value);
                    // The expiry is stored as round-trip ISO text, 1800 seconds from now.
                    rec.MitaUntil = DateTime.UtcNow.AddSeconds(1800).ToString("o");
                    rec.Save();
                    // Shown as the excess over 100, e.g. a stored 200 reads as 100%.
                    ChatBox.System(EventUi.T("11058", "[%d%% Special Drink effect] applied", rec.MitaValue - 100));
                    EventUi.Sfx("SID_ITEM_INSTALL");
                    done?.Invoke(true);
                });
        }

        public static EventReply DrinkOffline(PlayerProfile p, string id)
        {
            if (MitaDrink.Value >= 250)
                return EventReply.Fail(EventUi.T("11059",
                    "Having too much Special Drink will cause serious health problem. Please wait until the effect wears off."));
            if (!EventNet.Take(p, id, 1)) return EventReply.Fail("You don't have that.");
            return new EventReply
            {
                Ok = true,
                Data = { ["value"] = (double)Math.Max(MitaDrink.Value, Values[id]) },
            };
        }
    }
}
