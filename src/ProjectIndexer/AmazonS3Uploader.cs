/*
 * Uploads zip archives to S3 through pre-signed POST forms and, once an archive is accepted,
 * stores the last write time of every file it held in the project state, which later tells changed
 * files apart. SendFilesToAmazonS3Async splits the archives into groups of ten and runs the groups
 * at the same time. Within a group, archives go one after another: it fetches an upload form,
 * posts the fields and the zip through SendZipToS3Async, then updates the stored times on the main
 * thread. Each archive is tried up to MAX_TRY_SYNC_DATA_TURNS times, with a five second pause
 * between tries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using HttpMethod = System.Net.Http.HttpMethod;
using System.Threading.Tasks;
using WellaVik.Clients;
using System.Globalization;
using WellaVik.Models;
using Microsoft.VisualStudio.Shell;
using WellaVik.Helpers;
using WellaVik.State;
using WellaVik.Utils;
using WellaVik.Handlers;
using WellaVik.Settings;
using WellaVik.Managers;
using WellaVik.Enums;
using Task = System.Threading.Tasks.Task;

namespace WellaVik.ProjectIndexer
{
    public static class AmazonS3Uploader
    {
        /// <summary>
        /// Local time to the second; two archives named in the same second share this stamp, and
        /// the ULID in the name keeps them apart.
        /// </summary>
        private static string GetDateAsFilename()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any status outside 2xx throws, and the retry loop in SendFilesToAmazonS3Async catches
        /// it.
        /// </summary>
        private static async Task SendZipToS3Async(string fileName, byte[] zipFile, string preSignedUrl, Dictionary<string, string> form)
        {
            using (var httpClient = new HttpClient())
            using (var requestContent = new MultipartFormDataContent())
            {
                // S3 POST uploads ignore fields that come after the file, so every form field is
                // added before the archive.
                foreach (var item in form)
                {
                    requestContent.Add(new StringContent(item.Value), item.Key);
                }

                var fileStreamContent = new ByteArrayContent(zipFile);
                fileStreamContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/zip");
                requestContent.Add(fileStreamContent, "file", fileName);

                // The form fields carry the signature, so the request goes to the pre-signed URL
                // with no further headers.
                using (var request = new HttpRequestMessage(HttpMethod.Post, preSignedUrl)
                {
                    Content = requestContent
                })
                {
                    var response = await httpClient.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("Failed to upload the file to S3");
                    }
                }
            }
        }

        public static async Task SendFilesToAmazonS3Async(string[] filePaths, Dictionary<byte[], IEnumerable<string>> zips, ProgressReporterHandler OnReportProgress = null)
        {
            try
            {
                // Zipping has already reported one step per file, so this part counts on from
                // there; e.g. 25 files in 3 archives give 28 total steps, and uploads start after
                // step 25.
                var totalSteps = filePaths.Length + zips.Count();
                var currentStep = filePaths.Length;

                // Get project for api call
                var projectId = await ProjectState.Instance.GetProjectIdAsync();

                // Send files by batchs
                await Task.WhenAll(zips
                    .Select((zip, index) => new { zip, index })
                    .GroupBy(x => x.index / 10)
                    .Select(group => group.Select(x => x.zip).ToList())
                    .ToList()
                    .Select(async (zipBatch, batchIndex) =>
                    {
                        // One step per group of up to ten archives, not per archive: the 3
                        // archives above form one group and report only step 26, and IndexingTask
                        // reports the final 100%.
                        OnReportProgress?.Invoke(totalSteps, ++currentStep);
                        foreach (var (zip, index) in zipBatch.Select((t, index) => (t, index)))
                        {
                            // File Name structure
                            var dateFilename = GetDateAsFilename();
                            // Project id, timestamp, ULID and a fixed suffix make up the object
                            // name.
                            var fileName = $"{projectId}-{dateFilename}-{ULID.New()}-visualstudio.zip";

                            // A fresh form is requested for each archive because it is issued for
                            // this file name.
                            var upload = await CodeBuddyClient.Instance.GetUploadFormAsync(fileName, projectId, "PROJECT");

                            var retryCount = 0;

                            while (retryCount < IndexingSettings.MAX_TRY_SYNC_DATA_TURNS)
                            {
                                try
                                {
                                    // Upload the file to the pre-signed url
                                    await SendZipToS3Async(fileName, zip.Key, upload.Url, upload.Form);
                                    // Reads the stored times, updates them and writes them back,
                                    // all on the main thread, where these calls do not yield, so
                                    // groups finishing together cannot overwrite each other.
                                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                                    // A missing map starts empty. Keys are paths with the project
                                    // folder text removed, the same form IsFileModifiedAsync looks
                                    // up.
                                    var indexedFiles = await ProjectState.Instance.GetIndexedFilesAsync() ?? new Dictionary<string, long>();
                                    var projectBasePath = ProjectHelper.Instance.GetCurrentFolderPath();
                                    foreach (var item in zip.Value)
                                    {
                                        var filePathNoBasePath = item.Replace(projectBasePath, "");
                                        // Ticks are read now, after the upload; a file saved again
                                        // later gets a newer write time and counts as modified.
                                        indexedFiles[filePathNoBasePath] = new FileInfo(item).LastWriteTimeUtc.Ticks;
                                    }
                                    await ProjectState.Instance.SetIndexedFilesAsync(indexedFiles);
                                    // Leaves the retry loop and moves on to the next archive in
                                    // the group.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    retryCount++;

                                    if (retryCount >= IndexingSettings.MAX_TRY_SYNC_DATA_TURNS)
                                    {
                                        ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI: Error", $"Failed to process batch after {IndexingSettings.MAX_TRY_SYNC_DATA_TURNS} retries. Error: {ex.Message}", ToastLevel.Error, 5);
                                        // Ends this group's lambda, so the archives after it in
                                        // the same group are not uploaded, and the group finishes
                                        // without throwing.
                                        return;
                                    }

                                    Console.WriteLine($"Retrying batch... Attempt {retryCount}/{IndexingSettings.MAX_TRY_SYNC_DATA_TURNS}");

                                    await Task.Delay(TimeSpan.FromSeconds(5));
                                }
                            }
                        }
                    }));
            }
            catch (Exception ex)
            {
                // Rethrown so the batch fails and is retried, instead of passing as uploaded.
                Console.Error.WriteLine("Exception occurred while sending files to S3: " + ex.Message);
                throw;
            }
        }
    }
}
