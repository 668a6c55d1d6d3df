/*
 * Copies code to the Windows clipboard on the UI thread and remembers it in LastCopiedData, which
 * the paste handler compares against later editor changes to detect a paste. Analytics are sent
 * only when the caller asks for them.
 */
using System;
using Microsoft.VisualStudio.Shell;
using WellaVik.Analytics;
using WellaVik.Enums;
using WellaVik.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WellaVik.Handlers
{
    public class LastCopyData
    {
        public string Code { get; }
        public string Language { get; }
        public List<KnowledgeSource> KnowledgeSources { get; }

        public LastCopyData(string code, string language, List<KnowledgeSource> knowledgeSources)
        {
            this.Code = code;
            this.Language = language;
            this.KnowledgeSources = knowledgeSources;
        }
    }

    public static class CopyHandler
    {
        /// <summary>
        /// Holds only the most recent copy; each call replaces it.
        /// </summary>
        public static LastCopyData LastCopiedData { get; set; }

        public static async Task CopyAsync(
            string code,
            string language = "text",
            List<KnowledgeSource> knowledgeSources = null,
            bool registerAnalytics = false,
            string messageId = null
        ) {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Clipboard access needs the STA UI thread, which is why the switch above comes first.
            Clipboard.SetText(code);

            LastCopiedData = new LastCopyData(
                code: code,
                language: language,
                knowledgeSources: knowledgeSources ?? new List<KnowledgeSource>()
            );
            
            if (registerAnalytics)
            {
                await Analytics.Analytics.RegisterEventAsync(
                    eventType: AnalyticsEventType.CodeCopied,
                    code: code,
                    knowledgeSources: knowledgeSources,
                    language: language,
                    messageId: messageId
                );
            };
        }
    }
}
