// Stand-in for the Unity engine: LayerMask and the built-in layer names (no project layers are
// defined, so only the engine's built-in ones resolve).
namespace UnityEngine
{
    public struct LayerMask
    {
        int m_Mask;

        static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m;
            m.m_Mask = intVal;
            return m;
        }

        // -1 for a name that is not a layer.
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < BuiltIn.Length; i++)
            {
                if (BuiltIn[i] != null && BuiltIn[i] == layerName) return i;
            }
            return -1;
        }

        public static string LayerToName(int layer)
        {
            if (layer >= 0 && layer < BuiltIn.Length && BuiltIn[layer] != null) return BuiltIn[layer];
            return "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
