/*
 * Spawns and manages the escort cars of a boss chase. Attach puts them in a line behind the leader
 * at once, and for bosses with kept cars, OnLeaderHealth or SplitNow later spawn those as well.
 * Each escort follows the one spawned before it, so the cars form a chain back to the leader.
 * Release cuts the cars loose once the leader is gone, and Update removes them, together with the
 * convoy, after ReleasedSeconds. Destroying the convoy by any other route removes its escorts too.
 */
using System.Collections.Generic;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Escort cars for a boss HUV. They are ordinary traffic cars that follow the
    /// leader; some bosses send out more cars when their health drops.
    /// </summary>
    public sealed class Convoy : MonoBehaviour
    {
        public const int LeaderA = 11001;
        public const int LeaderB = 11004;
        public const int LilGrimer = 11002;
        public const float StartSpeed = 40f;
        public const float SpawnSpacing = 12f;

        public const float SplitAt = 0.5f;

        public const float FollowDistance = 40f;

        /// <summary>Seconds after the convoy is released before its escorts are removed.</summary>
        public static float ReleasedSeconds = 20f;

        public readonly List<TrafficCar> Escorts = new();
        public TrafficCar Leader;
        public int LeaderId;
        public bool Released { get; private set; }
        public bool Split { get; private set; }
        public bool SplitStarted { get; private set; }
        public System.Action<List<TrafficCar>> KeptOut;

        private TrafficSystem traffic;

        /// <summary>
        /// Only LeaderA has escorts at the start. Every other id gets an empty list.
        /// </summary>
        public static int[] EscortIds(int leaderId) =>
            leaderId == LeaderA
                ? new[] { 10001, 10002, 10003, 10004 }
                : new int[0];

        /// <summary>
        /// Only LeaderB has kept cars, which are spawned when the split happens.
        /// </summary>
        public static int[] KeptIds(int leaderId) =>
            leaderId == LeaderB ? new[] { 11005, 11006 }
          : new int[0];

        /// <summary>
        /// LilGrimer starts at 52.8 / cos 10° ≈ 53.6, and every other car at 40.
        /// </summary>
        public static float StartSpeedFor(int escortId) =>
            escortId == LilGrimer ? 52.8f / Mathf.Cos(10f * Mathf.Deg2Rad) : StartSpeed;

        public static float FollowDistanceFor(int escortId) => StartSpeedFor(escortId);

        /// <summary>
        /// Falls back to 150 when no boss entry exists or its speed is not positive.
        /// </summary>
        public static float CruiseFor(int id)
        {
            var boss = HuvRoutes.Boss(id);
            return boss != null && boss.SpeedKmh > 0 ? boss.SpeedKmh : 150f;
        }

        public static Convoy Attach(TrafficSystem traffic, TrafficCar leader, int leaderId)
        {
            // Returns null when the leader has no escorts and no kept cars, so only LeaderA and
            // LeaderB get a convoy.
            if (!traffic || !leader || (EscortIds(leaderId).Length == 0 && KeptIds(leaderId).Length == 0)) return null;
            var go = new GameObject($"Convoy {leaderId}");
            // Placed under the traffic object, so it goes away together with the traffic.
            go.transform.SetParent(traffic.transform, false);
            var c = go.AddComponent<Convoy>();
            c.traffic = traffic;
            c.Leader = leader;
            c.LeaderId = leaderId;
            c.SpawnEscorts(EscortIds(leaderId));
            Debug.Log($"Drift City: convoy of boss {leaderId} with {c.Escorts.Count} escorts");
            return c;
        }

        private float releasedFor, splitIn = -1f;

        public void OnLeaderHealth(float fraction)
        {
            // fraction is the health left, so 1 - fraction is the damage taken. The split is set
            // up once, only for leaders with kept cars, and only when ChaseRules says it is due.
            if (SplitStarted || Released || KeptIds(LeaderId).Length == 0 ||
                !ChaseRules.SplitDue(LeaderId, 1f - fraction)) return;
            SplitStarted = true;
            var r = ChaseRules.KeptOf(LeaderId);
            // A missing rule or a zero delay splits at once. Otherwise Update counts down splitIn.
            splitIn = (r != null ? r.OutSeconds : 0f) * ChaseRules.TimeScale;
            if (splitIn <= 0f) SplitNow();
        }

        /// <summary>
        /// Can also be called directly. Split and Released keep it from running twice or after
        /// release, and KeptOut receives only the newly spawned cars.
        /// </summary>
        public void SplitNow()
        {
            if (Split || Released) return;
            SplitStarted = true;
            Split = true;
            splitIn = -1f;
            var kept = SpawnEscorts(KeptIds(LeaderId));
            KeptOut?.Invoke(kept);
        }

        /// <summary>
        /// Spawns the given cars in a line behind the leader, walking back over the
        /// previous lanes when the leader is too close to the start of its lane.
        /// </summary>
        public System.Collections.Generic.List<TrafficCar> SpawnEscorts(int[] ids)
        {
            // The gap starts at half the leader's collider length (3 without a collider) plus 6,
            // and grows by 12 for every car found in the tables. For example, a 4-unit collider
            // puts the escorts 20, 32 and 44 behind. The gap grows even if SpawnModel then fails.
            var spawned = new System.Collections.Generic.List<TrafficCar>();
            if (!traffic || !Leader || ids == null) return spawned;
            var leaderCol = Leader.GetComponent<BoxCollider>();
            var behindLeader = leaderCol ? leaderCol.size.z * 0.5f : 3f;
            behindLeader += 6f;
            foreach (var id in ids)
            {
                var info = GameTables.Huvs.Find(h => h.UniqueId == id)
                         ?? GameTables.BossHuvs.Find(h => h.UniqueId == id);
                if (info == null)
                {
                    Debug.LogWarning($"Create Convoy Fail: {id}");
                    continue;
                }
                var model = HuvTarget.BodyNif(info) ?? $@"vehicle\huv\{info.FileName}";
                behindLeader += SpawnSpacing;
                int lane = Leader.Lane;
                float along = Leader.Along - behindLeader;
                var through = new System.Collections.Generic.List<int>();
                // If the spot falls before the start of the lane, it moves back through previous
                // lanes, adding each lane's length. through collects the lanes to drive to return
                // to the leader's lane, in order. For example, being 10 along but needing 20 gives
                // -10, and a 50-long previous lane then gives 40 on it.
                while (along < 0f && lane >= 0)
                {
                    int prev = PreviousLane(traffic, lane);
                    // With no previous lane, the car is placed at the start of its current lane.
                    if (prev < 0) { along = 0f; break; }
                    through.Insert(0, lane);
                    lane = prev;
                    along += traffic.Network.Lanes[lane].Length;
                }
                var car = traffic.SpawnModel(model, lane, Mathf.Max(0, along), CruiseFor(id));
                if (!car)
                {
                    Debug.LogWarning($"Create Convoy Fail: {id}");
                    continue;
                }
                car.Route.AddRange(through);
                car.name = $"Convoy {info.UiName}";
                car.HuvPose = true;
                car.Erratic = Leader.Erratic; // and the same lawlessness
                car.FollowTarget = Leader;
                car.FollowGap = 0f;
                // The first escort follows the leader and each later one follows the escort before
                // it.
                car.Ahead = Escorts.Count == 0 ? Leader : Escorts[Escorts.Count - 1];
                car.Speed = StartSpeedFor(id);
                Escorts.Add(car);
                spawned.Add(car);
            }
            return spawned;
        }

        public void Release()
        {
            if (Released) return;
            Released = true;
            foreach (var e in Escorts)
            {
                if (!e) continue;
                // Released cars stop following and drive erratically until Update removes them.
                e.FollowTarget = null;
                e.Ahead = null;
                e.Erratic = true;
            }
        }

        /// <summary>
        /// Returns the first lane whose Next contains the given lane, or -1 if there is none.
        /// </summary>
        private static int PreviousLane(TrafficSystem traffic, int lane)
        {
            var lanes = traffic.Network.Lanes;
            for (var i = 0; i < lanes.Count; i++)
                if (lanes[i].Next.Contains(lane)) return i;
            return -1;
        }

        private void Update()
        {
            // splitIn is -1 when no split is pending, so the countdown only runs after
            // OnLeaderHealth has set a delay.
            if (splitIn > 0 && !Split && !Released)
            {
                splitIn -= Time.deltaTime;
                if (splitIn <= 0f) SplitNow();
            }
            if (!Leader && !Released) Release(); // the leader is gone
            if (!Released) return;
            releasedFor += Time.deltaTime;
            if (releasedFor < ReleasedSeconds) return;
            // After ReleasedSeconds, the escorts are destroyed and then the convoy itself.
            foreach (var e in Escorts) if (e) Destroy(e.gameObject);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            foreach (var e in Escorts) if (e) Destroy(e.gameObject);
        }
    }
}
