// Stand-in for the Unity engine: Renderer and its mesh/skinned/trail/line kinds, MeshFilter, LOD and
// LODGroup. Nothing is drawn; renderers keep their settings, and Renderer.bounds is the world
// axis-aligned box of the mesh bounds under the object's transform, which the game measures
// with (spawn points, collider sizes, track extents).

using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                    materials = new Material[1];
                else
                    materials = (Material[])materials.Clone();
                materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>World-space bounds; renderers without a mesh are a point at their position.</summary>
        public Bounds bounds => ComputeBounds();

        internal virtual Bounds ComputeBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        /// <summary>The world AABB of a local box under a transform's matrix.</summary>
        internal static Bounds Transformed(Bounds local, Transform t)
        {
            var m = t.localToWorldMatrix;
            var c = m.MultiplyPoint3x4(local.center);
            var e = local.extents;
            var ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            var ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            var az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        /// <summary>Copies this renderer's per-renderer values into <paramref name="properties"/>.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties?.CopyFrom(block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block = null;
                return;
            }
            // A fresh block each time, so a cloned renderer never shares one with its original.
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds ComputeBounds()
        {
            var mf = GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null)
                return base.ComputeBounds();
            return Transformed(mesh.bounds, transform);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        /// <summary>No skinning is done: the bind-pose mesh bounds under the root bone (or the
        /// renderer's own transform) stand in for the animated ones.</summary>
        internal override Bounds ComputeBounds()
        {
            if (sharedMesh == null)
                return base.ComputeBounds();
            return Transformed(sharedMesh.bounds, rootBone != null ? rootBone : transform);
        }
    }

    public class TrailRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] lods)
        {
            this.lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        }

        /// <summary>Fits the group's reference point and size to the renderers of its levels.</summary>
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds all = default;
            foreach (var lod in lods)
            {
                if (lod.renderers == null)
                    continue;
                foreach (var r in lod.renderers)
                {
                    if (r == null)
                        continue;
                    if (!any)
                    {
                        all = r.bounds;
                        any = true;
                    }
                    else
                    {
                        all.Encapsulate(r.bounds);
                    }
                }
            }
            if (!any)
                return;
            localReferencePoint = transform.InverseTransformPoint(all.center);
            var s = all.size;
            size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }
}
