/*
 * Turns a user-supplied path into an absolute path that exists on disk, or returns null. Sanitize
 * trims the path, strips invalid path characters, resolves it if it is not fully qualified and
 * unifies the slashes. It returns null for blank input, for a path that is neither a file nor a
 * directory, and on any exception.
 */
using System;
using System.IO;

namespace WellaVik.Utils
{
    public static class FilePathUtils
    {
        private static bool IsPathFullyQualified(string path)
        {
            // A path such as \dir is rooted but starts with the separator, so it counts as not
            // qualified and is resolved by Path.GetFullPath against the current drive.
            return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && !path.StartsWith(Path.DirectorySeparatorChar.ToString());
        }

        public static string Sanitize(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            try
            {
                filePath = filePath.Trim();

                foreach (var invalidChar in Path.GetInvalidPathChars())
                    filePath = filePath.Replace(invalidChar.ToString(), string.Empty);

                if (!IsPathFullyQualified(filePath))
                    filePath = Path.GetFullPath(filePath);

                filePath = filePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

                if (!File.Exists(filePath) && !Directory.Exists(filePath))
                {
                    Console.WriteLine($"File or directory does not exist: {filePath}");
                    return null;
                }

                return filePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sanitizing file path: {ex.Message}");
                return null;
            }
        }
    }
}
