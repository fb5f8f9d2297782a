using System.Collections.Generic;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// One walking figure: a copy of a kit's skeleton that HumanKit.Create hands over, dressed in
    /// the kit's skinned body parts, walking its route of the city's passerby file and playing a
    /// walk or idle clip as it goes or stands. Where it is follows from the shared clock alone, so
    /// it can be hidden and shown again without drifting.
    /// </summary>
    public sealed class Pedestrian : MonoBehaviour
    {
        Transform skeleton;
        Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        HumanClip walk, idle;
        Transform[] walkBones, idleBones;

        internal PasserbyFile File;
        internal PasserbyFile.Agent Agent;
        /// <summary>Degrees the kit's figures are turned from their direction of travel (HumanKit.FacingOffset).</summary>
        internal float FacingOffset;

        public void Setup(Transform skeletonRoot, Dictionary<string, Transform> bonesByName)
        {
            skeleton = skeletonRoot;
            bones = bonesByName ?? new Dictionary<string, Transform>();
        }

        /// <summary>
        /// Puts on one body part. The mesh's bind poses and weights index the part's own bone
        /// list, so the bones are looked up by those names in this figure's skeleton.
        /// </summary>
        internal void Dress(HumanKit.SkinnedPart part, string name)
        {
            if (part == null || part.Mesh == null) return;
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            var list = new Transform[part.BoneNames.Length];
            for (int i = 0; i < list.Length; i++)
                // A bone the skeleton lacks stays null; its vertices then stay at the bind pose.
                bones.TryGetValue(part.BoneNames[i], out list[i]);
            smr.sharedMesh = part.Mesh;
            smr.sharedMaterials = part.Materials;
            smr.bones = list;
            smr.rootBone = skeleton;
        }

        /// <summary>The clips for walking and for standing; either may be missing from the kit.</summary>
        internal void Use(HumanClip walkClip, HumanClip idleClip)
        {
            walk = walkClip; idle = idleClip;
            walkBones = walk?.Bind(bones);
            idleBones = idle?.Bind(bones);
        }

        /// <summary>Where the figure is at the given time, in world space.</summary>
        internal Vector3 Where(float time, out Vector3 forward, out bool walking)
        {
            float pos = File.Position(Agent, time, out walking);
            var p = File.SampleRoute(File.Routes[Agent.Route], pos, out var dir);
            forward = DriftCityData.ToUnity(dir);
            return DriftCityData.ToUnity(p);
        }

        /// <summary>Places the figure and poses its skeleton.</summary>
        internal void Pose(float time)
        {
            if (File == null || Agent == null) return;
            var p = Where(time, out var fwd, out bool walking);
            fwd.y = 0f;
            // A stop on a key without direction keeps the last heading.
            var rot = fwd.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(fwd.normalized, Vector3.up) * Quaternion.Euler(0f, FacingOffset, 0f)
                : transform.rotation;
            transform.SetPositionAndRotation(p, rot);
            // Each figure is offset on the clip by its index, so neighbours don't step in unison.
            float clipTime = time + Agent.Index * 0.37f;
            if (walking && walk != null) walk.Apply(walkBones, clipTime);
            else if (!walking && idle != null) idle.Apply(idleBones, clipTime);
            else if (walk != null) walk.Apply(walkBones, clipTime);
        }
    }
}
