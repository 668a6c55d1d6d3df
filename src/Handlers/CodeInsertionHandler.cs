/*
 * Puts generated code into the Visual Studio editor, either by writing it to a new temporary .txt
 * file and opening that in a text view, or by inserting it at the caret of the focused editor.
 * Both public paths switch to the UI thread first, then record a CodeInjected analytics event only
 * on the first click and send a bridge telemetry event whose failure is only logged. Initialize
 * must run before Instance is read; it stores the package whose services are queried. ReplaceText
 * and InsertText wrap IVsTextLines.ReplaceLines with BSTR marshalling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using WellaVik.Analytics;
using WellaVik.Enums;
using WellaVik.Models;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text.Editor;

namespace WellaVik.Handlers
{
    public class CodeInsertionHandler
    {
        private readonly AsyncPackage _package;
        public static CodeInsertionHandler Instance { get; private set; }

        public CodeInsertionHandler(AsyncPackage package)
        {
            _package = package;
        }

        public async Task InsertCodeIntoNewFileAsync(string code, string language, List<KnowledgeSource> knowledgeSources, int timesClicked, string messageId)
        {
            // Service queries and opening documents must happen on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            string tempFolderPath = Path.GetTempPath();
            // A GUID in the name keeps each insertion in its own file, so earlier temp files are
            // not overwritten.
            string fileName = $"Untitled_{Guid.NewGuid()}.txt";
            string tempFilePath = Path.Combine(tempFolderPath, fileName);

            // The file has to exist on disk before the shell can open it.
            File.WriteAllText(tempFilePath, code, Encoding.UTF8);

            IVsUIShellOpenDocument uiShellOpenDocument = await _package.GetServiceAsync(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
            IVsRunningDocumentTable runningDocumentTable = await _package.GetServiceAsync(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;

            // If either service is missing, the temp file is still written but not opened, and
            // analytics and telemetry still run.
            if (uiShellOpenDocument != null && runningDocumentTable != null)
            {
                Guid LOGVIEWID_TextView = VSConstants.LOGVIEWID_TextView;
                IVsWindowFrame windowFrame;
                IServiceProvider serviceProvider;
                IVsUIHierarchy uiHierarchy;
                uint itemID;
                // Opens the file in its logical text view; the frame is shown only if one came
                // back.
                uiShellOpenDocument.OpenDocumentViaProject(tempFilePath, ref LOGVIEWID_TextView, out serviceProvider, out uiHierarchy, out itemID, out windowFrame);

                if (windowFrame != null)
                {
                    windowFrame.Show();
                }
            }

            // Only the first click counts as an injection, so repeat clicks send no analytics,
            // while the telemetry below is sent on every call when the bridge exists.
            if (timesClicked == 1)
            {
                await Analytics.Analytics.RegisterEventAsync(
                    eventType: AnalyticsEventType.CodeInjected,
                    code: code,
                    knowledgeSources: knowledgeSources,
                    language: language,
                    messageId: messageId
                );
            }

            if (Bridge.Instance != null)
            {
                try
                {
                    await Bridge.Instance.SendTelemetryCodeEventAsync("code_injected_new_file", code, language, knowledgeSources);
                }
                catch (Exception ex)
                {
                    // Telemetry errors go to the console and are not rethrown, so the insertion
                    // still completes normally.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Replaces the range between the two line/column positions with code, passing the text as
        /// a BSTR together with its character count.
        /// </summary>
        private void ReplaceText(IVsTextLines textLines, int startLine, int startColumn, int endLine, int endColumn, string code)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Antes de fazer a inserção, converte a string em BSTR (Basic String)
            IntPtr textPtr = Marshal.StringToBSTR(code);

            try
            {
                textLines.ReplaceLines(startLine, startColumn, endLine, endColumn, textPtr, code.Length, null);
            }
            finally
            {
                Marshal.FreeBSTR(textPtr); // Depois de fazer a inserção, é necessário liberar a memória que está com o ponteiro da string (não faça antes de fazer a inserção, apenas depois)
            }
        }

        /// <summary>
        /// Giving the same position as start and end makes ReplaceLines a pure insertion at (line,
        /// column).
        /// </summary>
        private void InsertText(IVsTextLines textLines, int line, int column, string code)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Antes de fazer a inserção, converte a string em BSTR (Basic String)
            IntPtr textPtr = Marshal.StringToBSTR(code);

            try
            {
                textLines.ReplaceLines(line, column, line, column, textPtr, code.Length, null);
            }
            finally
            {
                Marshal.FreeBSTR(textPtr); // Depois de fazer a inserção, é necessário liberar a memória que está com o ponteiro da string (não faça antes de fazer a inserção, apenas depois)
            }
        }

        public async Task InsertCodeIntoCurrentFileAsync(string code, string language, List<KnowledgeSource> knowledgeSources, int timesClicked, string messageId)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            IVsTextManager textManager = (IVsTextManager)await _package.GetServiceAsync(typeof(SVsTextManager));

            IVsTextView activeView;
            // Only a view that has focus is returned; with no focused editor the method exits
            // before any analytics or telemetry.
            textManager.GetActiveView(fMustHaveFocus: 1, pBuffer: null, out activeView);

            if (activeView == null) return;

            IComponentModel componentModel = (IComponentModel)await _package.GetServiceAsync(typeof(SComponentModel));
            IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService = componentModel.GetService<IVsEditorAdaptersFactoryService>();

            // Converts the legacy view to the WPF editor view so the ITextBuffer edit API can be
            // used.
            IWpfTextView textView = vsEditorAdaptersFactoryService.GetWpfTextView(activeView);

            if (textView == null) return;

            var textBuffer = textView.TextBuffer;
            if (textBuffer == null) return;

            // The code is inserted at the caret's buffer position as one edit; if Apply is not
            // reached, disposing the edit discards it.
            using (var edit = textBuffer.CreateEdit())
            {
                var caretPosition = textView.Caret.Position.BufferPosition;
                edit.Insert(caretPosition, code);
                edit.Apply();
            }

            if (timesClicked == 1)
            {
                await Analytics.Analytics.RegisterEventAsync(
                    eventType: AnalyticsEventType.CodeInjected,
                    code: code,
                    knowledgeSources: knowledgeSources,
                    language: language,
                    messageId: messageId
                );
            }
            
            if (Bridge.Instance != null)
            {
                try
                {
                    await Bridge.Instance.SendTelemetryCodeEventAsync("code_injected_current_file", code, language, knowledgeSources);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Must be called before Instance is read; calling it again replaces the instance.
        /// </summary>
        public static void Initialize(AsyncPackage package)
        {
            Instance = new CodeInsertionHandler(package);
        }
    }
}
