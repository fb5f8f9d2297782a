using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using UnityEngine;
using Vec3 = DriftCity.Core.Nif.Vec3;

namespace DriftCity.Game
{
    /// <summary>
    /// Ambient traffic: rigged cars instanced from the city's traffic model NIFs, driven along the city's traffic
    /// lanes in a bounded pool that respawns around the player.
    /// </summary>
    public sealed class TrafficSystem : MonoBehaviour
    {
        /// <summary>Ceiling on live cruisers; <see cref="Init"/> replaces it with the city's MWSceneTraffic "numvehicles".</summary>
        public int MaxCars = 28;
        /// <summary>Minimum distance (traffic metres) from the player at which new cruisers appear.</summary>
        public float SpawnMin = 70f;
        /// <summary>Maximum distance (traffic metres) from the player at which new cruisers appear.</summary>
        public float SpawnMax = 320f;
        /// <summary>Cruisers beyond this distance from the player are recycled back onto the network.</summary>
        public float DespawnDistance = 480f;
        /// <summary>Player transform; spawn/despawn points are chosen relative to it.</summary>
        public Transform Player;

        /// <summary>The city's traffic network (empty when the city ships no TCS).</summary>
        public TrafficNetwork Network { get; private set; }

        private readonly List<TrafficCar> cars = new List<TrafficCar>();
        private readonly List<GameObject> templates = new List<GameObject>();
        private readonly Dictionary<string, GameObject> tireModels = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GameObject> builtTemplates = new(StringComparer.OrdinalIgnoreCase);
        private GameObject templateRoot;

        /// <summary>Parse this city's TCS network and build the car template pool from its traffic model list.</summary>
        public void Init(string city, Transform player)
        {
            Player = player;
            var fs = DriftCityData.Files;
            var path = $@"{city}\{city}.tcs";
            // A city without a TCS gets an empty network, and Update then never spawns.
            Network = fs.Exists(path) ? TrafficNetwork.Parse(fs.Read(path)) : new TrafficNetwork();

            templateRoot = new GameObject("Traffic Templates");
            templateRoot.transform.SetParent(transform, false);
            // The inactive root keeps templates from rendering or simulating. Clones are parented
            // elsewhere and activated.
            templateRoot.SetActive(false);
            var (set, cap) = GameTables.TrafficFor(city);
            // The per-world MWSceneTraffic "numvehicles" is the game's live-car count. Where it is unknown
            // a random sample of the bank keeps the streets varied.
            if (set.Count > 0)
            {
                // A cap of 0 or less keeps the inspector value.
                if (cap > 0) MaxCars = cap;
                foreach (var (model, weight) in set)
                {
                    var t = Template(model);
                    // Each model is added `weight` times, which weights the random pick. A model
                    // with weight 3 is three times as likely as one with weight 1. A model that
                    // fails to build adds nothing.
                    if (t) for (int i = 0; i < weight; i++) templates.Add(t);
                }
            }
            else
                foreach (var model in GameTables.TrafficModels.OrderBy(_ => UnityEngine.Random.value).Take(10))
                {
                    var t = Template(model);
                    if (t) templates.Add(t);
                }
            Debug.Log($"Drift City: traffic on {Network.Lanes.Count} lanes with {templates.Count} models");
        }

        private GameObject Template(string nif)
        {
            // A destroyed Unity object compares false, so a destroyed cached template is rebuilt.
            if (builtTemplates.TryGetValue(nif, out var t) && t) return t;
            try
            {
                t = TrafficRig.Build(nif, templateRoot.transform, TireModel);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"traffic model {nif}: {e.Message}");
                // Failures are not cached, so every later request for this NIF retries the build
                // and logs again.
                return null;
            }
            builtTemplates[nif] = t;
            return t;
        }

        /// <summary>The tyre model for a traffic rig, loaded once per NIF.</summary>
        private GameObject TireModel(string nif)
        {
            if (tireModels.TryGetValue(nif, out var t) && t) return t;
            t = new NifSceneBuilder { LogErrors = false }.Load(nif, templateRoot.transform);
            tireModels[nif] = t;
            return t;
        }

        /// <summary>
        /// When a bank model isn't rigged but has a "Body" and a huv or traffic model of the same name with
        /// wheel data exists, use that rigged model instead.
        /// </summary>
        private GameObject Rigged(GameObject template)
        {
            // Returned unchanged when Template cannot build (no root), when already rigged, or
            // when there is no Body child.
            if (!templateRoot || template.GetComponent<TrafficRig>() || !template.transform.Find("Body"))
                return template;
            var name = template.name.StartsWith("Car ") ? template.name.Substring(4) : template.name;
            foreach (var dir in new[] { "huv", "traffic" })
            {
                var cand = $@"vehicle\{dir}\{name}.nif";
                if (DriftCityData.Files.Exists(cand) && GameTables.TrafficWheels(cand) != null)
                    return Template(cand) ?? template;
            }
            return template;
        }

