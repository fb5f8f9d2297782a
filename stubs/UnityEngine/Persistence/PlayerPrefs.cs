// Stand-in for the Unity engine: PlayerPrefs, a typed key/value store kept in
// <Application.persistentDataPath>/PlayerPrefs.json. It is read on first use, written by Save()
// and, like the engine does on quit, once more when the process exits with unsaved changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";

        enum Kind { Int, Float, String }

        struct Entry
        {
            public Kind Kind;
            public int Int;
            public float Float;
            public string String;
        }

        /// <summary>
        /// Every method takes Gate, so the store can be read or written from any thread; Unity
        /// allows these calls only on the main thread and throws elsewhere.
        /// </summary>
        static readonly object Gate = new object();
        static Dictionary<string, Entry> entries;
        static string loadedFrom;
        static bool dirty;
        static bool exitHooked;

        public static void SetInt(string key, int value) { Put(key, new Entry { Kind = Kind.Int, Int = value }); }
        public static void SetFloat(string key, float value) { Put(key, new Entry { Kind = Kind.Float, Float = value }); }
        public static void SetString(string key, string value) { Put(key, new Entry { Kind = Kind.String, String = value ?? "" }); }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static string GetString(string key) { return GetString(key, ""); }

        // A key stored with another type reads as the default, as in the engine.
        public static int GetInt(string key, int defaultValue)
        {
            lock (Gate)
            {
                return Store().TryGetValue(key ?? "", out Entry e) && e.Kind == Kind.Int ? e.Int : defaultValue;
            }
        }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (Gate)
            {
                return Store().TryGetValue(key ?? "", out Entry e) && e.Kind == Kind.Float ? e.Float : defaultValue;
            }
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (Gate)
            {
                return Store().TryGetValue(key ?? "", out Entry e) && e.Kind == Kind.String ? e.String : defaultValue;
            }
        }

        public static bool HasKey(string key)
        {
            lock (Gate)
            {
                return Store().ContainsKey(key ?? "");
            }
        }

        public static void DeleteKey(string key)
        {
            lock (Gate)
            {
                if (Store().Remove(key ?? "")) dirty = true;
            }
        }

        public static void DeleteAll()
        {
            lock (Gate)
            {
                Store().Clear();
                dirty = true;
            }
        }

        public static void Save()
        {
            lock (Gate)
            {
                if (entries == null) return;
                WriteFile();
            }
        }

        /// <summary>
        /// Stand-in only (not engine API): forgets the values in memory without saving them, so the
        /// next call reads the file again, e.g. after a test points UNITY_PERSISTENT_DATA_PATH elsewhere.
        /// </summary>
        public static void StandInReload()
        {
            lock (Gate)
            {
                entries = null;
                loadedFrom = null;
                dirty = false;
            }
        }

        static void Put(string key, Entry e)
        {
            lock (Gate)
            {
                Store()[key ?? ""] = e;
                dirty = true;
            }
        }

        static string FilePath()
        {
            string dir = Application.persistentDataPath;
            if (string.IsNullOrEmpty(dir)) dir = ".";
            return Path.Combine(dir, FileName);
        }

        static Dictionary<string, Entry> Store()
        {
            if (entries != null) return entries;
            entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            dirty = false;
            loadedFrom = FilePath();
            if (!exitHooked)
            {
                exitHooked = true;
                AppDomain.CurrentDomain.ProcessExit += (s, a) => SaveIfDirty();
            }
            try
            {
                if (File.Exists(loadedFrom)) ReadFile(File.ReadAllBytes(loadedFrom));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidOperationException)
            {
                // An unreadable file counts as empty prefs rather than breaking the game.
                entries.Clear();
            }
            return entries;
        }

        static void SaveIfDirty()
        {
            try
            {
                lock (Gate)
                {
                    if (entries != null && dirty) WriteFile();
                }
            }
            catch (Exception)
            {
                // Nothing can be reported once the process is going away.
            }
        }

        // File form: {"key": {"int": 1}, "other": {"float": 0.5}, "name": {"string": "x"}}.
        static void ReadFile(byte[] data)
        {
            using (JsonDocument doc = JsonDocument.Parse(data))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object) continue;
                    foreach (JsonProperty v in p.Value.EnumerateObject())
                    {
                        if (v.Name == "int" && v.Value.TryGetInt32(out int i)) entries[p.Name] = new Entry { Kind = Kind.Int, Int = i };
                        else if (v.Name == "float" && v.Value.TryGetSingle(out float f)) entries[p.Name] = new Entry { Kind = Kind.Float, Float = f };
                        else if (v.Name == "string" && v.Value.ValueKind == JsonValueKind.String) entries[p.Name] = new Entry { Kind = Kind.String, String = v.Value.GetString() };
                    }
                }
            }
        }

        static void WriteFile()
        {
            string path = loadedFrom ?? FilePath();
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    w.WriteStartObject();
                    foreach (KeyValuePair<string, Entry> kv in entries)
                    {
                        w.WriteStartObject(kv.Key);
                        switch (kv.Value.Kind)
                        {
                            case Kind.Int: w.WriteNumber("int", kv.Value.Int); break;
                            case Kind.Float:
                                // JSON has no NaN/Infinity; those are stored as 0.
                                float f = kv.Value.Float;
                                w.WriteNumber("float", float.IsNaN(f) || float.IsInfinity(f) ? 0f : f);
                                break;
                            default: w.WriteString("string", kv.Value.String); break;
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                // Written beside the target first so a crash mid-write cannot leave half a file.
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, ms.ToArray());
                File.Move(tmp, path, true);
            }
            dirty = false;
        }
    }
}
