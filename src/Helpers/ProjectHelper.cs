/*
 * Finds the folder of the active project or the solution and turns that path into a stable SHA-256
 * hex identifier. It also looks up the project and top-level items of the document being edited.
 * GetUniqueProjectIdentifier falls back from the active project folder, to the solution-or-project
 * path, then to a folder path. The shared Instance stays null until Initialize runs, and the
 * methods that read the DTE throw unless called on the UI thread.
 */
using System;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WellaVik.Helpers
{
    public class ProjectHelper
    {
        /// <summary>
        /// Every DTE query below reads through this object; a null one fails with
        /// NullReferenceException at the first member access.
        /// </summary>
        private readonly DTE2 _dte;

        // #######################################################################################################
        //                                             SINGLETON
        // #######################################################################################################

        public static ProjectHelper Instance { get; private set; }

        public ProjectHelper(DTE2 dte)
        {
            _dte = dte;
        }

        // #######################################################################################################
        //                                              UTILS
        // #######################################################################################################

        private string ActiveProjectFullNameToPath(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            const string projFile = ".csproj";
            var projFileName = project.Name + projFile;
            // Strips "<Name>.csproj" from the full name to leave the project folder. For example,
            // Name "App" and FullName "C:\src\App\App.csproj" give "C:\src\App\". A project file
            // with another extension, or one whose file name differs from the project name, comes
            // back unchanged as the file path.
            return project.FullName.Contains(projFileName)
                ? project.FullName.Replace(projFileName, "")
                : project.FullName;
        }

        private string GetActiveProjectPath()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Only the first selected project is used; an empty or non-array selection gives null.
            if (_dte.ActiveSolutionProjects is Array activeSolutionProjects && activeSolutionProjects.Length > 0)
            {
                if (activeSolutionProjects.GetValue(0) is Project project)
                {
                    var activeProjectPath = ActiveProjectFullNameToPath(project);
                    // An empty path falls through to null so callers can try the next source.
                    if (!string.IsNullOrEmpty(activeProjectPath))
                    {
                        return activeProjectPath;
                    }
                }
            }
            return null;
        }

        private string GetSolutionPath()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (_dte.Solution != null && !string.IsNullOrEmpty(_dte.Solution.FullName))
            {
                // The project folder is preferred only when exactly one project is selected; with
                // none or several, the solution file path is returned.
                if (_dte.ActiveSolutionProjects is Array { Length: 1 })
                {
                    var activeProjectPath = GetActiveProjectPath();
                    if (!string.IsNullOrEmpty(activeProjectPath))
                    {
                        return activeProjectPath;
                    }
                }
                return _dte.Solution.FullName;
            }
            return null;
        }

        public string GetCurrentFolderPath()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var solutionPath = GetSolutionPath();
            // GetDirectoryName handles both shapes: "C:\src\App\" gives "C:\src\App" and
            // "C:\src\Sln.sln" gives "C:\src". A null path gives null, which drops to the
            // process's working directory.
            var folderPath = Path.GetDirectoryName(solutionPath);
            if (!string.IsNullOrEmpty(folderPath))
            {
                return folderPath;
            }

            return Directory.GetCurrentDirectory();
        }

        private string GenerateUniqueIdentifier(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                // SHA-256 over the UTF-8 bytes yields 32 bytes, each written as two lowercase hex
                // digits, so the result is a 64-character string. Equal inputs give equal strings,
                // so the same path maps to the same identifier.
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                foreach (var b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public EnvDTE.Project GetCurrentProject()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Uses the project of the active document, not the project selected in Solution
            // Explorer, so with no open document the result is null.
            var activeDocument = _dte.ActiveDocument;
            if (activeDocument != null)
            {
                // A loose file has no ProjectItem, and then there is no project.
                return activeDocument.ProjectItem?.ContainingProject;
            }

            return null;
        }

        public ProjectItem GetFileInCurrentProject(string fileName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            var currentProject = GetCurrentProject();

            if (currentProject != null)
            {
                // Only the project's top-level items are searched, in order, with names compared
                // case-insensitively. Files inside subfolders are not found, and the first match
                // wins.
                foreach (ProjectItem item in currentProject.ProjectItems)
                {
                    if (item.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        // #######################################################################################################
        //                                            METHODS
        // #######################################################################################################

        public string GetUniqueProjectIdentifier()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Stops at the first non-empty source. The hash depends on which source answered: with
            // a project selected it hashes the project folder, otherwise the solution file path.
            // The same solution can therefore yield different identifiers as the selection
            // changes.
            var activeProjectPath = GetActiveProjectPath();
            if (string.IsNullOrEmpty(activeProjectPath))
            {
                activeProjectPath = GetSolutionPath();
            }
            if (string.IsNullOrEmpty(activeProjectPath))
            {
                activeProjectPath = GetCurrentFolderPath();
            }
            if (string.IsNullOrEmpty(activeProjectPath))
            {
                return ""; // Should never happen
            }
            return GenerateUniqueIdentifier(activeProjectPath);
        }

        // #######################################################################################################
        //                                         BOILER PLATE
        // #######################################################################################################

        public static void Initialize(DTE2 dte)
        {
            // Replaces any earlier instance; code reading Instance before this call gets null.
            Instance = new ProjectHelper(dte);
        }
    }
}