        private void Update()
        {
            if (Network == null || Network.Lanes.Count == 0 || templates.Count == 0 || !Player) return;
            // Recycle cars that have fallen far behind the player onto a fresh lane
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                var c = cars[i];
                // Iterating backwards keeps RemoveAt from skipping the next car.
                if (!c) { cars.RemoveAt(i); continue; }
                // Squared comparison: 480 m becomes 230400.
                if ((c.transform.position - Player.position).sqrMagnitude > DespawnDistance * DespawnDistance)
                    Recycle(c);
            }
            // At most one spawn per frame.
            if (cars.Count < MaxCars) TrySpawn(out _);
        }

        /// <summary>Choose a lane at a distance from the player and start a car driving on it.</summary>
        /// <param name="template">Use this vehicle template instead of a random model from the city's bank.</param>
        /// <param name="minDist">Minimum distance from the player at which the spawn point may be.</param>
        /// <param name="maxDist">Maximum distance from the player at which the spawn point may be.</param>
        public bool TrySpawn(out TrafficCar car, GameObject template = null, float minDist = -1f, float maxDist = -1f)
        {
            car = null;
            // A negative distance means use the SpawnMin / SpawnMax fields.
            if (!TryPickLane(minDist < 0f ? SpawnMin : minDist, maxDist < 0f ? SpawnMax : maxDist,
                    out var lane, out var along))
                return false;
            var src = template ? Rigged(template) : templates[UnityEngine.Random.Range(0, templates.Count)];
            var go = Instantiate(src, transform);
            go.SetActive(true);
            go.name = "Traffic " + src.name;
            car = go.AddComponent<TrafficCar>();
            car.Setup(this, lane, along, UnityEngine.Random.Range(38f, 62f));
            // Only cars in this list are recycled by Update, trimmed by TrimTo and exposed through
            // Cars.
            if (!template) cars.Add(car);     // cars from a given template are owned by the caller, not recycled
            return true;
        }

        /// <summary>A caller-owned car of the given model on a chosen lane.</summary>
        public TrafficCar SpawnModel(string nif, int lane, float along, float cruiseKmh)
        {
            if (Network == null || lane < 0 || lane >= Network.Lanes.Count) return null;
            // This may run before Init, so the inactive template root is created here if missing.
            if (!templateRoot)
            {
                templateRoot = new GameObject("Traffic Templates");
                templateRoot.transform.SetParent(transform, false);
                templateRoot.SetActive(false);
            }
            var src = Template(nif);
            if (!src) return null;
            var go = Instantiate(src, transform);
            go.SetActive(true);
            go.name = "Traffic " + src.name;
            var car = go.AddComponent<TrafficCar>();
            car.Setup(this, lane, along, cruiseKmh);
            return car;
        }

        private void Recycle(TrafficCar c)
        {
            // If no lane is found, the car stays put and is checked again next frame.
            if (TryPickLane(SpawnMin, SpawnMax, out var lane, out var along))
                c.Place(lane, along);
        }

        public bool TryPickLane(float minDist, float maxDist, out int lane, out float along)
        {
            // Assumes Network has at least one lane and Player is set. With no lanes, lanes[0]
            // throws.
            var lanes = Network.Lanes;
            var player = Player.position;
            // Up to 4 rounds of 400 random samples each. With the defaults the bands are 70–320,
            // then 35–640, 35–960 and 35–1280.
            for (int tries = 0; tries < 4; tries++)
            {
                // Widen the search progressively so a sparse lane set still yields a spawn point
                float lo = tries == 0 ? minDist : minDist * 0.5f;
                float hi = maxDist * (1 + tries);
                for (int attempt = 0; attempt < 400; attempt++)
                {
                    int i = UnityEngine.Random.Range(0, lanes.Count);
                    var pts = lanes[i].Points;
                    // The int Range excludes its upper bound, so vi is never the last vertex. A
                    // single-point lane gives Range(0, 0), which is 0.
                    int vi = UnityEngine.Random.Range(0, pts.Length - 1);
                    float d = Vector3.Distance(DriftCityData.ToUnity(pts[vi]), player);
                    if (d < lo || d > hi) continue;

                    // Accumulated path length (city metres) up to vertex vi — the follower's `along` param
                    lane = i;
                    along = 0f;
                    // along is measured in the same converted space as Sample, so a car placed
                    // here starts exactly on vertex vi.
                    for (int k = 1; k <= vi; k++)
                        along += Vector3.Distance(DriftCityData.ToUnity(pts[k - 1]), DriftCityData.ToUnity(pts[k]));
                    return true;
                }
            }
            lane = -1; along = 0f;
            return false;
        }

        /// <summary>The live cars, for the radar and netplay.</summary>
        public IReadOnlyList<TrafficCar> Cars => cars;
        /// <summary>Bank template count — for a counted palette without spawning.</summary>
        public int TemplateCount => templates.Count;
        /// <summary>A bank template by index (wrapped) for counted palettes; null if the bank is empty.</summary>
        public GameObject TemplateAt(int index) =>
            templates.Count == 0 ? null : templates[((index % templates.Count) + templates.Count) % templates.Count];
        /// <summary>Recycle distant cars so at most <paramref name="max"/> stay — the netplay traffic cap.</summary>
        public void TrimTo(int max)
        {
            if (!Player) return;
            // Destroyed cars are dropped first because the sort reads their transforms.
            cars.RemoveAll(c => !c);
            // Sorts farthest first, so index 0 is always the farthest remaining car. These cars
            // are destroyed, not put back on the network. A negative max is treated as 0.
            cars.Sort((a, b) => (b.transform.position - Player.position).sqrMagnitude
                .CompareTo((a.transform.position - Player.position).sqrMagnitude));
            while (cars.Count > Mathf.Max(0, max))
            {
                Destroy(cars[0].gameObject);
                cars.RemoveAt(0);
            }
        }

        /// <summary>Find the traffic lane (and arc-length, city metres) nearest to a world position.</summary>
        public bool NearestLane(Vector3 pos, out int lane, out float along, int exceptLane = -1,
            float maxDistance = 120f)
        {
            lane = -1;
            along = 0f;
            // Compares squared distances, so 120 m becomes 14400. Only vertices are tested, not
            // points between them. along is the arc length at the nearest vertex.
            var best = maxDistance * maxDistance;
            var lanes = Network.Lanes;
            for (int i = 0; i < lanes.Count; i++)
            {
                if (i == exceptLane) continue;
                var pts = lanes[i].Points;
                float acc = 0f;
                for (int k = 0; k < pts.Length; k++)
                {
                    var p = DriftCityData.ToUnity(pts[k]);
                    if (k > 0) acc += Vector3.Distance(DriftCityData.ToUnity(pts[k - 1]), p);
                    float d = (p - pos).sqrMagnitude;
                    if (d < best) { best = d; lane = i; along = acc; }
                }
            }
            return lane >= 0;
        }

        /// <summary>World-space position and heading at an arc-length along a lane (city metres).</summary>
        public bool Sample(int lane, float along, out Vector3 pos, out Vector3 fwd)
        {
            // Walks segment by segment, subtracting each length. Past the lane end it returns
            // false with the pose clamped to the last segment, and callers read false as "end of
            // lane". A negative along clamps to the first vertex and still returns true. A
            // one-point lane always returns false.
            var pts = Network.Lanes[lane].Points;
            pos = DriftCityData.ToUnity(pts[0]);
            fwd = Vector3.forward;
            for (int i = 1; i < pts.Length; i++)
            {
                var a = DriftCityData.ToUnity(pts[i - 1]);
                var b = DriftCityData.ToUnity(pts[i]);
                float seg = Vector3.Distance(a, b);
                if (along <= seg || i == pts.Length - 1)
                {
                    float t = seg > 1e-3f ? Mathf.Clamp01(along / seg) : 0f;
                    pos = Vector3.Lerp(a, b, t);
                    fwd = (b - a).sqrMagnitude > 1e-6f ? (b - a).normalized : fwd;
                    return along <= seg;
                }
                along -= seg;
            }
            return false;
        }

        /// <summary>
        /// Pick the successor lane for onward travel: among <paramref name="lane"/>'s declared next lanes, the one
        /// that best continues its heading, with a little randomness; an erratic driver takes any.
        /// -1 means nothing to hand over to.
        /// </summary>
        public int NextLane(int lane, bool erratic = false)
        {
            var L = Network.Lanes[lane];
            if (L.Next.Count == 0) return -1;
            if (erratic) return L.Next[UnityEngine.Random.Range(0, L.Next.Count)];
            // Direction of the lane's last segment, compared against each successor's first
            // segment.
            var here = Dir(L.Points, L.Points.Length - 2);
            int best = L.Next[0];
            float bestDot = float.MinValue;
            foreach (var n in L.Next)
            {
                // Dot products run from -1 to 1, and up to 0.8 of noise is added. Example: a
                // straight successor at 1.0 loses to a turn at 0.3 only when the turn's noise
                // beats the straight one's by more than 0.7.
                float d = Vector3.Dot(here, Dir(Network.Lanes[n].Points, 0)) + UnityEngine.Random.Range(0f, 0.8f);
                if (d > bestDot) { bestDot = d; best = n; }
            }
            return best;
        }

        private static Vector3 Dir(Vec3[] pts, int i)
        {
            var a = DriftCityData.ToUnity(pts[Mathf.Clamp(i, 0, pts.Length - 2)]);
            var b = DriftCityData.ToUnity(pts[Mathf.Clamp(i + 1, 1, pts.Length - 1)]);
            return (b - a).normalized;
        }
    }

    /// <summary>
    /// One cruising vehicle: advances along its current traffic lane, hands over to the next lane at the arc's end,
    /// and brakes for bodies in its path. Its Rigidbody is kinematic while driving; a hard collision flips it to
    /// physics so it is knocked over like scenery.
    /// </summary>
    public sealed class TrafficCar : MonoBehaviour
    {
        /// <summary>Cruise speed in km/h.</summary>
        public float CruiseKmh = 50f;
        /// <summary>An erratic driver has no road map: at every lane end it takes any next lane.</summary>
        public bool Erratic;
        /// <summary>Current speed in metres/sec.</summary>
        public float Speed;
        /// <summary>Index of the traffic lane currently being followed.</summary>
        public int Lane;
        /// <summary>Arc-length distance (city metres) travelled along the current lane.</summary>
        public float Along;
        /// <summary>Emergency-patrol AI: pin the gap behind this car rather than the network cruise.</summary>
        public TrafficCar FollowTarget;
        /// <summary>Target gap (city metres) to <see cref="FollowTarget"/>.</summary>
        public float FollowGap;
        /// <summary>A car judged to be directly in the path: slow to keep a gap behind it.</summary>
        public TrafficCar Ahead;
        /// <summary>Called when the car needs a new <see cref="Route"/>.</summary>
        public Func<TrafficCar, bool> Replan;
        /// <summary>Planned lanes to take next, in order.</summary>
        public readonly List<int> Route = new List<int>();
        /// <summary>Pose mode last used by <see cref="HuvPose"/>: 2 = full rig follow, 1 = ground-raycast pose,
        /// 0 = path pose only.</summary>
        public int PoseMode { get; private set; } = 2;
        /// <summary>Pose the car by distance band rather than always with the full rig follow.</summary>
        public bool HuvPose;
        /// <summary>Always use the cheap path pose.</summary>
        public bool PathPoseOnly;
        /// <summary>Always use the full rig follow.</summary>
        public bool ClosePose;
        /// <summary>Distance bands: inside <see cref="ClosePoseDistance"/> the full rig follow; up to
        /// <see cref="MidPoseDistance"/> a ground-raycast pose; beyond, the path pose. Slow frames take the
        /// path pose.</summary>
        public const float ClosePoseDistance = 100f;
        public const float MidPoseDistance = 200f;
        /// <summary>Raised on every body collision — scenery damage, netplay notifications.</summary>
        public event System.Action<Collision> Hit;
        /// <summary>True while wrecked (impact knock-down); the lane resets a moment later.</summary>
        public bool Wrecked => wreckTimer > 0f;

        private TrafficSystem sys;
        private Rigidbody rb;
        private TrafficRig rig;
        private int probeTick;                 // far from the player, wheel raycasts run on 1 step in 4
        private float wreckTimer;
        private Quaternion heading = Quaternion.identity;
        private Vector3 halfExtents = new Vector3(1f, 0.8f, 2.3f);
        /// <summary>
        /// Static buffers are shared by all cars. Hits beyond 16 (casts) or 8 (ground rays) are
        /// dropped.
        /// </summary>
        private static readonly RaycastHit[] castHits = new RaycastHit[16];
        private static readonly RaycastHit[] poseHits = new RaycastHit[8];
        /// <summary>Within this distance of the player the car is probed every physics step.</summary>
        private const float NearProbe = 160f;
        // Lanes driven so far, oldest first (capped at 256).
        internal readonly List<int> LaneTrail = new List<int>();

        /// <summary>Set up after instancing: physics body, collider and rig, then place it on the lane.</summary>
        public void Setup(TrafficSystem system, int lane, float along, float cruiseKmh)
        {
            sys = system;
            CruiseKmh = cruiseKmh;
            rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.mass = 1500f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Body collider from the visible geometry
            var renderers = GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                // Starting from the first renderer's bounds, not an empty Bounds, keeps the world
                // origin out of the box.
                var b = renderers[0].bounds;
                foreach (var r in renderers) b.Encapsulate(r.bounds);
                var collider = gameObject.AddComponent<BoxCollider>();
                collider.center = transform.InverseTransformPoint(b.center);
                collider.size = b.size;
                halfExtents = b.extents;
            }
            rig = GetComponent<TrafficRig>();
            if (!rig)
            {
                rig = gameObject.AddComponent<TrafficRig>();
                var col = GetComponent<BoxCollider>();
                // With no renderers there is no collider, and the corners come from the default 2
                // × 1.6 × 4.6 box.
                rig.CornersFromBox(col ? col.center : Vector3.zero, col ? col.size : halfExtents * 2f);
            }
            // A random phase spreads the one-in-four probe steps so distant cars don't all raycast
            // on the same step.
            probeTick = UnityEngine.Random.Range(0, 4);
            Place(lane, along);
        }

        /// <summary>The lane after <paramref name="lane"/> from the car's recent travel or its route, or -1.</summary>
        public int NextAfter(int lane)
        {
            // Searches from the second-to-last entry backwards, so the most recent pass through
            // `lane` wins. Index i + 1 always exists.
            for (int i = LaneTrail.Count - 2; i >= 0; i--)
                if (LaneTrail[i] == lane) return LaneTrail[i + 1];
            if (lane == Lane && Route.Count > 0) return Route[0];           // already handed onto it
            int ri = Route.IndexOf(lane);
            return ri >= 0 && ri + 1 < Route.Count ? Route[ri + 1] : -1;
        }

        /// <summary>Restart following from a new lane and arc-length position.</summary>
        public void Place(int lane, float along)
        {
            // Must stay before the resets below. Otherwise a synced remote car would be snapped
            // back onto a lane.
            if (Remote && hasRemote) return;      // a remote car keeps its synced pose
            Lane = lane;
            Along = along;
            LaneTrail.Clear();
            LaneTrail.Add(lane);
            wreckTimer = 0f;
            rb.isKinematic = true;
            // Starts at 60% of cruise. Example: 50 km/h is 13.9 m/s, so the car starts at 8.3 m/s.
            Speed = CruiseKmh / 3.6f * 0.6f;
            if (sys.Sample(lane, along, out var pos, out var fwd))
            {
                heading = Quaternion.LookRotation(Flat(fwd), Vector3.up);
                rig.ResetAt(pos, fwd, heading);
                rig.Follow(pos, fwd, heading, 0f, 0f, true, out var p, out var r);
                transform.SetPositionAndRotation(p, r);
            }
            // Only cars that already had a route or have a planner are replanned. Any old route is
            // discarded first.
            if (Route.Count > 0 || Replan != null) { Route.Clear(); Replan?.Invoke(this); }
        }

        /// <summary>A pursuit speed-up: at least this cruise for a few seconds.</summary>
        public float BoostKmh;
        private float boostLeft;

        public void Boost(float kmh, float seconds)
        {
            if (kmh <= 0f || seconds <= 0f) return;
            // Overlapping boosts keep the higher speed and the longer remaining time. A boost that
            // starts after the last one expired replaces its speed.
            BoostKmh = boostLeft > 0f ? Mathf.Max(BoostKmh, kmh) : kmh;
            boostLeft = Mathf.Max(boostLeft, seconds);
        }

        /// <summary>True while under network control (another player's traffic).</summary>
        public bool Remote { get; private set; }
        /// <summary>True once a network state has been applied since the car went remote.</summary>
        public bool HasRemoteState => hasRemote;
        /// <summary>Switch between driving for the local player and replaying a remote player's state.</summary>
        public void SetRemote(bool on)
        {
            if (on == Remote) return;
            Remote = on;
            if (on)
            {
                wreckTimer = 0f;
                if (rb) rb.isKinematic = true;
                Route.Clear();
                return;
            }
            // Interpolation stopped: rejoin the road at the car's current position, keeping the
            // speed it was driving at so the traffic doesn't all start from the cruise minimum.
            float carried = remoteSpeed;
            hasRemote = false;
            // With no lane within 150 m, the car keeps its pose and its previous Lane and Along.
            if (sys && sys.Network != null && sys.NearestLane(transform.position, out var lane, out var along, maxDistance: 150f))
                Place(lane, along);
            Speed = Mathf.Max(Speed, carried);
        }

        private bool hasRemote;
        private Vector3 remotePos;
        private Quaternion remoteRot = Quaternion.identity;
        private float remoteSpeed;        // m/s
        private float remoteAt;
        /// <summary>Take the state received for this car and start easing onto it and forward from it.</summary>
        public void ApplyRemote(Vector3 pos, float yawDeg, float speed)
        {
            // Only the first state after going remote snaps the rig. Later states just move the
            // target being eased toward.
            var first = !hasRemote;
            remotePos = pos;
            remoteRot = Quaternion.Euler(0f, yawDeg, 0f);
            remoteSpeed = Mathf.Max(0f, speed);
            remoteAt = Time.time;
            hasRemote = true;
            if (!first) return;
            heading = remoteRot;
            var fwd = remoteRot * Vector3.forward;
            if (rig)
            {
                rig.ResetAt(pos, fwd, heading);
                rig.Follow(pos, fwd, heading, 0f, 0f, true, out var p, out var r);
                transform.SetPositionAndRotation(p, r);
            }
            else transform.SetPositionAndRotation(pos, remoteRot);
            if (rb) { rb.position = transform.position; rb.rotation = transform.rotation; }
        }

        /// <summary>Compact state for the multiplayer wire protocol.</summary>
        public double[] NetState()
        {
            var p = transform.position;
            // Order is x, y, z, yaw, speed, rounded to 0.01 m, 0.1° and 0.01 m/s.
            return new[] { System.Math.Round(p.x, 2), System.Math.Round(p.y, 2), System.Math.Round(p.z, 2),
                           System.Math.Round(heading.eulerAngles.y, 1), System.Math.Round(Speed, 2) };
        }

        /// <summary>Ease a remote-controlled car toward its last known state plus momentum, on the ground.</summary>
        private void RemoteStep(float dt)
        {
            if (!hasRemote || !rb) return;
            // Dead reckoning is capped at 1.5 s. At 20 m/s the target runs at most 30 m past the
            // last received position.
            float ahead = Mathf.Min(Time.time - remoteAt, 1.5f);
            var yawFwd = remoteRot * Vector3.forward;
            var target = remotePos + yawFwd * remoteSpeed * ahead;
            var cur = transform.position;
            // More than 40 m off the received state the car snaps to it instead of easing
            var pos = (target - cur).sqrMagnitude > 1600f ? target : Vector3.Lerp(cur, target, 1f - Mathf.Exp(-6f * dt));
            pos.y = target.y;                 // keep the network height; ground rigs sample beneath it below
            heading = Quaternion.Slerp(heading, remoteRot, 1f - Mathf.Exp(-8f * dt));
            Speed = remoteSpeed;
            Vector3 p;
            Quaternion rot;
            if (HuvPose)
                HuvFollow(pos, heading * Vector3.forward, dt, out p, out rot);
            else
            {
                bool probe = (probeTick++ & 3) == 0
                                 || !sys || !sys.Player
                                 || (pos - sys.Player.position).sqrMagnitude < NearProbe * NearProbe;
                rig.Follow(pos, heading * Vector3.forward, heading, Speed, dt, probe, out p, out rot);
            }
            rb.MovePosition(p);
            rb.MoveRotation(rot);
        }

        /// <summary>The pose mode for a car this far from the player at this frame time.</summary>
        public int PoseModeFor(float distance, float frameSeconds)
        {
            if (PathPoseOnly) return 0;
            int mode = 0;
            // Frames of 0.08 s or longer (under 12.5 fps) fall back to the path pose. ClosePose
            // overrides that, and PathPoseOnly overrides both.
            if (frameSeconds < 0.08f)
                mode = distance < ClosePoseDistance ? 2 : distance < MidPoseDistance ? 1 : 0;
            if (ClosePose) mode = 2;
            return mode;
        }

        private void HuvFollow(Vector3 pos, Vector3 fwd, float dt, out Vector3 p, out Quaternion rot)
        {
            float dist = sys && sys.Player ? Vector3.Distance(pos, sys.Player.position) : 0f;
            int mode = PoseModeFor(dist, Time.smoothDeltaTime);
            if (mode == 2)
            {
                // Resets the rig when entering full rig follow so it doesn't resume from an old
                // state.
                if (PoseMode != 2) rig.ResetAt(pos, fwd, heading);
                rig.Follow(pos, fwd, heading, Speed, dt, true, out p, out rot);
            }
            else if (mode == 1)
            {
                // Sit on the nearest static ground below, tilted to its normal
                var up = Vector3.up;
                float y = pos.y;
                // Searches from 6 m above down to 20 m below. Hits on rigidbodies are skipped so
                // cars don't sit on each other. With no static hit, the path height and a flat up
                // are kept.
                int n = Physics.RaycastNonAlloc(pos + Vector3.up * 6f, Vector3.down, poseHits, 26f, -1,
                    QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    if (poseHits[i].collider.attachedRigidbody || poseHits[i].distance >= best) continue;
                    best = poseHits[i].distance;
                    y = poseHits[i].point.y;
                    up = poseHits[i].normal;
                }
                var along = Vector3.ProjectOnPlane(heading * Vector3.forward, up);
                p = new Vector3(pos.x, y, pos.z);
                rot = Quaternion.LookRotation(along.sqrMagnitude > 1e-6f ? along.normalized : heading * Vector3.forward, up);
            }
            else
            {
                var flat = heading * Vector3.forward;
                // The pitch is clamped to ±0.5, about 30°. The horizontal part is scaled by √(1 -
                // pitch²) so the look vector stays unit length.
                float pitch = Mathf.Clamp(fwd.y, -0.5f, 0.5f);
                p = pos;
                rot = Quaternion.LookRotation(flat * Mathf.Sqrt(1f - pitch * pitch) + Vector3.up * pitch, Vector3.up);
            }
            PoseMode = mode;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // Remote cars skip wreck timing, boosts and braking entirely.
            if (Remote) { RemoteStep(dt); return; }
            if (wreckTimer > 0f)
            {
                wreckTimer -= dt;
                if (wreckTimer <= 0f) Recover();
                return;
            }
            float target = CruiseKmh / 3.6f;
            if (boostLeft > 0f)
            {
                boostLeft -= dt;
                target = Mathf.Max(target, BoostKmh / 3.6f);
            }
            if (FollowTarget && !FollowTarget.Wrecked && FollowGap > 0f)
            {
                float gap = Vector3.Distance(transform.position, FollowTarget.transform.position);
                // Closes half of the gap error per second on top of the leader's speed. Example:
                // leader at 10 m/s with a 30 m gap against 20 wanted gives 15 m/s. The result is
                // capped at 0 and at 1.6 × the leader's cruise, and it replaces any boost.
                target = Mathf.Clamp(FollowTarget.Speed + (gap - FollowGap) * 0.5f, 0f, FollowTarget.CruiseKmh / 3.6f * 1.6f);
            }
            // Brake for bodies in the path
            var origin = transform.position + Vector3.up * 0.8f;
            // Look-ahead grows with speed. At 14 m/s it reaches 25.6 m beyond the body's
            // half-length.
            float look = 6f + Speed * 1.4f;
            int n = Physics.BoxCastNonAlloc(origin, new Vector3(halfExtents.x * 0.8f, 0.4f, 0.5f), transform.forward,
                castHits, transform.rotation, halfExtents.z + look);
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var hit = castHits[i];
                // Hits at distance 0 are bodies already overlapping the box when the cast starts,
                // so they are skipped. Only rigidbodies other than this car's own count as
                // obstacles.
                if (hit.distance > 0f && hit.rigidbody && hit.rigidbody != rb && hit.distance < nearest)
                    nearest = hit.distance;
            }
            if (nearest < float.MaxValue)
                target = Mathf.Min(target, Mathf.Max(0f, nearest - halfExtents.z - 4f) * 0.6f);
            if (Ahead && Ahead != this && !Ahead.Remote)
            {
                var to = Ahead.transform.position - transform.position;
                float along = Vector3.Dot(to, transform.forward);
                var side = to - transform.forward * along;
                side.y = 0f;
                if (along > 0f && along < look + 30f && side.magnitude < 6f)
                {
                    float clear = along - halfExtents.z - Ahead.halfExtents.z;
                    target = Mathf.Min(target, Ahead.Speed + Mathf.Max(0f, clear - 6f) * 0.6f);
                    if (clear < 3f) target = Mathf.Min(target, Mathf.Max(0f, Ahead.Speed - 2f));
                    float closing = Speed - Ahead.Speed;
                    // closing² / 18 is the stopping distance at the 9 m/s² braking rate (v² / 2a),
                    // plus 2 m. Inside it, speed is cut at once rather than eased down. Example:
                    // closing at 12 m/s needs 144 / 18 + 2 = 10 m of clear road.
                    if (closing > 0f && clear < closing * closing / 18f + 2f)
                        Speed = Mathf.Min(Speed, Ahead.Speed + Mathf.Max(0f, clear - 2f));
                }
            }
            // Brakes at 9 m/s² and accelerates at 3 m/s².
            Speed = Mathf.MoveTowards(Speed, target, (target < Speed ? 9f : 3f) * dt);
            Along += Speed * dt;
            if (!sys.Sample(Lane, Along, out var pos, out var fwd))
            {
                // End of the lane: the leader's lane, then the route, then the network's choice
                int next = FollowTarget ? FollowTarget.NextAfter(Lane) : -1;
                var outgoing = sys.Network.Lanes[Lane].Next;
                // A route whose head is not an outgoing lane of this one is discarded, so the
                // planner can start over from here.
                if (next < 0 && Route.Count > 0 && !outgoing.Contains(Route[0])) Route.Clear();
                if (next < 0 && Route.Count == 0 && Replan != null) Replan(this);
                if (next < 0 && Route.Count > 0 && outgoing.Contains(Route[0]))
                {
                    next = Route[0];
                    Route.RemoveAt(0);
                }
                if (next < 0) next = sys.NextLane(Lane, Erratic);
                // Dead end. An erratic car looks for a lane 8 m ahead; others respawn in the spawn
                // band. If nothing is found, Along stays past the end and the next step tries
                // again.
                if (next < 0)
                {
                    int lane;
                    float at;
                    bool found = Erratic
                        ? HuvRoutes.LaneAt(sys, transform.position + transform.forward * 8f, transform.forward,
                            out lane, out at, 120f, Lane)
                        : sys.TryPickLane(sys.SpawnMin, sys.SpawnMax, out lane, out at);
                    if (found) Place(lane, at);
                    return;
                }
                // Carry the overshoot into the next lane. This only lines up if Lane.Length equals
                // the summed segment lengths that Sample walks. A negative remainder is clamped to
                // the start.
                Along -= sys.Network.Lanes[Lane].Length;
                if (Along < 0f) Along = 0f;
                Lane = next;
                LaneTrail.Add(Lane);
                if (LaneTrail.Count > 256) LaneTrail.RemoveAt(0);
                // The result is ignored. On a lane shorter than the overshoot the pose lands at
                // its end, and the next step hands over again.
                sys.Sample(Lane, Along, out pos, out fwd);
            }
            // Fixed fraction per step rather than exponential easing. At dt 0.02 it turns 16% of
            // the way.
            heading = Quaternion.Slerp(heading, Quaternion.LookRotation(Flat(fwd), Vector3.up), 8f * dt);
            Vector3 p;
            Quaternion rot;
            if (HuvPose)
                HuvFollow(pos, fwd, dt, out p, out rot);
            else
            {
                bool probe = (probeTick++ & 3) == 0 || !sys.Player
                                 || (pos - sys.Player.position).sqrMagnitude < NearProbe * NearProbe;
                rig.Follow(pos, fwd, heading, Speed, dt, probe, out p, out rot);
            }
            rb.MovePosition(p);
            rb.MoveRotation(rot);
        }

        /// <summary>Put a wreck back on the nearest lane once the spot is clear of other bodies.</summary>
        private void Recover()
        {
            // Falls back to the car's own lane and position when no lane is within 120 m.
            if (!sys.NearestLane(transform.position, out var lane, out var along))
            {
                lane = Lane;
                along = Along;
            }
            if (sys.Sample(lane, along, out var pos, out var fwd))
            {
                var rot = Quaternion.LookRotation(Flat(fwd), Vector3.up);
                // Any other body at the recovery spot postpones it by 0.5 s, and the check
                // repeats.
                foreach (var col in Physics.OverlapBox(pos + Vector3.up * halfExtents.y, halfExtents, rot))
                    if (col.attachedRigidbody && col.attachedRigidbody != rb)
                    {
                        wreckTimer = 0.5f;
                        return;
                    }
            }
            Place(lane, along);
        }

        private void OnCollisionEnter(Collision c)
        {
            Hit?.Invoke(c);
            if (Remote) return;
            // Only a hit from a non-kinematic body faster than 9 m/s wrecks the car, so kinematic
            // traffic cars never knock each other over. Hit is raised for every collision,
            // including remote cars and light bumps.
            if (c.relativeVelocity.magnitude > 9f && c.rigidbody && !c.rigidbody.isKinematic && !Wrecked)
            {
                rb.isKinematic = false;
                // The driving speed carries into physics so the car doesn't stop dead before the
                // contact impulse is applied.
                rb.linearVelocity = transform.forward * Speed;
                rb.AddForceAtPosition(-c.impulse, c.GetContact(0).point, ForceMode.Impulse);
                // The car stays knocked over for 4 s before Recover runs.
                wreckTimer = 4f;
                Speed = 0f;
            }
        }
    }
}
