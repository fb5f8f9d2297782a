using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core.Nif;
using UnityEngine;

namespace DriftCity.Game
{
    public sealed class TrafficRig : MonoBehaviour
    {
        [SerializeField] private Transform[] wheels = new Transform[0];
        [SerializeField] private Vector3[]   rest = new Vector3[0];
        [SerializeField] private float       radius = 0.35f, wheelbase = 2.6f;
        [SerializeField] private int         frontCount;            // tractor tires; the rest are trailer
        [SerializeField] private Vector3[]   corners;               // lane-local, yaw-only, y=0
        [SerializeField] private Transform   trailer;
        [SerializeField] private float       trailerLength;
        [SerializeField] private Quaternion  trailerRest = Quaternion.identity;

        public bool HasCorners => corners != null && corners.Length == 4;

        // Spring-damper ground following (the body's lag comes from the suspension).
        private const float ProbeUp = 2f, ProbeDown = 4f, SubStep = 0.01f;
        private readonly float[] height = new float[4];
        private readonly float[] climb = new float[4];
        private readonly float[] ground = new float[4];
        private readonly RaycastHit[] hits = new RaycastHit[8];
        private float groundPitch, lastLaneY, spin, steer, steerVel;
        private bool placed, tracking, trailerPlaced;
        private Vector3 lastPos, lastFwd, trailerAxle;

        // ---- construction --------------------------------------------------

        /// <summary>
        /// Body NIF for display; wheel models are separate files, parented to the
        /// suspended axle pivot. The spindles are authored in the body model (same
        /// as on the player's car): root "wheels" group 01..04 = tractor, 05..08 =
        /// trailer; "wheels1" carries the joint to the trailer in local coordinates.
        /// </summary>
        public static GameObject Build(string bodyNif, Transform parent,
            Func<string, GameObject> tireModel)
        {
            var root = new GameObject(Path.GetFileName(bodyNif));
            root.transform.SetParent(parent, false);
            var pivot = new GameObject("Body Pivot").transform;
            pivot.SetParent(root.transform, false);

            try
            {
                var body = new NifSceneBuilder { LogErrors = false }.Load(bodyNif, pivot);
                body.name = "Body";
                var rig = root.AddComponent<TrafficRig>();
                rig.Assemble(bodyNif, pivot, body.transform, tireModel);
            }
            catch
            {
                // Nothing half-built is left in the scene when loading fails.
                UnityEngine.Object.Destroy(root);
                throw;
            }
            return root;
        }

