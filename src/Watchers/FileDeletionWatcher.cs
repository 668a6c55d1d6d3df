/*
 * Watches the given directory, but not its subdirectories, for file-name changes and routes
 * deletions to OnFileDeleted. Events are raised as soon as the constructor finishes.
 */
using System.IO;

namespace WellaVik.Watchers
{
    public class FileDeletionWatcher
    {
        private readonly FileSystemWatcher _fileWatcher;

        public FileDeletionWatcher(string directoryPath)
        {
            _fileWatcher = new FileSystemWatcher(directoryPath)
            {
                NotifyFilter = NotifyFilters.FileName

            };

            _fileWatcher.Deleted += OnFileDeleted;

            _fileWatcher.EnableRaisingEvents = true;
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
        }
    }
}
