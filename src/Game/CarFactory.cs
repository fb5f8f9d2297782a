using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Builds playable car visuals + physics from the game's original assets.
    /// Body and dummy NIFs share one model space, so the wheel nodes placed for
    /// physics land where the body's wheels are.
    /// </summary>
    public static class CarFactory
    {
        public const float DefaultTireRadius = 0.32f;

        public static readonly Color[] Paints =
        {
            new Color(0.12f,0.32f,0.85f), // blue
            new Color(0.92f,0.92f,0.92f), // white
            new Color(0.82f,0.10f,0.10f), // red
            new Color(0.10f,0.10f,0.11f), // black
        };

        public static GameObject BuildVisual(string bodyNif, string tireNif, Vector3 position,
            Quaternion rotation, out Transform[] wheelNodes, out Transform[] tires, float tireRadius = DefaultTireRadius, string dummyNif = null)
        {
            var fs = DriftCityData.Files;
            var root = new GameObject("Car " + Path.GetFileNameWithoutExtension(bodyNif));
            root.transform.SetPositionAndRotation(position, rotation);

            var body = new NifSceneBuilder().Load(bodyNif, root.transform);
            body.name = "Body";

            wheelNodes = FindWheels(body.transform);

            if (dummyNif != null && fs.Exists(dummyNif))
            {
                // Don't render the dummy meshes themselves; only their nodes are
                // wanted, as a fallback for wheel nodes the body lacks.
                var dummy = new NifSceneBuilder().Load(dummyNif, root.transform);
                dummy.name = "Dummies";
                foreach (var r in dummy.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                // The dummy's lookup replaces the whole wheelNodes array, not just the empty
                // slots.
                if (System.Array.IndexOf(wheelNodes, null) >= 0) wheelNodes = FindWheels(dummy.transform);
            }

            // Any wheel that still has no node is seated by hand at a corner of
            // the body's bounds.
            if (System.Array.IndexOf(wheelNodes, null) >= 0)
            {
                var renderers = body.GetComponentsInChildren<Renderer>();
                if (renderers.Length > 0)
                {
                    var b = BodyBounds(root.transform, renderers);
                    var center = b.center;
                    // Seats the wheels a little inside the body box. Example: extents x 0.9 and z
                    // 2.2 give halfW 0.738 and halfL 1.496.
                    float halfW = b.extents.x * 0.82f, halfL = b.extents.z * 0.68f;
                    // This uses DefaultTireRadius, not tireRadius, so the wheel centre sits one
                    // default radius above the bottom of the box.
                    float y = center.y - b.extents.y + DefaultTireRadius; // lowest sill
                    // Slot order is front-left, front-right, rear-left, rear-right (+z is front,
                    // −x is left). This matches wheel slots 1–4 and the left-tire flip below.
                    Vector3[] spots =
                    {
                        new Vector3(-halfW, y,  halfL), new Vector3(halfW, y,  halfL),
                        new Vector3(-halfW, y, -halfL), new Vector3(halfW, y, -halfL),
                    };
                    for (int i = 0; i < 4; i++)
                    {
                        // Wheel nodes found in the body or dummy file are kept. Only empty slots
                        // get a made-up node.
                        if (wheelNodes[i]) continue;
                        var t = new GameObject("wheel " + (i + 1)).transform;
                        t.SetParent(root.transform, false);
                        // x and z are offset from the box centre. y already holds the box height.
                        t.localPosition = new Vector3(center.x, 0, center.z) + spots[i];
                        wheelNodes[i] = t;
                    }
                }
            }

            tires = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                // A missing wheel node or a missing tire file leaves tires[i] null. Callers check
                // each slot.
                if (!wheelNodes[i] || !fs.Exists(tireNif)) continue;
                var tire = new NifSceneBuilder().Load(tireNif, root.transform);
                tire.transform.position = wheelNodes[i].position;
                // Left-side tires (slots 1 and 3) are turned around.
                tire.transform.rotation = root.transform.rotation *
                    (i % 2 == 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity);
                tires[i] = tire.transform;

                // Measure the tire mesh and scale it so its radius matches tireRadius.
                var tireRends = tire.GetComponentsInChildren<Renderer>();
                if (tireRends.Length > 0)
                {
                    var tb = LocalBounds(tire.transform, tireRends);
                    // The tire rolls about x, so its radius is the larger of the y and z extents.
                    // LocalBounds is in the tire's own space, so the current scale is applied by
                    // hand.
                    float meshR = Mathf.Max(tb.extents.y, tb.extents.z) * tire.transform.localScale.y;
                    // Example: a mesh radius of 0.40 with tireRadius 0.32 gives a scale of 0.8.
                    // Meshes of radius 0.01 or less are left unscaled, which avoids a near-zero
                    // divide.
                    if (meshR > 0.01f) tire.transform.localScale = Vector3.one * (tireRadius / meshR);
                }
            }
            return root;
        }

        /// <summary>Bounds of <paramref name="renderers"/> in `space`'s local coordinates — the only space the
        /// rest of a dressed car is built in. Mesh bounds × local matrix, not Renderer.bounds, which is world
        /// space and lets an offset parent (the player's own spawn position) leak into its answers.</summary>
        public static Bounds LocalBounds(Transform space, Renderer[] renderers)
        {
            // Stays false until the first mesh corner is seen. If no renderer has a MeshFilter
            // with a mesh, the result is the default Bounds: zero centre, zero size.
            bool first = false;
            var b = new Bounds();
            foreach (var r in renderers)
            {
                if (!r.TryGetComponent<MeshFilter>(out var mf) || !mf.sharedMesh) continue;
                var mb = mf.sharedMesh.bounds;
                // Maps mesh-local points straight into `space`, so rotated or scaled child nodes
                // give a box that holds all their corners.
                var toLocal = space.worldToLocalMatrix * r.transform.localToWorldMatrix;
                // Each bit of i picks a sign: bit 1 for x, bit 2 for y, bit 4 for z. For example,
                // i = 5 gives (+x, −y, +z), so all eight box corners are covered.
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = toLocal.MultiplyPoint3x4(corner);
                    // The first corner seeds the box so the origin of `space` is not pulled in,
                    // which extending an empty new Bounds() would do.
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        /// <summary>Extents of the "OutlineMesh" shell renderers where the model has them,
        /// otherwise of all given renderers.</summary>
        private static Bounds BodyBounds(Transform root, Renderer[] renderers)
        {
            // The name match is exact. If the model has no "OutlineMesh" renderers, every renderer
            // counts.
            var body = System.Array.FindAll(renderers, r => r.name == "OutlineMesh");
            return LocalBounds(root, body.Length > 0 ? body : renderers);
        }

        // Looks a node up by name under the "Body" and "Dummies" containers.
        public static Transform FindNode(GameObject car, string name)
        {
            // Body is searched before Dummies, so a body node wins over a dummy node with the same
            // name. Inactive nodes are included.
            foreach (var part in new[] { "Body", "Dummies" })
            {
                var p = car.transform.Find(part);
                if (!p) continue;
                foreach (var t in p.GetComponentsInChildren<Transform>(true))
                    if (t.name == name) return t;
            }
            return null;
        }

        private static Transform[] FindWheels(Transform under)
        {
            var result = new Transform[4];
            foreach (var t in under.GetComponentsInChildren<Transform>(true))
            {
                // Children named 1..4 of a "wheels" node.
                if (!t.parent || t.parent.name != "wheels") continue;
                // Only the names "1" to "4" count. A later duplicate overwrites an earlier one,
                // and slots with no match stay null.
                if (int.TryParse(t.name, out int slot) && slot >= 1 && slot <= 4)
                    result[slot - 1] = t;
            }
            return result;
        }

        /// <summary>The factory paint for a slot from the car's default colour row in the
        /// paint table, falling back to <see cref="Paints"/>.</summary>
        public static Color FactoryColor(VehicleInfo v, int slot)
        {
            // Out-of-range slots are pinned to 0–3, the four entries of Paints.
            slot = Mathf.Clamp(slot, 0, 3);
            return v != null && VehicleColors.TryGet(VehicleColors.Table.Paint, v.DefaultColors[slot], out var c)
                ? c : Paints[slot];
        }

        /// <summary>Builds an undressed car with one of the factory paints.</summary>
        public static GameObject BuildVisual(VehicleInfo v, int paint, Vector3 position, Quaternion rotation)
        {
            // Goes through the part-aware overload with no owned car, so every part slot takes its
            // effective default. The wheel nodes and tires are discarded.
            var root = BuildVisual(v, null, position, rotation,
                out var wheelNodes, out var tires);
            ApplyPaint(root, FactoryColor(v, paint));
            return root;
        }

        public static GameObject BuildDressed(VehicleInfo v, OwnedCar owned,
            Vector3 position, Quaternion rotation, out Transform[] tires)
        {
            var root = BuildVisual(v, owned, position, rotation,
                out var wheelNodes, out tires);
            CarPaint.Apply(root, v, owned);
            return root;
        }

        public static GameObject BuildVisual(VehicleInfo v, OwnedCar owned,
            Vector3 position, Quaternion rotation, out Transform[] wheelNodes, out Transform[] tires)
        {
            var fs = DriftCityData.Files;

            var aero = PartsCatalog.Effective(v, owned, PartSlot.Aero);
            // With no aero part, variant 1 is used. Fallback order: aero variant body, then
            // variant 1, then the `_s` simple model.
            string body = v.BodyNif(aero != null ? aero.Variant : 1);
            if (!fs.Exists(body)) body = v.BodyNif(1);
            if (!fs.Exists(body) && fs.Exists($@"vehicle\player\{v.ModelBase}_s.nif")) body = $@"vehicle\player\{v.ModelBase}_s.nif";
            var tire = PartsCatalog.Effective(v, owned, PartSlot.Wheels);
            var root = BuildVisual(body, tire?.Nif ?? GameTables.TireNif(v),
                position, rotation, out wheelNodes, out tires, v.TireRadius,
                $@"vehicle\player\{v.ModelBase}_dm.nif");

            // Parts are loaded after the body and dummies because FindNode only looks under those
            // two containers for mounts.
            foreach (var slot in new[] { PartSlot.Hood, PartSlot.Wing, PartSlot.Duct, PartSlot.Roof })
            {
                var p = PartsCatalog.Effective(v, owned, slot);
                if (p == null || p.Nif == null || !fs.Exists(p.Nif)) continue;
                // A part with no mount name is loaded straight under the root.
                if (p.Mount == null)
                {
                    // No mount: the part is placed at identity in body space.
                    var b = new NifSceneBuilder().Load(p.Nif, root.transform);
                    b.name = slot.ToString();
                    continue;
                }
                // The part's own mount node first; roofs fall back to "fc".
                var mount = FindNode(root, p.Mount)
                    ?? (slot == PartSlot.Roof ? FindNode(root, "fc") : null);
                // If no mount node is found, the part is skipped, but the empty holder is not
                // created.
                if (!mount) continue;
                var part = new GameObject(slot.ToString()).transform;
                part.SetParent(mount, false);
                if (slot == PartSlot.Roof)
                {
                    // Roofs sit on the body's centre line at the mount's height
                    // and depth.
                    var local = root.transform.InverseTransformPoint(mount.position);
                    // Keeps the mount's height and depth but moves x to 0 in root space. This
                    // overrides the placement from SetParent.
                    part.position = root.transform.TransformPoint(new Vector3(0, local.y, local.z));
                }
                new NifSceneBuilder().Load(p.Nif, part);
            }
            // Number plates go on the front and back plate mounts, the back one
            // turned around.
            var plate = PartsCatalog.Effective(v, owned, PartSlot.Plate);
            if (plate != null && plate.Nif != null && fs.Exists(plate.Nif))
                foreach (var (name, yaw) in new[] { ("num_front", 0f), ("num_back", 180f) })
                {
                    var mount = FindNode(root, name);
                    if (!mount) continue;
                    var m = new GameObject("Plate " + name).transform;
                    m.SetParent(mount, false);
                    // The rotation is set from the root, not the mount, so the mount's own
                    // rotation does not tilt the plate.
                    m.rotation = root.transform.rotation * Quaternion.Euler(0, yaw, 0);
                    new NifSceneBuilder().Load(plate.Nif, m);
                }

            var neon = PartsCatalog.Effective(v, owned, PartSlot.Neon);
            if (neon != null) CarPaint.AttachNeon(root, v, neon.Tint);
            // Cars with no booster part still get the default booster flame.
            AttachBoosterFlames(root, PartsCatalog.Effective(v, owned, PartSlot.Booster)?.Nif
                ?? $@"vehicle\booster\i_d_f_0000.nif");
            CarLights.Attach(root, $@"vehicle\player\{v.ModelBase}_light.nif");
            // Must run last. The LOD's first level takes every renderer that exists now, so
            // anything added after this call is left out of the group.
            AttachSimpleModel(root, v, tires);
            return root;
        }

        /// <summary>Factory toggle: render the original simple model at distance.</summary>
        public static bool SimpleLod = true;

        /// <summary>Loads the car's <c>_s.nif</c> simple model, if it has one, and puts it with
        /// the tires in the second level of a <see cref="LODGroup"/>, the rest of the car in the
        /// first.</summary>
        public static GameObject AttachSimpleModel(GameObject car, VehicleInfo v, Transform[] tires = null)
        {
            var fs = DriftCityData.Files;
            string simpleNif = v != null ? $@"vehicle\player\{v.ModelBase}_s.nif" : null;
            // Returns null and adds nothing when: the toggle is off, there is no car, VehicleInfo
            // or file system, there is no `_s` file, or the car already has an LODGroup. That last
            // check makes repeat calls harmless.
            if (!SimpleLod || !car || simpleNif == null || fs == null || !fs.Exists(simpleNif)
                || car.GetComponent<LODGroup>()) return null;
            GameObject simple;
            try { simple = new NifSceneBuilder().Load(simpleNif, car.transform); }
            catch (System.Exception ex)
            { Debug.LogWarning($@"{simpleNif}: {ex.Message}"); return null; }
            simple.name = "Simple Model";
            // `farRends` holds the simple model's renderers and later the tires. Together they
            // form the second, far level.
            var farRends = new List<Renderer>(simple.GetComponentsInChildren<Renderer>(true));
            foreach (var r in farRends) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var nearRends = new List<Renderer>();
            // `nearRends` holds every other renderer, tires included, for the first level. So
            // the tires are drawn at both levels.
            foreach (var r in car.GetComponentsInChildren<Renderer>(true))
                if (!r.transform.IsChildOf(simple.transform)) nearRends.Add(r);
            if (tires != null)
                foreach (var t in tires)
                    if (t) farRends.AddRange(t.GetComponentsInChildren<Renderer>(true));
            // A level with no renderers would be useless, so the loaded model is dropped.
            if (farRends.Count == 0 || nearRends.Count == 0)
            { Object.Destroy(simple); return null; }
            var group = car.AddComponent<LODGroup>();
            // The first level shows down to 1.72% of screen height, the second down to 0.34%, and
            // below that the car is culled.
            group.SetLODs(new[] {
                new LOD(SimpleLodHeight, nearRends.ToArray()),
                new LOD(CullHeight, farRends.ToArray()) });
            group.RecalculateBounds();
            return simple;
        }

        /// <summary>
        /// Must stay above CullHeight, because LODGroup levels need decreasing heights.
        /// </summary>
        public const float SimpleLodHeight = 0.0172f;
        public const float CullHeight = 0.0034f;

        /// <summary>A flame at each of the boost01/boost02 nodes the car has, each a copy
        /// of the booster nif with its particle effect. BoosterFlames enables them while
        /// boosting.</summary>
        private static void AttachBoosterFlames(GameObject car, string nif)
        {
            if (!DriftCityData.Files.Exists(nif)) return;
            var mounts = new List<Transform>();
            foreach (var n in new[] { "boost01", "boost02" })
            {
                var t = FindNode(car, n);
                if (t) mounts.Add(t);
            }
            // With no boost nodes, no BoosterFlames component is added.
            if (mounts.Count == 0) return;
            var flames = car.AddComponent<BoosterFlames>();
            foreach (var mount in mounts)
            {
                var f = new NifSceneBuilder().Load(nif, mount);
                f.name = "Booster Flame";
                foreach (var r in f.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Free-running clock: the flame's animation must not freeze with the car.
                if (f.TryGetComponent<NifAnimator>(out var anim)) anim.LocalClock = true;
                // Parented under the flame, so deactivating the flame also hides the particles.
                NifParticleEffect.Spawn(nif, f.transform.position, f.transform.rotation, f.transform);
                // Flames start hidden, which matches BoosterFlames.shown starting false.
                f.SetActive(false);
                flames.Flames.Add(f);
            }
        }

        public static void ApplyPaint(GameObject car, int paint)
            => ApplyPaint(car, Paints[Mathf.Clamp(paint, 0, Paints.Length - 1)]);

        public static void ApplyPaint(GameObject car, Color color)
        {
            foreach (var r in car.GetComponentsInChildren<Renderer>(true))
            {
                var m = r.sharedMaterial;
                var tex = m ? m.GetTexture("_MainTex") : null;
                // Only materials whose main texture name contains "car_color", in any case, are
                // repainted.
                if (tex && tex.name.ToLowerInvariant().Contains("car_color"))
                {
                    // Instance per car; skip if already instanced (same source
                    // material across re-applies).
                    var inst = m.name.EndsWith(" paint") ? m : OwnedAssets.Track<Material>(car, new Material(m) { name = m.name + " paint" });
                    SetPaint(inst, color);
                    r.sharedMaterial = inst;
                }
            }
        }

        /// <summary>Sets _MaterialColor where the shader has it, else _Color.</summary>
        public static void SetPaint(Material m, Color color)
        {
            // `_Color` is also what Material.color reads and writes.
            if (m.HasProperty("_MaterialColor")) m.SetColor("_MaterialColor", color);
            else m.SetColor("_Color", color);
        }

        /// <summary>Adds physics to a built car root. Body box from the body renderers' bounds.</summary>
        public static DriftCar AddPhysics(GameObject root, Transform[] wheelNodes, Transform[] tires,
            float tireRadius = DefaultTireRadius)
        {
            var rb = root.AddComponent<Rigidbody>();
            rb.mass = 1250f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous collision stops a fast car from passing through thin colliders between
            // physics steps.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            var body = root.transform.Find("Body");
            var renderers = (body ? body.gameObject : root).GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                var b = BodyBounds(root.transform, renderers); // outline shell: 1% larger
                var box = root.AddComponent<BoxCollider>();
                // collider size is scale-unaware; vehicle root scale is 1 so local bounds apply
                var local = b.center;
                box.center = local + Vector3.up * 0.15f;
                // Example: a body size of 1.8 × 1.4 × 4.4 gives a box of 1.62 × 1.0 × 4.18. The
                // height is never below 0.3.
                box.size = new Vector3(b.size.x * 0.9f, Mathf.Max(0.3f, b.size.y - 0.4f), b.size.z * 0.95f);
                // The centre of mass sits at a fixed 0.25 height in root space, lower than the
                // body box, which makes the car harder to roll.
                rb.centerOfMass = new Vector3(local.x, 0.25f, local.z);
            }

            var car = root.AddComponent<DriftCar>();
            for (int i = 0; i < 4; i++)
            {
                // Slots without a node leave Wheels[i] null.
                if (!wheelNodes[i]) continue;
                var wcGo = new GameObject("WheelCollider " + (i + 1));
                wcGo.transform.SetParent(root.transform, false);
                // Raised 0.15 along the car's up axis. The spring aims for 0.18 × (1 − 0.45) =
                // 0.099 below the collider, about 0.05 above the node.
                wcGo.transform.position = wheelNodes[i].position + root.transform.up * 0.15f;
                var wc = wcGo.AddComponent<WheelCollider>();
                wc.radius = tireRadius;
                wc.suspensionDistance = 0.18f;
                wc.mass = 20f;
                var spring = wc.suspensionSpring;
                spring.spring = 38000f;
                spring.damper = 4200f;
                spring.targetPosition = 0.45f;
                wc.suspensionSpring = spring;
                var f = wc.forwardFriction;
                f.stiffness = 1.6f;
                wc.forwardFriction = f;

                car.Wheels[i] = wc;
                car.WheelVisuals[i] = tires[i];
                // Stored relative to the root, so the 180° turn of the left tires survives when
                // the wheels are posed.
                if (tires[i]) car.WheelVisualOffsets[i] = Quaternion.Inverse(root.transform.rotation) * tires[i].rotation;
            }
            // The pose at build time becomes the respawn point.
            car.SetSpawn(root.transform.position, root.transform.rotation);
            return car;
        }

        public static DriftCar BuildDrivable(VehicleInfo v, int paint, Vector3 position, Quaternion rotation)
        {
            var root = BuildVisual(v, null, position, rotation, out var wheelNodes, out var tires);
            ApplyPaint(root, FactoryColor(v, paint));
            root.name = "Player Car";
            var car = AddPhysics(root, wheelNodes, tires, v.TireRadius);
            car.CamN = v.CamN;
            car.CamH = v.CamH;
            return car;
        }

        public static DriftCar BuildDrivable(VehicleInfo v, OwnedCar owned, Vector3 position, Quaternion rotation)
        {
            var root = BuildVisual(v, owned, position, rotation, out var wheelNodes, out var tires);
            root.name = "Player Car";
            var car = AddPhysics(root, wheelNodes, tires, v.TireRadius);
            car.CamN = v.CamN;
            car.CamH = v.CamH;
            return car;
        }
    }

    /// <summary>The booster flames on a car, shown only while the car boosts.</summary>
    public sealed class BoosterFlames : MonoBehaviour
    {
        public readonly List<GameObject> Flames = new List<GameObject>();

        private DriftCar car;                    // player
        private DriftCity.Net.RemoteCar remote;  // everyone else — each peer fires its own
        private bool shown;

        void Start()
        {
            car = GetComponent<DriftCar>();
            remote = GetComponent<DriftCity.Net.RemoteCar>();
        }

        void Update()
        {
            // A local DriftCar takes precedence. Other cars read RemoteCar.Boosting.
            bool on = car ? car.Boosting : remote && remote.Boosting;
            // Flames are only toggled when the state changes, not every frame.
            if (on == shown) return;
            shown = on;
            foreach (var f in Flames) if (f) f.SetActive(on);
        }
    }

    /// <summary>Lamp nodes from the car's light NIF. The tail light shows while
    /// braking and the reversing light while rolling backwards.</summary>
    public sealed class CarLights : MonoBehaviour
    {
        private readonly Dictionary<string, GameObject> lamps = new Dictionary<string, GameObject>();

        private static readonly string[] Names =
            { "head_light", "tail_light", "reversing_light", "winker_left", "winker_right", "warning_light", "high_light", "Siren" };

        public static void Attach(GameObject root, string nif)
        {
            // No light NIF, no lights.
            if (!DriftCityData.Files.Exists(nif)) return;
            // Errors from loading the light file are not logged.
            var lightsGo = new NifSceneBuilder { LogErrors = false }.Load(nif, root.transform);
            lightsGo.name = "Lights";
            var cl = root.AddComponent<CarLights>();
            foreach (var t in lightsGo.GetComponentsInChildren<Transform>(true))
            {
                // The first node with each lamp name wins. Names not in the list are ignored.
                if (System.Array.IndexOf(Names, t.name) < 0 || cl.lamps.ContainsKey(t.name)) continue;
                cl.lamps[t.name] = t.gameObject;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    // Lamps are drawn at full alpha, on their own material copy.
                    var m = OwnedAssets.Track<Material>(root, new Material(r.sharedMaterial));
                    var c = m.color; c.a = 1f; m.color = c;
                    r.sharedMaterial = m;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Every lamp starts hidden. Only tail_light and reversing_light are switched by
                // Update.
                t.gameObject.SetActive(false);
            }
        }

        private DriftCar car;
        private Rigidbody rb;
        private bool brake, reverse;

        void Start() { car = GetComponent<DriftCar>(); rb = GetComponent<Rigidbody>(); }

        void Update()
        {
            if (!car) return;
            bool b = car.Braking;
            // Reversing means backward speed of more than 0.5 along the car's forward axis. Slight
            // backward creep does not light the lamp.
            bool rev = rb ? Vector3.Dot(rb.linearVelocity, transform.forward) < -0.5f : false;
            if (b != brake) { brake = b; Set("tail_light", b); }
            if (rev != reverse) { reverse = rev; Set("reversing_light", rev); }
        }

        private void Set(string name, bool on)
        {
            if (lamps.TryGetValue(name, out var g) && g) g.SetActive(on);
        }
    }
}
