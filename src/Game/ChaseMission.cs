/*
 * Runs one HUV chase as a Unity component. A static Begin picks the HUV and then either asks the
 * server for the pack (online solo) or builds the pack from local rules. Spawn then places the
 * rivals, opens the HUD panels and sets Active. Each frame, Update counts down the briefing, the
 * clock and the escape timer and ticks every rival still on the road; in a party it also batches
 * hits to the server, and the owner broadcasts car states. OnHit either lowers health locally or
 * queues damage, Stop removes one rival or ends the chase on the last one, and End runs once to
 * fire Finished, pay out or show party rows, and destroy the object; OnPartyPush applies the
 * server's party messages to Active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    // An HUV bounty: a HUV hides on a back street. Once you are close it is a
    // chase: stop it before the clock runs out, or before it loses you and
    // slips away. Stopping it earns Mito and experience.
    public sealed class ChaseMission : MonoBehaviour
    {
        /// <summary>
        /// Seeds timeLeft in Spawn. Begin and OnBegin may overwrite it from the seconds argument or
        /// the plan before Spawn runs, and End reads TimeLimit minus timeLeft as the chase time.
        /// </summary>
        public float TimeLimit = 150f;      // seconds
        /// <summary>
        /// Measured between the current target and the player, and only once the target has been
        /// found (see Update).
        /// </summary>
        public float EscapeDistance = 650f; // this far behind and it slips away
        /// <summary>
        /// lostFor must exceed this while the gap stays past EscapeDistance. Update checks it only
        /// when the server does not keep health.
        /// </summary>
        public float EscapeSeconds = 12f;    // ... for this long
        // How long the briefing card stays before the HUV starts driving.
        public float BriefingSeconds = 5f;
        // Local HUV-pack size: how many rivals a local chase puts on the road.
        // 0 = the pack the local rules give.
        public static int PackSize;

        /// <summary>
        /// When set, End shows the quest runner's banner instead of the usual chase-ended effect.
        /// </summary>
        public bool TeamRoo;

        private DriftCar player;
        private TrafficSystem traffic;
        private VehicleInfo info;
        private bool boss;
        private float timeLeft;
        /// <summary>
        /// Seconds in a row the found target has stayed beyond EscapeDistance; any frame closer
        /// resets it to zero.
        /// </summary>
        private float lostFor;
        /// <summary>
        /// Time since Update began counting; it is compared only against BriefingSeconds.
        /// </summary>
        private float elapsed;
        private float shareTimer;
        private int hits;
        /// <summary>
        /// The party chase id; zero or less means solo. Party pushes carrying a different id are
        /// ignored.
        /// </summary>
        private int partyId;
        /// <summary>
        /// Throttles flushing of pendingDamage; it is reset to 0.25 s after each flush.
        /// </summary>
        private float sendTimer;
        /// <summary>
        /// Latches true once the target has come within 300 units and is never cleared, so escape
        /// can only be counted after first contact.
        /// </summary>
        private bool found;
        private NuiView playInfo;
        private NuiView chaseInfo;
        private bool splitStarted;
        private bool lilOut;
        private bool truckFinished;
        private HuvTarget lil;
        /// <summary>
        /// True between the online solo request and its answer; Update does nothing while it is
        /// set.
        /// </summary>
        private bool pending;
        private float pendingHp;
        private int pendingHuv;
        /// <summary>
        /// Guards End and OnDestroy so the closing steps run only once.
        /// </summary>
        private bool ended;
        private readonly List<HuvTarget> pack = new List<HuvTarget>();
        /// <summary>
        /// Whether this client drives the HUVs; IsOwner ignores it in solo chases.
        /// </summary>
        private bool owner = true;
        /// <summary>
        /// Fallback durability, taken from the plan's first unit in Spawn.
        /// </summary>
        private float maxHealth = 100f;
        /// <summary>
        /// Party damage not yet sent, summed per unit index.
        /// </summary>
        private readonly Dictionary<int, float> pendingDamage = new Dictionary<int, float>();
        /// <summary>
        /// Reused buffer returned by SharedCars. Each call clears it, so its contents are only
        /// valid until the next call.
        /// </summary>
        private readonly List<TrafficCar> shared = new List<TrafficCar>();
        /// <summary>
        /// Countdown in seconds to LilOut; -1 means not armed.
        /// </summary>
        private float splitOutIn = -1f;
        /// <summary>
        /// Countdown to FinishTruck; -1 means not armed.
        /// </summary>
        private float finishIn = -1f;

        /// <summary>
        /// Raised once from End with the win flag and then cleared. OnBegin clears it without
        /// raising it when a late spawn fails.
        /// </summary>
        public event Action<bool> Finished;

        /// <summary>
        /// Non-null while a chase is loading or running; Begin returns it instead of starting
        /// another.
        /// </summary>
        public static ChaseMission Active { get; private set; }
        // The last chase's result rows.
        public static List<ChaseScreens.ResultRow> LastRows { get; private set; }

        // --- public state (HUD, world map) --- a pack: the Targets are the
        // rivals, Target is the one you are chasing now.
        public bool Boss { get { return boss; } }
        // A party chase: the same HUVs, with everyone's hits into them.
        public bool Party { get { return partyId > 0; } }
        /// <summary>
        /// A solo chase always counts as owned, whatever the owner field holds.
        /// </summary>
        public bool IsOwner { get { return !Party || owner; } }
        public float Health
        {
            // Zero when there is no current target.
            get { return Target == null ? 0f : Target.Health; }
        }
        public float MaxHealth
        {
            // Falls back to the stored maxHealth when there is no target.
            get { return Target == null ? maxHealth : Target.MaxHealth; }
        }
        public float TimeLeft { get { return timeLeft; } }
        public int Hits { get { return hits; } }
        // The rival being chased now: the first one still on the road, else
        // the lead one.
        public HuvTarget Target
        {
            get
            {
                // The first rival that is not stopped and still has a car. Failing that, pack[0]
                // is returned if it is not stopped even though its car is gone, which lets Update
                // see a missing car and end the chase as lost.
                HuvTarget q = pack.FirstOrDefault(t => !t.Stopped && t.Car);
                if (q == null && pack.Count > 0 && !pack[0].Stopped) q = pack[0];
                return q;
            }
        }
        public IReadOnlyList<HuvTarget> Targets { get { return pack; } }
        /// <summary>
        /// Uses the same test as Target's first pass.
        /// </summary>
        public int HuvsLeft { get { return pack.Count(t => !t.Stopped && t.Car); } }
        public ChaseSpawns.Point SpawnPoint { get; private set; }
        public HuvRoutes.ChasePlan Plan { get; private set; }
        public ChaseRules.Plan Units { get; private set; }
        public bool ConvoyChase { get { return Units != null && Units.Convoy; } }
        public int Mode { get; private set; } // 1 loading, 2 briefing, 3 hunt, 6 won, 7 lost
        public bool SplitStarted { get { return splitStarted; } }
        public HuvTarget LilGrimer { get { return lil; } }
        public bool TruckFinished { get { return truckFinished; } }

        /// <summary>
        /// Solo start with a rolled HUV, the default time and durability, and this client as owner.
        /// </summary>
        public static ChaseMission Begin(TrafficSystem traffic, DriftCar player, bool boss = false)
        {
            return Begin(traffic, player, boss, -1, 0f, 0, 0f, true);
        }

        // The keyed entry point: one HUV by index (-1 rolls one), with the chase
        // time overridable, a party's id, the HUV's durability and whether this
        // client drives the chase.
        public static ChaseMission Begin(TrafficSystem traffic, DriftCar player, bool boss, int huvIndex, float seconds, int party, float hp = 0f, bool owner = true, ChaseRules.Plan units = null)
        {
            // While a chase exists, every call returns it unchanged and ignores the new arguments;
            // this is how a running party chase survives a repeated start push.
            if (Active) return Active;
            int level = PlayerProfile.Current?.Level ?? 1;
            VehicleInfo info = HuvTarget.Pick(boss, level, huvIndex);
            if (info == null) return null;
            var mission = new GameObject("HUV Chase").AddComponent<ChaseMission>();
            if (seconds > 0f) mission.TimeLimit = seconds;
            mission.partyId = party;
            // The passed owner flag only matters in a party; solo always owns.
            mission.owner = party <= 0 || owner;
            // An explicit hp wins. Otherwise a boss gets 300, and any other HUV gets 100 plus its
            // Crash value, so Crash 40 gives 140.
            float durability = hp > 0f ? hp : (boss ? 300f : 100f + info.Crash);
            // For an online solo chase with no given units and no local PackSize, the server
            // chooses the pack. The mission is registered as Active in loading mode, and spawning
            // waits for OnBegin.
            if (units == null && party <= 0 && PackSize <= 0 && OnlineSession.Active
                && OnlineSession.Instance && OnlineSession.Instance.Net)
            {
                mission.player = player;
                mission.traffic = traffic;
                mission.info = info;
                mission.boss = boss;
                mission.pending = true;
                mission.pendingHp = durability;
                mission.pendingHuv = HuvTarget.IndexOf(info, boss);
                mission.Mode = 1; // "Loading..." until the server picks the pack
                Active = mission;
                MissionNet.Ensure();
                OnlineSession.Instance.Net.Request("chase.begin", new Dictionary<string, object>
                {
                    { "boss", boss }, { "huv", mission.pendingHuv },
                    { "hp", (double)durability },
                }, r => mission.OnBegin(r));
                return mission;
            }
            // Offline, party or PackSize path: the pack is built and spawned right away.
            if (units == null) units = LocalUnits(level, boss, HuvTarget.IndexOf(info, boss), durability);
            // An explicit seconds argument wins over the plan's time.
            if (seconds <= 0f && units.Seconds > 0f) mission.TimeLimit = units.Seconds;
            if (!mission.Spawn(traffic, player, info, boss, units))
            {
                // On failure the object is destroyed and Begin returns null; Active was never set
                // on this path.
                UnityEngine.Object.Destroy(mission.gameObject);
                return null;
            }
            return mission;
        }

        // The local pack: one HUV at your level from the local rules. With
        // PackSize set a non-boss chase fields that many rivals instead.
        private static ChaseRules.Plan LocalUnits(int level, bool boss, int huv, float hp)
        {
            ChaseRules.Plan plan = ChaseRules.Units(level, 1, boss, huv, hp, null);
            // Only non-boss chases honour PackSize. The first unit's speed, boost and turbo values
            // are copied to every rival, and all rivals share the same hp.
            if (!boss && PackSize > 0)
            {
                ChaseRules.Unit one = plan.Units[0];
                plan.Units.Clear();
                plan.Convoy = false;
                // The count is clamped to 1..16. Rival 0 keeps the chosen HUV and the others get
                // -1, so SpawnPack rolls a HUV for each of them.
                for (int i = 0; i < Mathf.Clamp(PackSize, 1, 16); i++)
                    plan.Units.Add(new ChaseRules.Unit { Huv = i == 0 ? one.Huv : -1,
                        Kmh = one.Kmh, TopKmh = one.TopKmh, BoostSeconds = one.BoostSeconds,
                        TurboPercent = one.TurboPercent, Hp = hp });
                // The time grows by 30 s per extra rival from 150 s, capped at 300 s: PackSize 4
                // gives 150 + 90 = 240 s, and 6 or more gives 300 s.
                plan.Seconds = Mathf.Min(300f, 150f + 30f * (plan.Units.Count - 1));
            }
            return plan;
        }

        /// <summary>
        /// Handles the server's answer to chase.begin.
        /// </summary>
        private void OnBegin(Dictionary<string, object> r)
        {
            // The component may have been destroyed before the answer arrives; !this covers that
            // case.
            if (!this || !pending) return;
            pending = false;
            // Active is cleared so that only Spawn sets it again. If spawning fails, Active stays
            // null.
            if (Active == this) Active = null;
            ChaseRules.Plan plan = r != null && MiniJson.B(r, "ok") ? ChaseRules.FromNet(r) : null;
            // A failed or empty answer falls back to the local plan, so an online solo chase still
            // starts without the server.
            if (plan == null || plan.Units.Count == 0)
                plan = LocalUnits(PlayerProfile.Current?.Level ?? 1, boss, pendingHuv, pendingHp);
            if (plan.Seconds > 0f) TimeLimit = plan.Seconds;
            if (!Spawn(traffic, player, info, boss, plan))
            {
                // Finished is cleared without being raised, so listeners get no result for this
                // attempt.
                DriftCity.UI.UiPopup.Message("No HUV could be found nearby. Try again on a bigger road.", null);
                Finished = null;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Stores the chase inputs, then spawns either the boss on its loop or the pack on a
        /// planned route. If neither placed anything, a single HUV is tried near a spawn point.
        /// Only when a HUV exists does the chase go live.
        /// </summary>
        private bool Spawn(TrafficSystem traffic, DriftCar player, VehicleInfo huvInfo, bool isBoss, ChaseRules.Plan units)
        {
            this.player = player;
            this.traffic = traffic;
            this.info = huvInfo;
            this.boss = isBoss;
            Units = units;
            string city = GameFlow.Instance ? GameFlow.Instance.City : CitySession.Current ? CitySession.Current.City : null;
            Vector3 from = player ? player.transform.position : Vector3.zero;
            // Same durability rule as Begin when the plan has no units.
            maxHealth = units.Units.Count > 0 ? units.Units[0].Hp : (isBoss ? 300f : 100f + huvInfo.Crash);
            if (isBoss)
            {
                SpawnBoss(city, from, huvInfo);
            }
            else
            {
                SpawnPack(city, from, huvInfo, units);
            }
            if (pack.Count == 0)
            {
                // Searches for a spawn point 250 to 900 units from the player; with no player,
                // SpawnPoint is null and the HUV gets no fixed position.
                SpawnPoint = player ? ChaseSpawns.Pick(city, from, 250f, 900f) : null;
                HuvTarget one = HuvTarget.Spawn(traffic, player, huvInfo, isBoss,
                    120f, 260f, true,
                    SpawnPoint != null && SpawnPoint.Slots.Count > 0
                        ? (Vector3?)SpawnPoint.Slots[0] : SpawnPoint?.Pivot);
                if (one != null) { one.ApplyUnit(units.Units.FirstOrDefault()); Add(one, maxHealth); }
            }
            // Nothing could be placed, so the caller cleans up; Active is untouched.
            if (pack.Count == 0)
                return false;
            timeLeft = TimeLimit;
            // Active is set only after at least one HUV exists.
            Active = this;
            Mode = 2;
            MissionNet.Ensure();
            ChaseScreens.CloseOffer();
            ChatBox.System(MissionText.Get("10615"));
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_chasing.mp3");
            AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_01", 1f);
            chaseInfo = ChaseScreens.Info(city, () => Target?.Car ? (Vector3?)Target.Car.transform.position : null);
            playInfo = ChaseScreens.OpenPlayInfo(Quit);
            ChaseScreens.PlayInfo(playInfo, timeLeft, HuvsLeft);
            // A follower hides the cars and lets the owner's states drive them.
            if (!IsOwner) MakeRemote();
            return true;
        }

        private void SpawnPack(string city, Vector3 from,
                               VehicleInfo huvInfo, ChaseRules.Plan units)
        {
            // The route is seeded from Unity's random generator, so each chase gets a different
            // plan.
            Plan = HuvRoutes.PlanChase(ChaseSpawns.For(city), from,
                new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
                1000f, 3000f, 5000f);
            // With no plan the pack stays empty and Spawn falls back to a single HUV.
            if (Plan == null) return;
            SpawnPoint = Plan.Start;
            int level = PlayerProfile.Current?.Level ?? 1;
            TrafficCar prev = null;
            // At most 16 units are spawned, even if the plan lists more.
            for (int u = 0; u < units.Units.Count && u < 16; u++)
            {
                ChaseRules.Unit unit = units.Units[u];
                Vector3 spawnAt;
                Vector3 heading = HuvRoutes.SlotHeading(Plan.Start, u, out spawnAt);
                // Unit 0 always uses the HUV Begin picked. Other units use their own index or roll
                // one, and fall back to huvInfo when the pick returns null.
                VehicleInfo one = u == 0 ? huvInfo
                    : (unit.Huv >= 0 ? HuvTarget.Pick(false, level, unit.Huv)
                       : HuvTarget.Pick(false, level, -1)) ?? huvInfo;
                // In a convoy every unit heads for the first waypoint. Otherwise unit u takes
                // waypoint u modulo the count, so with 3 waypoints units 0, 1, 2 and 3 go to 0, 1,
                // 2 and 0.
                Vector3 onto = Plan.Waypoints[(units.Convoy ? 0 : u) % Plan.Waypoints.Length].Pivot;
                HuvTarget t = HuvTarget.SpawnOnRoute(traffic, player, one, false, spawnAt, heading,
                    new[] { onto, Plan.Goal.Pivot }, city, u == 0, true);
                if (t != null)
                {
                    t.ApplyUnit(unit);
                    t.Car.Speed = 0f; // play opens from a standstill
                    if (units.Convoy)
                    {
                        // Each car follows the one spawned before it; the first car's Ahead is
                        // null.
                        t.Car.Ahead = prev; // nose to tail, one HUV wide
                        prev = t.Car;
                    }
                    // The unit index is u even when earlier units failed to spawn, so UnitTarget
                    // can match the server's unit numbers.
                    Add(t, unit.Hp > 0f ? unit.Hp : maxHealth, u);
                }
            }
        }

        private void SpawnBoss(string city, Vector3 from, VehicleInfo huvInfo)
        {
            // Picks a boss loop within 250 to 1200 units; 'at' receives the starting point's index
            // on it.
            int start = HuvRoutes.PickXiRoute(city, from, 250f, 1200f, out int at, null);
            if (start < 0) return;
            List<Vector3> loop = HuvRoutes.XiPaths(city)[start];
            if (loop.Count < 2) return;
            Vector3 pos = loop[at];
            // Faces toward the next point, wrapping to the loop's start at the end.
            Vector3 ahead = loop[(at + 1) % loop.Count];
            HuvTarget one = HuvTarget.SpawnOnRoute(traffic, player, huvInfo,
                true, pos, ahead - pos, HuvRoutes.XiLoop(loop, at), city, true, true);
            if (one == null) return;
            one.Car.Speed = 0f; // play opens from a standstill
            Add(one, maxHealth);
        }

        /// <summary>
        /// Sets both health values, tags the rival with its unit index and routes its player hits
        /// to OnHit; each Add subscribes once.
        /// </summary>
        private void Add(HuvTarget t, float hp, int unit = 0)
        {
            t.MaxHealth = t.Health = hp;
            t.Unit = unit;
            t.PlayerHit += d => OnHit(t, d);
            pack.Add(t);
        }

        private HuvTarget UnitTarget(int unit)
        {
            // Null when no rival carries that unit index.
            return pack.FirstOrDefault(t => t.Unit == unit);
        }

        private List<TrafficCar> SharedCars()
        {
            // Cars are appended in pack order. The owner's broadcast and the follower's
            // ApplyShared both build this list and match cars by index.
            shared.Clear();
            foreach (HuvTarget t in pack)
                if (t.Car || t.Convoy) t.Cars(shared);
            return shared;
        }

        // This client is not where the chase runs: every HUV shows up only once
        // it has a remote state, and drives only what the owner's messages say.
        private void MakeRemote()
        {
            // Cars with no remote state yet are hidden until ApplyShared shows them.
            foreach (TrafficCar c in SharedCars())
                if (c) { c.SetRemote(true); Show(c, c.HasRemoteState); }
        }

        private static void Show(TrafficCar c, bool on)
        {
            if (!c) return;
            // Inactive children are included so every part of the car is toggled.
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
            foreach (Collider k in c.GetComponentsInChildren<Collider>(true)) k.enabled = on;
        }

        private bool ServerHealth
        {
            // In an online party the server owns health: local hits only queue damage, and the
            // split and finish timers do not fire locally.
            get { return Party && OnlineSession.Active; }
        }

        private void OnHit(HuvTarget t, float damage)
        {
            // Hits after the end or on a stopped rival are ignored and not counted.
            if (ended || t.Stopped) return;
            hits++;
            // The integer upper bound is exclusive, so this picks one of four sounds, numbered 2
            // to 5.
            AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_0" + UnityEngine.Random.Range(2, 6), 1f);
            if (ServerHealth)
            {
                // The server keeps the score: hits are collected and sent as
                // one total per unit.
                float unsent;
                pendingDamage.TryGetValue(t.Unit, out unsent);
                pendingDamage[t.Unit] = unsent + damage;
                return;
            }
            // Local scoring: health drops here, the story split check runs, and at zero the rival
            // is stopped.
            t.Health -= damage;
            Damaged(t);
            if (t.Health > 0f) return;
            t.Health = 0f;
            Stop(t);
        }

        private void Stop(HuvTarget t)
        {
            if (t.Stopped) return;
            // If the lead boss is stopped after a split was announced but before the second HUV is
            // out, the pending split is cancelled.
            if (t == pack.FirstOrDefault() && boss && splitStarted && !lilOut)
            {
                splitStarted = false;
                splitOutIn = -1f;
            }
            // One rival stopped is one rival stopped: the rest carry on.
            // The last one stopped closes the chase.
            if (pack.Any(x => x != t && !x.Stopped && x.Car))
            {
                GameEffects.ChaseEnded(true, t.Car ? t.Car.transform : null);
                t.Remove(true);
                return;
            }
            // The last rival stopped ends the chase as won.
            End(true);
        }

        // The HUV's own number, for the story stages.
        private int BossId
        {
            // Zero when this is not a boss chase or the pack is empty.
            get { return boss && pack.Count > 0 && pack[0].Info != null
                ? pack[0].Info.UniqueId : 0; }
        }

        // The story's later parts: a second HUV splits off from the lead HUV
        // once its health drops far enough; later the chase finishes on its own.
        private void Damaged(HuvTarget t)
        {
            // Applies only to local boss chases, and only to the lead HUV while it is alive.
            if (ServerHealth || !boss || t != pack.FirstOrDefault()
                || t.Health <= 0f) return;
            // Share is the fraction of health left, so 120 of 300 gives 0.4, and 0.6 lost is what
            // SplitDue sees.
            float share = t.MaxHealth > 0f ? t.Health / t.MaxHealth : 0f;
            if (t.Convoy) t.Convoy.OnLeaderHealth(share);
            if (!splitStarted && BossId == 11001 && ChaseRules.SplitDue(11001, 1f - share))
            {
                splitStarted = true;
                // Max keeps the countdown above zero, so Update's "> 0" check still arms it when
                // the kept time scales to nothing.
                splitOutIn = Mathf.Max(0.0001f, ChaseRules.KeptOf(11001).OutSeconds * ChaseRules.TimeScale);
            }
        }

        // 11002 spawns a few metres behind 11001, heading the same way.
        private HuvTarget LilOut(int unit, float hp)
        {
            // Runs once; later calls return the existing lil, which may be null if the first try
            // failed.
            if (lilOut) return lil;
            lilOut = true;
            splitOutIn = -1f;
            HuvTarget lead = pack.FirstOrDefault();
            if (lead == null || !lead.Car) return null;
            VehicleInfo info = GameTables.BossHuvs.Find(h => h.UniqueId == 11002);
            string city = GameFlow.Instance ? GameFlow.Instance.City
                : CitySession.Current ? CitySession.Current.City : null;
            Transform pose = lead.Car.transform;
            // The new HUV is placed 14 units behind the lead, facing the same way, with no route.
            HuvTarget kid = info == null ? null : HuvTarget.SpawnOnRoute(traffic, player, info, true,
                pose.position - pose.forward * 14f, pose.forward,
                null, city, false, false);
            if (kid == null) return null;
            kid.Car.Speed = Convoy.StartSpeedFor(11002);
            if (hp <= 0f)
            {
                ChaseRules.Kept kept = ChaseRules.KeptOf(11001);
                // When no hp is given, the lead's max health is scaled by the kept unit's share of
                // total durability and rounded to one decimal: a lead of 300 with a unit of 60 out
                // of 200 gives 90.0.
                hp = Mathf.Round(lead.MaxHealth * kept.UnitDurability[0] / kept.Durability * 10f) / 10f;
            }
            // At least 1, so a rounded-down share still spawns a live target.
            Add(kid, Mathf.Max(1f, hp), unit); // its share of 11001's pool
            lil = kid;
            // A follower also hides the newly spawned car until it gets a state.
            if (!IsOwner) MakeRemote();
            // Arms the countdown to FinishTruck.
            finishIn = ChaseRules.KeptOf(11001).FinishSeconds * ChaseRules.TimeScale;
            return kid;
        }

        /// <summary>
        /// Ends the story part: the lead is forced to zero health and stopped. If other rivals
        /// remain only the lead is removed; otherwise the chase ends as won.
        /// </summary>
        private void FinishTruck()
        {
            if (truckFinished) return;
            truckFinished = true;
            finishIn = -1f;
            if (lil != null && lil.Car) lil.Car.ClosePose = true;
            HuvTarget lead = pack.FirstOrDefault();
            if (lead == null || lead.Stopped) return;
            lead.Health = 0f;
            Stop(lead);
        }

        private void Update()
        {
            // Nothing runs after the end or while waiting for the server's pack.
            if (ended || pending) return;
            float dt = Time.deltaTime;
            if (splitOutIn > 0f)
            {
                splitOutIn -= dt;
                // Local only; the new HUV takes pack.Count as its unit index, the next free one.
                if (splitOutIn <= 0f && !ServerHealth) LilOut(pack.Count, 0f);
            }
            if (finishIn > 0f)
            {
                finishIn -= dt;
                if (finishIn <= 0f && !ServerHealth) FinishTruck();
                // FinishTruck may have ended the chase just now.
                if (ended) return;
            }
            var target = Target;
            // No target with a car, or no player, counts as a loss.
            if (target == null || !target.Car || !player)
            {
                End(false);
                return;
            }
            elapsed += dt;
            timeLeft -= dt;
            if (Mode == 2 && elapsed >= BriefingSeconds)
            {
                Mode = 3; // HUVs drive now
                if (chaseInfo && UiManager.Instance) UiManager.Instance.Close(chaseInfo);
                chaseInfo = null;
            }
            // Found only once you're close, and on a remote copy only once it
            // has a state to show.
            float gap = Vector3.Distance(target.Car.transform.position, player.transform.position);
            // A remote car counts only once it shows a received state.
            if (gap < 300f && (!target.Car.Remote || target.Car.HasRemoteState))
                found = true;
            // With the defaults, the target must stay beyond 650 units for more than 12 continuous
            // seconds to escape.
            lostFor = found && gap > EscapeDistance ? lostFor + dt : 0f;
            // In a party the clock and escape do not end the chase here; it ends on
            // chase.party.end.
            if (ServerHealth)
            {
                sendTimer -= dt;
                if (pendingDamage.Count > 0 && sendTimer <= 0f)
                {
                    sendTimer = 0.25f;
                    // The dictionary is copied before the loop and cleared afterwards; one request
                    // per unit carries that unit's summed damage.
                    foreach (var kv in pendingDamage.ToList())
                        OnlineSession.Instance.Net.Request("chase.party.hit", new Dictionary<string, object>
                        {
                            { "damage", (double)kv.Value }, { "unit", kv.Key },
                        }, null);
                    pendingDamage.Clear();
                }
                shareTimer -= dt;
                if (owner && shareTimer <= 0f)
                {
                    // Every ShareInterval the owner sends each car's NetState in SharedCars order;
                    // a missing car sends null so the indices stay aligned.
                    shareTimer = ShareInterval;
                    var cars = new List<object>();
                    foreach (TrafficCar c in SharedCars())
                        cars.Add(c ? c.NetState().Cast<object>().ToList() : null);
                    OnlineSession.Instance.Net.Send("chase.party.huv", new Dictionary<string, object>
                    {
                        { "cars", cars },
                    });
                }
            }
            else if (timeLeft <= 0f || lostFor > EscapeSeconds)
            {
                End(false);
                return;
            }
            foreach (HuvTarget t in pack)
                if (!t.Stopped) t.Tick();
            // The clock shown never goes below zero.
            ChaseScreens.PlayInfo(playInfo, Mathf.Max(0f, timeLeft), HuvsLeft);
        }

        // How often the owner's driving is sent.
        public const float ShareInterval = 0.2f;

        // This client is not the owner: the cars take the owner's reading of
        // the chase.
        private void ApplyShared(List<object> cars)
        {
            // Owners ignore shared states.
            if (owner || cars == null) return;
            List<TrafficCar> local = SharedCars();
            for (int i = 0; i < local.Count && i < cars.Count; i++)
            {
                TrafficCar c = local[i];
                if (!c) continue;
                var s = cars[i] as List<object>;
                // Each entry needs at least five numbers: the position's x, y and z, then two more
                // values passed to ApplyRemote.
                if (s == null || s.Count < 5) continue;
                if (!c.Remote) c.SetRemote(true);
                bool wasHidden = !c.HasRemoteState;
                c.ApplyRemote(new Vector3(F(s[0]), F(s[1]), F(s[2])), F(s[3]), F(s[4]));
                // A car hidden by MakeRemote becomes visible with its first state.
                if (wasHidden) Show(c, true);
            }
        }

        /// <summary>
        /// JSON numbers may arrive as double, long or int; anything else reads as 0.
        /// </summary>
        private static float F(object o)
        {
            if (o is double) return (float)(double)o;
            if (o is long) return (long)o;
            if (o is int) return (int)o;
            return 0f;
        }

        // The party gave the chase to someone else, or to this client: drive
        // the pack yourself, or follow the new owner.
        private void SetOwner(bool mine)
        {
            // Nothing changes when ownership stays the same.
            if (mine == owner) return;
            owner = mine;
            if (!mine)
            {
                MakeRemote();
                return;
            }
            // Taking over: every car is shown and resumes local driving.
            foreach (TrafficCar c in SharedCars())
                if (c) { Show(c, true); c.SetRemote(false); }
        }

        /// <summary>
        /// Applies the server's split stages: start marks the split, out brings the second HUV and
        /// may split the escorts, finish closes the story.
        /// </summary>
        private void OnSplit(Dictionary<string, object> m)
        {
            HuvTarget lead = pack.FirstOrDefault();
            switch (MiniJson.S(m, "stage", null))
            {
                case "start":
                    splitStarted = true;
                    break;
                case "out":
                    splitStarted = true;
                    foreach (object o in MiniJson.L(m, "units") ?? new List<object>())
                    {
                        var u = o as Dictionary<string, object>;
                        if (u == null || MiniJson.I(u, "huv", 0) != 11002) continue;
                        // The hp comes from the message; zero makes LilOut derive the share
                        // itself.
                        LilOut(MiniJson.I(u, "unit", 0), (float)MiniJson.N(u, "hp", 0));
                    }
                    // Escorts split only once, and only when the message lists escorts.
                    if (lead != null && lead.Convoy && !lead.Convoy.Split
                        && (MiniJson.L(m, "escorts")?.Count ?? 0) > 0)
                    {
                        lead.Convoy.SplitNow(); // the escorts peeled off with it
                        if (!IsOwner) MakeRemote();
                    }
                    break;
                case "finish":
                    // Unlike FinishTruck, this does not stop the lead.
                    if (lil != null && lil.Car) lil.Car.ClosePose = true;
                    truckFinished = true;
                    finishIn = -1f;
                    break;
            }
        }

        /// <summary>
        /// In a party, the server is told this client left; the chase then ends locally as lost.
        /// </summary>
        public void Quit()
        {
            if (ended) return;
            if (Party && OnlineSession.Active)
                OnlineSession.Instance.Net.Request("chase.party.quit", new Dictionary<string, object>(), null);
            End(false);
        }

        private void End(bool won, List<ChaseScreens.ResultRow> partyRows = null,
                         Dictionary<string, object> driver = null)
        {
            // Only the first call does anything.
            if (ended) return;
            ended = true;
            Mode = won ? 6 : 7;
            if (Active == this) Active = null;
            UiManager ui = UiManager.Instance;
            if (ui)
            {
                if (playInfo) ui.Close(playInfo);
                if (chaseInfo) ui.Close(chaseInfo);
            }
            // The effect plays at the current target, or else at the last rival that still has a
            // car.
            HuvTarget outEnd = Target ?? pack.LastOrDefault(t => t.Car);
            Transform burst = outEnd != null && outEnd.Car ? outEnd.Car.transform : null;
            if (TeamRoo)
                StepQuestRunner.RooChaseBanner(won, burst);
            else
                GameEffects.ChaseEnded(won, burst);
            // Any rival still on the road is removed, passing the win flag.
            foreach (HuvTarget t in pack)
                if (!t.Stopped) t.Remove(won);
            PlayerProfile p = PlayerProfile.Current;
            // The time used, e.g. a 150 s limit with 37.5 s left gives 112.5 s.
            float secs = TimeLimit - timeLeft;
            // Listeners hear the result before rewards or screens are handled.
            Finished?.Invoke(won);
            Finished = null;
            if (!won) ChatBox.System(MissionText.Get("10619"));
            // A party result comes from the server's rows; nothing is computed locally.
            if (partyRows != null)
            {
                // The driver state comes in the same answer: adopt it before
                // the result screen reads the profile.
                if (driver != null) OnlineSession.ApplyDriver(driver);
                // This client's row is matched by profile name; no match means no reward popup.
                var mine = partyRows.FirstOrDefault(r => r.Name == p?.Name);
                if (won)
                {
                    ChatBox.System(MissionText.Get("10617"));
                    if (mine != null)
                    {
                        ChatBox.System(MissionText.Get("10618", mine.Mito, mine.Exp));
                        ChaseScreens.RewardPopup(mine.Exp, mine.Mito);
                    }
                }
                LastRows = partyRows;
                ChaseScreens.PartyResult(secs, partyRows);
            }
            else if (won && p != null)
            {
                bool isBoss = boss;
                var payload = new Dictionary<string, object>
                {
                    { "boss", isBoss }, { "seconds", (double)secs }, { "huvs", pack.Count },
                };
                // The local callback computes the reward. Exp is 1500 for a boss or 300 otherwise,
                // plus 60 per level, passed through MitaDrink.Apply; Mito is 12000 or 2500 plus
                // 400 per level. At level 10 a normal HUV gives 900 exp before the drink and 6500
                // Mito.
                Progress.Reward("chase", payload, () =>
                {
                    long exp = MitaDrink.Apply((isBoss ? 1500 : 300) + 60L * p.Level);
                    long mito = (isBoss ? 12000 : 2500) + 400L * p.Level;
                    int before = p.Level;
                    p.AddExp(exp);
                    p.Mito += mito;
                    p.HuvCaught++;
                    if (isBoss) p.BossesCaught++;
                    return new Progress.Result { Ok = true, Exp = exp, Mito = mito, LevelUps = p.Level - before };
                }, r =>
                {
                    // A refused reward shows the error and skips the result screen.
                    if (!r.Ok) { DriftCity.UI.UiPopup.Message("HUV " + info?.UiName + " stopped! (no reward: " + r.Error + ")", null); return; }
                    ChatBox.System(MissionText.Get("10617"));
                    ChatBox.System(MissionText.Get("10618", r.Mito, r.Exp));
                    ChaseScreens.RewardPopup(r.Exp, r.Mito);
                    PlayerProfile pp = PlayerProfile.Current;
                    LastRows = new List<ChaseScreens.ResultRow> { new ChaseScreens.ResultRow
                    { Name = pp != null ? pp.Name : null, Level = pp != null ? pp.Level : 0,
                      Exp = r.Exp, Mito = r.Mito, LevelUps = r.LevelUps } };
                    ChaseScreens.Result(secs, r.Exp, r.Mito);
                });
            }
            // The city's music resumes when a chase ends.
            if (GameFlow.Instance)
                AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            // The object is destroyed after a 0.1 s delay.
            Destroy(gameObject, 0.1f);
        }

        /// <summary>
        /// Also runs after End; the ended guard keeps the rest for chases that never ended.
        /// </summary>
        private void OnDestroy()
        {
            if (Active == this) Active = null;
            if (ended) return;
            ended = true;
            // If the chase is destroyed without the mission ever ending (scene
            // switch and the like), still leave the party chase and drop the panels.
            if (Party && OnlineSession.Active && OnlineSession.Instance && OnlineSession.Instance.Net)
                OnlineSession.Instance.Net.Request("chase.party.quit", new Dictionary<string, object>(), null);
            foreach (HuvTarget t in pack)
            {
                // Convoy objects are destroyed here; End does not destroy them.
                if (t.Convoy) Destroy(t.Convoy.gameObject);
                if (!t.Stopped) t.Remove(false);
            }
            UiManager ui = UiManager.Instance;
            if (ui)
            {
                if (playInfo) ui.Close(playInfo);
                if (chaseInfo) ui.Close(chaseInfo);
            }
        }

        // Offer the chase; refusing just closes the offer.
        public static NuiView Offer(CitySession session, bool boss = false,
                                    Action refused = null)
        {
            // No offer while a chase is active or without a city session.
            if (Active || !session) return null;
            return ChaseScreens.Offer(() => StartFromCall(session, boss), refused);
        }

        // The Accept path: in a party only the leader can start a chase - the
        // leader's call goes to the server, which tells everyone.
        public static void StartFromCall(CitySession session, bool boss)
        {
            if (Active || !session) return;
            if (OnlineSession.Active && DriftCity.Social.PartyWindow.InParty)
            {
                // A member who is not the leader only gets a message.
                if (!DriftCity.Social.PartyWindow.IAmLeader) { DriftCity.UI.UiPopup.Message(MissionText.Get("20022"), null); return; }
                MissionNet.Ensure();
                int level = PlayerProfile.Current?.Level ?? 1;
                VehicleInfo info = HuvTarget.Pick(boss, level, -1);
                if (info == null) return;
                OnlineSession.Instance.Net.Request("chase.party.start", new Dictionary<string, object>
                {
                    { "boss", boss }, { "huv", HuvTarget.IndexOf(info, boss) },
                    { "hp", (double)(boss ? 300f : 100f + info.Crash) },
                    { "bossId", boss ? info.UniqueId : 0 },
                }, r =>
                {
                    if (r == null || !MiniJson.B(r, "ok"))
                    {
                        string error = r != null ? MiniJson.S(r, "error", "The party chase could not start.") : null;
                        DriftCity.UI.UiPopup.Message(error ?? "No answer from the server.", null);
                    }
                });
                return;
            }
            // Solo: the city session starts the chase itself.
            session.StartChase(boss);
        }

        // --- Party pushes (MissionNet routes here) ---

        public static void OnPartyPush(string t, Dictionary<string, object> m)
        {
            // Dispatches the server's party messages by type to Active.
            switch (t)
            {
                case "chase.party.start":
                {
                    CitySession s = CitySession.Current;
                    if (!s || !s.Car) break;
                    // A solo chase gives way to the party one at once, so neither Begin nor the
                    // solo chase's late server answer finds it. A party chase already running is
                    // kept, and Begin returns it.
                    if (Active && !Active.Party) DestroyImmediate(Active.gameObject);
                    if (DeliveryService.Active) DeliveryService.Active.Abandon();
                    // The owner drives the chase; everyone else follows the
                    // owner's HUVs and calls their hits in.
                    string owner = MiniJson.S(m, "owner", MiniJson.S(m, "leader", null));
                    // An empty owner means this client drives.
                    bool mine = string.IsNullOrEmpty(owner)
                        || owner == PlayerProfile.Current?.Name;
                    ChaseRules.Plan units = ChaseRules.FromNet(m);
                    // An empty pack is treated as none, so Begin builds the local plan.
                    if (units.Units.Count == 0) units = null;
                    ChaseMission started = Begin(s.Traffic, s.Car,
                        MiniJson.B(m, "boss"), MiniJson.I(m, "huv", 0),
                        (float)MiniJson.N(m, "seconds", 180), MiniJson.I(m, "id", 0),
                        (float)MiniJson.N(m, "hp", 0), mine, units);
                    if (started)
                        started.Finished += won => QuestTracker.Notify(
                            won ? QuestEvent.ChaseWon : QuestEvent.ChaseLost, 1);
                    else
                        OnlineSession.Instance?.Net.Request("chase.party.quit",
                            new Dictionary<string, object>(), null);
                    break;
                }
                case "chase.party.hp":
                {
                    ChaseMission a = Active;
                    // Pushes for another party id are ignored.
                    if (!a || !a.Party || a.partyId != MiniJson.I(m, "id", 0)) break;
                    HuvTarget one = a.UnitTarget(MiniJson.I(m, "unit", 0));
                    if (one == null) break;
                    one.Health = (float)MiniJson.N(m, "hp", 0);
                    // The max only ever grows.
                    one.MaxHealth = Mathf.Max(one.MaxHealth, (float)MiniJson.N(m, "max", one.MaxHealth));
                    // A rival at zero is removed only while others remain; the last one waits for
                    // chase.party.end.
                    if (one.Health <= 0f && !one.Stopped && a.pack.Any(x => x != one && !x.Stopped && x.Car))
                    {
                        GameEffects.ChaseEnded(true, one.Car ? one.Car.transform : null);
                        one.Remove(true);
                    }
                    break;
                }
                case "chase.party.split":
                {
                    ChaseMission a = Active;
                    if (!a || !a.Party || a.partyId != MiniJson.I(m, "id", 0)) break;
                    a.OnSplit(m);
                    break;
                }
                case "chase.party.huv":
                {
                    ChaseMission a = Active;
                    if (!a || !a.Party || a.partyId != MiniJson.I(m, "id", 0)) break;
                    a.ApplyShared(MiniJson.L(m, "cars"));
                    break;
                }
                case "chase.party.owner":
                {
                    ChaseMission a = Active;
                    if (!a || !a.Party || a.partyId != MiniJson.I(m, "id", 0)) break;
                    a.SetOwner(MiniJson.S(m, "owner", null) == PlayerProfile.Current?.Name);
                    break;
                }
                case "chase.party.end":
                {
                    ChaseMission a = Active;
                    // Rows are built even when no matching mission exists, so the driver state can
                    // still be applied.
                    var rows = new List<ChaseScreens.ResultRow>();
                    foreach (object o in MiniJson.L(m, "rows") ?? new List<object>())
                    {
                        var row = o as Dictionary<string, object>;
                        if (row == null) continue;
                        rows.Add(new ChaseScreens.ResultRow
                        {
                            Name = MiniJson.S(row, "name", null), Level = MiniJson.I(row, "level", 0),
                            Exp = (long)MiniJson.N(row, "exp", 0), Mito = (long)MiniJson.N(row, "mito", 0),
                            LevelUps = MiniJson.I(row, "levelUps", 0),
                        });
                    }
                    // A matching chase ends with the server's verdict and rows; otherwise only the
                    // driver state is adopted.
                    if (a && a.Party && a.partyId == MiniJson.I(m, "id", 0))
                        a.End(MiniJson.B(m, "success"), rows, MiniJson.O(m, "driver"));
                    else if (MiniJson.O(m, "driver") != null)
                        OnlineSession.ApplyDriver(MiniJson.O(m, "driver"));
                    break;
                }
            }
        }
    }
}
