// Stand-in for the Unity engine: GeometryUtility, frustum planes and plane/box culling tests.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        }

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        // Planes taken from the rows of the clip matrix, normals pointing into the frustum, in the
        // engine's order: left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            if (planes == null) throw new System.ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new System.ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 r0 = worldToProjectionMatrix.GetRow(0);
            Vector4 r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2);
            Vector4 r3 = worldToProjectionMatrix.GetRow(3);
            planes[0] = FromCoefficients(r3 + r0);
            planes[1] = FromCoefficients(r3 - r0);
            planes[2] = FromCoefficients(r3 + r1);
            planes[3] = FromCoefficients(r3 - r1);
            planes[4] = FromCoefficients(r3 + r2);
            planes[5] = FromCoefficients(r3 - r2);
        }

        static Plane FromCoefficients(Vector4 c)
        {
            Vector3 n = new Vector3(c.x, c.y, c.z);
            float len = n.magnitude;
            if (len < 1e-20f) return new Plane(Vector3.zero, 0f);
            Plane p = new Plane();
            p.normal = n / len;
            p.distance = c.w / len;
            return p;
        }

        // True when the box is inside or crosses every plane (it may still lie outside near corners).
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float r = e.x * System.Math.Abs(n.x) + e.y * System.Math.Abs(n.y) + e.z * System.Math.Abs(n.z);
                if (Vector3.Dot(n, c) + planes[i].distance + r < 0f) return false;
            }
            return true;
        }
    }
}
