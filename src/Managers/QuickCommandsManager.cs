/*
 * Runs a named quick command against a backend service while a cancelable Visual Studio wait
 * dialog is shown, then puts the result in one of two places: into the chat view through the
 * bridge controller, or into the editor in place of the selection. StartRunCommandAsync creates
 * the dialog and hands it to RunCommandAsync. RunCommandAsync loads the command by slug, gathers
 * any custom inputs, reads the selection and branches on the command's return type. The dialog and
 * a CancellationTokenSource sit in instance fields for one run and are cleared afterwards.
 * IsCancellationRequested and StopRunExecution read or trigger them. Every request carries the
 * context built by BuildConversationContextAsync.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Newtonsoft.Json;
using WellaVik.Clients;
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.Settings;
using WellaVik.State;
using ViewState = WellaVik.State.ViewState;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WellaVik.Managers
{
    public class QuickCommandsManager
    {
        private BridgeController _bridge { get; set; } = null!;
        /// <summary>
        /// Wait dialog of the run in progress; set by RunCommandAsync and cleared by
        /// StartRunCommandAsync after the run, so it is null between runs.
        /// </summary>
        private IVsThreadedWaitDialog4? currentTWD = null;
        /// <summary>
        /// Token source created fresh for each run and passed to the backend request; null between
        /// runs.
        /// </summary>
        private CancellationTokenSource? cancellationSource = null;
        /// <summary>
        /// Stays null until Initialize is called.
        /// </summary>
        public static QuickCommandsManager Instance { get; private set; } = null!;
        public QuickCommandsManager(BridgeController bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Combines the bridge's active chat id with project settings from ProjectState and details
        /// from PlatformDetails; the awaits run one after another.
        /// </summary>
        public async Task<ConversationContext> BuildConversationContextAsync()
        {
            var state = await _bridge.GetStateAsync();
            return new ConversationContext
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
        }

        /// <summary>
        /// Carries cancellation from the dialog into the token source. If the user cancelled in the
        /// dialog and the token is not yet cancelled, it cancels the token and returns true.
        /// Otherwise it returns true if either side reports cancellation. It returns false when no
        /// run is active.
        /// </summary>
        private bool IsCancellationRequested()
        {
            if (currentTWD is not null && cancellationSource is not null)
            {
                currentTWD.HasCanceled(out bool isCanceled);
                if (isCanceled && !cancellationSource.IsCancellationRequested)
                {
                    cancellationSource.Cancel();
                    return true;
                }
                else
                {
                    return isCanceled || cancellationSource.IsCancellationRequested;
                }
            }

            return false;
        }

        /// <summary>
        /// Used when the backend answered in a conversation other than the active one. It appends a
        /// new workspace holding the user's message and the result, and makes that workspace
        /// active.
        /// </summary>
        private async Task CreateNewChatWorkspaceAsync(string conversationId, string result, string content)
        {
            var state = await _bridge.GetStateAsync();
            var newChat = new List<ChatEntry>
                        {
                            ChatEntry.CreateMarkdownEntry(content, AgentType.User),
                            ChatEntry.CreateMarkdownEntry(result)
                        };
            var newChats = state.Chats.Concat(new[]
                {
                    new ChatWorkspace
                    {
                        ConversationId = conversationId,
                        Chat = newChat,
                        Loading = false,
                    }
                }).ToList();
            // The chat that was active at the start loses its last entry and its loading flag; for
            // example, a chat with 3 entries keeps its first 2. A null entry list becomes empty.
            var loadingChat = newChats.FirstOrDefault(chat => state.ActiveChatId == chat.ConversationId);
            if (loadingChat != null)
            {
                loadingChat.Loading = false;
                loadingChat.Chat = loadingChat.Chat?.Take(loadingChat.Chat.Count - 1).ToList() ?? new List<ChatEntry>();
            }

            await _bridge.SetStateAsync(new ViewState
            {
                Chats = newChats,
                ActiveChatId = conversationId
            });
        }


        /// <summary>
        /// Needs an active run, because it dereferences currentTWD and cancellationSource. It
        /// returns the backend's conversation id, or an empty string when the id is null, together
        /// with the result text.
        /// </summary>
        private async Task<QuickCommandRequestResult> SendQuickCommandRunRequestAsync(QuickCommand quickCommand, string code, Dictionary<string, QuickCommandExecution>? customInputs)
        {
            try
            {
                var ctx = await BuildConversationContextAsync();

                var requestData = new QuickCommandInput
                {
                    Slug = quickCommand.Slug,
                    Code = code,
                    CustomInputs = customInputs,
                    WorkspaceId = ctx.WorkspaceId,
                    ConversationId = ctx.ConversationId,
                    StackId = ctx.StackId,
                    ProjectId = ctx.ProjectId,
                    AgentId = ctx.AgentId,
                    KnowledgeSources = ctx.KnowledgeSources,
                    AgentBuiltIn = ctx.AgentBuiltIn,
                    LanviFenAiVersion = ctx.LanviFenAiVersion,
                    Platform = ctx.Platform,
                    PlatformVersion = ctx.PlatformVersion,
                    Os = ctx.Os
                };

                var result = await Clients.CodeBuddyClient.Instance.RunQuickCommandAsync(requestData, currentTWD!, cancellationSource!.Token);

                return new QuickCommandRequestResult(ctx.ConversationId ?? string.Empty, result.Result!);
            }
            catch (Exception ex)
            {
                // A cancellation that arrives as the inner exception is rethrown as is. Any other
                // failure is wrapped with the original as its inner exception. So an
                // OperationCanceledException thrown directly also ends up as an InnerException,
                // and callers testing ex.InnerException still treat it as a cancellation.
                if (ex.InnerException is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    throw new Exception(ex.Message ?? $"Error while running quick command \"{quickCommand.Name ?? quickCommand.Slug}\"", ex);
                }
            }
        }

        /// <summary>
        /// Writes progressText into the dialog; needs currentTWD to be set.
        /// </summary>
        private void ReportQuickCommandExecutionProgress(int currentStep, int maxSteps, string progressText, bool isCanceled)
        {
            currentTWD!.UpdateProgress(progressText, "", "", currentStep, maxSteps, false, out isCanceled);
        }

        /// <summary>
        /// Chat path. It posts the user's message to the chat, runs the command, then appends the
        /// reply to the chat, or a text entry saying the run was cancelled or failed.
        /// </summary>
        private async Task RunCommandOnChatAsync(QuickCommand quickCommand, string? args, Dictionary<string, QuickCommandExecution>? customInputs)
        {
            // The dialog and the EnvDTE selection below are used on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            bool isCanceled = IsCancellationRequested();

            ReportQuickCommandExecutionProgress(0, 0, (isCanceled ? "Cancelling the execution of the Quick Command..." : "Preparing to run the Quick Command..."), isCanceled);
            // Cancellation is checked before the user message is sent and again after it.
            if (isCanceled) { return; }

            var userMessage = quickCommand.Slug ?? "";
            string selection = string.Empty;
            var doc = Editor.CurrentEditor.GetActiveDocument();
            string language = doc?.Language ?? string.Empty;

            string content = string.Empty;

            if (doc is not null)
            {
                selection = ((EnvDTE.TextSelection)doc.Selection).Text;
            }

            // Example: slug "explain", args "fix\n" and selection "x=1" in language "csharp" give
            // content " fix\n\n```csharp\nx=1\n```" and the message "explain
            // fix\n\n```csharp\nx=1\n```".
            if (!string.IsNullOrWhiteSpace(args))
            {
                content += $" {args}";
            }

            if (!string.IsNullOrWhiteSpace(selection))
            {
                content += $"\n```{language}\n{selection}\n```";
            }

            // State is read before the message is sent, so the active chat id compared later is
            // the one from the start of the run.
            var state = await _bridge.GetStateAsync();
            // The flag is true only when there is args or selection text; the returned entries
            // form the base of every workspace set below.
            var chat = await _bridge.SendUserChatMessageAsync(userMessage + content, !string.IsNullOrWhiteSpace(args) || !string.IsNullOrWhiteSpace(selection));
            isCanceled = IsCancellationRequested();

            if (isCanceled) 
            {
                ReportQuickCommandExecutionProgress(0, 0, "Cancelling the execution of the Quick Command...", isCanceled);
                return; 
            }

            try
            {
                // Only content, without the slug, goes to the backend as the code.
                var quickCommandResult = await SendQuickCommandRunRequestAsync(quickCommand, content, customInputs);

                // When the answer belongs to the chat that was active at the start, it is appended
                // to the active workspace; otherwise a new workspace is created for it.
                if (quickCommandResult.ConversationId == state.ActiveChatId)
                {
                    await _bridge.SetActiveChatWorkspaceAsync(new ChatWorkspace 
                    {
                        Chat = chat.Concat(new[]
                        {
                        ChatEntry.CreateMarkdownEntry(quickCommandResult.Result)
                        }).ToList(),
                        Loading = false
                    });
                }
                else
                {
                    await CreateNewChatWorkspaceAsync(quickCommandResult.ConversationId, quickCommandResult.Result, userMessage + content);
                }
            }
            catch (Exception ex) when (ex.InnerException is OperationCanceledException)
            {
                // A cancelled run ends the chat with this text entry instead of a result.
                var entry = ChatEntry.CreateTextEntry($@"Command was canceled.");
                await _bridge.SetActiveChatWorkspaceAsync(new ChatWorkspace
                {
                    Chat = chat.Concat(new[]
                    {
                        entry
                    }).ToList(),
                    Loading = false
                });
            }
            catch (Exception ex)
            {
                // Other failures show the exception message, which the request method has already
                // replaced with a fallback if it was null.
                var entry = ChatEntry.CreateTextEntry(ex.Message ?? $@"Error while running Quick Command ""{quickCommand.Name ?? quickCommand.Slug}"".");
                await _bridge.SetActiveChatWorkspaceAsync(new ChatWorkspace
                {
                    Chat = chat.Concat(new[]
                    {
                        entry
                    }).ToList(),
                    Loading = false
                });
            }
        }

        /// <summary>
        /// Editor path. It sends the code and replaces the current selection with the result,
        /// combined according to ReturnType. The dialog's cancel state is checked only once, before
        /// the request.
        /// </summary>
        private async Task RunCommandOnEditorAsync(QuickCommand quickCommand, string code, Dictionary<string, QuickCommandExecution>? customInputs)
        {
            currentTWD!.HasCanceled(out bool isCanceled);
            int currentStep = 0, maxSteps = 0;
            string commandResult, replacementCode = "", progressText = !isCanceled ? (quickCommand.Name ?? $@"/{quickCommand.Slug}") : "Cancelling the execution of the Quick Command...";

            ReportQuickCommandExecutionProgress(currentStep, maxSteps, progressText, isCanceled);
            if (isCanceled) { return; }

            try
            {
                var result = await SendQuickCommandRunRequestAsync(quickCommand, code, customInputs);
                commandResult = result.Result;

                // Example: with code "int a;" and result "// note", BeforeCode gives "// note\nint
                // a;" and AfterCode gives "int a;\n// note"; any other type gives just "// note".
                switch (quickCommand.ReturnType)
                {
                    case QuickCommandsReturnType.BeforeCode:
                        replacementCode = $"{commandResult}\n{code}";
                        break;

                    case QuickCommandsReturnType.AfterCode:
                        replacementCode = $"{code}\n{commandResult}";
                        break;

                    default:
                        replacementCode = commandResult;
                        break;
                }

                await Editor.CurrentEditor.ReplaceSelectedTextAsync(replacementCode);
            }
            catch (Exception ex)
            {
                // Failures other than cancellation show a 5-second error toast. A cancelled run
                // shows nothing and leaves the selection unchanged.
                if (ex.InnerException is not OperationCanceledException)
                {
                    await ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI - Error", ex.Message, ToastLevel.Error, durationInSeconds: 5);
                }
            }
        }

        /// <summary>
        /// Sets up the per-run state that the other methods read, then picks the chat or editor
        /// path. Any failure, including looking up the slug, is reported as a generic toast.
        /// </summary>
        private async Task RunCommandAsync(string slug, string? args, IVsThreadedWaitDialog4 twd)
        {
            currentTWD = twd;
            cancellationSource = new CancellationTokenSource();

            QuickCommand? quickCommand = null;

            try
            {
                quickCommand = await Clients.CodeBuddyClient.Instance.GetQuickCommandBySlugAsync(slug);

                Dictionary<string, QuickCommandExecution>? customInputs = null;

                // Commands with custom inputs go through the flow controller. If it does not allow
                // continuing, the flow is started for this command and the run ends without a
                // request. Otherwise the collected inputs go with the request.
                if (quickCommand.CustomInputs?.Count > 0)
                {
                    if (!await QuickCommandFlowController.Instance.AllowContinueAsync())
                    {
                        await QuickCommandFlowController.Instance.StartQuickCommandFlowAsync(quickCommand);
                        return;
                    }

                    customInputs = await QuickCommandFlowController.Instance.GetInputsObjectAsync();
                }

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                var code = Editor.CurrentEditor.GetSelectedCode();

                // A null UseSelectedCode counts as false, so only commands that set it to true
                // require a selection.
                if ((quickCommand.UseSelectedCode ?? false) && string.IsNullOrEmpty(code))
                {
                    currentTWD = null;

                    await ToastNotificationManager.Instance.ShowNotificationAsync(
                        title: "LanviFen AI - Warning",
                        message: $"You tried to run /{quickCommand.Slug} as a QuickCommand, but it requires some text to be selected in the editor.",
                        level: ToastLevel.Warning,
                        durationInSeconds: 5
                    );
                    return;
                }

                // Args, when given, end with a newline; for example, args "tests" and code "foo()"
                // send "tests\nfoo()" on the editor path.
                string prefix = args != null ? $"{args}\n" : string.Empty;

                if (quickCommand.ReturnType == QuickCommandsReturnType.Chat)
                {
                    // The chat path receives only the prefix and reads the selection itself from
                    // the active document.
                    await RunCommandOnChatAsync(quickCommand, prefix, customInputs);
                }
                else
                {
                    await RunCommandOnEditorAsync(quickCommand, prefix + code, customInputs);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                // The toast names the command, or the slug if the lookup failed; the exception's
                // own message is not shown.
                await ToastNotificationManager.Instance.ShowNotificationAsync(
                        title: "LanviFen AI - Error",
                        message: $@"Error while running Quick Command ""{quickCommand?.Name ?? quickCommand?.Slug ?? slug}.",
                        level: ToastLevel.Error,
                        durationInSeconds: 5
                );
            }


        }

        /// <summary>
        /// Lists commands of every visibility for "IDE". Each description gets " --by " and the
        /// creator when one is set; for example, "Adds docs" by "team" becomes "Adds docs --by
        /// team".
        /// </summary>
        public async Task<List<ChatCommandDisplay>> GetChatQuickCommandsAsync()
        {
            var allQCs = await CodeBuddyClient.Instance.ListQuickCommandsByVisibilityAsync(VisibilityType.All, "IDE");
            var result = new List<ChatCommandDisplay>();

            foreach (var qc in allQCs)
            {
                var creatorSuffix = qc.Creator is not null ? $" --by {qc.Creator}" : "";
                result.Add(new ChatCommandDisplay(qc.Slug, qc.Description + creatorSuffix));
            }

            return result;
        }

        /// <summary>
        /// Entry point for a run. It gets the wait dialog factory from the global service provider
        /// and starts a cancelable marquee dialog titled with name. It awaits the run, then ends
        /// and disposes the dialog and clears the per-run fields. The slug selects the command;
        /// name is used only for display.
        /// </summary>
        public async Task StartRunCommandAsync(string slug, string name, string? args = null)
        {
            var waitDialog = ServiceProvider.GlobalProvider.GetService(typeof(SVsThreadedWaitDialogFactory)) as IVsThreadedWaitDialogFactory;
            var twd = ThreadedWaitDialogHelper.CreateInstance(waitDialog);
            twd.StartWaitDialog("LanviFen AI", $@"Running Quick Command: ""{name}""", "Starting...", null, $@"LanviFenAI - Running Quick Command: ""{name}""", iDelayToShowDialog: 1, fIsCancelable: true, fShowMarqueeProgress: true);
            await RunCommandAsync(slug, args, twd);
            ThreadedWaitDialogHelper.EndWaitDialog(twd);
            ((IDisposable)twd).Dispose();
            currentTWD = null;
            cancellationSource = null;
        }

        /// <summary>
        /// Cancels from outside the dialog. The token is passed to the in-flight backend request,
        /// and the dialog text changes to show the cancellation. Does nothing when no run is
        /// active.
        /// </summary>
        public void StopRunExecution()
        {
            if(cancellationSource is not null)
            {
                cancellationSource.Cancel();

                if(currentTWD is not null)
                {
                    ReportQuickCommandExecutionProgress(0, 0, "Cancelling the execution of the Quick Command...", isCanceled: true);
                }
            }
        }

        /// <summary>
        /// Must run before Instance is used, since other code reaches this class through it.
        /// </summary>
        public static void Initialize(BridgeController bridge)
        {
            Instance = new QuickCommandsManager(bridge);
        }

    }
}
