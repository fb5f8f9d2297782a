using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// A looping effect loaded from a .nif: its animator and particle system, played over time and optionally
    /// following a transform or a path of its own.
    /// </summary>
    public sealed class NifEffect : MonoBehaviour
    {
        public NifAnimator Animator { get; private set; }
        public NifParticleEffect Particles { get; private set; }
        public string Nif { get; private set; }

        /// <summary>Playback rate; 1 plays the keys at their own pace.</summary>
        public float Speed = 1f;
        public float Time;

        /// <summary>The key span of the animation itself, in seconds, found by <see cref="Create"/>.</summary>
        public float KeyStart;
        public float KeyEnd;

        /// <summary>
        /// Seconds before the effect ends on its own; 0 keeps it until <see cref="End"/>.
        /// </summary>
        public float Duration;

        /// <summary>The transform to follow; null leaves the effect where it spawned.</summary>
        public Transform Follow;
        public bool FollowRotation;
        public Vector3 Offset;

        /// <summary>A local position over time, for the item flight on the screen.</summary>
        public Func<float, Vector3> Path;
        public Action<NifEffect> Ended;

        bool ended, followWasSet;

        /// <summary>Turns a NIF into a playing effect; a negative <paramref name="layer"/> keeps the NIF's own.</summary>
        public static NifEffect Create(string path, Transform parent = null, int layer = -1)
        {
            var fs = DriftCityData.Files;
            if (fs == null || !fs.Exists(path)) return null;

            var go = new GameObject(System.IO.Path.GetFileNameWithoutExtension(path));
            if (parent) go.transform.SetParent(parent, false);
            var effect = go.AddComponent<NifEffect>();
            effect.Nif = path;

            var built = new NifSceneBuilder { LogErrors = false, IncludeInactiveControllers = true }.Load(path, go.transform);
            // Children are pulled to the effect's origin so that its own transform alone places
            // it.
            foreach (Transform c in built.transform) c.localPosition = Vector3.zero;
            effect.Animator = built.GetComponent<NifAnimator>();
            // The component is switched off here; sampling is driven through Pose, which applies
            // Speed.
            if (effect.Animator) effect.Animator.enabled = false;

            // start begins at MaxValue and stop at 0. With no channels and no particle keys,
            // KeyStart falls back to 0 while KeyEnd and Duration stay 0, which keeps the effect
            // until End.
            float start = float.MaxValue, stop = 0f;
            if (effect.Animator)
                foreach (var c in effect.Animator.Channels)
                {
                    start = Mathf.Min(start, c.Start);
                    stop = Mathf.Max(stop, c.Stop);
                }

            effect.Particles = NifParticleEffect.Spawn(path, go.transform.position, go.transform.rotation, go.transform);
            if (effect.Particles)
            {
                effect.Particles.transform.localPosition = Vector3.zero;
                effect.Particles.transform.localRotation = Quaternion.identity;
                effect.Particles.Lifetime = 0f;
                var range = effect.Particles.KeyRange;
                // Only a non-empty particle key range widens the span; for example, a range of 0.5
                // to 3 with animator keys from 1 to 2 gives a span of 0.5 to 3.
                if (range.y > range.x) { start = Mathf.Min(start, range.x); stop = Mathf.Max(stop, range.y); }
            }

            effect.KeyStart = start == float.MaxValue ? 0f : start;
            effect.KeyEnd = stop;
            effect.Duration = stop;

            if (layer >= 0) SetLayer(go, layer);
            // It is posed at 0 so the first key shows before the first LateUpdate advances time.
            effect.Pose(0f);
            return effect;
        }

        internal static void SetLayer(GameObject go, int layer)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        public void Pose(float t)
        {
            Time = t;
            if (Animator) Animator.Sample(t);
            Place();
        }

        void Place()
        {
            // Path sets the local position first; a Follow target then overwrites the world
            // position.
            if (Path != null) transform.localPosition = Path(Time);
            if (!Follow) return;
            // With rotation, the offset goes through TransformPoint, which also applies the
            // target's scale. Without it, the offset is only turned by the target's rotation, and
            // the effect keeps an identity rotation.
            if (FollowRotation) transform.SetPositionAndRotation(Follow.TransformPoint(Offset), Follow.rotation);
            else transform.SetPositionAndRotation(Follow.position + Follow.rotation * Offset, Quaternion.identity);
        }

        void LateUpdate()
        {
            if (ended) return;
            // A car gone from under the effect ends it, or a burst would hang over the place where the crash happened.
            if (!Follow && followWasSet) { End(); return; }
            Pose(Time + UnityEngine.Time.deltaTime * Speed);
            // Duration is measured in effect time, so the real length is Duration / Speed.
            if (Duration > 0f && Time >= Duration) End();
        }

        public void Attach(Transform target, Vector3 offset, bool rotate)
        {
            Follow = target;
            Offset = offset;
            FollowRotation = rotate;
            // The Transform converts to false when null or destroyed, so attaching to nothing
            // never arms the end-on-loss check in LateUpdate.
            followWasSet = target;
            Place();
        }

        public void End()
        {
            // End runs once. The ended flag guards re-entry, and Ended is taken and cleared before
            // the call, so a callback that ends this effect again cannot run twice.
            if (ended) return;
            ended = true;
            var done = Ended;
            Ended = null;
            done?.Invoke(this);
            // Destroy is not allowed on scene objects outside play mode, hence DestroyImmediate
            // there.
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }
    }

    /// <summary>
    /// The effect table seen from the game code: every id is a name under <c>effects</c>, spawned on the world,
    /// on a vehicle or on the screen, and optionally cut short.
    /// </summary>
    public static class GameEffects
    {
        /// <summary>The layer only the screen effect camera draws.</summary>
        public const int ScreenLayer = 29;

        /// <summary>
        /// These are offsets from index 15 of ScreenTable, so 0 to 2 map to ui_upgrade_s,
        /// ui_upgrade_f and ui_upgrade_d.
        /// </summary>
        public const int UpgradeSuccess = 0;
        public const int UpgradeFail = 1;
        public const int UpgradeDestroyed = 2;

        public static readonly string[] ScreenTable =
        {
            "ui_levelup", "arbeit_com", "arbeit_com_gold", "arbeit_com_silver", "arbeit_com_bronze", "arbeit_fail",
            "timeattack_com", "timeattack_fail", "im_success", "arrest_fail", "arrest_success", "quest_fail",
            "quest_success", "3rd_anniversary_fin", "qs_newrecord", "ui_upgrade_s", "ui_upgrade_f", "ui_upgrade_d",
            "pvp_countdownstart", "pvp_finallap", "pvp_finish", "pvp_lap2", "pvp_lap3", "pvp_lap4", "pvp_lap5", "pvp_lap6",
            "pvp_lap7", "pvp_raceover", "pvp_retire", "pvp_tencount", "pvp_winner", "pvp_wrongway", "pvp_boostcharge100",
            "pvp_boostcharge50", "pvp_crash_recover100", "pvp_boostcharget50", "pvp_null", "pvp_untouchable", "pvp_booost",
            "pvp_overheat", "pvp_skidrush", "channel_count", "mitbomb_ui", "goldentime", "pvp_repair_girl_ui", "beat_success",
            "beat_fail", "pvp_repair_girl_plane", "i_d_repair02_5s_left", "i_d_repair02_5s_right", "t_ob_event_04",
            "effects/undercity/changLR", "critical", "party_soonchal", "im_failed", "congratulation", "transform_success",
            "Game/X_tree001/X_tree001_button", "effects/ChocoletWrap/valen_choco_fx_01", "effects/GoodHarvest/goodharvest_fx_01",
        };

        /// <summary>Only one of these shows at a time; a later one waits for the playing one to end.</summary>
        static readonly string[] Exclusive = { "im_success", "im_failed", "arrest_success", "arrest_fail" };

        public static bool Enabled = true;
        public static bool Sounds = true;

        static string EffectPath(string name)
        {
            name = name.Replace('/', '\\');
            if (!name.EndsWith(".nif", StringComparison.OrdinalIgnoreCase)) name += ".nif";
            return name.StartsWith("effects\\", StringComparison.OrdinalIgnoreCase) ? name : "effects\\" + name;
        }

        static void Sfx(string id)
        {
            if (Sounds) AudioLibrary.PlaySfx("sfx/" + id, 1f);
        }

        /// <summary>Plays <paramref name="id"/>, or <paramref name="fallback"/> when the first sound is missing.</summary>
        static void SfxOr(string id, string fallback)
        {
            if (!Sounds || !Application.isPlaying) return;
            // The fallback is used only when the first sound has no clip.
            if (fallback != null && !AudioLibrary.Wav("sfx/" + id)) id = fallback;
            Sfx(id);
        }

        static readonly Dictionary<string, List<NifEffect>> pools = new();

        static void Track(string pool, NifEffect fx, int max = 10)
        {
            if (!pools.TryGetValue(pool, out var list)) pools[pool] = list = new List<NifEffect>();
            // Destroyed effects compare false, so ended ones free their slots before counting.
            list.RemoveAll(e => !e);
            list.Add(fx);
            // Beyond max, the oldest entries are ended first. LevelUp passes 1, so a new level-up
            // replaces the one still playing.
            while (list.Count > max)
            {
                var old = list[0];
                list.RemoveAt(0);
                if (old) old.End();
            }
        }

        /// <summary>How many of these are still playing.</summary>
        static int Live(string pool)
        {
            if (!pools.TryGetValue(pool, out var list)) return 0;
            list.RemoveAll(e => !e);
            return list.Count;
        }

        /// <summary>Plays an effect at a point for <paramref name="seconds"/>, or on until <see cref="NifEffect.End"/> at 0.</summary>
        public static NifEffect At(string name, Vector3 position, float seconds = 0f)
        {
            if (!Enabled) return null;
            var fx = NifEffect.Create(EffectPath(name));
            if (!fx) return null;
            fx.transform.SetPositionAndRotation(position, Quaternion.identity);
            // With 0 seconds, the Duration from Create stands, so the effect ends at its last key;
            // only a file without keys plays until End.
            if (seconds > 0f) fx.Duration = seconds;
            return fx;
        }

        /// <summary>Sticks an effect to a vehicle or the screen, with or without turning it round.</summary>
        public static NifEffect Attach(string name, Transform target, Vector3 offset, bool rotate, float seconds = 0f)
        {
            if (!Enabled || !target) return null;
            var fx = NifEffect.Create(EffectPath(name));
            if (!fx) return null;
            fx.Attach(target, offset, rotate);
            if (seconds > 0f) fx.Duration = seconds;
            return fx;
        }

        // ---- screen overlays ----

        public static Camera ScreenCamera
        {
            get
            {
                // A lost camera or root is built again on first access.
                if (!screenCamera) BuildScreen();
                return screenCamera;
            }
        }

        public static Transform ScreenRoot
        {
            get
            {
                if (!screenRoot) BuildScreen();
                return screenRoot;
            }
        }

        static Transform screenRoot;
        static Camera screenCamera;

        static void BuildScreen()
        {
            if (!screenRoot)
            {
                var root = new GameObject("Screen Effects");
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(root);
                // Far off in the world, below it: the NIF's frame is the screen's own
                root.transform.position = new Vector3(0f, -50000f, 0f);
                screenRoot = root.transform;
            }

            if (!screenCamera)
            {
                var cam = new GameObject("Screen Effect Camera").AddComponent<Camera>();
                cam.transform.SetParent(screenRoot, false);
                cam.orthographic = true;
                // An orthographic size of 38.4 gives a visible height of 76.8 units, with the
                // width following the aspect ratio.
                cam.orthographicSize = 38.4f;
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = 1000f;
                // Clearing only depth lets this camera draw over the frame that lower-depth
                // cameras produced.
                cam.clearFlags = CameraClearFlags.Depth;
                cam.cullingMask = 1 << ScreenLayer;
                cam.depth = 50f;
                cam.allowHDR = false;
                cam.useOcclusionCulling = false;
                // It stays off until a screen effect plays; UpdateScreenCamera turns it off again.
                cam.enabled = false;
                screenCamera = cam;
            }
        }

        // Only the screen camera draws the screen layer.
        static void HideScreenLayerFromOtherCameras()
        {
            // Camera.allCameras lists only enabled cameras, so this runs on every screen play to
            // catch cameras enabled since the last call.
            foreach (var cam in Camera.allCameras)
                if (cam != screenCamera) cam.cullingMask &= ~(1 << ScreenLayer);
        }

        static void UpdateScreenCamera()
        {
            if (!screenCamera) return;
            var any = false;
            foreach (var kv in screenPlaying)
                if (kv.Value) { any = true; break; }
            // Effects not kept in screenPlaying, such as the item flight, are found as NifEffect
            // children of the root.
            if (!any && screenRoot)
                foreach (Transform t in screenRoot)
                    if (t.GetComponent<NifEffect>()) { any = true; break; }
            screenCamera.enabled = any;
        }

        /// <summary>One of the IDs above, on the screen; <paramref name="seconds"/> 0 plays to the end of the animation.</summary>
        public static NifEffect Screen(string name, float seconds = 0f)
        {
            if (string.IsNullOrEmpty(name)) return null;
            name = name.EndsWith(".nif", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
            name = FactionVariant(name, RooFaction());
            // An exclusive name that arrives while another exclusive one plays is queued behind
            // it, and the call returns null. Only one waits per playing effect: a later call
            // overwrites it, and the queued one plays with the default length.
            if (Array.IndexOf(Exclusive, name) >= 0)
                foreach (var other in Exclusive)
                    if (other != name && screenPlaying.TryGetValue(other, out var e) && e)
                    { screenNext[other] = name; return null; }

            // Ended is cleared first, so the old effect's callback neither removes the new entry
            // under the same name nor starts the queued follow-up. A follow-up waiting in
            // screenNext stays and runs when the replacement ends.
            if (screenPlaying.TryGetValue(name, out var old) && old)
            {
                old.Ended = null;
                old.End();
            }

            BuildScreen();
            HideScreenLayerFromOtherCameras();
            var path = name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0
                ? name.Replace('/', '\\') + ".nif" : EffectPath("ui\\" + name);
            var fx = NifEffect.Create(path, screenRoot, ScreenLayer);
            if (!fx) return null;
            // A distance of 100 ahead of the camera sits inside its 0.01 to 1000 clip range.
            fx.transform.localPosition = new Vector3(0f, 0f, 100f);
            fx.transform.localRotation = Quaternion.identity;

            // A single frame is a still shot; otherwise the timeline is the file's own span.
            fx.Duration = fx.KeyEnd - fx.KeyStart > 0f ? fx.KeyEnd : 0.001f;
            // A manual length plays the span out over it instead.
            if (seconds > 0f && fx.Duration > 0f) fx.Speed = fx.Duration / seconds;

            fx.Pose(0f);
            screenPlaying[name] = fx;
            fx.Ended = _ =>
            {
                screenPlaying.Remove(name);
                if (screenNext.TryGetValue(name, out var next))
                {
                    screenNext.Remove(name);
                    // The finished effect is already out of screenPlaying here, so the queued one
                    // passes the exclusivity check unless a third exclusive one is playing.
                    Screen(next);
                }
                UpdateScreenCamera();
            };
            screenCamera.enabled = true;
            return fx;
        }

        /// <summary>The table above by index.</summary>
        public static NifEffect Screen(int index, float seconds = 0f)
        {
            // Out-of-range indices return null.
            return index >= 0 && index < ScreenTable.Length ? Screen(ScreenTable[index], seconds) : null;
        }

        public static bool ScreenPlaying(string name)
        {
            return screenPlaying.TryGetValue(name, out var fx) && fx;
        }

        static readonly Dictionary<string, NifEffect> screenPlaying = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> screenNext = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The Roo faction sees timeattack_com for arbeit_com and timeattack_fail for arbeit_fail;
        /// every other faction, and every other screen, keeps the plain name.
        /// </summary>
        public static string FactionVariant(string name, bool roo)
        {
            if (!roo) return name;
            return string.Equals(name, "arbeit_com", StringComparison.OrdinalIgnoreCase) ? "timeattack_com"
                : string.Equals(name, "arbeit_fail", StringComparison.OrdinalIgnoreCase) ? "timeattack_fail" : name;
        }

        public static bool? RooOverride;

        static bool RooFaction()
        {
            // When set, the override wins; any exception while reading the faction counts as not
            // Roo.
            if (RooOverride.HasValue) return RooOverride.Value;
            try { return Factions.IsRoo; } catch { return false; }
        }

        /// <summary>
        /// One buffer is shared across all cars and wheels, and each cast overwrites it.
        /// </summary>
        static readonly UnityEngine.RaycastHit[] rayHits = new UnityEngine.RaycastHit[8];
        static readonly Dictionary<DriftCar, int> airState = new();

        static bool AllWheelsUp(DriftCar car, float height)
        {
            var rigidbody = car.GetComponent<Rigidbody>();
            var counted = 0;
            foreach (var wheel in car.Wheels)
            {
                if (!wheel) continue;
                counted++;
                if (wheel.GetGroundHit(out _)) return false;
                // what is still there below the wheel and not the car's own collider
                int found = UnityEngine.Physics.RaycastNonAlloc(wheel.transform.position, Vector3.down, rayHits,
                    30f, ~0, QueryTriggerInteraction.Ignore);
                // ~0 tests every layer and triggers are ignored; a miss leaves ground at the 30
                // cast length.
                float ground = 30f;
                for (int i = 0; i < found; i++)
                    if (rayHits[i].collider.attachedRigidbody != rigidbody && rayHits[i].distance < ground)
                        ground = rayHits[i].distance;
                // Clearance is the ground distance less suspension travel and wheel radius. Ground
                // at 2, suspension at 0.3 and radius at 0.35 leave 1.35, above a height of 0.5.
                // Any wheel in contact, or at or under the height, keeps the car down.
                if (ground - wheel.suspensionDistance - wheel.radius <= height) return false;
            }
            // A car with no wheels never counts as up.
            return counted > 0;
        }

        /// <summary>
        /// graze_l / graze_r: one at a time per side, positioned against the car's own size.
        /// </summary>
        public static NifEffect Graze(DriftCar car, bool left)
        {
            if (!car) return null;
            var name = left ? "graze_l" : "graze_r";
            if (Live(name) > 0) return null;
            var fx = Attach(name, car.transform, GrazeOffset(CarSize(car), left), true);
            if (fx) Track(name, fx);
            return fx;
        }

        public static Vector3 GrazeOffset(Vector3 size, bool left)
        {
            // For example, the default size of 1.8, 1.4, 4.4 gives -1.08, 0.56, 1.76 on the left.
            return new Vector3((left ? -0.6f : 0.6f) * size.x, 0.4f * size.y, 0.4f * size.z);
        }

        /// <summary>The car's own collision size, with a default when it has no box collider</summary>
        public static Vector3 CarSize(DriftCar car)
        {
            var box = car ? car.GetComponent<BoxCollider>() : null;
            // A box of 1.62, 1.0, 4.18 yields 1.8, 1.4, 4.4, the same as the default used without
            // a box.
            return box ? new Vector3(box.size.x / 0.9f, box.size.y + 0.4f, box.size.z / 0.95f) : new Vector3(1.8f, 1.4f, 4.4f);
        }

        /// <summary>Whether the traffic is on the car's left side</summary>
        public static bool PassesOnLeft(DriftCar car, Transform traffic)
        {
            // A point exactly ahead or behind, with x of 0, counts as the right side.
            return car.transform.InverseTransformPoint(traffic.position).x < 0f;
        }

        /// <summary>modeltable.nxt column 2, by the model id in column 0</summary>
        public static Dictionary<int, int> PropEffectIds(string city)
        {
            var result = new Dictionary<int, int>();
            var fs = DriftCityData.Files;
            string path = city + "\\modeltable.nxt";
            if (fs == null || !fs.Exists(path)) return result;
            // Rows are tab-separated after Cp949 decoding. Rows with fewer than 3 cells, or
            // without integers in columns 0 and 2 (such as a header), are skipped. An effect of 0
            // is left out, and a repeated id keeps its last row.
            foreach (var row in Cp949.Decode(fs.Read(path)).Split('\n'))
            {
                var cells = row.TrimEnd('\r').Split('\t');
                if (cells.Length < 3 || !int.TryParse(cells[0], out var id) || !int.TryParse(cells[2], out var effect)) continue;
                if (effect != 0) result[id] = effect;
            }
            return result;
        }

        /// <summary>Gives a prop with an effect its hit zone, on the Ignore Raycast layer.</summary>
        public static PropHitZone MakeBreakable(GameObject prop, int effectId)
        {
            if (!prop || PropEffect(effectId) == null) return null;
            // Layer 2 is Unity's built-in Ignore Raycast layer; only ids that PropEffect names get
            // a zone.
            var zone = new GameObject("Hit Zone") { layer = 2 };
            zone.transform.SetParent(prop.transform, false);
            var hit = zone.AddComponent<PropHitZone>();
            hit.EffectId = effectId;
            return hit;
        }

        public static void Clear()
        {
            foreach (var pool in pools.Values)
                foreach (var fx in pool)
                    if (fx) fx.End();
            pools.Clear();

            // The queue is emptied and Ended is cleared before ending, so no follow-up screen
            // starts during the clear; the list copy keeps the loop off the dictionary.
            screenNext.Clear();
            foreach (var fx in new List<NifEffect>(screenPlaying.Values))
                if (fx)
                {
                    fx.Ended = null;
                    fx.End();
                }
            screenPlaying.Clear();
            airState.Clear();
            if (screenCamera) screenCamera.enabled = false;
        }

        public static string PropEffect(int effectId)
        {
            switch (effectId)
            {
                case 11: return "palmtree_explosion01";
                case 12: return "palmtree_explosion02";
                case 13: return "palmtree_explosion03";
                case 2: return "hydrant_explosion";
                default: return null;
            }
        }

        /// <summary>
        /// The 3.333s tree and 8.333s hydrant explosions, at the prop's own position,
        /// alongside their own sound; nothing happens for a prop the table leaves without one.
        /// </summary>
        public static NifEffect PropHit(int effectId, Vector3 basePosition)
        {
            var name = PropEffect(effectId);
            if (name == null) return null;
            Sfx(effectId == 2 ? "SID_HIT_HYDRANT" : "SID_HIT_TREE");
            var fx = At(name, basePosition, effectId == 2 ? 8.333f : 3.333f);
            // All three palm ids share one pool capped at 10, with the hydrant pool kept separate.
            if (fx) Track(effectId == 2 ? "hydrant" : "palm", fx);
            return fx;
        }

        /// <summary>jump_up: played once every wheel has left the ground</summary>
        public static NifEffect JumpUp(DriftCar car)
        {
            if (!car) return null;
            // The voice line only plays inside a race mission or an online race.
            if (RaceMission.Active || OnlineRace.Active)
                VoiceLines.Jumped();
            var fx = Attach("jump_up", car.transform, Vector3.zero, false, 1.333f);
            if (fx) Track("jump", fx);
            return fx;
        }

        /// <summary>jump_down + SID_JUMP_END, on the landing</summary>
        public static NifEffect JumpDown(DriftCar car)
        {
            if (!car) return null;
            Sfx("SID_JUMP_END");
            var fx = Attach("jump_down", car.transform, Vector3.zero, false, 1.333f);
            if (fx) Track("jump", fx);
            return fx;
        }

        /// <summary>
        /// The road jump across a race: jump_up once the car is airborne with every wheel clear by more than 0.5,
        /// jump_down when it lands again.
        /// </summary>
        public static void TrackJump(DriftCar car)
        {
            if (!car) return;
            // Phase 0 is grounded, 1 is airborne but not yet clear, and 2 means jump_up has been
            // shown; a car not yet seen reads as 0.
            airState.TryGetValue(car, out var phase);
            if (car.Airborne)
            {
                if (phase == 0) phase = 1;
                if (phase == 1 && AllWheelsUp(car, 0.5f))
                {
                    phase = 2;
                    JumpUp(car);
                }
            }
            else if (phase != 0)
            {
                // Any landing after phase 1 or 2 plays jump_down, including a short hop that never
                // reached the height.
                phase = 0;
                JumpDown(car);
            }
            airState[car] = phase;
        }

        static DriftCar LocalCar()
        {
            // The city session's car wins over the game flow's player car.
            if (CitySession.Current && CitySession.Current.Car) return CitySession.Current.Car;
            return GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
        }

        /// <summary>SID_LEVELUP + ui_levelup on the screen, and the level-up effect on the car</summary>
        public static void LevelUp(DriftCar car = null)
        {
            var vehicle = car ? car : LocalCar();
            Sfx("SID_LEVELUP");
            Screen("ui_levelup");
            if (vehicle) Track("levelup", Attach("levelup", vehicle.transform, Vector3.zero, false, 2.467f), 1);
        }

        public static void ChaseEnded(bool caught, Transform huv = null)
        {
            // The arrest screens are exclusive, so this one may wait behind an instant mission
            // result.
            Screen(caught ? "arrest_success" : "arrest_fail");
            Sfx(caught ? "SID_HUV_SUCCESS" : "SID_HUV_FAIL");
            if (caught && huv) HuvExplosion(huv);
        }

        public static NifEffect HuvExplosion(Transform huv)
        {
            Sfx("SID_HUV_EXPLOSION");
            return Attach("huv_explosion", huv, Vector3.zero, true);
        }

        public static void RaceFinished(bool won, bool newRecord = false, int rank = 0)
        {
            // the narration by the final standing
            if (rank > 0) VoiceLines.Rank(rank, false);
            Screen(won ? "pvp_winner" : "pvp_finish");
            Sfx(won ? "SID_PVP_RACE_WINNER" : "SID_PVP_RACE_FINISH");
            // qs_newrecord is not exclusive and plays over the finish screen.
            if (newRecord) Screen("qs_newrecord");
        }

        /// <summary>arbeit_com, then the medal for the rank</summary>
        public static void ArbeitDone(int rank)
        {
            // The Roo faction sees timeattack_com here while the medal names stay as they are;
            // ranks outside 1 to 3 show no medal.
            Screen("arbeit_com");
            switch (rank)
            {
                case 1: Screen("arbeit_com_gold"); break;
                case 2: Screen("arbeit_com_silver"); break;
                case 3: Screen("arbeit_com_bronze"); break;
            }
        }

        public static void ArbeitFailed()
        {
            Screen("arbeit_fail");
        }

        /// <summary>
        /// The gate effects by type: nothing, 50/100% charging, drift, recovery, untouchable, boost and the
        /// charge; the drift and boost elements run for 30s and the untouchable one for 5s.
        /// </summary>
        static readonly string[] GateEffectNames =
        {
            "pvp_null", "pvp_boostcharge50", "pvp_boostcharge100", "pvp_skidrush",
            "pvp_crash_recover100", "pvp_untouchable", "pvp_booost", "pvp_boostcharget50",
        };

        /// <summary>
        /// These are paired by index with GateEffectNames; 0 plays the file at its own length.
        /// </summary>
        static readonly float[] GateEffectSeconds = { 0f, 0f, 0f, 30f, 0f, 5f, 30f, 0f };

        public static string GateEffect(int type)
        {
            return type >= 0 && type < GateEffectNames.Length ? GateEffectNames[type] : null;
        }

        public static NifEffect PlayGateEffect(int type)
        {
            var name = GateEffect(type);
            return name == null ? null : Screen(name, GateEffectSeconds[type]);
        }

        public static NifEffect GoldenTime()
        {
            return Screen("goldentime");
        }

        public static NifEffect InstantMission(bool success, bool sound = true)
        {
            if (sound) Sfx(success ? "SID_QUEST_SUCCESS" : "SID_QUEST_FAIL");
            return Screen(success ? "im_success" : "im_failed");
        }

        /// <summary>party_soonchal for 2.5s; an alert already showing is left alone unless <paramref name="restart"/>.</summary>
        public static NifEffect PatrolAlert(bool restart = false)
        {
            if (!restart && ScreenPlaying("party_soonchal")) return null;
            return Screen("party_soonchal", 2.5f);
        }

        public static NifEffect PatrolCount()
        {
            SfxOr("SID_PATROL_PARTY_COUNT", "SID_PVP_RACE_COUNT");
            return Screen("pvp_tencount", 10f);
        }

        public static void PatrolCountStop()
        {
            Stop("pvp_tencount");
        }

        public static void Stop(string name)
        {
            if (screenPlaying.TryGetValue(name, out var fx) && fx) fx.End();
        }

        /// <summary>The upgrade's result, <see cref="UpgradeSuccess"/> to <see cref="UpgradeDestroyed"/>, with its sound.</summary>
        public static NifEffect Upgrade(int result)
        {
            // Out-of-range results are clamped: 5 becomes UpgradeDestroyed, and -1 becomes
            // UpgradeSuccess.
            result = Mathf.Clamp(result, UpgradeSuccess, UpgradeDestroyed);
            Sfx(result == UpgradeSuccess ? "SID_UPGRADE_SUCCESS" : result == UpgradeFail ? "SID_UPGRADE_FAIL" : "SID_UPGRADE_DESTROY");
            return Screen(15 + result);
        }

        public static NifEffect Converted()
        {
            SfxOr("SID_GUARD", "SID_UPGRADE_SUCCESS");
            return Screen("transform_success");
        }

        /// <summary>
        /// The mitbomb: the car's boost filled and its effect on the car for 5s, with mitbomb_ui on the screen.
        /// </summary>
        public static NifEffect MittronFirework(DriftCar car = null)
        {
            var vehicle = car ? car : LocalCar();
            if (vehicle)
            {
                vehicle.BoostGauge = 1f;
                Attach("ui\\mitbomb_car", vehicle.transform, Vector3.zero, true, 5f);
            }
            return Screen("mitbomb_ui");
        }

        /// <summary>
        /// SID_PVP_REPAIR_GIRL + pvp_repair_girl_ui, plus the 5s warning on the car when <paramref name="fiveSecond"/>.
        /// </summary>
        public static void RepairGirl(DriftCar car = null, bool fiveSecond = false)
        {
            var vehicle = car ? car : LocalCar();
            Sfx("SID_PVP_REPAIR_GIRL");
            Screen("pvp_repair_girl_ui");
            if (!vehicle) return;
            Attach("ui\\pvp_repair_girl", vehicle.transform, Vector3.zero, true, 3.5f);
            Attach("ui\\pvp_repair_girl_plane", vehicle.transform, Vector3.zero, true, 3.5f);
            if (fiveSecond)
            {
                Attach("ui\\i_d_repair02_5s_left", vehicle.transform, Vector3.zero, true, 4f);
                Attach("ui\\i_d_repair02_5s_right", vehicle.transform, Vector3.zero, true, 4f);
            }
        }

        /// <summary>SID_XMAS_EVENT_SUCCESS + the tree button effect.</summary>
        public static NifEffect XmasDecoration()
        {
            SfxOr("SID_XMAS_EVENT_SUCCESS", "SID_ITEM_INSTALL");
            return Screen(57);
        }

        /// <summary>
        /// SID_VALENTAIN_COMPLETE + the chocolate wrap effect.
        /// </summary>
        public static NifEffect ChocolateWrapped()
        {
            SfxOr("SID_VALENTAIN_COMPLETE", "SID_ITEM_DROP_GET1");
            return Screen(58);
        }

        /// <summary>SID_VALENTAIN_COMPLETE + the good harvest effect</summary>
        public static NifEffect HarvestBoxMade()
        {
            var fx = Screen(59);
            SfxOr("SID_VALENTAIN_COMPLETE", "SID_ITEM_DROP_GET1");
            return fx;
        }

        public static NifEffect ChannelRound()
        {
            return Screen("channel_count");
        }

        /// <summary>
        /// SID_ITEM_DROP_GET1 plus the item flight: it holds off to one side for 1s, eases across in 0.5s more
        /// and ends with SID_ITEM_DROP_GET2.
        /// </summary>
        public static NifEffect GetItem()
        {
            Sfx("SID_ITEM_DROP_GET1");
            BuildScreen();
            HideScreenLayerFromOtherCameras();
            // This effect is not kept in screenPlaying, so repeated calls overlap and Stop cannot
            // end it.
            var fx = NifEffect.Create(EffectPath("getitem"), screenRoot, ScreenLayer);
            if (!fx) return null;
            Vector3 from = new(41f, 10f, 20f), to = new(-40f, -35f, 20f);
            // For example, at t of 1.25 the effect is halfway, at 0.5, -12.5, 20; from 1.5 on it
            // stays at the end point.
            fx.Path = t => t <= 1f ? from : t >= 1.5f ? to : Vector3.Lerp(from, to, (t - 1f) / 0.5f);
            fx.Duration = 1.5f;
            fx.Pose(0f);
            fx.Ended = _ =>
            {
                Sfx("SID_ITEM_DROP_GET2");
                UpdateScreenCamera();
            };
            screenCamera.enabled = true;
            return fx;
        }

    }
}
