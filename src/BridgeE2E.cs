/*
 * Exposes a flat set of methods to COM callers, taking arguments as plain strings, JSON text or
 * enum names and returning most results as JSON strings. Each method parses its input, then
 * forwards to the controller shared with Bridge or to a shared singleton such as the indexing
 * manager, the API clients, the copy and insertion handlers or analytics. Unparsable visibility
 * and toast values fall back to defaults, and a few methods catch failures and write them to the
 * console instead of throwing.
 */
using Newtonsoft.Json;
using WellaVik.Analytics;
using WellaVik.Clients;
using WellaVik.Commands.Chat;
using WellaVik.Controllers;
using WellaVik.Editor;
using WellaVik.Enums;
using WellaVik.Handlers;
using WellaVik.Helpers;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.State;
using WellaVik.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using ULID = WellaVik.Utils.ULID;

namespace WellaVik
{
    /// <summary>
    /// AutoDual builds a dual interface from the class, so late-bound callers can reach each public
    /// method by its name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class BridgeE2E
    {
        /// <summary>
        /// The same controller Bridge built and passed in through Init.
        /// </summary>
        BridgeController _controller { get; set; }

        public BridgeE2E(BridgeController controller)
        {
            _controller = controller;
        }

        public async Task<string> start()
        {
            return JsonUtils.Serialize(await _controller.StartAsync());
        }
        public async Task showToastMessage(string message, string level)
        {
            // A level that parses to null falls back to Info, so an unknown level still shows the
            // toast.
            var toastLevel = EnumUtils.ParseFromString<ToastLevel>(level) ?? ToastLevel.Info;
            await _controller.ShowToastMessageAsync(message, toastLevel);
        }

        public async Task logout()
        {
            await _controller.LogoutAsync();
        }

        /// <summary>
        /// Opens the URL directly through BrowserUtils, without going through the controller.
        /// </summary>
        public async Task openExternalURL(string url)
        {
            BrowserUtils.OpenExternalURL(url);
        }

        public async Task login(string parameters)
        {
            // parameters holds the login parameters as JSON text.
            var loginParams = JsonUtils.Deserialize<ThirdPartyLoginParams>(parameters);
            await _controller.Login.StartDeviceLoginAsync(loginParams);
        }

        public async Task attemptToRestoreSession()
        {
            await _controller.Login.AttemptToRestoreSessionAsync();
        }

        public async Task<string> sendChatMessage(string message)
        {
            var result = await _controller.Chat.SendMessageAsync(message);
            // Null members of the result are left out of the JSON.
            return JsonUtils.Serialize(result, ignoreNulls: true);
        }

        public async Task stopConversation()
        {
            await _controller.Chat.StopConversationAsync();
            // The quick-command run is stopped after the conversation; when no manager instance
            // exists the call is skipped.
            QuickCommandsManager.Instance?.StopRunExecution();
        }

        /// <summary>
        /// knowledgeSources is the JSON list of the answer's knowledge sources; without it an empty
        /// list is passed on.
        /// </summary>
        private static List<KnowledgeSource> ReadKnowledgeSources(string knowledgeSources)
        {
            return knowledgeSources != null ? JsonUtils.Deserialize<List<KnowledgeSource>>(knowledgeSources) : new List<KnowledgeSource>();
        }

        public async Task insertCodeIntoCurrentFile(string code, string language, string knowledgeSources = null, int timesClicked = 1, string? messageId = null)
        {
            var kSources = ReadKnowledgeSources(knowledgeSources);
            // timesClicked and messageId pass through unchanged to the insertion handler.
            await CodeInsertionHandler.Instance.InsertCodeIntoCurrentFileAsync(code, language, kSources, timesClicked, messageId);
        }

        public async Task insertCodeIntoNewFile(string code, string language, string knowledgeSources = null, int timesClicked = 1, string? messageId = null)
        {
            var kSources = ReadKnowledgeSources(knowledgeSources);
            await CodeInsertionHandler.Instance.InsertCodeIntoNewFileAsync(code, language, kSources, timesClicked, messageId);
        }

        public async Task copyCodeToClipboard(string code, string language, string knowledgeSources = null, int timesClicked = 1, string? messageId = null)
        {
            var kSources = ReadKnowledgeSources(knowledgeSources);
            // The handler gets only whether this is the first click, e.g. timesClicked 1 gives
            // true and 3 gives false.
            await CopyHandler.CopyAsync(code, language, kSources, timesClicked == 1, messageId);
        }

        public async Task copyAnswerToClipboard(string code, string language, string knowledgeSources = null, int timesClicked = 1, string? messageId = null)
        {
            var kSources = ReadKnowledgeSources(knowledgeSources);
            await CopyHandler.CopyAsync(code, language, kSources, timesClicked == 1, messageId);
            // Same copy as copyCodeToClipboard, plus a CopiedAll analytics event registered only
            // on the first click, so repeated clicks copy again without counting again.
            if (timesClicked == 1)
            {
                await Analytics.Analytics.RegisterEventAsync(AnalyticsEventType.CopiedAll, code, kSources, language, messageId);
            }
        }

        public async Task dismissNotification()
        {
            _controller.DismissToastMessage();
        }

        public async Task<string> getCommands()
        {
            // Custom quick commands come first and the built-in chat commands follow, and the JSON
            // keeps that order.
            var customQuickCommands = await QuickCommandsManager.Instance.GetChatQuickCommandsAsync();

            var commands = new List<ChatCommandDisplay>();
            commands.AddRange(customQuickCommands);
            commands.AddRange(Commands.Chat.ChatCommands.All);

            return JsonUtils.Serialize(commands);
        }

        public async Task<string> getLastCommandsUpdate()
        {
            // The value is the time of each call in UTC, written in the round-trip format with the
            // invariant culture, so it differs on every call.
            return await Task.FromResult(DateTime.Now.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }

        public async Task<string> getRemoteFeatureFlags()
        {
            // Goes straight to the feature-flag service with false, while getFeatureFlags goes
            // through the controller's own method.
            var flags = await _controller.FeatureFlags.GetFeatureFlagsAsync(false);
            return JsonUtils.Serialize(flags);
        }

        public async Task cleanFeatureFlags()
        {
            // Clears the flags through the feature-flag service synchronously.
            _controller.FeatureFlags.CleanFeatureFlags();
        }

        public async Task<string> getFeatureFlags()
        {
            var featureFlags = await _controller.GetFeatureFlagsAsync();
            return JsonUtils.Serialize(featureFlags);
        }

        public async Task<string> getIndexingMode()
        {
            // Read from GlobalState, not from the indexing manager.
            return EnumUtils.ParseToString<ProjectIndexingMode>(GlobalState.Instance.ProjectIndexingMode);
        }

        public async Task setProjectIndexingMode(string newMode)
        {
            // Awaited, so the page sees the manager's failures. An unparsable mode passes null.
            await ProjectIndexingManager.Instance.SetProjectIndexingModeAsync(EnumUtils.ParseFromString<ProjectIndexingMode>(newMode));
        }

        public async Task<string> getWorkspaces()
        {
            var workspaces = await WorkspaceClient.Instance.ListAllAsync();

            return JsonUtils.Serialize(workspaces);
        }

        public async Task<string> detailWorkspace(string id)
        {
            var workspaceDetails = await CodeBuddyClient.Instance.DetailWorkspaceAsync(id);
            return JsonUtils.Serialize(workspaceDetails);
        }

        public async Task<string> getAiStacks(string visibility)
        {
            // A visibility that parses to null falls back to Account; getKnowledgeSources does the
            // same.
            var type = EnumUtils.ParseFromString<VisibilityType>(visibility) ?? VisibilityType.Account;
            var stacks = await CodeBuddyClient.Instance.ListAIStacksAsync(type);
            return JsonUtils.Serialize(stacks);
        }

        public async Task<string> getKnowledgeSources(string visibility)
        {
            var type = EnumUtils.ParseFromString<VisibilityType>(visibility) ?? VisibilityType.Account;

            var list = await CodeBuddyClient.Instance.ListKnowledgeSourcesAsync(type);
            return JsonUtils.Serialize(list);
        }

        public async Task setWorkspace(string key, object value)
        {
            await _controller.Chat.SetWorkspaceAsync(key, value);
        }

        public async Task<string> generateConversationId()
        {
            // The id is generated locally as a ULID, with no server call.
            return ULID.New();
        }

        public async Task<string> getChatHistoryList(string page)
        {
            var chatHistories = await CodeBuddyClient.Instance.GetChatHistoryListAsync(page);
            return JsonUtils.Serialize(chatHistories);
        }

        public async Task<string> detailChatHistory(string conversationId)
        {
            var conversation = await CodeBuddyClient.Instance.DetailChatHistoryAsync(conversationId);
            return JsonUtils.Serialize(conversation);
        }

        public async Task<string> deleteChatHistory(string conversationId)
        {
            var result = await CodeBuddyClient.Instance.DeleteChatHistoryAsync(conversationId);
            return JsonUtils.Serialize(result);
        }

        public async Task<string> downloadChatHistory(string conversationId)
        {
            var result = await CodeBuddyClient.Instance.DownloadChatHistoryAsync(conversationId);
            return JsonUtils.Serialize(result);
        }

        public async Task<string> listAgents(string visibility, bool? isPublic)
        {
            // Unlike getAiStacks and getKnowledgeSources, the text is lowercased before it is
            // parsed; a null parse still means Account.
            var type = EnumUtils.ParseFromString<VisibilityType>(visibility.ToLower()) ?? VisibilityType.Account;

            var list = await _controller.Agent.ListAgentsAsync(type, isPublic);
            return JsonUtils.Serialize(list);
        }
        public async Task<string> updateChatHistoryTitle(string conversationId, string title)
        {
            var conversation = await CodeBuddyClient.Instance.UpdateChatHistoryTitleAsync(conversationId, title);
            return JsonUtils.Serialize(conversation);
        }

        public async Task<string> sendUserFeedBack(string messageId, string feedback, List<string>? reasons = null, string? reasonDetails = null)
        {
            // An unparsable feedback gives the enum's default value instead of failing.
            var option = EnumUtils.ParseFromString<FeedbackOption>(feedback).GetValueOrDefault();
            // Each unknown reason becomes Others, e.g. two unknown reasons give [Others, Others];
            // a null list stays null.
            var feedbackReasons = reasons?.Select(r => EnumUtils.ParseFromString<FeedbackReason>(r) ?? FeedbackReason.Others).ToList();
            await Analytics.Analytics.RegisterFeedbackEventAsync(messageId, option, feedbackReasons, reasonDetails);
            // The local record follows the remote registration, so if that call throws nothing is
            // stored locally.
            Analytics.Analytics.RegisterMessageFeedbackLocally(messageId, option);

            return "";
        }

        public async Task<string> getLocalUserFeedback(string messageId)
        {
            return Analytics.Analytics.GetLocalMessageFeedback(messageId);
        }

        public async Task<string> fetchKnowledgeSourceDocument(string slug, string id)
        {
            var response = await CodeBuddyClient.Instance.FetchKnowledgeSourceDocumentAsync(slug, id);
            return JsonUtils.Serialize(response);
        }

        public async Task sendAccessibilityText(string text)
        {
            try
            {
                // Any failure fetching the DTE or sending the text is written to the console, so
                // the caller's task completes normally.
                var dte = DTEHelper.GetDTE();
                await Accessibility.Accessibility.SendAccessibilityTextAsync(text, dte);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public async Task getProjectIndexingStatusFileTree()
        {
        }

        public async Task addFileToIgnore(string filePath)
        {
            await ProjectIndexingManager.Instance.AddFilePathToLanviFenIgnoreAsync(filePath);
        }

        public async Task forceIndexingFile(string filePath)
        {
            await ProjectIndexingManager.Instance.ForceFileIndexingAsync(filePath);
        }

        public async Task setProjectIndexingStatusFileTree(string value)
        {
            _ = value == "true";
        }

        public async Task<string> getOpenedProjectName()
        {
            try
            {
                // The folder path is read on the main thread; on any failure a fixed message is
                // returned in place of a path.
                await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                return ProjectHelper.Instance.GetCurrentFolderPath();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);

                return "Unable to get the solution name";
            }
        }

        public async Task openProxySettingsPage()
        {
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // The shell object is looked up on the main thread; when it is not available, nothing
            // happens.
            var dte = Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) as EnvDTE.DTE;

            if (dte != null)
            {
                try
                {
                    // Runs the Tools.Options command with no arguments, which opens the options
                    // dialog.
                    dte.ExecuteCommand("Tools.Options", "");
                }
                catch (Exception)
                {
                    // Error trying to open the Options page
                }
            }
        }

        public async Task<string> validateExtensionVersion()
        {
            var result = new ExtensionVersionValidation
            {
                IsOutdated = false,
                LatestVersion = "1.1.0",
                UpdateAvailable = false
            };

            return await Task.FromResult(JsonUtils.Serialize(result));
        }

        public async Task openProjectFile(string filePath)
        {
            // Opens the file through the current editor object.
            Editor.CurrentEditor.OpenProjectFile(filePath);
        }
    }
}
