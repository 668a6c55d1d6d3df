/*
 * Wraps the backend's HTTP API for the extension, mostly as one-line calls to the inherited
 * GetAsync, PostAsync, PatchAsync, DeleteAsync and StreamAsync helpers with relative paths. Chat
 * and LLM quick-command steps stream their answers through a StreamDataHandler instead of
 * returning a single body. RunQuickCommandAsync is the main flow. It loads a quick command by slug
 * and runs its steps in order. Each step's result is stored under the step slug in one shared
 * dictionary that every later step receives. The server then formats the final result, while a
 * Visual Studio wait dialog shows progress and cancellation, and analytics and telemetry record
 * the run.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using WellaVik.Analytics;
using WellaVik.Controllers;
using WellaVik.Entities;
using WellaVik.Enums;
using WellaVik.Errors;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.Settings;
using WellaVik.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using HttpMethod = System.Net.Http.HttpMethod;
using System.Threading;
using System.Threading.Tasks;

namespace WellaVik.Clients
{
    /// <summary>
    /// API client bound to one base URL. The shared instance is created by Initialize, and the
    /// BridgeController is used for logout and telemetry.
    /// </summary>
    public class CodeBuddyClient : NetworkClient
    {
        /// <summary>
        /// Null until Initialize runs. Each Initialize call replaces it with a new client.
        /// </summary>
        public static CodeBuddyClient Instance { get; private set; }
        /// <summary>
        /// Used to reset the login state and log out when the session cannot be loaded, and to send
        /// fire-and-forget telemetry events.
        /// </summary>
        private BridgeController _bridge { get; set; }

        public CodeBuddyClient(string apiBaseUrl, BridgeController bridge) : base(apiBaseUrl)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Loads one page of conversations with a fixed size of 80. The page value is placed in the
        /// query string unescaped. Returns null instead of throwing when the current session cannot
        /// be obtained, so callers must handle a null list.
        /// </summary>
        public async Task<List<ConversationResponse>> GetChatHistoryListAsync(string page)
        {
            try
            {
                // Only checks that a session can be obtained; the returned session is discarded.
                await SessionManager.Instance.GetCurrentSessionAsync();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                // The state is reset before logout, so the UI is back at the login screen when
                // LogoutAsync runs.
                await _bridge.SetStateAsync(LoginController.InitialState);
                await _bridge.LogoutAsync();
                return null;
            }
            return await GetAsync<List<ConversationResponse>>($"v1/conversations?size=80&page={page}");
        }

        public async Task<List<WorkspaceDetail>> DetailWorkspaceAsync(string id)
        {
            // The id is inserted into the path as given, while ListStacksAsync escapes its id.
            return await GetAsync<List<WorkspaceDetail>>($"v1/workspace/{id}");
        }

        public async Task<List<Stack>> ListStacksAsync(string workspaceId)
        {
            // EscapeDataString also encodes '/', so an id like "a/b" stays one path segment
            // ("a%2Fb").
            return await GetAsync<List<Stack>>($"v1/workspaces/{Uri.EscapeDataString(workspaceId)}/ai-stacks");
        }

        public async Task<List<Stack>> ListAIStacksAsync(VisibilityType visibility)
        {
            return await GetAsync<List<Stack>>($"v1/ai-stacks?visibility={EnumUtils.ParseToString(visibility)}");
        }

        public async Task<List<KnowledgeSourceList>> ListKnowledgeSourcesAsync(VisibilityType visibility)
        {
            return await GetAsync<List<KnowledgeSourceList>>($"v1/knowledge-sources?visibility={EnumUtils.ParseToString(visibility)}");
        }

        public async Task<ConversationResponse> DetailChatHistoryAsync(string conversationId)
        {
            return await GetAsync<ConversationResponse>($"v1/conversations/{conversationId}");
        }

        public async Task<object> DeleteChatHistoryAsync(string conversationId)
        {
            return await DeleteAsync<object>($"v1/conversations/{conversationId}");
        }

        public async Task<object> DownloadChatHistoryAsync(string conversationId)
        {
            return await GetAsync<object>($"v1/conversations/{conversationId}/download");
        }

        public async Task<ConversationResponse> UpdateChatHistoryTitleAsync(string conversationId, string title)
        {
            // Only the title field is sent in the PATCH body, via an anonymous object.
            return await PatchAsync<ConversationResponse, object>($"v1/conversations/{conversationId}", new { title });
        }

        public async Task<object> FetchKnowledgeSourceDocumentAsync(string slug, string id)
        {
            return await GetAsync<object>($"v1/knowledge-sources/{Uri.EscapeUriString(slug)}/objects/{Uri.EscapeUriString(id)}");
        }

        public async Task<SimpleResponse> RunQuickActionAsync(QuickAction action)
        {
            return await PostAsync<SimpleResponse, QuickAction>($"v1/quick-actions", action, new Dictionary<string, string>());
        }

        public async Task ChatStreamAsync(StreamDataHandler handler, string prompt, string code, ConversationContext context, CancellationToken token)
        {

            // Code is appended after a newline. For example, prompt "Explain" and code "x = 1"
            // give "Explain\nx = 1". With null or empty code the prompt is sent alone.
            string fullPrompt = !string.IsNullOrEmpty(code) ? string.Concat(prompt, '\n', code) : prompt;

            var chatRequest = new ChatRequest(fullPrompt, context);
            // The answer arrives through the handler's events rather than as a return value; the
            // token stops the stream.
            await StreamAsync<object>(handler, HttpMethod.Post, $"v3/chat", token, chatRequest, new Dictionary<string, string>(), true);
        }

        public async Task RegisterAnalyticsEventsAsync(List<AnalyticsEvent> events)
        {
            // An empty list sends no request. The list itself must not be null, because Count is
            // read first.
            if (events.Count <= 0) return;
            await PostAsync<object, List<AnalyticsEvent>>($"v1/events", events);
        }
        
        public async Task<QuickCommand[]> ListQuickCommandsByVisibilityAsync(VisibilityType visibility, string types)
        {
            // The types value is inserted unescaped, and results are always sorted a-to-z.
            string query = $"v1/quick-commands/all?types={types}&order=a-to-z";

            // VisibilityType.All omits the visibility filter entirely. Any other value adds it,
            // for example "...&order=a-to-z&visibility=<value>".
            if (visibility != VisibilityType.All)
            {
                query += $"&visibility={EnumUtils.ParseToString(visibility)}";
            }

            return await GetAsync<QuickCommand[]>(query);
        }

        public async Task<QuickCommand> GetQuickCommandBySlugAsync(string slug)
        {
            return await GetAsync<QuickCommand>($"v1/quick-commands/{Uri.EscapeUriString(slug)}");
        }

        /// <summary>
        /// Updates the wait dialog text and step counter. The formatting stage passes true as
        /// UpdateProgress's disable-cancel flag, so Cancel is unavailable while the server formats
        /// the result. Step stages keep Cancel enabled.
        /// </summary>
        private void ReportQuickCommandExecution(string name, string currentStepSlug, int currentStep, int totalSteps, IVsThreadedWaitDialog4 twd, bool isFormatting, bool isCanceled)
        {
            string title = isCanceled ? $@"Cancelling the execution of the Quick Command ""{name}""..." : $@"Runnig Quick Command ""{name}"", please wait...";
            if (isFormatting)
            {
                string formatMessage = $"Step {currentStep} of {totalSteps} - Formatting results...";
                twd.UpdateProgress(title, formatMessage, $"LanviFen AI - {formatMessage}", currentStep, totalSteps, true, out isCanceled);
                return;
            }

            // Picks the plural by total count. With 3 steps the text reads "Current step "lint" -
            // 1 of 3 steps", and with 1 step it reads "... 1 of 1 step".
            string step = totalSteps > 1 ? "steps" : "step";
            string runningMessage = $@"Current step ""{currentStepSlug}"" - {currentStep} of {totalSteps} {step}";
            twd.UpdateProgress(title, runningMessage, $"LanviFen AI - {runningMessage}", currentStep, totalSteps, false, out isCanceled);
        }

        /// <summary>
        /// Fills plugin version, platform, platform version and OS into the given object and
        /// returns that same instance. The caller's input and the returned "context" are therefore
        /// one object.
        /// </summary>
        private async Task<QuickCommandInput> BuildQuickCommandConversationContextAsync(QuickCommandInput input)
        {
            input.LanviFenAiVersion = PlatformDetails.LanviFenAiPluginVersion;
            input.Platform = PlatformDetails.Platform;
            input.PlatformVersion = await PlatformDetails.GetPlatformVersionAsync();
            input.Os = PlatformDetails.OS;
            return input;
        }

        /// <summary>
        /// Sends all collected step results to the server, which builds the command's final output.
        /// </summary>
        private async Task<QuickCommandResult> FormatQuickCommandsResultAsync(string slug, QuickCommandsExecutionRequest execution)
        {
            return await PostAsync<QuickCommandResult, QuickCommandsExecutionRequest>($"v1/quick-commands/{Uri.EscapeUriString(slug)}/result_format", execution, new Dictionary<string, string>());
        }

        /// <summary>
        /// The server turns the step definition and earlier results into a concrete HTTP request
        /// (method, URL, headers, body) for the client to send.
        /// </summary>
        private async Task<QuickCommandStepFetchResponse> FormatPostFetchStepAsync(string slug, string stepSlug, QuickCommandsExecutionRequest execution)
        {
            return await PostAsync<QuickCommandStepFetchResponse, QuickCommandsExecutionRequest>($"v1/quick-commands/{Uri.EscapeUriString(slug)}/steps/{Uri.EscapeUriString(stepSlug)}/fetch_format", execution, new Dictionary<string, string>());
        }


        /// <summary>
        /// Runs a fetch step in two stages. The server first resolves the request, then the client
        /// sends it with the raw httpClient, not the base-URL helpers. Returns the status, body and
        /// response headers for storage under the step slug.
        /// </summary>
        private async Task<QuickCommandFetchResponseResult> RunQuickCommandFetchStepAsync(string slug, string? code, ConversationContext context, BaseQuickCommandStep step, Dictionary<string, QuickCommandExecution> results)
        {
            var quickCommandRequest = new QuickCommandsExecutionRequest
            {
                CodeSelection = code,
                Context = context,
                SlugsExecutions = results
            };

            var formattedFetchResponse = await FormatPostFetchStepAsync(slug, step.Slug, quickCommandRequest);

            string method = formattedFetchResponse.Method;
            // Bodies are dropped only for the exact lowercase strings "get" and "head"; any other
            // method sends the server-provided data as StringContent.
            string? dataResponse = method == "get" || method == "head" ? null : formattedFetchResponse.Data;

            using var request = new HttpRequestMessage(new HttpMethod(method), formattedFetchResponse.Url)
            {
                Content = dataResponse != null ? new StringContent(dataResponse) : null
            };

            foreach (var item in formattedFetchResponse.Headers)
            {
                request.Headers.Add(item.Key, item.Value);
            }

            using var response = await httpClient.SendAsync(request);

            // A non-success status throws before the body is read, so the step's result is never
            // recorded.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($@"Failed to execute step ""{step.Slug}"" of quick command ""{slug}"".");
            }

            // The body is kept as raw text with no JSON parsing.
            string data = await response.Content.ReadAsStringAsync();
            Dictionary<string, string> headers = [];

            // Only response headers are copied, not content headers such as Content-Type. Multiple
            // values are joined with commas, so two values "a" and "b" become "a,b".
            foreach (var item in response.Headers)
            {
                headers[item.Key] = string.Join(",", item.Value);
            }

            return new QuickCommandFetchResponseResult
            {
                Status = (int)response.StatusCode,
                Data = data,
                Headers = headers
            };
        }

        /// <summary>
        /// Runs an LLM step by streaming the server's answer and concatenating the chunks. Token
        /// counts and cost are always 0 and Status is always 200 on success. Failures are rethrown
        /// as cancellation or as a wrapped exception naming the step.
        /// </summary>
        public async Task<QuickCommandLLMResponse> RunQuickCommandLLMStepAsync(string slug, string? code, ConversationContext context, BaseQuickCommandStep step, Dictionary<string, QuickCommandExecution> results, CancellationToken cancellationToken)
        {
            try
            {
                var response = new List<string>();
                var handler = new StreamDataHandler();

                handler.OnMessageReceived += (sender, message) =>
                {
                    // Empty or null chunks are skipped. Chunks are appended in arrival order,
                    // which gives the order of the joined Answer.
                    if (!string.IsNullOrEmpty(message.Content)) response.Add(message.Content);
                };

                // The task is discarded, not awaited, so a telemetry failure does not stop or fail
                // the step.
                _ = _bridge.SendTelemetryEventAsync("custom_quick_command_execution", new Dictionary<string, object>
                {
                    { "quickCommandType", "BUILT_IN" },
                    { "charBlocks", StringUtils.GetCharBlocksAmountFromText(code) },
                    { "lines", StringUtils.GetLinesAmountFromText(code) },
                    { "language", context.Language },
                    { "knowledgeSources", context.KnowledgeSources?.Count ?? 0 }
                });

                // This v2 route escapes both slugs with EscapeDataString, unlike the v1
                // quick-command routes. The call completes only after the stream ends, so the list
                // is complete when the answer is built.
                await StreamAsync(
                    handler,
                    HttpMethod.Post,
                    $"v2/quick-commands/{Uri.EscapeDataString(slug)}/steps/{Uri.EscapeDataString(step.Slug)}/run",
                    cancellationToken,
                    new QuickCommandsExecutionRequest
                    {
                        Context = context,
                        CodeSelection = code,
                        SlugsExecutions = results
                    },
                    new Dictionary<string, string>(),
                    true
                );

                return new QuickCommandLLMResponse()
                {
                    Answer = string.Join("", response),
                    CompletionTokens = 0,
                    PromptTokens = 0,
                    TotalCost = 0,
                    Status = 200
                };
            }
            catch (Exception e)
            {
                await Console.Error.WriteLineAsync(e.StackTrace);

                // Cancellation is rethrown as a new OperationCanceledException so callers can tell
                // it apart from a failure. The original exception is not attached.
                if (e is OperationCanceledException)
                {
                    throw new OperationCanceledException();
                }

                // The original exception is kept as InnerException. Its message is appended after
                // "Reason: ".
                throw new Exception($@"Failed to execute step ""{step.Slug}"" of quick command ""{slug}"". Reason: " + e.Message, e);
            }
        }

        /// <summary>
        /// Runs every step of the quick command, then requests the formatted result. When the
        /// dialog or token was cancelled, it returns a "Cancelled" result instead of throwing.
        /// Other errors are rethrown with the command slug.
        /// </summary>
        public async Task<QuickCommandResult> RunQuickCommandAsync(QuickCommandInput input, IVsThreadedWaitDialog4 twd, CancellationToken cancellationToken)
        {
            try
            {
                // Start timestamp for the analytics durations. Both failure and success durations
                // are measured from here.
                long startExecution = Stopwatch.GetTimestamp();
                QuickCommandInput context = await BuildQuickCommandConversationContextAsync(input);
                QuickCommand quickCommand = await GetQuickCommandBySlugAsync(input.Slug);

                // The caller's CustomInputs dictionary is used directly, not copied. Step results
                // are added to it, and a step whose slug matches a custom input overwrites that
                // input.
                Dictionary<string, QuickCommandExecution> results = input.CustomInputs ?? [];

                // One extra slot counts the final formatting stage. With 3 steps, progress shows
                // 1..3 of 4 and formatting shows 4 of 4.
                int maxSteps = (quickCommand.Steps?.Count ?? 0) + 1;
                int stepIndex = 1;

                foreach (QuickCommandStep step in quickCommand.Steps ?? [])
                {
                    try
                    {
                        // Cancellation is checked before each step starts; a running step is not
                        // interrupted here.
                        twd.HasCanceled(out bool isCanceled);

                        if (isCanceled || cancellationToken.IsCancellationRequested)
                        {
                            ReportQuickCommandExecution(quickCommand.Name, step.Slug, stepIndex, maxSteps, twd, false, true);
                            throw new OperationCanceledException();
                        }

                        ReportQuickCommandExecution(quickCommand.Name, step.Slug, stepIndex, maxSteps, twd, false, false);

                        // Any step type other than Fetch is run as an LLM step.
                        if (step.Type == QuickCommandsStepType.Fetch)
                        {
                            // Later steps receive this dictionary, so a step can use the results
                            // of every step before it.
                            results[step.Slug] = await RunQuickCommandFetchStepAsync(input.Slug, input.Code, context, step, results);
                        }
                        else
                        {
                            results[step.Slug] = await RunQuickCommandLLMStepAsync(input.Slug, input.Code, context, step, results, cancellationToken);
                        }

                        // Per-step telemetry, sent without awaiting.
                        _ = _bridge.SendTelemetryEventAsync("custom_quick_command_execution", new Dictionary<string, object>
                        {
                            { "quickCommandType", quickCommand.Type },
                            { "stepNumber", stepIndex },
                            { "charBlocks", StringUtils.GetCharBlocksAmountFromText(input.Code) },
                            { "lines", StringUtils.GetLinesAmountFromText(input.Code) },
                            { "language", context.Language },
                            { "knowledgeSources", context.KnowledgeSources?.Count ?? 0 }
                        });
                    }
                    catch (Exception e)
                    {
                        await Console.Error.WriteLineAsync(e.StackTrace);

                        // The failure duration is in milliseconds, rounded up. For example, 2.5 ×
                        // Stopwatch.Frequency ticks gives 2500, and 0.0004 s gives 1.
                        long stopStepExecution = Stopwatch.GetTimestamp();
                        await Analytics.Analytics.RegisterEventAsync(AnalyticsEventType.CustomQuickCommandExecution, input.Code, [], input.Language, null, new QuickCommandAnalyticsEvent
                        {
                            Type = quickCommand.Type,
                            DurationExecution = (int)Math.Ceiling(((stopStepExecution - startExecution) / (double)Stopwatch.Frequency) * 1000),
                            StatusExecution = 400,
                            ErrorMessage = $@"Failed to execute quick command ""{input.Slug}"". Reason: " + e.Message,
                            Slug = quickCommand.Slug,
                        });

                        // A failure that happens after the user cancelled is reported as a
                        // cancellation, not as an error.
                        twd.HasCanceled(out bool isCanceled);

                        if (isCanceled || cancellationToken.IsCancellationRequested)
                        {
                            ReportQuickCommandExecution(quickCommand.Name, step.Slug, stepIndex, maxSteps, twd, false, true);
                            throw new OperationCanceledException();
                        }

                        // A failed step ends the run; later steps would read its missing result.
                        throw;
                    }

                    // Advanced only after a successful step, so stepIndex names the step shown in
                    // the dialog.
                    stepIndex += 1;
                }

                // Moves the dialog to the last slot with cancel disabled while the server formats
                // the result.
                ReportQuickCommandExecution(quickCommand.Name, "", maxSteps, maxSteps, twd, true, false);

                var execution = new QuickCommandsExecutionRequest
                {
                    CodeSelection = input.Code,
                    Context = context,
                    SlugsExecutions = results
                };

                QuickCommandResult formattedResult = await FormatQuickCommandsResultAsync(input.Slug, execution);

                long stopResultExecution = Stopwatch.GetTimestamp();
                // A success event with status 200, timed from the start of the whole run including
                // formatting.
                await Analytics.Analytics.RegisterEventAsync(AnalyticsEventType.CustomQuickCommandExecution, input.Code, [], input.Language, null, new QuickCommandAnalyticsEvent
                {
                    Type = quickCommand.Type,
                    DurationExecution = (int)Math.Ceiling(((stopResultExecution - startExecution) / (double)Stopwatch.Frequency) * 1000),
                    StatusExecution = 200,
                    Slug = quickCommand.Slug,
                });

                // After the loop, stepIndex equals the step count plus one, so this reports the
                // formatting stage number.
                _ = _bridge.SendTelemetryEventAsync("custom_quick_command_execution", new Dictionary<string, object>
                {
                    { "quickCommandType", quickCommand.Type },
                    { "stepNumber", stepIndex },
                    { "charBlocks", StringUtils.GetCharBlocksAmountFromText(input.Code) },
                    { "lines", StringUtils.GetLinesAmountFromText(input.Code) },
                    { "language", context.Language },
                    { "knowledgeSources", context.KnowledgeSources?.Count ?? 0 }
                });

                return formattedResult;
            }
            catch (Exception e)
            {
                // Catches step failures, the rethrown cancellation and errors from loading or
                // formatting.
                await Console.Error.WriteLineAsync(e.StackTrace);

                twd.HasCanceled(out bool isCanceled);

                if (isCanceled || cancellationToken.IsCancellationRequested)
                {
                    // The slug is used as the dialog's name here, because the loaded command may
                    // not exist when loading failed.
                    ReportQuickCommandExecution(input.Slug, input.Slug, 0, 0, twd, false, true);
                    return new QuickCommandResult
                    {
                        Result = $@"Cancelled the execution of Quick Command: ""{input.Slug}""."
                    };
                }

                // Only the message is kept, not the inner exception. A step failure therefore
                // reads "Failed to execute quick command "x". Reason: Failed to execute step ...".
                throw new Exception($@"Failed to execute quick command ""{input.Slug}"". Reason: " + e.Message);
            }
        }

        public async Task<GetFileUploadForm> GetUploadFormAsync(string fileName, string targetId, string targetType)
        {
            var input = new GetFileUploadFormInput
            {
                FileName = fileName,
                TargetId = targetId,
                TargetType = targetType,
                Expiration = 3600
            };

            return await PostAsync<GetFileUploadForm, GetFileUploadFormInput>("v1/file-upload/form", input);
        }

        public async Task<List<FeatureFlag>> GetFeatureFlagsAsync()
        {
            return await GetAsync<List<FeatureFlag>>($"v1/flags");
        }

        /// <summary>
        /// Must run before Instance is used. It reads the base URL from the extension options at
        /// the time of the call.
        /// </summary>
        public static void Initialize(BridgeController bridge)
        {
            var options = ExtensionOptionsService.Instance.GetOptions();
            Instance = new CodeBuddyClient(options.CodebuddyUrl, bridge);
        }
    }
}
