/*
 * Runs a built-in quick command on the code selected in the editor and shows the result in the
 * chat. RunQuickActionAsync checks for a session and wraps the prompt and selection into one
 * message, which it posts through the bridge. It then sends the selection with conversation
 * context to the client and appends either the answer or an apology to the chat. Each completed or
 * failed request, but not a cancelled one, is reported to analytics with its duration and a status
 * code. Instance is set only by Initialize, so Initialize must run before Instance is used.
 */
using WellaVik.Analytics;
using WellaVik.Clients;
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using WellaVik.Editor;

namespace WellaVik.Managers
{
    public class ChatActionManager
    {
        /// <summary>
        /// Null until Initialize runs.
        /// </summary>
        public static ChatActionManager Instance { get; private set; }

        private BridgeController _bridge { get; set; }

        public ChatActionManager(BridgeController bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Records one quick command run. startTime must come from Stopwatch.GetTimestamp, and in
        /// this class statusExecution is 200 after a success and 400 after a failure.
        /// </summary>
        private async Task CreateAnalyticsEventAsync(string slug, long startTime, string errorMessage, QuickCommandTypeRequest type, string code, string language, int statusExecution)
        {
            // Stopwatch.GetTimestamp counts Stopwatch ticks, Stopwatch.Frequency of them a second;
            // rounding up reports any started millisecond, e.g. 0.2 ms becomes 1.
            int durationExecution = (int)Math.Ceiling((Stopwatch.GetTimestamp() - startTime) * 1000.0 / Stopwatch.Frequency);

            QuickCommandAnalyticsEvent evt = new QuickCommandAnalyticsEvent
            {
                Slug = slug,
                DurationExecution = durationExecution,
                StatusExecution = statusExecution,
                ErrorMessage = errorMessage,
                Type = type
            };

            await Analytics.Analytics.RegisterEventAsync(AnalyticsEventType.CustomQuickCommandExecution, code, null, language, null, evt);
        }


        public async Task RunQuickActionAsync(QuickCommandActionType actionType, string prompt)
        {
            try
            {
                // Any exception while fetching the session is taken as not being signed in, and
                // the command stops before it reads the editor or touches the chat.
                await SessionManager.Instance.GetCurrentSessionAsync();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                await ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI - Error", "You must be authenticated to execute Quick Commands!", ToastLevel.Error, 5);
                return;
            }

            string selection = CurrentEditor.GetSelectedCode();
            string language = CurrentEditor.GetSelectedCodeLanguage();

            // Wraps the selection in a fenced block tagged with the language. For example, prompt
            // "Explain", language "csharp" and selection "x++" give Explain, then ```csharp, then
            // x++, then ```, each on its own line.
            string content = prompt + $"\n```{language}\n" + selection + "\n```";

            if (string.IsNullOrWhiteSpace(selection))
            {
                await ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI - Warning", "To run this QuickCommand, please first select a text in the editor.", ToastLevel.Warning, 5);
                // Resets the workspace with Loading false and no chat entries, so nothing is sent
                // to the client for an empty selection.
                await _bridge.SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = false });
                return;
            }

            // The returned chat is reused below as the base list to which the answer or the error
            // text is appended.
            var chat = await _bridge.SendUserChatMessageAsync(content, false);

            // Timing starts after the user message is posted, so the duration covers building the
            // context and the client call.
            var startTime = Stopwatch.GetTimestamp();
            try
            {
                var client = CodeBuddyClient.Instance;
                var quickAction = new QuickAction { Action = actionType, Code = selection, Context = await QuickCommandsManager.Instance.BuildConversationContextAsync() };
                var response = await client.RunQuickActionAsync(quickAction);

                await _bridge.SetActiveChatWorkspaceAsync(new ChatWorkspace
                {
                    Loading = false,
                    Chat = chat.Concat(new ChatEntry[]{
                        ChatEntry.CreateMarkdownEntry(response.Answer)
                    }).ToList()
                });

                await CreateAnalyticsEventAsync(actionType.ParseToString(), startTime, null, QuickCommandTypeRequest.BUILT_IN, content, language, 200);

            }
            catch (OperationCanceledException e)
            {
                Console.WriteLine(e.StackTrace);
                // A cancelled run only ends the loading state: no entry is added and nothing is
                // sent to analytics.
                await _bridge.SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = false });
            }
            catch (Exception e)
            {
                var entry = ChatEntry.CreateTextEntry("Sorry, I could not process your request. Please, try again later.");
                Console.WriteLine(e.StackTrace);
                await _bridge.SetActiveChatWorkspaceAsync(new ChatWorkspace
                {
                    Loading = false,
                    Chat = chat.Concat(new ChatEntry[]{
                        entry
                    }).ToList()
                });

                // The exception message is reported both to analytics and, below, in the error
                // toast.
                await CreateAnalyticsEventAsync(actionType.ParseToString(), startTime, e.Message, QuickCommandTypeRequest.BUILT_IN, content, language, 400);

                await ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI - Error", "Error while running Quick Action:\n" + e.Message, ToastLevel.Error, 5);
            }
        }

        public static void Initialize(BridgeController bridge)
        {
            Instance = new ChatActionManager(bridge);
        }
    }

}