        private void Assemble(string bodyNif, Transform pivot, Transform body,
            Func<string, GameObject> tireModel)
        {
            var fs = DriftCityData.Files;
            var spec = GameTables.TrafficWheels(bodyNif);
            var dmg = Path.ChangeExtension(bodyNif, null) + "_dm.nif";

            // Slots the model doesn't define stay empty ("can be added, not required").
            var frontPos = new List<Vector3?>();
            var backPos = new List<Vector3?>();
            // -1 means no table entry, so the wheel node count decides the split.
            int tractorCount = spec != null ? spec.TireCount - spec.RearCount : -1;

            // The damage model is tried first. Its lists are cleared inside, so a failed read
            // leaves nothing behind for the body read.
            if (!ReadWheelNodes(dmg, tractorCount, frontPos, backPos,
                    out var trailerHitch, out var trailerRot, out var trailerLength))
                ReadWheelNodes(bodyNif, tractorCount, frontPos, backPos,
                    out trailerHitch, out trailerRot, out trailerLength);

            int count = spec != null ? spec.TireCount : frontPos.Count + backPos.Count;
            frontCount = spec != null ? spec.TireCount - spec.RearCount : frontPos.Count;

            var local = CarFactory.LocalBounds(transform,
                body.GetComponentsInChildren<Renderer>());

            // Tires hang off the trailer group when the body has one.
            if (count > frontCount && trailerHitch.sqrMagnitude > 0.1f)
            {
                foreach (var t in body.GetComponentsInChildren<Transform>(true))
                    if (t != body && (body.InverseTransformPoint(t.position) - trailerHitch).sqrMagnitude < 0.25f * 0.25f
                        && t.GetComponentInChildren<Renderer>(true)) { trailer = t; break; }
            }

            var list = new List<Transform>();
            var restList = new List<Vector3>();
            float r = 0;

            for (int i = 0; i < count; i++)
            {
                var pos = (i < frontCount ? (i < frontPos.Count ? frontPos[i] : null)
                                          : (i - frontCount < backPos.Count ? backPos[i - frontCount] : null));
                if (pos == null) { list.Add(null); restList.Add(Vector3.zero); continue; }

                var hub = new GameObject($"Wheel {i + 1:00}").transform;
                hub.SetParent(pivot, false);
                hub.localPosition = pos.Value;

                var tire = spec != null ? GameTables.Tire(spec.TireId(i)) : null;
                if (tire != null && fs.Exists(tire.Nif))
                {
                    GameObject prefab = null;
                    try { prefab = tireModel(tire.Nif); } catch (Exception e) { Debug.LogWarning("traffic tire " + tire.Nif + ": " + e.Message); }
                    if (prefab)
                    {
                        var model = UnityEngine.Object.Instantiate(prefab, hub, false).transform;
                        model.name = "Tire";
                        model.localPosition = Vector3.zero;
                        model.localRotation = i % 2 == 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
                        // Only slot 0 sets the radius. If that slot is empty or untextured, the
                        // serialized default stays.
                        if (i == 0) r = tire.Radius > 0.05f ? tire.Radius : MeshRadius(model);
                    }
                }
                // World position is kept when reparenting, so the rest position recorded next is
                // in the trailer's space and follows its swing.
                if (trailer && i >= frontCount) hub.SetParent(trailer, true);  // rides the joint

                list.Add(hub);
                restList.Add(hub.localPosition);
            }

            wheels = list.ToArray();
            rest = restList.ToArray();
            if (trailer) { trailerRest = trailer.localRotation; this.trailerLength = trailerLength; }
            if (r > 0.05f) radius = r;
            if (wheels.Length > 0 && wheels[0] && r > 0.05f)
                pivot.localPosition = new Vector3(0, Mathf.Clamp(radius - rest[0].y, -0.5f, 2f), 0);

            Corners(local);
        }

        /// <summary>
        /// Ground-contact rectangle. A traffic NIF's wheel nodes are where it looks
        /// stood on flat ground — already where the suspension wants them — so
        /// falling back to the bounds box hangs every car from its top and makes
        /// the suspension fight the gap for a second.
        /// </summary>
        private void Corners(Bounds b)
        {
            int front = Mathf.Min(frontCount, wheels.Length);
            float halfW = Mathf.Max(0.3f, b.extents.x * 0.8f);
            float halfL = Mathf.Max(0.5f, b.extents.z * 0.65f);
            float cx = b.center.x, cz = b.center.z;
            var box = new[] {
                new Vector3(cx - halfW, 0, cz + halfL), new Vector3(cx + halfW, 0, cz + halfL),
                new Vector3(cx - halfW, 0, cz - halfL), new Vector3(cx + halfW, 0, cz - halfL) };

            Vector3 Outward(int l)
            {
                var v = rest[l];
                // Pushes each contact 0.1 m away from the centre line.
                v.x += v.x > 0 ? 0.1f : -0.1f;
                return v;
            }
            // The outer front pair and the last tractor pair give the corners in FL, FR, RL, RR
            // order.
            if (front >= 2 && wheels[0] && wheels[1] && wheels[front - 2] && wheels[front - 1])
            {
                var w = new[] { Outward(0), Outward(1), Outward(front - 2), Outward(front - 1) };
                // Wheel x is used only if both axles have more than 0.3 m of track. Wheel z is
                // used only if the front axle sits at least 0.5 m ahead of the rear. Otherwise the
                // bounds box is kept.
                bool useX = Mathf.Abs(w[1].x - w[0].x) > 0.3f && Mathf.Abs(w[3].x - w[2].x) > 0.3f;
                bool useZ = (w[0].z + w[1].z) * 0.5f - (w[2].z + w[3].z) * 0.5f > 0.5f;
                for (int l = 0; l < 4; l++)
                    box[l] = new Vector3(useX ? w[l].x : box[l].x, 0f, useZ ? w[l].z : box[l].z);
            }

            corners = box;
            // The mean front z minus the mean rear z, at least 0.5 m.
            wheelbase = Mathf.Max(0.5f, (corners[0].z + corners[1].z - corners[2].z - corners[3].z) * 0.5f);
        }

