/*
 * Converts between JSON text and plain .NET objects for the network protocol. `Parse` walks the
 * text with a shared index through `Value` and `Str`, and does not stop or report on malformed
 * input. `Write` walks an object graph through `WriteValue` and `WriteString`. The S/N/I/B/O/L
 * extensions read typed fields from a parsed object and return a fallback when a field is missing
 * or has the wrong type.
 */
using System;
using System.Collections.Generic;

namespace DriftCity.Net
{
    /// <summary>
    /// Minimal JSON for the client-server protocol (plain JSON text frames). Tiny recursive-descent reader + writer:
    /// objects parse to Dictionary&lt;string,object&gt;, arrays to List&lt;object&gt;, strings to string, numbers
    /// to double, bools, null. Enough for the protocol; not a general JSON library.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>
        /// Reads one value from the start of the text and ignores anything after it; empty or
        /// whitespace-only text gives null.
        /// </summary>
        public static object Parse(string json)
        {
            int index = 0;
            return Value(json, ref index);
        }

        /// <summary>
        /// Returns null when the top-level value is not an object.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string json) => Parse(json) as Dictionary<string, object>;

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Dispatches on the first non-whitespace character. Every path advances `i` past what it
        /// consumed, so callers continue from there.
        /// </summary>
        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{')
            {
                var map = new Dictionary<string, object>();
                i++;
                while (true)
                {
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == '}') { i++; return map; }
                    string key = Str(s, ref i);
                    // Skips exactly one character, expected to be the colon, without checking it.
                    Ws(s, ref i); i++; // colon
                    // A repeated key overwrites the earlier value.
                    map[key] = Value(s, ref i);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    // With no comma the loop ends; a closing brace is then consumed if present.
                    // Text that ends early returns what was read so far.
                    break;
                }
                if (i < s.Length && s[i] == '}') i++;
                return map;
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++;
                while (true)
                {
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    list.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == ']') i++;
                return list;
            }
            if (c == '"') return Str(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // Numbers take the longest run of sign, digit, dot and exponent characters, parsed
            // with the invariant culture. "42" gives 42.0 and "-1.5e3" gives -1500.0; a run that
            // does not parse gives 0.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double.TryParse(s.Substring(start, i - start), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double number);
            return number;
        }

        static string Str(string s, ref int i)
        {
            var sb = new System.Text.StringBuilder();
            // On entry `i` is at the opening quote; on return it is just past the closing quote,
            // or at the end of the text if there is none.
            i++; // opening quote
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') break;
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // Other escapes, such as \" \\ and \/, append the escaped character itself.
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }

        public static string Write(object o)
        {
            var sb = new System.Text.StringBuilder();
            WriteValue(sb, o);
            return sb.ToString();
        }

        static void WriteValue(System.Text.StringBuilder sb, object o)
        {
            // Case order matters: string and IDictionary both implement IEnumerable, so they must
            // be matched before the IEnumerable case.
            switch (o)
            {
                case null:
                    sb.Append("null");
                    break;
                case string s:
                    WriteString(sb, s);
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case float f:
                    // JSON has no NaN or Infinity, so non-finite values are written as 0. "R"
                    // keeps enough digits to read the same value back.
                    sb.Append(float.IsFinite(f) ? f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "0");
                    break;
                case double d:
                    sb.Append(double.IsFinite(d) ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "0");
                    break;
                case int:
                case long:
                case short:
                case byte:
                case uint:
                    // Only these integer types are written as numbers; others such as ulong,
                    // sbyte, ushort or decimal fall to the default case and become JSON strings.
                    sb.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case System.Collections.IDictionary dict:
                    sb.Append('{');
                    bool first = true;
                    foreach (System.Collections.DictionaryEntry e in dict)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // Keys of any type are written as their ToString text.
                        WriteString(sb, e.Key.ToString());
                        sb.Append(':');
                        WriteValue(sb, e.Value);
                    }
                    sb.Append('}');
                    break;
                case System.Collections.IEnumerable list:
                    sb.Append('[');
                    bool firstInList = true;
                    foreach (object x in list)
                    {
                        if (!firstInList) sb.Append(',');
                        firstInList = false;
                        WriteValue(sb, x);
                    }
                    sb.Append(']');
                    break;
                default:
                    // Enums and other objects are written as their ToString text in quotes.
                    WriteString(sb, o.ToString());
                    break;
            }
        }

        static void WriteString(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static string S(this Dictionary<string, object> d, string k, string fallback = null)
        {
            // Non-string values are converted with ToString, so a parsed number 3 comes back as
            // "3".
            return d != null && d.TryGetValue(k, out object v) && v != null ? v.ToString() : fallback;
        }

        public static double N(this Dictionary<string, object> d, string k, double fallback = 0)
        {
            // Only a double is accepted; a numeric string such as "5" returns the fallback.
            return d != null && d.TryGetValue(k, out object v) && v is double n ? n : fallback;
        }

        /// <summary>
        /// The cast truncates, so 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public static int I(this Dictionary<string, object> d, string k, int fallback = 0) => (int)N(d, k, fallback);

        public static bool B(this Dictionary<string, object> d, string k)
        {
            // False when the key is missing, null or not a bool.
            return d != null && d.TryGetValue(k, out object v) && v is bool b && b;
        }

        public static Dictionary<string, object> O(this Dictionary<string, object> d, string k)
        {
            // Null when the key is missing or its value is not an object; `L` below does the same
            // for arrays.
            return d != null && d.TryGetValue(k, out object v) ? v as Dictionary<string, object> : null;
        }

        public static List<object> L(this Dictionary<string, object> d, string k)
        {
            return d != null && d.TryGetValue(k, out object v) ? v as List<object> : null;
        }
    }
}
