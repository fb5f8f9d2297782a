/*
 * Links input and presentation to the model. Setting ExternalControl hands the car to other code
 * and hands the wheels back their friction. ApplyControls turns one time span into Tick-sized Step
 * calls, bracketed by SyncFromBody before and ApplyToBody, ClearHits and SyncDamage after. Update
 * runs every frame to catch the reset key and animate the wheel meshes and body tilt from the
 * model. Respawn puts the car at a spawn pose and marks the model for a reset.
 */
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity
{
    /// <summary>Input, respawning and the visual wheels and body of <see cref="DriftCar"/>.</summary>
    public sealed partial class DriftCar
    {
        public bool ExternalControl
        {
            get { return externalControl; }
            set
            {
                externalControl = value;
                if (value)
                {
                    // Taking control cancels any running or pending boost and restores wheel
                    // friction at once.
                    Hold();
                }
            }
        }

        private void Hold()
        {
            Boosting = false;
            boostTimer = boostDelay = 0f;
            SetDriveMode(false);
        }

        private static void ReadInput(out float throttle, out float steer, out bool drift)
        {
            bool boost;
            KeyBindings.ReadDriving(out throttle, out steer, out drift, out boost);
        }

        private static bool ReadBoost()
        {
            float throttle;
            float steer;
            bool drift;
            bool boost;
            KeyBindings.ReadDriving(out throttle, out steer, out drift, out boost);
            return boost;
        }

        /// <summary>Drives the car for <paramref name="dt"/> seconds; the model steps in <see cref="Tick"/> slices.</summary>
        public void ApplyControls(float throttle, float steerInput, bool handbrake, float dt, bool boost = false)
        {
            if (!body)
            {
                body = GetComponent<Rigidbody>();
            }
            if (dt <= 0f)
            {
                return;
            }
            idleSteps = 0;
            SetDriveMode(true);
            SyncFromBody();
            // Positive throttle drives and negative throttle brakes; Step swaps the two in
            // reverse.
            float forward = Mathf.Clamp01(throttle);
            float backward = Mathf.Clamp01(-throttle);
            this.steerInput = Mathf.Clamp(steerInput, -1f, 1f);
            int steps = Mathf.Max(1, Mathf.RoundToInt(dt / Tick));
            for (int i = 0; i < steps; i++)
            {
                Step(dt / steps, forward, backward, this.steerInput, handbrake, boost);
            }
            ApplyToBody(dt);
            ClearHits();
            SyncDamage(false);
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // The reset key is only recorded here; FixedUpdate performs the respawn.
            if (keyboard != null && keyboard.rKey.wasPressedThisFrame && !ExternalControl && !ChatBox.Typing)
            {
                resetRequested = true;
            }
            float dt = Time.deltaTime;
            // Visual steer follows the input with a 0.1 s smooth time instead of snapping.
            steerVisual = SmoothCD(steerVisual, ref steerVisualVel, steerInput * MaxSteer, 0.1f, dt);
            float forwardSpeed = body ? Vector3.Dot(body.linearVelocity, transform.forward) : 0f;
            float radius = Wheels[0] ? Mathf.Max(0.1f, Wheels[0].radius) : 0.33f;
            // Spin angle comes from body speed along the car's forward axis and the first wheel's
            // radius, 0.33 m if that wheel is missing.
            wheelSpin = Mathf.Repeat(wheelSpin + forwardSpeed / radius * Mathf.Rad2Deg * dt, 360f);
            for (int i = 0; i < 4; i++)
            {
                if (Wheels[i] && WheelVisuals[i])
                {
                    Vector3 pos;
                    Quaternion poseRot;
                    Wheels[i].GetWorldPose(out pos, out poseRot);
                    Quaternion rot = transform.rotation * Quaternion.Euler(0f, i < 2 ? steerVisual : 0f, 0f) * Quaternion.Euler(wheelSpin, 0f, 0f);
                    WheelVisuals[i].SetPositionAndRotation(pos, rot * WheelVisualOffsets[i]);
                }
            }
            if (!bodyVisual)
            {
                bodyVisual = transform.Find("Body");
                if (bodyVisual)
                {
                    bodyBaseRot = bodyVisual.localRotation;
                }
            }
            if (bodyVisual)
            {
                // Pitch and roll come from the model's visual filters, applied on top of the
                // body's rest rotation.
                bodyVisual.localRotation = Quaternion.Euler(pitchF.X, 0f, -rollF.X) * bodyBaseRot;
            }
        }

        /// <summary>
        /// Damped smoothing toward `to`; the polynomial approximates exp(-x) so large frame times
        /// stay stable.
        /// </summary>
        private static float SmoothCD(float from, ref float velocity, float to, float smoothTime, float dt)
        {
            float omega = 2f / smoothTime;
            float x = omega * dt;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = from - to;
            float temp = (velocity + omega * change) * dt;
            velocity = (velocity - omega * temp) * exp;
            return to + (change + temp) * exp;
        }

        public void SetSpawn(Vector3 pos, Quaternion rot)
        {
            resetPos = pos;
            resetRot = rot;
        }

        private void Respawn()
        {
            (Vector3, Quaternion)? spawn = RespawnOverride?.Invoke();
            Vector3 pos = spawn.HasValue ? spawn.Value.Item1 : resetPos;
            Quaternion rot = spawn.HasValue ? spawn.Value.Item2 : resetRot;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            // Placed 0.5 m above the spawn point so the wheels settle onto the ground instead of
            // starting inside it.
            transform.SetPositionAndRotation(pos + Vector3.up * 0.5f, rot);
            body.position = transform.position;
            body.rotation = rot;
            vel = Vector2.zero;
            gear = 1;
            rpm = 0f;
            airState = 0;
            airTime = driftTime = 0f;
            boostTimer = boostDelay = 0f;
            miniBoost = stopTimer = postDriftWindow = 0f;
            // The next SyncFromBody sees this and restarts the model from the new pose.
            synced = false;
        }
    }
}