        /// <summary>
        /// Bounds fallback. The ground-contact box is centered where the model was
        /// built, so aggregate traffic (which is also centered) can pass that
        /// directly instead of wearing it down from the bounds.
        /// </summary>
        public void CornersFromBox(Vector3 center, Vector3 size)
        {
            var b = new Bounds(center, size);
            if (wheels == null) wheels = new Transform[0];   // AddComponent leaves them null
            if (rest == null) rest = new Vector3[0];
            // With no front slots the wheel test below fails, so the bounds box alone decides.
            frontCount = 0;
            Corners(b);
        }

        private static float MeshRadius(Transform tire)
        {
            var b = CarFactory.LocalBounds(tire, tire.GetComponentsInChildren<Renderer>());
            return Mathf.Max(b.extents.y, b.extents.z);
        }

        /// <summary>
        /// Wheel node translations and the hitch joint, in body-local space.
        /// Damage models usually drop the wheel nodes (NiNode with no
        /// translation, and no children), so compositions that have them are
        /// preferred and the textured body is the fallback.
        /// </summary>
        private static bool ReadWheelNodes(string path, int tractorCount,
            List<Vector3?> front, List<Vector3?> back,
            out Vector3 hitch, out Quaternion hitchRot, out float trailerLength)
        {
            hitch = Vector3.zero; hitchRot = Quaternion.identity; trailerLength = 0f;
            front.Clear(); back.Clear();
            var fs = DriftCityData.Files;
            if (!fs.Exists(path)) return false;
            NifFile nif;
            try { nif = NifFile.Parse(fs.Read(path)); } catch { return false; }

            NiNode wheels = null;
            foreach (var r in nif.RootObjects()) if ((wheels = FindNode(nif, r, "wheels")) != null) break;
            if (wheels == null) return false;

            int tot = wheels.Children?.Length ?? 0;
            // Names are searched "01" up to the child count. A missing name keeps its slot as null
            // so the indices stay aligned.
            for (int i = 1; i <= tot; i++)
            {
                var w = FindChild(nif, wheels, i.ToString("00"));
                front.Add(w == null ? null : (Vector3?)DriftCityData.ToUnity(w.Translation));
            }
            // A group with no placed wheel nodes counts as a failed read.
            if (!front.Exists(p => p.HasValue && p.Value != Vector3.zero)) { front.Clear(); return false; }

            NiNode wheels1 = null;
            foreach (var r in nif.RootObjects()) if ((wheels1 = FindNode(nif, r, "wheels1")) != null) break;
            if (wheels1 != null)
            {
                hitch = DriftCityData.ToUnity(wheels1.Translation);
                hitchRot = DriftCityData.ToUnity(wheels1.Rotation);
                // Trailer wheel names continue the numbering after the tractor's. With 4 tractor
                // tires they start at "05".
                int n = (tractorCount >= 0 ? tractorCount : tot) + 1;
                int kids = wheels1.Children?.Length ?? 0;
                float rx = 0; int used = 0;
                for (int i = 0; i < kids; i++)
                {
                    var w = FindChild(nif, wheels1, (n + i).ToString("00"));
                    if (w == null) { back.Add(null); continue; }
                    var p = DriftCityData.ToUnity(w.Translation);
                    // Stored in body space, through the hitch rotation, so front and back
                    // positions share one frame.
                    back.Add(hitch + hitchRot * p);
                    // The trailer length is the mean distance behind the hitch of the trailer
                    // wheels, e.g. z of -6 and -6.2 gives 6.1.
                    rx -= p.z; used++;       // dual wheels share the hitch's axle
                }
                if (used > 0) trailerLength = rx / used;
            }
            return true;
        }

