/*
 * Drives the chat panel end to end through the shared IDE fixture. Each test opens a fresh chat
 * tab and acts as a user would, by typing into #prompt, clicking buttons or calling the bridge's
 * sendChatMessage. It then reads back the page's view state, the server's stored conversations and
 * the page's telemetry list to check the outcome. Tests that change shared settings, host options
 * or the registered commands restore them in finally blocks, so later tests in the "IDE"
 * collection start from the defaults. The controller tests call BridgeController directly through
 * Host.InvokeAsync, and ViewStateRuleTests checks Merge and Reset without the IDE.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using WellaVik.Clients;
using WellaVik.Commands.Chat;
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.Models;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>Chat (send, stream, stop) and the chat commands, as a person uses them in the page.</summary>
    [Collection("IDE")]
    public class ChatTests
    {
        /// <summary>
        /// xUnit gives every class in the "IDE" collection the same fixture instance and runs them
        /// one at a time, so whatever a test leaves behind carries into the next one: the active
        /// chat, settings, options and telemetry.
        /// </summary>
        private readonly IdeFixture _ide;

        public ChatTests(IdeFixture ide) { _ide = ide; }

        /// <summary>Signs in and opens a new, empty chat tab through the page's button.</summary>
        private async Task<string> NewChatAsync()
        {
            await _ide.EnsureSignedInAsync();
            // The active id from before the click is kept so the wait can tell the new tab apart;
            // without it, an already active chat would end the wait at once.
            var before = (string)(await _ide.StateAsync())["activeChatId"];
            await _ide.ClickAsync("#new-chat");
            string id = null;
            // The lambda assigns id as a side effect, so once the wait ends, id holds the last
            // value read, which is the new tab's conversation id.
            _ide.WaitUntil(async () => (id = (string)(await _ide.StateAsync())["activeChatId"]) != null && id != before);
            return id;
        }

        /// <summary>
        /// First throws when no chat has the id, so a wrong id fails the test here instead of
        /// giving null further on.
        /// </summary>
        private async Task<JToken> ChatAsync(string id) =>
            (await _ide.StateAsync())["chats"].First(c => (string)c["conversationId"] == id);

        private async Task SendFromPageAsync(string text)
        {
            // Typing and clicking run the page's own send path, with its selection handling and
            // telemetry; CommandAsync skips the page and calls the bridge directly.
            await _ide.TypeAsync("#prompt", text);
            await _ide.ClickAsync("#send");
        }

        /// <summary>The chat's last entry once it is an assistant entry and the chat is no longer loading.</summary>
        private async Task<JToken> AnswerAsync(string chatId, int timeoutMs = 20000)
        {
            JToken answer = null;
            _ide.WaitUntil(async () =>
            {
                var chat = await ChatAsync(chatId);
                answer = chat["chat"].LastOrDefault();
                // A chat counts as finished when loading is missing, not a boolean, or false. An
                // assistant entry with empty content, as exists while the first chunk is still on
                // its way, does not end the wait.
                return (chat["loading"]?.Type != JTokenType.Boolean || !(bool)chat["loading"])
                    && answer != null && (string)answer["agent"] == "assistant" && !string.IsNullOrEmpty((string)answer["content"]);
            }, timeoutMs);
            return answer;
        }

        /// <summary>Sends a chat message as the page does and gives the content of the entry it answers with.</summary>
        private async Task<string> CommandAsync(string text)
        {
            // The bridge answers with the entry serialized to a JSON string; only its content is
            // returned.
            var json = (string)await _ide.CallBridgeAsync("sendChatMessage", text);
            return (string)JToken.Parse(json)?["content"];
        }

        private async Task<JArray> ConversationHistoryAsync(string id)
        {
            // Reads what the server recorded for each conversation rather than what the page
            // shows. An unknown id gives null.
            var all = JToken.Parse(await _ide.Http.GetStringAsync(_ide.ServerUrl + "/_data/conversations"));
            return (JArray)all.FirstOrDefault(c => (string)c["id"] == id)?["history"];
        }

        private string OpenTempDocument(string text)
        {
            // Each document gets a random name in the solution folder's parent directory, so tests
            // never clash over a path.
            var path = Path.Combine(Path.GetDirectoryName(_ide.SolutionFolder), "chat-" + Guid.NewGuid().ToString("N") + ".cs");
            File.WriteAllText(path, text);
            _ide.Host.OpenDocument(path);
            return path;
        }

        /// <summary>
        /// The page collects telemetry in window.telemetryEvents; tests clear it with length = 0
        /// and then count one event name.
        /// </summary>
        private async Task<JToken[]> TelemetryAsync(string name) =>
            (await _ide.EvalAsync("window.telemetryEvents")).Where(e => (string)e["name"] == name).ToArray();

        [Fact]
        public async Task APromptWithSelectedCodeEchoesTheCodeAndStreamsTheAnswerInOrder()
        {
            var chatId = await NewChatAsync();
            // Clearing first lets Assert.Single below count only this prompt's send event.
            await _ide.EvalAsync("window.telemetryEvents.length = 0");
            OpenTempDocument("class A\n{\n    int Twice(int x) => x * 2;\n    int Half(int x) => x / 2;\n}\n");
            _ide.Host.Select(3, 4);
            // The selection is read back from the host rather than written out, so the check does
            // not depend on how the host ends a selected line.
            var code = _ide.Host.SelectedText;

            await SendFromPageAsync("What do these do?");
            var answer = await AnswerAsync(chatId);

            var entries = (await ChatAsync(chatId))["chat"].ToArray();
            // A selection adds a system entry between the prompt and the answer, holding the code
            // in a fenced block, as the StartsWith check shows.
            Assert.Equal(new[] { "user", "system", "assistant" }, entries.Select(e => (string)e["agent"]));
            Assert.Contains(code, (string)entries[1]["content"]);
            Assert.StartsWith("```", (string)entries[1]["content"]);
            Assert.Contains("The code has 2 lines.", (string)answer["content"]);
            // The answer the server streamed, chunk after chunk, is the text the page holds, in the same order.
            var history = await ConversationHistoryAsync(chatId);
            // The server receives the prompt and the code joined by one newline as a single
            // message, even though the page shows them as two entries.
            Assert.Equal("What do these do?\n" + code, (string)history[0]["message"]);
            Assert.Equal((string)history[1]["message"], (string)answer["content"]);
            // No .typing marker may remain on the finished answer, so the page has drawn the end
            // of the stream and not only stored it.
            Assert.Equal(0, (int)await _ide.EvalAsync($"document.querySelectorAll('.msg[data-id=\"{answer["id"]}\"] .typing').length"));
            var sent = Assert.Single(await TelemetryAsync("send_chat_message"));
            Assert.False((bool)sent["context"]["isCommand"]);
            // The length counts only the typed prompt, 17 characters, not the code sent with it.
            Assert.Equal("What do these do?".Length, (int)sent["context"]["length"]);
        }

        [Fact]
        public async Task APromptWithoutSelectionSendsOnlyThePromptWithTheConversationContext()
        {
            var chatId = await NewChatAsync();
            OpenTempDocument("int x = 1;\n");
            _ide.Host.Select(1, 1, 1, 1);
            // The stack is set through the command path so that the answer can name it; the
            // finally block unsets it for later tests.
            Assert.Contains("All set!", await CommandAsync("/set stack stack-web"));
            try
            {
                await SendFromPageAsync("Hello there");
                var answer = await AnswerAsync(chatId);

                // With no code there is no system entry, only the user's prompt and the answer.
                Assert.Equal(new[] { "user", "assistant" }, (await ChatAsync(chatId))["chat"].Select(e => (string)e["agent"]));
                Assert.Contains("No code was sent.", (string)answer["content"]);
                Assert.Contains("AI stack: stack-web.", (string)answer["content"]);
                Assert.Equal("Hello there", (string)(await ConversationHistoryAsync(chatId))[0]["message"]);
            }
            finally
            {
                await CommandAsync("/unset stack");
            }
        }

        [Fact]
        public async Task StopEndsTheStreamCancelsTheRequestAndFreesTheChat()
        {
            var chatId = await NewChatAsync();
            var url = _ide.ServerUrl + "/_data/settings";
            // The settings are read first and a deep copy is changed, so the untouched original
            // can be written back in finally.
            var settings = JObject.Parse(await _ide.Http.GetStringAsync(url));
            var slow = (JObject)settings.DeepClone();
            // 1500 ms between chunks keeps the stream running long enough to press Stop after the
            // first chunk.
            slow["streamChunkDelayMs"] = 1500;
            await _ide.Http.PutAsync(url, new StringContent(slow.ToString(), Encoding.UTF8, "application/json"));
            try
            {
                await _ide.EvalAsync("window.telemetryEvents.length = 0");
                OpenTempDocument("\n");
                _ide.Host.Select(1, 1, 1, 1);
                await SendFromPageAsync("Take your time");
                // Waits for the first chunk: the last entry is the assistant's and has some
                // content.
                _ide.WaitUntil(async () => (string)(await ChatAsync(chatId))["chat"].Last()["agent"] == "assistant"
                    && ((string)(await ChatAsync(chatId))["chat"].Last()["content"]).Length > 0);
                Assert.True((bool)(await ChatAsync(chatId))["loading"]);
                // While the chat loads, the send button stays disabled.
                Assert.True((bool)await _ide.EvalAsync("document.getElementById('send').disabled"));

                await _ide.ClickAsync("#stop");
                _ide.WaitUntil(async () => !(bool)(await ChatAsync(chatId))["loading"]);
                var stopped = (string)(await ChatAsync(chatId))["chat"].Last()["content"];
                // 3500 ms covers more than two chunk delays of 1500 ms, so a chunk still arriving
                // after Stop would have changed the content by now.
                await Task.Delay(3500);

                Assert.Equal(stopped, (string)(await ChatAsync(chatId))["chat"].Last()["content"]);
                Assert.DoesNotContain("```", stopped);
                // Exactly one stop_stream event, so a single click records a single stop.
                Assert.Single(await TelemetryAsync("stop_stream"));
                Assert.False((bool)await _ide.EvalAsync("document.getElementById('send').disabled"));
            }
            finally
            {
                // Restores the saved settings even when an assertion failed, so later tests stream
                // with the original delay.
                await _ide.Http.PutAsync(url, new StringContent(settings.ToString(), Encoding.UTF8, "application/json"));
            }
            // The chat is free again: a new prompt streams to its end.
            await SendFromPageAsync("Again");
            Assert.Contains("You asked: Again", (string)(await AnswerAsync(chatId))["content"]);
        }

        [Fact]
        public async Task AFailedStreamLeavesTheChatFreeForTheNextPrompt()
        {
            var chatId = await NewChatAsync();
            await _ide.EvalAsync("window.telemetryEvents.length = 0");
            OpenTempDocument("\n");
            _ide.Host.Select(1, 1, 1, 1);
            // The AI API is out of reach (nothing listens on port 9), as in a network failure.
            _ide.Host.SetOptions<LanviFenAIGeneral>(o => o.CodebuddyUrl = "http://127.0.0.1:9/api");
            // The client is initialised again after the option change, so that it uses the new
            // URL; the finally block restores the options and initialises it once more.
            _ide.Host.Run(() => CodeBuddyClient.Initialize(_ide.Controller));
            try
            {
                await SendFromPageAsync("Are you there?");
                // Both conditions are needed: the failed_send_chat event alone would not show that
                // loading went back to false and the chat was freed.
                _ide.WaitUntil(async () => (await TelemetryAsync("failed_send_chat")).Length == 1 && !(bool)(await ChatAsync(chatId))["loading"]);
            }
            finally
            {
                _ide.Host.SetOptions<LanviFenAIGeneral>(_ide.PointAtServices);
                _ide.Host.Run(() => CodeBuddyClient.Initialize(_ide.Controller));
            }
            await SendFromPageAsync("Again");
            Assert.Contains("You asked: Again", (string)(await AnswerAsync(chatId))["content"]);
        }

        [Fact]
        public async Task SetWorkspaceListsItsStacksAndPickingOneSetsTheStack()
        {
            var chatId = await NewChatAsync();
            // The conversation id from before is kept so the test can show that setting a
            // workspace switches to another conversation.
            var conversation = await CommandAsync("/get conversation");
            try
            {
                await SendFromPageAsync("/set workspace ws-platform");
                JToken select = null;
                // Setting a workspace that has stacks answers with a select entry whose option
                // values are /set stack commands.
                _ide.WaitUntil(async () => (select = (await ChatAsync(chatId))["chat"].Last())["type"]?.ToString() == "select");
                // Sorted because the test does not rely on the order of the options.
                Assert.Equal(new[] { "/set stack stack-dotnet", "/set stack stack-web" }, select["options"].Select(o => (string)o["value"]).OrderBy(v => v));
                Assert.NotEqual(conversation, await CommandAsync("/get conversation"));
                Assert.Equal("The current workspace is ws-platform", await CommandAsync("/get workspace"));

                // The option is found by its index in the select's options, which the page puts in
                // data-i. Clicking it sends its value, so the chat answers "All set!" and the
                // stack changes.
                await _ide.ClickAsync($".msg[data-id=\"{select["id"]}\"] .option[data-i=\"{select["options"].ToList().FindIndex(o => (string)o["value"] == "/set stack stack-web")}\"]");
                _ide.WaitUntil(async () => ((string)(await ChatAsync(chatId))["chat"].Last()["content"]).StartsWith("All set!"));
                Assert.Equal("The current stack is stack-web", await CommandAsync("/get stack"));

                Assert.Equal("You're not using any stack now.", await CommandAsync("/unset stack"));
                // After unset, /get stack gives the sentence with an empty name, trailing space
                // included.
                Assert.Equal("The current stack is ", await CommandAsync("/get stack"));
                // A workspace without stacks is set at once.
                Assert.StartsWith("All set!", await CommandAsync("/set workspace ws-none"));
            }
            finally
            {
                // Unsetting in finally leaves later tests without a workspace, which the last
                // assertion confirms.
                await CommandAsync("/unset workspace");
            }
            Assert.Equal("The current workspace is ", await CommandAsync("/get workspace"));
        }

        [Fact]
        public async Task ASecondAllSetInOneChatIsShown()
        {
            var chatId = await NewChatAsync();
            // Entries without content, such as select entries, give null, and "== true" leaves
            // them out of the count.
            async Task<int> AllSetShownAsync() => (await ChatAsync(chatId))["chat"].Count(e => ((string)e["content"])?.StartsWith("All set!") == true);
            try
            {
                await SendFromPageAsync("/set stack stack-web");
                _ide.WaitUntil(async () => await AllSetShownAsync() == 1);
                // Message.AllSet is one shared entry, so the second answer has the same id.
                await SendFromPageAsync("/set stack stack-dotnet");
                // The count must reach 2: an entry that repeats an id already in the chat must
                // still be added and shown.
                _ide.WaitUntil(async () => await AllSetShownAsync() == 2);
            }
            finally
            {
                await CommandAsync("/unset stack");
            }
        }

        [Fact]
        public async Task HelpListsEveryCommandWithItsOptionsAndOnlyVisibleOnesAreOffered()
        {
            await _ide.EnsureSignedInAsync();
            var help = await CommandAsync("/help");

            // Every registered key must appear as a "- key" line, so any command registered later
            // is checked too, with no change to this test.
            foreach (var key in ChatCommands.Commands.Keys) Assert.Contains("- " + key, help);
            Assert.Contains("- set {entity} {value}: Sets the property with a value", help);
            Assert.Contains("  - entity: valid options are: workspace, stack, conversation.", help);
            Assert.Contains("- logout: Ends the current session.", help);

            // getCommands gives what the page offers for completion; help and the set commands are
            // left out of it while logout stays.
            var offered = JArray.Parse((string)await _ide.CallBridgeAsync("getCommands")).Select(c => (string)c["command"]).ToList();
            Assert.Contains("logout", offered);
            Assert.DoesNotContain("help", offered);
            Assert.DoesNotContain(offered, c => c.StartsWith("set"));
        }

        [Theory]
        [InlineData("/help now", "Invalid command. Expected format for \"help\" is: /help")]
        [InlineData("/logout x", "Invalid command. Expected format for \"logout\" is: /logout")]
        [InlineData("/get", "Invalid command. Expected format for \"get\" is: /get entity")]
        [InlineData("/set workspace", "Invalid command. Expected format for \"set\" is: /set entity value")]
        [InlineData("/set  foo   bar", "Invalid command. Expected the 1st argument (entity) to be one of: workspace, stack.")]
        [InlineData("/nope", "/nope is not a valid command. Type /help to get a list of all commands available.")]
        [InlineData("/tryopt a b c d", "Invalid command. Expected format for \"tryopt\" is: /tryopt first mode? extra?")]
        [InlineData("/tryopt a nope", "Invalid command. Expected the 2nd argument (mode) to be one of: fast, slow.")]
        [InlineData("/tryopt   a  ", "ran with a")]
        [InlineData("/tryopt a slow x", "ran with a,slow,x")]
        public async Task CommandArgumentsAreParsedAndCheckedAgainstTheCommandsParameters(string text, string expected)
        {
            await _ide.EnsureSignedInAsync();
            // ChatCommands.Commands is static and the help test lists every key in it, so the
            // temporary command is removed in finally.
            ChatCommands.Commands["tryopt"] = new TryCommand();
            try
            {
                Assert.Equal(expected, await CommandAsync(text));
            }
            finally
            {
                ChatCommands.Commands.Remove("tryopt");
            }
        }

        /// <summary>A command with a restricted second parameter and two optional ones.</summary>
        private class TryCommand : ChatCommand
        {
            /// <summary>
            /// 2 makes the last two parameters optional, as the format "first mode? extra?" shows,
            /// so one to three arguments are accepted. The list restricts mode to fast or slow.
            /// </summary>
            public TryCommand() : base("Tries parameters", 2, new List<ChatCommandParameter>
            {
                new ChatCommandParameter("first"), new ChatCommandParameter("mode", new List<string> { "fast", "slow" }), new ChatCommandParameter("extra"),
            }, hidden: true) { }

            /// <summary>
            /// Echoes the arguments it received, in order, so each case can check how the text was
            /// split.
            /// </summary>
            public override Task<ChatEntry> Run(BridgeController bridge, List<string> args) =>
                Task.FromResult(ChatEntry.CreateTextEntry("ran with " + string.Join(",", args)));
        }

        [Fact]
        public async Task AnUnknownCommandThatIsAQuickCommandsSlugStartsItsInputFlow()
        {
            var chatId = await NewChatAsync();
            // A quick command's slug that is not a chat command answers with JSON null instead of
            // an entry and opens a new tab that holds the flow.
            Assert.Equal(JTokenType.Null, JToken.Parse((string)await _ide.CallBridgeAsync("sendChatMessage", "/rename-symbol")).Type);

            var state = await _ide.StateAsync();
            var flowId = (string)state["activeChatId"];
            var flowChat = await ChatAsync(flowId);
            // The flow runs in its own tab, not in the chat that sent the slug.
            Assert.NotEqual(chatId, flowId);
            Assert.Equal("rename-symbol", (string)flowChat["quickCommandFlow"]["commandSlug"]);
            Assert.Equal("What should the new name be?", (string)flowChat["chat"].Last()["customInput"]["question"]);
            // The flow's tab is closed again, so that later prompts are not taken as its answers.
            await _ide.EvalAsync($"viewState.set({{ chats: viewState.get().chats.filter(c => c.conversationId !== '{flowId}'), activeChatId: '{chatId}' }})");
        }

        [Fact]
        public async Task SkipOutsideAnInputFlowIsRefused()
        {
            await NewChatAsync();
            // The bridge's failure reaches the test as an InvalidOperationException that carries
            // the controller's message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _ide.CallBridgeAsync("sendChatMessage", "/skip"));
            Assert.Contains("There is no quick command flow in the state.", error.Message);
        }

        [Fact]
        public async Task AUserMessageIsRefusedWhileTheChatIsBusyAndNotRepeated()
        {
            var chatId = await NewChatAsync();
            var controller = _ide.Controller;
            // Seeds the chat with one user entry that ends in a space, so the next message equals
            // it only when spaces are ignored.
            await _ide.EvalAsync($"viewState.set({{ chats: viewState.get().chats.map(c => c.conversationId === '{chatId}' ? Object.assign(c, {{ chat: [{{ id: 'u1', type: 'md', agent: 'user', content: 'Explain this ' }}] }}) : c) }})");

            // Content equal to the last entry, but for spaces, counts as already there: the chat only turns busy.
            var same = await _ide.Host.InvokeAsync(() => controller.SendUserChatMessageAsync("Explain this"));
            // Nothing is appended: the returned history holds only the seeded entry.
            Assert.Single(same);
            Assert.True((bool)(await ChatAsync(chatId))["loading"]);

            // Any other message while loading is true is refused with this exact text.
            var busy = await Assert.ThrowsAsync<Exception>(() => _ide.Host.InvokeAsync(() => controller.SendUserChatMessageAsync("Something else")));
            Assert.Equal("The chat is currently busy. Please, try again later.", busy.Message);

            // Content that only starts with the last entry is a new message.
            var sent = await _ide.Host.InvokeAsync(() => controller.SendUserChatMessageAsync("Explain this code", ignoreLoading: true));
            Assert.Equal(new[] { "Explain this ", "Explain this code" }, (await ChatAsync(chatId))["chat"].Select(e => (string)e["content"]));
            Assert.Equal(2, sent.Count);
            // Loading is set back to false so that the chat is free afterwards.
            await _ide.Host.InvokeAsync(() => controller.SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = false }));
            Assert.False((bool)(await ChatAsync(chatId))["loading"]);
        }

        [Fact]
        public async Task AChatWorkspaceIsWrittenToTheCachedConversationElseToTheActiveOne()
        {
            var other = await NewChatAsync();
            var active = await NewChatAsync();
            var controller = _ide.Controller;
            var entry = ChatEntry.CreateMarkdownEntry("from the editor", AgentType.User);

            // A known id gets the workspace even though another tab is active.
            await _ide.Host.InvokeAsync(() => controller.SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = false, Chat = new List<ChatEntry> { entry } }, other));
            // An unknown id writes nothing anywhere, as the active chat's empty list shows next.
            await _ide.Host.InvokeAsync(() => controller.SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = false, Chat = new List<ChatEntry> { entry } }, "no-such-chat"));

            Assert.Equal(entry.Id, (string)(await ChatAsync(other))["chat"].Single()["id"]);
            Assert.Empty((await ChatAsync(active))["chat"]);
            // With no id, the workspace goes to the active chat.
            await _ide.Host.InvokeAsync(() => controller.SetActiveChatWorkspaceAsync(new ChatWorkspace { Loading = false, Chat = new List<ChatEntry> { entry } }));
            Assert.Equal(entry.Id, (string)(await ChatAsync(active))["chat"].Single()["id"]);
        }

        [Fact]
        public async Task AUserMessageWithNoChatListYetStartsAHistoryAndStoresNothing()
        {
            State.ViewState written = null;
            // The writer records what it is given and the reader returns a state with an active
            // chat but no chat list. The other dependencies are null.
            var controller = new BridgeController(s => Task.FromResult(written = s), () => Task.FromResult(new State.ViewState { ActiveChatId = "c1" }),
                null, null, null, null, null, null, null);

            // With no chat list, the message comes back as a one-entry history and the state is
            // never written, so written stays null.
            var chat = await controller.SendUserChatMessageAsync("Hello");

            Assert.Equal("Hello", chat.Single().Content);
            Assert.Null(written);
        }
    }

    /// <summary>How a partial view state combines with another, and what a reload of the view clears.</summary>
    public class ViewStateRuleTests
    {
        [Fact]
        public void MergeTakesTheOthersSetValuesAndKeepsTheRest()
        {
            var chats = new List<ChatWorkspace> { new ChatWorkspace { ConversationId = "c1" } };
            var current = new State.ViewState { Status = ViewStatus.Authenticated, UserName = "Ana", ActiveChatId = "c1", Chats = chats };
            // Properties left unset in the argument keep their current values, and set ones
            // replace them.
            var merged = current.Merge(new State.ViewState { UserName = "Ana Souza", SideBarOpen = true });

            Assert.Equal(ViewStatus.Authenticated, merged.Status);
            Assert.Equal("Ana Souza", merged.UserName);
            Assert.True(merged.SideBarOpen);
            Assert.Equal("c1", merged.ActiveChatId);
            // The chat list is carried over by reference, not copied.
            Assert.Same(chats, merged.Chats);
            // Merge builds a new state and leaves the current one unchanged.
            Assert.Equal("Ana", current.UserName);
        }

        [Fact]
        public void ResetClearsWhatAReloadMustNotKeep()
        {
            // Reset keeps Status, ActiveChatId and the user name, clears the error and pending
            // prompt, closes the sidebar and menu, and gives Workspaces and StackList non-null
            // values.
            var state = new State.ViewState
            {
                Status = ViewStatus.Authenticated, AuthError = "x", SideBarOpen = true, PendingPrompt = "p",
                ContextMenu = ContextMenuType.Stack, ActiveChatId = "c1", UserName = "Ana",
            }.Reset();

            Assert.Equal(ViewStatus.Authenticated, state.Status);
            Assert.Null(state.AuthError);
            Assert.Null(state.PendingPrompt);
            Assert.False(state.SideBarOpen);
            Assert.Equal(ContextMenuType.Closed, state.ContextMenu);
            Assert.Equal("c1", state.ActiveChatId);
            Assert.NotNull(state.Workspaces);
            Assert.NotNull(state.StackList);
        }
    }
}
