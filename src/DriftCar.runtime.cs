/*
 * Keeps the model and the Rigidbody in step. SetDriveMode zeroes wheel friction while the model
 * drives and restores it otherwise. SyncFromBody reads the body each update, resets the model when
 * something else moved or turned it, and refreshes ground and air state. ApplyToBody writes the
 * planar velocity and a yaw rate back and adds slope and airborne forces. Collision callbacks
 * collect wall and object normals that ApplyContacts in Step consumes and ApplyControls clears.
 */
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity
{
    /// <summary>Keeps the model and the Rigidbody in step: wheel friction, ground and air
    /// state, forces written back to the body, and collision contacts.</summary>
    public sealed partial class DriftCar
    {
        /// <summary>While the model drives, wheel friction is switched off so only the model moves the car.</summary>
        private void SetDriveMode(bool model)
        {
            // The first call with any wheel saves its friction; with no wheels assigned nothing is
            // marked, so the next call tries again.
            if (!wheelsConfigured)
            {
                bool anyWheel = false;
                for (int i = 0; i < 4; i++)
                {
                    if (Wheels[i])
                    {
                        anyWheel = true;
                        wheelFriction[i * 2] = Wheels[i].forwardFriction.stiffness;
                        wheelFriction[i * 2 + 1] = Wheels[i].sidewaysFriction.stiffness;
                    }
                }
                if (!anyWheel)
                {
                    return;
                }
                wheelsConfigured = true;
            }
            else if (modelDriving == model)
            {
                return;
            }
            modelDriving = model;
            for (int i = 0; i < 4; i++)
            {
                WheelCollider wheel = Wheels[i];
                if (wheel)
                {
                    WheelFrictionCurve forward = wheel.forwardFriction;
                    forward.stiffness = model ? 0f : wheelFriction[i * 2];
                    wheel.forwardFriction = forward;
                    WheelFrictionCurve sideways = wheel.sidewaysFriction;
                    sideways.stiffness = model ? 0f : wheelFriction[i * 2 + 1];
                    wheel.sidewaysFriction = sideways;
                    wheel.motorTorque = 0f;
                    // Wheel colliders never push the car; brake torque holds it only while the
                    // model isn't driving.
                    wheel.brakeTorque = model ? 0f : BrakeTorque;
                }
            }
        }

        private void ClearHits()
        {
            hitWall = hitObject = hitObjectEnter = false;
            wallNormal = objectNormal = Vector2.zero;
        }

        /// <summary>
        /// Runs once per ApplyControls before the steps; it copies the body's velocity and pitch
        /// into the model.
        /// </summary>
        private void SyncFromBody()
        {
            Vector3 velocity = body.linearVelocity;
            vel = new Vector2(velocity.x, velocity.z);
            float yaw = BodyYaw();
            Vector3 forward = body.rotation * Vector3.forward;
            bodyPitch = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f));
            // Something else moved or turned the body: start the model over from it.
            if (!synced || Mathf.Abs(Mathf.DeltaAngle(yaw * Mathf.Rad2Deg, appliedYaw * Mathf.Rad2Deg)) > 30f || (body.position - appliedPos).sqrMagnitude > 100f)
            {
                ResetModel(yaw);
            }
            Vector2 moveDir = Dir(velAngle);
            float along = Vector2.Dot(vel, moveDir);
            // In a forward gear, velocity against the last travel direction is removed so the
            // model never rolls backward.
            if (gear >= 1 && along < 0f && vel.sqrMagnitude > 0.01f)
            {
                vel -= moveDir * along;
            }
            // Contacts from the physics step become a crash check in the first Step.
            if (hitWall || hitObject)
            {
                pendingCrash = true;
            }
            UpdateGround();
        }

        private void ResetModel(float yaw)
        {
            heading = prevHeading = snapHeading = driftHeading = yaw;
            // The travel direction comes from the velocity when moving (flipped in reverse),
            // otherwise the body's yaw.
            velAngle = vel.magnitude >= 0.1f ? WrapPi(Mathf.Atan2(vel.x, vel.y) + (gear < 0 ? Mathf.PI : 0f)) : yaw;
            slip = WrapPi(heading - velAngle);
            slipF.Reset(slip);
            latF.Reset(0f);
            yawF.Reset(0f);
            latOut = 0f;
            slipT = latT = yawT = 0f;
            turnRadius = 1e+10f;
            state = 0;
            driftDir = 0;
            snap = 0;
            recoveryTimer = 0f;
            filterMass = 1f;
            mtRecover = mtRecoverStarted = false;
            synced = true;
        }

        /// <summary>Air state: 0 ground, 1 front wheels off, 2 all wheels off, 3 landing.</summary>
        private void UpdateGround()
        {
            groundedWheels = 0;
            float frontLeft = 0f;
            float frontRight = 0f;
            float rearLeft = 0f;
            float rearRight = 0f;
            Vector3 normalSum = Vector3.zero;
            bool anyWheel = false;
            for (int i = 0; i < 4; i++)
            {
                WheelCollider wheel = Wheels[i];
                if (wheel)
                {
                    anyWheel = true;
                    float height = 0f;
                    WheelHit hit;
                    if (wheel.GetGroundHit(out hit))
                    {
                        groundedWheels++;
                        normalSum += hit.normal;
                    }
                    else
                    {
                        // A grounded wheel counts as height 0; the others are measured by raycast.
                        height = HeightAboveGround(wheel);
                    }
                    if (i == 0)
                    {
                        frontLeft = height;
                    }
                    else if (i == 1)
                    {
                        frontRight = height;
                    }
                    else if (i == 2)
                    {
                        rearLeft = height;
                    }
                    else
                    {
                        rearRight = height;
                    }
                }
            }
            groundNormal = groundedWheels > 0 ? normalSum.normalized : Vector3.up;
            if (!anyWheel)
            {
                airState = 0;
                return;
            }
            // Both fronts more than 0.5 m up lifts into state 1; all four more than 0.5 m up from
            // state 1 goes to state 2.
            if (airState == 0 && frontLeft > 0.5f && frontRight > 0.5f)
            {
                airState = 1;
            }
            if (airState == 1 && frontLeft > 0.5f && frontRight > 0.5f && rearLeft > 0.5f && rearRight > 0.5f)
            {
                airState = 2;
            }
            // Any wheel that should be up coming down to 0 starts landing.
            if (airState == 1 && (frontLeft <= 0f || frontRight <= 0f)
                || airState == 2 && (frontLeft <= 0f || frontRight <= 0f || rearLeft <= 0f || rearRight <= 0f))
            {
                airState = 3;
                landTimer = 0f;
            }
            if (airState == 3)
            {
                // Landing completes after all four wheels stay grounded for 0.15 s; any gap
                // restarts the count.
                landTimer = groundedWheels >= 4 ? landTimer + Time.fixedDeltaTime : 0f;
                if (landTimer > 0.15f)
                {
                    airState = 0;
                }
            }
        }

        private float HeightAboveGround(WheelCollider w)
        {
            // The nearest hit not on the car itself, or 30 m with none, minus suspension travel
            // and radius.
            int count = Physics.RaycastNonAlloc(w.transform.position, Vector3.down, rayHits, 30f, ~0, QueryTriggerInteraction.Ignore);
            float nearest = 30f;
            for (int i = 0; i < count; i++)
            {
                if (rayHits[i].collider.attachedRigidbody != body && rayHits[i].distance < nearest)
                {
                    nearest = rayHits[i].distance;
                }
            }
            return nearest - w.suspensionDistance - w.radius;
        }

        /// <summary>
        /// Vertical velocity and pitch and roll rates are kept. The yaw rate is set to turn the
        /// body to the model's heading over the next dt.
        /// </summary>
        private void ApplyToBody(float dt)
        {
            body.linearVelocity = new Vector3(vel.x, body.linearVelocity.y, vel.y);
            Vector3 angular = body.angularVelocity;
            float turn = Mathf.DeltaAngle(BodyYaw() * Mathf.Rad2Deg, heading * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            body.angularVelocity = new Vector3(angular.x, turn / dt, angular.z);
            appliedYaw = heading;
            appliedPos = body.position;
            // Cancel the slope's pull so the car doesn't creep sideways on a grade.
            if (groundedWheels >= 2 && groundNormal.y > 0.3f)
            {
                float gravity = -Physics.gravity.y;
                body.AddForce(new Vector3(groundNormal.x, 0f, groundNormal.z) * (-body.mass * gravity * groundNormal.y), ForceMode.Force);
            }
            // When fully airborne, extra downward force pulls more at the front, so the nose
            // drops. With gravity -9.81 the front gets about 1676 N and the rear about 76 N at 800
            // kg.
            if (airState == 2)
            {
                Vector3 front = WheelCentre(0, 1, transform.forward * CgToAxle);
                Vector3 rear = WheelCentre(2, 3, -transform.forward * CgToAxle);
                float gravity = -Physics.gravity.y;
                body.AddForceAtPosition(Vector3.down * (body.mass * 0.5f * (14f - gravity)), front, ForceMode.Force);
                body.AddForceAtPosition(Vector3.down * (body.mass * 0.5f * (10f - gravity)), rear, ForceMode.Force);
            }
        }

        private Vector3 WheelCentre(int a, int b, Vector3 fallback)
        {
            if (Wheels[a] && Wheels[b])
            {
                return (Wheels[a].transform.position + Wheels[b].transform.position) * 0.5f;
            }
            return body.worldCenterOfMass + fallback;
        }

        private float BodyYaw()
        {
            // A body pointing nearly straight up or down keeps the model's heading, since its
            // forward vector gives no usable yaw.
            Vector3 forward = body.rotation * Vector3.forward;
            if (forward.x * forward.x + forward.z * forward.z < 0.0001f)
            {
                return heading;
            }
            return Mathf.Atan2(forward.x, forward.z);
        }

        private void OnCollisionEnter(Collision c)
        {
            // Only a new contact with a non-kinematic rigidbody counts as a traffic hit for the
            // gauge, damage and Crashed(true).
            if (c.rigidbody && !c.rigidbody.isKinematic)
            {
                hitObjectEnter = true;
            }
            NoteHit(c);
        }

        private void OnCollisionStay(Collision c)
        {
            NoteHit(c);
        }

        private void NoteHit(Collision c)
        {
            // Contacts whose normal points mostly up are ground and are skipped; the rest are
            // summed and flattened to the ground plane.
            Vector3 normalSum = Vector3.zero;
            for (int i = 0; i < c.contactCount; i++)
            {
                ContactPoint contact = c.GetContact(i);
                if (!(contact.normal.y > 0.6f))
                {
                    normalSum += contact.normal;
                }
            }
            Vector2 flat = new Vector2(normalSum.x, normalSum.z);
            if (flat.sqrMagnitude < 1e-06f)
            {
                return;
            }
            // No rigidbody or a kinematic one counts as a wall. Normals from several colliders add
            // up, and ApplyContacts normalises the sum.
            if (!c.rigidbody || c.rigidbody.isKinematic)
            {
                hitWall = true;
                wallNormal += flat.normalized;
                return;
            }
            hitObject = true;
            objectNormal += flat.normalized;
        }
    }
}
