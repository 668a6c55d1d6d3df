/*
 * Decides whether a file extension is one of the source, markup, style, data or text types that
 * indexing accepts. The lookup ignores case, so ".CS" and ".cs" both pass, but the argument must
 * carry the leading dot as the set does, so "cs" fails. Null or empty input returns false.
 */
using System;
using System.Collections.Generic;

namespace WellaVik.ProjectIndexer
{
    public static class AllowedList
    {
        private static readonly HashSet<string> ExtensionsList =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".html", ".htm", ".xhtml",
                ".css", ".sass", ".scss", ".less", ".styl", ".postcss", ".pcss",
                ".js", ".mjs", ".ts", ".tsx",
                ".xml", ".json", ".jsonp", ".yaml", ".yml", ".proto",
                ".kt", ".kts",
                ".groovy", ".gvy", ".gy", ".gsh",
                ".clj", ".cljs", ".cljc", ".edn",
                ".java", ".scala", ".r", ".c", ".h", ".swift", ".h", ".m", ".cbl", ".cob", ".txt", ".md", ".cpp", ".cs",
                ".go", ".php", ".py", ".rst", ".ruby", ".rust", ".sol", ".sql", ".graphql", ".vb", ".xalm"
            };

        public static bool IsExtensionValid(string extension)
        {
            return !string.IsNullOrEmpty(extension) && ExtensionsList.Contains(extension);
        }
    }
}
