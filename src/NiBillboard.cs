using UnityEngine;

namespace DriftCity
{
    // Turns the object so its forward axis points away from the camera.
    public sealed class NiBillboard : MonoBehaviour
    {
        public ushort Mode;

        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (!cam)
            {
                return;
            }

            Vector3 toCamera = cam.transform.position - transform.position;
            if (Mode == 1 || Mode == 3 || Mode == 4)
            {
                toCamera.y = 0f; // keep billboards upright
            }

            // Skips a near-zero direction (camera at the object, or straight above it in modes 1,
            // 3 and 4), which would give LookRotation a zero vector.
            if (toCamera.sqrMagnitude < 0.000001f)
            {
                return;
            }

            transform.rotation = Quaternion.LookRotation(-toCamera.normalized, Vector3.up);
        }
    }
}
