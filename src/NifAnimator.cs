using System;
using System.Collections.Generic;
using DriftCity.Core.Nif;
using UnityEngine;

namespace DriftCity
{
    /// <summary>
    /// Plays the controller animation of a model NifSceneBuilder built. The builder adds one
    /// channel per controller it understands, each bound to the transform it drives; while the
    /// component is enabled it samples them every frame on its clock, and a caller that owns the
    /// timing (an effect, the intro, a camera path) disables it and calls Sample or Apply itself.
    /// </summary>
    public sealed class NifAnimator : MonoBehaviour
    {
        /// <summary>
        /// Off, every animator plays on the scene clock (Time.time), so copies of one model stay
        /// in step. On, the animator keeps its own clock: it starts from zero each time the object
        /// is shown and runs on unscaled time, so it neither freezes when game time stops nor
        /// picks up halfway through when a hidden object (a booster flame) appears.
        /// </summary>
        public bool LocalClock;

        readonly List<Channel> channels = new List<Channel>();
        float localTime;

        public IReadOnlyList<Channel> Channels => channels;

        /// <summary>Registers a channel with the transform it animates.</summary>
        public void Add(Channel channel, Transform host)
        {
            if (channel == null) return;
            channel.Host = host;
            channels.Add(channel);
        }

        /// <summary>Poses every channel at the given time on the animation's own time line.</summary>
        public void Sample(float time)
        {
            foreach (var c in channels)
            {
                // A part of the model destroyed since the build is skipped, not an error.
                if (c.Host is null || c.Host) c.Apply(time);
            }
        }

        void OnEnable() => localTime = 0f;

        void Update()
        {
            if (LocalClock) localTime += Time.unscaledDeltaTime;
            Sample(LocalClock ? localTime : Time.time);
        }

        // ---- channels --------------------------------------------------------

        /// <summary>
        /// One controller: its time mapping (frequency, phase, cycle type and key span) and what
        /// it drives.
        /// </summary>
        public abstract class Channel
        {
            /// <summary>The controller's key span, in seconds of its own time line.</summary>
            public float Start, Stop;
            float frequency = 1f, phase;
            int cycle;
            internal Transform Host;

            public void Init(NiTimeController c)
            {
                if (c == null) return;
                // A non-positive frequency would stop the clock, so it reads as 1 like a clip's.
                frequency = c.Frequency > 0f ? c.Frequency : 1f;
                phase = c.Phase;
                Start = c.StartTime;
                Stop = c.StopTime;
                // Flags bits 1-2: 0 loops, 1 plays back and forth, 2 holds the ends.
                cycle = (c.Flags >> 1) & 3;
            }

            /// <summary>Maps a time on the animator's clock onto this controller's keys.</summary>
            public float LocalTime(float time)
            {
                float age = time * frequency + phase;
                float span = Stop - Start;
                // A controller with no span has nothing to cycle over.
                if (span <= 1e-5f) return age;
                if (cycle == 2) return Mathf.Clamp(age, Start, Stop);
                if (cycle == 1) return Start + Mathf.PingPong(age - Start, span);
                float r = Mathf.Repeat(age - Start, span);
                // The very end of a loop shows the last key rather than jumping back to the
                // first, so a path driven exactly to Stop ends where it should.
                if (r == 0f && age > Start) r = span;
                return Start + r;
            }

            public void Apply(float time) => Pose(LocalTime(time));

            protected abstract void Pose(float t);
        }

        /// <summary>Position, rotation and scale keys of a node.</summary>
        public sealed class TransformChannel : Channel
        {
            public Transform Target;
            public NiTransformData Data;

            protected override void Pose(float t)
            {
                if (!Target || Data == null) return;
                if (Data.Translations != null && Data.Translations.Count > 0)
                    Target.localPosition = DriftCityData.ToUnity(Keyed.Vector(Data.Translations, t));
                if (Data.Rotations != null && Data.Rotations.Count > 0)
                    Target.localRotation = DriftCityData.ToUnity(Keyed.Matrix(Keyed.Rotation(Data.Rotations, t)));
                else if (Data.Euler != null)
                {
                    // Three curves of radians about X, Y and Z, composed Z·Y·X into one matrix.
                    float A(int axis) => Data.Euler[axis] != null && Data.Euler[axis].Count > 0 ? Keyed.Float(Data.Euler[axis], t) : 0f;
                    float x = A(0), y = A(1), z = A(2);
                    float cx = Mathf.Cos(x), sx = Mathf.Sin(x), cy = Mathf.Cos(y), sy = Mathf.Sin(y),
                        cz = Mathf.Cos(z), sz = Mathf.Sin(z);
                    Target.localRotation = DriftCityData.ToUnity(new Mat3
                    {
                        M00 = cy * cz, M01 = sx * sy * cz - cx * sz, M02 = cx * sy * cz + sx * sz,
                        M10 = cy * sz, M11 = sx * sy * sz + cx * cz, M12 = cx * sy * sz - sx * cz,
                        M20 = -sy, M21 = sx * cy, M22 = cx * cy,
                    });
                }
                if (Data.Scales != null && Data.Scales.Count > 0)
                    Target.localScale = Vector3.one * Keyed.Float(Data.Scales, t);
            }
        }

