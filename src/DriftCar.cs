/*
 * Defines the player car component: its public tunables, events and read-only driving state, the
 * private model state shared by every part of the class, and the per-physics-tick entry point. On
 * each FixedUpdate the car does one of four things. It yields to another controller, feeds zero
 * input while the chat box is typing, respawns if a reset was requested, or reads the key bindings
 * and hands them to ApplyControls, which runs the stepped model. Awake caches the Rigidbody and
 * the spawn pose and loads level-1 ratings, so ratings exist before the first FixedUpdate. Start
 * tunes the suspension and finds the "Body" child that the visual tilt rotates.
 */
using System;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity
{
    /// <summary>
    /// The player car. Driving runs on the car's own model in small fixed steps, and the
    /// result is written to the Rigidbody as velocity and yaw rate; while the model drives,
    /// the wheel colliders only carry the suspension.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed partial class DriftCar : MonoBehaviour
    {
        /// <summary>
        /// Raised from ApplyContacts: true for the first contact with a non-kinematic rigidbody,
        /// false for a head-on wall hit that passes the one-second gauge cooldown. Handler
        /// exceptions are caught and logged.
        /// </summary>
        public event System.Action<bool> Crashed;
        /// <summary>
        /// Raised with the seconds spent with airState 1 or 2, on the first step back on the
        /// ground; handler exceptions are caught and logged.
        /// </summary>
        public event System.Action<float> Landed;

        /// <summary>
        /// Set by ApplyStats from the crash level. In SpeedLimit it scales only a nose-up pitch, so
        /// 0 keeps the full uphill loss and 0.6 keeps 40% of it.
        /// </summary>
        public float UphillSpeedLoss;
        public float CamN;
        public float CamH;
        /// <summary>
        /// Switches gauge fill to the battle formula, scales every gauge gain by PvpGaugeGain, adds
        /// the battle speed bonuses to the top speeds and routes traffic hits through the battle
        /// assists.
        /// </summary>
        public bool PvpMode;
        /// <summary>
        /// Multiplies Assists.BattleComboFill in the PvP fill rate, so zero combos leave only
        /// BattleFill.
        /// </summary>
        public int BattleCombos;
        /// <summary>
        /// When set, each hit on a non-kinematic rigidbody adds 5 gauge points before any assist
        /// roll.
        /// </summary>
        public bool CrashCapsule;
        /// <summary>
        /// Seconds left; Step counts it down. While positive, Damage does nothing and contacts
        /// don't slow the car.
        /// </summary>
        public float InvincibleTime;
        [Header("Booster")]
        public float BoostGauge;
        /// <summary>
        /// If set, Respawn uses the pose it returns; a null result falls back to the pose from
        /// SetSpawn or Awake.
        /// </summary>
        public Func<(Vector3, Quaternion)?> RespawnOverride;

        /// <summary>
        /// Index 0 and 1 are the front wheels (steered visually, checked first for lift-off), 2 and
        /// 3 the rear; null slots are skipped everywhere.
        /// </summary>
        public WheelCollider[] Wheels = new WheelCollider[4];
        public Transform[] WheelVisuals = new Transform[4];
        /// <summary>
        /// Applied after the steer and spin rotations in Update, one per wheel, to line each mesh
        /// up with its collider.
        /// </summary>
        public Quaternion[] WheelVisualOffsets = { Quaternion.identity, Quaternion.identity, Quaternion.identity, Quaternion.identity };

        [Header("From the ratings (vehicle\\levelmodifier.dat)")]
        public float TopSpeedKmh = 236f;
        public float BoostTopSpeedKmh = 336f;
        public float ReverseTopSpeedKmh = 100f;
        /// <summary>
        /// Multiplied by the current gear's ratio in DriveForce and cut back above RpmCut.
        /// </summary>
        public float EngineTorque = 191.9f;
        /// <summary>
        /// Subtracted as drag while grip-cornering forward on a radius wider than CornerDragRadius;
        /// CornerDragBoosting replaces it while boosting.
        /// </summary>
        public float CornerDrag = 4867f;
        public float CornerDragBoosting = 1990f;
        /// <summary>
        /// Scales the forward push that recovery converts from sideways slide, both after a drift
        /// and during the drift exit.
        /// </summary>
        public float DriftExitGain = 0.884f;
        /// <summary>
        /// Per-second speed loss rate against a wall, multiplied by Assists.CrashLoss and by how
        /// head-on the hit is.
        /// </summary>
        public float WallSpeedLoss = 99.7f;
        /// <summary>
        /// Gauge points removed by a wall hit at top speed (not in PvP). Damage also divides this
        /// and CarGaugeLoss by 1000 as the durability loss.
        /// </summary>
        public float WallGaugeLoss = 75.9f;
        public float CarGaugeLoss = 59.8f;
        /// <summary>
        /// Speed cap applied when a crash interrupts a drift.
        /// </summary>
        public float CrashKeepSpeedKmh = 100f;
        /// <summary>
        /// Seconds of boost from a full gauge; a partial gauge from StartBoostNow gives a
        /// proportional share.
        /// </summary>
        public float BoostDuration = 2.85f;
        /// <summary>
        /// Multiplies the drive force during a full boost or a mini boost.
        /// </summary>
        public float BoostForce = 2.95f;
        /// <summary>
        /// Seconds for passive fill at rate 1 to fill the gauge from empty.
        /// </summary>
        public float BoostFillSeconds = 70f;
        /// <summary>
        /// Degrees of steer at full input; Update also uses it for the visual front-wheel angle.
        /// </summary>
        public float MaxSteer = 45f;
        /// <summary>
        /// Put on the wheel colliders only while the model is not driving, so a car under external
        /// control or idle is held still.
        /// </summary>
        public float BrakeTorque = 4000f;

        [Header("Assists, Battle Zone and items (PHYSICS.md section 13)")]
        public CarAssists Assists = new CarAssists();
        /// <summary>
        /// Multiplies every gauge change in PvP, rewards and penalties alike.
        /// </summary>
        public float PvpGaugeGain = 1f;
        public float PvpFillRate = 1f;
        /// <summary>
        /// Kept in 0..1 and mirrored into CarEffects.Damage01 as 1 minus this value by SyncDamage.
        /// </summary>
        public float Durability = 1f;

        // The model steps at this interval inside each physics update.
        private const float Tick = 0.003f;

        private bool externalControl;
        private CarRoadState road;
        private Rigidbody body;
        private Vector3 resetPos;
        private Quaternion resetRot;
        private bool resetRequested;
        /// <summary>
        /// Planar velocity in m/s: x is world x and y is world z.
        /// </summary>
        private Vector2 vel;
        /// <summary>
        /// Body yaw in radians; 0 points along +z and positive turns toward +x, matching Dir.
        /// </summary>
        private float heading;
        /// <summary>
        /// Yaw of the direction of travel (reversed in reverse gear); slip is heading minus this.
        /// </summary>
        private float velAngle;
        private float slip;
        /// <summary>
        /// slipF filters the slip angle target, latF the lateral acceleration, yawF the yaw rate;
        /// rollF and pitchF below drive only the visual body tilt.
        /// </summary>
        private Spring slipF;
        private Spring latF;
        private Spring yawF;
        private Spring rollF;
        private Spring pitchF;
        private float latOut;
        private float slipT;
        private float latT;
        private float yawT;
        /// <summary>
        /// 0 grip, 1 drifting while the drift button is held, 2 drift exit until the body lines up
        /// with travel again.
        /// </summary>
        private int state;
        /// <summary>
        /// +1 or -1 for the side of the current or last turn, 0 when none.
        /// </summary>
        private int driftDir;
        private float driftSteer;
        private float driftHeading;
        private float exitGain;
        private float recoveryTimer;
        private bool mtRecover;
        private bool mtRecoverStarted;
        /// <summary>
        /// 0 none; ±1 watching for the heading to swing back after going straight; ±2 holding the
        /// heading at snapHeading until the slip settles or one second passes.
        /// </summary>
        private int snap;
        private float snapHeading;
        private float snapLat;
        private float snapTimer;
        private float prevHeading;
        private float boostTimer;
        private float boostDelay;
        private float boostUsedGauge;
        private float reverseHold;
        /// <summary>
        /// Seconds of engine boost left from turbo start or the drift booster; it multiplies drive
        /// force but doesn't lift the speed cap like a full boost.
        /// </summary>
        private float miniBoost;
        /// <summary>
        /// Seconds of turbo stop left; it ends early as soon as brake is released.
        /// </summary>
        private float stopTimer;
        private float postDriftWindow;
        private float driftPeakSlip;
        private bool prevThrottle;
        private bool prevBrake;
        private bool prevDrift;
        private bool wasBoosting;
        private float rpm;
        private float longForce;
        private float driftTime;
        private float airTime;
        private float jumpCooldown;
        private float clock;
        private Vector3 lastJumpPos;
        private float reverseRpm;
        private float downshiftRpm;
        /// <summary>
        /// False forces ResetModel on the next SyncFromBody, for example after Respawn.
        /// </summary>
        private bool synced;
        /// <summary>
        /// Whether wheel friction is currently zeroed for the model; SetDriveMode acts only when
        /// this changes.
        /// </summary>
        private bool modelDriving;
        private bool wheelsConfigured;
        private bool hitWall;
        private bool hitObject;
        private bool pendingCrash;
        private bool hitObjectEnter;
        private Vector2 wallNormal;
        private Vector2 objectNormal;
        /// <summary>
        /// What ApplyToBody last wrote; SyncFromBody compares the body against these to notice
        /// outside moves.
        /// </summary>
        private float appliedYaw;
        private Vector3 appliedPos;
        /// <summary>
        /// Fixed updates since the last ApplyControls; under external control more than 3 hands the
        /// wheels their friction back.
        /// </summary>
        private int idleSteps;
        /// <summary>
        /// 0 ground, 1 front wheels off, 2 all wheels off, 3 landing; set by UpdateGround.
        /// </summary>
        private int airState;
        private int groundedWheels;
        private float landTimer;
        private float bodyPitch;
        private Transform bodyVisual;
        private Quaternion bodyBaseRot;
        private float steerInput;
        private float steerVisual;
        private float steerVisualVel;
        private float wheelSpin;
        private CarEffects effects;

        /// <summary>Mass of the slip, lateral and yaw filters: raised when a drift starts or ends and eased back to 1.</summary>
        private float filterMass = 1f;
        /// <summary>Mass of the body roll filter: 4 at a drift start, eased back to 1.</summary>
        private float rollMass = 1f;
        /// <summary>Camera follow lag: 4 at a drift start, eased back to 1.</summary>
        private float camLag = 1f;
        /// <summary>
        /// A drift can start only after the button has been released since the last start, so
        /// holding it doesn't chain drifts.
        /// </summary>
        private bool driftArmed = true;
        /// <summary>
        /// Starts at -10 so the 0.5 s drift-held window in AssistInput is closed at startup.
        /// </summary>
        private float driftReleasedAt = -10f;
        private float lastDamageClock = -10f;
        private int gear = 1;
        /// <summary>
        /// Engine rpm per m/s for each forward gear, filled by UpdateGearing.
        /// </summary>
        private readonly float[] gearRpm = new float[5];
        private float lastHitClock = -10f;
        private float lastGaugeHitClock = -10f;
        private Vector3 groundNormal = Vector3.up;
        /// <summary>
        /// Forward and sideways stiffness per wheel, saved once before the model first zeroes them.
        /// </summary>
        private readonly float[] wheelFriction = new float[8];
        private readonly RaycastHit[] rayHits = new RaycastHit[8];
        /// <summary>
        /// -1 means nothing has been written yet, so the first SyncDamage takes durability from the
        /// effects.
        /// </summary>
        private float damageWritten = -1f;

        public float MiniBoostTimeLeft { get { return miniBoost; } }
        public bool TurboStopping { get { return stopTimer > 0f; } }
        public bool Boosting { get; private set; }
        /// <summary>Slip angle in degrees while moving: how far the body is yawed past its direction of travel.</summary>
        public float SlipAngle { get; private set; }
        public bool Braking { get; private set; }
        public bool Handbrake { get; private set; }
        public int Gear { get { return gear; } }
        public float Rpm { get { return rpm; } }
        public int DriftState { get { return state; } }
        /// <summary>
        /// Landing (state 3) counts as grounded here.
        /// </summary>
        public bool Airborne { get { return airState == 1 || airState == 2; } }
        public float CameraLag { get { return camLag; } }
        public float BoostTimeLeft { get { return boostTimer; } }
        public float AirTime { get { return airTime; } }

        /// <summary>
        /// Horizontal Rigidbody speed in m/s times 3.6; vertical motion is ignored, and 0 is
        /// returned before the body is found.
        /// </summary>
        public float SpeedKmh
        {
            get
            {
                if (!body)
                {
                    return 0f;
                }
                return new Vector2(body.linearVelocity.x, body.linearVelocity.z).magnitude * 3.6f;
            }
        }

        /// <summary>
        /// E.g. BoostGauge 0.5 reads as 50; writing 130 stores 1 and writing -20 stores 0.
        /// </summary>
        private float Gauge
        {
            get { return BoostGauge * GaugeMax; }
            set { BoostGauge = Mathf.Clamp01(value / GaugeMax); }
        }

        /// <summary>
        /// Runs ApplyStats so ratings, gearing and suspension are set before the first FixedUpdate;
        /// the saved pose is the default respawn point.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            body.mass = Mass;
            body.maxAngularVelocity = 50f;
            resetPos = transform.position;
            resetRot = transform.rotation;
            heading = transform.eulerAngles.y * Mathf.Deg2Rad;
            ApplyStats(1, 1, 1, 1);
        }

        private void Start()
        {
            TuneSuspension();
            bodyVisual = transform.Find("Body");
            if (bodyVisual)
            {
                bodyBaseRot = bodyVisual.localRotation;
            }
        }

        private void FixedUpdate()
        {
            // Counts up every tick; ApplyControls sets it back to 0.
            idleSteps++;
            if (ExternalControl)
            {
                resetRequested = false;
                // No ApplyControls call for over three ticks means the other controller isn't
                // using the model, so wheels get friction back and stale contacts are dropped.
                if (idleSteps > 3)
                {
                    SetDriveMode(false);
                    ClearHits();
                }
                return;
            }
            if (ChatBox.Typing)
            {
                resetRequested = false;
                // Zero input keeps the model running so the car coasts and stays in sync with the
                // body while chat has the keys.
                ApplyControls(0f, 0f, false, Time.fixedDeltaTime, false);
                return;
            }
            float throttle;
            float steer;
            bool drift;
            ReadInput(out throttle, out steer, out drift);
            // A respawn takes this tick's place; driving resumes on the next one.
            if (resetRequested)
            {
                resetRequested = false;
                Respawn();
                return;
            }
            ApplyControls(throttle, steer, drift, Time.fixedDeltaTime, ReadBoost());
        }
    }
}
