/*
 * Queues file paths for indexing, each at most once while it waits, and drains the queue in a
 * background loop. The loop takes batches of up to MAX_INDEXABLE_FILES paths, waits for one of
 * MAX_CONCURRENCY semaphore slots, starts the batch on the thread pool and pauses
 * BATCH_PROCESS_INTERVAL ms before the next. A batch runs only while the session reports it is
 * authenticated. Each run is retried up to MAX_TRY_SYNC_DATA_TURNS times and shows as an
 * IndexingTask entry in the IDE task status center. The token source marks started and stopped,
 * and _fileSet mirrors the queue under _lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TaskStatusCenter;
using WellaVik.Clients;
using WellaVik.Enums;
using WellaVik.Handlers;
using WellaVik.Helpers;
using WellaVik.Managers;
using WellaVik.Settings;
using WellaVik.State;
using WellaVik.Utils;

namespace WellaVik.ProjectIndexer
{
    public class IndexingProcessor
    {

        #region Private Fields

        /// <summary>
        /// Order of waiting paths; kept in step with _fileSet.
        /// </summary>
        private readonly ConcurrentQueue<string> _fileQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Paths waiting in the queue; HashSet is not thread safe, and every access here takes
        /// _lock.
        /// </summary>
        private readonly HashSet<string> _fileSet = new HashSet<string>();
        /// <summary>
        /// Non-null means started; StopProcessing cancels it and sets it back to null.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Bounds the batches in flight; each slot is freed in the finally block of its batch task.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(IndexingSettings.MAX_CONCURRENCY);
        private bool _isProcessing;
        private readonly object _lock = new object();

        #endregion

        #region Public Methods

        /// <summary>
        /// A path already waiting is skipped; once dequeued it can be queued again, even while its
        /// batch is still uploading.
        /// </summary>
        public void EnqueueFiles(string[] filePaths)
        {
            lock (_lock)
            {
                foreach (var filePath in filePaths)
                {
                    if (!_fileSet.Contains(filePath))
                    {
                        _fileQueue.Enqueue(filePath);
                        _fileSet.Add(filePath);
                    }
                }
                if (!_isProcessing && _fileSet.Any())
                {
                    // Reuses a running source, or creates one after StopProcessing has cleared it,
                    // so new files restart work.
                    _cancellationTokenSource = _cancellationTokenSource ?? new CancellationTokenSource();

                    var token = _cancellationTokenSource.Token;
                    // Set under the lock before the loop starts, so a second call cannot start
                    // another loop.
                    _isProcessing = true;
                    Task.Run(() => ProcessQueueAsync(token), token);
                }
            }
        }

        public bool IsStarted()
        {
            return _cancellationTokenSource != null;
        }

        /// <summary>
        /// Starts a loop even on an empty queue; that loop then ends at once.
        /// </summary>
        public void StartProcessing()
        {
            if (IsStarted()) return;
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;
            Task.Run(() => ProcessQueueAsync(token), token);
        }

        public void StopProcessing()
        {
            if (!IsStarted()) return;
            // The loop sees this at its next check or wait, and running batches see it in their
            // retry delays.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource = null;
        }

        #endregion

        #region Private Methods

        private async Task ProcessQueueAsync(CancellationToken token)
        {
            try
            {
                // The loop ends when the queue empties; later files start a new loop through
                // EnqueueFiles.
                while (_fileQueue.Any())
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    _isProcessing = true;
                    List<string> batch = DequeueBatch(IndexingSettings.MAX_INDEXABLE_FILES);
                    // The batch is already dequeued here; cancellation throws out of this wait and
                    // ends the loop.
                    await _semaphore.WaitAsync(token);
                    // Not awaited, so the loop goes on to the next batch; only the semaphore
                    // limits how many run together.
                    Task.Run(async () =>
                    {
                        try
                        {
                            // When this reports anything but true, the batch is not uploaded, and
                            // its paths are not queued again.
                            if (await SessionManager.Instance?.IsAuthenticatedAsync() == true)
                            {
                                await ProcessBatchWithRetryAsync(batch, token);
                            }
                        }
                        finally
                        {
                            // Freed in finally, so a failed or skipped batch still returns its
                            // slot.
                            _semaphore.Release();
                        }
                    }, token);
                    await Task.Delay(TimeSpan.FromMilliseconds(IndexingSettings.BATCH_PROCESS_INTERVAL), token);
                }
            }
            finally
            {
                // Also on cancellation, which throws out of the waits above.
                _isProcessing = false;
            }
        }

        private List<string> DequeueBatch(int maxBatchSize)
        {
            var batch = new List<string>();
            // The size test comes before TryDequeue, so no path is taken once the batch is full;
            // with a limit of 50 and 120 queued, batches hold 50, 50 and 20.
            for (int i = 0; i < maxBatchSize && _fileQueue.TryDequeue(out var filePath); i++)
            {
                lock (_lock)
                {
                    _fileSet.Remove(filePath);
                }
                batch.Add(filePath);
            }
            return batch;
        }

        /// <summary>
        /// If MAX_TRY_SYNC_DATA_TURNS is 3, the batch gets three attempts with 5 s pauses after the
        /// first two failures; the third failure is logged and the task ends without an exception.
        /// </summary>
        private async Task ProcessBatchWithRetryAsync(List<string> batch, CancellationToken token)
        {
            int retryCount = 0;
            int maxRetries = IndexingSettings.MAX_TRY_SYNC_DATA_TURNS;

            while (retryCount < maxRetries)
            {
                try
                {
                    await ProcessBatchAsync(batch, token);
                    break;
                }
                catch (Exception ex)
                {
                    retryCount++;

                    if (retryCount >= maxRetries)
                    {
                        Console.WriteLine($"Failed to process batch after {maxRetries} retries. Error: {ex.Message}");
                        return;
                    }

                    Console.WriteLine($"Retrying batch... Attempt {retryCount}/{maxRetries}");

                    // Cancellation throws from this delay out of the catch block, ending the
                    // retries.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                }
            }
        }

        /// <summary>
        /// Registers a cancellable progress entry in the IDE task status center, hands the upload
        /// of this batch to it and waits for the upload.
        /// </summary>
        private async Task ProcessBatchAsync(List<string> batch, CancellationToken token)
        {
            var taskCenter = Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SVsTaskStatusCenterService)) as IVsTaskStatusCenterService;
            var taskHandlerOptions = new TaskHandlerOptions
            {
                Title = "LanviFen AI: Project Indexing",
                ActionsAfterCompletion = CompletionActions.None
            };
            var taskProgressData = new TaskProgressData
            {
                CanBeCanceled = true
            };

            // The entry shows in the task status center now; RegisterTask below ties it to the
            // upload, so progress and completion appear there.
            var taskHandler = taskCenter.PreRegister(taskHandlerOptions, taskProgressData);
            // Disposed only after the awaited upload ends.
            using (var indexingTask = new IndexingTask(batch.ToArray()))
            {
                // Awaited, so a failed upload reaches the retry and the semaphore slot is held until
                // the upload finishes.
                var task = indexingTask.ProcessFilesAsync(taskProgressData, taskHandler);
                taskHandler.RegisterTask(task);
                await task;
            }
        }
        #endregion
    }
}
