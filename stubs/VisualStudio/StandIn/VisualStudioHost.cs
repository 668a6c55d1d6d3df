// Stand-in for Visual Studio: the host itself. The host program and the tests drive it, doing
// what a person does in the IDE: open a solution folder, load a package, open, select in, edit,
// save and close documents, run menu commands, cancel the wait dialog, switch the theme; and read
// back what the IDE shows: documents, status bar, message boxes, wait dialogs and tasks.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TaskStatusCenter;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.StandIn
{
    /// <summary>
    /// A message box the IDE showed.
    /// </summary>
    public sealed class MessageBoxRecord
    {
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public OLEMSGICON Icon { get; internal set; }
        public OLEMSGBUTTON Buttons { get; internal set; }
        public int Result { get; internal set; }
    }

    public sealed class VisualStudioHost : IDisposable
    {
        /// <summary>
        /// The message the shell broadcasts when the colour theme changes.
        /// </summary>
        public const uint WM_THEMECHANGED = 0x031A;

        private readonly MainThread _mainThread;
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        private readonly ShellServices _shell;
        private readonly List<Package> _packages = new List<Package>();
        private readonly List<OleMenuCommandService> _commandServices = new List<OleMenuCommandService>();
        private readonly List<Exception> _unhandled = new List<Exception>();
        private readonly List<MessageBoxRecord> _messageBoxes = new List<MessageBoxRecord>();
        private readonly List<WaitDialog> _waitDialogs = new List<WaitDialog>();
        private readonly List<TaskCenterTask> _tasks = new List<TaskCenterTask>();
        private readonly List<string> _executedCommands = new List<string>();
        private readonly List<string> _toolWindowsShown = new List<string>();
        private readonly Dictionary<string, int> _fileIcons = new Dictionary<string, int>();

        /// <summary>
        /// The running host; the SDK's static entry points (ServiceProvider.GlobalProvider,
        /// Package.GetGlobalService, ThreadHelper) answer from it.
        /// </summary>
        public static VisualStudioHost Current { get; private set; }

        private VisualStudioHost(string solutionFolder, string settingsFile)
        {
            SolutionFolder = Path.GetFullPath(solutionFolder);
            SettingsFile = Path.GetFullPath(settingsFile);
            _mainThread = new MainThread(exception => { lock (_unhandled) { _unhandled.Add(exception); } });
            JoinableTaskContext = new JoinableTaskContext(_mainThread.Thread, _mainThread);
            GlobalProvider = new ServiceProvider(this);
            Dte = new Dte(this);
            _shell = new ShellServices(this);

            var settings = new JsonSettingsStore(SettingsFile);
            _services[typeof(SDTE)] = Dte;
            _services[typeof(EnvDTE.DTE)] = Dte;
            _services[typeof(DTE2)] = Dte;
            _services[typeof(SVsSettingsManager)] = settings;
            _services[typeof(SVsServiceProvider)] = GlobalProvider;
            foreach (var id in new[] { typeof(SVsSolution), typeof(SVsShell), typeof(SVsUIShell), typeof(SVsUIShellOpenDocument),
                typeof(SVsRunningDocumentTable), typeof(SVsTextManager), typeof(SComponentModel), typeof(SVsThreadedWaitDialogFactory),
                typeof(SVsTaskStatusCenterService), typeof(SVsImageService) })
            {
                _services[id] = _shell;
            }
        }

        /// <summary>
        /// Starts the IDE with its main thread, on a solution folder (not opened yet: see
        /// OpenSolution) and a settings file (a JSON file, created when first written).
        /// </summary>
        public static VisualStudioHost Start(string solutionFolder, string settingsFile)
        {
            if (Current != null)
            {
                throw new InvalidOperationException("A Visual Studio stand-in is already running; dispose it first.");
            }
            Current = new VisualStudioHost(solutionFolder, settingsFile);
            return Current;
        }

        public string SolutionFolder { get; }
        public string SettingsFile { get; }
        public string ReleaseVersion { get; set; } = "17.14.36310.24";
        public bool IsDarkTheme { get; private set; }
        public JoinableTaskContext JoinableTaskContext { get; }
        public JoinableTaskFactory JoinableTaskFactory => JoinableTaskContext.Factory;
        public bool IsMainThread => _mainThread.IsCurrent;
        internal ServiceProvider GlobalProvider { get; }
        internal Dte Dte { get; }

        /// <summary>
        /// The automation object, as the extension gets it.
        /// </summary>
        public DTE2 DTE => Dte;

        public object GetService(Type serviceType) => serviceType != null && _services.TryGetValue(serviceType, out var service) ? service : null;

        // ----- the main thread -----

        /// <summary>
        /// Runs the work on the main thread and returns its task, without blocking the caller.
        /// </summary>
        public Task InvokeAsync(Func<Task> action) => JoinableTaskFactory.RunAsync(async () =>
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            await action();
        }).Task;

        public Task<T> InvokeAsync<T>(Func<Task<T>> action) => JoinableTaskFactory.RunAsync(async () =>
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            return await action();
        }).Task;

        /// <summary>
        /// Runs the work on the main thread and waits for it; an exception comes out here.
        /// </summary>
        public void Run(Func<Task> action) => JoinableTaskFactory.Run(() => InvokeAsync(action));

        public T Run<T>(Func<Task<T>> action) => JoinableTaskFactory.Run(() => InvokeAsync(action));

        public void Run(Action action) => Run(() => { action(); return Task.CompletedTask; });

        public T Invoke<T>(Func<T> function) => Run(() => Task.FromResult(function()));

        /// <summary>
        /// Exceptions that escaped to the main thread's loop (async void handlers, for one).
        /// </summary>
        public IReadOnlyList<Exception> UnhandledExceptions
        {
            get { lock (_unhandled) { return _unhandled.ToList(); } }
        }

        // ----- packages and commands -----

        /// <summary>
        /// Loads a package as the IDE does: creates it, sites it and runs its InitializeAsync on
        /// the main thread.
        /// </summary>
        public Task<T> LoadPackageAsync<T>() where T : AsyncPackage, new() => InvokeAsync(async () =>
        {
            var package = new T();
            package.SetSite(this);
            _packages.Add(package);
            await package.InitializeByHostAsync(new Progress<ServiceProgressData>(data => Console.WriteLine($"[Visual Studio] loading {typeof(T).Name}: {data.WaitMessage}")));
            Console.WriteLine($"[Visual Studio] loaded {typeof(T).FullName}");
            return package;
        });

        public T LoadPackage<T>() where T : AsyncPackage, new() => Run(() => LoadPackageAsync<T>());

        internal void AddCommandService(OleMenuCommandService service)
        {
            lock (_commandServices)
            {
                _commandServices.Add(service);
            }
        }

        /// <summary>
        /// Every command the loaded packages registered, in order.
        /// </summary>
        public IReadOnlyList<CommandID> Commands
        {
            get { lock (_commandServices) { return _commandServices.SelectMany(s => s.AddedCommands).ToList(); } }
        }

        public bool IsCommandRegistered(Guid menuGroup, int commandId) => FindCommand(new CommandID(menuGroup, commandId)) != null;

        private MenuCommand FindCommand(CommandID id)
        {
            lock (_commandServices)
            {
                return _commandServices.Select(s => s.FindCommand(id)).FirstOrDefault(c => c != null);
            }
        }

        /// <summary>
        /// Runs a menu command, as a click on its menu item does: on the main thread, returning
        /// when its handler returns (an async handler goes on by itself).
        /// </summary>
        public void InvokeCommand(Guid menuGroup, int commandId)
        {
            var command = FindCommand(new CommandID(menuGroup, commandId))
                ?? throw new InvalidOperationException($"No command {menuGroup} {commandId} is registered.");
            Console.WriteLine($"[Visual Studio] command {menuGroup} {commandId}");
            Run(() => command.Invoke());
        }

        /// <summary>
        /// Changes the options page as a person does in Tools > Options, and saves it.
        /// </summary>
        public void SetOptions<TPage>(Action<TPage> change) where TPage : DialogPage, new() => Run(() =>
        {
            var page = _packages
                .Where(p => p.GetType().GetCustomAttributes(typeof(ProvideOptionPageAttribute), true).Cast<ProvideOptionPageAttribute>().Any(a => a.PageType == typeof(TPage)))
                .Select(p => (TPage)p.GetDialogPage(typeof(TPage))).FirstOrDefault();
            if (page == null)
            {
                page = new TPage();
                page.LoadSettingsFromStorage();
            }
            change(page);
            page.SaveSettingsToStorage();
        });

        // ----- solution and documents -----

        /// <summary>
        /// Opens the solution folder: its projects are read from disk, and the advised solution
        /// event handlers get OnAfterOpenProject for each project, then OnAfterOpenSolution.
        /// </summary>
        public void OpenSolution() => Run(() =>
        {
            Dte.Open(SolutionFolder);
            Console.WriteLine($"[Visual Studio] opened solution {Dte.FullName}");
            foreach (var sink in _shell.SolutionSinks)
            {
                foreach (var project in Dte.ProjectNodes)
                {
                    sink.OnAfterOpenProject(new ProjectHierarchy(this, project), 0);
                }
                sink.OnAfterOpenSolution(null, 0);
            }
        });

        private string Resolve(string path) => Path.GetFullPath(Path.Combine(SolutionFolder, path));

        private OpenDocument ActiveOrThrow => Dte.Active ?? throw new InvalidOperationException("No document is active.");

        /// <summary>
        /// Opens a file (relative to the solution folder, or absolute) as the active document.
        /// </summary>
        public void OpenDocument(string path) => Run(() => { Dte.OpenFile(Resolve(path), activate: true); });

        public string ActiveDocumentPath => Invoke(() => Dte.Active?.FullName);

        public IReadOnlyList<string> OpenDocuments => Invoke(() => Dte.OpenDocuments.Select(d => d.FullName).ToList());

        /// <summary>
        /// The text of an open document as the editor holds it (saved or not); the active one
        /// when no path is given.
        /// </summary>
        public string GetDocumentText(string path = null) => Invoke(() =>
            (path == null ? ActiveOrThrow : Dte.Find(Resolve(path)) ?? throw new InvalidOperationException($"{path} is not open.")).Text);

        /// <summary>
        /// Selects whole lines of the active document, from the start of startLine to the end of
        /// endLine (1-based); the caret goes to the end.
        /// </summary>
        public void Select(int startLine, int endLine) => Run(() =>
        {
            var document = ActiveOrThrow;
            document.SetSelection(document.LineStart(startLine - 1), document.LineEnd(endLine - 1));
        });

        /// <summary>
        /// Selects from (startLine, startColumn) to (endLine, endColumn), 1-based; equal ends put
        /// only the caret there.
        /// </summary>
        public void Select(int startLine, int startColumn, int endLine, int endColumn) => Run(() =>
        {
            var document = ActiveOrThrow;
            document.SetSelection(document.Offset(startLine - 1, startColumn - 1), document.Offset(endLine - 1, endColumn - 1));
        });

        public string SelectedText => Invoke(() => ((EnvDTE.TextSelection)ActiveOrThrow.Selection).Text);

        /// <summary>
        /// Types (or pastes) text over the selection of the active document.
        /// </summary>
        public void TypeText(string text) => Run(() =>
        {
            var document = ActiveOrThrow;
            document.Replace(document.SelectionStart, document.SelectionEnd - document.SelectionStart, text);
        });

        /// <summary>
        /// Saves the active document (or the open document at path) to disk.
        /// </summary>
        public void Save(string path = null) => Run(() =>
            Dte.SaveDocument(path == null ? ActiveOrThrow : Dte.Find(Resolve(path)) ?? throw new InvalidOperationException($"{path} is not open.")));

        /// <summary>
        /// Closes the active document (or the open document at path) without saving it.
        /// </summary>
        public void Close(string path = null) => Run(() =>
            Dte.CloseDocument(path == null ? ActiveOrThrow : Dte.Find(Resolve(path)) ?? throw new InvalidOperationException($"{path} is not open.")));

        // ----- shell -----

        /// <summary>
        /// Switches the colour theme and broadcasts WM_THEMECHANGED to the advised handlers.
        /// </summary>
        public void SwitchTheme(bool dark) => Run(() =>
        {
            IsDarkTheme = dark;
            Console.WriteLine($"[Visual Studio] theme: {(dark ? "dark" : "light")}");
            foreach (var sink in _shell.BroadcastSinks)
            {
                sink.OnBroadcastMessage(WM_THEMECHANGED, IntPtr.Zero, IntPtr.Zero);
            }
        });

        public string StatusBarText => Dte.Text;

        internal int ShowMessageBox(string title, string message, OLEMSGICON icon, OLEMSGBUTTON buttons, OLEMSGDEFBUTTON defaultButton)
        {
            // IDOK 1, IDCANCEL 2, IDABORT 3, IDRETRY 4, IDIGNORE 5, IDYES 6, IDNO 7, per button set.
            var answers = new Dictionary<OLEMSGBUTTON, int[]>
            {
                { OLEMSGBUTTON.OLEMSGBUTTON_OK, new[] { 1 } },
                { OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL, new[] { 1, 2 } },
                { OLEMSGBUTTON.OLEMSGBUTTON_ABORTRETRYIGNORE, new[] { 3, 4, 5 } },
                { OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL, new[] { 6, 7, 2 } },
                { OLEMSGBUTTON.OLEMSGBUTTON_YESNO, new[] { 6, 7 } },
                { OLEMSGBUTTON.OLEMSGBUTTON_RETRYCANCEL, new[] { 4, 2 } },
                { OLEMSGBUTTON.OLEMSGBUTTON_YESALLNOCANCEL, new[] { 6, 7, 2 } },
            }[buttons];
            var record = new MessageBoxRecord
            {
                Title = title,
                Message = message,
                Icon = icon,
                Buttons = buttons,
                Result = answers[Math.Min((int)defaultButton, answers.Length - 1)]
            };
            lock (_messageBoxes)
            {
                _messageBoxes.Add(record);
            }
            Console.WriteLine($"[Visual Studio] message box \"{title}\": {message}");
            return record.Result;
        }

        public IReadOnlyList<MessageBoxRecord> MessageBoxes
        {
            get { lock (_messageBoxes) { return _messageBoxes.ToList(); } }
        }

        internal void AddWaitDialog(WaitDialog dialog)
        {
            lock (_waitDialogs) { _waitDialogs.Add(dialog); }
        }

        /// <summary>
        /// Every wait dialog created, in order.
        /// </summary>
        public IReadOnlyList<WaitDialog> WaitDialogs
        {
            get { lock (_waitDialogs) { return _waitDialogs.ToList(); } }
        }

        /// <summary>
        /// Presses Cancel on the open wait dialog; false when none is open and cancellable.
        /// </summary>
        public bool CancelWaitDialog()
        {
            var dialog = WaitDialogs.LastOrDefault(d => d.IsOpen);
            return dialog != null && dialog.Cancel();
        }

        internal void AddTask(TaskCenterTask task)
        {
            lock (_tasks) { _tasks.Add(task); }
        }

        /// <summary>
        /// Every task registered in the task status center, in order.
        /// </summary>
        public IReadOnlyList<TaskCenterTask> Tasks
        {
            get { lock (_tasks) { return _tasks.ToList(); } }
        }

        internal void RecordCommand(string name, string args)
        {
            lock (_executedCommands) { _executedCommands.Add(string.IsNullOrEmpty(args) ? name : $"{name} {args}"); }
            Console.WriteLine($"[Visual Studio] executed {name} {args}");
        }

        /// <summary>
        /// Named IDE commands run through DTE.ExecuteCommand ("Tools.Options", ...), with their
        /// arguments after a space.
        /// </summary>
        public IReadOnlyList<string> ExecutedCommands
        {
            get { lock (_executedCommands) { return _executedCommands.ToList(); } }
        }

        internal void RecordToolWindowShown(string caption)
        {
            lock (_toolWindowsShown) { _toolWindowsShown.Add(caption); }
            Console.WriteLine($"[Visual Studio] tool window shown: {caption}");
        }

        public IReadOnlyList<string> ToolWindowsShown
        {
            get { lock (_toolWindowsShown) { return _toolWindowsShown.ToList(); } }
        }

        internal void RecordFileIcon(string path, int imageId)
        {
            lock (_fileIcons) { _fileIcons[path] = imageId; }
        }

        /// <summary>
        /// The image id (KnownMonikers) last set as each file's icon in Solution Explorer.
        /// </summary>
        public IReadOnlyDictionary<string, int> FileIcons
        {
            get { lock (_fileIcons) { return new Dictionary<string, int>(_fileIcons); } }
        }

        /// <summary>
        /// Shuts the IDE down: packages are disposed (their DisposalToken is cancelled) and the
        /// main thread stops.
        /// </summary>
        public void Dispose()
        {
            foreach (var package in _packages.OfType<AsyncPackage>())
            {
                package.Dispose();
            }
            _mainThread.Stop();
            if (Current == this)
            {
                Current = null;
            }
        }
    }
}
