/*
 * Drives a DriftCar along a closed loop of waypoints on every physics step. FixedUpdate moves a
 * progress index forward to the nearest point ahead, then aims at a point further along the line,
 * farther the faster the car goes, and turns the bearing to that point into steering. It slows for
 * bends measured between the points 5 and 25 ahead, taps drift on sharp bends and boosts on
 * straights at high skill. It also puts the car back on the line after four seconds near
 * standstill. While Hold is set it sends only neutral controls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DriftCity.Game
{
    public sealed class AiDriver : MonoBehaviour
    {
        /// <summary>
        /// Treated as a loop: every index is wrapped modulo the count, and fewer than three points
        /// stops the driver entirely.
        /// </summary>
        public List<Vector3> Line;
        /// <summary>
        /// Scales the straight-line target speed; only values above 0.88 allow boosting.
        /// </summary>
        public float Skill = 0.9f;
        public bool Hold = true;

        private DriftCar car;
        private int index;
        private float stuckTime;
        private float driftTap;
        private float driftCooldown;

        private void Start()
        {
            car = GetComponent<DriftCar>();
            index = 0;
        }

        private void FixedUpdate()
        {
            if (!car || Line == null || Line.Count < 3) return;
            if (Hold)
            {
                car.ApplyControls(0f, 0f, false, Time.fixedDeltaTime, false);
                return;
            }

            int count = Line.Count;
            Vector3 pos = transform.position;

            // Steps the index forward while the next point is closer than the current one, at most
            // 20 steps per tick; index only ever grows and is wrapped at each use.
            for (int n = 0; n < 20; n++)
            {
                int current = index % count;
                int next = (index + 1) % count;
                if (!((Line[next] - pos).sqrMagnitude < (Line[current] - pos).sqrMagnitude)) break;
                index++;
            }

            // Lookahead is 0.9 s of travel, clamped to 8–40 units: at 100 km/h that is 27.8 m/s ×
            // 0.9 ≈ 25.
            float lookAhead = Mathf.Clamp(car.SpeedKmh / 3.6f * 0.9f, 8f, 40f);
            Vector3 target = Line[index % count];
            float travelled = 0f;
            // Sums segment lengths from the current point until the lookahead is covered, capped
            // at 59 segments; the last point reached becomes the target.
            for (int r = 1; r < 60 && travelled < lookAhead; r++)
            {
                Vector3 from = Line[(index + r - 1) % count];
                Vector3 to = Line[(index + r) % count];
                travelled += Vector3.Distance(from, to);
                target = to;
            }

            Vector3 local = transform.InverseTransformPoint(target);
            // Bearing in degrees divided by MaxSteer, so a target MaxSteer degrees off the nose
            // gives full lock.
            float steer = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg / car.MaxSteer, -1f, 1f);

            Vector3 near = (Line[(index + 5) % count] - Line[index % count]).normalized;
            Vector3 far = (Line[(index + 25) % count] - Line[(index + 5) % count]).normalized;
            float bend = Vector3.Angle(near, far);
            // At a 50° bend, InverseLerp gives 0.5, so the target lies halfway between skilled top
            // speed and 55 km/h; 10° or less keeps full speed, 90° or more drops to 55.
            float targetSpeed = Mathf.Lerp(car.TopSpeedKmh * Skill, 55f, Mathf.InverseLerp(10f, 90f, bend));
            // Full throttle below target, full brake only when more than 15 km/h over, and a light
            // 0.2 in between to hold speed.
            float throttle = car.SpeedKmh < targetSpeed ? 1f : car.SpeedKmh > targetSpeed + 15f ? -1f : 0.2f;
            bool boost = bend < 12f && car.BoostGauge > 0.4f && Skill > 0.88f;

            // Drift is held for 0.15 s, after which it cannot be triggered again for 1.2 s.
            if (bend > 70f && car.SpeedKmh > 70f && car.DriftState == 0 && driftTap <= 0f && driftCooldown <= 0f)
            {
                driftTap = 0.15f;
                driftCooldown = 1.2f;
            }
            bool drift = driftTap > 0f;
            driftTap -= Time.fixedDeltaTime;
            driftCooldown -= Time.fixedDeltaTime;

            car.ApplyControls(throttle, steer, drift, Time.fixedDeltaTime, boost);

            // After a reset the car sits 1.5 units above the current waypoint with velocities
            // zeroed, facing the point 3 ahead, or keeping its own heading if that vector is flat.
            stuckTime = car.SpeedKmh < 5f ? stuckTime + Time.fixedDeltaTime : 0f;
            if (stuckTime > 4f)
            {
                stuckTime = 0f;
                Vector3 reset = Line[index % count] + Vector3.up * 1.5f;
                Vector3 heading = Line[(index + 3) % count] - Line[index % count];
                heading.y = 0f;
                var rb = car.GetComponent<Rigidbody>();
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                transform.SetPositionAndRotation(reset,
                    Quaternion.LookRotation(heading.sqrMagnitude > 0.01f ? heading.normalized : transform.forward));
            }
        }
    }
}
