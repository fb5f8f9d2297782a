/*
 * Draws one car's visual effects from its physics state: skid marks with boost flames, tyre smoke,
 * sand and water splashes, collision sparks, crash bursts and damaged-engine smoke. FixedUpdate
 * keeps a smoothed body-frame acceleration. Each LateUpdate probes the ground under the wheels,
 * uses that acceleration to pick a smoke state, then runs the smoke, splash, skid, spark, crash
 * and damage-smoke updates in that order. Skid points, flames and sparks live in lists that are
 * rebuilt into three quad meshes every frame. Smoke and splashes are emitted by hand into
 * world-space particle systems. Collisions feed sparks and crash bursts through OnCollisionEnter.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DriftCity.Game
{
    /// <summary>
    /// Client car visual effects: tyre skid marks with flame trails, tyre smoke and sand/water
    /// splashes, collision sparks and crash bursts, and the smoke of a damaged engine.
    /// </summary>
    public sealed class CarEffects : MonoBehaviour
    {
        // --- skid marks ---
        const float SkidLife = 5f;
        /// <summary>Marks fade out over this share of their life.</summary>
        const float SkidFadeFrom = 0.7f;
        /// <summary>Segments shorter than so many metres merge into the preceding one.</summary>
        const float SkidStep = 0.5f;
        /// <summary>
        /// Skid points are lifted this many metres along the ground normal, so each strip sits just
        /// above the surface it was laid on.
        /// </summary>
        const float GroundLift = 0.03f;
        /// <summary>
        /// Cap on stored points per wheel, where the oldest is dropped first. It also caps the
        /// particle count of each puff system.
        /// </summary>
        const int SkidMaxPoints = 500;
        // --- flames ---
        const float FlameLength = 3f;
        /// <summary>Flame height per m/s of car speed.</summary>
        const float FlameHeightPerSpeed = 0.04f;
        /// <summary>
        /// Flame height lost per second. A flame laid at 25 m/s starts 1 m tall and reaches zero
        /// after 0.2 s, but its list entry stays until FlameLife runs out.
        /// </summary>
        const float FlameShrink = 5f;
        const float FlameLife = 2f;
        /// <summary>
        /// Cap on live flames, where the oldest is removed first.
        /// </summary>
        const int FlameMax = 400;
        // --- tyre smoke ---
        const float SmokeLife = 0.7f;

        /// <summary>
        /// Compared with 0.6 on every LateUpdate, so falling back below that value removes the
        /// engine smoke again.
        /// </summary>
        [Tooltip("Durability lost, 0..1: the engine smokes above 0.6 like the original.")]
        public float Damage01;
        /// <summary>
        /// Read only while the car reports Boosting. It selects lay mode 2 in LateUpdate.
        /// </summary>
        [Tooltip("The client's second boost state: double-width black marks instead of skid flames.")]
        public bool HeavyBoost;

        DriftCar car;
        Rigidbody body;
        /// <summary>
        /// Root-level holder created in Start. It has no parent, so the world-space quad vertices
        /// are not moved by the car's transform, and it needs its own Destroy in OnDestroy.
        /// </summary>
        GameObject fx;
        /// <summary>
        /// One point list per wheel index, oldest first. Only indices 2 and 3 ever receive points,
        /// but all four lists are aged and drawn.
        /// </summary>
        readonly List<SkidPoint>[] skids = { new List<SkidPoint>(), new List<SkidPoint>(), new List<SkidPoint>(), new List<SkidPoint>() };
        /// <summary>
        /// Per-wheel flag set when the wheel laid a point on the previous frame. If it is false,
        /// the next point starts a new, unconnected strip.
        /// </summary>
        readonly bool[] laying = new bool[4];
        readonly List<Flame> flames = new List<Flame>();
        readonly List<Spark> sparks = new List<Spark>();
        readonly List<Crash> crashes = new List<Crash>();
        QuadBatch skidMesh, flameMesh, sparkMesh;
        ParticleSystem smoke, sandSplash, waterSplash;
        /// <summary>
        /// Surface flags read by UpdateSplash. Start reuses an existing component or adds one.
        /// </summary>
        CarRoadState road;
        NifParticleEffect damageSmoke;
        /// <summary>
        /// Defaults that MeasureWheel overwrites when a wheel model has meshes.
        /// </summary>
        readonly float[] tyreWidth = { .22f, .22f, .22f, .22f };
        readonly float[] wheelRadius = { .33f, .33f, .33f, .33f };
        /// <summary>
        /// Probe results buffer. RaycastNonAlloc stores at most 8 hits, and any further hits are
        /// dropped.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[8];
        /// <summary>
        /// Collision contacts buffer. GetContacts fills at most 16 entries.
        /// </summary>
        readonly ContactPoint[] contacts = new ContactPoint[16];
        /// <summary>
        /// Per-frame probe results, written in LateUpdate and passed to UpdateSkids.
        /// </summary>
        readonly bool[] ground = new bool[4];
        readonly Vector3[] groundPoint = new Vector3[4], groundNormal = new Vector3[4];

        /// <summary>
        /// accel is the filtered local-space acceleration that FixedUpdate writes and SmokeState
        /// reads. lastCarPos yields each frame's car displacement.
        /// </summary>
        Vector3 prevVel, accel, lastCarPos;
        bool havePrevVel;
        /// <summary>
        /// Time until which FixedUpdate stops updating accel, set for 0.1 s by each collision.
        /// </summary>
        float ignoreAccelUntil;
        /// <summary>
        /// Emission clocks for smoke and splashes. Each reset to zero whenever its effect stops.
        /// </summary>
        float smokeAccum;
        bool smokeHadPrev;
        Vector3 smokePrevPos;
        float splashAccum;
        bool splashHadPrev;
        Vector3 splashPrevPos;

        /// <summary>
        /// Indexed by crash kind (0 head-on, 1 side, 2 block). Each value serves as both the
        /// burst's Lifetime and the age at which UpdateCrashes drops the entry.
        /// </summary>
        static readonly float[] CrashLife = { .5f, 2f, 5f };
        /// <summary>
        /// Kind names placed into the crash effect file name.
        /// </summary>
        static readonly string[] CrashKind = { "front", "side", "block" };
        /// <summary>
        /// Offset indices of the far end of both spark quads. These sag each frame in UpdateSparks.
        /// </summary>
        static readonly int[] TailCorners = { 2, 3, 6, 7 };

        void Start()
        {
            // Without a DriftCar, no wheels are measured, and the probes, smoke and splashes do
            // nothing.
            car = GetComponent<DriftCar>();
            body = GetComponent<Rigidbody>();
            fx = new GameObject(name + " effects");
            var skidTex = TextureLibrary.Get("effects/skidmark.dds", "effects");
            var flameTex = TextureLibrary.Get("effects/skidflame.dds", "effects");
            // Clamping stops samples at the texture edges from wrapping to the opposite side.
            if (flameTex)
                flameTex.wrapMode = TextureWrapMode.Clamp;
            var skidMat = EffectMaterials.Create(fx, skidTex, additive: false);
            // Queue 2501 draws the marks after the opaque geometry queues end at 2500, so they
            // land on top of the already drawn road.
            skidMat.renderQueue = 2501;
            skidMesh = new QuadBatch(fx, "Skid marks", skidMat);
            flameMesh = new QuadBatch(fx, "Skid flames", EffectMaterials.Create(fx, flameTex, additive: true));
            sparkMesh = new QuadBatch(fx, "Sparks", EffectMaterials.Create(fx,
                TextureLibrary.Get("effects/sparkle.dds", "effects"), additive: true, glow: true));
            smoke = CreatePuffs(fx, "Tyre smoke", TextureLibrary.Get("effects/tiresmoke.dds", "effects"),
                additive: false, endScale: 2.4f);
            sandSplash = CreatePuffs(fx, "Sand splash", TextureLibrary.Get("effects/sand.dds", "effects"),
                additive: false, endScale: 1.64f);
            waterSplash = CreatePuffs(fx, "Water splash", TextureLibrary.Get("effects/water_tm.dds", "effects"),
                additive: true, endScale: 2.5f);
            // Reuses an existing road state component or adds one.
            if (!TryGetComponent(out road))
                road = gameObject.AddComponent<CarRoadState>();
            if (car)
                for (int i = 0; i < 4; i++)
                    MeasureWheel(i, car.WheelVisuals[i]);
            // Seeded here so that the first LateUpdate sees zero car movement.
            lastCarPos = transform.position;
        }

        void OnDestroy()
        {
            // fx is not a child of the car, so it would outlive the car without this call.
            if (fx)
                Destroy(fx);
        }

        /// <summary>
        /// Tyre size from the wheel's render meshes: the tread width (X) and radius (Y).
        /// Wheels without a model keep the neutral defaults above.
        /// </summary>
        void MeasureWheel(int i, Transform w)
        {
            if (!w)
                return;
            // Accumulates one box in the car's local space over all meshes under the wheel. Since
            // the box is axis-aligned to the car, X is the tread width across the car and Y is the
            // wheel height.
            bool measured = false;
            Bounds bounds = new Bounds();
            var worldToLocal = transform.worldToLocalMatrix;
            foreach (var mf in w.GetComponentsInChildren<MeshFilter>())
            {
                if (!mf.sharedMesh)
                    continue;
                var local = mf.sharedMesh.bounds;
                // Maps mesh-local points straight into car-local space.
                var toWheel = worldToLocal * mf.transform.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c choose the min or max side on X, Y and Z, so the loop
                    // visits all 8 corners of the mesh's local box.
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    var point = toWheel.MultiplyPoint3x4(corner);
                    if (!measured)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        measured = true;
                    }
                    else
                        bounds.Encapsulate(point);
                }
            }
            // If no child has a mesh, the defaults are kept.
            if (!measured)
                return;
            // A wheel 0.66 m tall gives a radius of 0.33. A measured width of 0.5 is clamped to
            // 0.45.
            tyreWidth[i] = Mathf.Clamp(bounds.size.x, .12f, .45f);
            wheelRadius[i] = Mathf.Clamp(bounds.size.y * .5f, .2f, .6f);
        }

        static ParticleSystem CreatePuffs(GameObject root, string name, Texture tex, bool additive, float endScale)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the main module is set up. Emission and shape stay off,
            // so particles appear only from the Emit calls in EmitSmoke and EmitSplash.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            // World space keeps each puff where it was emitted instead of following fx.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = SkidMaxPoints;
            main.startSpeed = 0;
            main.gravityModifier = 0;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            // Alpha rises over the first 10 % of a particle's life, holds, and fades over the last
            // 30 %.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .1f), new GradientAlphaKey(1, .7f), new GradientAlphaKey(0, 1) });
            var color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = gradient;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size grows linearly from 1× to endScale× over each particle's life.
            size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, endScale));
            var ren = ps.GetComponent<ParticleSystemRenderer>();
            ren.renderMode = ParticleSystemRenderMode.Billboard;
            ren.sharedMaterial = EffectMaterials.Create(root, tex, additive);
            ren.shadowCastingMode = ShadowCastingMode.Off;
            ren.receiveShadows = false;
            ren.lightProbeUsage = LightProbeUsage.Off;
            ren.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // With emission disabled, playing adds nothing on its own.
            ps.Play(false);
            return ps;
        }

        void FixedUpdate()
        {
            if (!body)
                return;
            // Body-frame acceleration, low-pass filtered over 0.06 s; skipped briefly after a
            // collision so an impact does not trigger tyre smoke.
            var vel = body.linearVelocity;
            float dt = Time.fixedDeltaTime;
            // The first step only records a velocity. During the post-collision window accel keeps
            // its last value.
            if (havePrevVel && Time.time >= ignoreAccelUntil && dt > 0f)
            {
                // The difference is rotated into car axes, where X is lateral and Z is
                // longitudinal acceleration.
                var raw = transform.InverseTransformDirection((vel - prevVel) / dt);
                // Exponential smoothing independent of step size. At dt = 0.02 the factor is 1 −
                // e^(−0.333) ≈ 0.28 per step.
                accel = Vector3.Lerp(accel, raw, 1f - Mathf.Exp(-dt / 0.06f));
            }
            // prevVel keeps updating during the ignore window, so the first difference after it
            // does not contain the impact's velocity jump.
            prevVel = vel;
            havePrevVel = true;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            var pos = transform.position;
            // The car's displacement this frame, used to carry sparks and crash bursts along with
            // the car.
            var moved = pos - lastCarPos;
            lastCarPos = pos;
            bool boosting = car && car.Boosting;
            int grounded = 0;
            for (int i = 0; i < 4; i++)
            {
                ground[i] = Probe(i, out groundPoint[i], out groundNormal[i]);
                if (ground[i])
                    grounded++;
            }
            // Smoke requires at least two wheels on the ground and no boost.
            int smokeState = SmokeState(grounded >= 2 && !boosting, out float smokeInterval, out float latDrift);
            UpdateSmoke(dt, smokeState, smokeInterval, latDrift);
            UpdateSplash(dt);
            // Lay modes are 0 for none, 1 for a boost mark with flames, and 2 for a heavy
            // double-width mark.
            int layMode = boosting ? (HeavyBoost ? 2 : 1) : 0;
            // Marks are laid whenever smoke is active or the car is boosting.
            UpdateSkids(dt, smokeState != 0 || layMode != 0, layMode, ground, groundPoint, groundNormal);
            UpdateSparks(dt, moved);
            UpdateCrashes(dt, moved);
            UpdateDamageSmoke();
        }

        /// <summary>Ground probe under the wheel: the nearest hit within the wheel radius plus 0.5 m.</summary>
        bool Probe(int i, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            var wheelTf = car ? car.WheelVisuals[i] : null;
            if (!wheelTf)
                return false;
            var up = transform.up;
            float maxDist = wheelRadius[i] + .5f;
            // The ray starts 0.2 m above the wheel along the car's up axis and is made 0.2 m
            // longer. It therefore reaches wheelRadius + 0.5 below the wheel centre, for example
            // 0.83 m with a radius of 0.33.
            int n = Physics.RaycastNonAlloc(wheelTf.position + up * .2f, -up, hits, maxDist + .2f,
                ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool any = false;
            for (int h = 0; h < n; h++)
            {
                var rh = hits[h];
                // RaycastNonAlloc results are unsorted, so the nearest hit is found by hand.
                // Colliders belonging to the car itself are skipped.
                if (rh.collider.transform.IsChildOf(transform) || rh.distance >= best)
                    continue;
                best = rh.distance;
                point = rh.point;
                normal = rh.normal;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Tyre smoke trigger: lateral acceleration at or above <see cref="LateralSmokeAccel"/>
        /// lays the drift smoke (state 2), otherwise longitudinal acceleration at or above
        /// <see cref="LongSmokeAccel"/> lays the straight-line smoke (state 1).
        /// </summary>
        int SmokeState(bool allowed, out float interval, out float latDrift)
        {
            interval = 0;
            latDrift = 0;
            if (!allowed)
                return 0;
            // Lateral acceleration is tested first, so a drift wins over straight-line smoke. The
            // value is capped at LateralSmokeMax before the interval is derived.
            float lat = Mathf.Min(Mathf.Abs(accel.x), LateralSmokeMax);
            if (lat >= LateralSmokeAccel)
            {
                latDrift = lat;
                // At 18 m/s² the interval is 0.06 − 0.03 = 0.03 s. At the 30 m/s² cap it is 0.01
                // s.
                interval = 0.06f - lat / 600f;
                return 2;
            }
            float lon = Mathf.Min(Mathf.Abs(accel.z), LongSmokeMax);
            if (lon >= LongSmokeAccel)
            {
                // At 10 m/s² the interval is 0.10 s. At the 30 m/s² cap it is 0.02 s.
                interval = 0.14f - 0.004f * lon;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Per-wheel tyre smoke, emitted on an accumulated clock and spread along the path the
        /// car covered during the frame. While drifting only the wheels on one side emit.
        /// </summary>
        void UpdateSmoke(float dt, int state, float interval, float latDrift)
        {
            // Resetting the clock and the previous position means a new smoke burst never spreads
            // back along a stale path.
            if (state == 0 || !car || !smoke)
            {
                smokeHadPrev = false;
                smokeAccum = 0f;
                return;
            }
            smokeAccum += dt;
            var pos = transform.position;
            if (smokeHadPrev)
            {
                float moved = (smokePrevPos - pos).magnitude;
                if (moved > 1e-4f)
                {
                    // stepped counts emission steps per metre moved. Below 3, the interval is
                    // scaled by stepped/3, which gives at least three steps per metre. For
                    // example, accum 0.02, interval 0.03 and 0.5 m moved give stepped 1.33, so the
                    // interval drops to 0.0133.
                    float stepped = smokeAccum / interval / moved;
                    if (stepped < 3f)
                        interval /= 3f / stepped;
                }
            }
            // The 0.01 s floor and the 32-loop cap bound how many puffs a single frame can emit.
            interval = Mathf.Max(interval, .01f);
            // Points from the current position back to last frame's position. An empty vector
            // means no spreading.
            var framePath = smokeHadPrev ? smokePrevPos - pos : Vector3.zero;
            var push = SmokePush();
            float pathAt0 = smokeAccum;
            float pathCovered = 0f;
            for (int maxLoops = 0; smokeAccum > interval && maxLoops < 32; maxLoops++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var wheelTf = car.WheelVisuals[i];
                    if (!wheelTf)
                        continue;
                    bool even = (i & 1) == 0;
                    // Strictly above the drift threshold, even-index wheels skip when accel.x > 0
                    // and odd ones when accel.x < 0. At exactly the threshold, both sides still
                    // emit.
                    if (latDrift > LateralSmokeAccel && (even ? accel.x > 0 : accel.x < 0))
                        continue;
                    // Even indices are offset 0.2 m toward the car's −X side and odd ones toward
                    // +X, both 0.2 m down.
                    var at = wheelTf.position + transform.rotation * new Vector3(even ? -.2f : .2f, -.2f, 0f);
                    // The first loop emits at the current wheel position. Each later loop moves
                    // back along the frame path in proportion to the clock time it used.
                    if (pathAt0 > 0)
                        at += framePath * (pathCovered / pathAt0);
                    EmitSmoke(at, push);
                }
                pathCovered += interval;
                smokeAccum -= interval;
            }
            smokeHadPrev = true;
            smokePrevPos = pos;
        }

        /// <summary>
        /// Sideways push for smoke and splashes from the car's sideslip angle; none below 1 m/s
        /// of planar speed.
        /// </summary>
        Vector3 SmokePush()
        {
            if (!body)
                return Vector3.zero;
            var v = transform.InverseTransformDirection(body.linearVelocity);
            // Planar speed in the car's frame. Below 1 m/s the slip angle is not computed.
            float XZ = new Vector2(v.x, v.z).magnitude;
            if (XZ < 1f)
                return Vector3.zero;
            float sinSlip = Mathf.Clamp(v.x / XZ, -1f, 1f);
            float slip = Mathf.Asin(sinSlip);
            if (slip == 0f)
                return Vector3.zero;
            // Points against the lateral slide, with a forward part equal to the slip in radians.
            // For a local velocity of (3, 0, 4): sin 0.6, slip 0.644, push ≈ (−0.84, 0, 0.54) in
            // car space.
            return transform.rotation * new Vector3(sinSlip < 0 ? 1f : -1f, 0f, slip).normalized;
        }

        void EmitSmoke(Vector3 pos, Vector3 push)
        {
            pos += new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(0f, 0.1f), Random.Range(-0.1f, 0.1f));
            // The random direction is normalized before the push is added, so the speed before
            // halving is at most 2.
            var dir = new Vector3(Random.Range(-1f, 1f), Random.Range(.3f, .5f), Random.Range(-.5f, .5f)).normalized + push;
            var p = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = dir * .5f,
                startSize = 2 * Random.Range(.1f, .4f),
                startLifetime = SmokeLife,
                startColor = Color.white,
                rotation = Random.Range(-3f, 3f) * Mathf.Rad2Deg,
                angularVelocity = Random.Range(-1f, 1f) * Mathf.Rad2Deg
            };
            smoke.Emit(p, 1);
        }

        /// <summary>Sand or water splashes from every wheel above 5 m/s, denser with speed.</summary>
        void UpdateSplash(float dt)
        {
            // Sand takes precedence when both sand and water flags are set.
            int kind = !road ? 0 : road.Sand ? 1 : road.Water ? 2 : 0;
            float speed = car ? car.SpeedKmh / 3.6f : 0f;
            var ps = kind == 1 ? sandSplash : waterSplash;
            if (kind == 0 || speed < 5f || !ps)
            {
                splashHadPrev = false;
                splashAccum = 0f;
                return;
            }
            // At 10 m/s the interval is 0.017 s. The 0.003 s floor is reached from about 56.7 m/s.
            // Unlike smoke, there is no per-metre densification, and every wheel emits.
            float interval = Mathf.Max(.02f - speed * .0003f, .003f);
            splashAccum += dt;
            var pos = transform.position;
            var framePath = splashHadPrev ? splashPrevPos - pos : Vector3.zero;
            var push = SmokePush();
            float pathAt0 = splashAccum;
            float pathCovered = 0f;
            for (int maxLoops = 0; splashAccum > interval && maxLoops < 64; maxLoops++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var wheelTf = car.WheelVisuals[i];
                    if (!wheelTf)
                        continue;
                    var at = wheelTf.position + transform.rotation * new Vector3((i & 1) == 0 ? -.2f : .2f, -.2f, 0f);
                    if (pathAt0 > 0)
                        at += framePath * (pathCovered / pathAt0);
                    EmitSplash(ps, kind, at, push);
                }
                pathCovered += interval;
                splashAccum -= interval;
            }
            splashHadPrev = true;
            splashPrevPos = pos;
        }

        static void EmitSplash(ParticleSystem ps, int kind, Vector3 pos, Vector3 push)
        {
            bool sand = kind == 1;
            pos += new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(0f, 0.1f), Random.Range(-0.1f, 0.1f));
            // Water is aimed much steeper upward than sand and lives shorter (0.3 s against 0.4
            // s).
            var dir = new Vector3(Random.Range(-1f, 1f), sand ? Random.Range(.3f, .5f) : Random.Range(1f, 1.2f),
                Random.Range(-.5f, .5f)).normalized + push;
            var p = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = dir * .5f,
                startSize = 2 * (sand ? Random.Range(.2f, .8f) : Random.Range(.4f, .8f)),
                startLifetime = sand ? .4f : .3f,
                startColor = Color.white,
                rotation = Random.Range(-3f, 3f) * Mathf.Rad2Deg,
                angularVelocity = Random.Range(-1f, 1f) * Mathf.Rad2Deg
            };
            ps.Emit(p, 1);
        }

        void UpdateSkids(float dt, bool lay, int mode, bool[] ground, Vector3[] point, Vector3[] normal)
        {
            // 1. lay points on the rear wheels, one per wheel and frame
            for (int i = 2; i < 4; i++)
            {
                if (lay && ground[i])
                {
                    var c = point[i] + normal[i] * GroundLift;
                    // Heavy boost doubles the half width, for example 0.11 to 0.22 m.
                    float half = tyreWidth[i] * .5f * (mode == 2 ? 2f : 1f);
                    // Only a new unmerged segment of a normal boost mark spawns a flame.
                    if (AddSkidPoint(i, c, half, !laying[i], mode == 2, out var back) && mode == 1)
                        AddFlame(c, back);
                    laying[i] = true;
                }
                else
                    laying[i] = false;
            }
            // 2. age and rebuild the trails as strips: uv.x walks the arc length, v is 0..0.5
            //    for normal marks and 0.5..1 for heavy boost marks
            skidMesh.Clear();
            float fadeSpan = SkidLife * SkidFadeFrom;
            for (int i = 0; i < 4; i++)
            {
                var list = skids[i];
                for (int k = 0; k < list.Count; k++)
                {
                    var p = list[k];
                    p.Remaining -= dt;
                    // Alpha stays 1 until Remaining drops to fadeSpan (3.5 s), then falls
                    // linearly. At 1.75 s left it is 0.5.
                    p.Alpha = p.Remaining >= fadeSpan ? 1f : 1f - (fadeSpan - p.Remaining) / fadeSpan;
                }
                list.RemoveAll(p => p.Remaining <= 0f);
                for (int k = 1; k < list.Count; k++)
                {
                    var a = list[k - 1];
                    var b = list[k];
                    // An unconnected point begins a strip, so no quad bridges two separate strips.
                    if (b.Connected)
                        skidMesh.Quad(a.Left, b.Left, a.Right, b.Right, a.Uv0, b.Uv0, a.Uv1, b.Uv1, a.Alpha, b.Alpha, a.Alpha, b.Alpha);
                }
            }
            skidMesh.Apply();
            // 3. age and sink the flames
            flameMesh.Clear();
            for (int i = 0; i < flames.Count; i++)
            {
                var f = flames[i];
                f.Remaining -= dt;
                f.Height = Mathf.Max(0f, f.Height - FlameShrink * dt);
            }
            // Flames whose height has reached zero stay in the list until FlameLife ends, but are
            // not drawn.
            flames.RemoveAll(f => f.Remaining <= 0f);
            foreach (var f in flames)
            {
                if (f.Height <= 0f)
                    continue;
                // Flames lower than 1 m fade with their height.
                float a = Mathf.Min(f.Height, 1f);
                // Row picks one of four 0.25-high texture bands. v0 is the band's bottom and v1
                // sits just inside its top.
                float v0 = (f.Row + 1) * .25f, v1 = f.Row * .25f + .01f;
                // The top edge jitters by up to 0.1 m each frame, and independently at each end.
                var top0 = Vector3.up * (f.Height + Random.Range(-0.1f, 0.1f));
                var top1 = Vector3.up * (f.Height + Random.Range(-0.1f, 0.1f));
                flameMesh.Quad(f.P0, f.P1, f.P0 + top0, f.P1 + top1,
                    new Vector2(1, v0), new Vector2(0, v0), new Vector2(1, v1), new Vector2(0, v1), a, a, a, a);
            }
            flameMesh.Apply();
        }

        /// <returns>True if the point laid a new segment (a flame emitter at its left end).</returns>
        bool AddSkidPoint(int wheel, Vector3 c, float halfWidth, bool newStrip, bool heavy, out Vector3 back)
        {
            back = Vector3.zero;
            var list = skids[wheel];
            var last = list.Count > 0 ? list[list.Count - 1] : null;
            // Normal marks use the texture's v 0..0.5 band and heavy marks use 0.5..1.
            float v0 = heavy ? .5f : 0f, v1 = heavy ? 1f : .5f;
            var point = new SkidPoint { Center = c };
            // A strip continues only if the wheel kept laying and the previous point used the same
            // band. Switching between heavy and normal starts a new strip.
            if (!newStrip && last != null && last.Uv0.y == v0)
            {
                var axisRaw = c - last.Center;
                // The cross product of up with the planar travel direction gives the horizontal
                // perpendicular. Travel that is purely vertical or zero yields no width.
                var axis = Vector3.Cross(Vector3.up, new Vector3(axisRaw.x, 0, axisRaw.z));
                axis = axis.sqrMagnitude > 1e-10f ? axis.normalized : Vector3.zero; // ground-plane right
                float seg = axisRaw.magnitude;
                float total = seg + last.Total;
                point.Left = c - axis * halfWidth;
                point.Right = c + axis * halfWidth;
                // uv.x = total/(4*half), offset on odd wheels
                float u = total / (4f * halfWidth) + ((wheel & 1) != 0 ? .3f : 0f);
                point.Uv0 = new Vector2(u, v0);
                point.Uv1 = new Vector2(u, v1);
                point.SegLen = seg;
                point.Total = total;
                point.Connected = true;
                // If this segment and the previous one together are under 0.5 m (for example 0.2 +
                // 0.2), the new point replaces the previous one. It inherits that point's
                // Connected flag so a strip's start stays unconnected, and it lays no flame.
                if (seg + last.SegLen < SkidStep)
                {
                    // merging into the preceding segment: this point replaces the preceding one
                    point.SegLen = seg + last.SegLen;
                    point.Connected = last.Connected;
                    list[list.Count - 1] = point;
                    return false;
                }
                // Re-aims the previous point's edges along the new segment's direction.
                last.Left = last.Center - axis * halfWidth; // close the preceding segment forward
                last.Right = last.Center + axis * halfWidth;
            }
            else
            {
                // A strip start has zero width and u 0. Its Total stays 0 so the next point
                // measures arc length from here.
                point.Uv0 = new Vector2(0, v0);
                point.Uv1 = new Vector2(0, v1);
                point.Left = point.Right = c; // widened by the next point
            }
            list.Add(point);
            while (list.Count > SkidMaxPoints)
                list.RemoveAt(0);
            // A strip start, or a list left with one point, returns no flame direction.
            if (!point.Connected || list.Count < 2)
                return false;
            // Unit vector from the new point back to the previous one, along which AddFlame
            // stretches the flame.
            back = list[list.Count - 2].Center - c;
            back = back.sqrMagnitude > 1e-10f ? back.normalized : Vector3.zero;
            return true;
        }

        void AddFlame(Vector3 p0, Vector3 back)
        {
            float speed = car ? car.SpeedKmh / 3.6f : 0;
            // Speed sets the starting height, so 30 m/s gives 1.2 m. The flame reaches FlameLength
            // back along the mark.
            flames.Add(new Flame
            {
                P0 = p0,
                P1 = p0 + back * FlameLength,
                Remaining = FlameLife,
                Height = FlameHeightPerSpeed * speed,
                Row = Random.Range(0, 4)
            });
            while (flames.Count > FlameMax)
                flames.RemoveAt(0);
        }

        void OnCollisionEnter(Collision c)
        {
            // Freezes the acceleration filter for 0.1 s, even when crash effects are off.
            ignoreAccelUntil = Time.time + .1f;
            if (!CrashEffects)
                return;
            // Speed is truncated to whole m/s, then scaled to km/h and truncated again. 13.9 m/s
            // gives 13 and then 46. Anything under 1 m/s yields 0 and is ignored.
            int strength = (int)((int)c.relativeVelocity.magnitude * 3.6f);
            if (strength <= 0)
                return;
            var rb = c.rigidbody;
            // static or kinematic obstacles that are not cars count as a block
            bool block = !rb || rb.isKinematic
                && !rb.GetComponent<TrafficCar>() && !rb.GetComponent<DriftCity.Net.RemoteCar>()
                && !rb.GetComponent<DriftCar>();
            int contactCount = c.GetContacts(contacts);
            // Contacts within 1 mm of one already handled are skipped, so one touch spawns one
            // effect.
            var done = new List<Vector3>();
            for (int p = 0; p < contactCount; p++)
            {
                var cp = contacts[p];
                bool dup = false;
                foreach (var d in done)
                    if ((d - cp.point).sqrMagnitude < 1e-6f) { dup = true; break; }
                if (dup) continue;
                done.Add(cp.point);
                var pt = cp.point;
                // Effect height is held between 0.3 and 0.9 m above the car's origin.
                pt.y = transform.position.y + Mathf.Clamp(pt.y - transform.position.y, .3f, .9f);
                // Sparks need a strength of at least 50. Bursts appear for any strength.
                if (strength >= 50)
                    SpawnSpark(pt);
                int kind = block ? 2
                    : -Vector3.Dot(transform.forward, cp.normal) < .7f ? 1 : 0; // 0 head-on, 1 side
                SpawnCrash(kind, strength, pt);
            }
        }

        void SpawnCrash(int kind, int strength, Vector3 pt)
        {
            // An existing live burst of the same kind younger than 0.5 s suppresses the new one.
            foreach (var c in crashes)
                if (c.Kind == kind && c.Fx && c.Age < 0.5f) // at most one burst per kind every 0.5 s
                    return;
            // Strength below 100 gives level 1, 100 to 199 gives level 2, and 200 or more gives
            // level 3.
            int level = strength < 100 ? 1 : strength < 200 ? 2 : 3;
            // Bursts are parented to fx, not the car, and UpdateCrashes moves them by hand.
            var burst = NifParticleEffect.Spawn($@"effects\crash0{level}_{CrashKind[kind]}.nif",
                pt, transform.rotation, fx.transform);
            if (!burst)
                return;
            burst.Lifetime = CrashLife[kind];
            crashes.Add(new Crash { Fx = burst, Kind = kind });
        }

        void UpdateCrashes(float dt, Vector3 carDelta)
        {
            foreach (var c in crashes)
            {
                c.Age += dt;
                if (c.Fx)
                    c.Fx.transform.position += carDelta; // bursts ride along with the car
            }
            // Entries are dropped once their effect is gone or they outlive CrashLife for their
            // kind.
            crashes.RemoveAll(cr => !cr.Fx || cr.Age > CrashLife[cr.Kind]);
        }

        void SpawnSpark(Vector3 pt)
        {
            // Counts as reversing only when moving backward faster than 0.5 m/s.
            bool backward = body && Vector3.Dot(body.linearVelocity, transform.forward) < -.5f;
            var dir = new Vector3(Random.Range(-.05f, .11f),
                backward ? 1f : -1f,
                Random.Range(-.06f, .2f)) * 20f;
            // The swizzle turns the ±20 main component into the car's local Z. Sparks fly backward
            // when the car drives forward, and forward when it reverses, with small random side
            // and up parts.
            var s = new Spark { Life = .5f + Random.Range(0f, .4f), Pos = pt, Vel = transform.rotation * new Vector3(dir.x, dir.z, dir.y) };
            s.Remaining = s.Life;
            // The half width ends up between 0.04 and 0.11 m, and the streak length between 2 and
            // 2.8 m.
            float halfWidth = FlameHeightPerSpeed + Random.Range(0f, .07f);
            float length = 2f + Random.Range(0f, .8f);
            var along = s.Vel.normalized;
            var up = transform.up;
            var right = transform.right;
            // Two quads crossed along the velocity, one spanning the car's up axis and one its
            // right axis, both fixed at spawn time.
            s.Offsets[0] = -up * halfWidth;
            s.Offsets[1] = up * halfWidth;
            s.Offsets[2] = s.Offsets[0] + along * length;
            s.Offsets[3] = s.Offsets[1] + along * length;
            s.Offsets[4] = -right * halfWidth;
            s.Offsets[5] = right * halfWidth;
            s.Offsets[6] = s.Offsets[4] + along * length;
            s.Offsets[7] = s.Offsets[5] + along * length;
            sparks.Add(s);
            while (sparks.Count > 100)
                sparks.RemoveAt(0);
        }

        /// <summary>
        /// Sparks: two crossed quads streaking along their velocity, fading over the last 95 %
        /// of a random 0.5..0.9 s life and falling at 0.7 m/s².
        /// </summary>
        void UpdateSparks(float dt, Vector3 carDelta)
        {
            sparkMesh.Clear();
            foreach (var s in sparks)
            {
                s.Remaining -= dt;
                float hold = .95f * s.Life;
                // Alpha holds for the first 5 % of life, then falls linearly. With Life 0.6, hold
                // is 0.57, so at 0.3 s left alpha is about 0.53.
                s.Alpha = s.Remaining > hold ? 1f : Mathf.Max(0f, s.Remaining / hold);
                // Sparks first ride along with the car's movement, then fly on their own velocity.
                s.Pos += carDelta;
                s.Vel.y -= .7f * dt;
                s.Pos += s.Vel * dt;
                // The tail corners sink 1 m per second, tilting the streak down as it ages.
                foreach (int c in TailCorners)
                    s.Offsets[c].y -= dt;
            }
            sparks.RemoveAll(s => s.Remaining <= 0f);
            foreach (var s in sparks)
            {
                var o = s.Offsets;
                var p = s.Pos;
                float a = s.Alpha;
                sparkMesh.Quad(p + o[0], p + o[1], p + o[2], p + o[3],
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 0), new Vector2(1, 1), a, a, a, a);
                sparkMesh.Quad(p + o[4], p + o[5], p + o[6], p + o[7],
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 0), new Vector2(1, 1), a, a, a, a);
            }
            sparkMesh.Apply();
        }

        void UpdateDamageSmoke()
        {
            // The smoke is spawned when damage first exceeds 0.6 and destroyed when it drops back,
            // so there is at most one instance.
            bool heavy = Damage01 > 0.6f;
            if (heavy && !damageSmoke)
            {
                // Parented to the car, 0.38 m up and 1.5 m forward in car space. The local
                // position is set again in case Spawn places it differently.
                damageSmoke = NifParticleEffect.Spawn(@"effects\damage_smoke.nif",
                    transform.TransformPoint(new Vector3(0f, .38f, 1.5f)),
                    transform.rotation, transform);
                if (damageSmoke)
                    damageSmoke.transform.localPosition = new Vector3(0f, .38f, 1.5f);
            }
            else if (!heavy && damageSmoke)
            {
                Destroy(damageSmoke.gameObject);
                damageSmoke = null;
            }
        }

        /// <summary>
        /// Tuning for SmokeState in m/s². The two Max values cap the acceleration before it
        /// shortens the emission interval.
        /// </summary>
        [Header("Tyre smoke triggers (client constants, m/s^2)")]
        public float LateralSmokeAccel = 18f;
        public float LateralSmokeMax = 30f;
        public float LongSmokeAccel = 10f;
        public float LongSmokeMax = 30f;

        /// <summary>The local client renders sparks and crash bursts for the player's own car only.</summary>
        [Tooltip("The client draws sparks and crash bursts for the local player's car only.")]
        public bool CrashEffects = true;

        /// <summary>
        /// One point of a wheel's mark strip. SegLen is the length of the segment ending here, and
        /// Total is the arc length since the strip began.
        /// </summary>
        sealed class SkidPoint
        {
            public Vector3 Center, Left, Right;
            public Vector2 Uv0, Uv1;
            public float SegLen, Total;
            public bool Connected;
            public float Remaining = SkidLife;
            public float Alpha = 1f;

            public SkidPoint Copy() => (SkidPoint)MemberwiseClone();
        }

        /// <summary>
        /// A ground-level edge from P0 to P1, raised by Height when drawn.
        /// </summary>
        sealed class Flame
        {
            public Vector3 P0, P1;
            public float Remaining, Height;
            public int Row;
        }

        /// <summary>
        /// Offsets holds eight corner positions relative to Pos, four for each crossed quad.
        /// </summary>
        sealed class Spark
        {
            public float Life, Remaining;
            public Vector3 Pos, Vel;
            public float Alpha = 1f;
            public readonly Vector3[] Offsets = new Vector3[8];
        }

        /// <summary>
        /// Tracks one crash burst so it can be moved with the car and throttled per kind.
        /// </summary>
        sealed class Crash
        {
            public NifParticleEffect Fx;
            public int Kind;
            public float Age;
        }

        /// <summary>A dynamic mesh of vertex-coloured quads, rebuilt every frame.</summary>
        sealed class QuadBatch
        {
            readonly Mesh mesh;
            readonly List<Vector3> v = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<Color32> c = new List<Color32>();
            readonly List<int> t = new List<int>();

            public QuadBatch(GameObject root, string name, Material mat)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                mesh = OwnedAssets.Track(root, new Mesh { name = name });
                // Marks the mesh as dynamic, since its data is replaced every frame.
                mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var ren = go.AddComponent<MeshRenderer>();
                ren.sharedMaterial = mat;
                ren.shadowCastingMode = ShadowCastingMode.Off;
                ren.receiveShadows = false;
                ren.lightProbeUsage = LightProbeUsage.Off;
                ren.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }

            public void Clear()
            {
                v.Clear();
                uv.Clear();
                c.Clear();
                t.Clear();
            }

            public void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3,
                float a0, float a1, float a2, float a3)
            {
                int b = v.Count;
                v.Add(p0);
                v.Add(p1);
                v.Add(p2);
                v.Add(p3);
                uv.Add(u0);
                uv.Add(u1);
                uv.Add(u2);
                uv.Add(u3);
                c.Add(White(a0));
                c.Add(White(a1));
                c.Add(White(a2));
                c.Add(White(a3));
                // Two triangles share the p0–p3 diagonal, with p0 and p1 on one long edge and p2
                // and p3 on the opposite one.
                t.Add(b);
                t.Add(b + 3);
                t.Add(b + 2);
                t.Add(b);
                t.Add(b + 1);
                t.Add(b + 3);
            }

            /// <summary>
            /// Alpha is clamped to 0..1 and stored as a byte, so 0.5 becomes 128.
            /// </summary>
            static Color32 White(float a) => new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));

            public void Apply()
            {
                // The mesh is always cleared, so a frame with no quads leaves it empty.
                mesh.Clear();
                if (v.Count == 0)
                    return;
                mesh.SetVertices(v);
                mesh.SetUVs(0, uv);
                mesh.SetColors(c);
                // The final argument recalculates the mesh bounds for the new vertices.
                mesh.SetTriangles(t, 0, true);
            }
        }
    }
}
