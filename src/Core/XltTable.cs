using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DriftCity.Core
{
    public sealed class XltTable
    {
        public string[] Columns = new string[0];
        public string[] Meta = new string[0];
        public List<string[]> Rows = new List<string[]>();
        private readonly Dictionary<string, int> columnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static XltTable Parse(byte[] data, int headerRow = 2)
        {
            string text;
            // FF FE selects UTF-16 little-endian and FE FF selects big-endian, both skipping the
            // two mark bytes. Any other data is decoded as UTF-8.
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                text = Encoding.Unicode.GetString(data, 2, data.Length - 2);
            else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                text = Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            else
                text = Encoding.UTF8.GetString(data);

            var lines = Split(text);
            var table = new XltTable();
            if (lines.Count > 1) table.Meta = lines[1];
            if (lines.Count > headerRow)
            {
                table.Columns = lines[headerRow];
                for (int i = 0; i < table.Columns.Length; i++)
                {
                    string name = table.Columns[i].Trim();
                    // Names are trimmed and blank ones are skipped. For duplicates compared
                    // case-insensitively, such as "Id" and "ID", the first index wins.
                    if (name.Length > 0 && !table.columnIndex.ContainsKey(name)) table.columnIndex[name] = i;
                }
                for (int i = headerRow + 1; i < lines.Count; i++)
                {
                    var row = lines[i];
                    // Drops blank lines, which parse as a single empty field. A line holding only
                    // a tab has two fields and is kept.
                    if (row.Length > 1 || (row.Length == 1 && row[0].Length > 0)) table.Rows.Add(row);
                }
            }
            return table;
        }

        private static List<string[]> Split(string text)
        {
            var rows = new List<string[]>();
            var fields = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            // A quote opens a quoted field only at field start. Inside it, a doubled quote is a
            // literal quote, and tabs and newlines are kept as text.
            bool atFieldStart = true;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else field.Append(ch);
                }
                else if (ch == '"' && atFieldStart)
                {
                    inQuotes = true;
                    atFieldStart = false;
                }
                else if (ch == '\t')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    atFieldStart = true;
                }
                else if (ch == '\r')
                {
                }
                else if (ch == '\n')
                {
                    // Reached on LF. CR outside quotes is dropped by the empty branch above, so
                    // CRLF and LF both end a row.
                    fields.Add(field.ToString());
                    field.Clear();
                    atFieldStart = true;
                    rows.Add(fields.ToArray());
                    fields.Clear();
                }
                else
                {
                    field.Append(ch);
                    // Text after a closing quote joins the same field, so "ab"cd yields abcd.
                    atFieldStart = false;
                }
            }

            // A last line without a trailing newline is kept only if it has content or earlier
            // fields.
            if (field.Length > 0 || fields.Count > 0)
            {
                fields.Add(field.ToString());
                rows.Add(fields.ToArray());
            }
            return rows;
        }

        public int Col(string name) => columnIndex.TryGetValue(name, out int i) ? i : -1;

        public bool Has(string name) => columnIndex.ContainsKey(name);

        public string Get(string[] row, string column, string fallback = "")
        {
            int i = Col(column);
            // Both an unknown column and a row shorter than the header return the fallback.
            if (i < 0 || i >= row.Length) return fallback;
            return row[i];
        }

        public int GetInt(string[] row, string column, int fallback = 0)
        {
            // Get gets no fallback here, so a missing cell becomes "" and fails to parse,
            // returning this method's fallback. " 42 " parses as 42.
            return int.TryParse(Get(row, column).Trim(), out int v) ? v : fallback;
        }

        public float GetFloat(string[] row, string column, float fallback = 0f)
        {
            // Invariant culture makes "1.5" parse the same way on every locale.
            return float.TryParse(Get(row, column).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }
    }
}
