// Stand-in for the Unity engine: Material, Shader and MaterialPropertyBlock. Nothing is drawn;
// materials keep every value they are given (by property name) so that getters return what was
// set. Shader.Find knows only a few of the engine's built-in shaders: the game's own shaders are
// not part of the stand-in, so looking them up gives null, as for a shader missing from a build.

using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // Built-in shaders that a player build always has; anything else is "not there".
        static readonly HashSet<string> builtIn = new HashSet<string>
        {
            "Sprites/Default",
            "UI/Default",
            "Standard",
            "Unlit/Color",
            "Unlit/Texture",
            "Unlit/Transparent",
            "Skybox/Procedural",
            "Hidden/Internal-Colored",
        };

        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();

        // Global shader values, kept so they can be read back (e.g. by tests).
        internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        Shader()
        {
        }

        /// <summary>The named shader, or null when it isn't one the stand-in has.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name) || !builtIn.Contains(name))
                return null;
            if (!found.TryGetValue(name, out var s) || s == null)
                found[name] = s = new Shader { name = name };
            return s;
        }

        /// <summary>A stable id per property name, as the engine hands out.</summary>
        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = idNames.Count + 1;
                    ids[name] = id;
                    idNames.Add(name);
                }
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloatArray(int nameID, float[] values) => Globals[nameID] = values == null ? null : (float[])values.Clone();
        public static void SetGlobalFloatArray(int nameID, List<float> values) => Globals[nameID] = values?.ToArray();
    }

    public class Material : Object
    {
        // Values by property id; the type of each value says which Set* call stored it.
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        struct ScaleOffset
        {
            public Vector2 Scale;
            public Vector2 Offset;
        }

        readonly Dictionary<int, ScaleOffset> textureTransforms = new Dictionary<int, ScaleOffset>();

        /// <summary>A null shader is accepted: callers build materials from Shader.Find results
        /// that may be missing in the stand-in.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of another material: shader, values and render queue.</summary>
        public Material(Material source)
        {
            if (source == null)
                throw new System.ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source.values)
                values[kv.Key] = kv.Value;
            foreach (var kv in source.textureTransforms)
                textureTransforms[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => values.TryGetValue(ColorId, out var v) && v is Color c ? c : Color.white;
            set => values[ColorId] = value;
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => values[MainTexId] = value;
        }

        /// <summary>True for properties this material holds (set on it or copied into it), since
        /// the stand-in has no shader source to declare them.</summary>
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name))
                                                || textureTransforms.ContainsKey(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        float GetFloat(int nameID)
        {
            if (values.TryGetValue(nameID, out var v))
            {
                if (v is float f)
                    return f;
                if (v is int i)
                    return i;
            }
            return 0f;
        }

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;

        public Color GetColor(string name)
        {
            int id = Shader.PropertyToID(name);
            if (id == ColorId)
                return color;
            if (values.TryGetValue(id, out var v))
            {
                if (v is Color c)
                    return c;
                if (v is Vector4 q)
                    return new Color(q.x, q.y, q.z, q.w);
            }
            return new Color(0f, 0f, 0f, 0f);
        }

        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;

        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;

        public Texture GetTexture(string name)
        {
            return values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            var so = textureTransforms.TryGetValue(id, out var cur) ? cur : new ScaleOffset { Scale = Vector2.one };
            so.Scale = value;
            textureTransforms[id] = so;
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            var so = textureTransforms.TryGetValue(id, out var cur) ? cur : new ScaleOffset { Scale = Vector2.one };
            so.Offset = value;
            textureTransforms[id] = so;
        }

        /// <summary>Activates a pass for GL drawing; nothing is drawn, so it always succeeds.</summary>
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null)
                return;
            foreach (var kv in other.values)
                values[kv.Key] = kv.Value;
        }
    }
}
