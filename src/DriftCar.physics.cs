/*
 * Advances the car's planar model by one small time step. Each step handles input, the drift state
 * machine, boost timers, forces and integration, wall and object contacts, heading, gears, and
 * landing. ApplyControls calls Step one or more times per physics update. Step reads and writes
 * the shared model fields (vel, heading, velAngle, slip, state and the Spring filters) and ends by
 * publishing Boosting, Braking, Handbrake and SlipAngle. Slip, lateral acceleration and yaw
 * targets pass through damped springs whose mass is raised at drift transitions, so behaviour
 * changes ease in. The filtered lateral acceleration becomes a side force, and the filtered slip
 * sets the heading relative to the travel direction. Contact flags set by collision callbacks are
 * handled in ApplyContacts during these same steps, and the gauge and durability helpers here
 * serve both Step and public callers.
 */
using System;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity
{
    /// <summary>The per-step driving model: grip, drift, recovery, gears, boost and crashes,
    /// split out so tuning one path doesn't crowd the rest of the controller.</summary>
    public sealed partial class DriftCar
    {
        /// <summary>
        /// Signed turn radius in metres, negative for left steer; 1e10 stands for straight.
        /// RearSlip and BodyTilt read it too.
        /// </summary>
        private float turnRadius = 1e+10f;

        /// <summary>
        /// accel and brakeIn are 0..1 from the forward and backward halves of the throttle axis;
        /// steerIn is -1..1.
        /// </summary>
        private void Step(float dt, float accel, float brakeIn, float steerIn, bool driftButton, bool boostButton)
        {
            clock += dt;
            float speed = vel.magnitude;
            // A held snap (±2) lets go after one second even if the slip never settles.
            if (Mathf.Abs(snap) == 2)
            {
                snapTimer += dt;
                if (snapTimer > 1f)
                {
                    snapTimer = 0f;
                    snap = 0;
                }
            }
            else
            {
                snapTimer = 0f;
            }
            if (jumpCooldown > 0f)
            {
                jumpCooldown = Mathf.Max(0f, jumpCooldown - dt);
            }
            // In reverse the forward key brakes and the back key drives, so the two inputs swap
            // here.
            if (gear < 0)
            {
                float swap = accel;
                accel = brakeIn;
                brakeIn = swap;
            }
            // Throttle wins: brake counts only while accel is under 0.1.
            float throttle = accel >= 0.1f ? accel : 0f;
            float brake = accel < 0.1f ? brakeIn : 0f;
            float steer = steerIn * MaxSteer * Mathf.Deg2Rad;

            // A manual boost needs a full gauge, throttle without brake, a forward gear and no
            // boost running or pending. The whole gauge is spent now, and the boost starts after
            // BoostDelay.
            if (boostButton && Gauge >= GaugeMax && throttle >= 0.1f && brake < 0.1f && gear > 0 && boostTimer <= 0f && boostDelay <= 0f)
            {
                boostDelay = BoostDelay;
                boostUsedGauge = Gauge;
                Gauge = 0f;
            }
            // The sides are swapped back so AssistInput always sees the physical forward and back
            // keys, even in reverse.
            AssistInput(dt, ref speed, (gear < 0 ? brakeIn : accel) >= 0.1f, (gear < 0 ? accel : brakeIn) >= 0.1f, driftButton);

            // Holding brake at a standstill switches between forward and reverse.
            if (throttle >= 0.1f || brake < 0.1f)
            {
                brake = 0f;
                reverseHold = 0f;
            }
            else
            {
                // After 0.4 s of brake at a standstill the gear flips and the car gets 1 m/s in
                // the new direction; with dt 0.003 that takes about 134 steps.
                if (speed < 0.1f && reverseHold <= 0f)
                {
                    reverseHold = 0.4f;
                }
                if (reverseHold > 0f)
                {
                    if (reverseHold < dt)
                    {
                        Vector2 dir = Dir(heading);
                        if (gear < 0)
                        {
                            gear = 1;
                            vel = dir;
                        }
                        else
                        {
                            gear = -1;
                            vel = -dir;
                        }
                        velAngle = heading;
                        speed = 1f;
                        throttle = brake = 0f;
                        reverseHold = 0f;
                    }
                    else
                    {
                        reverseHold -= dt;
                    }
                }
            }

            // A drift starts on an armed press above DriftMinSpeed with some steer in grip mode,
            // in a forward gear, with no recovery running; the steer at that moment is kept for
            // the whole drift.
            if (!driftButton)
            {
                driftArmed = true;
            }
            else if (driftArmed && speed > DriftMinSpeed && Mathf.Abs(steer) >= 0.1f && state == 0 && gear >= 1 && recoveryTimer <= 0f)
            {
                state = 1;
                filterMass = 3f;
                rollMass = 4f;
                camLag = 4f;
                mtRecover = mtRecoverStarted = false;
                driftSteer = steer;
                driftDir = steer >= 0f ? 1 : -1;
                // A lateral filter still pushing toward the other side is zeroed so the drift
                // doesn't start with acceleration the wrong way.
                if (latF.X * driftDir < 0f)
                {
                    latF.Reset(0f);
                }
                exitGain = 1f;
                snap = 0;
                snapLat = 0f;
                driftArmed = false;
            }

            float bodyAngle = WrapPi(heading - velAngle);
            if (state == 1)
            {
                // Reads as (button released with nonzero slip) or below DriftKeepSpeed: either
                // moves the drift to its exit.
                if (!driftButton && Mathf.Abs(slip) > 0f || speed < DriftKeepSpeed)
                {
                    state = 2;
                    filterMass = 6f;
                    slipF.V = 0f;
                    yawF.V = 0f;
                    latF.V = 0f;
                    driftHeading = heading;
                }
            }
            else if (state == 2)
            {
                // The exit ends once the body is within DriftEndAngle of the travel direction or
                // the car nearly stops. Recovery then lasts |lateral speed| × 0.2 / 50 s, e.g. 10
                // m/s sideways gives 0.04 s, and the snap starts holding the current heading.
                if (Mathf.Abs(bodyAngle) < DriftEndAngle || speed < 1f)
                {
                    filterMass = 1.6f;
                    state = 0;
                    recoveryTimer = Mathf.Abs(LateralSpeed()) * 0.2f / 50f;
                    slip = bodyAngle;
                    slipF.Reset(bodyAngle);
                    snapLat = bodyAngle * 60f;
                    latOut = 0f;
                    latF.Reset(0f);
                    snap = driftDir * 2;
                    snapHeading = heading;
                    OnDriftEnded();
                }
            }
            if (state != 0)
            {
                brake = 0f;
            }
            // Masses ease back to 1 at fixed rates: filterMass 6 takes about 0.83 s, camLag 4
            // takes 0.15 s and rollMass 4 takes 0.6 s.
            if (filterMass > 1f)
            {
                filterMass = Mathf.Max(1f, filterMass - dt * 6f);
            }
            if (camLag > 1f)
            {
                camLag = Mathf.Max(1f, camLag - dt * 20f);
            }
            if (rollMass > 1f)
            {
                rollMass = Mathf.Max(1f, rollMass - dt * 5f);
            }

            // Contacts from the last sync flag a crash. During a drift the car drops straight to
            // grip, with velocity along the heading capped at CrashKeepSpeedKmh and all filters
            // cleared.
            if (pendingCrash)
            {
                pendingCrash = false;
                lastHitClock = clock;
                if (state != 0)
                {
                    state = 0;
                    filterMass = 2f;
                    float keepSpeed = Mathf.Min(speed, CrashKeepSpeedKmh / 3.6f);
                    vel = Dir(heading) * keepSpeed;
                    speed = keepSpeed;
                    velAngle = heading;
                    slip = 0f;
                    slipF.Reset(0f);
                    latF.Reset(0f);
                    yawF.Reset(0f);
                    latOut = 0f;
                    snapHeading = heading;
                    driftDir = 0;
                    driftTime = 0f;
                }
            }
            // For 0.3 s after a crash the snap hold is cancelled so a wall doesn't freeze the
            // heading.
            if (snap != 0 && clock - lastHitClock < 0.3f)
            {
                snap = 0;
            }
            // Recovery stops early when the slip crosses to the other side of the last drift, or
            // when forward speed drops under 1 m/s.
            if (recoveryTimer > 0f)
            {
                if (slip * driftDir < 0f)
                {
                    recoveryTimer = 0f;
                }
                if (recoveryTimer <= dt)
                {
                    recoveryTimer = 0f;
                    if (state == 0)
                    {
                        driftDir = 0;
                    }
                }
                else if (Mathf.Abs(ForwardSpeed()) >= 1f)
                {
                    recoveryTimer -= dt;
                }
                else
                {
                    recoveryTimer = 0f;
                }
            }

            // With rate 1 the gauge fills from empty in BoostFillSeconds; a rate of 0 stops
            // passive fill.
            float fillRate = PvpMode
                ? (BattleCombos * Assists.BattleComboFill + Assists.BattleFill) * PvpFillRate
                : Assists.ChaseFill - 1f + Assists.FieldFill;
            AddGauge(dt * GaugeMax / BoostFillSeconds * fillRate, false);

            if (boostDelay <= 0f)
            {
                if (boostTimer > 0f)
                {
                    // Releasing throttle ends a running boost at once. When a boost ends outside
                    // PvP, FieldBoostRefill is a percent chance to refill the gauge.
                    boostTimer = boostTimer > dt && throttle >= 0.1f ? boostTimer - dt : 0f;
                    if (boostTimer <= 0f && !PvpMode && Assists.FieldBoostRefill > 0f && UnityEngine.Random.Range(0, 101) < Assists.FieldBoostRefill)
                    {
                        AddGauge(GaugeMax, true);
                    }
                }
            }
            else if (boostDelay > dt)
            {
                boostDelay -= dt;
            }
            else
            {
                // Duration scales with the gauge spent: 2.85 s from a full gauge, or 0.855 s from
                // the 30 points StartBoostNow accepts (with no BoostTimeAdd).
                boostTimer = (BoostDuration + Assists.BoostTimeAdd) / GaugeMax * boostUsedGauge;
                boostDelay = 0f;
            }
            bool boosting = boostTimer > 0f;
            if (miniBoost > 0f)
            {
                miniBoost = Mathf.Max(0f, miniBoost - dt);
            }
            if (stopTimer > 0f)
            {
                // A turbo stop lasts only while the brake is held.
                stopTimer = brake < 0.1f ? 0f : Mathf.Max(0f, stopTimer - dt);
            }
            if (postDriftWindow > 0f)
            {
                postDriftWindow = Mathf.Max(0f, postDriftWindow - dt);
            }
            if (InvincibleTime > 0f)
            {
                InvincibleTime = Mathf.Max(0f, InvincibleTime - dt);
            }
            bool engineBoost = boosting || miniBoost > 0f;

            // Grip uses stiffer slip and lateral springs; drift softens lateral and yaw response.
            // All stiffnesses are divided by the raised mass, so the filters slow further during
            // transitions.
            float mass = filterMass;
            if (state == 0)
            {
                slipF.Set(mass, 15f, 20f / mass);
                latF.Set(mass, 10f, 35f / mass);
                yawF.Set(mass, 15f, 30f / mass);
            }
            else
            {
                slipF.Set(mass, 15f, 30f / mass);
                latF.Set(mass, 10f, 15f / mass);
                yawF.Set(mass, 25f, 10f / mass);
            }

            // A turbo stop above a crawl pushes back with 40 × CoastForce = 80000 N; without
            // throttle the car coasts at -CoastForce.
            float drive = stopTimer > 0f && speed > 2.777778f
                ? -CoastForce * TurboStopScale
                : throttle <= 0f ? -CoastForce : DriveForce(boosting, engineBoost) * throttle;
            // Above the normal top speed without engine boost the limiter pushes back, so a speed
            // left over from a boost decays.
            if (!engineBoost && NormalTop() < speed)
            {
                drive -= LimiterForce;
            }
            if (brake > 0f)
            {
                drive -= BrakeForce * brake;
            }
            // With all wheels off the ground only coast drag remains; throttle and brake do
            // nothing.
            if (airState == 2)
            {
                drive = -CoastForce;
            }
            // In grip above one degree of pitch the slope adds force: 0.05 rad nose up gives 150 N
            // against forward travel, -0.05 gives 500 N with it.
            if (Mathf.Abs(bodyPitch) >= Mathf.Deg2Rad && state == 0)
            {
                float gradeForce = 1000f * bodyPitch * (bodyPitch <= 0f ? 10f : 3f);
                drive += gear < 1 ? gradeForce : -gradeForce;
            }

            float lateral = LateralSpeed();
            Vector2 forward = Dir(heading);
            Vector2 right = Right(forward);
            Vector2 sideForce = Vector2.zero;
            float drag = 0f;
            bool counterSteer = false;

            // Straight means grip with under 0.1 rad of steer, or a held snap while recovering or
            // not steering.
            bool straight = Mathf.Abs(steer) < 0.1f && state == 0
                || (recoveryTimer != 0f || Mathf.Abs(steer) < 0.1f) && Mathf.Abs(snap) == 2;
            if (straight)
            {
                // Going straight starts watching for the heading to swing back on the last drift
                // side.
                if (snap == 0)
                {
                    snap = driftDir;
                }
                if (state == 0)
                {
                    if (recoveryTimer > 0f)
                    {
                        sideForce += RecoveryForce(lateral * 4f * SpinDrag, forward, right);
                    }
                    driftDir = 0;
                    turnRadius = 1e+10f;
                    yawT = latT = slipT = 0f;
                    if (Mathf.Abs(snap) == 2)
                    {
                        latT = snapLat;
                    }
                }
            }
            else
            {
                snap = 0;
                if (state == 0)
                {
                    if (recoveryTimer > 0f)
                    {
                        sideForce += RecoveryForce(lateral * SlideFriction * 4f, forward, right);
                    }
                    driftDir = steer >= 0f ? 1 : -1;
                    // At 20 m/s with steer 0.5 rad: R = (0.2 × 400 / 9.8 + 2.8) / 0.5 ≈ 21.9 m,
                    // yaw rate ≈ 0.91 rad/s, lateral acceleration ≈ 18.2 m/s².
                    turnRadius = (Understeer * speed * speed / G + WheelBase) / steer;
                    if (Mathf.Abs(turnRadius) < MinRadius)
                    {
                        // Keeps the sign of the radius while holding it to MinRadius.
                        turnRadius = turnRadius <= 0f ? -MinRadius : MinRadius;
                    }
                    yawT = speed / turnRadius;
                    latT = speed * speed / turnRadius;
                    slipT = Mathf.Clamp(RearSlip(speed), -GripSlipLimit, GripSlipLimit);
                    // Corner drag applies only to wide forward turns; fast reverse turns get a
                    // heavy drag instead.
                    if (gear >= 1 && Mathf.Abs(turnRadius) > CornerDragRadius)
                    {
                        drag -= boosting ? CornerDragBoosting : CornerDrag;
                    }
                    else if (gear < 0 && speed > ReverseDragSpeed)
                    {
                        drag += speed / ReverseDragSpeed * SpinDrag + 4000f;
                    }
                }
                else if (state == 1)
                {
                    // Steering against the drift side; later in this step it freezes slip and
                    // clears the lateral and yaw filters.
                    counterSteer = driftDir > 0 && steer < 0f || driftDir <= 0 && steer > 0f;
                    // The drift turns on the steer captured at its start, not the live input.
                    steer = driftSteer * DriftSteerGain;
                    turnRadius = (UndersteerSliding * speed * speed / G + WheelBase) / steer;
                    // The drift adds yaw and lateral pull only after slip reaches DriftTurnSlip;
                    // before that the car just rotates into the slide.
                    if (Mathf.Abs(slip) >= DriftTurnSlip)
                    {
                        yawT = speed / turnRadius * 0.25f;
                        latT = speed * speed / turnRadius * 0.5f;
                    }
                    else
                    {
                        yawT = latT = 0f;
                    }
                    // Drift and exit never add positive drive; braking and drag still apply.
                    if (drive > 0f)
                    {
                        drive = 0f;
                    }
                    slipT = Mathf.Clamp(RearSlip(speed) - CgToAxle / turnRadius, -SlipLimit, SlipLimit);
                    if (speed > DriftDragSpeed)
                    {
                        drag -= DriftDrag * (counterSteer ? 3f : 1f);
                    }
                    if (lateral != 0f && speed <= DriftDragSpeed)
                    {
                        sideForce -= right * (SlideFriction * lateral * (boosting ? 2f : 1f));
                    }
                }
                else
                {
                    // Recovery begins once steer no longer points into the drift side by 0.1 rad,
                    // or the car falls below DriftKeepSpeed, and it stays on for the rest of the
                    // exit.
                    bool wasRecovering = mtRecover;
                    if (!mtRecover && steer * driftDir < 0.1f)
                    {
                        mtRecover = true;
                    }
                    steer = driftSteer;
                    if (speed < DriftKeepSpeed)
                    {
                        mtRecover = true;
                    }
                    // On the first recovery step the slip spring is stopped, filters return to
                    // mass 1, and the heading is recorded as the limit the body may turn to.
                    if (mtRecover && !mtRecoverStarted)
                    {
                        mtRecoverStarted = true;
                        slipF.V = 0f;
                        filterMass = 1f;
                        driftHeading = heading;
                    }
                    steer *= DriftSteerGain;
                    turnRadius = (UndersteerSliding * speed * speed / G + WheelBase) / steer;
                    if (!mtRecover)
                    {
                        yawT = 0.25f * speed / turnRadius;
                        latT = 0.5f * speed * speed / turnRadius;
                        slipT = Mathf.Clamp(slipF.X, -SlipLimit, SlipLimit);
                    }
                    else
                    {
                        yawT = latT = 0f;
                        slipT = WrapPi(driftHeading - velAngle);
                    }
                    if (drive > 0f)
                    {
                        drive = 0f;
                    }
                    // exitGain is fixed on the step recovery starts: slip at half of DriftTurnSlip
                    // gives 0.5, and at or above it gives 1.
                    if (!wasRecovering && mtRecover)
                    {
                        exitGain = Mathf.Clamp01(Mathf.Abs(slip) / DriftTurnSlip);
                    }
                    if (lateral != 0f)
                    {
                        // Sideways slide is braked at 1200 N per m/s. During recovery part of that
                        // is handed back as forward push, which turns the slide into speed.
                        float slideForce = 1200f * lateral;
                        sideForce -= right * slideForce;
                        if (mtRecover)
                        {
                            sideForce += forward * (Mathf.Abs(slideForce) * exitGain * DriftExitGain);
                        }
                    }
                    if (speed > 0f)
                    {
                        sideForce -= MoveDir(speed) * SpinDrag;
                    }
                }
            }

            // The road component is looked up until found and then cached.
            if (road != null || TryGetComponent(out road))
            {
                if (road.SlowSurface && speed > SlowSurfaceSpeed)
                {
                    if (drive > 0f)
                    {
                        drive = 0f;
                    }
                    drag -= SlowSurfaceDrag;
                }
            }
            // For 0.3 s after a crash the lateral filter can't exceed its target, so the car
            // doesn't keep swinging into the wall.
            if (clock - lastHitClock < 0.3f && Mathf.Abs(latT) < Mathf.Abs(latF.X))
            {
                latF.X = latT;
                latF.V = 0f;
            }
            // Well above the boost top speed, drag and side forces are dropped and only drive and
            // lateral pull act.
            if (SpeedLimit(Mathf.Min(27.777779f + BoostTopSpeedKmh / 3.6f, MittronFuel.TopSpeedCapKmh(this) / 3.6f), boosting) + SpeedAdd < speed)
            {
                drag = 0f;
                sideForce = Vector2.zero;
            }
            if (counterSteer)
            {
                slipT = slipF.X;
                slipF.V = 0f;
                latT = 0f;
                latF.Reset(0f);
                yawT = 0f;
                yawF.Reset(0f);
            }

            longForce = drive;
            // The model integrates while moving or on throttle. Otherwise the car comes to a dead
            // stop and the filters are cleared, so it doesn't creep.
            if (dt / Mass * drive + speed >= 0.1f || throttle >= 0.1f)
            {
                slipF.Step(slipT, dt);
                latF.Step(latT, dt);
                yawF.Step(yawT, dt);
                if (speed < ReverseDragSpeed && drive < 0f)
                {
                    // Below ReverseDragSpeed without drive, lateral acceleration is capped in
                    // proportion to speed; half that speed with latT 10 caps it at 5.
                    float cap = latT * speed / ReverseDragSpeed;
                    if (latT == 0f)
                    {
                        latF.X = 0f;
                    }
                    if (cap < 0f && cap > latF.X || cap > 0f && cap < latF.X)
                    {
                        latF.X = cap;
                    }
                }
                slip = Mathf.Clamp(slipF.X, -SlipLimit, SlipLimit);
                slipF.X = slip;
                latOut = latF.X;
                Vector2 moveDir = MoveDir(speed);
                Vector2 travelDir = gear >= 1 ? moveDir : -moveDir;
                // Drive acts along the motion, drag along the travel direction (flipped in
                // reverse), and the filtered lateral acceleration times mass pushes to the right
                // of travel.
                Vector2 force = drive * moveDir + drag * travelDir + sideForce + Right(travelDir) * (latOut * Mass);
                vel += force / Mass * dt;
            }
            else
            {
                slipF.Reset(0f);
                latF.Reset(0f);
                yawF.Reset(0f);
                latOut = 0f;
                vel = Vector2.zero;
            }

            // Contacts see the speed from before this step's forces, which scales gauge loss and
            // damage.
            ApplyContacts(dt, speed);
            speed = vel.magnitude;

            // Reverse clears any snap, caps speed at the larger of the rated and pitch-adjusted
            // reverse top, and points velAngle opposite the motion so the heading faces the nose.
            if (gear < 1)
            {
                snap = 0;
                if (speed >= 0.1f)
                {
                    float reverseTop = Mathf.Max(SpeedLimit(ReverseTopSpeedKmh / 3.6f, boosting), ReverseTopSpeedKmh / 3.6f);
                    if (speed > reverseTop)
                    {
                        vel *= reverseTop / speed;
                        speed = reverseTop;
                    }
                    velAngle = WrapPi(Mathf.Atan2(vel.x, vel.y) + Mathf.PI);
                    heading = WrapPi(slip + velAngle);
                }
                else
                {
                    StopTurning();
                }
            }
            else if (speed >= 0.1f)
            {
                if (boosting)
                {
                    float boostTop = BoostTop();
                    if (speed > boostTop)
                    {
                        vel *= boostTop / speed;
                        speed = boostTop;
                    }
                }
                velAngle = Mathf.Atan2(vel.x, vel.y);
                // A held snap pins the heading and lets the slip follow the velocity, letting go
                // once the slip is under a small angle.
                if (Mathf.Abs(snap) == 2)
                {
                    heading = snapHeading;
                    slip = WrapPi(heading - velAngle);
                    slipF.Reset(slip);
                    if (Mathf.Abs(slip) < 0.0349066f)
                    {
                        snap = 0;
                        snapLat = 0f;
                        latF.Reset(0f);
                    }
                }
                else
                {
                    heading = WrapPi(slip + velAngle);
                }
                // During recovery the heading can't turn past the recorded heading toward the
                // drift side.
                if (state == 2 && mtRecover && WrapPi(heading - driftHeading) * driftDir > 0f)
                {
                    heading = driftHeading;
                }
            }
            else
            {
                StopTurning();
            }

            // When the heading starts turning back against the snap side it is held there, with
            // the slip × 60 kept as the lateral target.
            if (snap == 1 || snap == -1)
            {
                snapHeading = heading;
                if (WrapPi(heading - prevHeading) * snap < 0f)
                {
                    snapLat = WrapPi(heading - velAngle) * 60f;
                    snap *= 2;
                }
            }
            prevHeading = heading;

            // In the air the engine revs freely and bounces off a randomised limiter.
            if (airState == 1 || airState == 2)
            {
                rpm += dt * 15000f;
                if (rpm > 10300f + UnityEngine.Random.Range(0, 1000))
                {
                    rpm = 9700f - UnityEngine.Random.Range(0, 1000);
                }
            }
            else
            {
                // On the ground rpm follows speed through the gear ratio. Upshift above 6900,
                // downshift below downshiftRpm unless braking; only one shift per step.
                rpm = Mathf.Clamp((gear < 0 ? reverseRpm : gear > 0 ? gearRpm[gear - 1] : 0f) * speed, 0f, RpmMax);
                if (gear > 0)
                {
                    if (rpm > 6900f && gear < TopGear)
                    {
                        gear++;
                    }
                    if (rpm < downshiftRpm && gear > 1 && brake < 0.1f)
                    {
                        gear--;
                    }
                }
            }

            if (state != 0)
            {
                driftTime += dt;
                // Peak body angle during the drift feeds the drift booster check in OnDriftEnded.
                driftPeakSlip = Mathf.Max(driftPeakSlip, Mathf.Abs(WrapPi(heading - velAngle)));
            }
            else if (driftTime > 0f)
            {
                OnDriftEnded();
            }

            if (airState == 1 || airState == 2)
            {
                airTime += dt;
            }
            else if (airTime > 0f)
            {
                Vector3 pos = body.position;
                // Over 0.4 s of air fills the gauge, except within 2 s of the last landing and
                // within 10 m of it.
                if (airTime > 0.4f)
                {
                    if (jumpCooldown <= 0f || (pos - lastJumpPos).magnitude > 10f)
                    {
                        AddGauge(GaugeMax, true);
                    }
                }
                jumpCooldown = 2f;
                lastJumpPos = pos;
                float air = airTime;
                airTime = 0f;
                try
                {
                    Landed?.Invoke(air);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            wasBoosting = boosting;
            BodyTilt(dt, speed, boosting);
            Boosting = boosting;
            Braking = brake > 0f && speed > 1f;
            Handbrake = state != 0;
            // Reported in degrees, and 0 at or under 1 m/s so a parked car shows no slip.
            SlipAngle = speed > 1f ? Mathf.Abs(slip) * Mathf.Rad2Deg : 0f;
        }

        /// <summary>
        /// Folds the slip into the heading and zeroes it, leaving the body facing where it pointed.
        /// </summary>
        private void StopTurning()
        {
            heading = WrapPi(slip + velAngle);
            velAngle = heading;
            slip = 0f;
            slipF.Reset(0f);
            snap = 0;
        }

        /// <summary>
        /// The gauge reward grows 15 points per second past 0.4 s, up to 15; a 1 s drift gives 9. A
        /// long, deep drift also opens the 0.3 s drift-booster window.
        /// </summary>
        private void OnDriftEnded()
        {
            if (driftTime > 0.4f)
            {
                AddGauge(Mathf.Min((driftTime - 0.4f) * 15f, 15f), true);
            }
            if (Assists.DriftBooster && driftTime > 0.4f && driftPeakSlip > 0.5235988f)
            {
                postDriftWindow = 0.3f;
            }
            driftTime = 0f;
            driftPeakSlip = 0f;
        }

        /// <summary>Adds to the boost gauge; plain fill is held back while a boost is pending or running.</summary>
        private void AddGauge(float amount, bool reward)
        {
            if (!reward)
            {
                if (boostTimer > 0f || boostDelay > 0f)
                {
                    return;
                }
            }
            // Rewards bypass the boost check, so negative wall penalties still land during a
            // boost; the Gauge setter clamps the total to 0..GaugeMax.
            if (PvpMode)
            {
                amount *= PvpGaugeGain;
            }
            Gauge += amount;
        }

        /// <summary>
        /// Detects fresh presses against the previous step. The drift key counts as held for 0.5 s
        /// after release, so drift-then-press works for turbo start and turbo stop, and using
        /// either closes that window.
        /// </summary>
        private void AssistInput(float dt, ref float speed, bool fwdKey, bool backKey, bool driftKey)
        {
            bool fwdPressed = fwdKey && !prevThrottle;
            bool backPressed = backKey && !prevBrake;
            bool driftPressed = driftKey && !prevDrift;
            if (!driftKey && prevDrift)
            {
                driftReleasedAt = clock;
            }
            bool driftHeld = driftKey || clock - driftReleasedAt < 0.5f;
            prevThrottle = fwdKey;
            prevBrake = backKey;
            prevDrift = driftKey;

            if (Assists.TurboStart && driftHeld && fwdPressed && speed < 0.1f && boostTimer <= 0f)
            {
                if (gear < 0)
                {
                    gear = 1;
                }
                miniBoost = MiniBoostTime;
                driftReleasedAt = -10f;
            }
            if (Assists.TurboStop && driftHeld && backPressed && gear >= 1 && speed > 0.1f)
            {
                stopTimer = TurboStopTime;
                driftReleasedAt = -10f;
            }
            if (Assists.DriftBooster && postDriftWindow > 0f && driftPressed && fwdKey && boostTimer <= 0f && state == 0)
            {
                miniBoost = MiniBoostTime;
                postDriftWindow = 0f;
            }
        }

        public void ApplyAssists(CarAssists assists)
        {
            // Null restores default assists instead of leaving the field null.
            Assists = assists ?? new CarAssists();
        }

        public bool StartBoostNow()
        {
            // Accepts 30 gauge points or more, unlike the button, which needs a full gauge;
            // returns false without changing anything otherwise.
            if (Gauge < 30f || boostTimer > 0f || boostDelay > 0f || gear < 1)
            {
                return false;
            }
            boostDelay = BoostDelay;
            boostUsedGauge = Gauge;
            Gauge = 0f;
            return true;
        }

        public void Repair(float share)
        {
            // Pulls any outside change to the effects' damage into Durability before adding the
            // share, then writes the result back.
            SyncDamage(false);
            Durability = Mathf.Clamp01(Durability + share);
            SyncDamage(true);
        }

        /// <summary>
        /// Unless forced, a Damage01 that differs from the last written value wins and sets
        /// Durability; Durability is then written back as 1 - Durability.
        /// </summary>
        private void SyncDamage(bool force = false)
        {
            if (!effects)
            {
                effects = GetComponentInChildren<CarEffects>();
            }
            if (!effects)
            {
                return;
            }
            if (!force)
            {
                if (damageWritten < 0f || Mathf.Abs(effects.Damage01 - damageWritten) > 0.0001f)
                {
                    Durability = Mathf.Clamp01(1f - effects.Damage01);
                }
            }
            damageWritten = effects.Damage01 = Mathf.Clamp01(1f - Durability);
        }

        private void Damage(float speedBefore, bool car)
        {
            // At most one damage per second, and none while invincible.
            if (InvincibleTime > 0f || clock - lastDamageClock < 1f)
            {
                return;
            }
            lastDamageClock = clock;
            float top = Mathf.Max(1f, TopSpeedKmh / 3.6f);
            // A hit at top speed or faster costs the full loss / 1000, e.g. 75.9 gives 0.0759; at
            // half top speed, half that.
            Durability = Mathf.Clamp01(Durability - Mathf.Min(speedBefore / top, 1f) * (car ? CarGaugeLoss : WallGaugeLoss) / 1000f);
            SyncDamage(false);
        }

        /// <summary>
        /// Outside PvP a successful FieldCrashFull roll refills the gauge and skips the rest; in
        /// PvP each battle assist rolls on its own.
        /// </summary>
        private void TrafficHit()
        {
            if (CrashCapsule)
            {
                AddGauge(5f, true);
            }
            if (!PvpMode)
            {
                if (Assists.FieldCrashFull > 0f && UnityEngine.Random.Range(0, 101) < Assists.FieldCrashFull)
                {
                    AddGauge(GaugeMax, true);
                    return;
                }
            }
            else
            {
                if (Assists.BattleCrashBoost > 0f)
                {
                    AddGauge(Assists.BattleCrashBoost, true);
                }
                if (Assists.BattleCrashFull > 0f && UnityEngine.Random.Range(0, 101) < Assists.BattleCrashFull)
                {
                    AddGauge(GaugeMax, true);
                }
                if (Assists.BattleCrashRepair > 0f && UnityEngine.Random.Range(0, 101) < Assists.BattleCrashRepair)
                {
                    Repair(1f);
                }
            }
        }

        /// <summary>
        /// Contacts slow the car only above 0.12866 × top speed and while not protected by an
        /// Untouchable boost or invincibility.
        /// </summary>
        private void ApplyContacts(float dt, float speedBefore)
        {
            if (!hitWall && !hitObject)
            {
                return;
            }
            float speed = vel.magnitude;
            if (speed < 0.1f)
            {
                return;
            }
            Vector2 moveDir = vel / speed;
            float top = TopSpeedKmh / 3.6f;
            bool protectedNow = Assists.Untouchable && boostTimer > 0f || InvincibleTime > 0f;
            bool slows = speed > 0.12866f * top && !protectedNow;

            if (hitObjectEnter)
            {
                hitObjectEnter = false;
                TrafficHit();
                Damage(speedBefore, true);
                try
                {
                    Crashed?.Invoke(true);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
            if (hitWall)
            {
                Vector2 normal = wallNormal.normalized;
                // headOn is 1 driving straight into the wall and 0 when parallel; glancing hits
                // under 0.1 count as 0.
                float headOn = -Vector2.Dot(normal, moveDir);
                if (headOn < 0.1f)
                {
                    headOn = 0f;
                }
                if (slows)
                {
                    // With dt 0.003, CrashLoss 1, loss 99.7 and headOn 1, speed is multiplied by
                    // about 0.70 each step, never by less than 0.1.
                    vel *= Mathf.Max(0.1f, 1f - dt * Assists.CrashLoss * WallSpeedLoss * headOn);
                }
                // Turn the velocity along the wall while driving into it.
                if (state == 0 && gear >= 1 && Vector2.Dot(Dir(heading), -normal) > 0f)
                {
                    Vector2 along = moveDir - Vector2.Dot(moveDir, normal) * normal;
                    if (along.sqrMagnitude > 1e-06f)
                    {
                        float moveDeg = Mathf.Atan2(moveDir.x, moveDir.y) * Mathf.Rad2Deg;
                        float alongDeg = Mathf.Atan2(along.x, along.y) * Mathf.Rad2Deg;
                        // The motion turns toward the wall's tangent at up to 270 degrees per
                        // second, keeping its speed.
                        vel = Dir(Mathf.MoveTowardsAngle(moveDeg, alongDeg, 270f * dt) * Mathf.Deg2Rad) * vel.magnitude;
                    }
                }
                // Gauge loss and wall damage happen at most once per second; damage and
                // Crashed(false) need a head-on component.
                if (clock - lastGaugeHitClock > 1f)
                {
                    lastGaugeHitClock = clock;
                    if (!PvpMode)
                    {
                        AddGauge(-Mathf.Min(speedBefore / top, 1f) * WallGaugeLoss, true);
                    }
                    if (headOn > 0f)
                    {
                        Damage(speedBefore, false);
                        try
                        {
                            Crashed?.Invoke(false);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex);
                        }
                    }
                }
            }
            if (hitObject && slows)
            {
                float headOn = -Vector2.Dot(objectNormal.normalized, moveDir);
                if (headOn < 0.1f)
                {
                    headOn = 0f;
                }
                // Objects use a fixed rate of 2 per second scaled by how head-on the hit is.
                vel *= Mathf.Max(0.1f, 1f - dt * 2f * headOn);
            }
        }

        private Vector2 RecoveryForce(float side, Vector2 fwdDir, Vector2 rightDir)
        {
            // Pushes against `side` along the right axis and returns part of its size as forward
            // push.
            return -rightDir * side + fwdDir * (Mathf.Abs(side) * exitGain * DriftExitGain);
        }

        private float RearSlip(float speed)
        {
            // Rear slip target grows with speed² / R, the lateral acceleration, over cornering
            // stiffness; it is 0 on a straight radius.
            return speed * speed * 3920f / (turnRadius * G) / CorneringStiffness;
        }

        private void BodyTilt(float dt, float speed, bool boosting)
        {
            // Roll target in degrees from lateral acceleration, clamped to ±12, then raised 1.5×
            // in drift or 2× while boosting.
            float roll = speed / turnRadius * speed / G / 1.28f * CgHeight * Mass / 400f;
            if (state == 2)
            {
                roll /= DriftSteerGain;
            }
            roll = Mathf.Clamp(roll, -12f, 12f);
            if (state == 0)
            {
                rollF.Set(rollMass, 15f, 50f / rollMass);
            }
            else
            {
                roll *= boosting ? 2f : 1.5f;
                rollF.Set(rollMass, 10f, 50f / rollMass);
            }
            rollF.Step(roll, dt);
            float pitchLoad = longForce / Mass / G / WheelBase * CgHeight * Mass;
            // Pitch leans back from longitudinal force, clamped to ±3.5°, and is a fixed 2.5°
            // while drifting.
            float pitch = state == 1 ? 2.5f : Mathf.Clamp(-pitchLoad / 50f, -3.5f, 3.5f);
            pitchF.Set(1f, 5f, state == 1 ? 10f : 20f);
            pitchF.Step(pitch, dt);
        }

        private Vector2 MoveDir(float speed)
        {
            // Below 0.1 m/s, or for NaN, the heading gives the direction: forward, or backward in
            // reverse.
            if (!(speed >= 0.1f))
            {
                if (gear < 1)
                {
                    return -Dir(heading);
                }
                return Dir(heading);
            }
            return vel / speed;
        }

        private float LateralSpeed()
        {
            return Vector2.Dot(vel, Right(Dir(heading)));
        }

        private float ForwardSpeed()
        {
            return Vector2.Dot(vel, Dir(heading));
        }

        private static Vector2 Dir(float yaw)
        {
            // Yaw 0 gives (0, 1), +z; π/2 gives (1, 0), +x.
            return new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw));
        }

        private static Vector2 Right(Vector2 d)
        {
            // Clockwise perpendicular: Dir(0) = (0, 1) gives (1, 0), the car's right.
            return new Vector2(d.y, -d.x);
        }

        private static float WrapPi(float a)
        {
            // Wraps into [-π, π); e.g. 3π/2 gives -π/2.
            return Mathf.Repeat(a + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
        }

        /// <summary>Damped spring filter: mass, damping, stiffness, position and velocity.</summary>
        private struct Spring
        {
            public float M;
            public float D;
            public float K;
            public float X;
            public float V;

            public void Set(float m, float d, float k)
            {
                // The mass floor keeps the division in Step finite.
                M = Mathf.Max(m, 0.001f);
                D = d;
                K = k;
            }

            public void Step(float target, float dt)
            {
                // Semi-implicit Euler: velocity is updated first and the new velocity moves the
                // position.
                V += (-(X - target) * K - D * V) / M * dt;
                X += V * dt;
            }

            public void Reset(float x = 0f)
            {
                X = x;
                V = 0f;
            }
        }
    }
}
