/*
 * Decides which files of the open solution are sent for indexing and feeds them to an
 * IndexingProcessor queue. Entry points such as InitializeAsync, SetProjectIndexingModeAsync and
 * IndexDocumentAsync check feature flags through the bridge and sanitize file paths. They then
 * filter the paths through IndexingRules, which must allow a file and report it as modified;
 * ForceFileIndexingAsync skips that filter. The global indexing mode is shared state:
 * SetProjectIndexingModeAsync writes it and ModeCanIndex reads it. Saving an ignore file reloads
 * the rules instead of indexing that file.
 */
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.ProjectIndexer;
using WellaVik.SystemFiles;
using WellaVik.Utils;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using State = WellaVik.State;
using WellaVik.Settings;
using Constants = WellaVik.Settings.Constants;
using WellaVik.Editor;

namespace WellaVik.Managers
{
    public class ProjectIndexingManager
    {
        /// <summary>
        /// Set only by InitializeAsync.
        /// </summary>
        public static ProjectIndexingManager Instance { get; private set; }

        private readonly ProjectIndexingMode[] _indexableModes = new ProjectIndexingMode[] { ProjectIndexingMode.Relevant, ProjectIndexingMode.Full };

        private IndexingProcessor _processor { get; set; }
        private IndexingRules _rules { get; set; }
        private BridgeController _bridge { get; set; }

        /// <summary>
        /// True only when the global mode is Relevant or Full; any other mode counts as not
        /// indexing.
        /// </summary>
        public bool ModeCanIndex => _indexableModes.Any(mode => State.GlobalState.Instance.ProjectIndexingMode == mode);

        public ProjectIndexingManager(BridgeController bridge)
        {
            _bridge = bridge;
            _processor = new IndexingProcessor();
            _rules = new IndexingRules();
        }

        /// <summary>
        /// The rule check runs on the main thread. The modification check is awaited only for files
        /// the rules allow, so disallowed files skip it.
        /// </summary>
        private async Task<bool> CanIndexDocumentAsync(string filePath)
        {

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            bool canIndex = _rules.IsFileAllowedToIndex(filePath);
            if (canIndex)
                canIndex = await _rules.IsFileModifiedAsync(filePath);

            return canIndex;
        }

        private async Task IndexOpenDocumentsAsync()
        {
            // Every scan first asks the feature flags, so a scan requested while file indexing is
            // disabled does nothing.
            if (!(await _bridge.FeatureFlags.CanIndexFilesAsync()))
            {
                return;
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            Documents openDocuments = CurrentEditor.GetOpenDocuments();
            var indexableDocuments = new List<string>();
            // The DTE Documents collection is indexed from 1, so the loop runs from 1 to Count
            // inclusive.
            for (int i = 1; i <= openDocuments.Count; i++)
            {
                Document item = openDocuments.Item(i);
                string filePath = FilePathUtils.Sanitize(item.FullName);
                if (item != null && await CanIndexDocumentAsync(filePath))
                {
                    indexableDocuments.Add(filePath);
                }
            }
            // Matching files are queued in a single batch, and nothing is queued when none match.
            if (indexableDocuments.Count > 0)
            {
                _processor.EnqueueFiles(indexableDocuments.ToArray());
            }
        }

        private async Task IndexWholeSolutionAsync()
        {
            if (!(await _bridge.FeatureFlags.CanIndexFilesAsync()))
            {
                return;
            }
            
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // The solution's files are checked one at a time, each awaiting its own rule and
            // modification check before the next file starts.
            List<string> projectFiles = await SolutionFiles.Instance.GetProjectFilesAsync();
            var indexableDocuments = new List<string>();
            foreach (var file in projectFiles)
            {
                string filePath = FilePathUtils.Sanitize(file);
                if (await CanIndexDocumentAsync(filePath))
                {
                    indexableDocuments.Add(filePath);
                }
            }
            if (indexableDocuments.Count > 0)
            {
                _processor.EnqueueFiles(indexableDocuments.ToArray());
            }
        }

        /// <summary>
        /// A non-null mode is stored globally and starts the open-document scan. The full-solution
        /// scan follows if its flag is on and the solution file list exists. Null leaves the stored
        /// mode unchanged and stops the processor.
        /// </summary>
        public async Task SetProjectIndexingModeAsync(ProjectIndexingMode? newMode)
        {
            if (newMode.HasValue)
            {
                State.GlobalState.Instance.ProjectIndexingMode = newMode.Value;
                var indexFilesEnabled = await _bridge.FeatureFlags.CanIndexFilesAsync();
                if (indexFilesEnabled)
                {
                    // Awaited, so an exception in the scan reaches the caller.
                    await IndexOpenDocumentsAsync();
                }
                var fullIndexEnabled = await _bridge.FeatureFlags.CanFullIndexFilesAsync();
                if (fullIndexEnabled && SolutionFiles.Instance != null)
                {
                    await IndexWholeSolutionAsync();
                }
            }
            else
            {
                _processor.StopProcessing();
            }
        }

        public async Task IndexDocumentAsync(Document document)
        {
            if (!(await _bridge.FeatureFlags.CanIndexFilesAsync()))
            {
                return;
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var fileInfo = new FileInfo(document.FullName);
            // Saving the .gitignore or the ignore file named in Constants reloads the rules, and
            // that file itself is not queued.
            if (fileInfo.Name == Constants.GitIgnoreFileName || fileInfo.Name == Constants.LanviFenIgnoreFileName)
            {
                ReloadRules();
            }
            else
            {
                string filePath = FilePathUtils.Sanitize(document.FullName);
                if (filePath != null && await CanIndexDocumentAsync(filePath))
                {
                    _processor.EnqueueFiles(new string[] { filePath });
                }
            }
        }

        /**
        * For performance optimization, this method does not detect whether the file being indexed
        * is modified, unlike the other callers.
        * If you are building a caller interface, attention to hashing/metadata check is needed!
        */
        public async Task ForceFileIndexingAsync(string path)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var filePath = FilePathUtils.Sanitize(path);
            if (filePath != null)
            {
                _processor.EnqueueFiles(new string[] { filePath });
            }
        }

        public async Task AddFilePathToLanviFenIgnoreAsync(string filePath)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // An empty path creates the ignore file instead of adding an entry to it; both calls
            // are awaited, so a failed write reaches the caller.
            if (string.IsNullOrEmpty(filePath))
            {
                await _rules.CreateLanviFenIgnoreAsync();
            }
            else
            {
                await _rules.AddFileToIgnoreAsync(filePath);
            }
        }

        public void ReloadRules()
        {
            // Later rule checks then see the current contents of the ignore files.
            _rules.Reload();
        }

        public static async Task InitializeAsync(BridgeController bridge)
        {
            Instance = new ProjectIndexingManager(bridge);
            // A project id is generated, as a ULID, only when none is stored yet.
            if (string.IsNullOrEmpty(await State.ProjectState.Instance.GetProjectIdAsync()))
            {
                await State.ProjectState.Instance.SetProjectIdAsync(ULID.New());
            }

            var indexFilesEnabled = await bridge.FeatureFlags.CanIndexFilesAsync();
            if (indexFilesEnabled)
            {
                // The scans are started without being awaited, so InitializeAsync can return
                // before they finish.
                Instance.IndexOpenDocumentsAsync();
            }

            var fullIndexEnabled = await bridge.FeatureFlags.CanFullIndexFilesAsync();
            if (fullIndexEnabled && SolutionFiles.Instance != null)
            {
                Instance.IndexWholeSolutionAsync();
            }
        }
    }
}
