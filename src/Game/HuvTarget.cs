/*
 * Wraps a traffic car, picked from the vehicle tables, as a pursuit target with an optional
 * floating beacon and, for bosses, a convoy. Spawn and SpawnOnRoute build a temporary visual from
 * the vehicle's NIF files, hand it to TrafficSystem.TrySpawn, then destroy it, and Make sets the
 * cruise speed, the hit handler and the beacon. SpawnOnRoute also installs PlanOn as the car's
 * replan callback, which routes through the pivots in via. Tick accumulates Time.deltaTime, so it
 * is driven per frame: it moves the beacon, drops reached pivots and rolls turbo boosts. Remove
 * unhooks everything and leaves Car and Beacon null.
 */
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    // Pursuit targets: a spawned traffic car with an optional beacon and convoy.
    public sealed class HuvTarget
    {
        public TrafficCar Car;
        public VehicleInfo Info;
        public GameObject Beacon;
        public Convoy Convoy;
        public bool Stopped { get; private set; }

        // Boss row; unit values are used when there is none.
        public HuvRoutes.BossInfo Row;
        public float Health, MaxHealth;
        public int Unit;
        public float UnitTopKmh;
        public float UnitBoostSeconds;
        public float UnitTurboPercent;

        /// <summary>
        /// Route pivots still to visit; viaLanes is filled alongside them by HuvRoutes.RouteVia and
        /// read by Tick to pop pivots the car has reached.
        /// </summary>
        readonly List<Vector3> via = new List<Vector3>();
        readonly List<int> viaLanes = new List<int>();
        DriftCar player;
        TrafficSystem traffic;
        string city;
        float turboClock;
        public event System.Action<float> PlayerHit;

        /// <summary>
        /// Uses the boss table only when boss is set and that table is non-empty; returns null when
        /// no entry has a body model. With an index, it wraps modulo the pool, so index 7 in a pool
        /// of 5 gives pool[2]; if that entry has no model, it wraps into the playable list instead.
        /// Without an index, the pick is random among entries with ReqLevel at most level + 5, or
        /// among all playable entries if none qualify.
        /// </summary>
        public static VehicleInfo Pick(bool boss, int level, int index = -1)
        {
            var pool = boss && GameTables.BossHuvs.Count > 0 ? GameTables.BossHuvs : GameTables.Huvs;
            var playable = pool.FindAll(delegate(VehicleInfo h) { return BodyNif(h) != null; });
            if (playable.Count == 0) return null;
            if (index >= 0)
            {
                var h = pool[index % pool.Count];
                return BodyNif(h) != null ? h : playable[index % playable.Count];
            }
            var eligible = playable.FindAll(h => h.ReqLevel <= level + 5);
            var list = eligible.Count > 0 ? eligible : playable;
            return list[Random.Range(0, list.Count)];
        }
        /// <summary>
        /// Maps FileName into the huv folder and swaps a .kfm extension for .nif. When no virtual
        /// file system is loaded, the path is returned unchecked rather than null.
        /// </summary>
        public static string BodyNif(VehicleInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.FileName)) return null;
            string body = "vehicle\\huv\\" + info.FileName;
            if (body.EndsWith(".kfm", System.StringComparison.OrdinalIgnoreCase))
                body = body.Substring(0, body.Length - 4) + ".nif";
            var vfs = DriftCityData.Files;
            return vfs != null && !vfs.Exists(body) ? null : body;
        }
        public static int IndexOf(VehicleInfo info, bool boss)
        {
            var pool = boss && GameTables.BossHuvs.Count > 0 ? GameTables.BossHuvs : GameTables.Huvs;
            // A vehicle not found in the pool gives IndexOf -1, which is clamped to 0, so it maps
            // to the first entry.
            return Mathf.Max(0, pool.IndexOf(info));
        }

        /// <summary>
        /// Builds a deactivated template far below the map at y -2000, falling back to the shared
        /// huv01_a tire when no matching tire file exists. Build exceptions are logged and yield
        /// null.
        /// </summary>
        static GameObject Visual(VehicleInfo info)
        {
            string body = BodyNif(info);
            if (body == null) return null;
            string stem = Path.GetFileNameWithoutExtension(info.FileName);
            string wheel = "vehicle\\huv\\" + stem + "_tire.nif";
            if (DriftCityData.Files == null || !DriftCityData.Files.Exists(wheel))
                wheel = "vehicle\\huv\\huv01_a_tire.nif";
            try
            {
                Transform[] b, w;
                var go = CarFactory.BuildVisual(body, wheel, new Vector3(0f, -2000f, 0f),
                    Quaternion.identity, out b, out w, 0.32f, null);
                go.SetActive(false);
                return go;
            }
            catch (System.Exception e) { Debug.LogWarning("HUV " + info.UiName + ": " + e.Message); return null; }
        }

        /// <summary>
        /// The template visual is destroyed whether or not TrySpawn succeeds. When at is given, the
        /// car is moved to the nearest lane within 150 units of that point.
        /// </summary>
        public static HuvTarget Spawn(TrafficSystem traffic, DriftCar player, VehicleInfo info, bool boss,
            float minDist = 120f, float maxDist = 260f, bool beacon = true, Vector3? at = null)
        {
            if (info == null || traffic == null || traffic.Network == null || traffic.Network.Lanes.Count == 0) return null;
            var visual = Visual(info);
            if (visual == null) return null;
            TrafficCar car;
            bool spawned = traffic.TrySpawn(out car, visual, minDist, maxDist);
            Object.Destroy(visual);
            if (!spawned) return null;
            int lane; float s;
            if (at.HasValue && traffic.NearestLane(at.Value, out lane, out s, -1, 150f)) car.Place(lane, s);
            var t = Make(traffic, player, info, boss, car, beacon);
            t.Convoy = boss ? Convoy.Attach(traffic, car, info.UniqueId) : null;
            return t;
        }
        /// <summary>
        /// Spawns within 0 to 2000 units, then places the car on the lane nearest at that matches
        /// heading, within 200 units. The route is copied into via, and PlanOn runs once
        /// immediately as well as being installed as Replan.
        /// </summary>
        public static HuvTarget SpawnOnRoute(TrafficSystem traffic, DriftCar player,
            VehicleInfo info, bool boss, Vector3 at, Vector3 heading,
            IList<Vector3> route, string city, bool beacon = true, bool convoy = true)
        {
            if (info == null || traffic == null || traffic.Network == null || traffic.Network.Lanes.Count == 0) return null;
            var visual = Visual(info);
            if (visual == null) return null;
            TrafficCar car;
            bool spawned = traffic.TrySpawn(out car, visual, 0f, 2000f);
            Object.Destroy(visual);
            if (!spawned) return null;
            int lane; float s;
            if (HuvRoutes.LaneAt(traffic, at, heading, out lane, out s, 200f, -1)) car.Place(lane, s);
            var t = Make(traffic, player, info, boss, car, beacon);
            t.city = city;
            if (route != null) t.via.AddRange(route);
            car.Replan = t.PlanOn;
            t.PlanOn(car);
            if (boss & convoy) t.Convoy = Convoy.Attach(traffic, car, info.UniqueId);
            return t;
        }
        static HuvTarget Make(TrafficSystem traffic, DriftCar player, VehicleInfo info, bool boss, TrafficCar car, bool beacon)
        {
            var h = new HuvTarget { Car = car, Info = info, player = player, traffic = traffic,
                Row = HuvRoutes.Boss(info.UniqueId) };
            car.name = "HUV " + info.UiName;
            car.Erratic = true;
            // A positive boss-row speed wins. Otherwise Speed 100 gives 70 + 60 = 130 km/h, ×1.15
            // for a boss = 149.5, and Speed 0 gives 70, clamped up to 80.
            car.CruiseKmh = boss && h.Row != null && h.Row.SpeedKmh > 0 ? h.Row.SpeedKmh
                : Mathf.Clamp(70f + info.Speed * .6f, 80f, 140f) * (boss ? 1.15f : 1f);
            car.HuvPose = true;
            car.PathPoseOnly = info.UniqueId == 11009;
            car.Hit += h.OnHit;
            // A random start offset staggers the 10-second turbo rolls across targets.
            h.turboClock = Random.Range(0f, 10f);
            if (beacon)
            {
                h.Beacon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider is removed so the tall beacon cylinder cannot block physics.
                Object.Destroy(h.Beacon.GetComponent<Collider>());
                h.Beacon.name = "HUV Beacon";
                var m = OwnedAssets.Track(h.Beacon, new Material(Shader.Find("Sprites/Default"))
                    { color = new Color(1f, 0.25f, 0.1f, 0.45f) });
                h.Beacon.GetComponent<Renderer>().sharedMaterial = m;
                h.Beacon.transform.localScale = new Vector3(1.6f, 40f, 1.6f);
            }
            return h;
        }

        public void ApplyUnit(ChaseRules.Unit u)
        {
            if (u == null) return;
            // A unit speed overrides cruise only when it is positive. The other unit values take
            // effect only when no boss Row exists.
            if (u.Kmh > 0f && Car) Car.CruiseKmh = u.Kmh;
            UnitTopKmh = u.TopKmh; UnitBoostSeconds = u.BoostSeconds; UnitTurboPercent = u.TurboPercent;
        }
        /// <summary>
        /// Falls back from Row.MaxKmh to the unit top speed, then to 1.2 × cruise (100 becomes
        /// 120), and to 0 when the car is gone.
        /// </summary>
        float BurstKmh { get { return Row != null ? Row.MaxKmh : UnitTopKmh > 0f ? UnitTopKmh : !Car ? 0f : Car.CruiseKmh * 1.2f; } }
        /// <summary>
        /// A boss row enforces at least 0.5 s; without a row or unit value, the boost lasts 1 s.
        /// </summary>
        float BurstSeconds { get { return Row != null ? Mathf.Max(0.5f, Row.HitBoostSeconds) : UnitBoostSeconds > 0f ? UnitBoostSeconds : 1f; } }
        float TurboPercent { get { return Row != null ? Row.TurboPercent : UnitTurboPercent; } }

        /// <summary>
        /// Returns false when the car or traffic is missing, when no chase point qualifies, or when
        /// the built route is empty.
        /// </summary>
        bool PlanOn(TrafficCar car)
        {
            if (car == null || traffic == null) return false;
            if (via.Count == 0)
            {
                // No route given: pick a random chase point far from the car.
                var all = ChaseSpawns.For(city);
                // Flat distance must fall between 1000 and 3000; if nothing matches, any point at
                // least 300 away is accepted.
                var far = all.FindAll(delegate(ChaseSpawns.Point p) {
                    float d = MissionPosts.Flat(p.Pivot, car.transform.position);
                    return d >= 1000f && d <= 3000f;
                });
                if (far.Count == 0)
                    far = all.FindAll(delegate(ChaseSpawns.Point p) { return MissionPosts.Flat(p.Pivot, car.transform.position) >= 300f; });
                if (far.Count == 0) return false;
                via.Add(far[Random.Range(0, far.Count)].Pivot);
            }
            car.Route.Clear();
            car.Route.AddRange(HuvRoutes.RouteVia(traffic, car.Lane, via, viaLanes));
            return car.Route.Count > 0;
        }

        // The player must hit this car at 12 km/h or more.
        void OnHit(Collision c)
        {
            // Only collisions with the player's own rigidbody count.
            if (!player || c.rigidbody != player.GetComponent<Rigidbody>()) return;
            // Relative speed in m/s times 3.6 gives km/h.
            float kmh = c.relativeVelocity.magnitude * 3.6f;
            if (kmh < 12f) return;
            // Remote cars ignore local boosts.
            if (Car && !Car.Remote) Car.Boost(BurstKmh, BurstSeconds);
            // Damage is 0.45 × km/h clamped to 6 to 45: 40 km/h gives 18, and 12 km/h gives 5.4,
            // which is raised to 6.
            PlayerHit?.Invoke(Mathf.Clamp(kmh * .45f, 6f, 45f));
        }

        /// <summary>
        /// Raises PlayerHit with the given damage but triggers no boost.
        /// </summary>
        public void SimulateHit(float damage) { PlayerHit?.Invoke(damage); }

        public void Tick()
        {
            if (!Car) return;
            // A remote car's beacon stays hidden until its remote state has arrived.
            bool shown = !Car.Remote || Car.HasRemoteState;
            if (Beacon)
            {
                if (Beacon.activeSelf != shown) Beacon.SetActive(shown);
                Beacon.transform.position = Car.transform.position + Vector3.up * 40f;
            }
            // Remote or stopped targets skip route and turbo handling.
            if (Car.Remote || Stopped) return;
            // Pops leading pivots whose lane is negative or equals the current lane, stopping at
            // the first that does not match or when either list is empty.
            while (via.Count > 0 && viaLanes.Count > 0 && (viaLanes[0] < 0 || viaLanes[0] == Car.Lane))
            { via.RemoveAt(0); viaLanes.RemoveAt(0); }   // reached: next pivot
            // Roll for a turbo boost every 10 s.
            turboClock += Time.deltaTime;
            if (turboClock >= 10f)
            {
                // Subtracting rather than resetting keeps the leftover time, so the interval does
                // not drift.
                turboClock -= 10f;
                // A TurboPercent of 25 gives a 25% chance of a burst at each roll.
                if (TurboPercent > 0f && Random.value * 100f < TurboPercent) Car.Boost(BurstKmh, BurstSeconds);
            }
        }

        public void Remove(bool caught)
        {
            // Stopped is set first so Tick does no further route or turbo work.
            Stopped = true;
            Convoy?.Release();
            if (Car)
            {
                Car.Hit -= OnHit;
                Car.Replan = null;
                // A remote car is frozen at its current position and yaw with zero speed.
                if (Car.Remote) Car.ApplyRemote(Car.transform.position, Car.transform.eulerAngles.y, 0f);
                // A caught car is halted with its route cleared, and its wreck stays for 4 s
                // before it is destroyed.
                if (caught) { Car.CruiseKmh = 0f; Car.Speed = 0f; Car.Route.Clear();
                    Object.Destroy(Car.gameObject, 4f); }   // keep the wreck for a few seconds
                else Object.Destroy(Car.gameObject);
            }
            if (Beacon) Object.Destroy(Beacon);
            Car = null; Beacon = null;
        }
        // The target car plus its convoy escorts.
        public void Cars(List<TrafficCar> into)
        {
            // Appends Car as it stands, followed by the convoy's escorts when a convoy exists.
            into.Add(Car);
            if (Convoy) into.AddRange(Convoy.Escorts);
        }
    }
}
