using EnvDTE80;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace WellaVik.SystemFiles
{
    public class SolutionFiles
    {
        private readonly DTE2 _dte;
        public static SolutionFiles Instance { get; private set; }
        public SolutionFiles(DTE2 dte)
        {
            _dte = dte;
        }

        public static void Initialize(DTE2 dte)
        {
            Instance = new SolutionFiles(dte);
        }
        /// <summary>
        /// DTE is COM and only usable on the UI thread, so every traversal switches to the main
        /// thread first.
        /// </summary>
        public async Task<List<string>> GetProjectFilesAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var files = new List<string>();

            // Solution folders show up as projects whose ProjectItems hold nested projects,
            // reached through each item's SubProject in the recursion on sub-items.
            foreach (EnvDTE.Project p in _dte.Solution.Projects)
            {
                await GetProjectItemsAsync(p.ProjectItems, files);
            }

            return files;
        }
        public async Task<Dictionary<string, string>> GetProjectFileContentsAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var fileContents = new Dictionary<string, string>();

            foreach (EnvDTE.Project p in _dte.Solution.Projects)
            {
                await GetProjectItemsWithContentsAsync(p.ProjectItems, fileContents);
            }

            return fileContents;
        }
        
        private async Task GetProjectItemsAsync(EnvDTE.ProjectItems projectItems, List<string> files)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (projectItems == null)
                return;

            foreach (EnvDTE.ProjectItem pi in projectItems)
            {
                // FileNames is indexed from 1, so the loop runs from 1 through FileCount
                // inclusive.
                if (pi.FileCount > 0)
                {
                    // pi.get_FileNames(1) is the full path name to the first file associated with the project item.
                    for (short idx = 1; idx <= pi.FileCount; idx++)
                        files.Add(pi.get_FileNames(idx));
                }

                // Recursion covers folders, nested items and projects nested in a solution
                // folder. A null ProjectItems ends the recursion at the check above.
                await GetProjectItemsAsync(pi.SubProject?.ProjectItems ?? pi.ProjectItems, files);
            }
        } 
        
        private async Task GetProjectItemsWithContentsAsync(EnvDTE.ProjectItems projectItems, Dictionary<string, string> fileContents)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (projectItems == null)
                return;

            foreach (EnvDTE.ProjectItem pi in projectItems)
            {
                if (pi.FileCount > 0)
                {
                    for (short idx = 1; idx <= pi.FileCount; idx++)
                    {
                        var filePath = pi.get_FileNames(idx);

                        // Missing files are skipped. Paths are dictionary keys, so a file listed
                        // twice is read twice but stored once, with the later read winning. Every
                        // file is read fully into memory, on the UI thread.
                        if (File.Exists(filePath))
                        {
                            var fileContent = File.ReadAllText(filePath);
                            fileContents[filePath] = fileContent;
                        }
                    }
                }

                // Recursively process sub-items and projects nested in a solution folder
                await GetProjectItemsWithContentsAsync(pi.SubProject?.ProjectItems ?? pi.ProjectItems, fileContents);
            }
        }
    }
}
