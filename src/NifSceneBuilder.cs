/*
 * Turns a parsed NetImmerse scene graph into a Unity GameObject hierarchy. LoadBytes parses the
 * bytes, makes a root object and walks each root node through Build. Build copies the local
 * transform, merges the properties inherited from parents, attaches animation channels to a
 * NifAnimator on the root that is created only when first needed, and builds meshes for geometry.
 * Each mesh gets one of three materials: a terrain-blend material, a game-shader material chosen
 * by shader name, or the fixed-function mapping. All three are cached in a static dictionary keyed
 * by their full render state. Per-build state lives in instance fields that every LoadBytes
 * resets, so one builder builds one model at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using DriftCity.Core.Nif;
using UnityEngine;

namespace DriftCity
{
    /// <summary>Builds Unity hierarchies from NetImmerse .nif files.</summary>
    public sealed class NifSceneBuilder
    {
        /// <summary>
        /// Shared by every builder instance, so models with identical render state share one
        /// Material. Every lookup also checks that the cached Material is still alive, so a
        /// destroyed entry is rebuilt instead of returned.
        /// </summary>
        static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();
        /// <summary>
        /// Found on first use by GetMaterial and then kept for the process; the other two material
        /// paths use their own shader fields.
        /// </summary>
        static Shader shader;
        /// <summary>
        /// Reverses triangle winding while converting to Unity's coordinate system.
        /// Kept as a switch so downstream projects can decide.
        /// </summary>
        public static bool FlipWinding = true;

        /// <summary>Drops cached materials/shaders. Needed when the Unity Editor hot-reloads:
        /// cached materials point at the previous assembly's shader and fall back to magenta.</summary>
        public static void ClearCaches()
        {
            // Destroyed or missing materials fail Unity's bool check and are skipped; the
            // dictionary is emptied afterwards in either case.
            foreach (var m in materialCache.Values)
                if (m) UnityEngine.Object.Destroy(m);
            materialCache.Clear();
        }

        /// <summary>
        /// Time controllers without the active flag are normally switched on by game scripts.
        /// When set, they are built and played as well.
        /// </summary>
        public bool IncludeInactiveControllers = false;

        /// <summary>Adds mesh colliders to opaque geometry.</summary>
        public bool AddColliders;

        /// <summary>
        /// Per-build state written by LoadBytes and read by every helper below, including the lazy
        /// texture and material lookups.
        /// </summary>
        NifFile nif;
        /// <summary>
        /// Also decides CarLit, which is part of every material cache key.
        /// </summary>
        string nifPath;
        /// <summary>
        /// Base directory passed to TextureLibrary.Get when an external texture file name is
        /// resolved.
        /// </summary>
        string nifDir;

        /// <summary>
        /// Reads the file through DriftCityData.Files and hands the bytes to LoadBytes, which sets
        /// nifPath again from the path it is given.
        /// </summary>
        public UnityEngine.GameObject Load(string path, Transform parent = null)
        {
            var fs = DriftCityData.Files;
            nifPath = Core.NayaPack.NormalizePath(path);
            return LoadBytes(fs.Read(nifPath), nifPath, parent);
        }

        /// <summary>
        /// Builds straight from bytes so any source of model data can use the same code path.
        /// `virtualPath` is the data-relative path — it's what textures are resolved against.
        /// </summary>
        public UnityEngine.GameObject LoadBytes(byte[] data, string virtualPath, Transform parent = null)
        {
            // CarLit checks its prefixes against this normalized form, so paths from both entry
            // points must go through the same normalization.
            nifPath = Core.NayaPack.NormalizePath(virtualPath);
            nifDir = Path.GetDirectoryName(nifPath);
            nif = NifFile.Parse(data);
            // A warning is written only when logging is on and parsing stopped early, for example
            // 40 of 52 blocks. An error after every block has parsed is not logged.
            if (nif.Error != null && LogErrors)
            {
                // A partial model is still worth building.
                if (nif.ParsedBlocks < nif.Blocks.Length)
                    Debug.LogWarning($"{nifPath}: {nif.Error} (built {nif.ParsedBlocks}/{nif.Blocks.Length} blocks)");
            }
            // buildRoot and animator are reset here, so channels and tracked assets from this
            // model attach to this root and never to the previous model's.
            var root = new GameObject(Path.GetFileName(nifPath));
            buildRoot = root;
            animator = null;
            // With worldPositionStays false the root keeps an identity local transform under the
            // parent.
            if (parent) root.transform.SetParent(parent, false);
            // Each root object starts from an empty property set; properties are inherited only
            // down a single branch.
            foreach (var r in nif.RootObjects())
                Build(r, root.transform, new Dictionary<Type, NiProperty>());
            return root;
        }

        /// <summary>
        /// Controls only the partial-parse warning in LoadBytes.
        /// </summary>
        public bool LogErrors = true;

        /// <summary>
        /// Owner passed to OwnedAssets.Track for meshes, textures and cloned materials, and the
        /// host of the NifAnimator.
        /// </summary>
        GameObject buildRoot;

        /// <summary>
        /// Recursive step for one node. A null object, meaning an unresolved reference, builds
        /// nothing. Other node types that no switch case matches get an empty GameObject with a
        /// transform and no children.
        /// </summary>
        void Build(NiAVObject o, Transform parent, Dictionary<Type, NiProperty> inherited)
        {
            if (o == null) return;
            // Unnamed nodes fall back to their type name, so siblings can share a name.
            var go = new GameObject(string.IsNullOrEmpty(o.Name) ? o.TypeName : o.Name);
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = DriftCityData.ToUnity(o.Translation);
            t.localRotation = DriftCityData.ToUnity(o.Rotation);
            // NetImmerse nodes carry a single uniform scale.
            t.localScale = Vector3.one * o.Scale;

            // The dictionary is copied so that this node's properties reach its own subtree but
            // never its siblings, which receive the parent's dictionary.
            var props = new Dictionary<Type, NiProperty>(inherited);
            foreach (var r in o.Properties)
            {
                var p = nif.Get<NiProperty>(r);
                // Entries are keyed by the exact runtime type, since Normalize returns its
                // argument unchanged. A later property of the same type overrides the inherited
                // one.
                if (p != null) props[Normalize(p.GetType())] = p;
            }
            // Hidden nodes are still fully built and animated, together with their children; they
            // only start inactive.
            if (o.Hidden) go.SetActive(false);
            // Node controllers are attached before the children are built.
            AnimateNode(o, go);

            // C# takes the first matching case, so the particle-system exclusion and the
            // specialised node cases must come before the general NiGeometry and NiNode cases.
            switch (o)
            {
                case NiGeometry g when g is not NiParticleSystem:
                    BuildGeometry(g, go, props);
                    break;
                case NiParticleSystem:
                    break; // particle emitters are not rendered as meshes
                case NiLODNode lod:
                    // Highest-detail child by vertex count.
                    BuildChildren(lod, t, props, PickLod(lod));
                    break;
                case NiSwitchNode sw:
                    // A negative ActiveIndex builds every child; a positive index past the last
                    // child builds none.
                    BuildChildren(sw, t, props, sw.ActiveIndex);
                    break;
                case NiBillboardNode bb:
                    // The billboard mode is handed to a NiBillboard component, and all children
                    // are built under it.
                    go.AddComponent<NiBillboard>().Mode = bb.Mode;
                    BuildChildren(bb, t, props, -1);
                    break;
                case NiNode node:
                    BuildChildren(node, t, props, -1);
                    break;
            }
        }

        /// <summary>
        /// Identity mapping, so property lookups must use the exact property type.
        /// </summary>
        static Type Normalize(Type t) => t;

        // ---- animation -------------------------------------------------------

        NifAnimator Animator
        {
            // Reuses a NifAnimator already on the build root or adds one, so a model with no
            // playable channels never gets an animator. The bool test also treats a destroyed
            // component as missing.
            get
            {
                if (!animator && !buildRoot.TryGetComponent(out animator))
                    animator = buildRoot.AddComponent<NifAnimator>();
                return animator;
            }
        }
        /// <summary>
        /// Reset to null by LoadBytes for every build.
        /// </summary>
        NifAnimator animator;

        /// <summary>
        /// NiTimeController Flags bit 3 is the active bit; inactive controllers are skipped
        /// unless IncludeInactiveControllers is set.
        /// </summary>
        IEnumerable<NiTimeController> Controllers(NiObjectNET o)
        {
            // The guard stops after 16 controllers, so a Next chain that loops back on itself,
            // such as a controller whose Next is itself, still ends. Flags & 8 tests bit 3.
            int guard = 0;
            for (var c = nif.Get<NiTimeController>(o.Controller); c != null && guard++ < 16; c = nif.Get<NiTimeController>(c.Next))
                if ((c.Flags & 8) != 0 || IncludeInactiveControllers) yield return c;
        }

        /// <summary>
        /// Only transform and visibility controllers are turned into channels. A controller whose
        /// interpolator or data block doesn't resolve to the expected type is skipped without a
        /// message, as is any other controller type.
        /// </summary>
        void AnimateNode(NiAVObject o, GameObject go)
        {
            foreach (var c in Controllers(o))
            {
                switch (c)
                {
                    case NiTransformController t when nif.Get<NiTransformInterpolator>(t.Interpolator) is { } ip
                                                  && nif.Get<NiTransformData>(ip.Data) is { } dat:
                        {
                            // Each channel is initialised from its controller before it is
                            // registered with the animator under this node's transform.
                            var ch = new NifAnimator.TransformChannel { Target = go.transform, Data = dat };
                            ch.Init(c); Animator.Add(ch, go.transform);
                            break;
                        }
                    case NiVisController v when nif.Get<NiBoolInterpolator>(v.Interpolator) is { } bip
                                             && nif.Get<NiBoolData>(bip.Data) is { Keys: { Count: > 0 } } bd:
                        {
                            // The controller is only attached when there's something to play.
                            var ch = new NifAnimator.VisChannel { Target = go, Keys = bd.Keys };
                            ch.Init(c); Animator.Add(ch, go.transform);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Handles only alpha controllers on the material property and flip controllers on the
        /// texturing property. Because the properties are inherited, a controller on an ancestor's
        /// property animates every descendant renderer, each through its own copy of the material.
        /// </summary>
        void AnimateMaterial(Dictionary<Type, NiProperty> props, MeshRenderer mr)
        {
            // Everything that animates a material needs the renderer's own instance: sharedMaterial is
            // cached per appearance and would animate every renderer that shares it at once.
            Material own = null;
            // Lazily clones the shared material once per renderer, so alpha and flip channels on
            // the same renderer drive the same copy. The copy replaces sharedMaterial and is
            // tracked against the build root. A renderer with no qualifying controller keeps the
            // cached shared material.
            Material Own() => own ? own : own = mr.sharedMaterial = OwnedAssets.Track(buildRoot, new Material(mr.sharedMaterial));

            // Alpha channels need at least one float key; with no keys nothing is cloned.
            if (props.TryGetValue(typeof(NiMaterialProperty), out var mp))
                foreach (var c in Controllers(mp))
                {
                    // Alpha fades.
                    if (c is NiAlphaController a
                        && nif.Get<NiFloatInterpolator>(a.Interpolator) is { } afi
                        && nif.Get<NiFloatData>(afi.Data) is { Keys: { Count: > 0 } } ak)
                    {
                        var ch = new NifAnimator.AlphaChannel { Material = Own(), Keys = ak.Keys };
                        ch.Init(c); Animator.Add(ch, mr.transform);
                    }
                }

            if (props.TryGetValue(typeof(NiTexturingProperty), out var tp))
                foreach (var c in Controllers(tp))
                {
                    // A flip needs at least one source texture and one key; otherwise the renderer
                    // is left untouched.
                    if (c is NiFlipController f && f.Sources is { Length: > 0 }
                                                && nif.Get<NiFloatInterpolator>(f.Interpolator) is { } fip
                                                && nif.Get<NiFloatData>(fip.Data) is { Keys: { Count: > 0 } } fk)
                    {
                        // Frames go through TexForSource, so unlike TexFor no wrap mode is set; an
                        // unresolved source leaves a null frame in the array.
                        var frames = new Texture2D[f.Sources.Length];
                        for (int i = 0; i < frames.Length; i++)
                            frames[i] = TexForSource(f.Sources[i]);
                        var ch = new NifAnimator.FlipChannel { Material = Own(), Textures = frames, Keys = fk.Keys };
                        ch.Init(c); Animator.Add(ch, mr.transform);
                    }
                }
        }

        /// <summary>
        /// An onlyIndex of -1 builds every child. Any other value builds only that child, and Build
        /// copies the props dictionary before it changes anything.
        /// </summary>
        void BuildChildren(NiNode node, Transform t, Dictionary<Type, NiProperty> props, int onlyIndex)
        {
            for (int i = 0; i < node.Children.Length; i++)
            {
                if (onlyIndex >= 0 && i != onlyIndex) continue;
                Build(nif.Get<NiAVObject>(node.Children[i]), t, props);
            }
        }

        /// <summary>
        /// Returns the child with the most vertices. Ties keep the earliest child because the
        /// comparison is strict: for children with 1200, 300 and 1200 vertices it returns 0. With
        /// no children it returns 0.
        /// </summary>
        int PickLod(NiLODNode lod)
        {
            int best = 0, bestVerts = -1;
            for (int i = 0; i < lod.Children.Length; i++)
            {
                int v = CountVertices(nif.Get<NiAVObject>(lod.Children[i]), 0);
                if (v > bestVerts) { best = i; bestVerts = v; }
            }
            return best;
        }

        /// <summary>
        /// Sums NumVertices over all geometry below o. Missing data counts as 0, and recursion
        /// stops past depth 32, so very deep or cyclic child links can't recurse without end.
        /// </summary>
        int CountVertices(NiAVObject o, int depth)
        {
            if (o == null || depth > 32) return 0;
            if (o is NiGeometry g) return nif.Get<NiGeometryData>(g.Data)?.NumVertices ?? 0;
            int sum = 0;
            if (o is NiNode n)
                foreach (int c in n.Children)
                    sum += CountVertices(nif.Get<NiAVObject>(c), depth + 1);
            return sum;
        }

        /// <summary>
        /// Builds one mesh from triangle or strip data, picks a material and adds filter, renderer
        /// and, optionally, a collider. Geometry that yields no usable triangles gets no components
        /// at all.
        /// </summary>
        void BuildGeometry(NiGeometry geom, GameObject go, Dictionary<Type, NiProperty> props)
        {
            var data = nif.Get<NiGeometryData>(geom.Data);
            // Missing, vertex-less or unresolved data leaves the GameObject empty.
            if (data?.Vertices == null || data.NumVertices == 0) return;

            // Strips are expanded into a triangle list; any other data type gives null and nothing
            // is built.
            var tris = data is NiTriShapeData ts ? ts.Triangles
                     : data is NiTriStripsData st  ? st.ToTriangles()
                     : null;
            // Fewer than three indices cannot form a triangle.
            if (tris == null || tris.Length < 3) return;

            props.TryGetValue(typeof(NiTexturingProperty), out var tp);
            var tex = tp as NiTexturingProperty;
            // Texture slots name which UV set they read; a missing texturing property or slot
            // defaults to set 0.
            int baseUV = (int)(tex?.Base?.UVSet ?? 0), darkUV = (int)(tex?.Dark?.UVSet ?? 0);

            // Named after the geometry and tracked against the build root, so it is owned by this
            // model.
            var mesh = OwnedAssets.Track(buildRoot, new Mesh { name = geom.Name });
            int n = data.NumVertices;
            var verts = new Vector3[n];
            // Positions, and below normals and colours, go through DriftCityData.ToUnity, which
            // also converts them to Unity's coordinate system.
            for (int i = 0; i < n; i++) verts[i] = DriftCityData.ToUnity(data.Vertices[i]);
            mesh.vertices = verts;
            if (data.Normals != null)
            {
                var normals = new Vector3[n];
                for (int i = 0; i < n; i++) normals[i] = DriftCityData.ToUnity(data.Normals[i]);
                mesh.normals = normals;
            }

            // The terrain blender reads the first two UV sets as they are; other shapes take the UV
            // sets their base and dark texture slots name, so the choice has to be per shape.
            bool blend = geom.ShaderName == "VCAlphaTextureBlender" && tex != null;
            // With no UV sets the mesh has no texture coordinates.
            if (data.UVSets.Length > 0)
            {
                if (blend)
                {
                    mesh.uv = ToUV(data.UVSets[0]);
                    if (data.UVSets.Length > 1) mesh.uv2 = ToUV(data.UVSets[1]);
                }
                else
                {
                    // Slot indices are clamped to the sets that exist: a base slot naming set 2 on
                    // a shape with two sets reads set 1. uv2 is filled only when there are at
                    // least two sets.
                    mesh.uv = ToUV(data.UVSets[Mathf.Clamp(baseUV, 0, data.UVSets.Length - 1)]);
                    if (data.UVSets.Length > 1)
                        mesh.uv2 = ToUV(data.UVSets[Mathf.Clamp(darkUV, 0, data.UVSets.Length - 1)]);
                }
            }
            if (data.Colors != null)
            {
                var cols = new Color[n];
                for (int i = 0; i < n; i++) cols[i] = DriftCityData.ToUnity(data.Colors[i]);
                mesh.colors = cols;
            }
            // For a triangle (a, b, c), flipping writes (a, c, b); otherwise the order is copied
            // as is.
            var tris2 = new int[tris.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                tris2[i] = tris[i];
                tris2[i + 1] = FlipWinding ? tris[i + 2] : tris[i + 1];
                tris2[i + 2] = FlipWinding ? tris[i + 1] : tris[i + 2];
            }
            mesh.triangles = tris2;
            // Runs after the triangles are assigned because recalculated normals come from them;
            // normals read from the file are kept.
            if (data.Normals == null) mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            bool transparent = false;
            // Terrain-blend shapes use the blender material and leave transparent false. Other
            // shapes try the four game shaders first and fall back to the fixed-function mapping
            // when GetGameShaderMaterial returns null.
            var mat = !blend
                ? GetGameShaderMaterial(geom, props, out transparent)
                      ?? GetMaterial(props, data.Colors != null, data.UVSets.Length > 1, out transparent)
                : GetBlenderMaterial(geom, tex);

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Transparent geometry casts no shadows, and below it also gets no collider.
            mr.shadowCastingMode = transparent
                ? UnityEngine.Rendering.ShadowCastingMode.Off
                : UnityEngine.Rendering.ShadowCastingMode.On;
            // Blender materials are never cloned or animated.
            if (!blend) AnimateMaterial(props, mr);
            if (AddColliders && !transparent) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Copies coordinates one to one with no V flip.
        /// </summary>
        static Vector2[] ToUV(Vec2[] uv)
        {
            var o = new Vector2[uv.Length];
            for (int i = 0; i < uv.Length; i++) o[i] = new Vector2(uv[i].X, uv[i].Y);
            return o;
        }

        /// <summary>
        /// Maps the fixed-function NetImmerse properties (texturing, material, alpha, vertex colour,
        /// stencil, z-buffer) onto the standard shader. Materials are cached by their full state.
        /// </summary>
        Material GetMaterial(Dictionary<Type, NiProperty> props, bool hasColors, bool hasUV2, out bool transparent)
        {
            props.TryGetValue(typeof(NiTexturingProperty), out var tp);
            props.TryGetValue(typeof(NiMaterialProperty), out var mp);
            props.TryGetValue(typeof(NiAlphaProperty), out var ap);
            props.TryGetValue(typeof(NiVertexColorProperty), out var vp);
            props.TryGetValue(typeof(NiStencilProperty), out var sten);
            props.TryGetValue(typeof(NiZBufferProperty), out var zbuf);
            var tex = tp as NiTexturingProperty;
            var mat = mp as NiMaterialProperty;
            var alpha = ap as NiAlphaProperty;
            var vcol = vp as NiVertexColorProperty;
            var draw = sten as NiStencilProperty;
            var depth = zbuf as NiZBufferProperty;

            // Each texture may be null when its slot is missing or doesn't resolve.
            var baseTex = TexFor(tex?.Base);
            var darkTex = TexFor(tex?.Dark);
            var glowTex = TexFor(tex?.Glow);

            var diffuse = mat != null ? DriftCityData.ToUnity(mat.Diffuse) : Color.white;
            // Without a material property the colour is opaque white, emission black and ambient
            // white.
            diffuse.a = mat?.Alpha ?? 1f;
            var emissive = mat != null ? DriftCityData.ToUnity(mat.Emissive) : Color.black;
            var ambient = mat != null ? DriftCityData.ToUnity(mat.Ambient) : Color.white;

            // Vertex colours are used when the mesh has them, unless a vertex colour property sets
            // mode 0. Without such a property the mode passed to the shader is 2.
            bool useColors = hasColors && (vcol == null || vcol.VertexMode != 0);
            int colorMode = vcol != null ? (int)vcol.VertexMode : 2;

            // Lighting mode 0 evaluates no light sources; very bright emissive is treated the same way.
            bool unlit = vcol != null && vcol.LightingMode == 0
                      || emissive.r + emissive.g + emissive.b > 2.4f;
            if (unlit) emissive = Color.black;

            bool blended = alpha != null && alpha.Blend;
            bool tested = alpha != null && alpha.Test;
            // The threshold is a byte scaled to 0..1 with a floor of 0.01: 128 gives about 0.502
            // and 0 gives 0.01. Without alpha testing the cutoff is 0.
            float cutoff = tested ? Mathf.Max(alpha.Threshold / 255f, 0.01f) : 0f;

            // DrawMode 3 draws both sides (cull off), 2 culls front faces, everything else culls back faces.
            int cull = draw == null ? 2 : draw.DrawMode == 3 ? 0 : draw.DrawMode == 2 ? 1 : 2;
            // An explicit z-buffer property wins; otherwise blended materials don't write depth.
            bool depthWrite = depth != null ? depth.Write : !blended;

            // NiAlphaProperty blend functions translated to Unity blend modes.
            int src = blended ? MapBlend(alpha.SrcBlend) : 1;
            int dst = blended ? MapBlend(alpha.DstBlend) : 0;
            transparent = blended;

            // Everything that reaches the material goes into the key, including CarLit, so vehicle
            // and non-vehicle models never share a material. Textures are keyed by instance ID, so
            // they share only when they resolve to the same Texture2D object.
            string key = $"{mat?.Name}|{baseTex?.GetInstanceID()}|{darkTex?.GetInstanceID()}|{glowTex?.GetInstanceID()}" +
                         $"|{diffuse}|{ambient}|{emissive}|{useColors}|{colorMode}|{CarLit}|{unlit}|{cutoff}|{cull}|{depthWrite}|{src}|{dst}|{hasUV2}" +
                         $"|{tex?.Base?.Tiling.X},{tex?.Base?.Tiling.Y},{tex?.Base?.Offset.X},{tex?.Base?.Offset.Y}";
            // A cached Material that has since been destroyed fails the bool check and is rebuilt.
            if (materialCache.TryGetValue(key, out var cached) && cached) return cached;

            if (!shader) shader = Shader.Find("DriftCity/NiStandard");
            var m = new Material(shader)
            {
                name = $"{(!string.IsNullOrEmpty(mat?.Name) ? mat.Name + ":" : "")}{(baseTex ? baseTex.name : "NiMaterial")}"
            };
            if (baseTex) m.SetTexture("_MainTex", baseTex);
            if (tex?.Base != null)
            {
                m.SetTextureScale("_MainTex", new Vector2(tex.Base.Tiling.X, tex.Base.Tiling.Y));
                m.SetTextureOffset("_MainTex", new Vector2(tex.Base.Offset.X, tex.Base.Offset.Y));
            }
            if (darkTex)
            {
                m.SetTexture("_DarkTex", darkTex);
                // When the dark map uses a different UV set than the base, it reads the second UV channel.
                m.SetFloat("_DarkUV", hasUV2 && tex.Dark.UVSet != tex.Base?.UVSet ? 1 : 0);
            }
            if (glowTex) m.SetTexture("_GlowTex", glowTex);
            m.SetColor("_Color", diffuse);
            m.SetColor("_EmissionColor", emissive);
            m.SetColor("_AmbientColor", ambient);
            m.SetFloat("_VertexMode", colorMode);
            m.SetFloat("_CarLight", CarLit ? 1 : 0);
            m.SetFloat("_UseVertexColor", useColors ? 1 : 0);
            m.SetFloat("_Unlit", unlit ? 1 : 0);
            m.SetFloat("_Cutoff", cutoff);
            m.SetFloat("_SrcBlend", src);
            m.SetFloat("_DstBlend", dst);
            m.SetFloat("_ZWrite", depthWrite ? 1 : 0);
            m.SetFloat("_Cull", cull);
            // Render order: opaque, then alpha-tested, then blended.
            m.renderQueue = blended ? 3000 : tested ? 2450 : 2000;
            materialCache[key] = m;
            return m;
        }

        // ---- titled shaders --------------------------------------------------

        /// <summary>Models under the vehicle folder use the car lighting path.</summary>
        bool CarLit => nifPath != null
                       && (nifPath.StartsWith(@"vehicle\") || nifPath.StartsWith(@"data\vehicle\"));

        /// <summary>Shaders looked up by name, cached once found.</summary>
        static readonly Dictionary<string, Shader> gameShaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Looks the shader up again when the cached entry is missing or destroyed; a null result
        /// is stored but retried on the next call.
        /// </summary>
        static Shader GameShader(string name)
        {
            if (!gameShaders.TryGetValue(name, out var s) || !s) gameShaders[name] = s = Shader.Find(name);
            return s;
        }

        /// <summary>
        /// Geometry naming one of the four game shaders gets a dedicated material; returns null for
        /// every other shader name so the caller falls back to GetMaterial. MaterialColor and
        /// Reflection extra data feed the shader parameters.
        /// </summary>
        Material GetGameShaderMaterial(NiGeometry geom, Dictionary<Type, NiProperty> props, out bool transparent)
        {
            // Stays false for every title except a blended tree and the specular band.
            transparent = false;
            string title = geom.ShaderName;
            // Any other shader name returns null so the caller uses GetMaterial.
            if (title != "ActionGameCartoonFX" && title != "ActionGameTree" &&
                title != "ToonShading" && title != "ActionSpecularBand") return null;

            props.TryGetValue(typeof(NiTexturingProperty), out var tp);
            props.TryGetValue(typeof(NiMaterialProperty), out var mp);
            props.TryGetValue(typeof(NiAlphaProperty), out var ap);
            props.TryGetValue(typeof(NiStencilProperty), out var sten);
            var tex = tp as NiTexturingProperty;
            var mat = mp as NiMaterialProperty;
            var alpha = ap as NiAlphaProperty;
            var draw = sten as NiStencilProperty;
            var baseTex = TexFor(tex?.Base);

            // Extra data read raw: MaterialColor carries a flat per-shape colour, Reflection is the
            // specular band strength. Other values are ignored.
            var materialColor = new Color(1f, 1f, 1f, 1f);
            float reflection = 100f;
            foreach (int erRef in geom.ExtraData)
            {
                var er = nif.Get<NiExtraData>(erRef);
                // Both type and name must match. When several entries match, the last one wins.
                if (er is NiColorExtraData cx && er.Name == "MaterialColor")
                    materialColor = new Color(cx.Value.R, cx.Value.G, cx.Value.B, 1f);
                else if (er is NiFloatExtraData fx && er.Name == "Reflection")
                    reflection = fx.Value;
            }

            int cull = draw == null ? 2 : draw.DrawMode == 3 ? 0 : draw.DrawMode == 2 ? 1 : 2;
            bool blended = alpha != null && alpha.Blend;
            bool tested = alpha != null && alpha.Test;
            float cutoff = tested ? Mathf.Max(alpha.Threshold / 255f, 0.01f) : 0f;

            // The "game|" prefix keeps these keys apart from GetMaterial's, and the title
            // separates the four shaders.
            string key = $"game|{title}|{mat?.Name}|{baseTex?.GetInstanceID()}|{materialColor}|{reflection}|{cull}|{blended}|{cutoff}|{CarLit}|{mat?.Alpha}" +
                         $"|{(blended ? MapBlend(alpha.SrcBlend) : 1)}|{(blended ? MapBlend(alpha.DstBlend) : 0)}";
            if (materialCache.TryGetValue(key, out var cached) && cached)
            {
                // The out value isn't stored with the material, so it is worked out again from the
                // same rule as the switch below.
                transparent = (blended && title == "ActionGameTree") || title == "ActionSpecularBand";
                return cached;
            }

            Material m;
            switch (title)
            {
                case "ActionGameCartoonFX":
                    // The car shader takes the flat MaterialColor and uses the material property's
                    // alpha as colour alpha.
                    m = new Material(GameShader("DriftCity/AGCar"));
                    m.SetColor("_MaterialColor", materialColor);
                    m.SetColor("_Color", new Color(1f, 1f, 1f, mat == null ? 1f : mat.Alpha));
                    break;
                case "ActionGameTree":
                    // Only the tree shader uses the alpha settings, with the same queues and blend
                    // mapping as GetMaterial; depth writes follow blending alone.
                    m = new Material(GameShader("DriftCity/AGTree"));
                    m.SetFloat("_Cutoff", cutoff);
                    m.SetFloat("_SrcBlend", blended ? MapBlend(alpha.SrcBlend) : 1);
                    m.SetFloat("_DstBlend", blended ? MapBlend(alpha.DstBlend) : 0);
                    m.SetFloat("_ZWrite", blended ? 0 : 1);
                    m.renderQueue = blended ? 3000 : tested ? 2450 : 2000;
                    transparent = blended;
                    break;
                case "ToonShading":
                    // The toon shader's only extra parameter is the car-lighting switch.
                    m = new Material(GameShader("DriftCity/Toon"));
                    m.SetFloat("_CarLight", CarLit ? 1 : 0);
                    break;
                default:
                    // Only ActionSpecularBand can reach here, and it is always treated as
                    // transparent.
                    m = new Material(GameShader("DriftCity/SpecularBand"));
                    m.SetFloat("_Reflection", reflection);
                    transparent = true;
                    break;
            }
            m.name = $"{(!string.IsNullOrEmpty(mat?.Name) ? mat.Name + ":" : "")}{(baseTex ? baseTex.name : title)}";
            if (baseTex) m.SetTexture("_MainTex", baseTex);
            // _Cull is set only on shaders that declare it.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", cull);
            materialCache[key] = m;
            return m;
        }

        /// <summary>Terrain blend of two textures, an optional detail texture and vertex colour.
        /// The texture slots come from NiIntegerExtraData indices into the shader texture list;
        /// out-of-range indices read as none.</summary>
        Material GetBlenderMaterial(NiGeometry geom, NiTexturingProperty tex)
        {
            // Without extra data the blend uses shader textures 0 and 1 and no detail.
            int i1 = 0, i2 = 1, detailIndex = -1;
            foreach (int edRef in geom.ExtraData)
            {
                // Entries that don't resolve as integer extra data are skipped; values are
                // truncated to int.
                var ed = nif.Get<NiIntegerExtraData>(edRef);
                if (ed == null) continue;
                if (ed.Name == "Texture1Index") i1 = (int)ed.Value;
                else if (ed.Name == "Texture2Index") i2 = (int)ed.Value;
                else if (ed.Name == "DetailIndex") detailIndex = (int)ed.Value;
            }

            // Indices out of range, including the default -1, give null. The first slot then falls
            // back to the base texture and the detail to the detail texture.
            TexDesc Slot(int i) => i >= 0 && i < tex.ShaderTextures.Count ? tex.ShaderTextures[i] : null;
            var s1 = Slot(i1) ?? tex.Base;
            var s2 = Slot(i2);
            var sd = Slot(detailIndex) ?? tex.Detail;
            var t1 = TexFor(s1);
            var t2 = TexFor(s2);
            var td = TexFor(sd);

            // Keyed by texture name rather than instance ID, together with each slot's UV set and
            // tiling and offset.
            string key = $"blend|{t1?.name}|{t2?.name}|{td?.name}|{s1?.UVSet}|{s2?.UVSet}|{sd?.UVSet}|{s1?.Tiling.X},{s1?.Tiling.Y}|{s2?.Tiling.X},{s2?.Tiling.Y}|{sd?.Tiling.X},{sd?.Tiling.Y}" +
                         $"|{s1?.Offset.X},{s1?.Offset.Y}|{s2?.Offset.X},{s2?.Offset.Y}|{sd?.Offset.X},{sd?.Offset.Y}";
            if (materialCache.TryGetValue(key, out var cached) && cached) return cached;

            // Found once and kept in the static field below.
            if (!blenderShader) blenderShader = Shader.Find("DriftCity/VCAlphaTextureBlender");
            var m = new Material(blenderShader)
            {
                name = "TerrainBlend " + (t1 ? t1.name : "")
            };
            // Textures and tiling are applied separately. The UV switch is 1 for any set above 0,
            // so sets 2 and higher also read the second UV channel.
            void Set(string prop, Texture2D t, TexDesc d, string uvProp)
            {
                if (t) m.SetTexture(prop, t);
                if (d != null)
                {
                    m.SetTextureScale(prop, new Vector2(d.Tiling.X, d.Tiling.Y));
                    m.SetTextureOffset(prop, new Vector2(d.Offset.X, d.Offset.Y));
                    m.SetFloat(uvProp, d.UVSet > 0 ? 1 : 0);
                }
            }
            // A missing second texture falls back to the first.
            Set("_Tex1", t1, s1, "_Tex1UV");
            // For example, Texture2Index 5 with three shader textures leaves s2 null, so both
            // layers use the first texture and its tiling.
            Set("_Tex2", t2 ? t2 : t1, s2 ?? s1, "_Tex2UV");
            Set("_Detail", td, sd, "_DetailUV");
            // Tells the shader whether a detail texture was resolved.
            m.SetFloat("_HasDetail", td ? 1 : 0);
            materialCache[key] = m;
            return m;
        }
        static Shader blenderShader;

        /// <summary>Resolves a texture slot. Wrap mode is set from the slot's clamp mode on external
        /// (and unresolved) sources; embedded pixel data keeps its own.</summary>
        Texture2D TexFor(TexDesc desc)
        {
            // Wrap mode is set only on textures loaded from external files or from unresolved
            // sources: ClampMode 0 clamps and any other value repeats.
            if (desc == null) return null;
            var t = TexForSource(desc.Source);
            if (!t) return t;
            var src = nif.Get<NiSourceTexture>(desc.Source);
            if (src == null || src.External)
                t.wrapMode = desc.ClampMode == 0 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            return t;
        }

        /// <summary>
        /// Embedded pixel data is decoded into a new texture owned by the build root. External
        /// sources, and embedded ones whose pixel data doesn't resolve, load by file name relative
        /// to the model's directory.
        /// </summary>
        Texture2D TexForSource(int source)
        {
            var src = nif.Get<NiSourceTexture>(source);
            if (src == null) return null;
            if (!src.External)
            {
                var pix = nif.Get<NiPixelData>(src.PixelData);
                if (pix != null) return OwnedAssets.Track(buildRoot, TextureLibrary.FromPixelData(pix, nif));
            }
            return TextureLibrary.Get(src.FileName, nifDir);
        }

        /// <summary>
        /// Maps NiAlphaProperty blend functions onto UnityEngine.Rendering.BlendMode values.
        /// </summary>
        static int MapBlend(int f)
        {
            // Standard alpha blending, source 6 and destination 7, becomes 5 and 10, Unity's
            // SrcAlpha and OneMinusSrcAlpha. Unknown values fall back to One.
            switch (f)
            {
                case 0: return 1;  // ONE
                case 1: return 0;  // ZERO
                case 2: return 3;  // SRC_COLOR
                case 3: return 6;  // INV_SRC_COLOR
                case 4: return 2;  // DEST_COLOR
                case 5: return 4;  // INV_DEST_COLOR
                case 6: return 5;  // SRC_ALPHA
                case 7: return 10; // INV_SRC_ALPHA
                case 8: return 7;  // DEST_ALPHA
                case 9: return 8;  // INV_DEST_ALPHA
                case 10: return 9; // SRC_ALPHA_SATURATE
                default: return 1;
            }
        }
    }
}
