using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WellaVik.Handlers;

namespace WellaVik.ProjectIndexer
{
    /// <summary>
    /// Packs files into in-memory zip archives, starting a new archive once the next file would
    /// push it past 10 MB.
    /// </summary>
    public static class ZipBuilder
    {
        // 10 MB
        private const long MAX_ZIP_SIZE = 10 * 1024 * 1024;

        /// <summary>
        /// Returns each archive's bytes together with the paths it holds. The limit counts
        /// uncompressed file sizes, and a single file over 10 MB still gets an archive of its own.
        /// Entries are named by their path under the project folder.
        /// </summary>
        public static Dictionary<byte[], IEnumerable<string>> Build(IEnumerable<string> filePaths, string projectBasePath, ProgressReporterHandler OnReportProgress = null, int extraSteps = 0)
        {
            MemoryStream zipMs = new MemoryStream();
            var zips = new Dictionary<byte[], IEnumerable<string>>();
            long currentSize = 0;
            var currentCount = 0;
            var totalFiles = filePaths.Count();
            var indexedFiles = new List<string>();

            ZipArchive archive = new ZipArchive(zipMs, ZipArchiveMode.Create, true);
            try
            {
                foreach (string filePath in filePaths)
                {
                    OnReportProgress?.Invoke(totalFiles + extraSteps, currentCount + 1);
                    var fileInfo = new FileInfo(filePath);
                    // An archive that is still empty is not flushed, so a first file over the
                    // limit goes into it alone.
                    if (currentSize + fileInfo.Length > MAX_ZIP_SIZE && indexedFiles.Count > 0)
                    {
                        // The archive has to be disposed before ToArray, because disposing writes
                        // the central directory.
                        archive.Dispose();
                        zips.Add(zipMs.ToArray(), indexedFiles.ToArray());
                        // Each extra archive adds a step, so later progress is based on a larger
                        // total.
                        extraSteps++;
                        zipMs = new MemoryStream();
                        indexedFiles = new List<string>();
                        archive = new ZipArchive(zipMs, ZipArchiveMode.Create, true);
                        currentSize = 0;
                    }

                    // Entries keep the path under the project folder, so files with the same name
                    // in different folders stay apart.
                    ZipArchiveEntry entry = archive.CreateEntry(filePath.Replace(projectBasePath, "").Replace('\\', '/').TrimStart('/'));
                    entry.LastWriteTime = fileInfo.LastWriteTime;
                    indexedFiles.Add(filePath);
                    using (Stream entryStream = entry.Open())
                    using (FileStream fileStream = File.OpenRead(filePath))
                    {
                        fileStream.CopyTo(entryStream);
                    }

                    currentSize += fileInfo.Length;
                    currentCount++;
                }

                archive.Dispose();
                zips.Add(zipMs.ToArray(), indexedFiles.ToArray());
                return zips;
            }
            finally
            {
                // Disposes the archive again if something throws; on the normal path this second
                // dispose does nothing.
                archive.Dispose();
            }
        }
    }
}
