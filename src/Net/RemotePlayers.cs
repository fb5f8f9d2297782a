using System.Collections.Generic;
using DriftCity.Game;
using UnityEngine;

namespace DriftCity.Net
{
    /// Remote avatars - real instances of the player's own cars, built with CarFactory from
    /// the part-index vectors the server received with <c>join</c>. Each one gets a kinematic
    /// rigidbody and a trigger box, so it has no physics of its own. Remote players sit on
    /// layer 2 (Ignore Raycast) - ChaseCamera's collision ray passes straight through them,
    /// so other players don't obstruct the camera.
    public sealed class RemotePlayers : MonoBehaviour
    {
        private const int RemoteLayer = 2;   // Ignore Raycast
        //   Remote transforms and the velocities riding along in snapshots come off the
        // network, so they get a small coordinate bound and a speed cap before any physics
        // (a server bug, or a peer the host's own checks somehow let through, must not be
        // able to fling a car to NaN).
        private const float MaxCoord = 100000f;
        private const float MaxSpeed = 150f;   // m/s

        private readonly Dictionary<int, RemoteCar> cars = new Dictionary<int, RemoteCar>();

        public float InterpolationDelay = 0.12f;
        public float StaleAfter = 1.5f;

        public int Count => this.cars.Count;
        public IEnumerable<RemoteCar> All => this.cars.Values;
        public RemoteCar Get(int id) => this.cars.TryGetValue(id, out var c) ? c : null;

        public void Add(Dictionary<string, object> info)
        {
            if (info == null) { return; }
            int id = MiniJson.I(info, "id");
            if (this.cars.TryGetValue(id, out var dup))
            {
                // A destroyed Unity object tests false even though the dictionary still holds the
                // reference.
                if (dup) { return; }             // duplicate and still alive: keep it
                this.cars.Remove(id);            // torn down externally (e.g. scene change) - rebuild
            }

            var v = GameTables.Car(MiniJson.I(info, "car"));
            if (v == null) { return; }
            var parts = MiniJson.O(info, "parts");
            var eq = new OwnedCar
            {
                VehicleIndex = v.Index,
                Color = MiniJson.I(info, "color"),
                PaintItem = MiniJson.I(info, "paint", -1),
                Parts = null,   // resolved from the keys below
                Aero = MiniJson.I(parts, "aero", -1), Hood = MiniJson.I(parts, "hood", -1),
                Wing = MiniJson.I(parts, "wing", -1), Wheels = MiniJson.I(parts, "wheels", -1),
                Booster = MiniJson.I(parts, "booster", -1), Neon = MiniJson.I(parts, "neon", -1),
                Plate = MiniJson.I(parts, "plate", -1), Duct = MiniJson.I(parts, "duct", -1),
                Roof = MiniJson.I(parts, "roof", -1), Tint = MiniJson.I(parts, "tint", -1),
                Decal = MiniJson.I(parts, "decal", -1)
            };
            GameObject go;
            Transform[] tires;
            // Built far below the map so it stays out of sight until a state places it; a failed
            // build is logged and nothing is registered.
            try { go = CarFactory.BuildDressed(v, eq, new Vector3(0f, -5000f, 0f), Quaternion.identity, out tires); }
            catch (System.Exception e) { Debug.LogWarning($"remote car {id}: {e.Message}"); return; }
            if (!go) { return; }
            go.name = "Remote " + MiniJson.S(info, "name");
            var kinematic = go.AddComponent<Rigidbody>();
            kinematic.isKinematic = true;
            kinematic.interpolation = RigidbodyInterpolation.Interpolate;
            // A trigger box around the whole avatar.
            var meshes = go.GetComponentsInChildren<Renderer>(true);
            if (meshes.Length > 0)
            {
                // Seeded with the first renderer's bounds; a default Bounds would drag the world
                // origin into the box.
                var bounds = meshes[0].bounds;
                foreach (var r in meshes) { bounds.Encapsulate(r.bounds); }
                var col = go.AddComponent<BoxCollider>();
                // Renderer bounds are world-space; the car was built with identity rotation, so
                // only the center needs converting to local space.
                col.center = go.transform.InverseTransformPoint(bounds.center);
                col.size = bounds.size;
                col.isTrigger = true;
            }
            //  Ignore Raycast goes on the whole hierarchy: it marks the car as
            // "not for the chase camera's ray" (see class comment).
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = RemoteLayer; }

