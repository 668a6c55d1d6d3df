/*
 * Compile-time limits for project indexing; as const fields they are copied into each assembly
 * that reads them, so a change reaches those callers only after they are rebuilt.
 */
using Microsoft.VisualStudio.Shell;
using WellaVik.Handlers;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;

namespace WellaVik.ProjectIndexer
{
    public static class IndexingSettings
    {
        public const int MAX_CONCURRENCY = 10;
        /// <summary>
        /// Caps how many files one indexing batch takes.
        /// </summary>
        public const int MAX_INDEXABLE_FILES = 5000;
        public const int MAX_TRY_SYNC_DATA_TURNS = 30;
        public const long BATCH_PROCESS_INTERVAL = 15000;
    }
}
