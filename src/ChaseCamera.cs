using UnityEngine;

namespace DriftCity
{
    /// <summary>
    /// The third-person camera on the main camera: it trails the target from behind and above,
    /// swings round after it with a lag the car sets (DriftCar.CameraLag grows when a drift
    /// starts, so the slide shows before the camera catches up), and pulls in when a wall comes
    /// between it and the car. In the showroom it orbits the parked car instead, at the yaw,
    /// pitch and zoom the custom shop's dial sets.
    /// </summary>
    public sealed class ChaseCamera : MonoBehaviour
    {
        public Transform Target;

        /// <summary>Orbit the target at <see cref="ShowroomView"/> instead of trailing it.</summary>
        public bool Showroom;

        /// <summary>
        /// The showroom orbit, in radians: yaw turns the camera round the car from its front,
        /// a negative pitch raises it (so the dial's "up" subtracts), and zoom scales the distance
        /// by e^zoom, so each click of the dial moves by the same ratio near or far. Static,
        /// because the shop's presets and dial outlive any one camera.
        /// </summary>
        public static (float Yaw, float Pitch, float Zoom) ShowroomView = (0.8f, -0.3f, 0f);

        // Distance and height behind the car when the car's table gives none: what GameFlow
        // places a new camera at, so the first frame doesn't sweep.
        const float DefaultDistance = 7f, DefaultHeight = 3f;
        const float ShowroomDistance = 6f;
        // How fast the camera turns after the car, per second, at a lag of 1.
        const float FollowRate = 6f;
        // Remote cars sit on Ignore Raycast so they never push the camera in.
        const int IgnoreRaycastLayer = 2;

        float yaw;
        bool snap = true;
        Transform lastTarget;

        // Coming back from another camera (a start pan, a cut scene) takes the pose at once.
        void OnEnable() => snap = true;

        void LateUpdate()
        {
            if (!Target) return;
            if (Target != lastTarget) { lastTarget = Target; snap = true; }
            if (Showroom) { Orbit(); return; }

            var car = Target.GetComponent<DriftCar>();
            // The vehicle table's CamN/CamH are taken as metres; a value that is missing or far
            // outside a car's size falls back to the defaults.
            float dist = car && car.CamN > 0.5f && car.CamN < 50f ? car.CamN : DefaultDistance;
            float height = car && car.CamH > 0.1f && car.CamH < 50f ? car.CamH : DefaultHeight;
            float lag = car ? Mathf.Max(1f, car.CameraLag) : 1f;

            Vector3 fwd = Target.forward; fwd.y = 0f;
            // Pointing straight up or down the car has no heading; the last one is kept.
            float want = fwd.sqrMagnitude > 1e-6f ? Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg : yaw;
            yaw = snap ? want : Mathf.LerpAngle(yaw, want, 1f - Mathf.Exp(-FollowRate / lag * Time.deltaTime));
            snap = false;

            Vector3 look = Target.position + Vector3.up * (height * 0.4f);
            Vector3 back = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
            Vector3 pos = Target.position + back * dist + Vector3.up * height;
            transform.position = Clear(look, pos);
            transform.rotation = Quaternion.LookRotation(look - transform.position, Vector3.up);
        }

        void Orbit()
        {
            var (y, p, z) = ShowroomView;
            Vector3 centre = Target.position + Vector3.up * 0.6f;
            Vector3 front = Target.forward; front.y = 0f;
            if (front.sqrMagnitude < 1e-6f) front = Vector3.forward;
            // Yaw turns about the car's up axis from its nose; the elevation is -pitch.
            Vector3 dir = Quaternion.AngleAxis(y * Mathf.Rad2Deg, Vector3.up) * front.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            dir = Quaternion.AngleAxis(p * Mathf.Rad2Deg, side) * dir;
            transform.position = centre + dir * (ShowroomDistance * Mathf.Exp(z));
            transform.rotation = Quaternion.LookRotation(centre - transform.position, Vector3.up);
            snap = true;
        }

        /// <summary>
        /// The camera spot, pulled in front of the nearest solid surface between the car and it.
        /// The target's own colliders and Ignore Raycast objects don't count.
        /// </summary>
        Vector3 Clear(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 1e-3f) return to;
            float best = len;
            foreach (var h in Physics.RaycastAll(from, d / len, len, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!h.collider || h.collider.gameObject.layer == IgnoreRaycastLayer) continue;
                if (h.collider.transform.IsChildOf(Target)) continue;
                if (h.distance < best) best = h.distance;
            }
            // Kept a little off the surface so the near plane doesn't cut into it.
            return best < len ? from + d / len * Mathf.Max(0.5f, best - 0.3f) : to;
        }
    }
}
