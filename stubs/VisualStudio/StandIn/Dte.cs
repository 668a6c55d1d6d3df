// Stand-in for Visual Studio: the automation object (EnvDTE.DTE / EnvDTE80.DTE2) over a solution
// folder on disk: its projects and their files, the open documents and the active one, document
// and text editor events, the status bar and the main window.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;

namespace Microsoft.VisualStudio.StandIn
{
    internal sealed class Dte : DTE, DTE2, Events, DocumentEvents, TextEditorEvents, Solution2, Window, StatusBar
    {
        private static readonly string[] SkippedFolders = { "bin", "obj", "node_modules" };

        private readonly VisualStudioHost _host;
        private readonly List<ProjectNode> _projects = new List<ProjectNode>();
        private readonly List<OpenDocument> _documents = new List<OpenDocument>();
        private string _statusText = "";

        public Dte(VisualStudioHost host)
        {
            _host = host;
        }

        public string Folder { get; private set; }
        public IReadOnlyList<OpenDocument> OpenDocuments => _documents;
        public OpenDocument Active { get; private set; }

        // ----- solution -----

        /// <summary>
        /// Opens the folder as the solution: its .sln file if it has one, and every project file
        /// under it (outside bin, obj and hidden folders).
        /// </summary>
        public void Open(string folder)
        {
            Folder = Path.GetFullPath(folder);
            var sln = Directory.GetFiles(Folder, "*.sln").OrderBy(f => f).FirstOrDefault();
            FullName = sln ?? Path.Combine(Folder, Path.GetFileName(Folder) + ".sln");
            _projects.Clear();
            _projects.AddRange(FindProjectFiles(Folder).Select(file => new ProjectNode(file, Path.GetFileNameWithoutExtension(file))));
        }

        public IReadOnlyList<ProjectNode> ProjectNodes => _projects;

        private static IEnumerable<string> FindProjectFiles(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.*proj").OrderBy(f => f))
            {
                yield return file;
            }
            foreach (var sub in Directory.GetDirectories(folder).Where(IsListed).OrderBy(d => d))
            {
                foreach (var file in FindProjectFiles(sub))
                {
                    yield return file;
                }
            }
        }

        internal static bool IsListed(string path)
        {
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            return !name.StartsWith(".") && !SkippedFolders.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The project item of a file: from the project whose folder holds it, else from the
        /// Miscellaneous Files project.
        /// </summary>
        public ProjectItem ItemOf(string fullName)
        {
            var project = _projects.Where(p => p.Directory != null && fullName.StartsWith(p.Directory + Path.DirectorySeparatorChar))
                .OrderByDescending(p => p.Directory.Length).FirstOrDefault()
                ?? new ProjectNode(null, "Miscellaneous Files");
            return new ProjectItemNode(project, fullName);
        }

        public string FullName { get; private set; } = "";

        public Projects Projects => new ItemList(_projects);

        /// <summary>
        /// Adds a project to the solution from its project file; as in Visual Studio, any other
        /// file is refused.
        /// </summary>
        public Project AddFromFile(string FileName, bool Exclusive = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var project = ProjectNode.FromFile(FileName);
            _projects.Add(project);
            Console.WriteLine($"[Visual Studio] added to the solution: {FileName}");
            return project;
        }

        /// <summary>
        /// Adds a solution folder, listed as a project; Visual Studio refuses a second folder of
        /// the same name.
        /// </summary>
        public Project AddSolutionFolder(string Name)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_projects.Any(p => p.Kind == ProjectKinds.vsProjectKindSolutionFolder && p.Name == Name))
            {
                throw new ArgumentException($"A solution folder named {Name} already exists.");
            }
            var folder = new ProjectNode(null, Name);
            _projects.Add(folder);
            return folder;
        }

        /// <summary>
        /// The item of a file in a project with a folder, or null.
        /// </summary>
        public ProjectItem FindProjectItem(string FileName)
        {
            var item = ItemOf(Path.GetFullPath(FileName));
            return ((ProjectNode)item.ContainingProject).Directory != null && File.Exists(FileName) ? item : null;
        }

