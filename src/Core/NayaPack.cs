namespace DriftCity.Core
{
    /// <summary>
    /// The client's archive path convention, used wherever a path is a dictionary key.
    /// </summary>
    public static class NayaPack
    {
        /// <summary>Lower case, backslashes, no leading separator: "Init/A.xlt" gives "init\a.xlt".</summary>
        public static string NormalizePath(string path) =>
            path == null ? null : path.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
    }
}
