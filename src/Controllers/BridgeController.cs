/*
 * Sits between a host and the chat, login, agent and feature-flag controllers. The host supplies
 * delegates for reading, writing and unsetting view state, streaming, chat messages and telemetry.
 * The sub-controllers receive this instance so they can reach those delegates. StartAsync picks
 * the first view: the chat state when a valid session exists, otherwise the login state. The
 * chat-workspace helpers find the active chat by conversation id in the stored Chats list and
 * write back only that list. That list marks a chat busy while a user message is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WellaVik.Commands.Chat;
using WellaVik.Enums;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.Settings;
using WellaVik.State;
using WellaVik.Utils;

namespace WellaVik.Controllers
{
    /// <summary>
    /// Every host interaction goes through the public delegate properties, so a host can swap any
    /// of them after construction.
    /// </summary>
    public class BridgeController
    {
        public Func<ViewState, Task> SetStateAsync { get; set; }
        public Func<Task<ViewState>> GetStateAsync { get; set; }
        public Func<List<string>, Task> UnsetStateAsync { get; set; }
        public Func<string?, string, string?, bool?, Task> StreamAsync { get; set; }
        public Func<string, ChatEntry, Task> SendChatMessageAsync { get; set; }
        public Func<string, Task> SetActiveChatId { get; set; }
        public Func<string, Dictionary<string, object?>?, Task> SendTelemetryEventAsync { get; set; }
        public Func<string, Dictionary<string, object?>?, Task> SendTelemetryErrorAsync { get; set; }
        public Func<string, string?, string, List<KnowledgeSource>, Task> SendTelemetryCodeEventAsync { get; set; }

        public ChatController Chat { get; private set; }
        public LoginController Login { get; private set; }
        public AgentController Agent { get; private set; }
        public FeatureFlagsController FeatureFlags { get; private set; }

        public BridgeController(
            Func<ViewState, Task> setStateAsync,
            Func<Task<ViewState>> getStateAsync,
            Func<List<string>, Task> unsetStateAsync,
            Func<string?, string, string?, bool?, Task> streamAsync,
            Func<string, ChatEntry, Task> sendChatMessageAsync,
            Func<string, Task> setActiveChatId,
            Func<string, Dictionary<string, object?>?, Task> sendTelemetryEventAsync,
            Func<string, Dictionary<string, object?>?, Task> sendTelemetryErrorAsync,
            Func<string, string?, string, List<KnowledgeSource>, Task> sendTelemetryCodeEventAsync)
        {
            SetStateAsync = setStateAsync;
            GetStateAsync = getStateAsync;
            UnsetStateAsync = unsetStateAsync;
            StreamAsync = streamAsync;
            SendChatMessageAsync = sendChatMessageAsync;
            SetActiveChatId = setActiveChatId;
            SendTelemetryEventAsync = sendTelemetryEventAsync;
            SendTelemetryErrorAsync = sendTelemetryErrorAsync;
            SendTelemetryCodeEventAsync = sendTelemetryCodeEventAsync;

            // The sub-controllers are built only after every delegate is assigned, so each one
            // gets a fully wired instance.
            Chat = new ChatController(this);
            Login = new LoginController(this);
            Agent = new AgentController(this);
            FeatureFlags = new FeatureFlagsController(this);
        }

        public async Task<ViewState> StartAsync()
        {
            // If the options service has no instance, options is null and the comparison is
            // against null. A stored URL that is not null then counts as changed.
            var options = ExtensionOptionsService.Instance?.GetOptions();
            // A changed identity URL discards the stored session, so a session from another server
            // is never reused and the user lands on the login state.
            if (GlobalState.Instance.KeycloakUrl != options?.KeycloakUrl)
            {
                SecretState.Instance.Session = null;
            }
            // A null session yields false, which falls through to the login state.
            if (SecretState.Instance.Session?.IsValid() ?? false)
            {
                // Session start-up runs before the chat state is read, and the two calls run in
                // that order.
                await Login.OnSuccessfullyStartSessionAsync();
                // The chat state is returned only when the session is valid.
                return await Chat.GetInitialStateAsync();
            }
            return LoginController.InitialState;
        }

        public Task<WellaVik.Settings.FeatureFlags> GetFeatureFlagsAsync()
        {
            // Completes at once with a default-constructed flags object; nothing is fetched.
            return Task.FromResult(new WellaVik.Settings.FeatureFlags());
        }

        public async Task ShowToastMessageAsync(string message, ToastLevel level)
        {
            // Without a notification manager, the toast is silently skipped.
            if (ToastNotificationManager.Instance != null)
            {
                await ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI", message, level, 5);
            }
        }

        public void DismissToastMessage()
        {
            if (ToastNotificationManager.Instance != null)
            {
                ToastNotificationManager.Instance.DismissAllToasts();
            }
        }


        public void OpenExternalURL(string url)
        {
            BrowserUtils.OpenExternalURL(url);
        }

        public async Task LogoutAsync()
        {
            // The logout command runs first, and the toast is shown only after it completes.
            await new LogoutCommand().Run(this);
            await ShowToastMessageAsync("You are now logged out from LanviFen AI.", ToastLevel.Info);
        }

        public async Task SetActiveChatWorkspaceAsync(ChatWorkspace chatWorkspace, string? cachedConversationId = null)
        {
            // A null state becomes an empty one. Its Chats list is then null, so chatIndex is null
            // and nothing is written.
            var viewState = await GetStateAsync() ?? new ViewState();
            // A cached conversation id takes precedence over the stored active id.
            string? activeChatId = cachedConversationId ?? viewState.ActiveChatId;
            int? chatIndex = viewState.Chats?.FindIndex(chat => chat.ConversationId == activeChatId);
            // FindIndex returns -1 when no chat matches, so an unknown id changes nothing.
            if (chatIndex.HasValue && chatIndex.Value > -1)
            {
                // A workspace with a null Chat keeps the stored entries. Loading is overwritten
                // either way, even with null.
                if (chatWorkspace.Chat != null)
                {
                    viewState.Chats![chatIndex.Value].Chat = chatWorkspace.Chat;
                }
                viewState.Chats![chatIndex.Value].Loading = chatWorkspace.Loading;
                // Only the Chats list is placed in the new state object passed to the host.
                await SetStateAsync(new ViewState { Chats = viewState.Chats });
            }
        }

        public async Task<ChatWorkspace?> GetActiveChatWorkspaceAsync()
        {
            var viewState = await GetStateAsync();

            string? activeChatId = viewState.ActiveChatId;
            // Returns null when there are no chats or no chat has the active id.
            var chatWorkspace = viewState.Chats?.FirstOrDefault(chat => chat.ConversationId == activeChatId);

            return chatWorkspace;
        }

        public async Task<List<ChatEntry>> SendUserChatMessageAsync(string content, bool ignoreLoading = false)
        {
            var chatWorkspace = await GetActiveChatWorkspaceAsync();
            // Loading is nullable, so only an explicit true blocks; ignoreLoading bypasses the
            // check entirely.
            if (!ignoreLoading && chatWorkspace != null && chatWorkspace.Loading == true)
            {
                throw new Exception("The chat is currently busy. Please, try again later.");
            }

            // With no active workspace, the chat starts as an empty list and there is no last
            // entry to compare.
            var chat = chatWorkspace?.Chat ?? new List<ChatEntry>();
            var lastEntry = chat.Any() ? chat.Last() : null;
            // If the trimmed content equals the trimmed last entry, the message counts as already
            // present: the chat is only marked busy and returned without adding an entry. For
            // example, last entry "Hello " and content "Hello" match; "Hello there" does not.
            if (lastEntry != null && content.Trim() == lastEntry.Content?.Trim())
            {
                // No Chat is passed here, so the stored entries stay as they are and only the busy
                // flag is set.
                await SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = true });
                return chat;
            }

            // Concat builds a new list, leaving the stored one untouched. For example, two
            // existing entries plus the user message give three.
            var chatToSend = chat
                .Concat(new[] { ChatEntry.CreateMarkdownEntry(content, AgentType.User) })
                .ToList();
            await SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = true, Chat = chatToSend });
            return chatToSend;
        }
    }

    /// <summary>
    /// Pairs a cancellation token source with the id of the stream it cancels.
    /// </summary>
    public class EventCancellation
    {
        public CancellationTokenSource Source { get; set; }

        public string StreamId { get; set; }

        public EventCancellation() { }
    }
}
