/*
 * Runs one batch of files for the task status center. It zips the files under the project folder
 * with ZipBuilder, uploads the archives with AmazonS3Uploader, then reports 100%. A single
 * progress callback feeds every stage. Failures are rethrown so the caller's retry loop sees them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TaskStatusCenter;
using Microsoft.VisualStudio.Threading;
using WellaVik.Enums;
using WellaVik.Handlers;
using WellaVik.Helpers;
using WellaVik.State;
using WellaVik.Utils;

namespace WellaVik.ProjectIndexer
{
    public class IndexingTask : IDisposable
    {
        private string[] _filePaths { get; set; }

        public IndexingTask(string[] filePaths)
        {
            _filePaths = filePaths;
        }
        public async Task ProcessFilesAsync(TaskProgressData data, ITaskHandler handler)
        {
            try
            {
                ProgressReporterHandler reportProgress = (totalSteps, currentStep) =>
                {
                    // Integer percent: step 26 of 28 gives 2600 / 28 = 92.
                    data.PercentComplete = currentStep * 100 / totalSteps;
                    data.ProgressText = $"[Mode: {EnumUtils.ParseToString(GlobalState.Instance.ProjectIndexingMode)}] Indexing some files...";

                    handler.Progress.Report(data);
                };

                // The project folder is read on the main thread; zipping runs off it again.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                var projectBasePath = ProjectHelper.Instance.GetCurrentFolderPath();
                await TaskScheduler.Default;

                // The extra step keeps zipping below 100%: 25 files report at most 25 of 26.
                var zips = ZipBuilder.Build(_filePaths, projectBasePath, reportProgress, 1);

                await AmazonS3Uploader.SendFilesToAmazonS3Async(_filePaths, zips, reportProgress);

                // Forces 100% even when the upload groups reported fewer steps than archives.
                var allSteps = _filePaths.Length + zips.Count();
                reportProgress(allSteps, allSteps);
            }
            catch (Exception ex)
            {
                // Rethrown so the task fails in the task status center and the batch is retried.
                Console.Error.WriteLine("Exception occurred while executing GetTaskAsync: " + ex.Message);
                throw;
            }
        }

        public void Dispose()
        {
            // Nothing is held, so disposing only suppresses finalization.
            GC.SuppressFinalize(this);
        }
    }
}
