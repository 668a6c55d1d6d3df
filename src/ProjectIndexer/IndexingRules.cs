/*
 * Decides which files may be indexed and keeps the ignore file. Rules come from two
 * gitignore-style files in the project folder, named by Constants.GitIgnoreFileName and
 * Constants.LanviFenIgnoreFileName. Each rule line becomes a regex, and lines starting with "!"
 * become allow rules that beat ignore rules. IsFileAllowedToIndex joins fixed checks, these rules
 * and a size check. IsFileModifiedAsync compares a file's write time with the ticks the uploader
 * stored. Other methods append a path to the ignore file and open or create that file in the IDE,
 * and Reload reads the rules again.
 */
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System.IO.Compression;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using WellaVik.Settings;
using WellaVik.Enums;
using System;
using Microsoft.VisualStudio.Threading;
using System.Security.Policy;
using WellaVik.Managers;
using WellaVik.Helpers;
using WellaVik.State;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Constants = WellaVik.Settings.Constants;
using Task = System.Threading.Tasks.Task;

namespace WellaVik.ProjectIndexer
{
    public class IndexingRules
    {
        /// <summary>
        /// Both lists are swapped as a whole when a rule file is read.
        /// </summary>
        private List<Regex> _ignoreRules = new List<Regex>();
        private List<Regex> _allowRules = new List<Regex>();

        public IndexingRules()
        {
            LoadMismatchPatterns();
        }

        private Regex TextRuleToRegex(string text)
        {
            string pattern = text.Trim()
                                 .Replace(".", "\\.")
                                 .Replace("**", "\0")
                                 .Replace("*", "[^/]*")
                                 .Replace("?", "[^/]")
                                 .Replace("\0", ".*");

            // The rule stands between path separators (or the ends of the path) and is not
            // anchored otherwise, so it can match anywhere inside a path; "**" spans folders.
            string regexPattern = $"(^|/){pattern}(/|$)";

            // Compiled, since each rule is run against every path that is checked.
            return new Regex(regexPattern, RegexOptions.Compiled);
        }

        private string NormalizePath(string path)
        {
            // Makes Windows paths and rule text use the same separators, with no leading slash.
            return path.Replace("\\", "/").TrimStart('/');
        }

        /// <summary>
        /// A missing project folder or file returns before the lists are touched, so rules loaded
        /// earlier stay.
        /// </summary>
        private void LoadIgnoredFilesFromFile(string fileName)
        {
            var ignoreRules = new List<Regex>();
            var allowRules = new List<Regex>();
            var rootPath = ProjectHelper.Instance.GetCurrentFolderPath();

            if (rootPath == null) return;

            var ignorePath = Path.Combine(rootPath, fileName);

            if (!File.Exists(ignorePath)) return;

            var lines = File.ReadLines(ignorePath);
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                // Blank lines and "#" comment lines are skipped.
                if (!string.IsNullOrEmpty(trimmedLine) && !trimmedLine.StartsWith("#"))
                {
                    // The "!" is stripped and the rest becomes an allow rule.
                    if (trimmedLine.StartsWith("!"))
                    {
                        allowRules.Add(TextRuleToRegex(NormalizePath(trimmedLine.Substring(1))));
                    }
                    else
                    {
                        ignoreRules.Add(TextRuleToRegex(NormalizePath(trimmedLine)));
                    }
                }
            }
            _ignoreRules = ignoreRules;
            _allowRules = allowRules;
        }

        private void LoadMismatchPatterns()
        {
            LoadIgnoredFilesFromFile(Constants.GitIgnoreFileName);
            LoadIgnoredFilesFromFile(Constants.LanviFenIgnoreFileName);
        }

        /// <summary>
        /// Ignored only when an ignore rule matches and no allow rule does. With ignore "*.log" and
        /// allow "keep.log", "C:/proj/logs/keep.log" matches both and is allowed. Empty rule lists
        /// count as no match, so everything is allowed.
        /// </summary>
        private bool ShouldPathBeAllowed(string path)
        {
            string normalizedPath = NormalizePath(path);

            bool isPathIgnored = PathMatchesSetOfRules(normalizedPath, _ignoreRules, defaultValue: false);
            bool isPathAllowed = PathMatchesSetOfRules(normalizedPath, _allowRules, defaultValue: false);

            return !isPathIgnored || isPathAllowed;
        }

        private bool PathMatchesSetOfRules(string path, List<Regex> rules, bool defaultValue)
        {
            string normalizedPath = NormalizePath(path);
            // An empty list gives defaultValue without running any regex.
            return rules.Count > 0 ? rules.Any(rule => rule.IsMatch(normalizedPath)) : defaultValue;
        }

        /// <summary>
        /// True for a new file (no stored time) or a newer write time, e.g. 150 ticks against a
        /// stored 100. False for a file that no longer exists.
        /// </summary>
        public async Task<bool> IsFileModifiedAsync(string filePath)
        {
            var previousIndexedFiles = await ProjectState.Instance.GetIndexedFilesAsync();
            var projectBasePath = ProjectHelper.Instance.GetCurrentFolderPath();
            // The key is formed the same way the uploader stores it, by removing the project
            // folder text from the full path.
            var filePathNoBasePath = filePath.Replace(projectBasePath, "");
            var fileExists = File.Exists(filePath);
            if (previousIndexedFiles != null && previousIndexedFiles.TryGetValue(filePathNoBasePath, out long lastModifiedTime) && fileExists)
            {
                // File has been modified if the last write time is greater than the stored time
                var fileInfo = new FileInfo(filePath);
                return fileInfo.LastWriteTimeUtc.Ticks > lastModifiedTime;
            }

            return fileExists; // If file doesn't exist in the dictionary, it's considered modified
        }

