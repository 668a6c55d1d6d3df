using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TaskStatusCenter;
using WellaVik.Enums;
using WellaVik.Handlers;
using WellaVik.State;
using WellaVik.Utils;

namespace WellaVik.ProjectIndexer
{
    /// <summary>
    /// Zips one batch of files, uploads the archives, and reports progress to the IDE task handler.
    /// </summary>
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
                    // Uses integer division, so 3 of 7 steps shows 42 percent.
                    data.PercentComplete = currentStep * 100 / totalSteps;
                    data.ProgressText = $"[Mode: {EnumUtils.ParseToString(GlobalState.Instance.ProjectIndexingMode)}] Indexing some files...";

                    handler.Progress.Report(data);
                };

                // The extra step passed here leaves room for the upload steps, so zipping never
                // reports 100 percent.
                var zips = ZipBuilder.Build(_filePaths, reportProgress, 1);

                await AmazonS3Uploader.SendFilesToAmazonS3Async(_filePaths, zips, reportProgress);

                var allSteps = _filePaths.Length + zips.Count();
                // Forces the bar to full at the end even if some uploads failed.
                reportProgress(allSteps, allSteps);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Exception occurred while executing GetTaskAsync: " + ex.Message);
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