        private static NiNode FindNode(NifFile nif, NiAVObject o, string name)
        {
            if (!(o is NiNode n)) return null;
            if (n.Name == name) return n;
            if (n.Children != null)
                foreach (int c in n.Children)
                {
                    var ch = nif.Get<NiAVObject>(c);
                    if (ch != null && FindNode(nif, ch, name) is { } hit) return hit;
                }
            return null;
        }

        private static NiAVObject FindChild(NifFile nif, NiNode group, string name)
        {
            if (group.Children == null) return null;
            foreach (int c in group.Children)
            {
                var o = nif.Get<NiAVObject>(c);
                if (o == null) continue;
                if (o.Name == name) return o;
                if (o is NiNode nn && FindChild(nif, nn, name) is { } hit) return hit;
            }
            return null;
        }

        // ---- simulation ---------------------------------------------------

        public void ResetAt(Vector3 lanePos, Vector3 laneFwd, Quaternion yaw)
        {
            // Slope and ride height. The 1.5 m fallback box is centered on the
            // pivot, so corners are offset by center.y for its wheels to stand
            // on the lane instead of through it.
            if (!HasCorners) CornersFromBox(new Vector3(0, 0.75f, 0), new Vector3(2f, 1.5f, 4.5f));
            float slope = Slope(laneFwd);
            for (int l = 0; l < 4; l++)
            {
                ground[l] = Probe(lanePos, yaw, l, slope);
                height[l] = 0f;
                climb[l] = 0f;
            }
            lastLaneY = lanePos.y;
            groundPitch = GroundPitch();
            placed = true;
            tracking = false;
        }

