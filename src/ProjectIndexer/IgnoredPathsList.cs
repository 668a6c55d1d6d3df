/*
 * Reports whether a path passes through a build output, dependency, cache or IDE folder. The
 * trimmed path is split on both separator characters, and one segment that matches a listed name,
 * ignoring case, is enough: "src/Bin/app.cs" returns true, while "binaries/x" does not. Null or
 * empty returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WellaVik.ProjectIndexer
{
    public static class IgnoredPathsList
    {
        private static readonly HashSet<string> PathsList = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "dist", "node_modules", ".idea", "daemon", "caches", ".tmp", "jdks", "build", "bin", ".vs", "obj"
        };

        public static bool IsPathIgnored(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            
            // Divide the path into its segments
            string[] arr = path.Trim().Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            foreach (string s in arr)
            {
                if (PathsList.Contains(s))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