        /// <summary>
        /// Checks run from cheapest to costliest; the size check reads the disk, and a missing file
        /// is not allowed.
        /// </summary>
        public bool IsFileAllowedToIndex(string filePath)
        {
            // Check if the file path is valid
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            // Check if the path is ignored 
            if (IgnoredPathsList.IsPathIgnored(filePath))
            {
                return false;
            }

            // Check if the file extension is allowed
            var extension = Path.GetExtension(filePath);
            if (!AllowedList.IsExtensionValid(extension))
            {
                return false;
            }

            // Check if the the rules check out
            if (!ShouldPathBeAllowed(filePath))
            {
                return false;
            }

            // Check if the file is empty
            var fileInfo = new FileInfo(filePath);
            // A missing file or a zero-length file is never indexed.
            if (!fileInfo.Exists || fileInfo.Length <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The trailing separator makes MakeRelativeUri treat the base as a folder; without it, the
        /// base's last folder would drop out of the result. E.g. base "C:\proj" and "C:\proj\src\a
        /// b.cs" give "src/a%20b.cs", which unescapes to "src\a b.cs".
        /// </summary>
        private string ToRelativePath(string filePath, string projectBasePath)
        {
            var fileUri = new Uri(filePath);
            var folderUri = new Uri(projectBasePath + (!projectBasePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? Path.DirectorySeparatorChar.ToString() : ""));
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        private void AddToLanviFenIgnore(string projectBasePath, string relativePath)
        {
            var ignoreFilePath = Path.Combine(projectBasePath, Constants.LanviFenIgnoreFileName);
            // Creates the file if it is missing, then adds one rule line.
            File.AppendAllText(ignoreFilePath, relativePath + Environment.NewLine);
        }

        /// <summary>
        /// Appends the file's relative path to the ignore file and opens that file in the editor.
        /// The loaded rules stay the same until Reload reads the files again.
        /// </summary>
        public async Task AddFileToIgnoreAsync(string filePath)
        {
            var projectBasePath = ProjectHelper.Instance.GetCurrentFolderPath();
            if (projectBasePath == null)
            {
                ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI: Error", "We could not find the solution root path.", ToastLevel.Error, 5);
                return;
            }

            // Check if the file path is valid
            if (string.IsNullOrEmpty(filePath))
            {
                ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI: Error", "Invalid file path.", ToastLevel.Error, 5);
                return;
            }

            // Backslashes in the written path are turned into slashes by NormalizePath when the
            // rules are loaded.
            var relativePath = ToRelativePath(filePath, projectBasePath);
            AddToLanviFenIgnore(projectBasePath, relativePath);

            string ignoreFilePath = Path.Combine(projectBasePath, Constants.LanviFenIgnoreFileName);

            if (File.Exists(ignoreFilePath))
            {
                // The shell services below are used on the main thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                var serviceProvider = Package.GetGlobalService(typeof(SVsServiceProvider)) as IServiceProvider;
                var openDocumentService = serviceProvider?.GetService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;

                if (openDocumentService != null)
                {
                    var logicalView = VSConstants.LOGVIEWID_Primary;
                    IVsWindowFrame windowFrame;
                    string fullPath = Path.GetFullPath(ignoreFilePath);
                    // The window is shown only when the open succeeds and returns a frame.
                    if (ErrorHandler.Succeeded(openDocumentService.OpenDocumentViaProject(fullPath, ref logicalView, out _, out _, out _, out windowFrame)) && windowFrame != null)
                    {
                        windowFrame.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Creates an empty ignore file and adds it to the solution's "Solution Items" folder, but
        /// only if it does not exist yet; this runs on the UI thread.
        /// </summary>
        public async Task CreateLanviFenIgnoreAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var ignoreFilePath = Path.Combine(ProjectHelper.Instance.GetCurrentFolderPath(), Constants.LanviFenIgnoreFileName);

            if (!File.Exists(ignoreFilePath))
            {
                // Starts empty, so it adds no rules until it is edited.
                File.WriteAllText(ignoreFilePath, "");

                DTE dte = DTEHelper.GetDTE();
                // Solution.AddFromFile takes project files only; a plain file goes into a
                // solution folder.
                var solutionItems = dte.Solution.Projects.Cast<Project>().FirstOrDefault(p => p.Kind == ProjectKinds.vsProjectKindSolutionFolder && p.Name == "Solution Items")
                    ?? ((Solution2)dte.Solution).AddSolutionFolder("Solution Items");
                solutionItems.ProjectItems.AddFromFile(ignoreFilePath);
            }
        }

        /// <summary>
        /// Reads both rule files again, e.g. after the ignore file was edited.
        /// </summary>
        public void Reload()
        {
            LoadMismatchPatterns();
        }
    }
}