        /// <summary>Shows and hides a node: each key holds until the next one.</summary>
        public sealed class VisChannel : Channel
        {
            public GameObject Target;
            public KeyGroup<float> Keys;

            protected override void Pose(float t)
            {
                if (!Target || Keys == null || Keys.Count == 0) return;
                bool on = Keyed.Step(Keys, t) >= 0.5f;
                // Only a change is applied, so the node's components see one OnEnable/OnDisable per switch.
                if (Target.activeSelf != on) Target.SetActive(on);
            }
        }

        /// <summary>Fades a material: the keys are its alpha.</summary>
        public sealed class AlphaChannel : Channel
        {
            public Material Material;
            public KeyGroup<float> Keys;

            protected override void Pose(float t)
            {
                if (!Material || Keys == null || Keys.Count == 0) return;
                // _Color is where the builder put the diffuse colour and its alpha.
                var c = Material.GetColor("_Color");
                c.a = Mathf.Clamp01(Keyed.Float(Keys, t));
                Material.SetColor("_Color", c);
            }
        }

        /// <summary>Flips a material's base texture through a list of frames; the keys are frame indices.</summary>
        public sealed class FlipChannel : Channel
        {
            public Material Material;
            public Texture2D[] Textures;
            public KeyGroup<float> Keys;

            protected override void Pose(float t)
            {
                if (!Material || Textures == null || Textures.Length == 0 || Keys == null || Keys.Count == 0) return;
                int i = Mathf.Clamp(Mathf.FloorToInt(Keyed.Float(Keys, t)), 0, Textures.Length - 1);
                // A frame whose source did not resolve keeps the texture already shown.
                if (Textures[i]) Material.SetTexture("_MainTex", Textures[i]);
            }
        }

        /// <summary>
        /// Key sampling. The reader keeps only each key's time and value (tangents are skipped),
        /// so values are blended linearly, rotations spherically; times outside the keys hold the
        /// end values.
        /// </summary>
        static class Keyed
        {
            /// <summary>The key pair around t and how far t is between them.</summary>
            static int Around<T>(KeyGroup<T> g, float t, out float f)
            {
                f = 0f;
                int n = g.Count;
                if (n == 1 || t <= g.Times[0]) return 0;
                if (t >= g.Times[n - 1]) return n - 1;
                int hi = Array.BinarySearch(g.Times, t);
                if (hi >= 0) return hi;
                hi = ~hi;
                float a = g.Times[hi - 1], b = g.Times[hi];
                f = b - a > 1e-6f ? (t - a) / (b - a) : 0f;
                // A key index i with f > 0 means "between i and i + 1".
                return hi - 1;
            }

            public static float Float(KeyGroup<float> g, float t)
            {
                int i = Around(g, t, out float f);
                return f > 0f ? Mathf.Lerp(g.Values[i], g.Values[i + 1], f) : g.Values[i];
            }

            public static float Step(KeyGroup<float> g, float t)
            {
                int i = Around(g, t, out _);
                return g.Values[i];
            }

            public static Vec3 Vector(KeyGroup<Vec3> g, float t)
            {
                int i = Around(g, t, out float f);
                if (f <= 0f) return g.Values[i];
                var a = g.Values[i]; var b = g.Values[i + 1];
                return new Vec3(Mathf.Lerp(a.X, b.X, f), Mathf.Lerp(a.Y, b.Y, f), Mathf.Lerp(a.Z, b.Z, f));
            }

            public static Quat Rotation(KeyGroup<Quat> g, float t)
            {
                int i = Around(g, t, out float f);
                if (f <= 0f) return g.Values[i];
                var a = g.Values[i]; var b = g.Values[i + 1];
                var s = Quaternion.Slerp(new Quaternion(a.X, a.Y, a.Z, a.W), new Quaternion(b.X, b.Y, b.Z, b.W), f);
                return new Quat { W = s.w, X = s.x, Y = s.y, Z = s.z };
            }

            /// <summary>
            /// The rotation matrix of a file quaternion, renormalised, in the row-major form
            /// DriftCityData.ToUnity converts (the form HumanClip reaches by transposing).
            /// </summary>
            public static Mat3 Matrix(Quat q)
            {
                float l = Mathf.Sqrt(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
                // A zero-length quaternion is left as it is rather than divided by zero.
                if (l > 1e-6f) { q.W /= l; q.X /= l; q.Y /= l; q.Z /= l; }
                float w = q.W, x = q.X, y = q.Y, z = q.Z;
                return new Mat3
                {
                    M00 = 1f - 2f * (y * y + z * z), M01 = 2f * (x * y - w * z), M02 = 2f * (x * z + w * y),
                    M10 = 2f * (x * y + w * z), M11 = 1f - 2f * (x * x + z * z), M12 = 2f * (y * z - w * x),
                    M20 = 2f * (x * z - w * y), M21 = 2f * (y * z + w * x), M22 = 1f - 2f * (x * x + y * y),
                };
            }
        }
    }
}
