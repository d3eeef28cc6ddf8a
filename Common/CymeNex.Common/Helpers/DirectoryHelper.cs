/*
 * File checks that treat null or blank paths as missing, and a substring test that accepts null
 * arguments.
 */
using System;
using System.IO;

namespace CymeNex.Common.Helpers
{
    public static class DirectoryHelper
    {
        public static bool CheckIfFileExists(string filePath)
        {
            return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
        }

        public static bool ContainsIgnoreCase(string source, string value)
        {
            // The comparison is ordinal and ignores case. An empty value matches any non-null
            // source, because IndexOf of "" returns 0.
            return source != null && value != null && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
