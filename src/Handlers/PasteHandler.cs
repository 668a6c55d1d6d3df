/*
 * Detects pastes of code last copied through CopyHandler by watching editor line changes. Each
 * change is read on the UI thread from inside a background task. If its text equals the remembered
 * copy once carriage returns and line feeds are stripped from both, a code_pasted telemetry event
 * is sent through the bridge with the copy's language and sources. A failed read yields an empty
 * string and other errors are swallowed, so a failed check never affects editing.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using EnvDTE80;
using EnvDTE;
using System;
using System.Threading.Tasks;
using WellaVik.Handlers;
using WellaVik.Enums;

namespace WellaVik.Handlers
{
    public class PasteHandler
    {
        public static PasteHandler Instance { get; private set; }

        private readonly DTE2 _dte;
        private TextEditorEvents _textEditorEvents;

        public PasteHandler(DTE2 dte)
        {
            _dte = dte;
            InitializeListenersAsync();
        }

        /// <summary>
        /// The DTE events object must be fetched on the UI thread, and it is kept in a field so the
        /// handler stays attached.
        /// </summary>
        private async Task InitializeListenersAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            
            _textEditorEvents = _dte.Events.TextEditorEvents;

            _textEditorEvents.LineChanged += OnLineChanged;
        }

        private void OnBeforePaste(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
        {
            Console.WriteLine("Before Paste: Preparing to handle paste operation.");
        }

        private async Task<string> GetChangedTextAsync(TextPoint startPoint, TextPoint endPoint)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                return startPoint.CreateEditPoint().GetText(endPoint);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private string RemoveNewlines(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";

            // Lets a paste match even when line endings differ, so "a\r\nb" and "a\nb" both become
            // "ab".
            return input.Replace("\r", "").Replace("\n", "");
        }

        private void OnLineChanged(TextPoint startPoint, TextPoint endPoint, int hint)
        {
            Task.Run(async () =>
            {
                try
                {
                    string changedText = await GetChangedTextAsync(startPoint, endPoint);
                    
                    LastCopyData lastCopyData = CopyHandler.LastCopiedData;

                    // Nothing to compare when the change has no text or nothing has been copied
                    // yet.
                    if (string.IsNullOrEmpty(changedText) || string.IsNullOrEmpty(lastCopyData?.Code))
                    {
                        return;
                    }

                    if (
                        string.Equals(
                            RemoveNewlines(changedText),
                            RemoveNewlines(lastCopyData?.Code),
                            StringComparison.Ordinal
                        ) &&
                        Bridge.Instance != null
                    )
                    {
                        // send telemetry code event
                        await Bridge.Instance.SendTelemetryCodeEventAsync(
                            "code_pasted",
                            lastCopyData?.Code,
                            lastCopyData.Language,
                            lastCopyData.KnowledgeSources
                        );
                    }
                }
                catch (Exception)
                {

                }
            });
        }

        public static void Initialize(DTE2 dte)
        {
            Instance = new PasteHandler(dte);
        }
    }
}
