// Stand-in for the Unity engine: ParticleSystem, its module structs and value types, and
// ParticleSystemRenderer. Data only: nothing is simulated or drawn. The modules are structs that
// write through to their system, as in the engine, so `var m = ps.main; m.loop = false;` changes
// the system. Emitted particles are remembered with their death time, so particleCount falls as
// they expire on the game clock.

using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        SingleSidedEdge = 12,
        Rectangle = 18
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5
    }

    public enum ParticleSystemInheritVelocityMode
    {
        Initial = 0,
        Current = 1
    }

    public enum ParticleSystemSubEmitterType
    {
        Birth = 0,
        Collision = 1,
        Death = 2,
        Trigger = 3,
        Manual = 4
    }

    [System.Flags]
    public enum ParticleSystemSubEmitterProperties
    {
        InheritNothing = 0,
        InheritColor = 1,
        InheritSize = 2,
        InheritRotation = 4,
        InheritLifetime = 8,
        InheritDuration = 16,
        InheritEverything = 31
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // All module settings, shared by the module structs handed out.
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public MinMaxCurve gravityModifier = 0f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one;
            public float shapeRadius = 1f;

            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve velocityX, velocityY, velocityZ;

            public bool forceEnabled;
            public ParticleSystemSimulationSpace forceSpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve forceX, forceY, forceZ;

            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = new MinMaxGradient(Color.white);

            public bool sizeEnabled;
            public MinMaxCurve sizeOverLifetime = 1f;

            public bool rotationEnabled;
            public MinMaxCurve rotationZ = 0f;

            public bool inheritEnabled;
            public ParticleSystemInheritVelocityMode inheritMode = ParticleSystemInheritVelocityMode.Initial;
            public MinMaxCurve inheritCurve = 0f;

            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;

            public bool subEmittersEnabled;
            public readonly List<(ParticleSystem system, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties props)> subEmitters =
                new List<(ParticleSystem, ParticleSystemSubEmitterType, ParticleSystemSubEmitterProperties)>();
        }

        internal readonly Settings S = new Settings();
        // Death times (on Time.time) of the particles emitted so far.
        readonly List<float> alive = new List<float>();
        /// <summary>
        /// S.playOnAwake is never read, so a system whose playOnAwake is set to false still reports
        /// isPlaying as true, whereas Unity leaves such a system stopped until Play is called.
        /// </summary>
        bool playing = true; // a new system plays on its own (playOnAwake)
        bool paused;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => playing && !paused;
        public bool isStopped => !playing && particleCount == 0;

        /// <summary>Particles still alive at the current game time (at most maxParticles).</summary>
        public int particleCount
        {
            get
            {
                float now = Time.time;
                // Only Emit adds entries to alive, so rateOverTime and bursts never raise this
                // count, whereas Unity's count includes the particles its emission module spawns
                // while the system plays.
                alive.RemoveAll(t => t <= now);
                return alive.Count;
            }
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren)
                return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.playing = true;
                ps.paused = false;
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.playing = false;
                ps.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                    ps.alive.Clear();
            }
        }

        /// <summary>
        /// Clears this system only; Unity's Clear takes withChildren, which defaults to true, and
        /// so also clears child systems.
        /// </summary>
        public void Clear()
        {
            alive.Clear();
        }

        /// <summary>Adds particles with the given overrides; their lifetime comes from the
        /// parameters or else from the main module's start lifetime.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            // Every particle of one call gets the same lifetime. A TwoConstants start lifetime of
            // 2 to 4 gives each particle 3 seconds through Typical, and a curve mode gives just
            // the multiplier, whereas Unity draws a random value per particle or evaluates the
            // curve.
            float life = emitParams.HasLifetime ? emitParams.startLifetime : S.startLifetime.Typical;
            float death = Time.time + life;
            int room = S.maxParticles - particleCount;
            for (int i = 0; i < count && i < room; i++)
                alive.Add(death);
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            /// <summary>
            /// constant is a value of its own here, so a MinMaxCurve built from 2 to 4 reads
            /// constant as 0; in Unity, constant reads and writes the same value as constantMax,
            /// and would read 4.
            /// </summary>
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constant = 0f;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constant = 0f;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>A representative value (the mean of a random range, the curve multiplier).</summary>
            internal float Typical
            {
                get
                {
                    switch (mode)
                    {
                        case ParticleSystemCurveMode.TwoConstants: return (constantMin + constantMax) * 0.5f;
                        case ParticleSystemCurveMode.Curve:
                        case ParticleSystemCurveMode.TwoCurves: return curveMultiplier;
                        default: return constant;
                    }
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }

            public Burst(float time, short minCount, short maxCount)
            {
                this.time = time;
                this.minCount = minCount;
                this.maxCount = maxCount;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }
        }

        public struct EmitParams
        {
            Vector3 pos, vel;
            float size, life, rot, angVel;
            Color32 col;

            /// <summary>
            /// Only the lifetime records whether it was set; position, velocity, size, colour and
            /// rotation are stored but never read by Emit, whereas Unity applies each one that was
            /// set to the emitted particles.
            /// </summary>
            internal bool HasLifetime { get; private set; }

            public Vector3 position
            {
                get => pos;
                set => pos = value;
            }

            public Vector3 velocity
            {
                get => vel;
                set => vel = value;
            }

            public float startSize
            {
                get => size;
                set => size = value;
            }

            public float startLifetime
            {
                get => life;
                set
                {
                    life = value;
                    HasLifetime = true;
                }
            }

            public Color32 startColor
            {
                get => col;
                set => col = value;
            }

            public float rotation
            {
                get => rot;
                set => rot = value;
            }

            public float angularVelocity
            {
                get => angVel;
                set => angVel = value;
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) => this.ps = ps;

            public float duration { get => ps.S.duration; set => ps.S.duration = value; }
            public bool loop { get => ps.S.loop; set => ps.S.loop = value; }
            public bool playOnAwake { get => ps.S.playOnAwake; set => ps.S.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.S.startLifetime; set => ps.S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.S.startSpeed; set => ps.S.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.S.startSize; set => ps.S.startSize = value; }
            public MinMaxCurve startRotation { get => ps.S.startRotation; set => ps.S.startRotation = value; }
            public MinMaxGradient startColor { get => ps.S.startColor; set => ps.S.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.S.gravityModifier; set => ps.S.gravityModifier = value; }
            public int maxParticles { get => ps.S.maxParticles; set => ps.S.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.S.simulationSpace; set => ps.S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.S.scalingMode; set => ps.S.scalingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.emissionEnabled; set => ps.S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.S.rateOverTime; set => ps.S.rateOverTime = value; }
            public int burstCount => ps.S.bursts.Length;

            public void SetBursts(Burst[] bursts)
            {
                ps.S.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.shapeEnabled; set => ps.S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.S.shapeType; set => ps.S.shapeType = value; }
            public Vector3 scale { get => ps.S.shapeScale; set => ps.S.shapeScale = value; }
            public float radius { get => ps.S.shapeRadius; set => ps.S.shapeRadius = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.velocityEnabled; set => ps.S.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.S.velocitySpace; set => ps.S.velocitySpace = value; }
            public MinMaxCurve x { get => ps.S.velocityX; set => ps.S.velocityX = value; }
            public MinMaxCurve y { get => ps.S.velocityY; set => ps.S.velocityY = value; }
            public MinMaxCurve z { get => ps.S.velocityZ; set => ps.S.velocityZ = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.forceEnabled; set => ps.S.forceEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.S.forceSpace; set => ps.S.forceSpace = value; }
            public MinMaxCurve x { get => ps.S.forceX; set => ps.S.forceX = value; }
            public MinMaxCurve y { get => ps.S.forceY; set => ps.S.forceY = value; }
            public MinMaxCurve z { get => ps.S.forceZ; set => ps.S.forceZ = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.colorEnabled; set => ps.S.colorEnabled = value; }
            public MinMaxGradient color { get => ps.S.colorOverLifetime; set => ps.S.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.sizeEnabled; set => ps.S.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.S.sizeOverLifetime; set => ps.S.sizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.rotationEnabled; set => ps.S.rotationEnabled = value; }
            public MinMaxCurve z { get => ps.S.rotationZ; set => ps.S.rotationZ = value; }
        }

        public struct InheritVelocityModule
        {
            readonly ParticleSystem ps;
            internal InheritVelocityModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.inheritEnabled; set => ps.S.inheritEnabled = value; }
            public ParticleSystemInheritVelocityMode mode { get => ps.S.inheritMode; set => ps.S.inheritMode = value; }
            public MinMaxCurve curve { get => ps.S.inheritCurve; set => ps.S.inheritCurve = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.noiseEnabled; set => ps.S.noiseEnabled = value; }
            public MinMaxCurve strength { get => ps.S.noiseStrength; set => ps.S.noiseStrength = value; }
            public float frequency { get => ps.S.noiseFrequency; set => ps.S.noiseFrequency = value; }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem ps;
            internal SubEmittersModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.S.subEmittersEnabled; set => ps.S.subEmittersEnabled = value; }
            public int subEmittersCount => ps.S.subEmitters.Count;

            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)
            {
                ps.S.subEmitters.Add((subEmitter, type, properties));
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