            // The outfit's own materials/meshes - for deterministic cleanup, see DestroyCar.
            var owned = CollectOwnedAssets(go);
            var rc = go.AddComponent<RemoteCar>();
            rc.Init(id, MiniJson.S(info, "name"), MiniJson.I(info, "level"), tires);
            CustomMarks.Attach(go, v, eq, MiniJson.S(info, "name"));
            rc.Owned = owned;
            // Registered even without a valid state; the car stays hidden until ApplySnapshot
            // pushes one, which reactivates it.
            this.cars[id] = rc;

            //   Despawned until a state with valid values arrives; otherwise the avatar
            // would sit at the build position (y=-5000).
            var st = MiniJson.O(info, "state");
            if (st != null && TryVec(MiniJson.L(st, "p"), out var p) && TryNum(st, "r", out var yaw))
            {
                // A missing or invalid velocity or speed leaves zero.
                TryVec(MiniJson.L(st, "v"), out var velocity);
                TryNum(st, "s", out var speed);
                rc.Push(p, yaw, ClampVel(velocity), speed, MiniJson.B(st, "b"), this.InterpolationDelay, snap: true);
            }
            else { go.SetActive(false); }
        }

        /// Everything the outfit owns: materials under "Neon" and the " paint"/" tint"
        /// material instances, plus every mesh. sharedMaterials is read because
        /// Renderer.materials would create new instances.
        private static List<Object> CollectOwnedAssets(GameObject go)
        {
            var owned = new List<Object>();
            var seen = new HashSet<Object>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                bool underNeon = UnderNeon(r.transform, go.transform);
                foreach (var m in r.sharedMaterials)
                {
                    // Renderers can share one material; the set stops it from being listed, and
                    // later destroyed, twice.
                    if (!m || seen.Contains(m)) { continue; }
                    // Under Neon every material counts; elsewhere only the paint and tint instances.
                    if (!underNeon && !m.name.EndsWith(" paint") && !m.name.EndsWith(" tint")) { continue; }
                    seen.Add(m); owned.Add(m);
                }
            }
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = mf.sharedMesh;
                if (m && seen.Add(m)) { owned.Add(m); }
            }
            return owned;
        }

        private static bool UnderNeon(Transform t, Transform root)
        {
            // Stops at the root, so a "Neon" name on the root or above it never counts.
            for (; t && t != root; t = t.parent) { if (t.name == "Neon") { return true; } }
            return false;
        }

        private static void DestroyCar(RemoteCar c)
        {
            if (!c) { return; }
            if (c.Owned != null)
            {
                // Assets already destroyed elsewhere test false and are skipped.
                foreach (var o in c.Owned) { if (o) { Destroy(o); } }
            }
            c.Owned = null;
            Destroy(c.gameObject);
        }

        public void Remove(int id)
        {
            if (this.cars.TryGetValue(id, out var c)) { DestroyCar(c); this.cars.Remove(id); }
        }

        public void Clear()
        {
            // DestroyCar never touches the dictionary, so destroying during the loop and clearing
            // afterwards is fine.
            foreach (var c in this.cars.Values) { DestroyCar(c); }
            this.cars.Clear();
        }

        private void OnDestroy() => this.Clear();

        private void Update()
        {
            float now = Time.time;
            foreach (var c in this.cars.Values)
            {
                // LastUpdate is stamped with Time.time in Push; a car only goes back active when a
                // new state arrives.
                if (c && c.gameObject.activeSelf && now - c.LastUpdate > this.StaleAfter)
                {
                    c.gameObject.SetActive(false);  // no state for a while (lost packets / long lag)
                }
            }
            this.PickWithRightClick();
        }

        /// Right-clicking a remote car at close range opens its player menu. Only a few
        /// pixels around the cursor count, and only while nothing else covers the cursor
        /// (UI) and the chat isn't being typed in.
        private void PickWithRightClick()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null || !mouse.rightButton.wasPressedThisFrame) { return; }
            var mp = mouse.position.ReadValue();
            var cam = Camera.main;
            var es = UnityEngine.EventSystems.EventSystem.current;
            // With no EventSystem the UI check is skipped.
            if (!cam || (es && es.IsPointerOverGameObject()) || ChatBox.Typing) { return; }

            RemoteCar best = null;
            // Squared pixel radius, so only cars whose marker projects within 70 px of the cursor
            // count; comparing squares avoids a square root per car.
            float bestD = 70f * 70f;
            foreach (var c in this.cars.Values)
            {
                if (!c || !c.gameObject.activeSelf) { continue; }
                var sp = cam.WorldToScreenPoint(c.transform.position + Vector3.up * 0.8f);
                // z is the depth in front of the camera: zero or less means behind it, where the
                // projection would land mirrored on screen; beyond 120 units the car is too far to
                // pick.
                if (sp.z <= 0f || sp.z > 120f) { continue; }
                float d = ((Vector2)sp - mp).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            if (best && !string.IsNullOrEmpty(best.DriverName)) { Social.PlayerMenu.Open(best.DriverName); }
        }

        /// Relayed snapshot: [[id, [x,y,z], yaw, [vx,vy,vz], kmh, boost], ...]. The entries'
        /// shape is client-supplied (a malicious peer sends whatever it wants through the
        /// server) - anything that isn't a valid [id,pos,yaw(,...)] array is skipped, not
        /// an exception per frame.
        public void ApplySnapshot(List<object> rows)
        {
            if (rows == null) { return; }
            foreach (var o in rows)
            {
                // The id passes through TryNum too, so it must be a finite double within
                // ±MaxCoord; the cast truncates, e.g. 3.9 → 3.
                if (!(o is List<object> row) || row.Count < 3 || !TryNum(row[0], out float fid)) { continue; }
                int id = (int)fid;
                if (!this.cars.TryGetValue(id, out var c) || !c || !TryVec(row[1] as List<object>, out var p) || !TryNum(row[2], out var yaw)) { continue; }
                var v = Vector3.zero;
                // Velocity and speed are optional trailing fields; a present but invalid one falls
                // back to zero instead of dropping the row.
                if (row.Count > 3 && !TryVec(row[3] as List<object>, out v)) { v = Vector3.zero; }
                float kmh = 0f;
                if (row.Count > 4 && !TryNum(row[4], out kmh)) { kmh = 0f; }
                // Any number above 0.5 counts as boosting; a missing or invalid field means not
                // boosting.
                bool boost = row.Count > 5 && TryNum(row[5], out float bv) && bv > 0.5f;
                // Besides the ±MaxCoord bound from TryNum, the reported speed is held to
                // -500…1000.
                c.Push(p, yaw, ClampVel(v), Mathf.Clamp(kmh, -500f, 1000f), boost, this.InterpolationDelay, false);
            }
        }

        /// <summary>
        /// Direction is kept, only length is capped: (300, 0, 0) becomes (150, 0, 0).
        /// </summary>
        private static Vector3 ClampVel(Vector3 v) => Vector3.ClampMagnitude(v, MaxSpeed);

        private static bool TryNum(Dictionary<string, object> d, string k, out float f)
        {
            f = 0f;
            return d != null && d.TryGetValue(k, out var o) && TryNum(o, out f);
        }

        private static bool TryNum(object o, out float f)
        {
            f = 0f;
            // Only a boxed double is accepted; other boxed types, NaN, infinities and values
            // beyond ±100000 all fail.
            if (!(o is double d) || double.IsNaN(d) || double.IsInfinity(d)
                || d > MaxCoord || d < -MaxCoord) { return false; }
            f = (float)d;
            return true;
        }

        private static bool TryVec(List<object> l, out Vector3 v)
        {
            v = Vector3.zero;
            if (l == null || l.Count < 3
                || !TryNum(l[0], out float x) || !TryNum(l[1], out float y) || !TryNum(l[2], out float z))
            {
                return false;
            }
            v = new Vector3(x, y, z);
            return true;
        }
    }

    /// A remote avatar: position+yaw is kinematically interpolated with a little delay
    /// behind the received states - no physics, just a moving proxy replica. Wheels spin
    /// with the speed, name tag above. Inert until the first valid state arrives.
    public sealed class RemoteCar : MonoBehaviour
    {
        public int Id;
        public string DriverName;
        public float SpeedKmh;
        public bool Boosting;
        public float LastUpdate;
        public List<Object> Owned;  // meshes/materials (see CollectOwnedAssets) - destroyed on teardown

        private struct Sample { public float t; public Vector3 p; public float yaw; public Vector3 v; }
        private readonly List<Sample> buffer = new List<Sample>();
        private float delay = 0.12f;
        private Transform[] tires;
        private Rigidbody rb;
        private float wheelSpin;

        private const float SnapDistance = 40f;
        private const float MaxExtrapolation = 0.25f;

        public void Init(int id, string name, int level, Transform[] tireVisuals)
        {
            this.Id = id;
            this.DriverName = name;
            this.tires = tireVisuals;
            this.rb = this.GetComponent<Rigidbody>();
            NamePlate.Attach(this.transform, name, own: false);
        }

        // snap, a respawn or a jump of more than SnapDistance moves immediately (no
        // interpolating a car flying in from far away), everything else flows through the
        // buffer. velocity = the remote player's own, client-reported linear velocity: the
        // basis of the extrapolation past the newest sample.
        public void Push(Vector3 p, float yaw, Vector3 v, float speed, bool boost, float interpDelay, bool snap)
        {
            // Taken from every push, so a changed InterpolationDelay applies from the next state
            // on.
            this.delay = interpDelay;
            float now = Time.time;
            // Hidden cars (built without state, or gone stale) snap on their next state instead of
            // interpolating from where they were hidden.
            bool wasOff = !this.gameObject.activeSelf;   // no states while despawned (see RemotePlayers.Add)
            if (wasOff) { this.gameObject.SetActive(true); }
            if (snap || wasOff || (this.buffer.Count > 0 && (p - this.buffer[this.buffer.Count - 1].p).sqrMagnitude > SnapDistance * SnapDistance))
            {
                this.buffer.Clear();
                this.Place(p, Quaternion.Euler(0, yaw, 0));
            }
            this.buffer.Add(new Sample { t = now, p = p, yaw = yaw, v = v });
            // At most 30 samples; the oldest is dropped first.
            if (this.buffer.Count > 30) { this.buffer.RemoveAt(0); }
            this.SpeedKmh = speed;
            this.Boosting = boost;
            this.LastUpdate = now;
        }

        private void Place(Vector3 p, Quaternion rot)
        {
            this.transform.SetPositionAndRotation(p, rot);
            // The rigidbody pose is set too, so the jump isn't blended from the old pose.
            if (this.rb) { this.rb.position = p; this.rb.rotation = rot; }
        }

        private void Update()
        {
            if (this.buffer.Count == 0) { return; }
            float render = Time.time - this.delay;
            int hi = this.buffer.Count - 1;
            // Samples are appended in Time.time order, so this walks back to the first sample
            // newer than the render time; the one before it is the older end of the pair.
            while (hi > 0 && this.buffer[hi - 1].t > render) { hi--; }

            Vector3 p;
            float yaw;
            // With hi at 0, every sample is newer than the render time (or there is only one);
            // then render - last.t is negative, dt clamps to 0, and the newest position is held.
            if (hi == 0 || this.buffer[hi].t <= render)
            {
                // Past the newest sample (or before the first): extrapolate along its own
                // velocity for a short while, then idle.
                var last = this.buffer[this.buffer.Count - 1];
                // Extrapolation is capped at 0.25 s: a car last reported at 40 m/s runs on at most
                // 10 m past its newest sample, then stops.
                float dt = Mathf.Clamp(render - last.t, 0f, MaxExtrapolation);
                p = last.p + last.v * dt;
                yaw = last.yaw;
            }
            else
            {
                var a = this.buffer[hi - 1];
                var b = this.buffer[hi];
                float k = Mathf.InverseLerp(a.t, b.t, render);
                p = Vector3.Lerp(a.p, b.p, k);
                yaw = Mathf.LerpAngle(a.yaw, b.yaw, k);
            }
            var rot = Quaternion.Euler(0, yaw, 0);
            // Checked against the current transform as well, since the displayed pose can lag far
            // behind after a teleport or long extrapolation.
            if ((p - this.transform.position).sqrMagnitude > SnapDistance * SnapDistance)
            {
                this.Place(p, rot);                 // too far off: jump straight there
            }
            else if (this.rb)
            {
                // Moved through the kinematic rigidbody so its interpolation applies.
                this.rb.MovePosition(p);
                this.rb.MoveRotation(rot);
            }
            else { this.transform.SetPositionAndRotation(p, rot); }

            // km/h ÷ 3.6 gives m/s, ÷ 0.32 and turned into degrees: 72 km/h → 20 m/s → 62.5 rad/s
            // ≈ 3581°/s. Repeat keeps the angle in [0, 360) so it never grows without bound.
            this.wheelSpin = Mathf.Repeat(this.wheelSpin + (this.SpeedKmh / 3.6f) / 0.32f * Mathf.Rad2Deg * Time.deltaTime, 360f);
            if (this.tires != null)
            {
                for (int i = 0; i < this.tires.Length; i++)
                {
                    // Even indices spin the opposite way and are turned 180° about y; odd indices
                    // spin forward unturned.
                    if (this.tires[i]) { this.tires[i].localRotation = Quaternion.Euler(this.wheelSpin * (i % 2 == 0 ? -1 : 1), i % 2 == 0 ? 180 : 0, 0); }
                }
            }
        }
    }
}
