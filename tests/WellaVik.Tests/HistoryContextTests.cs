/*
 * Drives the running IDE through the shared fixture to check the chat side panel and its bridge:
 * conversation history held in the server data, context choices that travel with the next chat
 * request, how SetWorkspaceAsync converts values, feedback, analytics events queued while signed
 * out, and feature flags. Each test acts on the page (EvalAsync, ClickAsync, TypeAsync), on the
 * bridge (CallBridgeAsync) or on host state on the host thread (Host.InvokeAsync). It then polls
 * with WaitUntil until the effect shows in the page, in ProjectState or GlobalState, or in what
 * the server received. All tests in the "IDE" collection share one signed-in IDE, so a test that
 * changes workspace values, flags or the indexing mode puts them back in a finally block.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.State;
using WellaVik.Utils;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>History, context choices, feedback, analytics and feature flags.</summary>
    [Collection("IDE")]
    public class HistoryContextTests
    {
        /// <summary>
        /// The collection fixture, which xUnit hands to every test class in the "IDE" collection,
        /// so state left here is seen by the next test.
        /// </summary>
        private readonly IdeFixture _ide;

        public HistoryContextTests(IdeFixture ide) { _ide = ide; }

        /// <summary>
        /// Bridge list methods return JSON text, so the result is cast to string and parsed; a
        /// result that is not a JSON array makes JArray.Parse throw.
        /// </summary>
        private async Task<JArray> CallListAsync(string method, params object[] args) => JArray.Parse((string)await _ide.CallBridgeAsync(method, args));

        /// <summary>
        /// JsonString quotes the selector so quotes inside it cannot break the script, and `!!`
        /// turns the element or null into a boolean so the cast to bool holds.
        /// </summary>
        private async Task<bool> PageHasAsync(string selector) => (bool)await _ide.EvalAsync($"!!document.querySelector({IdeFixture.JsonString(selector)})");

        /// <summary>
        /// A missing element falls back to an empty object and then to '', so callers get ""
        /// instead of a script error while they poll.
        /// </summary>
        private Task<JToken> TextAsync(string selector) => _ide.EvalAsync($"(document.querySelector({IdeFixture.JsonString(selector)}) || {{}}).textContent || ''");

        /// <summary>Opens the side panel with its lists loaded afresh (the page loads them once per sign-in).</summary>
        private async Task OpenSidePanelAsync()
        {
            await _ide.EnsureSignedInAsync();
            // Going through 'unauthenticated' and back makes the page treat this as a new sign-in,
            // which makes it load its lists again; sideBarOpen false makes the click below open
            // the panel rather than close it.
            await _ide.EvalAsync("viewState.set({ status: 'unauthenticated' }); viewState.set({ status: 'authenticated', sideBarOpen: false })");
            await _ide.ClickAsync("#toggle-side");
        }

        /// <summary>
        /// Setting value alone fires no event, so a bubbling change event is dispatched to run the
        /// page's handlers as a user's choice would; the script throws in the page if nothing
        /// matches the selector.
        /// </summary>
        private async Task ChooseAsync(string selector, string value) =>
            await _ide.EvalAsync($"(() => {{ const e = document.querySelector({IdeFixture.JsonString(selector)}); e.value = {IdeFixture.JsonString(value)}; e.dispatchEvent(new Event('change', {{ bubbles: true }})); }})()");

        /// <summary>
        /// Builds a conversation in the shape the server data keeps, with one USER and one AI
        /// message made from the title; for "Seeded A" they are "What is Seeded A?" and "Seeded A
        /// is a seeded answer.", which the open step expects in that order.
        /// </summary>
        private static JToken Conversation(string id, string title) => JToken.FromObject(new
        {
            id, owner = "ana@acme.test", title, updatedAt = DateTime.UtcNow.ToString("o"),
            history = new[] { new { type = "USER", message = "What is " + title + "?" }, new { type = "AI", message = title + " is a seeded answer." } },
        });

        [Fact]
        public async Task SidePanelListsOpensRenamesDownloadsAndDeletesHistory()
        {
            // Fresh ULIDs keep the selectors from matching conversations seeded by earlier runs.
            string a = ULID.New(), b = ULID.New();
            var conversations = (JArray)await _ide.DataAsync("conversations");
            conversations.Add(Conversation(a, "Seeded A"));
            conversations.Add(Conversation(b, "Seeded B"));
            // The data is written before the panel opens, so the fresh load in OpenSidePanelAsync
            // includes both items.
            await _ide.PutDataAsync("conversations", conversations);
            await OpenSidePanelAsync();
            string item(string id) => $".history-item[data-id=\"{id}\"]";
            _ide.WaitUntil(async () => await PageHasAsync(item(a)) && await PageHasAsync(item(b)));

            await _ide.ClickAsync(item(a) + " .history-open");
            // Opening an item makes it the active chat and loads its messages into the chats
            // state, whose contents are compared in order below.
            _ide.WaitUntil(async () => (string)(await _ide.StateAsync())["activeChatId"] == a);
            var opened = (await _ide.StateAsync())["chats"].First(c => (string)c["conversationId"] == a)["chat"];
            Assert.Equal(new[] { "What is Seeded A?", "Seeded A is a seeded answer." }, opened.Select(e => (string)e["content"]));

            await _ide.ClickAsync(item(b) + " .history-rename");
            await _ide.TypeAsync(item(b) + " .history-title", "Renamed B");
            await _ide.ClickAsync(item(b) + " .history-save");
            _ide.WaitUntil(async () => (string)await TextAsync(item(b) + " .history-open") == "Renamed B");
            // The rename must reach both the page text and the title kept in the server data.
            Assert.Equal("Renamed B", (string)((JArray)await _ide.DataAsync("conversations")).Single(c => (string)c["id"] == b)["title"]);

            await _ide.ClickAsync(item(b) + " .history-download");
            // The download is observed only through the notice, which must name the file
            // conversation-{id}.json.
            _ide.WaitUntil(async () => ((string)await TextAsync("#notice")).Contains($"conversation-{b}.json"));

            await _ide.ClickAsync(item(a) + " .history-delete");
            _ide.WaitUntil(async () => !await PageHasAsync(item(a)));
            Assert.DoesNotContain((JArray)await _ide.DataAsync("conversations"), c => (string)c["id"] == a);
        }

        [Fact]
        public async Task SidePanelChoicesGoWithTheNextChatRequest()
        {
            await OpenSidePanelAsync();
            // Waits until all four lists have loaded, because each choice below needs its option
            // to exist first.
            _ide.WaitUntil(async () => await PageHasAsync("#workspace-select option[value='ws-mobile']") && await PageHasAsync("#stack-select option[value='stack-dotnet']")
                && await PageHasAsync(".ks-check[value='style-guide']") && await PageHasAsync("#agent-select option[value='agent-reviewer']"));
            // stack-web is missing from the panel's stack list; the theory below gets it only when
            // asking with the "shared" visibility.
            Assert.False(await PageHasAsync("#stack-select option[value='stack-web']"));
            try
            {
                await ChooseAsync("#workspace-select", "ws-platform");
                // Choosing ws-platform loads its details, which must name the style guide before
                // the other choices are made.
                _ide.WaitUntil(async () => ((string)await TextAsync("#workspace-detail")).Contains("C# Style Guide"));
                await ChooseAsync("#stack-select", "stack-dotnet");
                await ChooseAsync("#agent-select", "agent-reviewer");
                await _ide.EvalAsync("document.querySelector(\".ks-check[value='style-guide']\").click()");
                await _ide.TypeAsync("#ks-doc-id", "doc-naming");
                await _ide.ClickAsync("#ks-doc-open");
                _ide.WaitUntil(async () => ((string)await TextAsync("#doc-body")).Contains("PascalCase"));
                // The choices are stored in ProjectState on the host; all three are awaited before
                // sending so the request carries them, and `?.Contains(...) == true` treats a null
                // source list as not yet stored.
                _ide.WaitUntil(async () => await _ide.Host.InvokeAsync(() => ProjectState.Instance.GetAgentIdAsync()) == "agent-reviewer"
                    && await _ide.Host.InvokeAsync(() => ProjectState.Instance.GetStackIdAsync()) == "stack-dotnet"
                    && (await _ide.Host.InvokeAsync(() => ProjectState.Instance.GetKnowledgeSourcesAsync()))?.Contains("style-guide") == true);

                await _ide.TypeAsync("#prompt", "Which context is chosen?");
                await _ide.ClickAsync("#send");
                string answer = null;
                // Polls the active chat for the last message that echoes the prompt and waits
                // until it holds a code fence before checking the context lines in it.
                _ide.WaitUntil(async () =>
                {
                    var state = await _ide.StateAsync();
                    // `?? ""` keeps the Contains below from throwing while no matching message
                    // exists yet.
                    answer = state["chats"].First(c => (string)c["conversationId"] == (string)state["activeChatId"])["chat"]
                        .Select(e => (string)e["content"]).LastOrDefault(t => t.StartsWith("You asked: Which context is chosen?")) ?? "";
                    return answer.Contains("```");
                });
                Assert.Contains("AI stack: stack-dotnet.\nAgent: agent-reviewer.\nWorkspace: ws-platform.\nKnowledge sources: style-guide.", answer);
            }
            finally
            {
                // Clears the four workspace keys even when the test fails, so later tests in the
                // shared IDE start with no chosen context.
                await _ide.Host.InvokeAsync(async () =>
                {
                    foreach (var key in new[] { "workspaceId", "stackId", "agentId", "knowledgeSources" }) await _ide.Controller.Chat.SetWorkspaceAsync(key, null);
                });
            }
        }

        /// <summary>
        /// Each list is rendered as comma-joined ids, with ":visibilityLevel" added where an entry
        /// has one. For example, "bogus" falls back to the account list and gives
        /// agent-reviewer:account, "public" gives agent-general:BUILT_IN, and an empty visibility
        /// for knowledge sources gives style-guide.
        /// </summary>
        [Theory]
        [InlineData("getAiStacks", "shared", "stack-web")]
        [InlineData("getAiStacks", "everyone", "stack-dotnet")]
        [InlineData("getKnowledgeSources", "shared", "api-docs")]
        [InlineData("getKnowledgeSources", "", "style-guide")]
        [InlineData("listAgents", "SHARED", "agent-sql:shared")]
        [InlineData("listAgents", "bogus", "agent-reviewer:account")]
        [InlineData("listAgents", "public", "agent-general:BUILT_IN")]
        public async Task ContextListsByVisibilityFallBackToAccountAndPublicAgentsAreBuiltIn(string method, string visibility, string expected)
        {
            await _ide.EnsureSignedInAsync();
            // listAgents takes a second boolean argument, which is true only for the "public"
            // visibility.
            var list = method == "listAgents" ? await CallListAsync(method, visibility, visibility == "public") : await CallListAsync(method, visibility);
            // An entry with both id and visibilityLevel renders as "id:level"; any other renders
            // as its id, or its slug when it has no id.
            Assert.Equal(expected, string.Join(",", list.Select(o => o["id"] != null && o["visibilityLevel"] != null ? o["id"] + ":" + o["visibilityLevel"] : (string)(o["id"] ?? o["slug"]))));
        }

        /// <summary>
        /// agentBuiltIn accepts true or the string "True" but not "yes". knowledgeSources drops
        /// nulls, becomes empty when any item is not a string, and becomes [] for null. An unknown
        /// key such as "color" stores nothing, so its expected JSON is "null".
        /// </summary>
        [Theory]
        [InlineData("agentBuiltIn", "true", "true")]
        [InlineData("agentBuiltIn", "\"True\"", "true")]
        [InlineData("agentBuiltIn", "\"yes\"", "false")]
        [InlineData("knowledgeSources", "[\"style-guide\",null,\"api-docs\"]", "[\"style-guide\",\"api-docs\"]")]
        [InlineData("knowledgeSources", "[\"style-guide\",1]", "[]")]
        [InlineData("knowledgeSources", "null", "[]")]
        [InlineData("color", "\"red\"", "null")]
        public async Task SetWorkspaceConvertsItsValues(string key, string value, string expected)
        {
            await _ide.EnsureSignedInAsync();
            // Empties the page's recorded telemetry so the event found below comes from this call
            // and not from an earlier one.
            await _ide.EvalAsync("window.telemetryEvents = []");
            // As the bridge hands them on: a plain value, or a page's array as an object[].
            object given = JToken.Parse(value) is JValue v ? v.Value : JToken.Parse(value).Select(t => ((JValue)t).Value).ToArray();
            try
            {
                await _ide.Host.InvokeAsync(() => _ide.Controller.Chat.SetWorkspaceAsync(key, given));
                // Only agentBuiltIn and knowledgeSources are read back from ProjectState; any
                // other key leaves stored null, which serializes to "null".
                object stored = key == "agentBuiltIn" ? await _ide.Host.InvokeAsync(() => ProjectState.Instance.GetAgentBuiltInAsync())
                    : key == "knowledgeSources" ? await _ide.Host.InvokeAsync(() => ProjectState.Instance.GetKnowledgeSourcesAsync()) : (object)null;
                Assert.Equal(expected, JsonConvert.SerializeObject(stored));
                JToken sent = null;
                _ide.WaitUntil(async () => (sent = ((JArray)await _ide.EvalAsync("window.telemetryEvents"))
                    .FirstOrDefault(e => (string)e["name"] == "set_workspace" && e["context"] is JObject c && c.ContainsKey(key))) != null);
                // The telemetry context must carry the same converted value as the store, compared
                // as compact JSON.
                Assert.Equal(expected, sent["context"][key].ToString(Formatting.None));
            }
            finally
            {
                // Puts both stored keys back to their defaults for the tests that follow.
                await _ide.Host.InvokeAsync(async () => { await _ide.Controller.Chat.SetWorkspaceAsync("agentBuiltIn", false); await _ide.Controller.Chat.SetWorkspaceAsync("knowledgeSources", null); });
            }
        }

        /// <summary>
        /// LIKE without reasons sends []; DISLIKE reasons are normalised, so "Wrong Answer" becomes
        /// wrong_answer and the unknown "bogus" becomes others.
        /// </summary>
        [Theory]
        [InlineData("LIKE", null, "[]")]
        [InlineData("DISLIKE", "knowledge_source,Wrong Answer,bogus", "[\"knowledge_source\",\"wrong_answer\",\"others\"]")]
        public async Task FeedbackReachesTheServerAndIsKeptLocally(string option, string reasons, string sentReasons)
        {
            await _ide.EnsureSignedInAsync();
            // A unique message id picks this test's event out of everything the server has
            // received.
            var id = "msg-" + Guid.NewGuid().ToString("N");
            // Reasons go over as a string array, and the comment is sent only when reasons are
            // given.
            await _ide.CallBridgeAsync("sendUserFeedBack", id, option, reasons?.Split(','), reasons == null ? null : "Missed the point");

            JToken received = null;
            _ide.WaitUntil(async () => (received = (await _ide.ReceivedAsync("events")).FirstOrDefault(e => (string)e.SelectToken("event.data.messageId") == id)) != null);
            Assert.Equal("user_feedback_provided", (string)received["event"]["type"]);
            Assert.Equal(option, (string)received["event"]["data"]["feedback"]);
            Assert.Equal(sentReasons, received["event"]["data"]["reasons"].ToString(Formatting.None));
            // The option is also kept locally and can be read back by message id over the bridge.
            Assert.Equal(option, (string)await _ide.CallBridgeAsync("getLocalUserFeedback", id));
            // Kept in the settings store's file, which the next start of the IDE reads.
            Assert.Contains(id, JObject.Parse(File.ReadAllText(_ide.Host.SettingsFile))["WellaVik.GlobalState"]["MessagesFeedback"]["value"].ToString());
        }

        [Fact]
        public async Task AnalyticsEventsWaitForSignInAndAreSentInOrder()
        {
            // While signed out, events are held in AnalyticsEventQueue instead of being sent.
            await _ide.CallBridgeAsync("logout");
            var ids = Enumerable.Range(0, 3).Select(i => "queued-" + i + "-" + Guid.NewGuid().ToString("N")).ToArray();
            // Keeps only this test's ids, in the order the server received them.
            async Task<List<string>> ReceivedIdsAsync() => (await _ide.ReceivedAsync("events")).Select(e => (string)e.SelectToken("event.data.messageId")).Where(ids.Contains).ToList();

            await _ide.CallBridgeAsync("sendUserFeedBack", ids[0], "LIKE", null, null);
            await _ide.CallBridgeAsync("sendUserFeedBack", ids[1], "DISLIKE", null, null);
            Assert.Empty(await ReceivedIdsAsync());
            // The queue is read as text; both ids must be in it, with the first one queued before
            // the second.
            var queue = _ide.Host.Invoke(() => GlobalState.Instance.AnalyticsEventQueue);
            Assert.True(queue.IndexOf(ids[0]) >= 0 && queue.IndexOf(ids[0]) < queue.IndexOf(ids[1]));

            // Signing in sends the queued events, which must arrive in the order they were queued.
            await _ide.SignInAsync();
            _ide.WaitUntil(async () => (await ReceivedIdsAsync()).Count == 2);
            Assert.Equal(ids.Take(2), await ReceivedIdsAsync());

            await _ide.CallBridgeAsync("sendUserFeedBack", ids[2], "LIKE", null, null);
            _ide.WaitUntil(async () => (await ReceivedIdsAsync()).Count == 3);
            // An event sent while signed in goes straight to the server and is not left in the
            // queue; `?? ""` covers a null queue.
            Assert.DoesNotContain(ids[2], _ide.Host.Invoke(() => GlobalState.Instance.AnalyticsEventQueue) ?? "");
        }

        /// <summary>
        /// Remote flags are cached after the first fetch, so a flag added on the server appears
        /// only after cleanFeatureFlags clears the cache.
        /// </summary>
        [Fact]
        public async Task RemoteFlagsAreFetchedOnceUntilCleanedAndLocalFlagsAreGiven()
        {
            await _ide.EnsureSignedInAsync();
            var flags = await _ide.DataAsync("flags");
            // Clears the cache first, so the next call fetches from the server.
            await _ide.CallBridgeAsync("cleanFeatureFlags");
            try
            {
                Assert.Equal(flags.Count(), (await CallListAsync("getRemoteFeatureFlags")).Count);
                var more = (JArray)flags.DeepClone();
                more.Add(new JObject { ["domain"] = "chat", ["action"] = "history", ["active"] = true });
                await _ide.PutDataAsync("flags", more);
                // Still the old count, because the added flag is hidden by the cached list.
                Assert.Equal(flags.Count(), (await CallListAsync("getRemoteFeatureFlags")).Count);
                await _ide.CallBridgeAsync("cleanFeatureFlags");
                Assert.Contains(await CallListAsync("getRemoteFeatureFlags"), f => (string)f["action"] == "history");
            }
            finally
            {
                // Puts back the server's flags and clears the cache again, so the next test
                // fetches the original list.
                await _ide.PutDataAsync("flags", flags);
                await _ide.CallBridgeAsync("cleanFeatureFlags");
            }
            var local = JObject.Parse((string)await _ide.CallBridgeAsync("getFeatureFlags"));
            // The local flags are a fixed object, compared as compact JSON with its keys in this
            // order.
            Assert.Equal("{\"projectUnderstanding\":false,\"copyCode\":true,\"injectCode\":true,\"newFile\":true}", local.ToString(Formatting.None));
        }

        /// <summary>
        /// CanIndexFilesAsync must be true only when the project-indexing flag whose action matches
        /// the mode is active; the chat flags with the same actions are always active and must not
        /// count, and None never indexes.
        /// </summary>
        [Theory]
        [InlineData(ProjectIndexingMode.Full, "full-mode", true)]
        [InlineData(ProjectIndexingMode.Full, "relevant-mode", false)]
        [InlineData(ProjectIndexingMode.Relevant, "relevant-mode", true)]
        [InlineData(ProjectIndexingMode.Relevant, "full-mode", false)]
        [InlineData(ProjectIndexingMode.None, "full-mode,relevant-mode", false)]
        public async Task IndexingNeedsTheActiveFlagOfTheChosenMode(ProjectIndexingMode mode, string active, bool canIndex)
        {
            await _ide.EnsureSignedInAsync();
            // Saved so the mode can be restored afterwards, because GlobalState is shared by every
            // test.
            var before = _ide.Host.Invoke(() => GlobalState.Instance.ProjectIndexingMode);
            var flags = new[] { "full-mode", "relevant-mode" }.SelectMany(action => new[]
            {
                new FeatureFlag { Domain = "project-indexing", Action = action, Active = active.Split(',').Contains(action) },
                new FeatureFlag { Domain = "chat", Action = action, Active = true },
            }).ToList();
            try
            {
                // Mode and flags are set on the host thread right before the check, so it reads
                // these values and not fetched ones.
                var result = await _ide.Host.InvokeAsync(() =>
                {
                    GlobalState.Instance.ProjectIndexingMode = mode;
                    GlobalState.Instance.FeatureFlags = flags;
                    return _ide.Controller.FeatureFlags.CanIndexFilesAsync();
                });
                Assert.Equal(canIndex, result);
            }
            finally
            {
                // Restores the mode, and setting FeatureFlags to null drops the list that was set
                // here.
                _ide.Host.Run(() => { GlobalState.Instance.ProjectIndexingMode = before; GlobalState.Instance.FeatureFlags = null; });
            }
        }
    }
}
