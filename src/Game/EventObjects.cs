/*
 * Runs the world side of the seasonal events from one persistent object that creates itself after
 * the first scene load. Each frame it ticks the seasons. When a city session, player profile and
 * car are all present, it rebuilds the spot list whenever the session, the active seasons or the
 * city change. It then adds driving statistics to the coupon book and latches spots the car
 * reaches slowly. Every two seconds it asks the event service for a drop tick. The offline
 * fallback, EventDrops.TickOffline, shares the player's EventState with RollDay: it turns chases
 * and races counted since the stored baselines into item drops capped per day, and grants the
 * attendance items once per day.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    // The world side of the live events: talk spots at trees, restaurants and
    // distribution centres, coupon NPCs, the prop hunt, and the periodic
    // attendance and item drops. Spots are placed from the city's map icons.
    public sealed class EventObjects : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure and cleared in OnDestroy only when it still points at this component.
        /// </summary>
        public static EventObjects Instance { get; private set; }
        /// <summary>
        /// Radius and LeaveRadius work as a pair: a spot latches within 10 and only unlatches
        /// beyond 25. A car idling near the edge therefore does not trigger it again and again.
        /// </summary>
        public const float Radius = 10f;
        // Only while stopped or crawling.
        public const float MaxKmh = 10f;
        public const float LeaveRadius = 25f;
        /// <summary>
        /// While false, Update still ticks the seasons but skips tracking, proximity and drops.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Set in Build from map icons, except PropNpc and Prop, which only AddProps creates.
        /// </summary>
        public enum Kind { Tree, Restaurant, Distribution, Coupon, PropNpc, Prop, VirtualHuv }

        public sealed class Spot
        {
            public Kind Kind;
            public string Post;
            public string Name;
            public string City;
            public Vector3 Position;
            public GameObject Visual;
            /// <summary>
            /// True from the moment a spot fires until the car is beyond LeaveRadius, so Interact
            /// runs once per approach rather than every frame.
            /// </summary>
            public bool Latched;
            /// <summary>
            /// Only meaningful for Prop spots: the position k in the picked posts, which is also
            /// the index into PropEvent.Props.
            /// </summary>
            public int Index;
        }

        readonly List<Spot> spots = new List<Spot>();
        /// <summary>
        /// The key of the last Build; a change in any of the three makes Update rebuild.
        /// </summary>
        CitySession session; EventSeason builtFor; string builtCity;
        /// <summary>
        /// Previous-frame values, so Track counts rising or falling edges instead of every frame.
        /// </summary>
        bool wasDrifting, wasAirborne, wasUndercity;
        float airTime, nextTick;
        DriftCombo combo;
        float tickPendingUntil;   // don't send another tick while one is still out
        /// <summary>
        /// -1 means no baseline yet, so the first tracked frame only records the counts.
        /// </summary>
        int lastHuv = -1, lastRaces = -1;

        public IReadOnlyList<Spot> Spots => spots;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        public static EventObjects Ensure()
        {
            // Unity's object bool test, so a destroyed instance also counts as missing.
            if (Instance) { return Instance; }
            var go = new GameObject("Events");
            // Survives scene loads, so spots and counters persist across them.
            DontDestroyOnLoad(go);
            return Instance = go.AddComponent<EventObjects>();
        }

        void OnDestroy() { if (Instance == this) { Instance = null; } Clear(); }

        void Update()
        {
            // Runs before the guard, so seasons advance even while events are disabled or no car
            // exists.
            SeasonEvents.Tick();
            CitySession s = CitySession.Current;
            PlayerProfile p = PlayerProfile.Current;
            if (!Enabled || !s || p == null || !s.Car)
            {
                // Spots are cleared only when a session existed and is now gone. Session is stored
                // even while disabled, so re-enabling with the same session, seasons and city does
                // not rebuild.
                if (session && !s) { Clear(); }
                session = s;
                return;
            }
            EventSeason seasons = SeasonEvents.Active;
            if (s != session || seasons != builtFor || builtCity != s.City) { Build(s, seasons); }
            Track(p, s);
            Proximity(s);
            // Unscaled time, so the two-second cadence ignores time scale changes.
            if (Time.unscaledTime >= nextTick)
            {
                nextTick = Time.unscaledTime + 2f;
                Drops(p, s.City);
                CouponBook.Sync(null);
            }
        }

        void Clear()
        {
            foreach (Spot sp in spots) { if (sp.Visual) { Destroy(sp.Visual); } }
            spots.Clear();
            if (CouponBook.NpcView) { CouponBook.HideNpc(); }
        }

        void Build(CitySession s, EventSeason seasons)
        {
            // Destroys the previous build's visuals before new spots are made.
            Clear();
            session = s; builtFor = seasons; builtCity = s.City;
            foreach (CityMapInfo.Icon icon in CityMapInfo.Icons(s.City))
            {
                Kind? kind = null;
                // The first matching branch wins. A "_xmas_01" icon outside Christmas falls
                // through to the name checks. A null icon name is treated as empty, and names
                // containing "Exit" are never coupon spots.
                if (icon.Id.EndsWith("_xmas_01") && (seasons & EventSeason.Christmas) != 0) { kind = Kind.Tree; }
                else if (icon.Id.EndsWith("_harvest_01") && (seasons & EventSeason.Harvest) != 0) { kind = Kind.Restaurant; }
                else if (icon.Id.EndsWith("_harvest_02") && (seasons & EventSeason.Harvest) != 0) { kind = Kind.Distribution; }
                else if ((icon.Name ?? "").IndexOf("Coupon", System.StringComparison.OrdinalIgnoreCase) >= 0
                         && (icon.Name ?? "").IndexOf("Exit", System.StringComparison.OrdinalIgnoreCase) < 0) { kind = Kind.Coupon; }
                else if ((icon.Name ?? "").IndexOf("Virtual HUV", System.StringComparison.OrdinalIgnoreCase) >= 0) { kind = Kind.VirtualHuv; }
                if (!kind.HasValue) { continue; }
                spots.Add(new Spot { Kind = kind.Value, Post = icon.Id, Name = icon.Name, City = s.City, Position = icon.Position });
            }
            // Prop hunt spots are only added while the Indy4 season bit is set.
            if ((seasons & EventSeason.Indy4) != 0) { AddProps(s); }
            RefreshTrees();
            foreach (Spot sp in spots)
            {
                // Only restaurant and distribution spots get beacons here; trees get models in
                // RefreshTrees, while coupon and Virtual HUV spots get no visual.
                if (sp.Kind != Kind.Restaurant && sp.Kind != Kind.Distribution) { continue; }
                MissionBeacon b = MissionBeacon.Create("Event " + sp.Name, null,
                    sp.Kind == Kind.Restaurant ? new Color(1f, 0.6f, 0.1f, 0.35f) : new Color(0.3f, 0.9f, 0.3f, 0.35f));
                b.MoveTo(sp.Position);
                Parent(b.transform, s);
                sp.Visual = b.gameObject;
            }
        }

        // Prop hunt: a spot at the NPC's post plus one for each picked prop post.
        void AddProps(CitySession s)
        {
            List<CityMapInfo.Icon> icons = CityMapInfo.Icons(s.City);
            // Without the NPC's post on this city's map, no prop hunt spots are added at all.
            CityMapInfo.Icon npc = icons.FirstOrDefault(i => i.Id == PropEvent.NpcPost(s.City));
            if (npc == null) { return; }
            spots.Add(new Spot { Kind = Kind.PropNpc, Post = npc.Id, Name = "Indiana Jones", City = s.City, Position = npc.Position });
            // A picked post missing from the map is skipped, but k still advances, so each
            // remaining prop keeps its matching Index and name.
            string[] picked = PropEvent.Pick(s.City, EventNet.Rng);
            for (int k = 0; k < picked.Length; k++)
            {
                CityMapInfo.Icon i = icons.FirstOrDefault(x => x.Id == picked[k]);
                if (i != null) { spots.Add(new Spot { Kind = Kind.Prop, Post = i.Id, Name = EventItems.Name(PropEvent.Props[k]), City = s.City, Position = i.Position, Index = k }); }
            }
            foreach (Spot sp in spots.Where(x => x.Kind == Kind.PropNpc || x.Kind == Kind.Prop))
            {
                MissionBeacon b = MissionBeacon.Create("Event " + sp.Name, null,
                    sp.Kind == Kind.PropNpc ? new Color(0.3f, 0.5f, 1f, 0.35f) : new Color(1f, 0.9f, 0.2f, 0.35f));
                b.MoveTo(sp.Position);
                Parent(b.transform, s);
                sp.Visual = b.gameObject;
            }
        }

        // A fresh set of posts once the previous one has been found.
        public void RepickProps()
        {
            // With no session there is nothing to rebuild against.
            if (!session) { return; }
            foreach (Spot sp in spots.Where(x => x.Kind == Kind.PropNpc || x.Kind == Kind.Prop))
            { if (sp.Visual) { Destroy(sp.Visual); } }
            spots.RemoveAll(x => x.Kind == Kind.PropNpc || x.Kind == Kind.Prop);
            // Props are only re-added if Indy4 is still active, so the hunt ends quietly once the
            // season does.
            if (SeasonEvents.Is(EventSeason.Indy4)) { AddProps(session); }
        }

        // Objects made at runtime start at world root; park them beside the
        // city's traffic.
        static void Parent(Transform t, CitySession s)
        {
            // Without a parent above the traffic object, the transform stays at world root.
            if (s && s.Traffic && s.Traffic.transform.parent)
            { t.SetParent(s.Traffic.transform.parent, worldPositionStays: true); }
        }

        public void RefreshTrees()
        {
            foreach (Spot sp in spots.Where(x => x.Kind == Kind.Tree))
            {
                // The model stage follows the tree's count for its city. For example, stage 3
                // gives the file game\x_tree001\x_tree001_03.nif.
                int stage = XmasTree.Stage(XmasTree.Count(XmasTree.Mask(sp.City)));
                string path = string.Format("game\\x_tree001\\x_tree001_{0:00}.nif", stage);
                // The path is stored as the object's name, so an unchanged stage keeps the
                // existing model instead of reloading it.
                if (sp.Visual && sp.Visual.name == path) { continue; }
                if (sp.Visual) { Destroy(sp.Visual); }
                sp.Visual = null;
                GameFileSystem fs = DriftCityData.Files;
                // A missing file system or file leaves the spot without a visual, and the next
                // refresh tries again.
                if (fs == null || !fs.Exists(path)) { continue; }
                try
                {
                    var loader = new NifSceneBuilder { LogErrors = false };
                    GameObject go = loader.Load(path);
                    if (!go) { continue; }
                    go.name = path;
                    // Set dressing only: no colliders.
                    foreach (Collider c in go.GetComponentsInChildren<Collider>()) { Destroy(c); }
                    // Put it down on whatever lies straight below, if anything.
                    Vector3 at = sp.Position;
                    // Syncs transforms so the raycast sees objects moved this frame.
                    Physics.SyncTransforms();
                    // Casts from 40 above the post across 120 units, reaching 80 below it, on all
                    // layers and ignoring triggers. With no hit, the icon's own position is used.
                    if (Physics.Raycast(at + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 120f, ~0, QueryTriggerInteraction.Ignore))
                    { at = hit.point; }
                    go.transform.position = at;
                    Parent(go.transform, session);
                    sp.Visual = go;
                }
                catch (System.Exception e) { Debug.LogWarning("xmas tree: " + e.Message); }
            }
        }

        void Proximity(CitySession s)
        {
            DriftCar car = s.Car;
            Vector3 pos = car.transform.position;
            float kmh = car.SpeedKmh;
            // No prompting while a popup, script or event window is open.
            bool menus = UiPopup.IsOpen || MissionUi.ScriptOpen || XmasTree.View || CouponBook.View
                || TokenBook.View || EventPopup.View || ObEvent.View || CouponStamp.View
                || HarvestScreens.ThanksView;
            // A copy: handing the props in repicks them, which rebuilds the list.
            foreach (Spot sp in spots.ToList())
            {
                float d = MissionPosts.Flat(pos, sp.Position);
                // Example: a spot latched at 8 stays latched at 20 and is released at 26, which
                // also hides the coupon NPC view for coupon spots.
                if (sp.Latched)
                {
                    if (d > LeaveRadius) { sp.Latched = false; if (sp.Kind == Kind.Coupon) { CouponBook.HideNpc(); } }
                    continue;
                }
                // All three must hold: within Radius, no blocking window open, and no faster than
                // MaxKmh.
                if (d > Radius || menus || kmh > MaxKmh) { continue; }
                // Coupon spots show the NPC view instead of calling Interact; the book itself
                // opens on Space below.
                if (sp.Kind == Kind.Coupon) { sp.Latched = true; CouponBook.ShowNpc(); }
                else { sp.Latched = true; Interact(sp); }
            }
            // Space at the coupon NPC opens the coupon book.
            if (CouponBook.NpcView && kmh <= MaxKmh && SpacePressed())
            { CouponBook.HideNpc(); CouponBook.OpenFromNpc(); }
        }

        /// <summary>
        /// Public so other code can trigger a spot's action directly; each Kind maps to one event
        /// entry point.
        /// </summary>
        public static void Interact(Spot sp)
        {
            switch (sp.Kind)
            {
                case Kind.Tree: XmasTree.Open(sp.City); break;
                case Kind.Restaurant: Harvest.Restaurant(sp.City); break;
                case Kind.Distribution: Harvest.Distribution(sp.City); break;
                case Kind.Coupon: CouponBook.ShowNpc(); break;
                case Kind.PropNpc: PropEvent.AtNpc(); break;
                case Kind.Prop: PropEvent.Found(sp.Index); break;
                case Kind.VirtualHuv: VirtualChase.Offer(); break;
            }
        }

        /// <summary>
        /// Ignores Space while the chat box is typing. With no keyboard present the pattern simply
        /// fails.
        /// </summary>
        static bool SpacePressed() => !ChatBox.Typing && Keyboard.current is { spaceKey: { wasPressedThisFrame: true } };

        void Track(PlayerProfile p, CitySession s)
        {
            DriftCar car = s.Car;
            float dt = Time.deltaTime;
            float kmh = car.SpeedKmh;
            // Adds the frame's seconds of driving above 10 km/h.
            if (kmh > 10f) { CouponBook.Count(CouponBook.Cat.DrivingTime, dt); }
            // Wrong-way time counts only above the same 10 km/h, and only for cars that carry a
            // road state component.
            if (car.TryGetComponent(out CarRoadState rs) && rs.WrongWay && kmh > 10f) { CouponBook.Count(CouponBook.Cat.Reckless, dt); }
            bool drifting = car.DriftState != DriftState.None;
            // One count per drift start, not per frame of drifting.
            if (drifting && !wasDrifting) { CouponBook.Count(CouponBook.Cat.Drift, 1f); }
            wasDrifting = drifting;
            if (car.Airborne) { airTime += dt; }
            else { if (wasAirborne && airTime > 0.4f) { CouponBook.Count(CouponBook.Cat.Jump, 1f); } airTime = 0f; }
            wasAirborne = car.Airborne;
            // The combo is looked up until found. Each newly found instance gets one handler
            // adding 10 combo points per milestone.
            if (!combo)
            {
                combo = FindAnyObjectByType<DriftCombo>();
                if (combo) { combo.Milestone += _ => CouponBook.Count(CouponBook.Cat.Combo, 10f); }
            }
            int races = p.RacesEntered + p.PvpRaces;
            // Counts only the increase since the last frame, e.g. HuvCaught going from 3 to 5 adds
            // 2 chases.
            if (lastHuv >= 0 && p.HuvCaught > lastHuv) { CouponBook.Count(CouponBook.Cat.Chase, p.HuvCaught - lastHuv); }
            if (lastRaces >= 0 && races > lastRaces) { CouponBook.Count(CouponBook.Cat.Battle, races - lastRaces); }
            lastHuv = p.HuvCaught; lastRaces = races;
            // Each finished undercity visit counts as a game mode round.
            bool underground = (bool)UndercityStage.Active;
            // Counted on leaving the undercity, not on entering it.
            if (wasUndercity && !underground) { CouponBook.Count(CouponBook.Cat.GameMode, 1f); }
            wasUndercity = underground;
        }

        void Drops(PlayerProfile p, string city)
        {
            EventState st = EventNet.State(p);
            ObEvent.CheckConfig(st);
            int races = p.RacesEntered + p.PvpRaces;
            // True while either the day rollover or today's attendance has not yet been recorded.
            bool day = st.Day != EventNet.Today || st.AttendDay != EventNet.Today;
            bool drop = st.SeenHuv >= 0 && (p.HuvCaught > st.SeenHuv || races > st.SeenRaces);
            // Without a baseline (SeenHuv below zero), the tick is always sent so the baseline can
            // be set.
            if (!day && !drop && st.SeenHuv >= 0) { return; }   // nothing has moved since the last check
            if (Time.unscaledTime < tickPendingUntil) { return; }   // one already out and not answered yet
            // If no reply ever arrives, this window lets another tick go out after 10 s.
            tickPendingUntil = Time.unscaledTime + 10f;
            // The third argument builds the reply from the offline rules in EventDrops; the
            // callback handles whichever reply arrives.
            EventNet.Request("event.tick",
                new Dictionary<string, object> { ["city"] = city },
                () => EventDrops.TickOffline(p, city, EventNet.Rng),
                r =>
                {
                    // Any reply, failed or not, frees the next tick.
                    tickPendingUntil = 0;
                    if (!r.Ok || r.Grants.Count == 0) { return; }
                    EventNet.Log(r.Grants);
                    string greet = MiniJson.S(r.Data, "greeting");
                    // An anniversary greeting plays its own screen; any other granted tick plays
                    // the plain get-item effect.
                    if (!string.IsNullOrEmpty(greet) && greet.StartsWith("3rdanni")) { GameEffects.Screen("3rd_anniversary_fin"); }
                    else { GameEffects.GetItem(); }
                    if (!string.IsNullOrEmpty(greet))
                    {
                        // The greeting key becomes script pages; "$name" is replaced by the
                        // player's name, or "Driver" when there is no profile.
                        foreach (ScriptPage pg in NpcScript.Parse(EventUi.Ment(greet)))
                        { foreach (string line in pg.Lines) { ChatBox.System(line.Replace("$name", PlayerProfile.Current?.Name ?? "Driver")); } }
                    }
                    if (MiniJson.B(r.Data, "halloween")) { ChatBox.System(EventUi.T("11427", "Halloween Event") + ": " + EventUi.T("11428", "Halloween Event Reward") + " - " + EventItems.Name("i_n_halloween")); }
                });
        }

        // New day: reset the daily counters. The first check sets the
        // baselines, so races before then cannot count.
        public static void RollDay(PlayerProfile p)
        {
            EventState st = EventNet.State(p);
            int races = p.RacesEntered + p.PvpRaces;
            // Set only once. Later rollovers keep the running SeenHuv and SeenRaces and only reset
            // the day bases.
            if (st.SeenHuv < 0) { st.SeenHuv = p.HuvCaught; st.SeenRaces = races; }
            // Same day: after the baseline check there is nothing to reset.
            if (st.Day == EventNet.Today) { return; }
            st.Day = EventNet.Today; st.DayDrops = 0; st.DayTokens = 0; st.DayMission = false;
            st.DayHuvBase = p.HuvCaught; st.DayRaceBase = races;
        }
    }

    // Offline rules for the event drops, rolled from the item pools over one Random.
    public static class EventDrops
    {
        /// <summary>
        /// The cap applies to DayDrops across every season together, not per season.
        /// </summary>
        public const int MaxPerDay = 10;
        /// <summary>
        /// Maps a city to its harvest pool suffix; cities not listed never receive harvest drops.
        /// </summary>
        static readonly Dictionary<string, string> Short = new Dictionary<string, string>
        { ["cras"] = "cras", ["moonpalace"] = "moon", ["koinonia"] = "koi", ["oros"] = "oros" };

        public static EventReply TickOffline(PlayerProfile p, string city, System.Random rng)
        {
            EventState st = EventNet.State(p);
            // RollDay runs before the deltas are taken, so a new day's reset and the first
            // baseline apply to this very tick.
            EventObjects.RollDay(p);
            var into = new List<RewardGrant>();
            EventSeason s = SeasonEvents.Active;
            int races = p.RacesEntered + p.PvpRaces;
            // Max keeps the counts non-negative. Example: SeenHuv 4 and HuvCaught 6 give two chase
            // drops.
            int newHuv = System.Math.Max(0, p.HuvCaught - st.SeenHuv);
            int newRace = System.Math.Max(0, races - st.SeenRaces);
            // Advancing the baselines here keeps the same catches and races from dropping twice.
            st.SeenHuv = p.HuvCaught; st.SeenRaces = races;
            var reply = new EventReply { Ok = true, Grants = into };
            for (int i = 0; i < newHuv; i++) { Drop(p, st, s, city, chase: true, rng, into); }
            for (int i = 0; i < newRace; i++) { Drop(p, st, s, city, chase: false, rng, into); }
            // Attendance grants come at most once per day, regardless of how many ticks run.
            if (st.AttendDay != EventNet.Today)
            {
                st.AttendDay = EventNet.Today;
                if ((s & EventSeason.Anniversary) != 0)
                {
                    into.Add(new RewardGrant { Kind = GrantKind.Item, ItemId = "i_n_00100", Count = 1 });
                    reply.Data["greeting"] = "3rdanni_attendevent_01_omd";
                }
                if ((s & EventSeason.Halloween) != 0)
                {
                    into.Add(new RewardGrant { Kind = GrantKind.Item, ItemId = "i_n_halloween", Count = 1 });
                    reply.Data["halloween"] = true;
                }
            }
            // Grants are applied to the profile here, and the same list is returned in the reply
            // for the display.
            EventNet.Apply(p, into);
            return reply;
        }

        // One drop per chase or race for each active season, drawn at the
        // player's level and capped per day.
        static void Drop(PlayerProfile p, EventState st, EventSeason s, string city, bool chase,
            System.Random rng, List<RewardGrant> into)
        {
            // Each active season is checked separately, so one chase can yield several drops.
            // Example: at DayDrops 9 in Christmas plus Valentine, Christmas takes the last slot
            // and Valentine is skipped.
            if ((s & EventSeason.Christmas) != 0 && st.DayDrops < MaxPerDay)
            {
                st.DayDrops++;
                into.Add(new RewardGrant { Kind = GrantKind.Item, ItemId = "i_n_00088", Count = 1 });
            }
            // Harvest drops come only from chases, and only in cities listed in Short.
            if (chase && (s & EventSeason.Harvest) != 0 && st.DayDrops < MaxPerDay
                && Short.TryGetValue(city ?? "", out string hc))
            { st.DayDrops++; Into(EventItems.Pools.Draw("rw_harvest_" + hc, p.Level, rng), into); }
            if ((s & EventSeason.Valentine) != 0 && st.DayDrops < MaxPerDay)
            {
                st.DayDrops++;
                // Chases draw from the bronze table and races from the silver table, at the
                // player's level.
                Into(EventItems.Pools.Draw(chase ? "rw_valentain_bronze" : "rw_valentain_silver", p.Level, rng), into);
                // A drop for a recipe ingredient the player doesn't already carry.
                foreach (string rc in Harvest.BasketNeeds.Keys)
                {
                    // Adds each basket ingredient the player holds none of, at most once per reply
                    // list.
                    if (p.Count(rc) <= 0 && !into.Exists(g => g.ItemId == rc))
                    { into.Add(new RewardGrant { Kind = GrantKind.Item, ItemId = rc, Count = 1 }); }
                }
                // Every third drop of the day adds gift wrapping.
                if (st.DayDrops % 3 == 0) { into.Add(new RewardGrant { Kind = GrantKind.Item, ItemId = "careful_wrapping", Count = 1 }); }
            }
            // Chases and races draw from different summer tables.
            if ((s & EventSeason.Summer) != 0 && st.DayDrops < MaxPerDay)
            {
                st.DayDrops++;
                Into(EventItems.Pools.Draw(chase ? "rw_2010_sumfest_droptable_cs" : "rw_2010_sumfest_droptable_bz", p.Level, rng), into);
            }
        }

        /// <summary>
        /// Appends every grant a pool draw returns to the shared reply list.
        /// </summary>
        static void Into(IEnumerable<RewardGrant> g, List<RewardGrant> into) { foreach (RewardGrant x in g) { into.Add(x); } }
    }
}
