/*
 * Subscribes to Visual Studio document open, closing and save events. For each event it checks in
 * the background that a session exists and that the indexing manager is set up, then asks that
 * manager to index the document. Any exception from the session check makes that event skip
 * indexing. A missing login is logged with its own message, and other errors are logged with the
 * event kind and file path.
 */
using System;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using WellaVik.Errors;
using WellaVik.Managers;
using WellaVik.SystemFiles;

namespace WellaVik.Handlers
{
    public class FileEventsHandler
    {
        public static FileEventsHandler Instance { get; private set; }

        private readonly DTE2 _dte;
        private readonly Events _events;
        private readonly DocumentEvents _documentEvents;

        public static void Initialize(DTE2 dte)
        {
            Instance = new FileEventsHandler(dte);
        }

        public FileEventsHandler(DTE2 dte)
        {
            // DTE event objects must be obtained and hooked on the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread();

            this._dte = dte;
            this._events = _dte.Events;
            // Keeping the Events and DocumentEvents objects in fields keeps the subscriptions
            // alive, because COM event sources held only in locals can be collected and stop
            // firing.
            this._documentEvents = _events.DocumentEvents;

            _documentEvents.DocumentOpened += OnDocumentOpened;
            _documentEvents.DocumentClosing += OnDocumentClosing;
            _documentEvents.DocumentSaved += OnDocumentSaved;
        }

        private async Task<bool> CanIndexAfterActionAsync(Document document, string exceptionMessageSuffix)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // Check if the session is available
                await SessionManager.Instance.GetCurrentSessionAsync();
                
                return ProjectIndexingManager.Instance != null;
            }
            catch (Exception exception)
            {
                if (exception is AuthenticationError.NotAuthenticated)
                {
                    Console.WriteLine(exception.Message);
                } else
                {
                    Console.WriteLine($"Exception happened while trying to index a file {exceptionMessageSuffix}: {document.FullName}");
                }
                return false;
            }
        }

        // It is executed with every document event (open, save and close)
        private void HandleDocumentEvent(Document document, string exceptionMessageSuffix)
        {
            // Runs off the event callback, so the editor isn't held up while the session is
            // checked.
            Task.Run(async () =>
            {

                if (await CanIndexAfterActionAsync(document, exceptionMessageSuffix))
                {
                    ProjectIndexingManager.Instance.IndexDocumentAsync(document);
                }
            });
        }

        private void OnDocumentOpened(Document document)
        {
            HandleDocumentEvent(document, "after opened");
        }

        private void OnDocumentClosing(Document document)
        {
            HandleDocumentEvent(document, "after closing");
        }

        private void OnDocumentSaved(Document document)
        {
            HandleDocumentEvent(document, "after saved");
        }
    }
}
