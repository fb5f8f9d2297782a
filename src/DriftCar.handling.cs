/*
 * Turns the four rating levels into driving numbers and derives gearing, suspension and speed caps
 * from them. ApplyStats reads each rating through LevelTable. LevelTable reads per-level floats
 * from vehicle\levelmodifier.dat once a game file system is available, and otherwise interpolates
 * the built-in sample curves. ApplyStats then picks up the player's assists and refreshes gear
 * ratios and suspension. NormalTop and BoostTop combine the rated top speeds with pitch, assist
 * and battle bonuses and the MittronFuel cap. DriveForce turns the current gear, rpm and boost
 * state into the longitudinal force that Step uses.
 */
using System;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity
{
    /// <summary>Ratings, gearing and speed limits for <see cref="DriftCar"/>.
    /// Split out so tuning these numbers doesn't crowd the rest of the controller.</summary>
    public sealed partial class DriftCar
    {
        /// <summary>
        /// Written to the Rigidbody in Awake and ApplyStats, and used as the model's mass for every
        /// force in Step.
        /// </summary>
        private const float Mass = 800f;
        private const float WheelBase = 2.8f;
        private const float CgHeight = 0.25f;
        private const float CgToAxle = 1.4f;
        private const float G = 9.8f;
        private const float CorneringStiffness = 10000f;
        private const float Understeer = 0.2f;
        private const float UndersteerSliding = 0.03f;
        private const float MinRadius = 3f;
        /// <summary>
        /// Slip limits in radians: the first clamps the grip-mode slip target, the second clamps
        /// slip everywhere.
        /// </summary>
        private const float GripSlipLimit = 0.17453292f;
        private const float SlipLimit = 1.9198622f;
        private const float DriftSteerGain = 1.2f;
        private const float DriftTurnSlip = 0.7853982f;
        /// <summary>
        /// Speeds in this group are in m/s and are compared with vel.magnitude.
        /// </summary>
        private const float DriftMinSpeed = 19.444445f;
        private const float DriftKeepSpeed = 11.111112f;
        private const float DriftEndAngle = 0.2617994f;
        private const float CoastForce = 2000f;
        private const float LimiterForce = 20000f;
        private const float BrakeForce = 25000f;
        private const float SlowSurfaceSpeed = 41.666668f;
        private const float SlowSurfaceDrag = 5000f;
        private const float DriftDrag = 8000f;
        private const float DriftDragSpeed = 16.666668f;
        private const float SlideFriction = 300f;
        private const float SpinDrag = 500f;
        private const float CornerDragRadius = 30f;
        private const float ReverseTorque = 180f;
        private const float ReverseDragSpeed = 5.555556f;
        private const int TopGear = 5;
        private const float FirstGearRpm = 6500f;
        private const float TopGearRpm = 7000f;
        private const float FirstGearShare = 0.1838f;
        private const float RpmCut = 7000f;
        private const float RpmCutRange = 3000f;
        private const float RpmMax = 8000f;
        private const float ShiftMargin = 400f;
        private const float RpmToRad = 0.10471976f;
        private const float BoostDelay = 0.2f;
        private const float GaugeMax = 100f;
        private const float MiniBoostTime = 1f;
        private const float TurboStopTime = 1f;
        private const float TurboStopScale = 40f;

        /// <summary>Share of the assist speed bonuses that applies to this car.</summary>
        public static float ServiceSpeedFactor = 0.8f;

        /// <summary>Sets the car's ratings from the level table: accel, speed, crash and boost levels.</summary>
        public void ApplyStats(int accel, int speed, int crash, int boost)
        {
            TopSpeedKmh = LevelTable.Get(2000, speed);
            BoostTopSpeedKmh = LevelTable.Get(2001, speed);
            ReverseTopSpeedKmh = LevelTable.Get(2002, speed);
            EngineTorque = LevelTable.Get(3000, accel);
            CornerDrag = LevelTable.Get(3001, accel);
            CornerDragBoosting = LevelTable.Get(3002, accel);
            DriftExitGain = LevelTable.Get(3003, accel);
            WallSpeedLoss = LevelTable.Get(4000, crash);
            WallGaugeLoss = LevelTable.Get(4005, crash);
            CarGaugeLoss = LevelTable.Get(4004, crash);
            // With no positive car-hit loss, it falls back to 79% of the wall loss, e.g. 75.9
            // gives about 59.96.
            if (CarGaugeLoss <= 0f)
            {
                CarGaugeLoss = WallGaugeLoss * 0.79f;
            }
            UphillSpeedLoss = LevelTable.Get(4012, crash);
            CrashKeepSpeedKmh = LevelTable.Get(4014, crash);
            BoostDuration = LevelTable.Get(5000, boost);
            BoostForce = LevelTable.Get(5001, boost);
            // The floor keeps the fill divisor in Step above zero.
            BoostFillSeconds = Mathf.Max(0.1f, LevelTable.Get(5002, boost));

            GameFlow flow = GameFlow.Instance;
            // Only the player car picks up the current assists; if CarAssists.Current throws, the
            // previous Assists stay and a warning is logged.
            if (flow != null && flow.PlayerCar == this)
            {
                try
                {
                    Assists = CarAssists.Current;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("assists: " + ex.Message);
                }
            }
            if (!body)
            {
                body = GetComponent<Rigidbody>();
            }
            if (body)
            {
                body.mass = Mass;
            }
            // Gearing depends on the new top speeds and suspension on the body mass, so both are
            // refreshed last.
            UpdateGearing();
            TuneSuspension();
        }

        /// <summary>
        /// Each wheel gets stiffness = corner mass × 11.309733² and damping 0.76 × √(k × m), i.e.
        /// 0.38 of critical damping. At 800 kg a corner carries 200 kg, giving k ≈ 25582 and damper
        /// ≈ 1719.
        /// </summary>
        public void TuneSuspension()
        {
            if (!body)
            {
                body = GetComponent<Rigidbody>();
            }
            if (!body)
            {
                return;
            }
            float cornerMass = body.mass / 4f;
            float stiffness = cornerMass * Mathf.Pow(11.309733f, 2f);
            foreach (WheelCollider wheel in Wheels)
            {
                if (wheel)
                {
                    wheel.suspensionDistance = 0.25f;
                    JointSpring spring = wheel.suspensionSpring;
                    spring.spring = stiffness;
                    spring.damper = 0.76f * Mathf.Sqrt(stiffness * cornerMass);
                    spring.targetPosition = 0.5f;
                    wheel.suspensionSpring = spring;
                }
            }
        }

        /// <summary>
        /// Spaces five gear ratios geometrically so first gear reaches FirstGearRpm at
        /// FirstGearShare of top speed and top gear reaches TopGearRpm at top speed. At 236 km/h
        /// (65.56 m/s): first ratio ≈ 539.5, top ≈ 106.8, step ≈ 0.667, giving ≈ 539.5, 359.8,
        /// 240.0, 160.1, 106.8 rpm per m/s.
        /// </summary>
        private void UpdateGearing()
        {
            float topSpeed = Mathf.Max(1f, TopSpeedKmh / 3.6f);
            float firstRatio = FirstGearRpm / (FirstGearShare * topSpeed);
            float topRatio = TopGearRpm / topSpeed;
            float ratioStep = 1f / Mathf.Pow(firstRatio / topRatio, 1f / (TopGear - 1));
            for (int i = 0; i < TopGear; i++)
            {
                gearRpm[i] = firstRatio * Mathf.Pow(ratioStep, i);
            }
            reverseRpm = TopGearRpm / Mathf.Max(1f, ReverseTopSpeedKmh / 3.6f);
            // An upshift at 6900 rpm drops rpm to about 6900 × ratioStep. The downshift point sits
            // ShiftMargin below 6500 × ratioStep, about 3935 in the example above, so shifts don't
            // alternate.
            downshiftRpm = (int)(FirstGearRpm * ratioStep) - ShiftMargin;
        }

        /// <summary>
        /// Assist speed bonus in m/s, added to both top speeds.
        /// </summary>
        private float SpeedAdd
        {
            get { return Assists.SpeedKmh * ServiceSpeedFactor / 3.6f; }
        }

        /// <summary>
        /// Pitch-adjusted rated top speed plus assist bonuses (and the battle bonus in PvP), capped
        /// by MittronFuel.TopSpeedCapKmh.
        /// </summary>
        private float NormalTop()
        {
            float top = SpeedLimit(TopSpeedKmh / 3.6f, false) + SpeedAdd;
            if (PvpMode)
            {
                top += Assists.BattleSpeedKmh * ServiceSpeedFactor / 3.6f;
            }
            return Mathf.Min(top, MittronFuel.TopSpeedCapKmh(this) / 3.6f);
        }

        private float BoostTop()
        {
            float top = SpeedLimit(BoostTopSpeedKmh / 3.6f, true) + SpeedAdd;
            if (PvpMode)
            {
                float factor = ServiceSpeedFactor / 3.6f;
                // In PvP the boost top is never below the normal top plus the battle speed bonus,
                // even when the boost ratings are lower.
                top = Mathf.Max(top + Assists.BattleBoostKmh * factor, Assists.BattleSpeedKmh * factor + SpeedAdd + SpeedLimit(TopSpeedKmh / 3.6f, false));
            }
            return Mathf.Min(top, MittronFuel.TopSpeedCapKmh(this) / 3.6f);
        }

        /// <summary>
        /// Force in newtons = torque × gear ratio × RpmToRad, times BoostForce under engine boost.
        /// In first gear with the example ratio, 191.9 × 539.5 × 0.10472 ≈ 10840 N.
        /// </summary>
        private float DriveForce(bool boosting, bool engineBoost)
        {
            float torque;
            float ratio;
            if (gear < 1)
            {
                torque = ReverseTorque * (1f + Assists.ReverseAccel);
                ratio = reverseRpm;
            }
            else
            {
                ratio = gearRpm[gear - 1];
                // Boosting in top gear ignores the rpm cut so the boost can push past the normal
                // limit.
                if (boosting && gear == TopGear)
                {
                    torque = EngineTorque;
                }
                else if (rpm > RpmCut)
                {
                    // Torque fades linearly above RpmCut, reaching zero RpmCutRange later; at 8500
                    // rpm half the torque is left.
                    torque = EngineTorque * (1f - Mathf.Min(rpm - RpmCut, RpmCutRange) / RpmCutRange);
                }
                else
                {
                    torque = EngineTorque;
                }
            }
            return torque * ratio * RpmToRad * (engineBoost ? BoostForce : 1f);
        }

        /// <summary>Top speed adjusted for the body's pitch: uphill loses speed, downhill gains it (half as much while boosting).</summary>
        private float SpeedLimit(float vmax, bool boosting)
        {
            float grade = (bodyPitch <= 0f ? 1f : 1f - UphillSpeedLoss) * bodyPitch;
            if (boosting && bodyPitch < 0f)
            {
                grade *= 0.5f;
            }
            return ((gear > 0 ? -1f : 1f) * grade + 1f) * vmax;
        }

        /// <summary>Per-level ratings read from vehicle\levelmodifier.dat, with sampled curves as the fallback.</summary>
        private static class LevelTable
        {
            /// <summary>
            /// Null until a load succeeds. triedFiles remembers the file system object that failed,
            /// so loading is retried only when DriftCityData.Files changes.
            /// </summary>
            private static byte[] data;
            private static object triedFiles;
            private static int[] ids;
            private static int[] idSection;
            private static int[] idColumn;
            private static int[] sectionStart;
            private static int[] sectionWidth;

            /// <summary>
            /// Reads row `level` of the id's column: offset = sectionStart + (level × width +
            /// column) × 4. E.g. width 4, column 2, level 10 gives start + 168.
            /// </summary>
            public static float Get(int id, int level)
            {
                level = Mathf.Clamp(level, 1, 999);
                if (TryLoad())
                {
                    int index = Array.IndexOf(ids, id);
                    if (index >= 0)
                    {
                        int section = idSection[index];
                        int offset = sectionStart[section] + (level * sectionWidth[section] + idColumn[index]) * 4;
                        // A read past the end of the file falls through to the sample curves.
                        if (offset + 4 <= data.Length)
                        {
                            return BitConverter.ToSingle(data, offset);
                        }
                    }
                }
                // An id with no sample row returns 0; e.g. 4004 has none, so ApplyStats then
                // derives CarGaugeLoss from the wall loss.
                int sample = Array.IndexOf(SampleIds, id);
                if (sample < 0)
                {
                    return 0f;
                }
                // Interpolates between the samples on both sides of the level; band 19 spans 950
                // to 999. Level 75 is band 1 with t = 0.5, so id 2000 gives (253.3 + 269.8) / 2 =
                // 261.55.
                int band = Mathf.Min(level / 50, 19);
                int from = band * 50;
                int to = band == 19 ? 999 : from + 50;
                return Mathf.Lerp(Samples[sample][band], Samples[sample][band + 1], (float)(level - from) / (to - from));
            }

            /// <summary>
            /// Header: a four-byte signature, four int32 section widths at bytes 8–23, then one
            /// int32 id per column from byte 24, then the section data in order.
            /// </summary>
            private static bool TryLoad()
            {
                if (data != null)
                {
                    return true;
                }
                GameFileSystem files = DriftCityData.Files;
                if (files == null || (object)files == triedFiles)
                {
                    return false;
                }
                triedFiles = files;
                byte[] bytes;
                if (!files.TryRead("vehicle\\levelmodifier.dat", out bytes))
                {
                    return false;
                }
                if (bytes.Length < 24 || bytes[0] != 'D' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'B')
                {
                    return false;
                }
                int[] widths = new int[4];
                int total = 0;
                for (int s = 0; s < 4; s++)
                {
                    widths[s] = BitConverter.ToInt32(bytes, 8 + s * 4);
                    total += widths[s];
                }
                // Rejects a width total outside 1..256 or a file too short for the id list; data
                // reads are bounds-checked in Get.
                if (total <= 0 || total > 256 || bytes.Length < 24 + total * 4)
                {
                    return false;
                }
                ids = new int[total];
                idSection = new int[total];
                idColumn = new int[total];
                sectionStart = new int[4];
                sectionWidth = new int[4];
                int start = 24 + total * 4;
                int n = 0;
                for (int s = 0; s < 4; s++)
                {
                    sectionStart[s] = start;
                    sectionWidth[s] = widths[s];
                    for (int column = 0; column < widths[s]; column++, n++)
                    {
                        ids[n] = BitConverter.ToInt32(bytes, 24 + n * 4);
                        idSection[n] = s;
                        idColumn[n] = column;
                    }
                    // Each section is 1001 rows deep, covering rows 0 to 1000.
                    start += widths[s] * 4 * 1001;
                }
                data = bytes;
                return true;
            }

            /// <summary>
            /// Row i of Samples belongs to id i here, so the two arrays must stay in the same
            /// order.
            /// </summary>
            private static readonly int[] SampleIds = { 2000, 2001, 2002, 3000, 3001, 3002, 3003, 4000, 4005, 4012, 4014, 5000, 5001, 5002 };

            // One row per id above, sampled every 50 levels (the last at 999).
            private static readonly float[][] Samples =
            {
                new float[] { 236f, 253.3f, 269.8f, 285.6f, 300.7f, 315f, 328.5f, 341.3f, 353.2f, 364.3f, 374.6f, 384f, 392.5f, 400.2f, 407f, 412.8f, 418.3f, 423.8f, 429.3f, 434.8f, 440.2f },
                new float[] { 336f, 352.9f, 369.2f, 384.9f, 399.8f, 414f, 427.5f, 440.2f, 452.2f, 463.3f, 473.7f, 483.2f, 491.8f, 499.6f, 506.5f, 512.5f, 518f, 523.5f, 529f, 534.5f, 539.9f },
                new float[] { 100f, 110.4f, 120.1f, 129.1f, 137.4f, 145.1f, 152.1f, 158.5f, 161f, 161f, 161f, 161f, 161f, 161f, 161f, 161f, 161f, 161f, 161f, 161f, 161f },
                new float[] { 191.9f, 198.2f, 209.4f, 225.8f, 247.4f, 274f, 305.3f, 340.5f, 378.7f, 418.7f, 459.2f, 498.5f, 534.7f, 565.7f, 589f, 602.2f, 607.3f, 607.3f, 607.3f, 607.3f, 607.3f },
                new float[] { 4867f, 3511f, 2516f, 1803f, 1292f, 925.5f, 663.1f, 475.2f, 340.5f, 244f, 174.8f, 125.3f, 89.75f, 64.31f, 46.08f, 33.02f, 23.66f, 23.66f, 23.66f, 23.66f, 23.66f },
                new float[] { 1990f, 1550f, 1207f, 940f, 732.1f, 570.2f, 444f, 345.8f, 269.3f, 209.7f, 163.4f, 127.2f, 99.08f, 77.16f, 60.09f, 46.8f, 36.45f, 36.45f, 36.45f, 36.45f, 36.45f },
                new float[] { 0.8836f, 0.8988f, 0.9167f, 0.9379f, 0.9629f, 0.9924f, 1.027f, 1.068f, 1.08f, 1.092f, 1.103f, 1.114f, 1.125f, 1.137f, 1.148f, 1.159f, 1.17f, 1.17f, 1.17f, 1.17f, 1.17f },
                new float[] { 99.7f, 86.08f, 75.12f, 66.31f, 59.21f, 53.5f, 48f, 43f, 38f, 33f, 28f, 23f, 20f, 20f, 20f, 20f, 20f, 20f, 20f, 20f, 20f },
                new float[] { 75.88f, 70.6f, 66.48f, 63.28f, 60.79f, 58.84f, 57.33f, 56.15f, 55.23f, 54.52f, 53.96f, 53.53f, 53.19f, 52.93f, 52.72f, 52.56f, 50f, 50f, 50f, 50f, 50f },
                new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 0.0025f, 0.1275f, 0.2525f, 0.3775f, 0.5025f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f, 0.6f },
                new float[] { 100f, 109.4f, 118.8f, 128.1f, 137.5f, 146.9f, 156.2f, 165.6f, 175f, 184.4f, 193.8f, 203.1f, 212.5f, 221.9f, 231.2f, 240.6f, 250f, 250f, 250f, 250f, 250f },
                new float[] { 2.85f, 3.35f, 3.849f, 4.349f, 4.848f, 5.348f, 5.847f, 6.347f, 6.846f, 7.346f, 7.845f, 8.345f, 8.844f, 9.344f, 9.843f, 10.34f, 10.84f, 11.34f, 11.84f, 12.34f, 12.83f },
                new float[] { 2.95f, 3.005f, 3.06f, 3.115f, 3.17f, 3.225f, 3.28f, 3.335f, 3.39f, 3.445f, 3.499f, 3.554f, 3.609f, 3.664f, 3.719f, 3.774f, 3.829f, 3.884f, 3.939f, 3.994f, 4.048f },
                new float[] { 70f, 65.81f, 62.04f, 58.66f, 55.66f, 53.01f, 50.68f, 48.66f, 46.92f, 45.45f, 44.21f, 43.19f, 42.36f, 41.7f, 41.19f, 40.81f, 40.53f, 40.33f, 40.19f, 40.09f, 40f },
            };
        }
    }
}
