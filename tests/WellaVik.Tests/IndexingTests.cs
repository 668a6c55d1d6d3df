/*
 * Exercises project indexing inside the running host IDE: the mode set over the bridge, documents
 * opened and saved in the host editor, the .gitignore and ignore-file rules, IndexingProcessor
 * queues, and IndexingTask batches reported through the task status center. The server's record of
 * received uploads is read back as archive entries, each with a name and content. Most tests
 * create a uniquely named .cs file under src, cause an upload, and poll that record through
 * WaitForUploadAsync; counting a file's entries shows whether it was sent again. The tests share
 * one IDE, so each restores the mode, ignore file, rules or server settings it changes.
 * ZipBuilderTests checks archive splitting directly, without the IDE.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.TaskStatusCenter;
using WellaVik.Managers;
using WellaVik.ProjectIndexer;
using WellaVik.State;
using WellaVik.SystemFiles;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>
    /// Project indexing as the host runs it: the mode and its flags, document events, the ignore
    /// rules, the batch through the task status center, the archives and their upload to the
    /// services stand-in (its record of received uploads).
    /// </summary>
    [Collection("IDE")]
    public class IndexingTests
    {
        /// <summary>
        /// Time limit in milliseconds for waits on uploads, which pass through batches that can
        /// pause between runs.
        /// </summary>
        private const int UploadTimeout = 60000;
        private readonly IdeFixture _ide;

        public IndexingTests(IdeFixture ide) { _ide = ide; }

        /// <summary>
        /// The ignore file at the solution root; tests that write or delete it put it back, or
        /// delete it, and reload the rules.
        /// </summary>
        private string IgnoreFile => Path.Combine(_ide.SolutionFolder, ".lanvifenignore");

        [Fact]
        public async Task RelevantModeIndexesTheOpenDocumentsAndNoneIndexesNothing()
        {
            await _ide.EnsureSignedInAsync();
            // In None mode, opening a document must not upload it within two seconds.
            await SetModeAsync("None");
            var file = NewFile("class Relevant { }");
            _ide.Host.OpenDocument(file);
            await Task.Delay(2000);
            Assert.Empty(Entries(await UploadsAsync(), file));
            // Counts the tasks before the switch so the indexing task found below is one started
            // by the switch.
            var tasks = _ide.Host.Tasks.Count;

            await SetModeAsync("Relevant");

            await WaitForUploadAsync(file, "class Relevant { }");
            var task = _ide.Host.Tasks.Skip(tasks).First(t => t.Title == "LanviFen AI: Project Indexing");
            // The task must report 100 percent, and its progress text names the mode.
            _ide.WaitUntil(() => task.Reports.Any(r => r.PercentComplete == 100));
            Assert.Contains(task.Reports, r => r.ProgressText == "[Mode: Relevant] Indexing some files...");
            _ide.Host.Close(file);
        }

        [Fact]
        public async Task FullModeIndexesTheWholeSolutionByTheRules()
        {
            await _ide.EnsureSignedInAsync();
            var file = NewFile("class NotOpened { }");
            try
            {
                await SetModeAsync("Full");
                // Full mode uploads a file that was never opened.
                await WaitForUploadAsync(file, "class NotOpened { }");
                // .gitignore lists secret.txt; the archive holds contents, never that file.
                Assert.Empty((await UploadsAsync()).SelectMany(u => u["entries"]).Where(e => (string)e["name"] == "src/secret.txt"));
            }
            finally
            {
                // Relevant is the mode the other tests expect to find.
                await SetModeAsync("Relevant");
            }
        }

        [Fact]
        public async Task DocumentsAreSentWhenOpenedOrSavedChangedAndSkippedWhenUnchanged()
        {
            await _ide.EnsureSignedInAsync();
            await SetModeAsync("Relevant");
            var file = NewFile("class Saved { }");
            _ide.Host.OpenDocument(file);
            await WaitForUploadAsync(file, "class Saved { }");

            // Puts the caret at the start of the file, so the typed line comes first and the saved
            // text is "// v2\nclass Saved { }".
            _ide.Host.Select(1, 1, 1, 1);
            _ide.Host.TypeText("// v2\n");
            _ide.Host.Save();
            await WaitForUploadAsync(file, "// v2\nclass Saved { }");
            // Gives any further upload for the saved file time to land before the count below.
            await Task.Delay(1000);

            // Reopening the unchanged file must not send it again. The control file's upload is
            // awaited as a marker, after which the count must still be 2: one for the open and one
            // for the changed save.
            _ide.Host.Close(file);
            _ide.Host.OpenDocument(file);
            var control = NewFile("class Control { }");
            _ide.Host.OpenDocument(control);
            await WaitForUploadAsync(control, "class Control { }");
            Assert.Equal(2, Entries(await UploadsAsync(), file).Count());
            _ide.Host.Close(file);
            _ide.Host.Close(control);
        }

        [Fact]
        public async Task SavingTheGitignoreReloadsItsRules()
        {
            await _ide.EnsureSignedInAsync();
            await SetModeAsync("Relevant");
            var gitignore = Path.Combine(_ide.SolutionFolder, ".gitignore");
            var original = File.ReadAllText(gitignore);
            // The "Skip" prefix makes this file match the Skip*.cs line added to .gitignore below.
            var skipped = NewFile("class Skipped { }", "Skip");
            try
            {
                _ide.Host.OpenDocument(gitignore);
                _ide.Host.Select(1, 1, 1, 1);
                _ide.Host.TypeText("Skip*.cs\n");
                _ide.Host.Save();
                _ide.Host.Close(gitignore);
                // Gives the reload that follows the save time to take effect before the skipped
                // file is opened.
                await Task.Delay(1500);

                _ide.Host.OpenDocument(skipped);
                var control = NewFile("class Control2 { }");
                _ide.Host.OpenDocument(control);
                await WaitForUploadAsync(control, "class Control2 { }");
                Assert.Empty(Entries(await UploadsAsync(), skipped));
                _ide.Host.Close(control);
            }
            finally
            {
                // The file is written directly rather than through the editor, so the rules are
                // reloaded by hand.
                File.WriteAllText(gitignore, original);
                _ide.Host.Run(() => ProjectIndexingManager.Instance.ReloadRules());
                _ide.Host.Close(skipped);
            }
        }

        [Fact]
        public async Task AFileAddedToTheIgnoreFileFromThePageIsNotSentAgain()
        {
            await _ide.EnsureSignedInAsync();
            await SetModeAsync("Relevant");
            File.Delete(IgnoreFile);
            try
            {
                // An empty path creates the ignore file and adds it to the solution.
                await _ide.CallBridgeAsync("addFileToIgnore", "");
                _ide.WaitUntil(() => File.Exists(IgnoreFile));
                Assert.Equal("", File.ReadAllText(IgnoreFile));
                // The new ignore file must also become one of the project's files.
                _ide.WaitUntil(async () => (await _ide.Host.InvokeAsync(() => SolutionFiles.Instance.GetProjectFilesAsync())).Contains(IgnoreFile));

                var file = NewFile("class Ignored { }");
                _ide.Host.OpenDocument(file);
                await WaitForUploadAsync(file, "class Ignored { }");

                // Adding a path writes it relative to the solution with forward slashes, for
                // example "src/IdxAB12CD34.cs", and opens the ignore file in the editor.
                await _ide.CallBridgeAsync("addFileToIgnore", file);
                _ide.WaitUntil(() => _ide.Host.ActiveDocumentPath == IgnoreFile);
                Assert.Equal("src/" + Path.GetFileName(file), File.ReadAllLines(IgnoreFile).Single());
                // Saving the ignore file in the editor is what reloads the rules.
                _ide.Host.Save();
                await Task.Delay(1500);

                // A changed save after the rule is in place must not upload the file again, so
                // only its first entry remains.
                _ide.Host.OpenDocument(file);
                _ide.Host.TypeText("// changed\n");
                _ide.Host.Save();
                var control = NewFile("class Control3 { }");
                _ide.Host.OpenDocument(control);
                await WaitForUploadAsync(control, "class Control3 { }");
                Assert.Single(Entries(await UploadsAsync(), file));
                _ide.Host.Close(file);
                _ide.Host.Close(control);
            }
            finally
            {
                if (_ide.Host.OpenDocuments.Contains(IgnoreFile)) _ide.Host.Close(IgnoreFile);
                File.Delete(IgnoreFile);
                _ide.Host.Run(() => ProjectIndexingManager.Instance.ReloadRules());
            }
        }

        [Fact]
        public async Task IgnoreFileInThePageTakesAPathRelativeToTheProject()
        {
            await _ide.EnsureSignedInAsync();
            File.Delete(IgnoreFile);
            try
            {
                // Closes the panel first, so the click opens it.
                await _ide.EvalAsync("viewState.set({ sideBarOpen: false })");
                await _ide.ClickAsync("#toggle-side");
                // The project name must be shown before a path is typed, so the panel has loaded
                // the project's details.
                _ide.WaitUntil(async () => ((string)await _ide.EvalAsync("document.getElementById('project-name').textContent")).StartsWith("Project: "));
                await _ide.TypeAsync("#file-path", "src/build.log");
                await _ide.ClickAsync("#ignore-file");
                _ide.WaitUntil(() => _ide.Host.ActiveDocumentPath == IgnoreFile);
                // The path typed in the page is written to the ignore file as given.
                Assert.Equal("src/build.log", File.ReadAllLines(IgnoreFile).Single());
            }
            finally
            {
                if (_ide.Host.OpenDocuments.Contains(IgnoreFile)) _ide.Host.Close(IgnoreFile);
                File.Delete(IgnoreFile);
                _ide.Host.Run(() => ProjectIndexingManager.Instance.ReloadRules());
            }
        }

        [Fact]
        public async Task ForcingAFileSendsItEvenUnchanged()
        {
            await _ide.EnsureSignedInAsync();
            await SetModeAsync("Relevant");
            var file = NewFile("class Forced { }");
            _ide.Host.OpenDocument(file);
            await WaitForUploadAsync(file, "class Forced { }");

            // Forcing sends the file again even though it is unchanged, so a second entry must
            // appear.
            await _ide.CallBridgeAsync("forceIndexingFile", file);

            _ide.WaitUntil(async () => Entries(await UploadsAsync(), file).Count() == 2, UploadTimeout);
            _ide.Host.Close(file);
        }

        // ----- rules -----

        [Theory]
        [InlineData("src/Calculator.cs", "x", true)]
        [InlineData("src/secret.txt", "x", false)]
        [InlineData("docs/a/b/draft.txt", "x", false)]
        [InlineData("other/draft.txt", "x", true)]
        [InlineData("notes/keep.md", "x", true)]
        [InlineData("notes/other.md", "x", false)]
        [InlineData("src/Gen.cs", "x", false)]
        [InlineData("src/Empty.cs", "", false)]
        [InlineData("node_modules/lib.js", "x", false)]
        [InlineData("binary/lib.js", "x", true)]
        [InlineData("src/tool.exe", "x", false)]
        [InlineData("src/Makefile", "x", false)]
        public void TheRulesDecideWhichFilesMayBeIndexed(string path, string content, bool allowed)
        {
            // Each case is a file under a fresh temporary folder, checked against a fixed ignore
            // file in the solution folder. Beyond that file's patterns, this data expects empty
            // files, node_modules, .exe files and Makefile to be refused. other/draft.txt passes
            // because the draft pattern is anchored under docs, and keep.md passes through the
            // "!keep.md" negation.
            var root = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            // Keeps the current ignore file, if any, so the finally block can restore or delete
            // it.
            var saved = File.Exists(IgnoreFile) ? File.ReadAllText(IgnoreFile) : null;
            File.WriteAllText(IgnoreFile, "# comment\n*.log\nsecret.txt\ndocs/**/draft.txt\n*.md\n!keep.md\nsrc/Gen.cs\n");
            try
            {
                Assert.Equal(allowed, _ide.Host.Invoke(() => new IndexingRules().IsFileAllowedToIndex(file)));
            }
            finally
            {
                if (saved == null) File.Delete(IgnoreFile); else File.WriteAllText(IgnoreFile, saved);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public async Task AFileCountsAsModifiedWhenWrittenAfterItsStoredUpload()
        {
            await _ide.EnsureSignedInAsync();
            var file = NewFile("class Stored { }");
            // Stored records are keyed by the path with the solution folder removed, so the
            // leading separator stays, as in "\src\IdxAB12CD34.cs".
            var key = file.Replace(_ide.SolutionFolder, "");
            var rules = _ide.Host.Invoke(() => new IndexingRules());
            Func<Task<bool>> modified = () => _ide.Host.InvokeAsync(() => rules.IsFileModifiedAsync(file));

            // A file with no stored record counts as modified.
            Assert.True(await modified());
            await _ide.Host.InvokeAsync(async () =>
            {
                var stored = await ProjectState.Instance.GetIndexedFilesAsync() ?? new Dictionary<string, long>();
                // Stores the file's own last-write ticks, so the stored time equals the file's and
                // it no longer counts as modified.
                stored[key] = new FileInfo(file).LastWriteTimeUtc.Ticks;
                await ProjectState.Instance.SetIndexedFilesAsync(stored);
            });
            Assert.False(await modified());
            // A write time later than the stored one makes the file modified again, and a deleted
            // file counts as not modified.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
            Assert.True(await modified());
            File.Delete(file);
            Assert.False(await modified());
        }

        [Fact]
        public async Task AFailedUploadIsRetried()
        {
            await _ide.EnsureSignedInAsync();
            await SetModeAsync("Relevant");
            var settings = await _ide.DataAsync("settings");
            var failing = (JObject)settings.DeepClone();
            // The server is told to fail one upload; it counts this down to 0, and the upload that
            // is tried again is the only one recorded.
            failing["failUploads"] = 1;
            await _ide.PutDataAsync("settings", failing);
            try
            {
                var file = NewFile("class Retried { }");
                _ide.Host.OpenDocument(file);
                await WaitForUploadAsync(file, "class Retried { }");
                Assert.Equal(0, (int)(await _ide.DataAsync("settings"))["failUploads"]);
                Assert.Single(Entries(await UploadsAsync(), file));
                _ide.Host.Close(file);
            }
            finally
            {
                await _ide.PutDataAsync("settings", settings);
            }
        }

        [Fact]
        public async Task ABatchWhoseFileCannotBeReadFailsAndIsTriedAgain()
        {
            await _ide.EnsureSignedInAsync();
            // A separate processor fed a path that does not exist, so every batch fails.
            var processor = new IndexingProcessor();
            var tasks = _ide.Host.Tasks.Count;
            try
            {
                processor.EnqueueFiles(new[] { Path.Combine(_ide.SolutionFolder, "src", "Gone.cs") });
                // Shown as failed in the task status center, and tried again 5 seconds later.
                _ide.WaitUntil(() => _ide.Host.Tasks.Skip(tasks).Count(t => t.Task?.IsFaulted == true) >= 2);
            }
            finally
            {
                // Stops the retry loop so it does not outlive the test.
                processor.StopProcessing();
            }
        }

        [Fact]
        public async Task AStoppedProcessorStartsAgainForNewFiles()
        {
            await _ide.EnsureSignedInAsync();
            var processor = new IndexingProcessor();
            try
            {
                var first = NewFile("class First { }");
                processor.EnqueueFiles(new[] { first });
                await WaitForUploadAsync(first, "class First { }");
                // Stopped during the 15 second pause.
                processor.StopProcessing();
                // Gives the stop time to take effect before new files are queued.
                await Task.Delay(500);
                var second = NewFile("class Second { }");
                processor.EnqueueFiles(new[] { second });
                await WaitForUploadAsync(second, "class Second { }");
            }
            finally
            {
                processor.StopProcessing();
            }
        }

        [Fact]
        public async Task UploadsFinishingTogetherKeepEveryStoredTime()
        {
            await _ide.EnsureSignedInAsync();
            // Six uploads run at the same time on pool threads, each with its own task handler,
            // and every file's key must survive in the stored map afterwards.
            var files = Enumerable.Range(0, 6).Select(i => NewFile("class Together" + i + " { }")).ToList();
            var center = (IVsTaskStatusCenterService)_ide.Host.GetService(typeof(SVsTaskStatusCenterService));
            await Task.WhenAll(files.Select(f => Task.Run(() => new IndexingTask(new[] { f })
                .ProcessFilesAsync(new TaskProgressData(), center.PreRegister(new TaskHandlerOptions(), new TaskProgressData())))));
            var stored = await _ide.Host.InvokeAsync(() => ProjectState.Instance.GetIndexedFilesAsync());
            Assert.All(files, f => Assert.Contains(f.Replace(_ide.SolutionFolder, ""), stored.Keys));
        }

        [Fact]
        public async Task TheFilesOfAProjectInASolutionFolderAreListed()
        {
            var lib = Path.Combine(_ide.SolutionFolder, "Lib");
            var util = Path.Combine(lib, "Util.cs");
            Directory.CreateDirectory(lib);
            File.WriteAllText(Path.Combine(lib, "Lib.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
            File.WriteAllText(util, "class Util { }");
            // Adds a project that lives in a solution folder, whose files must still be listed.
            var folder = _ide.Host.Invoke(() => ((EnvDTE80.Solution2)_ide.Host.DTE.Solution).AddSolutionFolder("Libraries"));
            try
            {
                _ide.Host.Invoke(() => ((EnvDTE80.SolutionFolder)folder.Object).AddFromFile(Path.Combine(lib, "Lib.csproj")));
                Assert.Contains(util, await _ide.Host.InvokeAsync(() => SolutionFiles.Instance.GetProjectFilesAsync()));
            }
            finally
            {
                // Removes the folder from the solution and then deletes the project from disk.
                _ide.Host.Run(() => _ide.Host.DTE.Solution.Remove(folder));
                Directory.Delete(lib, true);
            }
        }

        [Fact]
        public void AFileStatusShowsItsIconInTheSolutionTree()
        {
            var file = Path.Combine(_ide.SolutionFolder, "src", "Calculator.cs");
            // Marking a file Indexed gives it the StatusOKNew icon in the host's recorded
            // solution-tree icons.
            _ide.Host.Run(() => FileStatusManager.UpdateFileStatus(file, IndexingStatus.Indexed));
            Assert.Equal(KnownMonikers.StatusOKNew.Id, _ide.Host.FileIcons[file]);
        }

        // ----- helpers -----

        private string NewFile(string content, string prefix = "Idx")
        {
            // Eight hex characters of a new GUID give each file a unique name, such as
            // "IdxAB12CD34.cs".
            var path = Path.Combine(_ide.SolutionFolder, "src", prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + ".cs");
            File.WriteAllText(path, content);
            return path;
        }

        private async Task SetModeAsync(string mode)
        {
            await _ide.CallBridgeAsync("setProjectIndexingMode", mode);
            // Reads the mode back so a test fails at once if the mode was not taken.
            Assert.Equal(mode, (string)await _ide.CallBridgeAsync("getIndexingMode"));
        }

        /// <summary>
        /// Each call reads the whole record of received uploads, so callers see every upload so
        /// far.
        /// </summary>
        private async Task<List<JToken>> UploadsAsync() => (await _ide.ReceivedAsync("uploads")).ToList();

        // The archives name entries by their path under the project folder.
        private IEnumerable<JToken> Entries(IEnumerable<JToken> uploads, string path) =>
            uploads.SelectMany(u => u["entries"]).Where(e => (string)e["name"] == path.Substring(_ide.SolutionFolder.Length + 1).Replace('\\', '/'));

        /// <summary>
        /// Carriage returns are removed because the editor may save with CRLF, while the expected
        /// text uses "\n".
        /// </summary>
        private async Task WaitForUploadAsync(string path, string content) =>
            _ide.WaitUntil(async () => Entries(await UploadsAsync(), path).Any(e => ((string)e["content"]).Replace("\r", "") == content), UploadTimeout);

    }

    /// <summary>
    /// The archives of a batch: a new one starts once the next file would pass 10 MB; entries keep
    /// their path.
    /// </summary>
    public class ZipBuilderTests
    {
        [Fact]
        public void ANewArchiveStartsWhenTheNextFileWouldPassTenMegabytes()
        {
            var folder = Path.Combine(Path.GetTempPath(), "zips-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Sizes are in MB, and b.txt has one byte more. a (6 MB) plus b (4 MB + 1 byte)
                // would pass 10 MB, so b starts the second archive, where c (1 MB) and the empty
                // sub/c.txt still fit.
                var files = new[] { ("a.txt", 6), ("b.txt", 4), ("c.txt", 1), ("sub/c.txt", 0) }.Select(f =>
                {
                    var path = Path.Combine(folder, f.Item1);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, Enumerable.Repeat((byte)'x', f.Item2 * 1024 * 1024 + (f.Item1 == "b.txt" ? 1 : 0)).ToArray());
                    return path;
                }).ToList();

                // Each result pairs the archive bytes (Key) with the files it holds (Value), and
                // entry names are taken relative to the folder given.
                var zips = ZipBuilder.Build(files, folder).ToList();

                Assert.Equal(2, zips.Count);
                Assert.Equal(new[] { files[0] }, zips[0].Value);
                Assert.Equal(new[] { files[1], files[2], files[3] }, zips[1].Value);
                using (var archive = new ZipArchive(new MemoryStream(zips[1].Key)))
                {
                    // Files of the same name in different folders keep their paths.
                    Assert.Equal(new[] { "b.txt", "c.txt", "sub/c.txt" }, archive.Entries.Select(e => e.FullName));
                    // The first entry's length equals the file's length, so the whole file is
                    // stored.
                    Assert.Equal(new FileInfo(files[1]).Length, archive.Entries[0].Length);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
