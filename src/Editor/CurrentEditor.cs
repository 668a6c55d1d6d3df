/*
 * Static helpers for the editor host. They read the active document, its selected text and the
 * language of the active view; query theme colors and the default font; replace the current
 * selection with new text; and open a file in the IDE. The members that touch IDE services assert
 * that they run on the UI thread, except ReplaceSelectedTextAsync, which switches to the main
 * thread itself. Language detection maps the text buffer's language service GUID to a short name
 * through a fixed table.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using WellaVik.Enums;
using WellaVik.Managers;
using WellaVik.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace WellaVik.Editor
{
    public static class CurrentEditor
    {
        /// <summary>
        /// Looks up the GUID in a fixed table, and any GUID not listed yields "unknown". The
        /// dictionary is built anew on each call.
        /// </summary>
        private static string GetLanguageNameFromGuid(Guid languageServiceGuid)
        {
            var languageMap = new Dictionary<Guid, string>
            {
                { new Guid("B54F3741-5B07-11cf-A4B0-00AA004A55E8"), "vbscript" },
                { new Guid("694DD9B6-B865-4C5B-AD85-86356E9C88DC"), "csharp" },
                { new Guid("58E975A0-F8FE-11D2-A6AE-00104BCC7269"), "html" },
                { new Guid("F414C260-6AC0-11CF-B6D1-00AA00BBBB58"), "javascript" },
                { new Guid("8B382828-6202-11D1-8870-0000F87579D2"), "plaintext" },
                { new Guid("A6C744A8-0E4A-4FC6-886A-064283054674"), "cpp" },
                { new Guid("3B476D35-A401-11D2-AAD4-00C04F990171"), "c" },
                { new Guid("E6FDF8B0-E336-11D2-9CDB-00C04F79EFBC"), "xml" },
                { new Guid("F6819A78-A205-47B5-BE1C-675B3C7F0B8E"), "python" },
                { new Guid("A764E898-518D-11D2-9A89-00C04F79EFC3"), "sql" },
                { new Guid("6A8A5D5F-0A8B-4E2A-9E7B-1D1E7D1E1E1E"), "typescript" },
                { new Guid("B75C0CE1-2B1E-4F58-8A2A-0D7E6E1E1E1E"), "json" },
                { new Guid("A3A1C5C0-0E4A-4FC6-886A-064283054674"), "css" },
                { new Guid("A3A1C5C0-0E4A-4FC6-886A-064283054675"), "php" },
                { new Guid("A3A1C5C0-0E4A-4FC6-886A-064283054676"), "ruby" },
                { new Guid("A3A1C5C0-0E4A-4FC6-886A-064283054677"), "go" },
                { new Guid("A3A1C5C0-0E4A-4FC6-886A-064283054678"), "kotlin" },
                { new Guid("A3A1C5C0-0E4A-4FC6-886A-064283054679"), "swift" },
                { new Guid("A3A1C5C0-0E4A-4FC6-886A-064283054680"), "rust" }
            };

            return languageMap.TryGetValue(languageServiceGuid, out string languageName) ? languageName : "unknown";
        }

        /// <summary>
        /// Walks from the text manager to the active view and then to its buffer. A missing
        /// service, view or buffer at any step returns "unknown".
        /// </summary>
        public static string GetSelectedCodeLanguage()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            IVsTextManager textManager = ServiceProvider.GlobalProvider.GetService(typeof(SVsTextManager)) as IVsTextManager;
            if (textManager == null)
            {
                return "unknown";
            }

            textManager.GetActiveView(1, null, out IVsTextView textView);
            if (textView == null)
            {
                return "unknown";
            }

            textView.GetBuffer(out IVsTextLines textLines);
            if (textLines == null)
            {
                return "unknown";
            }

            // Get the language service GUID
            textLines.GetLanguageServiceID(out Guid languageServiceGuid);
            return GetLanguageNameFromGuid(languageServiceGuid);
        }

        /// <summary>
        /// Gives null when the DTE service cannot be obtained.
        /// </summary>
        public static Document GetActiveDocument()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return ((DTE2)Package.GetGlobalService(typeof(DTE)))?.ActiveDocument;
        }

        /// <summary>
        /// Gives null when the DTE service cannot be obtained; otherwise returns the collection of
        /// documents open in the IDE.
        /// </summary>
        public static Documents GetOpenDocuments()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return ((DTE2)Package.GetGlobalService(typeof(DTE)))?.Documents;
        }

        /// <summary>
        /// With no active document the result is an empty string. Otherwise the selection's text is
        /// returned as it stands.
        /// </summary>
        public static string GetSelectedCode()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Document activeDocument = GetActiveDocument();
            if (activeDocument != null)
            {
                return ((TextSelection)activeDocument.Selection)?.Text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies the theme color into a System.Drawing color channel by channel, alpha included.
        /// Any exception while reading the key returns the caller's default.
        /// </summary>
        public static Color GetThemedColor(ThemeResourceKey colorKey, Color defaultColor)
        {
            try
            {
                // Get the current theme color
                var themeColor = VSColorTheme.GetThemedColor(colorKey);
                return Color.FromArgb(themeColor.A, themeColor.R, themeColor.G, themeColor.B);
            }
            catch
            {
                // Fallback to a default color if the key is not found
                return defaultColor;
            }
        }

        /// <summary>
        /// The theme counts as dark when the tool window background's brightness, on a 0 to 1
        /// scale, is below 0.5. For example, a near-black background with brightness 0.1 counts as
        /// dark.
        /// </summary>
        public static bool IsDarkTheme()
        {
            var toolbarColor = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
            return toolbarColor.GetBrightness() < 0.5;
        }

        public static Font GetDefaultFont()
        {
            return System.Windows.Forms.Control.DefaultFont;
        }

        /// <summary>
        /// Switches to the main thread first, because the text manager and the view must be used
        /// there. With no active view, or a view that does not expose IVsUserData, nothing is
        /// changed.
        /// </summary>
        public static async Task ReplaceSelectedTextAsync(string newCode)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            IVsTextView textView;
            (ServiceProvider.GlobalProvider.GetService
                (typeof(SVsTextManager)) as IVsTextManager).GetActiveView(1, null, out textView);

            if (textView == null) return;

            // The view reports the anchor and end points as line numbers with column indexes.
            textView.GetSelection(out int oStartLine,
                out int oStartIndex,
                out int oEndLine,
                out int oEndIndex);

            // Get editor host
            var userData = textView as IVsUserData;
            if (userData == null) return;

            // The classic text view reaches the WPF view host through its user data, and the edit
            // is made on that host's text buffer.
            var guid = DefGuidList.guidIWpfTextViewHost;
            userData.GetData(ref guid, out object textViewHost);

            var viewHost = (IWpfTextViewHost)textViewHost;
            using var ssEdit = viewHost.TextView.TextBuffer.CreateEdit();


            int start = viewHost.TextView.TextSnapshot.GetLineFromLineNumber(oStartLine).Start.Position + oStartIndex;
            int end = viewHost.TextView.TextSnapshot.GetLineFromLineNumber(oEndLine).Start.Position + oEndIndex;

            // The anchor may lie after the end point (a selection made upwards), so the span runs
            // from the smaller offset. With an empty selection start equals end, so the new code is
            // inserted at the caret instead of replacing text.
            ssEdit.Replace(Math.Min(start, end), Math.Abs(end - start), newCode);
            // The edit changes the buffer only when Apply is called; an edit that is never applied
            // leaves the buffer untouched, and disposing it on any exit frees the buffer for later
            // edits.
            ssEdit.Apply();
        }

        /// <summary>
        /// This check runs before the UI-thread assertion, so the error toast can be raised from
        /// any thread. A null, empty or nonexistent path shows the toast and opens nothing.
        /// </summary>
        public static void OpenProjectFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                _ = ToastNotificationManager.Instance.ShowNotificationAsync(
                      $"LanviFen AI: Error",
                      $"Could not open the selected file",
                      ToastLevel.Error);
                return;
            }

            ThreadHelper.ThrowIfNotOnUIThread();

            // If either service cannot be obtained, the method does nothing.
            if (Package.GetGlobalService(typeof(SVsServiceProvider)) is IServiceProvider serviceProvider &&
                serviceProvider.GetService(typeof(SVsUIShellOpenDocument)) is IVsUIShellOpenDocument openDocument)
            {
                // Open the document using the given path
                Guid viewGUID = VSConstants.LOGVIEWID_Primary;
                // The path is made absolute before opening, and the window is shown only when the
                // call succeeds and returns a frame.
                if (ErrorHandler.Succeeded(openDocument.OpenDocumentViaProject(
                    Path.GetFullPath(path),
                    ref viewGUID,
                    out Microsoft.VisualStudio.OLE.Interop.IServiceProvider _,
                    out IVsUIHierarchy _,
                    out uint _,
                    out IVsWindowFrame windowFrame)) && windowFrame != null)
                {
                    // Show the opened document
                    windowFrame.Show();
                }
            }
        }

    }
}
