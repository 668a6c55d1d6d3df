/*
 * Walks the user through a quick command's custom inputs inside its own chat workspace, then runs
 * the command. StartQuickCommandFlowAsync adds a new workspace holding a QuickCommandFlow with
 * Current at 0 and makes it active. RegisterAnswerAsync and SkipInputAsync each advance Current,
 * write the flow back and call ContinueFlowAsync. That method posts the next input prompt or, once
 * Current reaches the input count, looks the command up again and starts it. The flow lives in the
 * bridge state on the chat named by ActiveChatId, so every read and write goes through
 * GetFlowIndexAsync.
 */
using Microsoft.VisualStudio.Shell;
using WellaVik.Clients;
using WellaVik.Enums;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.State;
using WellaVik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WellaVik.Controllers
{
    public class QuickCommandFlowController
    {
        public static QuickCommandFlowController? Instance { get; private set; }

        private BridgeController _bridge { get; set; }

        public QuickCommandFlowController(BridgeController bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Returns a new list of the chats plus the active chat's index; the index is -1 with no
        /// chats, no active id or no matching conversation.
        /// </summary>
        private async Task<(List<ChatWorkspace>, int)> GetFlowIndexAsync()
        {
            var state = await _bridge.GetStateAsync();
            var chats = state?.Chats?.ToList() ?? new();

            string? conversationId = state?.ActiveChatId;

            if (!chats.Any() || conversationId == null) return (chats, -1);

            var flowIndex = chats.FindIndex((chat) => chat.ConversationId == conversationId);
            return (chats, flowIndex);
        }

        private async Task<QuickCommandFlow?> GetFlowAsync()
        {
            var (chats, flowIndex) = await GetFlowIndexAsync();           

            if (!chats.Any() || flowIndex == -1) return null;

            // A matching chat without a flow still yields null, which callers treat as no flow.
            return chats[flowIndex].QuickCommandFlow!;
        }

        private async Task SetFlowAsync(QuickCommandFlow? flow)
        {
            var (chats, flowIndex) = await GetFlowIndexAsync();

            if (!chats.Any() || flowIndex == -1) return;

            // The whole chats list, with only this workspace's flow changed, is sent back as the
            // new Chats value.
            chats[flowIndex].QuickCommandFlow = flow;

            await _bridge.SetStateAsync(
                new ViewState()
                {
                    Chats = chats
                }
            );
        }

        public async Task<bool> IsInFlowAsync()
        {
            var flow = await GetFlowAsync();

            // In a flow while inputs remain; with zero or no inputs the flow is immediately
            // finished, so this returns false and AllowContinueAsync returns true.
            return flow != null && flow.Current < (flow.CustomInputs?.Count ?? 0);
        }

        public async Task<bool> AllowContinueAsync()
        {
            var flow = await GetFlowAsync();

            // True only when a flow exists and Current has reached the input count, e.g. two
            // inputs and Current 2.
            return flow != null && !(flow.Current < (flow.CustomInputs?.Count ?? 0));
        }

        public async Task StartQuickCommandFlowAsync(QuickCommand qc)
        {
            // The first input, or null when there are none, goes with the intro entry, so Current
            // starts at 0 without a separate prompt entry.
            var chat = new List<ChatEntry>()
            {
                ChatEntry.CreateMarkdownEntry(
                    $@"To execute the Quick Command ""{qc.Name ?? qc.Slug ?? ""}"" I'll need you to provide some information. Some may be mandatory, and others optional. Let's get started."
                    , qc.CustomInputs?.FirstOrDefault()),
            };

            await CreateNewChatWorkspaceAsync(chat, new QuickCommandFlow()
            {
                CommandSlug = qc.Slug,
                CustomInputs = qc.CustomInputs,
                Current = 0,
                Answers = new()
            });
        }

        private async Task ResetFlowAsync()
        {
            await SetFlowAsync(null);
        }

        private async Task CreateNewChatWorkspaceAsync(List<ChatEntry> chat, QuickCommandFlow quickCommandFlow)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var state = await _bridge.GetStateAsync();

            // The new ULID becomes the conversation id, and SetActiveChatId later makes it active
            // so flow lookups find this workspace.
            string conversationId = ULID.New();

            ChatWorkspace qcChatWorkspace = new ChatWorkspace()
            {
                ConversationId = conversationId,
                Chat = chat,
                QuickCommandFlow = quickCommandFlow,
            };

            List<ChatWorkspace> chats = state.Chats?.ToList() ?? new();

            chats.Add(qcChatWorkspace);

            await _bridge.SetStateAsync(
                new ViewState()
                {
                    Chats = chats
                }
            );

            // Set after the chats update, so the active id points at a workspace that is already
            // in state.
            await _bridge.SetActiveChatId(qcChatWorkspace.ConversationId);
        }

        public async Task SkipInputAsync()
        {
            // Skipping advances Current without writing an answer, so that input's slug stays
            // absent from Answers.
            var flow = await GetFlowAsync() ?? throw new(message: "There is no quick command flow in the state.");

            flow.Current += 1;

            await SetFlowAsync(flow);
            await ContinueFlowAsync(flow);
        }

        public async Task RegisterAnswerAsync(string answer)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var flow = await GetFlowAsync() ?? throw new(message: "There is no quick command flow in the state.");

            // Requires Current below the input count; the answer is keyed by the input's slug, so
            // a repeated slug overwrites the earlier value.
            flow.Answers[flow.CustomInputs![flow.Current].Slug] = new CustomInputAnswer() { Value = answer };
            flow.Current += 1;

            await SetFlowAsync(flow);
            await ContinueFlowAsync(flow);
        }

        /// <summary>
        /// Asks for the next input, or runs the command once every input is answered or skipped.
        /// </summary>
        private async Task ContinueFlowAsync(QuickCommandFlow flow)
        {
            // E.g. with three inputs, answering or skipping the third moves Current to 3 and runs
            // the command; with no inputs the first call runs it.
            if (flow.Current >= (flow.CustomInputs?.Count ?? 0))
            {
                // Looks the command up again by slug among all IDE-visible commands, and throws
                // instead of running when it is no longer listed.
                var commands = await CodeBuddyClient.Instance!.ListQuickCommandsByVisibilityAsync(VisibilityType.All, "IDE");

                var foundedQC = commands.FirstOrDefault(c => c.Slug == flow.CommandSlug);


                if (foundedQC != null)
                {
                    await QuickCommandsManager.Instance!.StartRunCommandAsync(foundedQC.Slug, foundedQC.Name);
                }
                else
                {
                    throw new("The quick command in the state's flow is not visible anymore.");
                }

                return;
            }

            // Otherwise the next input is posted as an empty markdown entry that carries that
            // input.
            await AddChatEntryAsync(
                ChatEntry.CreateMarkdownEntry("", flow.CustomInputs![flow.Current])
            );
        }

        private async Task AddChatEntryAsync(ChatEntry chatEntry)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var state = await _bridge.GetStateAsync();

            string? conversationId = state?.ActiveChatId;

            List<ChatWorkspace> chats = state?.Chats?.ToList() ?? new();

            var chatWorkspace = chats.FirstOrDefault(chat => chat.ConversationId == conversationId) ?? throw new("It was not possible to find the workspace for the quick command flow.");

            chatWorkspace.Chat.Add(chatEntry);
            // Adding an entry also clears the workspace's loading flag.
            chatWorkspace.Loading = false;

            await _bridge.SetStateAsync(
                new ViewState()
                {
                    Chats = chats
                }
            );
        }

        public async Task<Dictionary<string, QuickCommandExecution>> GetInputsObjectAsync()
        {
            var flow = await GetFlowAsync();

            // With no flow this gives an empty dictionary, and skipped inputs never have a key.
            return flow?.Answers ?? new Dictionary<string, QuickCommandExecution>();
        }

        public static void Initialize(BridgeController bridge)
        {
            // Replaces any earlier Instance; the login success and restore paths call this with
            // their bridge.
            Instance = new(bridge);
        }
    }
}
