using System;
using System.IO;

namespace LanraVia.Files
{
    /// <summary>
    /// Converts between real paths and paths relative to the app's data folder
    /// (PlatformDependant.AppDataRootFolder), as they are stored.
    /// </summary>
    public static class Rootfolder
    {
        /// <summary>The path relative to the data folder; paths outside it stay as they are.</summary>
        public static string ToQvmPath(string path)
        {
            var root = PlatformDependant.AppDataRootFolder;
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return path;
            root = root.TrimEnd('/', '\\');
            if (path.Length > root.Length && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (path[root.Length] == '/' || path[root.Length] == '\\'))
                return path.Substring(root.Length + 1);
            return path;
        }

        /// <summary>A relative path as full path in the data folder; rooted paths and urls stay as they are.</summary>
        public static string ToRealPath(string path)
        {
            var root = PlatformDependant.AppDataRootFolder;
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root) || Path.IsPathRooted(path) || path.Contains(":"))
                return path;
            return Path.Combine(root, path);
        }
    }
}