        public void Follow(Vector3 lanePos, Vector3 laneFwd, Quaternion yaw, float speed,
            float dt, bool probe, out Vector3 pos, out Quaternion rot)
        {
            if (!placed || !HasCorners) ResetAt(lanePos, laneFwd, yaw);

            float slope = Slope(laneFwd);
            float liftLane = lanePos.y - lastLaneY;
            lastLaneY = lanePos.y;

            // How the ground leans ahead of the car, so a hill climbs under it
            // and travelling carries it over as a pitch rather than a snap.
            float pitching = Mathf.Sin(groundPitch) * speed * dt;

            for (int l = 0; l < 4; l++)
            {
                float raw = probe ? Probe(lanePos, yaw, l, slope) : ground[l] + liftLane;
                // A ground rise is subtracted from the spring offset, so the body keeps its height
                // for this frame and the suspension absorbs the step. The pitch term carries it
                // over while moving.
                height[l] += pitching - (raw - ground[l]);
                ground[l] = raw;
            }
            groundPitch = GroundPitch();

            // After a long frame the stored climb speeds are discarded so a hitch does not launch
            // the body.
            if (dt > 0.1f) for (int l = 0; l < 4; l++) climb[l] = 0;

            // Same spring-damper as the player's car, sub-stepped per corner
            // to stay lighter than PhysX.
            const float Stiffness = 10f, Compress = 1.4f,
                        Limit = 0.2f, Friction = 45f, HardFriction = 30f;
            // One sub-step per 10 ms, capped at 10. For dt = 0.016 that is 2 steps of 0.008. For
            // dt = 0.25 it is 10 steps of 0.025, so long frames integrate coarser.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / SubStep), 1, 10);
            float s = dt / steps;
            for (int step = 0; step < steps; step++)
                for (int l = 0; l < 4; l++)
                {
                    float h = height[l], v = climb[l];
                    float accel;
                    // Above ground by a sub-step the corner only falls, with the front pair
                    // falling 1.4 times faster. Within 0.1 m below, a 30 spring with damping
                    // applies. Deeper, a stiffer 45 spring applies.
                    if (h >= SubStep) accel = -Stiffness * (l < 2 ? Compress : 1f);
                    else if (h > -0.1f) accel = -HardFriction * h - Stiffness * v;
                    else accel = -Friction * h - Stiffness * v;
                    v += accel * s;
                    h += v * s;
                    // Travel stops at -Limit, and any downward speed is dropped so the corner does
                    // not push further on the next sub-step.
                    if (h < -Limit) { h = -Limit; if (v < 0) v = 0; }
                    height[l] = h;
                    climb[l] = v;
                }

            // Pitch from the axle planes, resolved over all four corners so
            // the body leans into a hill instead of tracking one axle.
            var c = corners;
            float l0 = ground[0] + Mathf.Max(height[0], -Limit), l1 = ground[1] + Mathf.Max(height[1], -Limit);
            float l2 = ground[2] + Mathf.Max(height[2], -Limit), l3 = ground[3] + Mathf.Max(height[3], -Limit);

            float frontY = AtZero(c[0].x, l0, c[1].x, l1);
            float frontZ = AtZero(c[0].x, c[0].z, c[1].x, c[1].z);   // z where this axle's y=0
            float rearY = AtZero(c[2].x, l2, c[3].x, l3);
            float rearZ = AtZero(c[2].x, c[2].z, c[3].x, c[3].z);
            float leftY = AtZero(c[0].z, l0, c[2].z, l2);
            float leftX = AtZero(c[0].z, c[0].x, c[2].z, c[2].x);
            float rightY = AtZero(c[1].z, l1, c[3].z, l3);
            float rightX = AtZero(c[1].z, c[1].x, c[3].z, c[3].x);

            // The 0.1 floor keeps forward pointing ahead even if the axle lines cross.
            var fwd = new Vector3(0, frontY - rearY, Mathf.Max(0.1f, frontZ - rearZ)).normalized;
            var side = new Vector3(Mathf.Max(0.1f, rightX - leftX), rightY - leftY, 0).normalized;
            var bodyRot = Quaternion.LookRotation(fwd, Vector3.Cross(fwd, side));

            // Height of the axle line at z = 0, the body origin.
            pos = new Vector3(lanePos.x, AtZero(rearZ, rearY, frontZ, frontY), lanePos.z);
            rot = yaw * bodyRot;
        }

        private float GroundPitch()
        {
            var c = corners;
            float front = AtZero(c[0].x, c[0].z, c[1].x, c[1].z);
            float rear = AtZero(c[2].x, c[2].z, c[3].x, c[3].z);
            float frontY = AtZero(c[0].x, ground[0], c[1].x, ground[1]);
            float rearY = AtZero(c[2].x, ground[2], c[3].x, ground[3]);
            return Mathf.Atan2(frontY - rearY, Mathf.Max(0.1f, front - rear));
        }

        /// <summary>
        /// Value at zero of the line through (a, va) and (b, vb). For a = -1, va = 2, b = 1, vb = 4
        /// it gives (2·1 − 4·−1) / 2 = 3. When a and b coincide there is no line, so the two values
        /// are averaged.
        /// </summary>
        private static float AtZero(float a, float va, float b, float vb)
            => Mathf.Abs(b - a) < 1e-4f ? (va + vb) * 0.5f : (va * b - vb * a) / (b - a);

        /// <summary>
        /// Rise per metre of run for a unit lane direction, e.g. y = 0.6 gives 0.6 / 0.8 = 0.75.
        /// The 1e-4 floor keeps a vertical lane from dividing by zero.
        /// </summary>
        private static float Slope(Vector3 laneFwd)
            => laneFwd.y / Mathf.Sqrt(Mathf.Max(1e-4f, 1f - laneFwd.y * laneFwd.y));

