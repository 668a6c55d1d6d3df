/*
 * Runs quick commands and the editor's context-menu actions end to end through the shared IDE
 * fixture. The fixture's data endpoints swap the service's command list and settings, and each
 * test restores them in a finally block. Runs start from the chat prompt, from the manager's
 * StartRunCommandAsync, or from the client's step loop through RunStepsAsync. Results are read
 * back from three places: the page's state, the editor text, and the host's recorded wait dialogs
 * and message boxes. Each test takes the dialog count first, so Skip(count) leaves only the
 * dialogs its own run opened.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.StandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WellaVik.Clients;
using WellaVik.Commands.ContextMenu;
using WellaVik.Controllers;
using WellaVik.Converters;
using WellaVik.Enums;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.State;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>
    /// Quick commands (list, run in chat and on the editor, custom inputs, cancel) and the editor's
    /// context-menu actions, as the host runs them.
    /// </summary>
    [Collection("IDE")]
    public class QuickCommandTests
    {
        private readonly IdeFixture _ide;

        public QuickCommandTests(IdeFixture ide) { _ide = ide; }

        [Fact]
        public async Task GetCommandsListsTheIdeQuickCommandsByCreatorThenTheVisibleChatCommands()
        {
            await _ide.EnsureSignedInAsync();
            // The saved list is restored in the finally block, so the extra command added to the
            // clone never outlives this test.
            var saved = await _ide.DataAsync("quickCommands");
            var changed = (JArray)saved.DeepClone();
            // This command has no creator field, which is how the test checks that its description
            // comes back without a " --by" suffix.
            changed.Add(JObject.Parse("{slug:'no-creator',name:'No creator',description:'Nobody wrote it',type:'IDE',visibilityLevel:'shared',returnType:'CHAT',steps:[]}"));
            await _ide.PutDataAsync("quickCommands", changed);
            try
            {
                // The bridge returns the list as a JSON string, which is parsed so that each
                // entry's command and description can be read.
                var commands = JArray.Parse((string)await _ide.CallBridgeAsync("getCommands"));
                var names = commands.Select(c => (string)c["command"]).ToList();

                // The server's IDE commands first (not the REMOTE one), each with its creator.
                Assert.Equal(new[] { "add-license-header", "log-after", "no-creator", "rename-symbol", "summary-before" }, names.Take(5));
                // A command that has a creator gets " --by " and the creator appended to its
                // description.
                Assert.Equal("Fetches the license line and puts it above the selected code --by ana@acme.test", (string)commands[0]["description"]);
                Assert.Equal("Nobody wrote it", (string)commands[2]["description"]);
                Assert.DoesNotContain("Explain in chat", names);
                // Then the chat commands that are not hidden (/help, /skip and the others are).
                Assert.Equal(new[] { "logout" }, names.Skip(5));
            }
            finally
            {
                await _ide.PutDataAsync("quickCommands", saved);
            }
        }

        [Fact]
        public async Task AQuickCommandTypedInChatAnswersInTheSameConversation()
        {
            await _ide.EnsureSignedInAsync();
            OpenCalculator(5, 8);
            var conversation = await NewChatAsync();
            // Taking the dialog count before sending lets Skip(dialogs).Single() below pick out
            // the one dialog this run opened.
            var dialogs = _ide.Host.WaitDialogs.Count;

            await SendAsync("/explain-in-chat");

            var chat = await WaitForAnswerAsync(conversation, "You asked: Explain this code step by step");
            // The user message just before the answer starts with the command's slug, then a code
            // fence holding the selection.
            Assert.StartsWith("explain-in-chat\n```", (string)chat[chat.Count - 2]["content"]);
            var dialog = _ide.Host.WaitDialogs.Skip(dialogs).Single();
            Assert.Contains("Running Quick Command: \"Explain in chat\"", dialog.Texts);
            // The progress text counts steps from one, so the first step of a two-step command
            // shows "1 of 2".
            Assert.Contains(dialog.Texts, t => t.Contains("Current step \"explain\" - 1 of 2 steps"));
            // The dialog must be disposed once the run ends, not just hidden.
            Assert.True(dialog.IsDisposed);
        }

        // The context menu's Quick Commands dialog is WPF and cannot be shown here. Its list is
        // ListQuickCommandsByVisibilityAsync(visibility of the checked radio button, "IDE") and
        // Execute returns true with the chosen option, after which the command runs
        // StartRunCommandAsync(option.Slug, option.Name, ""): the run is played from there.
        [Theory]
        [InlineData("add-license-header", VisibilityType.Account)]
        [InlineData("summary-before", VisibilityType.Shared)]
        [InlineData("log-after", VisibilityType.Shared)]
        public async Task AQuickCommandChosenFromTheContextMenuPlacesItsResultByItsReturnType(string slug, VisibilityType radio)
        {
            // The radio value picks which visibility list the command is taken from, since each
            // slug is listed under only one visibility.
            await _ide.EnsureSignedInAsync();
            var original = OpenCalculator(5, 8);
            var option = (await _ide.Host.InvokeAsync(() => CodeBuddyClient.Instance.ListQuickCommandsByVisibilityAsync(radio, "IDE"))).Single(q => q.Slug == slug);

            await _ide.Host.InvokeAsync(() => QuickCommandsManager.Instance.StartRunCommandAsync(option.Slug, option.Name, ""));

            // Carriage returns are removed so that the "\n\n" search below works on the edited
            // text.
            var text = _ide.Host.GetDocumentText().Replace("\r", "");
            // The selected method body must still appear after the edit, and at index 1 or later,
            // since every return type puts a header ahead of it or keeps the code below the class
            // opening.
            var codeAt = text.IndexOf("return a + b;");
            Assert.InRange(codeAt, 1, text.Length);
            // Everything before the Add method and everything from the blank line before Divide
            // must be unchanged, so only the selected region may be edited.
            Assert.StartsWith(original.Substring(0, original.IndexOf("        public int Add")), text);
            Assert.EndsWith(original.Substring(original.IndexOf("\n\n        public int Divide")), text);
            switch (slug)
            {
                case "add-license-header":
                    // The fetch step's body went into the LLM step's prompt; the code is replaced by the answer's block.
                    Assert.InRange(text.IndexOf("// Add the header \"License: MIT ("), 1, codeAt);
                    // Exactly one "return a + b;" proves the selection was replaced and not
                    // duplicated when the answer's code block went in.
                    Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "return a \\+ b;").Cast<object>());
                    break;
                case "summary-before":
                    Assert.InRange(text.IndexOf("// Summarize what this code does"), 1, codeAt);
                    break;
                default:
                    // For the command that appends after the code, the comment must come after the
                    // body; the text is passed as the failure message.
                    Assert.True(text.IndexOf("// Trace the end of this code") > codeAt, text);
                    break;
            }
            _ide.Host.Close();
        }

        [Fact]
        public async Task AReplacingCommandReplacesASelectionMadeUpwards()
        {
            await _ide.EnsureSignedInAsync();
            var original = OpenCalculator(5, 8);
            // From the end of line 8 up to the start of line 5: the anchor lies after the caret.
            _ide.Host.Select(8, 10, 5, 1);

            await _ide.Host.InvokeAsync(() => QuickCommandsManager.Instance.StartRunCommandAsync("add-license-header", "Add license header", ""));

            var text = _ide.Host.GetDocumentText();
            Assert.Contains("// Add the header \"License: MIT (", text);
            // A single occurrence shows that the upward selection was replaced as a whole, with
            // the Divide method after it left intact.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "return a \\+ b;").Cast<object>());
            Assert.EndsWith(original.Substring(original.IndexOf("        public int Divide")), text);
            _ide.Host.Close();
        }

        [Fact]
        public async Task ACommandNeedingSelectedCodeRunsNothingWithoutASelection()
        {
            await _ide.EnsureSignedInAsync();
            var original = OpenCalculator(7, 7);
            // Anchor and caret are at the same spot, so the selection is empty, though the caret
            // stays inside the code.
            _ide.Host.Select(7, 1, 7, 1);
            var dialogs = _ide.Host.WaitDialogs.Count;

            await _ide.Host.InvokeAsync(() => QuickCommandsManager.Instance.StartRunCommandAsync("summary-before", "Summary before code", ""));

            // The warning is a WPF toast (not shown here); no step ran and the document is untouched.
            Assert.DoesNotContain(_ide.Host.WaitDialogs.Skip(dialogs).Single().Texts, t => t.StartsWith("Current step"));
            Assert.Equal(original, _ide.Host.GetDocumentText());
            _ide.Host.Close();
        }

        [Fact]
        public async Task ACommandWithInputsAsksForEachInANewChatThenRunsWithTheAnswers()
        {
            await _ide.EnsureSignedInAsync();
            var first = await NewChatAsync();

            // Picked from the page's command list, as a person does.
            const string item = "#commands .command[data-cmd='/rename-symbol']";
            await _ide.TypeAsync("#prompt", "/");
            // The command list is filled after typing "/", so the test polls until the list is
            // visible and the item exists. JsonString turns the selector into a JavaScript string
            // literal for the script.
            _ide.WaitUntil(async () => (bool)await _ide.EvalAsync($"!document.getElementById('commands').hidden && !!document.querySelector({IdeFixture.JsonString(item)})"));
            await _ide.ClickAsync(item);
            await _ide.ClickAsync("#send");
            JToken flowChat = null;
            // Assigning inside the predicate keeps the last workspace read, so the flow found by
            // the poll can be used after it ends.
            _ide.WaitUntil(async () => (flowChat = await ActiveWorkspaceAsync())?["quickCommandFlow"]?.Type == JTokenType.Object);
            var conversation = (string)flowChat["conversationId"];
            // A command with inputs opens its own conversation, so the id must differ from the
            // chat created first.
            Assert.NotEqual(first, conversation);
            // The last chat entry asks for the first input, identified by its slug.
            Assert.Equal("new-name", (string)flowChat["chat"].Last()["customInput"]["slug"]);

            await SendAsync("Total");
            _ide.WaitUntil(async () => (string)(await ActiveWorkspaceAsync())["chat"].Last()["customInput"]?["slug"] == "reason");
            // After one answer, current is 1, the index of the next input to ask for, which here
            // is "reason".
            Assert.Equal(1, (int)(await ActiveWorkspaceAsync())["quickCommandFlow"]["current"]);

            // The reason is optional: /skip leaves it out, and the command runs with the answers.
            await SendAsync("/skip");
            await WaitForAnswerAsync(conversation, "You asked: Rename the symbol to Total. Reason:");
            // The skip keyword is consumed by the flow and never appears in the prompt sent to the
            // model.
            Assert.DoesNotContain("/skip", (string)(await ActiveWorkspaceAsync())["chat"].Last()["content"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ARunIsCanceledFromTheWaitDialogOrTheStopButton(bool stopButton)
        {
            await _ide.EnsureSignedInAsync();
            // Six hex characters of a new GUID make the slug unique, so it cannot match one of the
            // service's own commands.
            var slug = "slow-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var saved = await AddCommandAsync(slug, "{slug:'one',type:'LLM',prompt:'First step'}", "{slug:'two',type:'LLM',prompt:'Second step'}");
            var settings = await _ide.DataAsync("settings");
            var slow = (JObject)settings.DeepClone();
            // Slowing the stream to 500 per chunk keeps the first step running long enough to
            // cancel it before the second starts.
            slow["streamChunkDelayMs"] = 500;
            await _ide.PutDataAsync("settings", slow);
            try
            {
                var conversation = await NewChatAsync();
                var dialogs = _ide.Host.WaitDialogs.Count;
                await SendAsync("/" + slug);
                // The cancel is sent only once an open dialog shows step "one", so step one has
                // surely begun and step two has not.
                _ide.WaitUntil(() => _ide.Host.WaitDialogs.Skip(dialogs).Any(d => d.IsOpen && d.Texts.Any(t => t.Contains("Current step \"one\""))));

                if (stopButton) await _ide.ClickAsync("#stop");
                else Assert.True(_ide.Host.CancelWaitDialog());

                var chat = await WaitForAnswerAsync(conversation, $"Cancelled the execution of Quick Command: \"{slug}\".");
                // No chat entry may hold the second step's prompt, so cancelling during step one
                // stops the loop before step two. A null content is treated as empty.
                Assert.DoesNotContain(chat, e => ((string)e["content"] ?? "").Contains("Second step"));
                // Either way of cancelling must show the "Cancelling" text in the one dialog this
                // run opened.
                Assert.Contains(_ide.Host.WaitDialogs.Skip(dialogs).Single().Texts, t => t.StartsWith("Cancelling the execution of the Quick Command"));
            }
            finally
            {
                await _ide.PutDataAsync("settings", settings);
                await _ide.PutDataAsync("quickCommands", saved);
            }
        }

        [Theory]
        [InlineData(typeof(ExplainCode), "Explain this code to me:", "EXPLAIN_MY_CODE")]
        [InlineData(typeof(DocumentCode), "Document this code to me:", "DOCUMENT_MY_CODE")]
        [InlineData(typeof(RefactorCode), "Refactor this code:", "REFACTOR_MY_CODE")]
        [InlineData(typeof(SmellCode), "Review this code:", "BUG_FINDER")]
        [InlineData(typeof(AddTestsToCode), "Add some tests for this code:", "GENERATE_UNIT_TEST")]
        public async Task AContextMenuActionPutsThePromptWithTheCodeAndThenTheAnswerInTheChat(Type command, string prompt, string action)
        {
            await _ide.EnsureSignedInAsync();
            OpenCalculator(5, 8);
            var conversation = await NewChatAsync();

            // Each menu class's static CommandSet and CommandId are read by reflection and invoked
            // as a host command.
            InvokeMenu(command);

            // The answer holds the action name in brackets, which ties each menu entry to the
            // action it sends.
            var chat = await WaitForAnswerAsync(conversation, $"({action})");
            // The second-last entry is the user message made from the menu's prompt, then a fenced
            // copy of the selected code.
            var user = (string)chat[chat.Count - 2]["content"];
            Assert.StartsWith(prompt + "\n```", user);
            Assert.Contains("public int Add(int a, int b)", user);
            Assert.Equal("assistant", (string)chat.Last()["agent"]);
            _ide.Host.Close();
        }

        [Fact]
        public async Task ContextMenuActionsWarnWithoutASelectionOrASession()
        {
            await _ide.EnsureSignedInAsync();
            OpenCalculator(7, 7);
            _ide.Host.Select(7, 1, 7, 1);
            var conversation = await NewChatAsync();
            var boxes = _ide.Host.MessageBoxes.Count;

            // No selection: the warning is a WPF toast (not shown here) and nothing reaches the chat.
            InvokeMenu(typeof(ExplainCode));
            // The warning leaves no trace the test can poll for, so it waits a fixed 1.5 seconds
            // and then checks that nothing reached the chat.
            await Task.Delay(1500);
            Assert.Empty((await ActiveWorkspaceAsync())["chat"]);

            // The session is read on the host thread and restored in the finally block, so later
            // tests are still signed in.
            var session = _ide.Host.Invoke(() => SecretState.Instance.Session);
            _ide.Host.Run(() => { SecretState.Instance.Session = null; });
            try
            {
                _ide.Host.Select(5, 8);
                // Both menu entries are tried without a session, but only the last message box is
                // checked for the warning text.
                InvokeMenu(typeof(QuickCommands));
                InvokeMenu(typeof(ExplainCode));
                _ide.WaitUntil(() => _ide.Host.MessageBoxes.Count > boxes);
                Assert.Equal("You must be authenticated to execute Quick Commands!", _ide.Host.MessageBoxes.Last().Message);
                await Task.Delay(1500);
                Assert.Empty((await ActiveWorkspaceAsync())["chat"]);
            }
            finally
            {
                _ide.Host.Run(() => { SecretState.Instance.Session = session; });
                _ide.Host.Close();
            }
        }

        // ----- rules -----

        [Fact]
        public async Task TheStepLoopRunsInOrderPassesResultsOnAndStopsAtAFailingStep()
        {
            await _ide.EnsureSignedInAsync();
            var slug = "steps-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The steps are built to check one rule each. The first posts "one" to the echo
            // endpoint with a header. The second uses the template {{first.data}} to read that
            // result. The third gets status 500. The fourth would read the broken step's status if
            // it ever ran.
            var saved = await AddCommandAsync(slug,
                "{slug:'first',type:'FETCH',method:'POST',url:'/api/echo',headers:{'X-Kind':'k'},data:'one'}",
                "{slug:'use',type:'LLM',prompt:'Use {{first.data}} end'}",
                "{slug:'broken',type:'FETCH',method:'GET',url:'/api/echo?status=500',headers:{}}",
                "{slug:'last',type:'LLM',prompt:'After {{broken.status}}'}");
            try
            {
                var results = new Dictionary<string, QuickCommandExecution>();
                var dialogs = _ide.Host.WaitDialogs.Count;

                // The failed step fails the run: no later step, no formatted result.
                var error = await Assert.ThrowsAnyAsync<Exception>(() => RunStepsAsync(slug, results, cancelDialog: false, cancelToken: false));
                Assert.Contains("Failed to execute step \"broken\"", error.Message);
                // Only the steps that succeeded are written into the results dictionary, which is
                // the one passed in as CustomInputs. The keys are sorted because the dictionary's
                // order is not checked.
                Assert.Equal(new[] { "first", "use" }, results.Keys.OrderBy(k => k));
                // The echo reply shows that {{first.data}} was replaced by "one" before the prompt
                // was sent.
                Assert.StartsWith("You asked: Use one end", Assert.IsAssignableFrom<QuickCommandLLMResponse>(results["use"]).Answer);
                var fetched = Assert.IsAssignableFrom<QuickCommandFetchResponse>(results["first"]);
                Assert.Equal(200, fetched.Status);
                // The echo endpoint returns the request's X-Kind header as X-Echo-Kind. It is
                // compared ignoring case because header names may come back in any case.
                Assert.Equal("k", fetched.Headers.Single(h => h.Key.Equals("X-Echo-Kind", StringComparison.OrdinalIgnoreCase)).Value);
                // Only progress lines are kept, so the list ends at the step that failed and shows
                // that "last" never started.
                var progress = _ide.Host.WaitDialogs.Skip(dialogs).Single().Texts.Where(t => t.StartsWith("Current step") || t.StartsWith("Step ")).ToList();
                Assert.Equal(new[]
                {
                    "Current step \"first\" - 1 of 5 steps", "Current step \"use\" - 2 of 5 steps", "Current step \"broken\" - 3 of 5 steps",
                }, progress);
            }
            finally
            {
                await _ide.PutDataAsync("quickCommands", saved);
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public async Task ACancellationBeforeAStepRunsNoStep(bool cancelDialog, bool cancelToken)
        {
            await _ide.EnsureSignedInAsync();
            var results = new Dictionary<string, QuickCommandExecution>();

            // One case cancels the dialog before the run starts, the other passes a token that is
            // already cancelled. Both must stop before the first step.
            var (result, dialog) = await RunStepsAsync("summary-before", results, cancelDialog, cancelToken);

            Assert.Equal("Cancelled the execution of Quick Command: \"summary-before\".", result);
            // An empty results dictionary shows that no step wrote a result.
            Assert.Empty(results);
            // The cancel text uses the command's display name, while the returned message above
            // uses its slug.
            Assert.Contains(dialog.Texts, t => t.StartsWith("Cancelling the execution of the Quick Command \"Summary before code\""));
        }

        [Fact]
        public void ExecutionsKeepTheirShapeBothWays()
        {
            var executions = new Dictionary<string, QuickCommandExecution>
            {
                ["input"] = new CustomInputAnswer { Value = "Total" },
                ["llm"] = new QuickCommandLLMResponse { Answer = "a", PromptTokens = 1, CompletionTokens = 2, Status = 200 },
                ["fetch"] = new QuickCommandFetchResponseResult { Status = 201, Data = "d", Headers = new Dictionary<string, string> { ["X-A"] = "b" } },
            };
            var converter = new QuickCommandExecutionConverter();

            // The converter writes a custom input as a bare string. An LLM response is written
            // with its snake_case fields, and Status is left out. A fetch result is written with
            // headers, data and status, in that order.
            var json = JObject.Parse(JsonConvert.SerializeObject(executions, converter));
            Assert.Equal("Total", (string)json["input"]);
            Assert.Equal(new[] { "answer", "prompt_tokens", "completion_tokens", "total_cost" }, ((JObject)json["llm"]).Properties().Select(p => p.Name));
            Assert.Equal(new[] { "headers", "data", "status" }, ((JObject)json["fetch"]).Properties().Select(p => p.Name));

            // An object with a "value" field is added here to check that this shape also reads
            // back as a custom input.
            json["object"] = new JObject { ["value"] = "v" };
            // Reading picks the type from the JSON shape. A string or an object with "value"
            // becomes CustomInputAnswer. An object with "answer" becomes SimpleResponse. An object
            // with headers, data and status becomes QuickCommandFetchResponse.
            var back = JsonConvert.DeserializeObject<Dictionary<string, QuickCommandExecution>>(json.ToString(), converter);
            Assert.Equal("Total", Assert.IsType<CustomInputAnswer>(back["input"]).Value);
            Assert.Equal("a", Assert.IsType<SimpleResponse>(back["llm"]).Answer);
            var fetch = Assert.IsType<QuickCommandFetchResponse>(back["fetch"]);
            Assert.Equal((201, "d", "b"), (fetch.Status, fetch.Data, fetch.Headers["X-A"]));
            Assert.Equal("v", Assert.IsType<CustomInputAnswer>(back["object"]).Value);
            // An object whose shape matches none of these fails with JsonSerializationException
            // instead of being dropped.
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<Dictionary<string, QuickCommandExecution>>("{\"x\":{\"other\":1}}", converter));

            // A value already in place is kept, and what follows it is still read.
            var holder = JsonConvert.DeserializeObject<Holder>("{\"Kept\":{\"value\":\"new\"},\"Next\":\"n\"}", converter);
            // Kept keeps "old" even though the JSON gives "new". Next is still read, so the
            // converter must read past the whole object it skips.
            Assert.Equal(("old", "n"), (((CustomInputAnswer)holder.Kept).Value, holder.Next));
        }

        private class Holder
        {
            /// <summary>
            /// The initializer gives the converter an existing value for the check above.
            /// </summary>
            public QuickCommandExecution Kept { get; set; } = new CustomInputAnswer { Value = "old" };
            public string Next { get; set; }
        }

        [Fact]
        public async Task TheFlowKeepsTheIndexOfTheNextInputAndTheAnswersGiven()
        {
            await _ide.EnsureSignedInAsync();
            await NewChatAsync();
            var command = await _ide.Host.InvokeAsync(() => CodeBuddyClient.Instance.GetQuickCommandBySlugAsync("rename-symbol"));
            var flow = QuickCommandFlowController.Instance;

            await _ide.Host.InvokeAsync(() => flow.StartQuickCommandFlowAsync(command));
            Assert.True(await _ide.Host.InvokeAsync(() => flow.IsInFlowAsync()));
            // While an input is still pending, the flow reports that it is active and does not
            // allow the command to continue.
            Assert.False(await _ide.Host.InvokeAsync(() => flow.AllowContinueAsync()));

            await _ide.Host.InvokeAsync(() => flow.RegisterAnswerAsync("Total"));
            var workspace = await ActiveWorkspaceAsync();
            Assert.Equal(1, (int)workspace["quickCommandFlow"]["current"]);
            Assert.Equal("reason", (string)workspace["chat"].Last()["customInput"]["slug"]);

            // Skipping the last input ends the flow, and the skipped "reason" is left out of the
            // inputs object, so only "new-name" stays.
            await _ide.Host.InvokeAsync(() => flow.SkipInputAsync());
            Assert.False(await _ide.Host.InvokeAsync(() => flow.IsInFlowAsync()));
            Assert.True(await _ide.Host.InvokeAsync(() => flow.AllowContinueAsync()));
            var answers = await _ide.Host.InvokeAsync(() => flow.GetInputsObjectAsync());
            Assert.Equal("new-name", answers.Keys.Single());
            Assert.Equal("Total", ((CustomInputAnswer)answers["new-name"]).Value);

            // A command without an input list starts a flow that is already finished.
            await _ide.Host.InvokeAsync(() => flow.StartQuickCommandFlowAsync(new QuickCommand { Slug = "no-inputs", Name = "No inputs" }));
            Assert.False(await _ide.Host.InvokeAsync(() => flow.IsInFlowAsync()));
            Assert.True(await _ide.Host.InvokeAsync(() => flow.AllowContinueAsync()));
            // A new chat leaves the panel on an empty conversation with no flow data from this
            // test.
            await NewChatAsync();
        }

        [Fact]
        public async Task ARunWhoseCommandCannotBeFetchedEndsItsWaitDialog()
        {
            await _ide.EnsureSignedInAsync();
            // The service answers an unknown slug with an empty body, and a path it lacks with 404.
            foreach (var slug in new[] { "no-such-command", "no-such/command" })
            {
                var dialogs = _ide.Host.WaitDialogs.Count;
                await _ide.Host.InvokeAsync(() => QuickCommandsManager.Instance.StartRunCommandAsync(slug, slug, ""));
                var dialog = _ide.Host.WaitDialogs.Skip(dialogs).Single();
                // Both failures must close and dispose the wait dialog, so a failed fetch never
                // leaves it open.
                Assert.True(!dialog.IsOpen && dialog.IsDisposed);
            }
        }

        // ----- helpers -----

        private string OpenCalculator(int startLine, int endLine)
        {
            // A copy of Calculator.cs that is already open is closed first, so the document is
            // reopened from the file. The text returned is then the unedited source the tests
            // compare against.
            if (_ide.Host.OpenDocuments.Any(d => d.EndsWith("Calculator.cs"))) _ide.Host.Close("src/Calculator.cs");
            _ide.Host.OpenDocument("src/Calculator.cs");
            // This overload takes a start and an end line and selects the lines between them.
            _ide.Host.Select(startLine, endLine);
            return _ide.Host.GetDocumentText();
        }

        /// <summary>
        /// GetField finds only public fields, and GetValue(null) reads static ones, so every menu
        /// command class must expose static CommandSet and CommandId fields.
        /// </summary>
        private void InvokeMenu(Type command) => _ide.Host.InvokeCommand(
            (Guid)command.GetField("CommandSet").GetValue(null), (int)command.GetField("CommandId").GetValue(null));

        private async Task<string> NewChatAsync()
        {
            var before = (string)(await _ide.StateAsync())["activeChatId"];
            await _ide.ClickAsync("#new-chat");
            string id = null;
            // The new id must differ from the previous one and not be null, so the wait ends only
            // once the page has switched to the new conversation.
            _ide.WaitUntil(async () => (id = (string)(await _ide.StateAsync())["activeChatId"]) != before && id != null);
            return id;
        }

        private async Task SendAsync(string text)
        {
            await _ide.TypeAsync("#prompt", text);
            await _ide.ClickAsync("#send");
        }

        private async Task<JToken> ActiveWorkspaceAsync()
        {
            var state = await _ide.StateAsync();
            // Returns null when the state has no chats or none matches the active id, so callers
            // index the result with ?. or expect it to exist.
            return state["chats"]?.FirstOrDefault(c => (string)c["conversationId"] == (string)state["activeChatId"]);
        }

        private async Task<JArray> WaitForAnswerAsync(string conversation, string text)
        {
            JToken chat = null;
            _ide.WaitUntil(async () =>
            {
                chat = (await _ide.StateAsync())["chats"].FirstOrDefault(c => (string)c["conversationId"] == conversation);
                // While loading is the boolean true the answer is still streaming, so the
                // predicate returns false. Otherwise, including when loading is missing, it checks
                // that the last entry's content holds the text.
                return chat?["loading"]?.Type != JTokenType.Boolean || !(bool)chat["loading"]
                    ? ((string)chat?["chat"]?.LastOrDefault()?["content"])?.Contains(text) == true
                    : false;
            }, 40000);
            return (JArray)chat["chat"];
        }

        private async Task<(string, WaitDialog)> RunStepsAsync(string slug, Dictionary<string, QuickCommandExecution> results, bool cancelDialog, bool cancelToken)
        {
            // The results dictionary is passed in as CustomInputs, and the run writes each
            // finished step's result into it. That is why callers read results after the call.
            var input = new QuickCommandInput { Slug = slug, Code = "int x = 1;", CustomInputs = results };
            var source = new CancellationTokenSource();
            // A token cancelled before the run lets the cancellation path be tested without any
            // timing.
            if (cancelToken) source.Cancel();
            WaitDialog dialog = null;
            var result = await _ide.Host.InvokeAsync(async () =>
            {
                var factory = ServiceProvider.GlobalProvider.GetService(typeof(SVsThreadedWaitDialogFactory)) as IVsThreadedWaitDialogFactory;
                var twd = ThreadedWaitDialogHelper.CreateInstance(factory);
                // The dialog is created as cancelable (the second-to-last argument), so
                // dialog.Cancel below and the host's cancel have an effect.
                twd.StartWaitDialog("LanviFen AI", "steps", "", null, "", 1, true, true);
                // The host records every dialog it creates, so the one just started is the last in
                // the list.
                dialog = _ide.Host.WaitDialogs.Last();
                if (cancelDialog) dialog.Cancel();
                try { return (await CodeBuddyClient.Instance.RunQuickCommandAsync(input, twd, source.Token)).Result; }
                finally { ThreadedWaitDialogHelper.EndWaitDialog(twd); }
            });
            return (result, dialog);
        }

        private async Task<JArray> AddCommandAsync(string slug, params string[] steps)
        {
            var saved = (JArray)await _ide.DataAsync("quickCommands");
            var changed = (JArray)saved.DeepClone();
            // The command is built from relaxed JSON with single quotes, which JObject.Parse
            // accepts. It needs no selected code and has no custom inputs, and the step strings
            // are joined as they are. A slug holding a quote would break the text.
            changed.Add(JObject.Parse($"{{slug:'{slug}',name:'{slug}',type:'IDE',visibilityLevel:'shared',returnType:'CHAT',useSelectedCode:false,customInputs:[],steps:[{string.Join(",", steps)}]}}"));
            await _ide.PutDataAsync("quickCommands", changed);
            // The list from before the change is returned, so the caller can put it back in its
            // finally block.
            return saved;
        }

    }
}
