/*
 * Plays the opening animation stored in a NIF file, with timed subtitles over it, as a coroutine
 * that calls back when finished. Play builds a Session, poses it once per frame from the elapsed
 * time, and disposes it when the time runs out or a skip key is released. Session.Build loads the
 * file twice: once through the scene builder for GameObjects, and once as raw blocks for
 * controllers, textures and morph data. Walk then pairs the two hierarchies by child order. Pose
 * drives everything by hand from one time value, and Dispose restores fog and destroys the copied
 * materials and the root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using DriftCity.Core.Nif;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The opening movie: game\intro\newintro.nif played straight through, with the subtitle lines
    /// fading in and out over it.
    /// </summary>
    public static class IntroScene
    {
        /// <summary>
        /// The folder part of this path is also where FixTexture looks for external textures.
        /// </summary>
        private const string NifPath = @"game\intro\newintro.nif";
        /// <summary>
        /// Root of everything the intro creates; the scene and the cameras are parented to it with
        /// local offsets.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, -20000f, 0f);

        /// <summary>
        /// One entry per subtitle line: its text id, the time it appears, how long it stays and its
        /// top edge in the 1024x768 reference frame.
        /// </summary>
        internal static readonly (string Id, float At, float Hold, int Y)[] Lines = {
            ("Intro_01", 16.7f, 4.0f, 590), ("Intro_02", 19.9f, 4.0f, 590), ("Intro_03", 21.9f, 4.0f, 635),
            ("Intro_04", 26.0f, 4.0f, 590), ("Intro_05", 31.0f, 4.0f, 590), ("Intro_06", 35.5f, 3.5f, 590),
            ("Intro_07", 39.0f, 4.0f, 590), ("Intro_08", 41.2f, 5.5f, 635), ("Intro_09", 47.5f, 5.5f, 590),
            ("Intro_10", 47.5f, 5.5f, 635), ("Intro_11", 53.5f, 7.0f, 590), ("Intro_12", 53.5f, 7.0f, 635),
        };
        /// <summary>
        /// Seconds of fade at each end of a subtitle's hold, so a 4.0 s line is fully opaque for 2
        /// s.
        /// </summary>
        private const float FadeTime = 1.0f;

        /// <summary>
        /// Plays the intro, calling 'done' when it ends or when a skip key is released. Built fresh and
        /// thrown away afterwards. An unreadable intro just ends without playing.
        /// </summary>
        public static IEnumerator Play(MonoBehaviour host, Action done)
        {
            // Build returns null when the file is absent and throws on data it cannot build;
            // either way the callback still runs at once.
            Session s = null;
            try { s = Session.Build(true); }
            catch (Exception e) { Debug.LogWarning("RalneTro intro: " + e.Message); }
            if (s == null) { done?.Invoke(); yield break; }

            // IntroWatch disposes the session if the host is destroyed while the coroutine is
            // suspended.
            s.Watch(host);
            // Fog is off for the whole intro; Dispose puts the saved value back.
            s.SuspendFog();
            var elapsed = 0f;
            // The first frame's delta would include the time spent building the scene, so elapsed
            // stays at 0 for that frame.
            var first = true;
            var keys = new SkipKeys();
            try
            {
                do
                {
                    // Posing before the yield makes the rendered frame match elapsed; the key
                    // check comes after the yield so it sees that frame's input.
                    s.Pose(elapsed);
                    yield return null;
                    // Keys up only, and only after a press went down, so a key still held from before
                    // the intro cannot end it on the frame it began.
                    if (keys.Released()) break;
                    // A hitch advances the intro by at most 0.25 s, so a 1 s stall delays
                    // subtitles and animation rather than skipping them.
                    if (first) first = false;
                    else elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
                } while (elapsed <= s.End);
            }
            finally { s.Dispose(); }
            done?.Invoke();
        }

        /// <summary>
        /// Reports a skip key released after having been pressed while the intro was running.
        /// </summary>
        private sealed class SkipKeys
        {
            /// <summary>
            /// Set by any of the four skip keys going down during the intro, and never cleared.
            /// </summary>
            private bool held;

            public bool Released()
            {
                var k = Keyboard.current;
                // Without a keyboard the intro cannot be skipped.
                if (k == null) return false;
                bool down = k.escapeKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame
                    || k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;
                bool up = k.escapeKey.wasReleasedThisFrame || k.spaceKey.wasReleasedThisFrame
                    || k.enterKey.wasReleasedThisFrame || k.numpadEnterKey.wasReleasedThisFrame;
                if (down) held = true;
                // A press and release in the same frame also counts, since held is set before the
                // check.
                return up && held;
            }
        }

        /// <summary>
        /// Owns the intro's objects and the data needed to pose them at any time; it must be
        /// disposed to restore fog and free the copies.
        /// </summary>
        internal sealed class Session : IDisposable
        {
            public GameObject Root;
            public Camera Camera;
            public Camera Backdrop;
            public Canvas Canvas;
            /// <summary>
            /// Animation time range covering every controller met in Walk; both start at 0, so
            /// Start is never above 0 and End never below it.
            /// </summary>
            public float Start, End;

            /// <summary>
            /// Disabled after loading and sampled from Pose instead, so time comes only from
            /// elapsed.
            /// </summary>
            private NifAnimator animator;
            /// <summary>
            /// Stored by Pose for FixEuler, which needs the same time the animator was just sampled
            /// at.
            /// </summary>
            private float lastElapsed;
            private NifFile nif;
            private bool fogSuspended, fogWas;
            private readonly List<Morph> morphs = new List<Morph>();
            /// <summary>
            /// Material copies made by Own; they are not children of Root, so Dispose destroys them
            /// separately.
            /// </summary>
            private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
            private readonly List<(Text Text, float At, float Hold)> texts = new List<(Text, float, float)>();

            /// <summary>
            /// The intro scene, or null when the data set doesn't carry it.
            /// </summary>
            public static Session Build(bool overlayText)
            {
                // No file system or no intro file gives null rather than an exception.
                var fs = DriftCityData.Files;
                if (fs == null || !fs.Exists(NifPath)) return null;
                var data = fs.Read(NifPath);
                var s = new Session();
                s.Root = new GameObject("RalneTro Intro");
                s.Root.transform.position = Origin;
                // A partly built scene is torn down before the exception goes on to Play, which
                // logs it.
                try { s.Create(data, overlayText); } catch { s.Dispose(); throw; }
                return s;
            }

            private void Create(byte[] data, bool overlayText)
            {
                // Camera looks along +z from the root with near 0.01 and far 512, so the scene
                // sits 100 units in front of it.
                var scene = new NifSceneBuilder().LoadBytes(data, NifPath, Root.transform);
                scene.transform.localPosition = new Vector3(0f, 0f, 100f);

                animator = scene.GetComponent<NifAnimator>();
                if (animator) animator.enabled = false;

                // Parsed again as blocks, since controllers, texturing properties and morph
                // weights are looked up by block index.
                nif = NifFile.Parse(data);
                var morphData = ReadMorphData(data);
                Start = 0f; End = 0f;
                int i = 0;
                var roots = new List<NiAVObject>(nif.RootObjects()).ToArray();
                // The nth root object is paired with the nth built child; pairing stops when the
                // built children run out.
                for (int k = 0; k < roots.Length; k++)
                {
                    if (i >= scene.transform.childCount) break;
                    Walk(roots[k], scene.transform.GetChild(i++), null, morphData);
                }

                // Runs after Walk; a renderer already copied by FixTexture gets the same copy back
                // from Own.
                FixMaterials(scene);

                var bg = new GameObject("Intro Backdrop").AddComponent<Camera>();
                bg.transform.SetParent(Root.transform, false);
                bg.clearFlags = CameraClearFlags.SolidColor;
                bg.backgroundColor = Color.black;
                // Renders no layers and only clears to black at depth 98, below the intro camera,
                // so the bars outside its viewport are black.
                bg.cullingMask = 0;
                bg.depth = 98f;
                bg.orthographic = true;
                Backdrop = bg;

                Camera = new GameObject("Intro Camera").AddComponent<Camera>();
                Camera.transform.SetParent(Root.transform, false);
                Camera.transform.localRotation = Quaternion.identity;
                Camera.clearFlags = CameraClearFlags.SolidColor;
                Camera.backgroundColor = Color.black;
                Camera.orthographic = true;
                // Half-height 38.4 gives a view 76.8 units tall and 102.4 wide at 4:3, a tenth of
                // the 1024x768 frame.
                Camera.orthographicSize = 38.4f;
                Camera.nearClipPlane = 0.01f;
                Camera.farClipPlane = 512f;
                // Bit 5 is the UI layer that BuildText puts the subtitle objects on.
                Camera.cullingMask = ~32;          // everything but UI
                Camera.depth = 99f;
                Camera.transparencySortMode = TransparencySortMode.Orthographic;
                Camera.allowHDR = false;
                Camera.allowMSAA = false;
                ApplyViewport();

                BuildText(overlayText);
            }

            /// <summary>
            /// Keeps the intro camera at 4:3. A wider window gets the frame centered with the sides
            /// left to the backdrop. Recomputed every Pose, since the window can be resized meanwhile.
            /// </summary>
            private void ApplyViewport()
            {
                // A zero screen height falls back to 4:3; a target texture, when set, decides the
                // aspect instead.
                float aspect = Screen.height > 0 ? Screen.width / (float)Screen.height : 4f / 3f;
                if (Camera.targetTexture != null)
                    aspect = (float)Camera.targetTexture.width / Camera.targetTexture.height;
                if (aspect > 4f / 3f)
                {
                    // For 16:9, aspect 1.778 gives (1 - 0.75) * 0.5 = 0.125, so the rect spans x
                    // 0.125 to 0.875.
                    float wide = (1f - (4f / 3f) / aspect) * 0.5f;
                    Camera.rect = new Rect(wide, 0f, 1f - 2f * wide, 1f);
                }
                else Camera.rect = new Rect(0f, 0f, 1f, 1f);
                // Narrower windows get the full rect, but the projection aspect stays 4:3 in every
                // case.
                Camera.aspect = 4f / 3f;
            }

            private void BuildText(bool overlay)
            {
                var go = new GameObject("Intro Subtitles");
                go.transform.SetParent(Root.transform, false);
                go.layer = LayerMask.NameToLayer("UI");
                Canvas = go.AddComponent<Canvas>();
                // Sorting order 30000 puts the overlay canvas above other overlay canvases with
                // lower orders.
                if (overlay) { Canvas.renderMode = RenderMode.ScreenSpaceOverlay; Canvas.sortingOrder = 30000; }
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1024f, 768f);
                // Matching height only: one reference pixel is Screen.height / 768 real pixels,
                // whatever the width.
                scaler.matchWidthOrHeight = 1f;

                // The font spec also yields the size and style applied to every line.
                var font = UiAssets.Font("Calibri 28 400", out int size, out FontStyle style);
                foreach (var line in Lines)
                {
                    var t = new GameObject(line.Id).AddComponent<Text>();
                    t.gameObject.layer = LayerMask.NameToLayer("UI");
                    t.transform.SetParent(go.transform, false);
                    t.font = font;
                    t.fontSize = size;
                    t.fontStyle = style;
                    t.text = GameTables.Text(line.Id).Trim();
                    t.color = new Color(1f, 1f, 1f, 0f);        // hidden on initialization
                    t.alignment = TextAnchor.UpperCenter;
                    t.horizontalOverflow = HorizontalWrapMode.Wrap;
                    t.verticalOverflow = VerticalWrapMode.Overflow;
                    t.raycastTarget = false;
                    t.supportRichText = false;

                    // Pinned to the bottom edge, full width, with the line's top that many pixels up.
                    var rt = t.rectTransform;
                    rt.anchorMin = new Vector2(0f, 0f);
                    rt.anchorMax = new Vector2(1f, 0f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    // The pivot is at the top, so a Y of 590 places the line's top 178 reference
                    // pixels above the bottom, and 635 places it 133 above.
                    rt.anchoredPosition = new Vector2(0f, 768f - line.Y);
                    rt.sizeDelta = new Vector2(0f, 40f);

                    // Each line stays disabled until Pose finds elapsed inside its window.
                    t.enabled = false;
                    texts.Add((t, line.At, line.Hold));
                }
            }

            /// <summary>
            /// Poses the scene at the given time since the intro began: animation, morphs, viewport and
            /// subtitle fades all derive from it alone.
            /// </summary>
            public void Pose(float elapsed)
            {
                // After Dispose, Root is null and Pose does nothing.
                if (!Root) return;
                // Elapsed 0 maps to the earliest controller start found by Range.
                float time = Start + elapsed;
                lastElapsed = elapsed;
                // FixEuler runs after Sample so its rotations replace whatever the animator wrote
                // for those channels.
                if (animator) { animator.Sample(time); FixEuler(); }
                for (int i = 0; i < morphs.Count; i++) ApplyMorph(morphs[i], time);
                if (Camera) ApplyViewport();

                for (int i = 0; i < texts.Count; i++)
                {
                    var (t, at, hold) = texts[i];
                    if (!t) continue;
                    // Both ends are inclusive, and lines sharing a start time, like 9 and 10, fade
                    // together.
                    bool on = at <= elapsed && elapsed <= at + hold;
                    t.enabled = on;
                    if (!on) continue;
                    float into = elapsed - at, left = (at + hold) - elapsed;
                    float a;
                    // Alpha is floored to 1/255 steps: half a second into Intro_01, at elapsed
                    // 17.2, gives floor(127.5) = 127, an alpha of 127/255.
                    if (into < FadeTime) a = Mathf.Floor(into / FadeTime * 255f) / 255f;
                    else if (left < FadeTime) a = Mathf.Floor(left / FadeTime * 255f) / 255f;
                    else a = 1f;
                    t.color = new Color(1f, 1f, 1f, a);
                }
            }

            // Rotation channels keyed as three Euler curves are rebuilt here from those curves.
            private void FixEuler()
            {
                // Only channels with no quaternion rotation keys but with Euler curves are
                // rebuilt.
                foreach (var ch in animator.Channels)
                {
                    if (ch is not NifAnimator.TransformChannel tc || !tc.Target) continue;
                    if (tc.Data == null || tc.Data.Rotations.Count > 0 || tc.Data.Euler == null) continue;
                    // The channel's own time mapping is applied to the same scene time the
                    // animator sampled.
                    float T = tc.LocalTime(Start + lastElapsed);
                    float A(int axis)
                    {
                        var g = tc.Data.Euler[axis];
                        // A missing or empty axis curve counts as 0; the sampled values are used
                        // as radians.
                        return g != null && g.Count > 0 ? Sample(g, T) : 0f;
                    }
                    float x = A(0), y = A(1), z = A(2);
                    float cx = Mathf.Cos(x), sx = Mathf.Sin(x), cy = Mathf.Cos(y), sy = Mathf.Sin(y),
                        cz = Mathf.Cos(z), sz = Mathf.Sin(z);
                    // This is Rz(z) * Ry(y) * Rx(x), so the x rotation is applied first, then y,
                    // then z.
                    var m = new Mat3
                    {
                        M00 = cy * cz, M01 = sx * sy * cz - cx * sz, M02 = cx * sy * cz + sx * sz,
                        M10 = cy * sz, M11 = sx * sy * sz + cx * cz, M12 = cx * sy * sz - sx * cz,
                        M20 = -sy, M21 = sx * cy, M22 = cx * cy,
                    };
                    tc.Target.localRotation = DriftCityData.ToUnity(m);
                }
            }

            public void Watch(MonoBehaviour host)
            {
                // Nothing is watched if either the root or the host is already gone.
                if (Root && host) Root.AddComponent<IntroWatch>().Init(host, this);
            }

            public void SuspendFog()
            {
                // Guarded so a second call cannot overwrite the saved value with the
                // already-disabled fog.
                if (fogSuspended) return;
                fogWas = RenderSettings.fog;
                fogSuspended = true;
                RenderSettings.fog = false;
            }

            public void Dispose()
            {
                // Every step checks before acting, so Dispose can run more than once, from Play's
                // finally and from IntroWatch.
                if (fogSuspended) { RenderSettings.fog = fogWas; fogSuspended = false; }
                foreach (var o in owned) if (o) Kill(o);
                owned.Clear();
                if (Root) Kill(Root);
                Root = null;
            }

            private static void Kill(UnityEngine.Object o)
            {
                // Destroy is deferred to the end of the frame and only works in play mode; edit
                // mode needs DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(o);
                else UnityEngine.Object.DestroyImmediate(o);
            }

            // Walks the file's hierarchy alongside the built one; the texturing property carries down
            // to the geometry below it.
            private void Walk(NiAVObject o, Transform t, NiTexturingProperty tex, Dictionary<int, (bool Relative, Vec3[][] Targets)> morphData)
            {
                // Stops where the built hierarchy has fewer objects than the file's.
                if (o == null || !t) return;
                Range(o);
                foreach (int pr in o.Properties)
                {
                    var prop = nif.Get<NiProperty>(pr);
                    if (prop != null) Range(prop);
                    // The nearest texturing property wins; since tex is a parameter, a child's
                    // property never leaks to its siblings.
                    if (prop is NiTexturingProperty tp) tex = tp;
                }
                if (o is NiGeometry geom)
                {
                    AddMorphs(geom, t, morphData);
                    FixTexture(tex, t);
                }
                if (o is NiNode node)
                {
                    var kids = node.Children;
                    int i = 0;
                    for (int k = 0; k < kids.Length; k++)
                    {
                        var child = nif.Get<NiAVObject>(kids[k]);
                        // Null children do not use up a built child index, so they are assumed not
                        // to have been built.
                        if (child == null) continue;
                        if (i >= t.childCount) break;
                        Walk(child, t.GetChild(i++), tex, morphData);
                    }
                }
            }

            private void Range(NiObjectNET o)
            {
                // The guard caps a controller chain at 16 links, so a Next chain that loops still
                // ends.
                int guard = 0;
                var c = nif.Get<NiTimeController>(o.Controller);
                while (c != null && guard++ < 16)
                {
                    if (c.StartTime < Start) Start = c.StartTime;
                    if (c.StopTime > End) End = c.StopTime;
                    c = nif.Get<NiTimeController>(c.Next);
                }
            }

            // An external base texture is looked up beside the intro file and swapped in when present.
            private void FixTexture(NiTexturingProperty tex, Transform t)
            {
                var src = tex?.Base != null ? nif.Get<NiSourceTexture>(tex.Base.Source) : null;
                if (src == null || !src.External || string.IsNullOrEmpty(src.FileName)) return;
                if (!t.TryGetComponent<MeshRenderer>(out var mr) || !mr.sharedMaterial) return;
                // Only the file name is kept, so "a/b.tga" resolves to "game\intro\b.tga".
                var path = NifPath.Substring(0, NifPath.LastIndexOf('\\') + 1) + Path.GetFileName(src.FileName.Replace('/', '\\'));
                if (!DriftCityData.Files.Exists(path)) return;
                var cur = mr.sharedMaterial.mainTexture;
                // A material already showing a texture of that name is left alone, so no material
                // copy is made for it.
                if (cur != null && string.Equals(cur.name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) return;
                var tx = TextureLibrary.Get(path, @"game\intro");
                if (!tx) return;
                // Own copies the material first, so other renderers sharing the original keep
                // their texture.
                Own(mr).mainTexture = tx;
            }

            /// <summary>
            /// Collects the geometry's active morpher controllers whose targets match its mesh, with
            /// the weight keys of each target.
            /// </summary>
            private void AddMorphs(NiGeometry geom, Transform t, Dictionary<int, (bool Relative, Vec3[][] Targets)> morphData)
            {
                // Only meshes that were actually built can be morphed.
                if (!t.TryGetComponent<MeshFilter>(out var mf) || !mf.sharedMesh) return;
                int guard = 0;
                var c = nif.Get<NiTimeController>(geom.Controller);
                while (c != null && guard++ < 16)
                {
                    // Flag bit 8 must be set, and the first target must have exactly one vector
                    // per mesh vertex, or the controller is skipped.
                    if (c is NiGeomMorpherController m && (c.Flags & 8) != 0
                        && morphData.TryGetValue(m.Data, out var data)
                        && data.Targets.Length > 0 && data.Targets[0].Length == mf.sharedMesh.vertexCount)
                    {
                        var mo = new Morph
                        {
                            Mesh = mf.sharedMesh,
                            Targets = new Vector3[data.Targets.Length][],
                            Weights = new KeyGroup<float>[data.Targets.Length],
                            Frequency = m.Frequency, Phase = m.Phase, StartTime = m.StartTime, StopTime = m.StopTime,
                            Cycle = (c.Flags >> 1) & 3, Relative = data.Relative,
                            Work = new Vector3[data.Targets[0].Length],
                        };
                        for (int i = 0; i < data.Targets.Length; i++)
                        {
                            var src = data.Targets[i];
                            var dst = mo.Targets[i] = new Vector3[src.Length];
                            for (int v = 0; v < src.Length; v++) dst[v] = DriftCityData.ToUnity(src[v]);
                            // Targets without an interpolator keep a null weight group, which
                            // ApplyMorph treats as weight 0.
                            if (i >= m.Interpolators.Length) continue;
                            var ip = nif.Get<NiFloatInterpolator>(m.Interpolators[i]);
                            var fd = ip != null ? nif.Get<NiFloatData>(ip.Data) : null;
                            if (fd != null && fd.Keys.Count > 0) mo.Weights[i] = fd.Keys;
                        }
                        morphs.Add(mo);
                    }
                    c = nif.Get<NiTimeController>(c.Next);
                }
            }

            // Cycle types 2 and 1 clamp and ping-pong; any other loops. A relative morph adds its
            // weighted targets onto the first target as base, an absolute one onto zero.
            private static void ApplyMorph(Morph m, float time)
            {
                if (!m.Mesh) return;
                // With Frequency 1, Phase 0 and range 0 to 2, time 5 loops to 1, ping-pongs to 1
                // and clamps to 2; a range of about zero leaves age unchanged.
                float age = time * m.Frequency + m.Phase;
                float range = m.StopTime - m.StartTime;
                if (range > 1e-5f)
                {
                    age = m.Cycle == 2 ? Mathf.Clamp(age, m.StartTime, m.StopTime)
                        : m.Cycle == 1 ? m.StartTime + Mathf.PingPong(age - m.StartTime, range)
                        : m.StartTime + Mathf.Repeat(age - m.StartTime, range);
                }
                var v = m.Work;
                // The relative case starts from target 0 and skips it in the sum below.
                if (m.Relative) for (int i = 0; i < v.Length; i++) v[i] = m.Targets[0][i];
                else Array.Clear(v, 0, v.Length);
                for (int i = m.Relative ? 1 : 0; i < m.Targets.Length; i++)
                {
                    float w = m.Weights[i] != null ? Sample(m.Weights[i], age) : 0f;
                    // Zero weights are skipped, which saves a pass over every vertex.
                    if (w == 0f) continue;
                    var arr = m.Targets[i];
                    for (int k = 0; k < v.Length; k++) v[k] += arr[k] * w;
                }
                // Bounds are recomputed because the new vertices can leave the old box, which
                // culling relies on.
                m.Mesh.vertices = v;
                m.Mesh.RecalculateBounds();
            }

            /// <summary>Linear key sampling, clamped to the endpoints.</summary>
            private static float Sample(KeyGroup<float> g, float t)
            {
                int n = g.Count;
                // Needs at least one key; callers only pass groups with Count above 0. Times
                // outside the keys return the end values.
                if (n == 1 || t <= g.Times[0]) return g.Values[0];
                if (t >= g.Times[n - 1]) return g.Values[n - 1];
                int i = 1;
                while (i < n - 1 && g.Times[i] < t) i++;
                float span = g.Times[i] - g.Times[i - 1];
                // Two keys at the same time give the later value.
                return Mathf.Lerp(g.Values[i - 1], g.Values[i], span > 1e-6f ? (t - g.Times[i - 1]) / span : 1f);
            }

            /// <summary>
            /// Reads the morph targets of every NiMorphData block, keyed by block index, stopping at
            /// the first block of an unknown type.
            /// </summary>
            private static Dictionary<int, (bool Relative, Vec3[][] Targets)> ReadMorphData(byte[] data)
            {
                var res = new Dictionary<int, (bool, Vec3[][])>();
                var r = new NifReader(data);
                r.Line();
                r.Version = r.U32();
                r.U8(); r.UserVersion = r.U32();
                uint nb = r.Count(1048576u);
                // User versions from 3 on carry one more 32-bit value and three length-prefixed
                // strings, all skipped.
                if (r.UserVersion >= 3) { r.U32(); for (int i = 0; i < 3; i++) r.Skip(r.U8()); }
                int nt = r.U16();
                var types = new string[nt];
                for (int i = 0; i < nt; i++) types[i] = r.Str();
                var ids = r.U16s((int)nb);
                // A count and that many 4-byte values follow the type indices, and are skipped.
                uint ns = r.U32(); r.Skip((int)ns * 4);
                for (int b = 0; b < nb; b++)
                {
                    // The high bit of a block's type index is masked off before the type lookup.
                    string name = types[ids[b] & 0x7FFF];
                    var o = NifTypes.Create(name);
                    // With no reader for the type, the next block's start cannot be found, so
                    // scanning ends here.
                    if (o == null) break;
                    int start = r.Pos;
                    if (name == "NiMorphData")
                    {
                        // A second reader takes the morph header from the block start without
                        // moving r; o.Read(r) below still steps over the whole block.
                        var m = new NifReader(data) { Pos = start, Version = r.Version, UserVersion = r.UserVersion };
                        uint targets = m.Count(4096u), verts = m.Count(1u << 24);
                        bool rel = m.U8() != 0;
                        var ts = new Vec3[targets][];
                        for (int i = 0; i < targets; i++)
                        {
                            // Each target is preceded by a string and a float, both skipped, then
                            // holds verts vectors.
                            m.Str(); m.F32();
                            ts[i] = m.V3s((int)verts);
                        }
                        // Keyed by block index, so AddMorphs can look targets up through the
                        // controller's data reference.
                        res[b] = (rel, ts);
                    }
                    o.Read(r);
                }
                return res;
            }

            private void FixMaterials(GameObject scene)
            {
                foreach (var mr in scene.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = mr.sharedMaterial;
                    // Skips materials without _Unlit and those with _Unlit above 0.5; only the
                    // rest get black base and ambient colours.
                    if (!m || !m.HasProperty("_Unlit") || m.GetFloat("_Unlit") > .5f) continue;
                    var mm = Own(mr);
                    var em = mm.HasProperty("_EmissionColor") ? mm.GetColor("_EmissionColor") : Color.black;
                    var c = mm.color;
                    mm.color = new Color(0f, 0f, 0f, c.a);
                    mm.SetColor("_AmbientColor", Color.black);
                    // Emission keeps its RGB with alpha set to 0, and the base colour keeps its
                    // alpha.
                    mm.SetColor("_EmissionColor", new Color(em.r, em.g, em.b, 0f));
                }
            }

            private Material Own(MeshRenderer mr)
            {
                var m = mr.sharedMaterial;
                // A renderer that already has a copy gets it back, so each renderer is copied at
                // most once.
                if (owned.Contains(m)) return m;
                var own = new Material(m) { name = m.name };
                owned.Add(own);
                mr.sharedMaterial = own;
                // Alpha and flip channels still point at the old material; they are moved to the
                // copy so animation drives what is drawn.
                if (animator)
                    foreach (var ch in animator.Channels)
                    {
                        if (ch is NifAnimator.AlphaChannel a && a.Material == m) a.Material = own;
                        else if (ch is NifAnimator.FlipChannel f && f.Material == m) f.Material = own;
                    }
                return own;
            }

            /// <summary>
            /// Everything ApplyMorph needs for one morpher: mesh, converted targets, per-target
            /// weight keys, timing and cycle mode.
            /// </summary>
            private sealed class Morph
            {
                public Mesh Mesh;
                public Vector3[][] Targets;
                public bool Relative;
                public KeyGroup<float>[] Weights;
                public float Frequency, Phase, StartTime, StopTime;
                public int Cycle;
                public Vector3[] Work;
            }
        }

        /// <summary>
        /// Tears the intro down once its host is gone.
        /// </summary>
        private sealed class IntroWatch : MonoBehaviour
        {
            private MonoBehaviour host;
            private Session session;
            public void Init(MonoBehaviour h, Session s) { host = h; session = s; }
            private void LateUpdate()
            {
                // Does nothing while the host is alive; once it is gone, disposing destroys Root
                // and this component with it.
                if (host) return;
                session?.Dispose();
                session = null;
            }
        }
    }
}