        private float Probe(Vector3 lanePos, Quaternion yaw, int i, float slope)
        {
            var p = corners[i];
            var origin = lanePos + yaw * new Vector3(p.x, 0, p.z);
            // Lane height at this corner's offset along the slope. The ray starts 2 m above it and
            // reaches 4 m below.
            float lanePortion = lanePos.y + p.z * slope;
            int n = Physics.RaycastNonAlloc(new Vector3(origin.x, lanePortion + ProbeUp, origin.z),
                Vector3.down, hits, ProbeUp + ProbeDown, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            float height = lanePortion;
            for (int h = 0; h < n; h++)
            {
                // Hits on rigidbodies are skipped. If nothing else is hit, the lane height is
                // used.
                if (hits[h].collider.attachedRigidbody) continue;   // our own traffic body
                if (hits[h].distance >= best) continue;
                best = hits[h].distance;
                height = hits[h].point.y;
            }
            return height;
        }

        // ---- visual transform ---------------------------------------------

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            var t = transform;
            var fwd = t.forward;
            // A jump gates the teleport at 10 m — a slow rig rebasing between shifts
            // is the same teleport without that gate and snaps its wheels.
            if (!tracking || (t.position - lastPos).sqrMagnitude > 100f)
            {
                tracking = true; trailerPlaced = false;
                lastPos = t.position;
                lastFwd = fwd;
            }

            // Speed along the car's facing, taken from this frame's movement.
            float speed = Vector3.Dot(t.position - lastPos, fwd) / dt;
            float yawRate = Vector3.SignedAngle(Flat(lastFwd), Flat(fwd), Vector3.up) * Mathf.Deg2Rad / dt;
            lastPos = t.position;
            lastFwd = fwd;

            // The roll angle is distance over radius, wrapped to one turn to keep float precision.
            spin = Mathf.Repeat(spin + (speed / Mathf.Max(0.05f, radius)) * dt, Mathf.PI * 2);
            // Bicycle-model steer angle, atan(wheelbase · yawRate / speed). For 2.6 m, 0.5 rad/s
            // and 10 m/s that is about 0.13 rad. Below 1 m/s the ratio is unreliable, so the
            // current angle is held.
            float target = Mathf.Abs(speed) > 1f
                ? Mathf.Clamp(Mathf.Atan(wheelbase * yawRate / speed), -0.6f, 0.6f) : steer;
            steer = Mathf.SmoothDamp(steer, target, ref steerVel, 0.1f, float.PositiveInfinity, dt);

            var roll = Quaternion.Euler(spin * Mathf.Rad2Deg, 0, 0);
            var turn = Quaternion.Euler(0, steer * Mathf.Rad2Deg, 0) * roll;
            for (int i = 0; i < wheels.Length; i++)
            {
                var w = wheels[i];
                if (!w) continue;
                var p = rest[i];
                if (i < frontCount)
                {
                    // FL FR RL RR layout, one spring per side for the rear pair; slots may
                    // be unfilled, so index 1 belongs to the right side of the tractor.
                    int li = i <= 3 ? i : 2 + (i & 1);
                    p.y -= Mathf.Clamp(height[li], -0.1f, 0.1f);
                }
                w.localPosition = p;
                w.localRotation = i < 2 ? turn : roll;   // front tires steer
            }

            if (trailer && trailerLength > 0.5f) StepTrailer();
        }

        /// <summary>Trailer yaw from the hitch geometry: the axle is dragged
        /// behind the hitch at the trailer's length.</summary>
        private void StepTrailer()
        {
            var t = transform;
            var hitch = trailer.position;
            // The first frame after a reset lays the trailer straight behind.
            if (!trailerPlaced) { trailerAxle = hitch - t.forward * trailerLength; trailerPlaced = true; }

            var want = trailerAxle - hitch;
            // The drag is kept in the car's ground plane so slopes do not yaw the trailer.
            want -= Vector3.Project(want, t.up);
            if (want.sqrMagnitude < 1e-4f) want = -t.forward;   // directly behind
            want = want.normalized;
            trailerAxle = hitch + want * trailerLength;

            var local = trailer.parent.InverseTransformDirection(-want);
            // Yaw is clamped to ±80° so the trailer never folds onto the cab.
            float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -80f, 80f);
            trailer.localRotation = Quaternion.AngleAxis(yaw, Vector3.up) * trailerRest;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }
    }
}
