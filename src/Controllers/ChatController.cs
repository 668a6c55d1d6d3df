/*
 * Connects the chat view to the assistant backend through a BridgeController. It builds the
 * initial view state from the stored access token and the bridge's state, and it writes workspace
 * settings into ProjectState. SendMessageAsync checks the session first. It then hands the text to
 * a quick-command flow or, for slash commands, to ChatCommandHandler; any other text starts a
 * background stream whose chunks are pushed to the bridge under a new stream id. Running streams
 * are tracked per conversation id in a shared dictionary, which the completion callback, the error
 * path and StopConversationAsync clear along with the chat's loading flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using WellaVik.Clients;
using WellaVik.Entities;
using WellaVik.Enums;
using WellaVik.Editor;
using WellaVik.Handlers;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Settings;
using WellaVik.State;
using WellaVik.Utils;

namespace WellaVik.Controllers
{
    public class ChatController
    {
        private BridgeController _bridge { get; set; }
        /// <summary>
        /// Keyed by conversation id, so each conversation holds at most one running stream;
        /// Dictionary.Add throws if a key is already present.
        /// </summary>
        private Dictionary<string, EventCancellation> _cancellationTokens = new Dictionary<string, EventCancellation>();

        private ViewState _initialState { get; set; }
        private ChatCommandHandler _chatCommandHandler { get; set; }

        public ChatController(BridgeController bridge)
        {
            _bridge = bridge;
            _chatCommandHandler = new ChatCommandHandler(_bridge);
        }

        /// <summary>
        /// The name falls back from Name to "GivenName FamilyName" and then to Email. For example,
        /// Name null, GivenName "Ana" and FamilyName null give "Ana " with a trailing space. A null
        /// token gives a User with null Name and Email.
        /// </summary>
        private User GetUserData()
        {
            Token tokenData = SecretState.Instance.Session.AccessTokenData;

            string name = tokenData?.Name ?? (
                tokenData?.GivenName != null ? $"{tokenData?.GivenName} {tokenData?.FamilyName}" : tokenData?.Email
            );

            return new User
            {
                Name = name,
                Email = tokenData?.Email
            };
        }

        /// <summary>
        /// Wraps the content in a markdown code fence tagged with the editor's selected language
        /// and sends it as a System entry. Failures are only written to the console, so the caller
        /// carries on.
        /// </summary>
        private async Task SendSystemChatMessageAsync(string conversationId, string content)
        {
            try
            {
                string language = CurrentEditor.GetSelectedCodeLanguage();
                ChatEntry chatResponse = ChatEntry.CreateMarkdownEntry($"```{language}\n{content}\n```", AgentType.System);
                await _bridge.SendChatMessageAsync(conversationId, chatResponse);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Builds an Authenticated view from the token's user and the bridge's chats and history,
        /// and replaces null lists with empty ones.
        /// </summary>
        public async Task<ViewState> GetInitialStateAsync()
        {
            User userData = GetUserData();

            ViewState state = await _bridge.GetStateAsync();

            ViewState initialState = new ViewState()
            {
                Status = ViewStatus.Authenticated,
                UserName = userData.Name,
                User = userData,
                Chats = state.Chats ?? new List<ChatWorkspace>(),
                ChatHistory = state.ChatHistory ?? new List<ChatHistory>()
            };

            if (_initialState != null)
            {
                initialState.Merge(_initialState);
            }
                
            initialState = initialState.Reset();

            // Every chat is marked not loading, so the initial view shows no spinner.
            initialState.Chats?.ForEach(chat => chat.Loading = false);

            return initialState;
        }

        /// <summary>
        /// Each known key converts the value to that setting's type before storing it: bool keys
        /// default to false, and knowledgeSources drops null items and becomes an empty list when
        /// conversion yields null. An unknown key stores nothing and leaves settableValue null.
        /// </summary>
        public async Task SetWorkspaceAsync(string key, object value)
        {
            object settableValue = null;
            switch (key)
            {
                case "workspaceId":
                    settableValue = ObjectUtils.ToString(value);
                    await ProjectState.Instance.SetWorkspaceIdAsync(settableValue as string);
                    break;
                case "stackId":
                    settableValue = ObjectUtils.ToString(value);
                    await ProjectState.Instance.SetStackIdAsync(settableValue as string);
                    break;
                case "conversationId":
                    settableValue = ObjectUtils.ToString(value);
                    await ProjectState.Instance.SetConversationIdAsync(settableValue as string);
                    break;
                case "agentId":
                    settableValue = ObjectUtils.ToString(value);
                    await ProjectState.Instance.SetAgentIdAsync(settableValue as string);
                    break;
                case "agentBuiltIn":
                    settableValue = ObjectUtils.ToBool(value) ?? false;
                    await ProjectState.Instance.SetAgentBuiltInAsync((bool)settableValue);
                    break;
                case "knowledgeSources":
                    settableValue = ObjectUtils.ToList<string>(value)?.Where(x => x != null).ToList() ?? new List<string>();
                    await ProjectState.Instance.SetKnowledgeSourcesAsync(settableValue as List<string>);
                    break;
                case "projectIndexStatusIndicator":
                    settableValue = ObjectUtils.ToBool(value) ?? false;
                    await ProjectState.Instance.SetProjectIndexStatusIndicatorAsync((bool)settableValue);
                    break;
            }
            // Telemetry is sent for every key, including unknown ones, and it is not awaited.
            _bridge.SendTelemetryEventAsync("set_workspace", new Dictionary<string, object> { { key, settableValue } });
        }

        /// <summary>
        /// Only the Chats list is written back. A conversation id that matches no chat, or no chat
        /// list, leaves state unchanged.
        /// </summary>
        private async Task SetChatLoadingAsync(string conversationId, bool loading)
        {
            ViewState state = await _bridge.GetStateAsync();
            // A null Chats list yields -1, the same as no match.
            int index = state.Chats?.FindIndex(chat => chat.ConversationId == conversationId) ?? -1;
            if (index >= 0)
            {
                state.Chats[index].Loading = loading;
                await _bridge.SetStateAsync(new ViewState
                {
                    Chats = state.Chats
                });
            }
        }

        /// <summary>
        /// Returns null when the session check fails or the text answers a quick-command flow.
        /// Slash commands return the handler's result. Any other text returns an empty placeholder
        /// entry that the background stream fills.
        /// </summary>
        public async Task<ChatEntry> SendMessageAsync(string text)
        {
            try
            {
                // If the session cannot be obtained, the view is reset to the login state, the
                // user is logged out and null is returned.
                await SessionManager.Instance.GetCurrentSessionAsync();
            } catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                await _bridge.SetStateAsync(LoginController.InitialState);
                await _bridge.LogoutAsync();
                return null;
            }

            bool inQuickCommandFlow = await QuickCommandFlowController.Instance.IsInFlowAsync();

            // While a guided quick-command flow is active, the text is taken as its answer and is
            // not sent to the assistant; /skip goes on to the command that skips the input.
            if (inQuickCommandFlow && text.Trim() != "/skip")
            {
                await QuickCommandFlowController.Instance.RegisterAnswerAsync(text);
                return null;
            }

            // Fire-and-forget telemetry recording whether the text is a command, its length and
            // its character-block count.
            _bridge.SendTelemetryEventAsync(
                "send_chat_message",
                new Dictionary<string, object>
                {
                    { "isCommand", text.StartsWith("/") },
                    { "length", text.Length },
                    { "charBlocks", StringUtils.GetCharBlocksAmountFromText(text) }
                }
            );

            if (text.StartsWith("/"))
            {
                return await _chatCommandHandler.HandleCommandAsync(text);
            }

            // The selected code is read here, before the background task starts, so the message
            // uses the selection at send time.
            string code = CurrentEditor.GetSelectedCode();

            // The same stream id goes into the returned placeholder entry and into every
            // StreamAsync call, which links the pushed chunks to that entry.
            string streamId = ULID.New();
            // State is read once, and its ActiveChatId is used throughout, so the stream stays
            // bound to the conversation that was active at send time.
            ViewState state = await _bridge.GetStateAsync();

            await SetChatLoadingAsync(state.ActiveChatId, true);

            // Not awaited: the method returns the placeholder while this task switches to the main
            // thread and runs the stream.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                    // For example, text "Explain" with selection "int x;" becomes "Explain\nint
                    // x;". A blank selection sends the text alone.
                    string chatMessage = !string.IsNullOrWhiteSpace(code) ? $"{text}\n{code}" : text;

                    ConversationContext context = new ConversationContext
                    {
                        WorkspaceId = await ProjectState.Instance.GetWorkspaceIdAsync(),
                        ConversationId = state.ActiveChatId,
                        StackId = await ProjectState.Instance.GetStackIdAsync(),
                        ProjectId = await ProjectState.Instance.GetProjectIdAsync(),
                        AgentId = await ProjectState.Instance.GetAgentIdAsync(),
                        KnowledgeSources = await ProjectState.Instance.GetKnowledgeSourcesAsync(),
                        AgentBuiltIn = await ProjectState.Instance.GetAgentBuiltInAsync(),
                        LanviFenAiVersion = PlatformDetails.LanviFenAiPluginVersion,
                        Platform = PlatformDetails.Platform,
                        PlatformVersion = await PlatformDetails.GetPlatformVersionAsync(),
                        Os = PlatformDetails.OS
                    };

                    var cts = new System.Threading.CancellationTokenSource();
                    // If this conversation already has an entry, Add throws and control goes to
                    // the catch below.
                    _cancellationTokens.Add(state.ActiveChatId, new EventCancellation
                    {
                        Source = cts,
                        StreamId = streamId
                    });

                    StreamDataHandler handler = new StreamDataHandler();
                    handler.OnMessageReceived += (object sender, StreamMessage message) =>
                        {
                            // Each chunk is forwarded without awaiting, and Completed is passed
                            // through so the view can close the entry.
                            _bridge.StreamAsync(streamId, message.Content, null, message.Completed);
                            if (message.Completed ?? false)
                            {
                                // Once the final chunk arrives the entry is removed and the
                                // spinner cleared, which frees the conversation for a new stream.
                                _cancellationTokens.Remove(state.ActiveChatId);
                                _ = SetChatLoadingAsync(state.ActiveChatId, false);
                            }
                        };

                    // The token lets StopConversationAsync cancel this request.
                    await CodeBuddyClient.Instance.ChatStreamAsync(
                        handler,
                        chatMessage,
                        "",
                        context,
                        cts.Token
                    );
                }
                catch (Exception ex)
                {
                    // On failure the spinner is cleared and the error is reported. The
                    // cancellation entry this stream added is removed, so the chat takes new sends.
                    if (_cancellationTokens.FirstOrDefault((ct) => ct.Key == state.ActiveChatId).Value?.StreamId == streamId)
                    {
                        // The stream id check keeps an entry that belongs to another stream, as
                        // when Add failed because a stream was already registered.
                        _cancellationTokens.Remove(state.ActiveChatId);
                    }
                    await SetChatLoadingAsync(state.ActiveChatId, false);

                    await _bridge.SendTelemetryErrorAsync(
                        "failed_send_chat",
                        new Dictionary<string, object>
                        {
                            { "message", ex.Message }
                        }
                    );
                    Console.WriteLine(ex.Message);

                }
            });

            // The selected code is also posted as a fenced System message; this runs while the
            // background stream may already be going.
            if (!string.IsNullOrWhiteSpace(code))
            {
                await SendSystemChatMessageAsync(state.ActiveChatId, code);
            }

            string agentId = await ProjectState.Instance.GetAgentIdAsync();

            // An empty markdown entry carries the stream id and agent id, so later chunks fill it
            // in.
            return ChatEntry.CreateMarkdownEntry("", streamId, agentId);
        }

        /// <summary>
        /// Stops only the active chat's stream. A chat with no entry is left alone, since
        /// FirstOrDefault then yields a pair with a null Value.
        /// </summary>
        public async Task StopConversationAsync()
        {
            ViewState state = await _bridge.GetStateAsync();
            KeyValuePair<string, EventCancellation> chat = _cancellationTokens.FirstOrDefault((ct) => ct.Key == state.ActiveChatId);

            if (chat.Value != null)
            {
                _bridge.SendTelemetryEventAsync("stop_stream", null);
                // The token is cancelled first, then an empty final chunk marked completed is
                // pushed so the view closes the streamed entry.
                chat.Value.Source.Cancel();
                await _bridge.StreamAsync(chat.Value.StreamId, "", null, true);

                _cancellationTokens.Remove(state.ActiveChatId);

                await SetChatLoadingAsync(state.ActiveChatId, false);
            }
        }
    }
}
