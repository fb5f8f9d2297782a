using System.Collections.Generic;
using System.Text;

namespace DriftCity.Core
{
    /// <summary>
    /// The client's text encoding, Korean code page 949. A loaded table (pairs of little-endian
    /// ushorts: the two-byte code, then its UTF-16 character) takes precedence; without one the
    /// framework's code page 949 decodes.
    /// </summary>
    public static class Cp949
    {
        private static Dictionary<int, char> table;
        private static Encoding encoding;

        public static bool Loaded => table != null;

        public static void LoadTable(byte[] data)
        {
            var t = new Dictionary<int, char>();
            for (int p = 0; p + 3 < data.Length; p += 4)
                t[data[p] | data[p + 1] << 8] = (char)(data[p + 2] | data[p + 3] << 8);
            table = t;
        }

        public static string Decode(byte[] data) => data == null ? null : Decode(data, 0, data.Length);

        public static string Decode(byte[] data, int offset, int count)
        {
            if (table == null)
            {
                if (encoding == null)
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    encoding = Encoding.GetEncoding(949);
                }
                return encoding.GetString(data, offset, count);
            }
            var sb = new StringBuilder(count);
            int end = offset + count;
            for (int p = offset; p < end; p++)
            {
                byte b = data[p];
                // A lead byte above 0x80 starts a two-byte code; its key is lead << 8 | trail.
                if (b > 0x80 && p + 1 < end && table.TryGetValue(b << 8 | data[p + 1], out char c)) { sb.Append(c); p++; }
                else sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
