/*
 * Checks the actions on an answer's code in the page. Each test puts a finished answer with one
 * csharp block straight into the view state, clicks its buttons, then reads the editor text, the
 * clipboard, the page's telemetry and the analytics events the server received. The clipboard is
 * read and written through Host.Invoke rather than from the test thread. CodeSizeRuleTests checks
 * the StringUtils counts that are sent instead of the code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WellaVik.Utils;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>The buttons on an answer's code: insert at the caret, new file, copy code, copy answer; and the paste report.</summary>
    [Collection("IDE")]
    public class CodeUseTests
    {
        /// <summary>
        /// Two lines with no trailing newline; the document text and the counts asserted below
        /// depend on that.
        /// </summary>
        private const string Code = "var total = a + b;\nreturn total;";
        private readonly IdeFixture _ide;

        public CodeUseTests(IdeFixture ide) { _ide = ide; }

        /// <summary>Puts an answer with one C# code block into the active chat, as a streamed answer ends up; gives its id.</summary>
        private async Task<string> AnswerWithCodeAsync()
        {
            await _ide.EnsureSignedInAsync();
            var id = "ans-" + Guid.NewGuid().ToString("N");
            var entry = new JObject { ["id"] = id, ["type"] = "md", ["agent"] = "assistant", ["content"] = "Like this:\n\n```csharp\n" + Code + "\n```\n" };
            _ide.WaitUntil(async () => (await _ide.StateAsync())["activeChatId"] != null);
            // Telemetry is cleared in the same script right after the entry is added, so each test
            // counts only events from its own clicks.
            await _ide.EvalAsync($"viewState.sendChatEntry(viewState.get().activeChatId, {entry.ToString(Newtonsoft.Json.Formatting.None)}); window.telemetryEvents.length = 0;");
            // One copy-code button on the answer shows that the code block has been drawn and its
            // buttons can be clicked.
            _ide.WaitUntil(async () => (int)await _ide.EvalAsync($"document.querySelectorAll('.msg[data-id=\"{id}\"] .copy-code').length") == 1);
            return id;
        }

        private Task ClickAsync(string answerId, string button) => _ide.ClickAsync($".msg[data-id=\"{answerId}\"] .{button}");

        private string OpenTempDocument(string text)
        {
            var path = Path.Combine(Path.GetDirectoryName(_ide.SolutionFolder), "code-use-" + Guid.NewGuid().ToString("N") + ".cs");
            File.WriteAllText(path, text);
            _ide.Host.OpenDocument(path);
            return path;
        }

        private async Task<JToken[]> TelemetryAsync(string name) =>
            (await _ide.EvalAsync("window.telemetryEvents")).Where(e => (string)e["name"] == name).ToArray();

        private JToken WaitForTelemetry(string name)
        {
            JToken[] found = null;
            _ide.WaitUntil(async () => (found = await TelemetryAsync(name)).Length > 0);
            // Single throws when the event came more than once, so a repeated event fails the
            // test.
            return found.Single();
        }

        private async Task<string[]> AnalyticsTypesAsync(string messageId) =>
            (await _ide.ReceivedAsync("events")).Where(e => (string)e["event"]["data"]["messageId"] == messageId).Select(e => (string)e["event"]["type"]).ToArray();

        private string Clipboard() => _ide.Host.Invoke(() => System.Windows.Forms.Clipboard.GetText());

        [Fact]
        public async Task InsertPutsTheCodeAtTheCaretOfTheActiveEditor()
        {
            var answer = await AnswerWithCodeAsync();
            OpenTempDocument("class A\n{\n    int M(int a, int b)\n    {\n    }\n}\n");
            _ide.Host.Select(4, 6, 4, 6);

            await ClickAsync(answer, "insert-code");
            var telemetry = WaitForTelemetry("code_injected_current_file");

            // The code goes in at the caret as it is, with no newline added before or after it.
            Assert.Equal("class A\n{\n    int M(int a, int b)\n    {" + Code + "\n    }\n}\n", _ide.Host.GetDocumentText());
            Assert.Equal("csharp", (string)telemetry["context"]["language"]);
            _ide.WaitUntil(async () => (await AnalyticsTypesAsync(answer)).Contains("code_injected"));
        }

        [Fact]
        public async Task InsertWithNoEditorOpenChangesNothing()
        {
            var answer = await AnswerWithCodeAsync();
            var open = _ide.Host.OpenDocuments;
            var active = _ide.Host.ActiveDocumentPath;
            try
            {
                // With every document closed no editor is active. The finally block reopens the
                // documents with the active one last, and Where(File.Exists) skips any that are
                // gone.
                foreach (var path in open) _ide.Host.Close(path);

                await ClickAsync(answer, "insert-code");
                // A fixed wait, since the test expects nothing to happen and there is no event to
                // wait for.
                await Task.Delay(1000);

                Assert.Empty(await TelemetryAsync("code_injected_current_file"));
                Assert.Empty(_ide.Host.OpenDocuments);
                Assert.Empty(await AnalyticsTypesAsync(answer));
            }
            finally
            {
                foreach (var path in open.Where(p => p != active).Concat(new[] { active }).Where(File.Exists)) _ide.Host.OpenDocument(path);
            }
        }

        [Fact]
        public async Task NewFileOpensATemporaryDocumentWithTheCode()
        {
            var answer = await AnswerWithCodeAsync();

            await ClickAsync(answer, "new-file-code");
            WaitForTelemetry("code_injected_new_file");

            var path = _ide.Host.ActiveDocumentPath;
            Assert.Matches(@"^Untitled_[0-9a-f-]{36}\.txt$", Path.GetFileName(path));
            // GetTempPath ends with a separator and GetDirectoryName gives none, so the slash is
            // trimmed before comparing.
            Assert.Equal(Path.GetFullPath(Path.GetTempPath()).TrimEnd('/'), Path.GetDirectoryName(path));
            Assert.Equal(Code, _ide.Host.GetDocumentText());
            _ide.Host.Close(path);
            // The document is closed and its file deleted so that it does not pile up in the temp
            // folder.
            File.Delete(path);
        }

        [Fact]
        public async Task CopyCodePutsTheCodeOnTheClipboardAndOnlyTheFirstClickIsRecorded()
        {
            var answer = await AnswerWithCodeAsync();

            await ClickAsync(answer, "copy-code");
            _ide.WaitUntil(() => Clipboard() == Code);
            _ide.WaitUntil(async () => (await AnalyticsTypesAsync(answer)).Contains("code_copied"));
            // The clipboard is overwritten so that the next wait proves the second click copied
            // again.
            _ide.Host.Invoke(() => { System.Windows.Forms.Clipboard.SetText("something else"); return 0; });
            await ClickAsync(answer, "copy-code");
            _ide.WaitUntil(() => Clipboard() == Code);
            await Task.Delay(1000);

            // The second click copies again but records no second code_copied: only the first
            // click counts.
            Assert.Equal(new[] { "code_copied" }, await AnalyticsTypesAsync(answer));
        }

        [Fact]
        public async Task CopyAnswerPutsTheWholeAnswerOnTheClipboardAndRecordsCopiedAll()
        {
            var answer = await AnswerWithCodeAsync();

            await ClickAsync(answer, "copy-answer");

            // The whole markdown is copied, fence and language tag included.
            _ide.WaitUntil(() => Clipboard() == "Like this:\n\n```csharp\n" + Code + "\n```\n");
            _ide.WaitUntil(async () => (await AnalyticsTypesAsync(answer)).Length == 2);
            // Copying the whole answer records code_copied as well as copied_all; they are sorted
            // because their order is not fixed.
            Assert.Equal(new[] { "code_copied", "copied_all" }, (await AnalyticsTypesAsync(answer)).OrderBy(t => t));
        }

        [Fact]
        public async Task PastingCopiedCodeIsReportedWhateverItsNewlinesAndOtherEditsAreNot()
        {
            var answer = await AnswerWithCodeAsync();
            await ClickAsync(answer, "copy-code");
            _ide.WaitUntil(() => Clipboard() == Code);
            OpenTempDocument("// top\n\n// bottom\n");

            _ide.Host.Select(3, 1, 3, 1);
            // Typed text that is not the copied code must raise no code_pasted.
            _ide.Host.TypeText("int unrelated = 0;\n");
            await Task.Delay(1000);
            Assert.Empty(await TelemetryAsync("code_pasted"));

            _ide.Host.Select(2, 1, 2, 1);
            // The same code with CRLF breaks still counts as a paste of the copied code.
            _ide.Host.TypeText(Code.Replace("\n", "\r\n"));
            var pasted = WaitForTelemetry("code_pasted");

            Assert.Equal(2, (int)pasted["context"]["lines"]);
            // Splitting the code on spaces gives 7 pieces: var, total, =, a, +, "b;\nreturn" and
            // "total;". The newline does not split a piece.
            Assert.Equal(7, (int)pasted["context"]["charBlocks"]);
            Assert.Equal("csharp", (string)pasted["context"]["language"]);
        }
    }

    /// <summary>The sizes that telemetry and analytics send instead of the code itself.</summary>
    public class CodeSizeRuleTests
    {
        [Theory]
        [InlineData("", 1, 1)]
        [InlineData("a b", 2, 1)]
        [InlineData("a  b", 3, 1)]
        [InlineData("x = 1;\r\ny = 2;", 5, 2)]
        [InlineData("one\ntwo\n", 1, 3)]
        [InlineData("a\rb\r\nc", 1, 3)]
        public void CharBlocksAreSpaceSeparatedPiecesAndLinesCountEveryBreakKind(string text, int charBlocks, int lines)
        {
            // Worked examples: "a  b" gives 3 blocks because the double space leaves an empty
            // piece, and "x = 1;\r\ny = 2;" gives 5 because "1;\r\ny" is one piece.
            Assert.Equal(charBlocks, StringUtils.GetCharBlocksAmountFromText(text));
            // \n, \r and \r\n each count as one break, and a trailing break still adds a line, so
            // "one\ntwo\n" has 3 lines and "" has 1.
            Assert.Equal(lines, StringUtils.GetLinesAmountFromText(text));
        }
    }
}
