using System.Text;

namespace DriftCity.Core
{
    /// <summary>ISO-8859-1 text: every byte is the code point of the same value.</summary>
    public static class Latin1
    {
        public static string Decode(byte[] data, int offset, int count) => Encoding.Latin1.GetString(data, offset, count);
    }
}
