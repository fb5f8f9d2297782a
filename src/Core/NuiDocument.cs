/*
 * Scans a byte buffer for '<' tags and builds a list of dialogs, each holding its controls. The
 * most recently opened DIALOG and CONTROL are kept as cursors, so INFO and NATION tags attach to
 * the control opened last. Closing tags only clear those cursors, so nesting is inferred from tag
 * order alone, and unknown tags are read but ignored. Tag and attribute names go through
 * Latin1.Decode, while attribute values go through Cp949.Decode and then entity unescaping.
 * Dialogs can be fetched by their C attribute or by the E name of a control they contain.
 */
using System;
using System.Collections.Generic;

namespace DriftCity.Core
{
    /// <summary>
    /// Reader for <c>.nui</c> dialog layout files: an XML-like format read by a
    /// lenient byte scanner rather than a full XML parser.
    /// </summary>
    public sealed class NuiDocument
    {
        public List<NuiDialog> Dialogs = new List<NuiDialog>();
       // Dialog lookup by id.
       readonly Dictionary<int, NuiDialog> byId = new Dictionary<int, NuiDialog>();
        /// <summary>
        /// Returns null for an unknown id. When two dialogs share an id, the later one parsed wins
        /// here, though both stay in Dialogs.
        /// </summary>
        public NuiDialog Get(int id) { NuiDialog d; return byId.TryGetValue(id, out d) ? d : null; }
        /// <summary>
        /// Linear scan in file order, so this returns the first dialog holding a control with that
        /// name, or null.
        /// </summary>
        public NuiDialog FindByControl(string idName)
        {
            foreach (var d in Dialogs)
                if (d.Find(idName) != null) return d;
            return null;
        }

        public static NuiDocument Parse(byte[] data)
        {
            var doc = new NuiDocument();
            int p = 0;
            NuiDialog dialog = null;
            NuiControl cur = null;
            while (true)
            {
                int lt = Array.IndexOf(data, (byte)'<', p);
                // A '<' as the final byte also ends the scan, since no tag name can follow it.
                if (lt < 0 || lt + 1 >= data.Length) break;
                byte c = data[lt + 1];
                // Declarations and comments are skipped up to the next '>' without reading any
                // attributes.
                if (c == '?' || c == '!') { p = SkipTag(data, lt); continue; }   // <?xml …?> / <!--…-->
                bool close = c == '/';
                int ns = lt + (close ? 2 : 1), ne = ns;
                while (ne < data.Length && IsNameChar(data[ne])) ne++;
                string name = Latin1.Decode(data, ns, ne - ns);
                if (close)
                {
                    if (name == "CONTROL") cur = null;
                    else if (name == "DIALOG") dialog = null;
                    // Anything after the closing name is ignored up to the next '>'.
                    p = SkipTag(data, lt);
                    continue;
                }
                bool sc;
                // Moves p past the end of the tag. sc reports a "/>" ending, so the element opens
                // and closes at once.
                var attrs = ParseAttributes(data, ne, out p, out sc);
                switch (name)
                {
                    case "DIALOG":
                        dialog = new NuiDialog { Attr = attrs };
                        // A missing or unparsable C attribute gives id 0.
                        dialog.Id = NuiControl.Int(attrs, "C", 0);
                        doc.Dialogs.Add(dialog);
                        doc.byId[dialog.Id] = dialog;
                        if (sc) dialog = null;
                        break;
                    case "CONTROL":
                        cur = new NuiControl
                        {
                            Id = NuiControl.Int(attrs, "B", 0),
                            IdName = NuiControl.Str(attrs, "E"),
                            Group = NuiControl.Str(attrs, "D"),
                        };
                        // A CONTROL outside any open dialog is not stored, yet it still becomes
                        // cur for the INFO and NATION tags that follow.
                        dialog?.Controls.Add(cur);
                        if (sc) cur = null;
                        break;
                    case "INFO":
                        if (cur == null) break;
                        cur.Info = attrs;
                        break;
                    // NATION carries text overrides as attributes: key = attribute name
                    case "NATION":
                        if (cur == null) break;
                        // Later NATION tags on the same control overwrite keys already present.
                        foreach (var kv in attrs) cur.Nation[kv.Key] = kv.Value;
                        break;
                }
            }
            return doc;
        }

        private static bool IsNameChar(byte b) =>
            (b >= '0' && b <= '9') || (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || b == '_' || b == '-' || b == ':';

        private static int SkipTag(byte[] d, int p)
        {
            int g = Array.IndexOf(d, (byte)'>', p);
            return g < 0 ? d.Length : g + 1;
        }

        private static Dictionary<string, string> ParseAttributes(byte[] d, int p, out int end, out bool selfClosing)
        {
            var attrs = new Dictionary<string, string>();
            selfClosing = false;
            while (p < d.Length)
            {
                byte b = d[p];
                if (b == '>') { end = p + 1; return attrs; }
                // A '/' not followed by '>' falls through and is skipped as a non-name byte.
                if (b == '/' && p + 1 < d.Length && d[p + 1] == '>') { selfClosing = true; end = p + 2; return attrs; }
                if (!IsNameChar(b)) { p++; continue; }
                int ns = p;
                while (p < d.Length && IsNameChar(d[p])) p++;
                string name = Latin1.Decode(d, ns, p - ns);
                while (p < d.Length && d[p] != '=' && d[p] != '>' && d[p] != '/') p++;
                if (p < d.Length && d[p] == '=')
                {
                    p++;
                    while (p < d.Length && d[p] != '"' && d[p] != '\'') p++;        // quoted value
                    // With no quote after '=', parsing stops and the tag is treated as running to
                    // the end of the data.
                    if (p >= d.Length) break;
                    byte q = d[p++];
                    int vs = p;
                    while (p < d.Length && d[p] != q) p++;
                    // A repeated attribute name keeps its last value. An unterminated quote takes
                    // the rest of the buffer as the value.
                    attrs[name] = Unescape(Cp949.Decode(d, vs, p - vs));
                    p++;
                }
            }
            // Reached only when no '>' ends the tag. Setting end to the buffer length makes
            // Parse's next IndexOf find nothing, so parsing stops.
            end = d.Length;
            return attrs;
        }

        // Skip the Replace passes when the value holds no entity.
        private static string Unescape(string s) =>
            s.IndexOf('&') < 0 ? s : s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"")
                   .Replace("&apos;", "'").Replace("&#10;", "\n").Replace("&#13;", "").Replace("&amp;", "&");
    }
}
