using System;
using System.IO;

namespace VelvoBex.Desktop.Common
{
    /// <summary>
    /// Path tests that accept both '\' and '/' and ignore case and trailing separators.
    /// </summary>
    public static class PathUtil
    {
        private static readonly char[] Separators = { '\\', '/' };

        public static bool IsParentOrEqual(string parent, string path)
        {
            return string.Equals(Trim(parent), Trim(path), StringComparison.OrdinalIgnoreCase) || IsParent(parent, path);
        }

        public static bool IsParent(string parent, string path)
        {
            parent = Trim(parent);
            path = Trim(path);
            return path.Length > parent.Length
                && path.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
                && Array.IndexOf(Separators, path[parent.Length]) >= 0;
        }

        /// <summary>
        /// "\a.txt:meta" names the stream "meta" of "\a.txt"; the colon of a drive letter does not
        /// count.
        /// </summary>
        public static bool IsNamedStreamName(string path)
        {
            return path.LastIndexOf(':') > 1;
        }

        public static string GetNamedStreamName(string path)
        {
            return path.Split(':')[1];
        }

        public static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        private static string Trim(string path)
        {
            var trimmed = path.TrimEnd(Separators);
            return trimmed.Length == 0 ? path : trimmed;
        }
    }
}
