using System.Collections.Generic;
using UnityEngine;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    // Mission multiplayer glue. Follows the online session's connection and
    // routes the mission pushes it receives to the mission handlers.
    public sealed class MissionNet : MonoBehaviour
    {
        private static MissionNet instance;
        private NetClient hooked;

        public static void Ensure()
        {
            if (instance) return;
            var go = new GameObject("Mission Net");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<MissionNet>();
            // Runs the first hook at once, so pushes that arrive before the next frame are already
            // routed.
            instance.Update();
        }

        private void Update()
        {
            var net = OnlineSession.Instance ? OnlineSession.Instance.Net : null;
            // Rehooks only when the session's client changes. The old client is unsubscribed
            // before the new one is subscribed, so each push reaches OnMessage once.
            if (net == hooked) return;
            if (hooked) hooked.Message -= OnMessage;
            hooked = net;
            if (hooked) hooked.Message += OnMessage;
        }

        private void OnDestroy()
        {
            // OnMessage is static. Without this, the client would keep routing pushes after this
            // object is gone.
            if (hooked) hooked.Message -= OnMessage;
            // A copy that is not the registered instance leaves the static in place.
            if (instance == this) instance = null;
        }

        private static void OnMessage(string t, Dictionary<string, object> m)
        {
            if (t == null) return;
            // A handler that throws is logged here, so one bad push does not escape into the
            // client's message dispatch.
            try
            {
                // "party.combo" does not start with "chase.party.", so it falls through to its
                // exact match below.
                if (t.StartsWith("chase.party."))
                    ChaseMission.OnPartyPush(t, m);
                else if (t.StartsWith("rush."))
                    RushTime.OnPush(t, m);
                else if (t.StartsWith("vhuv."))
                    VirtualChase.OnPush(t, m);
                else if (t == "party.combo")
                {
                    // Another member's combo rise counts toward the local combo.
                    var who = MiniJson.S(m, "name");
                    // Pushes carrying this player's own name are skipped. Another member's rise is
                    // held to 0..3, and it is dropped when no combo is running.
                    if (who != PlayerProfile.Current?.Name && DriftCombo.Current)
                        DriftCombo.Current.AddFromParty(Mathf.Clamp(MiniJson.I(m, "rise"), 0, 3));
                }
            }
            catch (System.Exception e) { Debug.LogException(e); }
        }
    }

    // The numbers a mission is set up with, kept off Unity so they can be proven.
    public static class ChaseRules
    {
        // The most cars a chase sends.
        public const int MaxUnits = 16;
        // From this level a chase may send a whole convoy at once.
        public const int ConvoyLevel = 40;
        public const float ConvoyChance = 0.1f;
        // Each convoy car's hp.
        public const float ConvoyHp = 30f;
        // The convoy's time limit.
        public const float ConvoySeconds = 240f;

        // A boss stays the same wherever it turns up.
        public const float BossHp = 300f;
        public const float BossSeconds = 180f;

        // More chasers once the player is stronger.
        public static int UnitCount(int level, int members = 1, bool boss = false)
        {
            if (boss) return 1;
            // One car, plus one per 30 levels, with negative levels counting as 0. Level 65 gives
            // 3, or 4 with three or more members. Through Units the level is capped at 200, so
            // that path gives at most 8.
            int n = 1 + Mathf.Max(0, level) / 30;
            if (members >= 3) n += 1;
            return Mathf.Clamp(n, 1, MaxUnits);
        }

        // What one car in the fleet is worth, before it is raced.
        public sealed class Unit
        {
            public int Huv;
            public float Kmh, TopKmh, BoostSeconds, TurboPercent;
            public float Hp;
        }

        // A chase's time limit and its cars.
        public sealed class Plan
        {
            public float Seconds;
            public bool Convoy;
            public readonly List<Unit> Units = new List<Unit>();
        }

        // The cars a chase sends. Cruise speed climbs with the level from 85 to
        // 140 km/h, give or take 5; top speed is 30 more. rng returns 0 to 1.
        public static Plan Units(int level, int members, bool boss, int huv, float hp, System.Func<float> rng = null)
        {
            // Random.value can return 1 as well as 0. Pass an rng to make a plan repeatable; the
            // draws below happen in a fixed order.
            if (rng == null) rng = () => Random.value;
            // Levels outside 1..200 plan as the nearest end.
            int lv = Mathf.Clamp(level, 1, 200);
            var plan = new Plan();

            // A boss is one car with only Huv and Hp set. Its speed fields stay 0, and the party
            // size does not matter.
            if (boss)
            {
                plan.Units.Add(new Unit
                {
                    Huv = Mathf.Max(0, huv),
                    Hp = BossHp,
                });
                plan.Seconds = BossSeconds;
                return plan;
            }

            // Hp of 0 or less means 100; otherwise it is held to 100..250. So 40 becomes 100 and
            // 300 becomes 250.
            float every = Mathf.Clamp(hp > 0 ? hp : 100, 100f, 250f);
            // Because of the &&, the convoy roll only draws from rng when the level qualifies.
            // That shifts every later draw.
            plan.Convoy = lv >= ConvoyLevel && rng() < ConvoyChance;
            // A convoy is always MaxUnits cars, whatever the party size. The time limit below uses
            // ConvoyHp and BossHp as plain numbers: 3 cars get 150 + 30 × 2 = 210 seconds, and six
            // or more reach the 300 cap.
            int count = plan.Convoy ? MaxUnits : UnitCount(lv, members);
            // One speed draw serves the first car and, in a convoy, every car.
            var shape = Speeds(lv, rng);
            for (int i = 0; i < count; i++)
            {
                // Outside a convoy, each later car draws its speeds and then its Huv, in that
                // order.
                var s = plan.Convoy || i == 0 ? shape : Speeds(lv, rng);
                plan.Units.Add(new Unit
                {
                    Huv = i == 0 ? Mathf.Max(0, huv) : Mathf.FloorToInt(rng() * 1000),
                    Kmh = s.Kmh,
                    TopKmh = s.TopKmh,
                    BoostSeconds = s.BoostSeconds,
                    TurboPercent = s.TurboPercent,
                    Hp = plan.Convoy ? ConvoyHp : every,
                });
            }
            // Each extra car adds time, up to the boss's limit.
            plan.Seconds = plan.Convoy ? ConvoySeconds
                : Mathf.Min(BossHp, 150 + ConvoyHp * (count - 1));
            return plan;
        }

        private static Unit Speeds(int level, System.Func<float> rng)
        {
            // The base reaches its 140 cap at level 110. The ±5 is added after the clamp, so
            // cruise spans 80..145. At level 60: 85 + 30 = 115, giving 110..120 cruise and
            // 140..150 top, since top adds ConvoyHp (30).
            float kmh = Mathf.Round(Mathf.Clamp(85f + level / 2f, 85f, 140f)
                + (rng() * 10f - 5f));
            return new Unit
            {
                Kmh = kmh,
                TopKmh = kmh + ConvoyHp,
                BoostSeconds = 1f,
                TurboPercent = 10f,
            };
        }

        /// <summary>
        /// Takes the plan as sent, without the clamps Units applies. A missing limit means 150
        /// seconds, a missing hp means 100, a missing unit list gives no cars, and entries that are
        /// not objects are skipped.
        /// </summary>
        public static Plan FromNet(Dictionary<string, object> m)
        {
            var plan = new Plan
            {
                Seconds = (float)MiniJson.N(m, "seconds", 150),
                Convoy = MiniJson.B(m, "convoy"),
            };
            foreach (var o in MiniJson.L(m, "units") ?? new List<object>())
            {
                if (!(o is Dictionary<string, object> unit)) continue;
                plan.Units.Add(new Unit
                {
                    Huv = MiniJson.I(unit, "huv"),
                    Kmh = (float)MiniJson.N(unit, "kmh"),
                    TopKmh = (float)MiniJson.N(unit, "top"),
                    BoostSeconds = (float)MiniJson.N(unit, "boostSeconds"),
                    TurboPercent = (float)MiniJson.N(unit, "turbo"),
                    Hp = (float)MiniJson.N(unit, "hp", 100),
                });
            }
            return plan;
        }

        public static float TimeScale = 1f;

        // What a splitting boss leaves behind: its timings, the units and escorts
        // it brings out, and their durability.
        public sealed class Kept
        {
            public int BossId;
            public float OutSeconds;
            public float FinishSeconds;
            public float Durability;
            public int[] Units = System.Array.Empty<int>();
            public int[] Escorts = System.Array.Empty<int>();
            public float[] UnitDurability = System.Array.Empty<float>();
        }

        /// <summary>
        /// Only these two bosses split. Any other id gives null, which SplitDue reads as never.
        /// Each call builds a new Kept.
        /// </summary>
        public static Kept KeptOf(int bossId)
        {
            switch (bossId)
            {
                case 11001: return new Kept { BossId = bossId, OutSeconds = 8.367f, FinishSeconds = 10f,
                    Units = new[] { 11002 }, Durability = Durability(11001, 1400),
                    UnitDurability = new[] { Durability(11002, ChaseRules.BossHp) } };
                // This boss only brings out escorts. Its FinishSeconds stays 0, and its unit lists
                // stay empty.
                case 11004: return new Kept { BossId = bossId, OutSeconds = 5f,
                    Escorts = new[] { 11005, 11006 }, Durability = Durability(11004, 600) };
            }
            return null;
        }

        // A boss's durability from its record, or the fallback when the record
        // has none.
        private static float Durability(int id, float fallback)
        {
            var table = HuvRoutes.Boss(id);
            // A missing record, or a durability of 0 or less, gives the fallback.
            if (table == null || table.Durability <= 0) return fallback;
            return table.Durability;
        }

        // What share of a boss's durability has to go before it splits, and
        // whether the damage dealt so far has reached it.
        public static float SplitShare(int bossId)
        {
            var table = HuvRoutes.Boss(bossId);
            // A positive ConvertPercent from the record wins. Without one, the two splitting
            // bosses use 40 and any other boss uses 100. The result is held to 0..1, so 40 gives
            // 0.4 and 150 gives 1.
            float percent = table != null && table.ConvertPercent > 0f
                ? table.ConvertPercent
                : (bossId == 11001 || bossId == 11004 ? 40f : 100f);
            return Mathf.Clamp01(percent / 100f);
        }

        public static bool SplitDue(int bossId, float damageShare)
        {
            // The 0.0001 margin lets a share that falls a rounding step short still count, so
            // 0.39995 splits at 0.4.
            return KeptOf(bossId) != null && damageShare >= SplitShare(bossId) - 0.0001f;
        }
    }

    // The mission screens: the offer, the city map, the run card, the results,
    // the reward and the new record.
    public static class ChaseScreens
    {
        public const int OfferId = 870000;
        public const int EventOfferId = 880000;
        public const int PlayInfoId = 890000;
        public const int ResultId = 970000;
        public const int PartyResultId = 980000;
        public const int RewardId = 1780000;
        public const int NewRecordId = 1770000;
        public static bool EventStyle => SeasonEvents.Is(EventSeason.Christmas);

        /// <summary>
        /// The slot's panel is shown or hidden even when the art is missing. Nothing happens when
        /// the slot has no image.
        /// </summary>
        public static void CopyArt(NuiView v, string slot, string art, bool show = true)
        {
            var destination = MissionUi.Image(v, slot);
            var source = MissionUi.Image(v, art);
            if (!destination) return;
            var panel = v.Control(slot);
            if (panel) panel.gameObject.SetActive(show);
            if (!show || !source) return;
            destination.texture = source.texture;
            destination.uvRect = source.uvRect;
            // A RawImage with no texture draws a plain white box, so it is turned off instead.
            destination.enabled = destination.texture;
        }
        private static void HideAll(NuiView v, string prefix, int from, int to)
        {
            for (int i = from; i <= to; i++) v.SetVisible(prefix + i, false);
        }

        // The offer: `accept` runs when the player takes it, `refuse` when the
        // player declines. Returns the view so the caller can close it when the
        // run resolves some other way.
        public static NuiView Offer(System.Action accept, System.Action refuse, bool? eventStyle = null)
        {
            var ui = UiManager.Instance;
            if (!ui) return null;
            // Either kind of offer already up is closed first, so only one is open.
            CloseOffer();
            // The caller may already know which card this run uses. Otherwise the
            // event season decides.
            bool card = eventStyle ?? EventStyle;
            int id = card ? EventOfferId : OfferId;
            var view = ui.Open(id);
            if (!view) return null;
            string root = card ? "ID_EVENTCHASING_" : "ID_CHASING_";
            var blink = view.gameObject.AddComponent<ChaseOfferBlink>();
            blink.Prefix = root;
            blink.Accept = accept;
            blink.Refuse = refuse;
            blink.Apply(0);

            // The ring plays when the invitation comes on.
            AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_RING");

            ui.On(root + "TABBUTTON", view2 =>
            {
                ui.Close(view2);
                AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_ACCEPT");
                accept?.Invoke();
            });
            ui.On(root + "CANCEL", view2 =>
            {
                ui.Close(view2);
                AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_DENY");
                refuse?.Invoke();
            });
            return view;
        }

        public static NuiView OfferView
        {
            get
            {
                var ui = UiManager.Instance;
                return ui ? (ui.Find(OfferId) ?? ui.Find(EventOfferId)) : null;
            }
        }

        public static void CloseOffer()
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            foreach (int id in new[] { OfferId, EventOfferId })
            {
                var v = ui.Find(id);
                if (v) ui.Close(v);
            }
        }

        // Which notify state the offer shows, over a 0.8s cycle: 1, 2 and 3
        // for 0.08s each, then 0 for the rest.
        public static int BlinkState(float t)
        {
            // Bounds are inclusive: t = 0.08 gives 1, and t = 1.0 gives phase 0.2 and state 3.
            float phase = t % 0.8f;
            return phase <= 0.08f ? 1 :
                phase <= 0.16f ? 2 :
                phase <= 0.24f ? 3 : 0;
        }

        // The city map with the player's car, the hunted car and the party
        // members' cars on it.
        public static NuiView Info(string city, System.Func<Vector3?> target)
        {
            var ui = UiManager.Instance;
            // A null or unknown city opens nothing and returns null. Only the four InfoIds keys
            // get past here, so the default arm below serves "oros".
            if (!ui || city == null || !InfoIds.TryGetValue(city, out int id)) return null;
            // A map already open is closed first.
            var again = ui.Find(id);
            if (again) ui.Close(again);
            var view = ui.Open(id);
            if (!view) return null;
            // One map per city, so that city's own minimap.
            string name = city switch
            {
                "moonpalace" => "ID_CHASEINFO_MOONPALACE_IMG",
                "koinonia" => "ID_CHASEINFO_KOINONIA_IMG",
                "cras" => "ID_CHASEINFO_CRAS_IMG",
                _ => "ID_CHASEINFO_OROS_IMG",
            };
            var panel = view.Control(name);
            var map = CityMapInfo.ForCity(city);
            if (panel && map != null)
            {
                var backdrop = MissionUi.Image(view, name);
                // A map image without a texture is turned off rather than drawn as a white box.
                if (backdrop && !backdrop.texture) backdrop.enabled = false;

                // A separate region laid over the map art holds the icons.
                var art = (RectTransform)panel.transform;
                // The region copies the art's anchors, pivot, position and size. Icons are placed
                // by fractions of the region, so they line up with the map art.
                var region = NuiView.NewRect("Chase Info Icons", art.parent);
                region.anchorMin = art.anchorMin;
                region.anchorMax = art.anchorMax;
                region.pivot = art.pivot;
                region.anchoredPosition = art.anchoredPosition;
                region.sizeDelta = art.sizeDelta;
                // Drawn in front of the map art.
                region.SetAsLastSibling();

                var placed = region.gameObject.AddComponent<ChaseInfoMap>();
                placed.Region = region;
                placed.Map = map;
                placed.Target = target;
            }
            return view;
        }

        // The map view for each city.
        public static readonly Dictionary<string, int> InfoIds = new Dictionary<string, int>
        {
            ["moonpalace"] = 610000,
            ["koinonia"] = 620000,
            ["cras"] = 630000,
            ["oros"] = 640000,
        };

        // The run card. Cancel asks for confirmation first. Returns the view so
        // the caller can change the numbers.
        public static NuiView OpenPlayInfo(System.Action cancel)
        {
            var ui = UiManager.Instance;
            if (!ui) return null;
            var again = ui.Find(PlayInfoId);
            if (again) ui.Close(again);
            var view = ui.Open(PlayInfoId);
            if (!view) return null;

            // The digit art starts hidden.
            HideAll(view, "ID_CHASEPLAYINFO_TIME_NUM_", 0, 9);
            // HUVCOUNT0..9 are the units digits and HUVCOUNT_TEN0..9 are the tens; they are
            // separate controls.
            HideAll(view, "ID_CHASEPLAYINFO_HUVCOUNT", 0, 9);
            HideAll(view, "ID_CHASEPLAYINFO_HUVCOUNT_TEN", 0, 9);

            ui.On("ID_CHASEPLAYINFO_CANCEL", _ =>
            {
                MissionUi.Confirm(MissionText.Get("10727"), () => cancel?.Invoke());
            });
            return view;
        }

        // Seven timer digits, minutes, seconds and thousandths, and the HUV count.
        public static void PlayInfo(NuiView v, float secondsLeft, int huvCount)
        {
            if (!v) return;
            // Negative time shows as zero. 125.4567 seconds gives whole 125 and ms 456, shown as
            // 02:05.456 with the leading 0 hidden.
            int whole = Mathf.Max(0, Mathf.FloorToInt(secondsLeft));
            int ms = Mathf.Clamp(Mathf.FloorToInt((secondsLeft - whole) * 1000f), 0, 999);
            // Hours are dropped, so 3725 seconds shows as 02:05 and minutes stay below 60.
            int inHour = whole % 3600;
            int m = inHour / 60, s = inHour % 60;
            var tens = m / 10 % 10;
            CopyArt(v, "ID_CHASEPLAYINFO_TIME_6",
                "ID_CHASEPLAYINFO_TIME_NUM_" + tens, tens > 0);
            CopyArt(v, "ID_CHASEPLAYINFO_TIME_5",
                "ID_CHASEPLAYINFO_TIME_NUM_" + m % 10);
            CopyArt(v, "ID_CHASEPLAYINFO_TIME_4",
                "ID_CHASEPLAYINFO_TIME_NUM_" + s / 10);
            CopyArt(v, "ID_CHASEPLAYINFO_TIME_3",
                "ID_CHASEPLAYINFO_TIME_NUM_" + s % 10);
            CopyArt(v, "ID_CHASEPLAYINFO_TIME_2",
                "ID_CHASEPLAYINFO_TIME_NUM_" + ms / 100);
            CopyArt(v, "ID_CHASEPLAYINFO_TIME_1",
                "ID_CHASEPLAYINFO_TIME_NUM_" + ms / 10 % 10);
            CopyArt(v, "ID_CHASEPLAYINFO_TIME_0",
                "ID_CHASEPLAYINFO_TIME_NUM_" + ms % 10);

            // Counts are held to 0..99, and the tens digit appears only from 10. So 7 lights
            // HUVCOUNT7 alone, while 42 lights HUVCOUNT_TEN4 and HUVCOUNT2.
            int n = Mathf.Clamp(huvCount, 0, 99);
            for (int d = 0; d < 10; d++)
            {
                v.SetVisible("ID_CHASEPLAYINFO_HUVCOUNT" + d, d == n % 10);
                v.SetVisible("ID_CHASEPLAYINFO_HUVCOUNT_TEN" + d,
                    n / 10 != 0 && d == n / 10);
            }
        }

        // "%d\"%d\"%d": minutes, seconds, and the rest of the second in 60ths.
        public static string ResultTime(float seconds)
        {
            // Negative times show as 0"0"0. 83.5 seconds gives 83500 ms, shown as 1"23"30, since
            // 500 ms is 30 sixtieths.
            int ms = Mathf.Max(0, Mathf.FloorToInt(seconds * 1000f));
            return MissionText.Printf("%d\"%d\"%d",
                ms / 60000, ms / 1000 % 60, (ms % 1000) * 60 / 1000);
        }

        // The mission result. Returns the view so the caller can close it when
        // the run resolves some other way.
        public static NuiView Result(float seconds, long exp, long mito)
        {
            var ui = UiManager.Instance;
            if (!ui) return null;
            // Solo and party results never stand together; either one already open is closed
            // first.
            CloseResults();
            var v = ui.Open(ResultId);
            if (!v) return null;
            v.SetText("ID_CHASERESULT_TIME", ResultTime(seconds));
            v.SetText("ID_CHASERESULT_EXP", MissionText.Printf("%d", exp));
            v.SetText("ID_CHASERESULT_MITO", MissionText.Printf("%d Mito", mito));
            ui.On("ID_CHASERESULT_OK", view => ui.Close(view));
            return v;
        }

        public sealed class ResultRow
        {
            public string Name;
            public int Level;
            public long Exp, Mito;
            public int LevelUps;
        }

        // The team's result, four rows, with a level-up mark where levels were
        // gained.
        public static NuiView PartyResult(float seconds, IList<ResultRow> rows)
        {
            var ui = UiManager.Instance;
            if (!ui) return null;
            CloseResults();
            var v = ui.Open(PartyResultId);
            if (!v) return null;
            v.SetText("ID_PARTYCHASERESULT_TIME", ResultTime(seconds));
            // There are always four slots. A missing or null row shows "0.0" in every field and no
            // level-up mark. Rows past the fourth are not shown.
            for (int i = 0; i < 4; i++)
            {
                int slot = i + 1;
                bool has = rows != null && i < rows.Count && rows[i] != null;
                var row = has ? rows[i] : null;
                v.SetText("ID_PARTYCHASERESULT_USER" + slot, has ? row.Name : "0.0");
                v.SetText("ID_PARTYCHASERESULT_EXP" + slot,
                    has ? MissionText.Printf("%d", row.Exp) : "0.0");
                v.SetText("ID_PARTYCHASERESULT_MITO" + slot,
                    has ? MissionText.Printf("%d Mito", row.Mito) : "0.0");
                v.SetVisible("ID_PARTYCHASERESULT_LVUP" + slot, has && row.LevelUps > 0);
            }
            ui.On("ID_PARTYCHASERESULT_OK", view => ui.Close(view));
            return v;
        }

        public static void CloseResults()
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            foreach (int id in new[] { ResultId, PartyResultId })
            {
                var v = ui.Find(id);
                if (v) ui.Close(v);
            }
        }

        // The reward panel, shown when there is exp or mito to give.
        public static NuiView RewardPopup(long exp, long mito)
        {
            var ui = UiManager.Instance;
            // When both amounts are 0 or less, nothing is opened or closed and null comes back.
            if (!ui || (exp <= 0 && mito <= 0)) return null;
            var current = ui.Find(RewardId);
            if (current) ui.Close(current);
            var view = ui.Open(RewardId);
            if (!view) return null;

            // The damage parts of the panel are hidden.
            for (int i = 0; i <= 9; i++)
                view.SetVisible("ID_QUEST_REWARD_DAMAGENUM" + i, false);
            foreach (var pos in new[] { "1ST", "2ND", "3RD", "4TH", "5TH" })
                view.SetVisible("ID_QUEST_REWARD_DAMAGENUMPOS" + pos, false);
            view.SetVisible("ID_QUEST_REWARD_DAMAGE", false);
            view.SetVisible("ID_QUEST_REWARD_LOW", false);
            view.SetVisible("ID_QUEST_REWARD_HI", false);

            // Each line shows only for a positive amount, so a mito-only reward hides the exp
            // line.
            view.SetVisible("ID_QUEST_REWARD_EXP", exp > 0);
            view.SetVisible("ID_QUEST_REWARD_MITO", mito > 0);
            if (exp > 0)
                view.SetText("ID_QUEST_REWARD_EXP", MissionText.Get("10172", exp));
            if (mito > 0)
                view.SetText("ID_QUEST_REWARD_MITO", MissionText.Get("10173", mito));
            view.gameObject.AddComponent<RewardRise>().Init(view);
            return view;
        }

        // The new-record plaque, closed again after `hideAfter` seconds.
        // Returns the view so the caller can take it down when the race changes.
        public static NuiView NewRecord(float seconds, float hideAfter = 5f)
        {
            var ui = UiManager.Instance;
            if (!ui) return null;
            var current = ui.Find(NewRecordId);
            if (current) ui.Close(current);
            var view = ui.Open(NewRecordId);
            if (!view) return null;
            GameEffects.Screen("qs_newrecord", 0f);
            // The digit art stays hidden; its images are copied into the positions.
            for (int i = 0; i < 10; i++)
                view.SetVisible("ID_QUEST_BESTTIME_RENEWAL_NUM" + i, false);
            // Held to 0..99:59.999 so the minutes fit two digit positions. 83.5 seconds gives
            // digits 0 1 2 3 5 0 0; unlike the run card, the leading zero is shown.
            int total = Mathf.Clamp(Mathf.FloorToInt(seconds * 1000f), 0, 99 * 60 * 1000 + 59 * 1000 + 999);
            int m = total / 60000, s = total / 1000 % 60, ms = total % 1000;
            int[] digits = { m / 10, m % 10, s / 10, s % 10, ms / 100, ms / 10 % 10, ms % 10 };
            for (int i = 0; i < digits.Length; i++)
                CopyArt(view, "ID_QUEST_BESTTIME_RENEWAL_POS" + i,
                    "ID_QUEST_BESTTIME_RENEWAL_NUM" + digits[i]);
            view.gameObject.AddComponent<AutoClose>().Seconds = hideAfter;
            return view;
        }
    }

    // Blinks the offer's four notify states and takes the invitation when Tab
    // is pressed, the way its TAB button does.
    public sealed class ChaseOfferBlink : MonoBehaviour
    {
        public string Prefix;
        public System.Action Accept, Refuse;
        private float age;
        private NuiView view;

        public void Apply(int state)
        {
            if (!view) view = GetComponent<NuiView>();
            if (!view) return;
            // State n shows NOTIFY(n+1). The resting state 0 lights NOTIFY1, and the flashes light
            // NOTIFY2..4.
            for (int n = 0; n < 4; n++)
                view.SetVisible(Prefix + "NOTIFY" + (n + 1), n == state);
        }

        private void Update()
        {
            // Time.deltaTime follows Time.timeScale, so the blink holds while timeScale is 0.
            age += Time.deltaTime;
            Apply(ChaseScreens.BlinkState(age));
            // Tab clicks the TAB button control rather than calling Accept directly, so it takes
            // the button's path.
            if (MissionUi.TabPressed() && view)
            {
                UiSounds.Click();
                view.Click(Prefix + "TABBUTTON");
            }
        }
    }

    // A region over the city map holding the player, hunted and party icons,
    // each placed by CityMapInfo's mapping of world positions.
    public sealed class ChaseInfoMap : MonoBehaviour
    {
        public RectTransform Region;
        public CityMapInfo Map;
        public System.Func<Vector3?> Target;
        private RectTransform me, target;
        private readonly List<RectTransform> party = new List<RectTransform>();

        private RectTransform Icon(string name, string minimapIcon,
            Color fallback, float size)
        {
            var icon = NuiView.NewRect(name, Region);
            icon.pivot = new Vector2(0.5f, 0.5f);
            icon.sizeDelta = new Vector2(size, size);
            // Icon art is borrowed from the minimap view when that view is open, and the art keeps
            // its own size. Otherwise a plain square in the fallback colour, `size` wide, is used.
            var minimap = UiManager.Instance ? UiManager.Instance.Find(190000) : null;
            var art = minimap ? MissionUi.Image(minimap, minimapIcon) : null;
            if (art && art.texture)
            {
                var shown = icon.gameObject.AddComponent<UnityEngine.UI.RawImage>();
                shown.texture = art.texture;
                shown.uvRect = art.uvRect;
                shown.raycastTarget = false;
                icon.sizeDelta = art.rectTransform.sizeDelta;
            }
            else
            {
                var fallbackIcon = icon.gameObject.AddComponent<UnityEngine.UI.Image>();
                fallbackIcon.color = fallback;
                fallbackIcon.raycastTarget = false;
            }
            return icon;
        }

        private void Place(RectTransform rt, Vector3 world, float? headingDeg)
        {
            // Fractions are held to 0..1, so a car off the map sits on its edge.
            var fraction = Map.Fraction(world);
            var size = Region.rect.size;
            rt.anchoredPosition = new Vector2(
                Mathf.Clamp01(fraction.x) * size.x,
                // UI y also increases upward, while map vertical runs downward.
                -Mathf.Clamp01(fraction.y) * size.y);
            // Heading runs clockwise from world +z, while a positive UI z rotation turns
            // counterclockwise, hence the minus. A car facing +x gives 90, which turns the icon a
            // quarter turn clockwise.
            rt.localEulerAngles = headingDeg.HasValue
                ? new Vector3(0f, 0f, -headingDeg.Value)
                : Vector3.zero;
            rt.gameObject.SetActive(true);
        }

        private void LateUpdate()
        {
            if (!Region || Map == null) return;
            var flow = GameFlow.Instance;
            var mine = flow ? flow.PlayerCar : null;
            if (mine)
            {
                // Icons are made on first need and reused every frame after.
                if (!me) me = Icon("Me", "ID_MINIMAP_ICON_MINE",
                    new Color(1f, 0.85f, 0.1f), 10f);
                var f = mine.transform.forward;
                Place(me, mine.transform.position,
                    Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg);
            }

            // The hunted car, while there is one.
            var pos = Target?.Invoke();
            // The icon is hidden when Target is null or returns no position.
            if (pos.HasValue)
            {
                if (!target) target = Icon("Target", "ID_MINIMAP_ICON_HUV",
                    new Color(1f, 0.2f, 0.1f), 12f);
                Place(target, pos.Value, null);
            }
            else if (target) target.gameObject.SetActive(false);

            int used = 0;
            var net = OnlineSession.Instance;
            // Remote cars are matched to party members by driver name; other cars get no icon.
            if (net && net.Remotes && Social.PartyWindow.InParty)
                using (var it = net.Remotes.All.GetEnumerator())
                    while (it.MoveNext())
                    {
                        var rc = it.Current;
                        if (!rc || rc.DriverName == null ||
                            !Social.PartyWindow.Members.Exists(
                                m => m.Name == rc.DriverName)) continue;
                        // The pool only grows. Icons past those used this frame are hidden below.
                        if (party.Count <= used)
                            party.Add(Icon("Party", "ID_MINIMAP_ICON_PARTY",
                                new Color(0.2f, 0.8f, 1f), 10f));
                        var f = rc.transform.forward;
                        Place(party[used++], rc.transform.position,
                            Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg);
                    }
            for (int i = used; i < party.Count; i++)
                if (party[i]) party[i].gameObject.SetActive(false);
        }
    }
}
