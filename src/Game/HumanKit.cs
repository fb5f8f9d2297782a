/*
 * Loads one pedestrian kit's body meshes and animation clips from the game data, then builds
 * animated figures from them. The HumanKit constructor builds each body file's scene under an
 * inactive holder. It turns each named skinned mesh into a Unity mesh with per-vertex bone weights
 * and bind poses, and loads whichever .kf clips exist. Create copies _parts00's Bip01 skeleton for
 * each figure and hands Pedestrian a name-to-bone map, while Part picks a mesh for a variant.
 * HumanClip turns a .kf sequence into tracks: Bind resolves them to bones once, and Apply then
 * poses those bones for a time, so it needs an array Bind made from the same clip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DriftCity.Core;
using DriftCity.Core.Nif;

namespace DriftCity.Game
{
    // A pedestrian kit: the three body files _parts00.._parts02, each with a
    // hair, face, ubody and lbody mesh skinned through NiSkinInstance and
    // NiSkinData, plus the walk, idle and reaction .kf clips that drive them.
    //
    // NiSkinData lists bone -> vertex influences, the reverse of the
    // per-vertex layout Unity wants, so one pass inverts it per mesh.
    public sealed class HumanKit
    {
        /// <summary>
        /// Builds every file path the kit reads, such as vehicle\npc\{prefix}_parts01.nif, and also
        /// names the holder and each figure's host object.
        /// </summary>
        readonly string prefix;
        /// <summary>
        /// Inactive parent of every built body scene, so the templates are kept for copying but
        /// never rendered.
        /// </summary>
        readonly Transform holder;
        // _parts00's scene, which every pedestrian's skeleton is copied from.
        readonly GameObject skeletonTemplate;

        public float FacingOffset = 180;

        // One mesh of a body variant, with bind poses and weights indexed in the
        // order its NiSkinInstance lists its bones.
        public sealed class SkinnedPart
        {
            public Mesh Mesh;
            public Material[] Materials;
            /// <summary>
            /// Index i matches bindposes[i] and the boneIndex values in the mesh's weights; it is
            /// an empty string where a skin bone reference does not resolve to a named object.
            /// </summary>
            public string[] BoneNames;
        }

        // Keyed by (body variant, slot), slot indexing SlotMesh.
        readonly Dictionary<(int variant, int slot), SkinnedPart> parts = new();
        /// <summary>
        /// Keyed by the short clip name from the constructor's list, such as "walk01", not by the
        /// sequence's own Name.
        /// </summary>
        readonly Dictionary<string, HumanClip> clips = new();
        /// <summary>
        /// Slot 0..3 maps to these mesh names, and BuildPart matches geometry and built nodes by
        /// exactly these strings.
        /// </summary>
        private static readonly string[] SlotMesh =
            new[] { "hair", "face", "ubody", "lbody" };

        /// <summary>
        /// A missing _parts00 throws FileNotFoundException even if other body files exist, while
        /// missing _parts01, _parts02 or clip files are just skipped.
        /// </summary>
        public HumanKit(string prefix, Transform parent)
        {
            this.prefix = prefix;
            var files = DriftCityData.Files;

            var holderObject = new GameObject("Passerby kit " + prefix);
            holderObject.transform.SetParent(parent, false);
            // Deactivated before anything is loaded under it, so no built scene ever becomes
            // visible.
            holderObject.SetActive(false);
            holder = holderObject.transform;
            for (int p = 0; p < 3; p++)
            {
                string file = $@"vehicle\npc\{prefix}_parts{p:00}.nif";
                if (!files.Exists(file)) continue;
                // The file is parsed here for its skin blocks and also loaded by the builder for
                // transforms and meshes. BuildPart pairs the two by mesh and bone names.
                var nif = NifFile.Parse(files.Read(file));
                // The built scene sits under the inactive holder, so its
                // renderers never show.
                var builder = new NifSceneBuilder { LogErrors = false };
                var built = builder.Load(file, holder);
                // Only the first body supplies the skeleton every figure is copied from.
                if (p == 0) skeletonTemplate = built;
                for (int slot = 0; slot < 4; slot++)
                {
                    var part = BuildPart(nif, built.transform, SlotMesh[slot]);
                    // A slot BuildPart cannot make leaves no key, which is what lets Part fall
                    // back to body 0.
                    if (part != null) parts[(p, slot)] = part;
                }
            }
            if (skeletonTemplate == null)
                throw new System.IO.FileNotFoundException($@"vehicle\npc\{prefix}_parts00.nif");

            // A clip is kept only if its file exists and HumanClip.Load finds a controller
            // sequence in it.
            foreach (var clip in new[] { "walk01", "walk02", "idle01", "idle02",
                "run01", "avoid01", "hit01" })
            {
                string file = $@"vehicle\npc\{prefix}_{clip}.kf";
                if (!files.Exists(file)) continue;
                var c = HumanClip.Load(files.Read(file));
                if (c != null) clips[clip] = c;
            }
        }

        public bool Has(string clip) => clips.ContainsKey(clip);
        /// <summary>
        /// Returns null for a name that was never loaded.
        /// </summary>
        public HumanClip Clip(string name) => clips.TryGetValue(name, out var c) ? c : null;

        // Variant p uses body (p - 1) % 3, clamped into range; a slot the chosen
        // body lacks falls back to _parts00's.
        public SkinnedPart Part(int p, int slot)
        {
            // Examples: p=1 gives 0, p=3 gives 2, p=4 gives 0. p=0 gives (-1)%3 = -1 in C#, which
            // is clamped to 0, so any int lands on body 0..2.
            p = Mathf.Clamp((p - 1) % assignableBodies, 0, assignableBodies - 1);
            return parts.TryGetValue((p, slot), out var part)
                ? part
                : parts.TryGetValue((0, slot), out part) ? part : null;
        }

        /// <summary>
        /// Returns null when no geometry of that name has a skin instance, when the skin or its
        /// data is missing, or when no built node of that name has a MeshFilter. In each search the
        /// first match wins.
        /// </summary>
        static SkinnedPart BuildPart(NifFile nif, Transform built, string meshName)
        {
            NiGeometry geo = null;
            foreach (var b in nif.Blocks)
                if (b is NiGeometry g && g.Name == meshName && g.SkinInstance >= 0) { geo = g; break; }
            if (geo == null) return null;
            var skin = nif.Get<NiSkinInstance>(geo.SkinInstance);
            var data = skin != null ? nif.Get<NiSkinData>(skin.Data) : null;
            if (data == null) return null;

            Transform meshNode = null;
            foreach (var t in built.GetComponentsInChildren<Transform>(true))
                if (t.name == meshName && t.GetComponent<MeshFilter>()) { meshNode = t; break; }
            if (meshNode == null) return null;

            var src = meshNode.GetComponent<MeshFilter>().sharedMesh;
            // Works on a copy so that setting weights and bind poses leaves the builder's shared
            // mesh unchanged.
            var mesh = UnityEngine.Object.Instantiate(src);
            mesh.name = meshName;
            int n = mesh.vertexCount;

            var bones = new string[skin.Bones.Length];
            var bind = new Matrix4x4[bones.Length];
            // The first transform found for a name is kept, and later duplicates are ignored.
            var byName = new Dictionary<string, Transform>();
            foreach (var t in built.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;
            // Only this mesh's bones, in their own order: Mesh.bindposes and
            // boneWeights index each other.
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = nif.Get<NiAVObject>(skin.Bones[i])?.Name ?? "";
                // The bind pose takes mesh-space vertices into the bone's space as the built scene
                // stands. A bone whose name is not found gets identity.
                bind[i] = byName.TryGetValue(bones[i], out var b)
                    ? b.worldToLocalMatrix * meshNode.localToWorldMatrix
                    : Matrix4x4.identity;
            }

            // bone -> vertices is the file's shape; vertex -> bones is Unity's. A
            // vertex with no influences stays fully on bone 0.
            var byVertex = new List<(int bone, float w)>[n];
            // Bone index b is used directly as the Unity bone index, so only entries present in
            // both the skin data and the skin instance's bone list are read.
            for (int b = 0; b < data.Bones.Length && b < bones.Length; b++)
            {
                var entry = data.Bones[b];
                for (int i = 0; i < entry.Vertices.Length; i++)
                {
                    int v = entry.Vertices[i];
                    // Vertex indices past the copied mesh's vertex count are dropped.
                    if (v >= n) continue;
                    (byVertex[v] ??= new List<(int, float)>()).Add((b, entry.Weights[i]));
                }
            }
            var weights = new BoneWeight[n];
            for (int v = 0; v < n; v++)
            {
                var list = byVertex[v];
                if (list == null || list.Count == 0) { weights[v] = new BoneWeight { boneIndex0 = 0, weight0 = 1 }; continue; }
                // unity takes four influences, renormalised to sum to one
                list.Sort((x, y) => y.w.CompareTo(x.w));
                float sum = 0;
                // Example: influences 0.5, 0.3, 0.2, 0.1, 0.1 sum to 1.1 over the top four, giving
                // 0.45, 0.27, 0.18 and 0.09. A non-positive sum is replaced by 1 so the division
                // leaves the weights unchanged.
                for (int i = 0; i < list.Count && i < 4; i++) sum += list[i].w;
                if (sum <= 0) sum = 1;
                var bw = new BoneWeight();
                if (list.Count > 0) { bw.boneIndex0 = list[0].bone; bw.weight0 = list[0].w / sum; }
                if (list.Count > 1) { bw.boneIndex1 = list[1].bone; bw.weight1 = list[1].w / sum; }
                if (list.Count > 2) { bw.boneIndex2 = list[2].bone; bw.weight2 = list[2].w / sum; }
                if (list.Count > 3) { bw.boneIndex3 = list[3].bone; bw.weight3 = list[3].w / sum; }
                weights[v] = bw;
            }
            mesh.boneWeights = weights;
            mesh.bindposes = bind;

            return new SkinnedPart
            {
                Mesh = mesh,
                Materials = meshNode.GetComponent<MeshRenderer>().sharedMaterials,
                BoneNames = bones,
            };
        }

        /// <summary>
        /// Matches the three body files the constructor tries to load.
        /// </summary>
        const int assignableBodies = 3;

        // A figure: a copy of the template's Bip01 hierarchy under its own
        // object, handed to Pedestrian and left inactive for the caller to place.
        public Pedestrian Create(Transform parent)
        {
            var host = new GameObject("Pedestrian " + prefix);
            host.transform.SetParent(parent, false);

            Transform templateBip01 = null;
            foreach (var t in skeletonTemplate.GetComponentsInChildren<Transform>(true))
                if (t.name == "Bip01") { templateBip01 = t; break; }

            var rootT = UnityEngine.Object.Instantiate(templateBip01.gameObject, host.transform).transform;
            // Instantiate appends "(Clone)"; the clips look the bone up by name.
            rootT.name = "Bip01";

            // Bip01's pose relative to the template root; applied as the copy's local pose under
            // host, it puts the skeleton where it sat in the template. The scale uses Bip01's
            // world scale.
            var toClone = skeletonTemplate.transform.worldToLocalMatrix * templateBip01.localToWorldMatrix;
            rootT.localPosition = toClone.GetColumn(3);
            rootT.localRotation = toClone.rotation;
            rootT.localScale = templateBip01.lossyScale;
            // the geometry the copy brings along is not wanted
            foreach (var r in rootT.GetComponentsInChildren<Renderer>(true))
                UnityEngine.Object.Destroy(r.gameObject);

            var byName = new Dictionary<string, Transform>();
            foreach (var t in rootT.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;

            var ped = host.AddComponent<Pedestrian>();
            ped.Setup(rootT, byName);
            // The host stays active while Pedestrian is added and set up, and is deactivated only
            // after Setup.
            host.SetActive(false);
            return ped;
        }
    }

    // One .kf clip's tracks, one per node, sampled from either a compact
    // B-spline or a transform interpolator with inline keys.
    public sealed class HumanClip
    {
        public string Name;
        public float Frequency = 1f;
        /// <summary>
        /// A B-spline track fills the spline data and control-point count and leaves streams null.
        /// A transform track fills only streams.
        /// </summary>
        readonly List<(string node, NiObject interp, NiBSplineData data,
            int controlPoints, NiTransformData streams)> tracks = new();

        /// <summary>
        /// Name of the node whose translation Apply leaves untouched; its rotation is still
        /// applied.
        /// </summary>
        public string AccumRoot;
        public float Start, Stop;

        /// <summary>
        /// Reads only the first controller sequence and returns null if there is none. Blocks
        /// without a node name, or with other interpolator kinds, add no track.
        /// </summary>
        public static HumanClip Load(byte[] kf)
        {
            var nif = NifFile.Parse(kf);
            NiControllerSequence seq = null;
            foreach (var b in nif.Blocks)
                if (b is NiControllerSequence s) { seq = s; break; }
            if (seq == null) return null;

            var clip = new HumanClip
            {
                Name = seq.Name, AccumRoot = seq.AccumRootName,
                Start = seq.StartTime, Stop = seq.StopTime,
                Frequency = seq.Frequency > 0 ? seq.Frequency : 1,
            };
            foreach (var cb in seq.Blocks)
            {
                // A block's own palette is used when it has one, and the sequence's palette
                // otherwise.
                var pal = nif.Get<NiStringPalette>(cb.Palette >= 0 ? cb.Palette : seq.StringPalette);
                string node = pal?.At(cb.NodeOffset);
                if (string.IsNullOrEmpty(node)) continue;
                var interp = nif.Get<NiObject>(cb.Interpolator);
                if (interp is NiBSplineInterpolator bs)
                {
                    var data = nif.Get<NiBSplineData>(bs.SplineData);
                    // the control-point count strides the spline's samples
                    var basis = nif.Get<NiBSplineBasisData>(bs.BasisData);
                    // A B-spline track is kept only when both its data and its basis resolve.
                    if (data != null && basis != null)
                        clip.tracks.Add((node, interp, data, basis.ControlPoints, null));
                }
                else if (interp is NiTransformInterpolator ti)
                {
                    clip.tracks.Add((node, interp, null, 0,
                        nif.Get<NiTransformData>(ti.Data)));
                }
            }
            return clip;
        }

        /// <summary>
        /// The result lines up with tracks. A name missing from the map leaves null there, and
        /// Apply skips that track, so bind once per skeleton and reuse the array.
        /// </summary>
        public Transform[] Bind(Dictionary<string, Transform> bones)
        {
            var arr = new Transform[tracks.Count];
            for (int i = 0; i < arr.Length; i++)
            {
                bones.TryGetValue(tracks[i].node, out arr[i]);
            }
            return arr;
        }

        /// <summary>
        /// Scratch reused by every spline sample on this clip; four floats are enough for a
        /// rotation.
        /// </summary>
        readonly float[] buf = new float[4];

        public void Apply(Transform[] bones, float time)
        {
            // Example: Start 0, Stop 2, Frequency 1.5 and time 3 give 4.5, which wraps to t = 0.5.
            // A span of 1e-5 or less holds the pose at Start.
            float span = Stop - Start;
            float t = span > 1e-5f
                ? Start + Mathf.Repeat(time * Frequency, span)
                : Start;

            for (int i = 0; i < tracks.Count; i++)
            {
                var bone = bones[i];
                if (!bone) continue;
                var (node, interp, data, cp, streams) = tracks[i];
                bool accum = node == AccumRoot;
                if (interp is NiBSplineCompTransformInterpolator ti)
                {
                    // Maps clip time onto the interpolator's own 0..1 range, so a range 0..2 and t
                    // 0.5 give 0.25. The value is not clamped here.
                    float st = ti.StopTime - ti.StartTime > 1e-5f
                        ? (t - ti.StartTime) / (ti.StopTime - ti.StartTime) : 0f;
                    var tr = ti.Translation;
                    var q = ti.Rotation;
                    // The static pose counts only where its value lies strictly within ±1e30;
                    // otherwise that channel stays absent unless a spline sample supplies it.
                    bool hasT = Valid(ti.Translation.X);
                    bool hasR = Valid(ti.Rotation.W);
                    if (NiBSplineTransformInterpolator.Valid(ti.TranslationHandle))
                    {
                        // Decodes three translation floats from the compact data at this handle,
                        // using the control-point count as stride and the offset and half range to
                        // scale.
                        BSpline.Sample(data.Compact, ti.TranslationHandle, cp, 3,
                            ti.TranslationOffset, ti.TranslationHalfRange, st, buf);
                        tr = new Vec3(buf[0], buf[1], buf[2]);
                        hasT = true;
                    }
                    if (NiBSplineTransformInterpolator.Valid(ti.RotationHandle))
                    {
                        BSpline.Sample(data.Compact, ti.RotationHandle, cp, 4,
                            ti.RotationOffset, ti.RotationHalfRange, st, buf);
                        // The sampled rotation is read in W, X, Y, Z order.
                        q = new Quat { W = buf[0], X = buf[1], Y = buf[2], Z = buf[3] };
                        hasR = true;
                    }
                    Set(bone, tr, hasT, q, hasR, accum);
                }
                else if (interp is NiTransformInterpolator transformInterp)
                {
                    // The interpolator's own pose is the default; keys in its
                    // data replace it.
                    var tr = transformInterp.Translation;
                    var q = transformInterp.Rotation;
                    bool hasT = Valid(tr.X);
                    bool hasR = Valid(q.W);
                    // With key data present, a non-empty key group replaces the interpolator's
                    // pose for that channel.
                    if (streams != null)
                    {
                        if (streams.Translations != null && streams.Translations.Count > 0)
                        { tr = SampleV(streams.Translations, t); hasT = true; }
                        if (streams.Rotations.Count > 0)
                        { q = SampleQ(streams.Rotations, t); hasR = true; }
                    }
                    Set(bone, tr, hasT, q, hasR, accum);
                }
            }
        }

        static bool Valid(float f) => f > -1e30f && f < 1e30f;

        /// <summary>
        /// Converts translation and rotation through DriftCityData.ToUnity; a channel whose flag is
        /// false leaves the bone's current value unchanged.
        /// </summary>
        static void Set(Transform bone, Vec3 tr, bool hasT, Quat q, bool hasR, bool accum)
        {
            if (hasT) // the accumulation root keeps its position
            {
                var p = DriftCityData.ToUnity(tr);
                if (!accum) bone.localPosition = p;
            }
            if (hasR)
            {
                // renormalised before the conversion, and transposed for
                // DriftCityData's convention
                float l = Mathf.Sqrt(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
                // A near-zero quaternion is left as it is rather than divided by its length.
                if (l > 1e-6f) { q.W /= l; q.X /= l; q.Y /= l; q.Z /= l; }
                bone.localRotation = DriftCityData.ToUnity(
                    Transpose(ToMatrix(q)));
            }
        }

        /// <summary>
        /// Linear interpolation with a linear scan for the bracketing keys, holding the first or
        /// last value outside their times. Example: times 0, 1, 2 and t 1.5 stop at i = 2, so f =
        /// 0.5. Callers pass only non-empty groups.
        /// </summary>
        static Vec3 SampleV(KeyGroup<Vec3> g, float t)
        {
            int n = g.Count;
            if (n == 1 || t <= g.Times[0]) return g.Values[0];
            if (t >= g.Times[n - 1]) return g.Values[n - 1];
            int i = 1;
            while (i < n - 1 && g.Times[i] < t) i++;
            float f = (t - g.Times[i - 1]) / Mathf.Max(1e-6f, g.Times[i] - g.Times[i - 1]);
            var a = g.Values[i - 1]; var b = g.Values[i];
            return new Vec3(Mathf.Lerp(a.X, b.X, f), Mathf.Lerp(a.Y, b.Y, f), Mathf.Lerp(a.Z, b.Z, f));
        }

        /// <summary>
        /// Same bracketing as SampleV, but blends with Slerp; Unity's Quaternion constructor takes
        /// x, y, z, w, hence the reordering.
        /// </summary>
        static Quat SampleQ(KeyGroup<Quat> g, float t)
        {
            int n = g.Count;
            if (n == 1 || t <= g.Times[0]) return g.Values[0];
            if (t >= g.Times[n - 1]) return g.Values[n - 1];
            int i = 1;
            while (i < n - 1 && g.Times[i] < t) i++;
            float f = (t - g.Times[i - 1]) / Mathf.Max(1e-6f, g.Times[i] - g.Times[i - 1]);
            var a = g.Values[i - 1]; var b = g.Values[i];
            var s = Quaternion.Slerp(new Quaternion(a.X, a.Y, a.Z, a.W),
                                     new Quaternion(b.X, b.Y, b.Z, b.W), f);
            return new Quat { W = s.w, X = s.x, Y = s.y, Z = s.z };
        }

        static Mat3 Transpose(Mat3 m) => new Mat3
        {
            M00 = m.M00,
            M01 = m.M10,
            M02 = m.M20,
            M10 = m.M01,
            M11 = m.M11,
            M12 = m.M21,
            M20 = m.M02,
            M21 = m.M12,
            M22 = m.M22,
        };

        /// <summary>
        /// Builds the transpose of the usual rotation matrix, which Set undoes with Transpose
        /// before conversion. Example: w = z = 0.7071 (90° about Z) gives M01 = 1 and M10 = -1.
        /// </summary>
        static Mat3 ToMatrix(Quat q)
        {
            float w = q.W, x = q.X, y = q.Y, z = q.Z;
            return new Mat3
            {
                M00 = 1f - 2f * (y * y + z * z),
                M01 = 2f * (x * y + w * z),
                M02 = 2f * (x * z - w * y),
                M10 = 2f * (x * y - w * z),
                M11 = 1f - 2f * (x * x + z * z),
                M12 = 2f * (y * z + w * x),
                M20 = 2f * (x * z + w * y),
                M21 = 2f * (y * z - w * x),
                M22 = 1f - 2f * (x * x + y * y),
            };
        }
    }
}
