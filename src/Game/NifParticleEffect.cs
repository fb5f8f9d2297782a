/*
 * Parses a NIF particle effect into per-system definitions and rebuilds each one as a Unity
 * ParticleSystem. Spawn calls Load, which goes through the static cache to Parse and ReadSystem,
 * then Build creates one child ParticleSystem per definition with built-in emission turned off.
 * Each frame Update calls Advance, which evaluates controller time, emits particles by hand
 * through Emit, swaps flipbook textures and re-aims world-space gravity. Parsed definitions are
 * static and shared by every instance loaded from the same normalized path; a load that fails
 * caches null, so the file is not parsed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using DriftCity.Core.Nif;
using UnityEngine;
using Rng = UnityEngine.Random;

namespace DriftCity.Game {
    /// <summary>
    /// Sits on the root GameObject of one spawned effect and owns the runtime state of its systems.
    /// </summary>
    public sealed class NifParticleEffect : MonoBehaviour {
        /// <summary>
        /// Compared with the time accumulated by Advance; zero or a negative value keeps the effect
        /// alive.
        /// </summary>
        public float Lifetime;
        /// <summary>
        /// Values read from one NiParticleSystem and its modifiers and controllers; angles are in
        /// radians, and NIF axes are converted to Unity's in Emit or by DriftCityData.ToUnity.
        /// </summary>
        sealed class SystemDef {
            public string Name;
            public Vector3 EmitterPos;
            public Quaternion EmitterRot = Quaternion.identity;
            public float EmitterScale = 1;
            public bool WorldSpace;
            /// <summary>
            /// In Emit, Speed, Life and Radius vary over value ± Var/2, while Decl and Planar vary
            /// over value ± Var through Sym.
            /// </summary>
            public float Speed, SpeedVar, Decl, DeclVar, Planar, PlanarVar, Radius, RadiusVar, Life, LifeVar;
            /// <summary>
            /// 0 box, 1 sphere, 2 cylinder, as set in ReadSystem and branched on in Emit.
            /// </summary>
            public int Shape;
            /// <summary>
            /// Box stores its x, y and z sizes in NIF axes; sphere stores its radius in x; cylinder
            /// stores its radius in x and its height in y.
            /// </summary>
            public Vector3 ShapeSize;
            public float BirthRate;
            public float CtlrStart, CtlrStop;
            /// <summary>
            /// Bits 1–2 of the controller flags; CtlrTime treats 0 as loop, 1 as ping-pong and
            /// anything else as clamp.
            /// </summary>
            public int CtlrCycle;
            /// <summary>
            /// Key times and values of the emitter on/off track; null or empty means always on.
            /// </summary>
            public float[] EmitKeyTimes;
            public bool[] EmitKeyOn;
            /// <summary>
            /// Seconds of particle age, since GrowFadeCurve divides age in seconds by them.
            /// </summary>
            public float Grow, Fade;
            /* Generation whose particles get the grow / fade. */
            public int GrowGen, FadeGen = -1;
            public Gradient Colors;
            public float RotSpeed, RotSpeedVar, RotAngle, RotAngleVar;
            public Vector3 Gravity;
            /// <summary>
            /// Accumulated scale of the system's node chain; it scales particle radius, speed,
            /// gravity and the spawn child's size and speed.
            /// </summary>
            public float Scale = 1;
            public Color InitialColor = Color.white;
            public bool RotRandomSign;
            public bool SpawnOnDeath;
            public int SpawnMin, SpawnMax;
            /// <summary>
            /// SpawnPct becomes the burst probability and SpawnDirChaos multiplies the spawn
            /// child's start speed.
            /// </summary>
            public float SpawnPct, SpawnDirChaos, SpawnLife, SpawnLifeVar;
            public string Texture;
            /// <summary>
            /// Texture file names of the flipbook; FlipIndex picks one of them for each key in
            /// FlipTimes.
            /// </summary>
            public string[] FlipFrames;
            public float[] FlipTimes;     /* NiFloatData key times (flipbook animation) */
            public int[] FlipIndex;       /* frame indices per key                     */
            public float FlipStart, FlipStop;
            public int FlipCycle;
            public bool Additive, Glow;
        }
        /// <summary>
        /// Dir is the directory of the NIF file and is passed to TextureLibrary to resolve texture
        /// names.
        /// </summary>
        sealed class EffectDef { public string Dir; public readonly List<SystemDef> Systems = new List<SystemDef>(); }
        /// <summary>
        /// Runtime state of one system: Accum carries fractional births between steps, and Frame
        /// starts at -1 so the first flipbook frame is always applied.
        /// </summary>
        sealed class Live {
            public SystemDef Def;
            public ParticleSystem Ps;
            public ParticleSystem Child;
            public Material Mat;
            public Texture2D[] Frames;
            public float Accum;
            public int Frame = -1;
        }
        /// <summary>
        /// Case-insensitive and keyed by NayaPack.NormalizePath, so differently written paths to
        /// one file share an entry.
        /// </summary>
        static readonly Dictionary<string, EffectDef> cache = new Dictionary<string, EffectDef>(StringComparer.OrdinalIgnoreCase);
        readonly List<Live> live = new List<Live>();
        EffectDef def;

        /// <summary>Build a parsed NIF particle effect under a root. A positive
        /// Lifetime destroys it once that time has passed.</summary>
        public static NifParticleEffect Spawn(string path, Vector3 position, Quaternion rotation, Transform parent = null) {
            // Returns null, and creates no GameObject, when the file could not be parsed or none
            // of its systems had a usable emitter.
            var def = Load(path);
            if (def == null || def.Systems.Count == 0) return null;
            var go = new GameObject(Path.GetFileName(path));
            // The parent is attached without keeping world pose, and the world pose is then set,
            // so position and rotation are world-space values either way.
            if (parent) go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(position, rotation);
            var fx = go.AddComponent<NifParticleEffect>();
            fx.Build(def);
            return fx;
        }

        /// <summary>
        /// Each system gets its own child GameObject at the root's origin, so emitter poses
        /// measured from the NIF root map directly onto it.
        /// </summary>
        void Build(EffectDef d) {
            def = d;
            foreach (var s in d.Systems) {
                var go = new GameObject(s.Name);
                go.transform.SetParent(transform, false);
                var ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared first so the configuration below starts from an empty,
                // non-playing system.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var li = new Live { Def = s, Ps = ps };
                li.Frames = LoadFrames(s, d.Dir);
                // The first flipbook frame is used when there is one, otherwise the base texture.
                var tex = li.Frames != null && li.Frames.Length > 0 ? li.Frames[0] : TextureLibrary.Get(s.Texture, d.Dir);
                // One material per system, shared with its spawn child; Advance swaps its
                // mainTexture for flipbooks.
                li.Mat = EffectMaterials.Create(gameObject, tex, s.Additive, s.Glow);
                Configure(ps, s, li.Mat, 0);
                var em = ps.emission; em.enabled = false; /* emission is scheduled by Advance */
                // The child exists only when ReadSystem resolved a spawn modifier, which otherwise
                // clears SpawnOnDeath.
                if (s.SpawnOnDeath && s.SpawnMax > 0) li.Child = AddSpawnChild(ps, s, li.Mat);
                // Only this system is started; the spawn child fires through the parent's death
                // sub-emitter.
                ps.Play(false);
                live.Add(li);
            }
        }

        /// <summary>Shared particle system setup: white start color, no built-in shape,
        /// the color gradient and grow/fade curve over the lifetime, gravity as a local
        /// force, and a billboard renderer without shadows or probes.</summary>
        static void Configure(ParticleSystem ps, SystemDef s, Material mat, int generation) {
            // generation is 0 for the main system and 1 for the spawn child, and it picks which
            // grow/fade settings apply.
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            // Emit sets the velocity and color of each particle, so these defaults only matter for
            // the spawn child, whose speed AddSpawnChild overrides.
            main.startSpeed = 0;
            main.startColor = Color.white;
            main.gravityModifier = 0;
            // Each system holds at most 1000 live particles.
            main.maxParticles = 1000;
            main.simulationSpace = s.WorldSpace ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // Disabled because Emit supplies each particle's position itself.
            var shape = ps.shape; shape.enabled = false;
            if (s.Colors != null) { var col = ps.colorOverLifetime; col.enabled = true; col.color = new ParticleSystem.MinMaxGradient(s.Colors); }
            var curve = GrowFadeCurve(s, generation);
            if (curve != null) { var sz = ps.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, curve); }
            if (s.Gravity.sqrMagnitude > 0f) {
                // Local force here; for world-space systems Advance rewrites it in world space
                // each step.
                var f = ps.forceOverLifetime; f.enabled = true; f.space = ParticleSystemSimulationSpace.Local;
                f.x = s.Gravity.x; f.y = s.Gravity.y; f.z = s.Gravity.z;
            }
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>A non-looping child system that bursts when a parent particle dies,
        /// as NiPSysSpawnModifier births spawn particles from a dying parent. It emits
        /// from a small sphere centred on the dying particle.</summary>
        static ParticleSystem AddSpawnChild(ParticleSystem parent, SystemDef s, Material mat) {
            // Child of the parent system, so it is destroyed along with it.
            var go = new GameObject(parent.name + " spawn");
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Configure(ps, s, mat, 1);
            var main = ps.main;
            main.loop = false;
            // SpawnLife ± half of SpawnLifeVar with small floors; e.g. life 1 and var 0.4 give 0.8
            // to 1.2 seconds.
            main.startLifetime = new ParticleSystem.MinMaxCurve(Mathf.Max(0.02f, s.SpawnLife - s.SpawnLifeVar * .5f),
                Mathf.Max(0.03f, s.SpawnLife + s.SpawnLifeVar * .5f));
            // Diameter from the parent's base radius, with no radius variance.
            main.startSize = 2f * s.Radius * s.Scale;
            main.startSpeed = Mathf.Abs(s.Speed) * s.Scale * s.SpawnDirChaos;
            // MainModule.startRotation takes radians, unlike the degrees given to EmitParams in
            // Emit.
            main.startRotation = new ParticleSystem.MinMaxCurve(s.RotAngle - s.RotAngleVar, s.RotAngle + s.RotAngleVar);
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0;
            // A single burst at time 0 of SpawnMin to SpawnMax particles, each count at least 1;
            // the system does not loop, so each death produces one burst.
            var burst = new ParticleSystem.Burst(0, (short)Mathf.Max(1, s.SpawnMin), (short)Mathf.Max(1, s.SpawnMax)) {
                probability = Mathf.Clamp01(s.SpawnPct),
            };
            em.SetBursts(new[] { burst });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The sphere shape gives each spawned particle a random outward direction for
            // startSpeed, and the tiny radius keeps it at the dying particle's position.
            shape.radius = 0.01f;
            var iv = ps.inheritVelocity;
            // Each spawned particle also takes on the dying particle's full velocity at birth.
            iv.enabled = true; iv.mode = ParticleSystemInheritVelocityMode.Initial; iv.curve = 1;
            if (s.RotSpeed != 0f || s.RotSpeedVar != 0f) {
                var rot = ps.rotationOverLifetime; rot.enabled = true;
                // rotationOverLifetime is in radians per second, so RotSpeed is used unconverted.
                rot.z = new ParticleSystem.MinMaxCurve(s.RotSpeed - s.RotSpeedVar, s.RotSpeed + s.RotSpeedVar);
            }
            var sub = parent.subEmitters;
            sub.enabled = true;
            // InheritNothing keeps the dying particle's color, size and rotation out of the
            // spawned particles.
            sub.AddSubEmitter(ps, ParticleSystemSubEmitterType.Death, ParticleSystemSubEmitterProperties.InheritNothing);
            return ps;
        }

        /// <summary>One curve for the whole lifetime: grow in [0, grow], hold, fade over
        /// the final window, both normalised to the system's own life.</summary>
        static AnimationCurve GrowFadeCurve(SystemDef s, int generation) {
            // Worked example: with Life 2, LifeVar 0, Grow 0.5 and Fade 0.5, l is 2; the key at f
            // 0.125 (t 0.25) is 0.5, f 0.5 (t 1) is 1, and f 1 (t 2) is 0.
            float grow = s.GrowGen == generation ? s.Grow : 0f;
            float fade = s.FadeGen == generation ? s.Fade : 0f;
            // Returns null when neither effect applies to this generation, which leaves the size
            // module disabled.
            if (grow <= 0f && fade <= 0f) return null;
            float life = generation == 0 ? s.Life : s.SpawnLife;
            float lifeVar = generation == 0 ? s.LifeVar : s.SpawnLifeVar;
            // Uses the same lifetime bounds as the particles, and the curve is scaled to their
            // mean l because Unity evaluates it against normalized age.
            float lo = Mathf.Max(0.02f, life - lifeVar * .5f);
            float hi = Mathf.Max(lo, life + lifeVar * .5f);
            float l = (lo + hi) * .5f, seg = 8;
            var keys = new Keyframe[9];
            for (int i = 0; i < keys.Length; i++) {
                float f = i / seg, t = f * l;
                float a = grow > 0f ? Mathf.Clamp01(t / grow) : 1f;
                float b = fade > 0f ? Mathf.Clamp01((l - t) / fade) : 1f;
                keys[i] = new Keyframe(f, a * b);
            }
            var curve = new AnimationCurve(keys);
            // Tangents are smoothed with weight 0 so the nine samples blend without sharp corners.
            for (int i = 0; i < keys.Length; i++) curve.SmoothTangents(i, 0f);
            return curve;
        }

        static Texture2D[] LoadFrames(SystemDef s, string dir) {
            // Returns null when there is no flipbook; Advance skips any entry that is not a valid
            // texture.
            if (s.FlipFrames == null || s.FlipFrames.Length == 0) return null;
            var frames = new Texture2D[s.FlipFrames.Length];
            for (int i = 0; i < frames.Length; i++) frames[i] = TextureLibrary.Get(s.FlipFrames[i], dir);
            return frames;
        }

        void Update() { Advance(Time.deltaTime); }

        /// <summary>The union of the systems' controller / flip-controller times.</summary>
        public Vector2 KeyRange {
            get {
                // Returns zero when there are no systems; hi starts at 0, so a range with only
                // negative times ends at 0.
                float lo = float.MaxValue, hi = 0;
                if (def != null) foreach (var s in def.Systems) {
                    lo = Mathf.Min(lo, s.CtlrStart); hi = Mathf.Max(hi, s.CtlrStop);
                    if (s.FlipFrames != null) { lo = Mathf.Min(lo, s.FlipStart); hi = Mathf.Max(hi, s.FlipStop); }
                }
                return lo == float.MaxValue ? Vector2.zero : new Vector2(lo, hi);
            }
        }
        /// <summary>
        /// Seconds accumulated by Advance since Build; every system reads the same clock.
        /// </summary>
        float time;

        /// <summary>Animation driver: steps the emitter controllers, flipbooks and
        /// gravity. Normally advanced by Update(); a harness can call it directly to
        /// observe different points of the authored keyframes.</summary>
        public void Advance(float dt) {
            time += dt;
            foreach (var li in live) {
                if (!li.Ps) continue;
                var s = li.Def;
                // The controller's start, stop and cycle map effect time into key time.
                float ct = CtlrTime(time, s.CtlrStart, s.CtlrStop, s.CtlrCycle);
                if (s.BirthRate > 0f && EmitterOn(s, ct)) {
                    // Worked example: BirthRate 30 and dt 0.05 add 1.5, so one particle is emitted
                    // and 0.5 is kept for the next step.
                    li.Accum += s.BirthRate * dt;
                    // At most 100 births happen per step; whole births beyond that are dropped
                    // rather than carried over.
                    int n = Mathf.Min(100, (int)li.Accum);
                    li.Accum -= (int)li.Accum;
                    for (int i = 0; i < n; i++) Emit(li);
                }
                if (li.Frames != null && li.Frames.Length > 0 && s.FlipTimes != null && s.FlipTimes.Length > 0) {
                    float ft = CtlrTime(time, s.FlipStart, s.FlipStop, s.FlipCycle);
                    int k = 0;
                    // Picks the last key at or before ft, or key 0 when all keys lie after it.
                    for (int i = 0; i < s.FlipTimes.Length; i++) if (s.FlipTimes[i] <= ft) k = i;
                    int fi = Mathf.Clamp(s.FlipIndex[k], 0, li.Frames.Length - 1);
                    // The material is touched only when the frame index changes.
                    if (fi != li.Frame && li.Frames[fi]) { li.Frame = fi; li.Mat.mainTexture = li.Frames[fi]; }
                }
                if (s.WorldSpace && s.Gravity.sqrMagnitude > 0f) {
                    /* World-space systems: rewrite the gravity force in world space
                     * following the effect's current orientation. */
                    var wg = transform.TransformDirection(s.Gravity);
                    SetWorldForce(li.Ps, wg);
                    SetWorldForce(li.Child, wg);
                }
            }
            // Checked after this step's systems have been advanced.
            if (Lifetime > 0 && time >= Lifetime) Destroy(gameObject);
        }

        static void SetWorldForce(ParticleSystem ps, Vector3 g) {
            if (!ps) return;
            var f = ps.forceOverLifetime;
            f.space = ParticleSystemSimulationSpace.World;
            f.x = g.x; f.y = g.y; f.z = g.z;
        }

        /// <summary>
        /// Worked example with start 0 and stop 2 at t 5: loop gives 1, ping-pong gives 1 (going
        /// back down) and clamp gives 2; zero or negative length returns start.
        /// </summary>
        static float CtlrTime(float t, float start, float stop, int cycle) {
            float len = stop - start;
            if (len <= 0f) return start;
            switch (cycle) {
                case 0:  return start + Mathf.Repeat(t, len);       /* loop           */
                case 1:  return start + Mathf.PingPong(t, len);     /* reverse        */
                default: return Mathf.Min(start + t, stop);         /* clamp          */
            }
        }

        /// <summary>Emitter birth-rate bool controller: value is the last key at or
        /// before t.</summary>
        static bool EmitterOn(SystemDef s, float t) {
            if (s.EmitKeyTimes == null || s.EmitKeyTimes.Length == 0) return true;
            // Before the first key the value is the first key's value; ReadBoolKeys makes both
            // arrays the same length.
            bool v = s.EmitKeyOn[0];
            for (int i = 0; i < s.EmitKeyTimes.Length; i++) if (s.EmitKeyTimes[i] <= t) v = s.EmitKeyOn[i];
            return v;
        }

        /// <summary>
        /// Uniform in [-1, 1].
        /// </summary>
        static float Sym() { return Rng.value * 2f - 1f; }

        void Emit(Live l) {
            var s = l.Def;
            // Particles whose sampled life or radius is too small are skipped, not clamped.
            float life = s.Life + s.LifeVar * (Rng.value - .5f);
            if (life <= .01f) return;
            float radius = (s.Radius + s.RadiusVar * (Rng.value - .5f)) * s.Scale;
            if (radius <= 0f) return;
            // Spherical direction in NIF's Z-up frame: decl is the angle from +Z and plan the
            // angle around Z, so decl 0 gives straight up.
            float decl = s.Decl + s.DeclVar * Sym(), plan = s.Planar + s.PlanarVar * Sym();
            float sd = Mathf.Sin(decl);
            var dir3 = new Vector3(Mathf.Cos(plan) * sd, Mathf.Sin(plan) * sd, Mathf.Cos(decl)); /* Z-up */
            // Swapping y and z maps Z-up to Unity Y-up before the emitter's rotation is applied.
            var local = s.EmitterRot * new Vector3(dir3.x, dir3.z, dir3.y); /* to Unity Y-up */
            float speed = (s.Speed + s.SpeedVar * (Rng.value - .5f)) * s.Scale;
            Vector3 pos;
            switch (s.Shape) {
                case 1: /* sphere */
                    pos = Rng.insideUnitSphere * s.ShapeSize.x; break;
                case 2: { /* cylinder (circle on the emitting plane, Z up) */
                    var c = Rng.insideUnitCircle * s.ShapeSize.x;
                    pos = new Vector3(c.x, s.ShapeSize.y * (Rng.value - .5f), c.y); break;
                }
                default: /* box: size is x/y/z extents along the emitter frame axes */
                    // The y and z extents are swapped in the same way as the direction.
                    pos = new Vector3(s.ShapeSize.x * (Rng.value - .5f), s.ShapeSize.z * (Rng.value - .5f), s.ShapeSize.y * (Rng.value - .5f)); break;
            }
            // Places the sampled point in the emitter's pose relative to the NIF root, which is
            // the system GameObject's origin.
            pos = s.EmitterPos + s.EmitterRot * (pos * s.EmitterScale);
            var vel = local * speed;
            // World-space systems simulate in world coordinates, so position and velocity go
            // through the effect root's transform.
            if (s.WorldSpace) { pos = transform.TransformPoint(pos); vel = transform.TransformDirection(vel); }
            // EmitParams take degrees, hence the Rad2Deg conversions here and for rotation.
            float zrot = (s.RotSpeed + s.RotSpeedVar * Sym()) * Mathf.Rad2Deg;
            if (s.RotRandomSign && Rng.value < .5f) zrot = -zrot;
            var ep = new ParticleSystem.EmitParams {
                position = pos, velocity = vel, startSize = 2f * radius, startLifetime = life,
                startColor = s.InitialColor,
                rotation = (s.RotAngle + s.RotAngleVar * Sym()) * Mathf.Rad2Deg, angularVelocity = zrot,
            };
            l.Ps.Emit(ep, 1);
        }

        static EffectDef Load(string path) {
            // Exceptions are logged and the null result is cached like a file that does not exist.
            string key = NayaPack.NormalizePath(path);
            if (cache.TryGetValue(key, out var cached)) return cached;
            EffectDef def = null;
            try { def = Parse(key); }
            catch (Exception e) { Debug.LogWarning(key + ": particle effect not loaded (" + e.Message + ")"); }
            cache[key] = def;
            return def;
        }

        static EffectDef Parse(string path) {
            var files = DriftCityData.Files;
            if (files == null || !files.Exists(path)) return null;
            var data = files.Read(path);
            var rd = new NifReader(data);
            // Header fields are read in file order: a text line, version, one byte, user version,
            // then a bounded block count.
            rd.Line();
            rd.Version = rd.U32();
            rd.U8();
            rd.UserVersion = rd.U32();
            uint blockCount = rd.Count(1048576u);
            // For user version 3 or above, one u32 and three byte strings with length prefixes are
            // skipped.
            if (rd.UserVersion >= 3) { rd.U32(); for (int i = 0; i < 3; i++) rd.Skip(rd.U8()); }
            int typeCount = rd.U16();
            var typeNames = new string[typeCount];
            for (int i = 0; i < typeCount; i++) typeNames[i] = rd.Str();
            // One type reference per block; its top bit is masked off before it indexes typeNames.
            var refs = rd.U16s((int)blockCount);
            // Skips a u32 count of 4-byte entries.
            rd.Skip((int)rd.U32() * 4);
            var blocks = new NiObject[blockCount];
            var offsets = new int[blockCount];
            for (int i = 0; i < blockCount; i++) {
                string typeName = typeNames[refs[i] & 32767];
                var blk = NifTypes.Create(typeName);
                // Parsing stops at the first unknown type or failed read. Later blocks stay null,
                // and Block returns null for them.
                if (blk == null) break;
                blk.Index = i;
                blk.TypeName = typeName;
                // Start offsets let ReadSystem read raw fields again with a new reader positioned
                // at a block.
                offsets[i] = rd.Pos;
                try { blk.Read(rd); } catch { break; }
                blocks[i] = blk;
            }
            // Maps each child index to the NiNode that lists it; if two nodes list one child, the
            // later node wins.
            var parent = new Dictionary<int, int>();
            for (int i = 0; i < blockCount; i++) if (blocks[i] is NiNode nd) foreach (int c in nd.Children) if (c >= 0 && c < blockCount) parent[c] = i;

            var def = new EffectDef { Dir = Path.GetDirectoryName(path) };
            // Systems without an emitter come back null and are left out.
            for (int i = 0; i < blockCount; i++) if (blocks[i] is NiParticleSystem ps) {
                var sys = ReadSystem(data, blocks, offsets, parent, ps);
                if (sys != null) def.Systems.Add(sys);
            }
            return def;
        }

        static SystemDef ReadSystem(byte[] data, NiObject[] blocks, int[] offsets, Dictionary<int, int> parent, NiParticleSystem psys) {
            // Block returns null for an index out of range, for an unparsed block or for the wrong
            // type.
            T Block<T>(int i) where T : NiObject { return i >= 0 && i < blocks.Length ? blocks[i] as T : null; }
            NifReader Mod(int i) { return new NifReader(data) { Pos = offsets[i] }; }
            // Skips the leading fields shared by every modifier so each branch can read its own
            // data.
            void SkipModifierBase(NifReader r) { r.Str(); r.U32(); r.Ref(); r.Bool(); }

            var s = new SystemDef { Name = string.IsNullOrEmpty(psys.Name) ? "Particles" : psys.Name, WorldSpace = psys.WorldSpace };
            Vector3 wp; Quaternion wr;
            WorldOf(blocks, parent, psys.Index, out wp, out wr, out s.Scale);
            bool hasEmitter = false;
            int spawnIdx = -1;
            // Modifiers are read in list order; a later modifier of the same kind overwrites
            // earlier values, except gravity, which adds up.
            foreach (int m in psys.Modifiers) {
                var mod = Block<NiPSysModifier>(m);
                if (mod == null) continue;
                var rd = Mod(m);
                SkipModifierBase(rd);
                // Mesh emitters are left out, so a system whose only emitter is a mesh emitter is
                // dropped.
                if (mod is NiPSysVolumeEmitter && !(mod is NiPSysMeshEmitter)) {
                    s.Speed = rd.F32(); s.SpeedVar = rd.F32(); s.Decl = rd.F32(); s.DeclVar = rd.F32();
                    s.Planar = rd.F32(); s.PlanarVar = rd.F32();
                    var c = rd.C4(); s.InitialColor = new Color(c.R, c.G, c.B, c.A);
                    s.Radius = rd.F32(); s.RadiusVar = rd.F32(); s.Life = rd.F32(); s.LifeVar = rd.F32();
                    int emitterNode = rd.Ref();
                    if (mod is NiPSysBoxEmitter) { s.Shape = 0; s.ShapeSize = new Vector3(rd.F32(), rd.F32(), rd.F32()); }
                    else if (mod is NiPSysSphereEmitter) { s.Shape = 1; s.ShapeSize = new Vector3(rd.F32(), 0, 0); }
                    else { s.Shape = 2; s.ShapeSize = new Vector3(rd.F32(), rd.F32(), 0); }
                    // Emitter pose comes from the referenced node, or from the system itself when
                    // the reference is negative.
                    WorldOf(blocks, parent, emitterNode >= 0 ? emitterNode : psys.Index, out s.EmitterPos, out s.EmitterRot, out s.EmitterScale);
                    hasEmitter = true;
                } else if (mod is NiPSysGrowFadeModifier) {
                    s.Grow = rd.F32(); s.GrowGen = rd.U16(); s.Fade = rd.F32(); s.FadeGen = rd.U16();
                } else if (mod is NiPSysAgeDeathModifier) {
                    /* Spawn flag, then the referenced NiPSysSpawnModifier. */
                    s.SpawnOnDeath = rd.Bool(); spawnIdx = rd.Ref();
                } else if (mod is NiPSysRotationModifier) {
                    s.RotSpeed = rd.F32(); s.RotSpeedVar = rd.F32(); s.RotAngle = rd.F32(); s.RotAngleVar = rd.F32();
                    s.RotRandomSign = rd.Bool();
                } else if (mod is NiPSysGravityModifier) {
                    int gravityObj = rd.Ref();
                    // The decay value is read only to reach the strength.
                    var axis = rd.V3(); rd.F32(); /* decay */ float strength = rd.F32();
                    Quaternion gr; Vector3 ignoredPos; float ignoredScale;
                    WorldOf(blocks, parent, gravityObj >= 0 ? gravityObj : psys.Index, out ignoredPos, out gr, out ignoredScale);
                    // The axis is rotated by its node's rotation and normalized, then scaled by
                    // strength and system scale; a zero axis adds no force.
                    s.Gravity += (gr * DriftCityData.ToUnity(axis)).normalized * strength * s.Scale;
                } else if (mod is NiPSysColorModifier) {
                    int colData = rd.Ref();
                    if (Block<NiColorData>(colData) != null) s.Colors = ReadColorKeys(Mod(colData));
                }
            }
            if (!hasEmitter) return null;

            // Spawn-on-death stays on only if the reference resolves to a spawn modifier.
            if (s.SpawnOnDeath && Block<NiPSysSpawnModifier>(spawnIdx) is NiPSysSpawnModifier) {
                var rd = Mod(spawnIdx);
                SkipModifierBase(rd);
                rd.U16(); /* num_spawn_generations */
                s.SpawnPct = rd.F32(); s.SpawnMin = rd.U16(); s.SpawnMax = rd.U16();
                rd.F32(); /* speed_chaos */
                s.SpawnDirChaos = rd.F32();
                s.SpawnLife = rd.F32(); s.SpawnLifeVar = rd.F32();
            } else s.SpawnOnDeath = false;
            // Only the first emitter controller targeting this system is used.
            for (int i = 0; i < blocks.Length; i++) if (blocks[i] is NiPSysEmitterCtlr c && c.Target == psys.Index) {
                s.CtlrStart = c.StartTime; s.CtlrStop = c.StopTime; s.CtlrCycle = (c.Flags >> 1) & 3;
                var interp = Block<NiFloatInterpolator>(c.Interpolator);
                // The interpolator's constant is replaced by the value of the first key when key
                // data exists (count, key type, time, value).
                s.BirthRate = interp != null ? interp.Value : 0;
                if (interp != null && Block<NiFloatData>(interp.Data) != null) {
                    var dr = Mod(interp.Data);
                    if (dr.U32() > 0) { dr.U32(); dr.F32(); s.BirthRate = dr.F32(); }
                }
                // NaN, negative or very large rates turn emission off.
                if (float.IsNaN(s.BirthRate) || s.BirthRate < 0f || s.BirthRate > 10000f) s.BirthRate = 0f;
                var cr = Mod(i);
                // Skips the controller fields up to the reference of the on/off bool interpolator.
                cr.Ref(); cr.U16(); cr.F32(); cr.F32(); cr.F32(); cr.F32();
                cr.Ref(); cr.Ref(); cr.Str();
                var boolInterp = Block<NiBoolInterpolator>(cr.Ref());
                if (boolInterp != null && Block<NiBoolData>(boolInterp.Data) != null)
                    ReadBoolKeys(Mod(boolInterp.Data), out s.EmitKeyTimes, out s.EmitKeyOn);
                break;
            }

            /* Texture and alpha: walk the parent chain from the system to the root and
             * take the properties root first, so the one nearest the system wins. */
            NiTexturingProperty tex = null;
            NiAlphaProperty alphaProp = null;
            var chain = new List<int>();
            { int cur = psys.Index; int guard = 0;
                // The 64-step guard stops a cyclic parent map from looping forever.
                while (cur >= 0 && guard++ < 64) { chain.Add(cur); cur = parent.TryGetValue(cur, out int p) ? p : -1; } }
            for (int ci = chain.Count - 1; ci >= 0; ci--) { /* root first */
                if (!(blocks[chain[ci]] is NiAVObject node)) continue;
                foreach (int p in node.Properties) {
                    var tp = Block<NiTexturingProperty>(p); if (tp != null) tex = tp;
                    var ap = Block<NiAlphaProperty>(p); if (ap != null) alphaProp = ap;
                }
            }
            // Additive depends on the alpha property's blend flag and destination blend value.
            s.Additive = alphaProp != null && alphaProp.Blend && alphaProp.DstBlend == 0;
            if (tex != null) {
                // Null when the texturing property has no base texture or its source block does
                // not resolve.
                s.Texture = Block<NiSourceTexture>(tex.Base != null ? tex.Base.Source : -1)?.FileName;
                s.Glow = tex.Glow != null;
                // Walks the controller chain through Next for at most 16 steps and stops at the
                // first flip controller on texture slot 0.
                for (int c = tex.Controller, guard = 0; c >= 0 && guard++ < 16;) {
                    var ctlr = Block<NiTimeController>(c); if (ctlr == null) break;
                    if (ctlr is NiFlipController f && f.TextureSlot == 0 && f.Sources.Length > 0) {
                        s.FlipFrames = new string[f.Sources.Length];
                        for (int k = 0; k < f.Sources.Length; k++)
                            s.FlipFrames[k] = Block<NiSourceTexture>(f.Sources[k])?.FileName ?? s.Texture;
                        s.FlipStart = f.StartTime; s.FlipStop = f.StopTime; s.FlipCycle = (f.Flags >> 1) & 3;
                        var fi = Block<NiFloatInterpolator>(f.Interpolator);
                        if (fi != null && Block<NiFloatData>(fi.Data) != null)
                            ReadFloatKeys(Mod(fi.Data), out s.FlipTimes, out s.FlipIndex);
                        else if (fi != null) { s.FlipTimes = new float[] { 0 }; s.FlipIndex = new[] { (int)fi.Value }; }
                        break;
                    }
                    c = ctlr.Next;
                }
            }
            return s;
        }

        /// <summary>NiColorData: keys at their authored times, tangent data skipped,
        /// thinned to about eight gradient keys with the last key kept.</summary>
        static Gradient ReadColorKeys(NifReader rd) {
            uint n = rd.U32();
            // No keys means no gradient, so Configure leaves colorOverLifetime off.
            if (n == 0) return null;
            uint type = rd.U32();
            var times = new List<float>(); var cols = new List<Color>();
            for (int i = 0; i < n; i++) {
                float t = rd.F32(); var c = rd.C4();
                // Extra per-key bytes of key types 2 and 3 are skipped.
                if (type == 2) rd.Skip(32); else if (type == 3) rd.Skip(12);
                times.Add(t); cols.Add(new Color(c.R, c.G, c.B, c.A));
            }
            // Worked example: 20 keys give stride 3, sampling indices 0 to 18 (seven keys); 19 % 3
            // is not 0, so the last sampled key is replaced by key 19.
            int stride = Mathf.Max(1, Mathf.CeilToInt(times.Count / 8f));
            var gc = new List<GradientColorKey>(); var ga = new List<GradientAlphaKey>();
            for (int i = 0; i < times.Count; i += stride) {
                // Times are clamped to [0, 1] because gradient times are normalized lifetime.
                gc.Add(new GradientColorKey(cols[i], Mathf.Clamp01(times[i])));
                ga.Add(new GradientAlphaKey(cols[i].a, Mathf.Clamp01(times[i])));
            }
            if (stride > 1 && (times.Count - 1) % stride != 0) {
                int last = times.Count - 1;
                gc[gc.Count - 1] = new GradientColorKey(cols[last], Mathf.Clamp01(times[last]));
                ga[ga.Count - 1] = new GradientAlphaKey(cols[last].a, Mathf.Clamp01(times[last]));
            }
            var g = new Gradient(); g.SetKeys(gc.ToArray(), ga.ToArray());
            return g;
        }

        static void ReadBoolKeys(NifReader rd, out float[] times, out bool[] values) {
            uint n = rd.U32();
            // A count of 0 yields empty arrays, which EmitterOn treats as always on.
            times = new float[n]; values = new bool[n];
            if (n == 0) return;
            uint type = rd.U32();
            for (int i = 0; i < n; i++) {
                times[i] = rd.F32(); values[i] = rd.U8() != 0;
                if (type == 2) rd.Skip(2); else if (type == 3) rd.Skip(12);
            }
        }

        static void ReadFloatKeys(NifReader rd, out float[] times, out int[] values) {
            uint n = rd.U32();
            times = new float[n]; values = new int[n];
            if (n == 0) return;
            uint type = rd.U32();
            for (int i = 0; i < n; i++) {
                // Values are rounded to whole numbers because they are used as flipbook frame
                // indices.
                times[i] = rd.F32(); values[i] = Mathf.RoundToInt(rd.F32());
                if (type == 2) rd.Skip(8); else if (type == 3) rd.Skip(12);
            }
        }

        /// <summary>
        /// Walks from index up through parent to the root, then composes root first: position adds
        /// the rotated, scaled translation, and rotations and uniform scales multiply. Example: a
        /// parent at (0,1,0) with scale 2 and a child at (1,0,0) put the child at (0,1,0) plus
        /// (2,0,0); an invalid index yields the identity pose.
        /// </summary>
        static void WorldOf(NiObject[] blocks, Dictionary<int, int> parent, int index,
            out Vector3 pos, out Quaternion rot, out float scale) {
            pos = Vector3.zero; rot = Quaternion.identity; scale = 1f;
            var chain = new List<NiAVObject>();
            { int cur = index; int guard = 0;
                while (cur >= 0 && cur < blocks.Length && guard++ < 64) {
                    if (blocks[cur] is NiAVObject av) chain.Add(av);
                    cur = parent.TryGetValue(cur, out int p) ? p : -1; } }
            for (int i = chain.Count - 1; i >= 0; i--) {
                var av = chain[i];
                pos = pos + rot * (DriftCityData.ToUnity(av.Translation) * scale);
                rot = rot * DriftCityData.ToUnity(av.Rotation);
                scale *= av.Scale;
            }
        }
    }
}
