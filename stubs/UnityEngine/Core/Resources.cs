// Stand-in for the Unity engine: Resources and TextAsset. There are no built-in assets; a text
// asset is read from the folder named by UNITY_RESOURCES_PATH if a file of that name (with or
// without a .bytes/.txt extension) is there. Anything else loads as null, as a missing asset does.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes ?? new byte[0];
        }

        public byte[] bytes => (byte[])m_Bytes.Clone();

        public string text => Encoding.UTF8.GetString(m_Bytes);

        public override string ToString() => text;
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(TextAsset) && typeof(T) != typeof(Object)) return null;
            var root = Environment.GetEnvironmentVariable("UNITY_RESOURCES_PATH");
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return null;
            foreach (var ext in new[] { "", ".bytes", ".txt" })
            {
                var file = Path.Combine(root, path + ext);
                if (!File.Exists(file)) continue;
                return (T)(Object)new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            }
            return null;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.MarkDone();
            return op;
        }
    }
}