        public void Remove(Project proj) => _projects.Remove((ProjectNode)proj);

        // ----- DTE -----

        public Solution Solution => this;
        public Document ActiveDocument => Active;
        public Documents Documents => new ItemList(_documents);
        public Events Events => this;
        public Window MainWindow => this;
        public StatusBar StatusBar => this;

        /// <summary>
        /// The projects selected in Solution Explorer: here the project of the active document.
        /// </summary>
        public object ActiveSolutionProjects
        {
            get
            {
                var project = Active == null ? null : ItemOf(Active.FullName).ContainingProject as ProjectNode;
                return project?.Directory != null ? new object[] { project } : new object[0];
            }
        }

        public void ExecuteCommand(string CommandName, string CommandArgs = "")
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _host.RecordCommand(CommandName, CommandArgs);
        }

        public DocumentEvents DocumentEvents => this;
        public TextEditorEvents TextEditorEvents => this;

        public event _dispDocumentEvents_DocumentSavedEventHandler DocumentSaved;
        public event _dispDocumentEvents_DocumentClosingEventHandler DocumentClosing;
        public event _dispDocumentEvents_DocumentOpenedEventHandler DocumentOpened;
        public event _dispTextEditorEvents_LineChangedEventHandler LineChanged;

        public void RaiseLineChanged(TextPoint start, TextPoint end, int hint) => LineChanged?.Invoke(start, end, hint);

        // ----- documents -----

        public OpenDocument Find(string fullName) =>
            _documents.FirstOrDefault(d => string.Equals(d.FullName, fullName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Opens the file as a document (once), firing DocumentOpened; activate makes it the
        /// active document.
        /// </summary>
        public OpenDocument OpenFile(string fullName, bool activate)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!File.Exists(fullName))
            {
                throw new FileNotFoundException("The file does not exist.", fullName);
            }
            var document = Find(fullName);
            if (document == null)
            {
                document = new OpenDocument(_host, fullName);
                _documents.Add(document);
                DocumentOpened?.Invoke(document);
            }
            if (activate)
            {
                Active = document;
            }
            return document;
        }

        public void Activate(OpenDocument document) => Active = document;

        public void SaveDocument(OpenDocument document)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            File.WriteAllText(document.FullName, document.Text);
            document.Saved = true;
            DocumentSaved?.Invoke(document);
        }

        /// <summary>
        /// Fires DocumentClosing and closes the document without saving it.
        /// </summary>
        public void CloseDocument(OpenDocument document)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            DocumentClosing?.Invoke(document);
            _documents.Remove(document);
            if (Active == document)
            {
                Active = _documents.LastOrDefault();
            }
        }

        // ----- main window and status bar -----

        public IntPtr HWnd => IntPtr.Zero;

        public string Caption { get; set; } = "Visual Studio (stand-in)";

        public string Text
        {
            get => _statusText;
            set
            {
                _statusText = value ?? "";
                Console.WriteLine($"[Visual Studio] status bar: {_statusText}");
            }
        }
    }

    /// <summary>
    /// A project: its file and folder, and the files and folders under that folder, read from
    /// disk each time they are listed. Projects without a folder are solution folders: they list
    /// only the files added to them and the projects nested in them, each as an item whose
    /// SubProject is that project.
    /// </summary>
    internal sealed class ProjectNode : Project, SolutionFolder
    {
        public ProjectNode(string file, string name)
        {
            FullName = file ?? "";
            Name = name;
            Directory = file == null ? null : Path.GetDirectoryName(file);
        }

        public static ProjectNode FromFile(string file)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("The file does not exist.", file);
            }
            if (!Path.GetExtension(file).EndsWith("proj", StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Runtime.InteropServices.COMException($"The project file '{file}' cannot be opened. The project type is not supported by this installation.");
            }
            return new ProjectNode(Path.GetFullPath(file), Path.GetFileNameWithoutExtension(file));
        }

        public string Name { get; set; }
        public string FullName { get; }
        public string Directory { get; }
        public List<string> AddedFiles { get; } = new List<string>();
        public List<ProjectNode> NestedProjects { get; } = new List<ProjectNode>();

        /// <summary>
        /// The project file's path (Visual Studio gives it relative to the solution folder;
        /// GetProjectOfUniqueName takes both), or a solution folder's name.
        /// </summary>
        public string UniqueName => Directory == null ? Name : FullName;
        public string Kind => Directory == null ? ProjectKinds.vsProjectKindSolutionFolder : "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        public object Object => Directory == null ? this : null;

        public ProjectItems ProjectItems => new ItemList(Directory == null
            ? AddedFiles.Select(f => new ProjectItemNode(this, f)).Concat(NestedProjects.Select(p => new ProjectItemNode(this, p.FullName, p)))
            : ProjectItemNode.Children(this, Directory).Concat(AddedFiles.Select(f => new ProjectItemNode(this, f))), this);

        /// <summary>
        /// Adds a project to this solution folder from its project file.
        /// </summary>
        public Project AddFromFile(string FileName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var project = FromFile(FileName);
            NestedProjects.Add(project);
            return project;
        }
    }

    /// <summary>
    /// A file or folder of a project. A folder's file name ends with a separator, as in the IDE.
    /// </summary>
    internal sealed class ProjectItemNode : ProjectItem
    {
        private readonly string _path;
        private readonly bool _isFolder;

        public ProjectItemNode(Project project, string path, Project subProject = null)
        {
            ContainingProject = project;
            SubProject = subProject;
            _path = path;
            _isFolder = System.IO.Directory.Exists(path);
            Name = subProject?.Name ?? Path.GetFileName(path);
        }

        public static IEnumerable<ProjectItemNode> Children(ProjectNode project, string folder)
        {
            var folders = System.IO.Directory.GetDirectories(folder)
                .Where(d => Dte.IsListed(d) && !System.IO.Directory.GetFiles(d, "*.*proj").Any());
            var files = System.IO.Directory.GetFiles(folder)
                .Where(f => !string.Equals(f, project.FullName, StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(f).StartsWith("."));
            return folders.OrderBy(d => d).Concat(files.OrderBy(f => f)).Select(p => new ProjectItemNode(project, p)).ToList();
        }

        public string Name { get; set; }
        public short FileCount => 1;
        public Project ContainingProject { get; }
        public Project SubProject { get; }

        public string get_FileNames(short index)
        {
            if (index != 1)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return _isFolder ? _path + Path.DirectorySeparatorChar : _path;
        }

        public ProjectItems ProjectItems => new ItemList(_isFolder && ContainingProject is ProjectNode project
            ? Children(project, _path)
            : Enumerable.Empty<ProjectItemNode>());
    }

    /// <summary>
    /// A collection of the automation model; Item counts from 1 or takes a name. A project's items
    /// take a file added to the project.
    /// </summary>
    internal sealed class ItemList : Documents, Projects, ProjectItems
    {
        private readonly List<object> _items;
        private readonly ProjectNode _project;

        public ItemList(IEnumerable items, ProjectNode project = null)
        {
            _items = items.Cast<object>().ToList();
            _project = project;
        }

        public ProjectItem AddFromFile(string FileName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_project == null || !File.Exists(FileName))
            {
                throw new InvalidOperationException($"{FileName} cannot be added here.");
            }
            _project.AddedFiles.Add(Path.GetFullPath(FileName));
            Console.WriteLine($"[Visual Studio] added to {_project.Name}: {FileName}");
            return new ProjectItemNode(_project, Path.GetFullPath(FileName));
        }

        public int Count => _items.Count;

        public Document Item(object index)
        {
            if (index is string name)
            {
                return _items.OfType<Document>().FirstOrDefault(d => d.Name == name || d.FullName == name)
                    ?? throw new ArgumentException($"No document named {name}.");
            }
            int i = Convert.ToInt32(index);
            if (i < 1 || i > _items.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return (Document)_items[i - 1];
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
