// Stand-in for Visual Studio: the shell services the extension asks for (solution, shell, UI
// shell, opening documents, text manager, component model, wait dialogs, task status center,
// image service), window frames and project hierarchies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TaskStatusCenter;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.VisualStudio.StandIn
{
    internal sealed class ShellServices : IVsSolution, IVsShell, IVsUIShell, IVsUIShellOpenDocument, IVsRunningDocumentTable,
        IVsTextManager, IComponentModel, IVsEditorAdaptersFactoryService, IVsThreadedWaitDialogFactory,
        IVsTaskStatusCenterService, IVsImageService2
    {
        private readonly VisualStudioHost _host;
        private readonly Dictionary<uint, IVsSolutionEvents> _solutionSinks = new Dictionary<uint, IVsSolutionEvents>();
        private readonly Dictionary<uint, IVsBroadcastMessageEvents> _broadcastSinks = new Dictionary<uint, IVsBroadcastMessageEvents>();
        private uint _nextCookie = 1;

        public ShellServices(VisualStudioHost host)
        {
            _host = host;
        }

        public IEnumerable<IVsSolutionEvents> SolutionSinks => _solutionSinks.Values.ToList();
        public IEnumerable<IVsBroadcastMessageEvents> BroadcastSinks => _broadcastSinks.Values.ToList();

        // ----- IVsSolution -----

        public int AdviseSolutionEvents(IVsSolutionEvents pSink, out uint pdwCookie)
        {
            pdwCookie = _nextCookie++;
            _solutionSinks[pdwCookie] = pSink;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Finds a project by its file, given as a full path or relative to the solution folder.
        /// </summary>
        public int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy)
        {
            var project = _host.Dte.ProjectNodes.FirstOrDefault(p => p.Directory != null && _host.Dte.Folder != null &&
                string.Equals(Path.GetFullPath(Path.Combine(_host.Dte.Folder, pszUniqueName)), p.FullName, StringComparison.OrdinalIgnoreCase));
            ppHierarchy = project == null ? null : new ProjectHierarchy(_host, project);
            return project == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        // ----- IVsShell -----

        public int GetProperty(int propid, out object pvar)
        {
            // Only the release version is answered; any other property id gives null and
            // E_INVALIDARG. The Visual Studio shell answers many properties.
            pvar = propid == (int)__VSSPROPID5.VSSPROPID_ReleaseVersion ? _host.ReleaseVersion : null;
            return pvar != null ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public int AdviseBroadcastMessages(IVsBroadcastMessageEvents pSink, out uint pdwCookie)
        {
            pdwCookie = _nextCookie++;
            _broadcastSinks[pdwCookie] = pSink;
            return VSConstants.S_OK;
        }

        public int UnadviseBroadcastMessages(uint dwCookie) =>
            _broadcastSinks.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;

        // ----- IVsUIShell: there is no native window here. -----

        public int GetDialogOwnerHwnd(out IntPtr phwnd)
        {
            // The owner handle here is always zero, so a dialog given this owner has none. In
            // Visual Studio it is the main window's handle.
            phwnd = IntPtr.Zero;
            return VSConstants.S_OK;
        }

        // ----- IVsUIShellOpenDocument -----

        public int OpenDocumentViaProject(string pszMkDocument, ref Guid rguidLogicalView, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP, out IVsUIHierarchy ppHier, out uint pitemid, out IVsWindowFrame ppWindowFrame)
        {
            // The logical view is ignored, and the service provider, hierarchy and item id always
            // come back as null or 0. Visual Studio fills them in when the file belongs to a
            // project.
            ppSP = null;
            ppHier = null;
            pitemid = 0;
            ppWindowFrame = null;
            if (!File.Exists(pszMkDocument))
            {
                return VSConstants.E_INVALIDARG;
            }
            var document = _host.Dte.OpenFile(Path.GetFullPath(pszMkDocument), activate: false);
            ppWindowFrame = new WindowFrame(_host, document.Name, document);
            return VSConstants.S_OK;
        }

        // ----- IVsTextManager: the active document's view. -----

        public int GetActiveView(int fMustHaveFocus, IVsTextBuffer pBuffer, out IVsTextView ppView)
        {
            var active = _host.Dte.Active;
            // fMustHaveFocus is ignored: the active document's view is returned whether or not it
            // has focus.
            ppView = active != null && (pBuffer == null || ReferenceEquals(pBuffer, active)) ? active : null;
            return ppView != null ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        // ----- IComponentModel, IVsEditorAdaptersFactoryService -----

        public T GetService<T>() where T : class => this as T;

        public IWpfTextView GetWpfTextView(IVsTextView viewAdapter) => viewAdapter as IWpfTextView;

        // ----- IVsThreadedWaitDialogFactory -----

        public int CreateInstance(out IVsThreadedWaitDialog2 ppIVsThreadedWaitDialog)
        {
            var dialog = new WaitDialog(_host);
            _host.AddWaitDialog(dialog);
            ppIVsThreadedWaitDialog = dialog;
            return VSConstants.S_OK;
        }

        // ----- IVsTaskStatusCenterService -----

        public ITaskHandler PreRegister(TaskHandlerOptions options, TaskProgressData data)
        {
            // Only the title and CanBeCanceled are kept. The initial progress text and percentage
            // are dropped, and ActionsAfterCompletion is ignored, so no finished task is retained
            // or notified as Visual Studio would.
            var task = new TaskCenterTask(options.Title, data);
            _host.AddTask(task);
            return task;
        }

        // ----- IVsImageService2 -----

        public IVsUIObject GetImage(ImageMoniker moniker, ImageAttributes attributes) => new ImageObject(moniker);
    }

    /// <summary>
    /// The frame of a document or a tool window; Show makes the document active, or records the
    /// tool window as shown.
    /// </summary>
    internal sealed class WindowFrame : IVsWindowFrame
    {
        private readonly VisualStudioHost _host;
        private readonly string _caption;
        private readonly OpenDocument _document;

        public WindowFrame(VisualStudioHost host, string caption, OpenDocument document)
        {
            _host = host;
            _caption = caption;
            _document = document;
        }

        public int Show()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_document != null)
            {
                _host.Dte.Activate(_document);
            }
            else
            {
                _host.RecordToolWindowShown(_caption);
            }
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// A project in the hierarchy API: item ids are given to file paths as they are parsed, and
    /// the icon set on an item by its moniker id is recorded by the host. VSHPROPID_IconIndex
    /// takes an index into the project's own image list and changes nothing here.
    /// </summary>
    internal sealed class ProjectHierarchy : IVsUIHierarchy
    {
        private readonly VisualStudioHost _host;
        private readonly ProjectNode _project;
        private readonly List<string> _items = new List<string>();

        public ProjectHierarchy(VisualStudioHost host, ProjectNode project)
        {
            _host = host;
            _project = project;
        }

        public int ParseCanonicalName(string pszName, out uint pitemid)
        {
            var path = Path.GetFullPath(Path.Combine(_project.Directory, pszName));
            pitemid = 0;
            if (!path.StartsWith(_project.Directory + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                return VSConstants.E_INVALIDARG;
            }
            if (!_items.Contains(path))
            {
                _items.Add(path);
            }
            // Item ids here are 1, 2, 3 and so on, in the order paths are first parsed, and only
            // files that exist inside the project folder get one. Visual Studio's ids come from
            // the project's own items.
            pitemid = (uint)_items.IndexOf(path) + 1;
            return VSConstants.S_OK;
        }

        public int SetProperty(uint itemid, int propid, object var)
        {
            if (itemid == 0 || itemid > _items.Count)
            {
                return VSConstants.E_INVALIDARG;
            }
            if (propid == (int)__VSHPROPID8.VSHPROPID_IconMonikerId && var is int imageId)
            {
                _host.RecordFileIcon(_items[(int)itemid - 1], imageId);
            }
            return VSConstants.S_OK;
        }
    }

    internal sealed class ImageObject : IVsUIObject
    {
        public ImageObject(ImageMoniker moniker)
        {
            Moniker = moniker;
        }

        public ImageMoniker Moniker { get; }

        /// <summary>
        /// The data is the moniker itself, not image data. Visual Studio gives back an image
        /// rendered for the requested attributes, which GetImage here ignores.
        /// </summary>
        public int get_Data(out object pVar)
        {
            pVar = Moniker;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// A threaded wait dialog: it records its texts and progress; the host can cancel it while it
    /// is open and cancellable.
    /// </summary>
    public sealed class WaitDialog : IVsThreadedWaitDialog4, IDisposable
    {
        private readonly VisualStudioHost _host;
        private readonly List<string> _texts = new List<string>();

        internal WaitDialog(VisualStudioHost host)
        {
            _host = host;
        }

        public string Caption { get; private set; }
        public string Message { get; private set; }
        public string ProgressText { get; private set; }
        public int CurrentStep { get; private set; }
        public int TotalSteps { get; private set; }
        public bool IsCancelable { get; private set; }
        public bool IsOpen { get; private set; }
        public bool IsCanceled { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Every caption, message, progress and status bar text it was given, in order.
        /// </summary>
        public IReadOnlyList<string> Texts
        {
            get { lock (_texts) { return _texts.ToList(); } }
        }

        private void Record(params string[] texts)
        {
            lock (_texts)
            {
                _texts.AddRange(texts.Where(t => !string.IsNullOrEmpty(t)));
            }
            Console.WriteLine($"[Visual Studio] wait dialog: {string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)))}");
        }

        /// <summary>
        /// Cancels the dialog if it is open and cancellable; returns whether it did.
        /// </summary>
        public bool Cancel()
        {
            if (IsOpen && IsCancelable)
            {
                IsCanceled = true;
            }
            return IsCanceled;
        }

        public void StartWaitDialog(string szWaitCaption, string szWaitMessage, string szProgressText, object varStatusBmpAnim, string szStatusBarText, int iDelayToShowDialog, bool fIsCancelable, bool fShowMarqueeProgress)
        {
            Caption = szWaitCaption;
            Message = szWaitMessage;
            ProgressText = szProgressText;
            IsCancelable = fIsCancelable;
            IsCanceled = false;
            // The dialog counts as open at once: iDelayToShowDialog, the status animation and the
            // marquee flag are ignored. Visual Studio shows the dialog only after the delay has
            // passed.
            IsOpen = true;
            Record(szWaitCaption, szWaitMessage, szProgressText, szStatusBarText);
            if (!string.IsNullOrEmpty(szStatusBarText))
            {
                _host.Dte.Text = szStatusBarText;
            }
        }

        public void UpdateProgress(string szUpdatedWaitMessage, string szProgressText, string szStatusBarText, int iCurrentStep, int iTotalSteps, bool fDisableCancel, out bool pfCanceled)
        {
            Message = szUpdatedWaitMessage ?? Message;
            ProgressText = szProgressText ?? ProgressText;
            CurrentStep = iCurrentStep;
            TotalSteps = iTotalSteps;
            IsCancelable = IsCancelable && !fDisableCancel;
            Record(szUpdatedWaitMessage, szProgressText, szStatusBarText);
            if (!string.IsNullOrEmpty(szStatusBarText))
            {
                _host.Dte.Text = szStatusBarText;
            }
            pfCanceled = IsCanceled;
        }

        public void HasCanceled(out bool pfCanceled) => pfCanceled = IsCanceled;

        public void EndWaitDialog(out int pfCanceled)
        {
            IsOpen = false;
            pfCanceled = IsCanceled ? 1 : 0;
        }

        public void Dispose()
        {
            IsOpen = false;
            IsDisposed = true;
        }

        int IVsThreadedWaitDialog2.StartWaitDialog(string szWaitCaption, string szWaitMessage, string szProgressText, object varStatusBmpAnim, string szStatusBarText, int iDelayToShowDialog, bool fIsCancelable, bool fShowMarqueeProgress)
        {
            StartWaitDialog(szWaitCaption, szWaitMessage, szProgressText, varStatusBmpAnim, szStatusBarText, iDelayToShowDialog, fIsCancelable, fShowMarqueeProgress);
            return VSConstants.S_OK;
        }

        int IVsThreadedWaitDialog2.EndWaitDialog(out int pfCanceled)
        {
            EndWaitDialog(out pfCanceled);
            return VSConstants.S_OK;
        }

        int IVsThreadedWaitDialog2.UpdateProgress(string szUpdatedWaitMessage, string szProgressText, string szStatusBarText, int iCurrentStep, int iTotalSteps, bool fDisableCancel, out bool pfCanceled)
        {
            UpdateProgress(szUpdatedWaitMessage, szProgressText, szStatusBarText, iCurrentStep, iTotalSteps, fDisableCancel, out pfCanceled);
            return VSConstants.S_OK;
        }

        int IVsThreadedWaitDialog2.HasCanceled(out bool pfCanceled)
        {
            HasCanceled(out pfCanceled);
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// A task in the task status center: it records every progress report and the task it runs.
    /// </summary>
    public sealed class TaskCenterTask : ITaskHandler
    {
        private readonly List<TaskProgressData> _reports = new List<TaskProgressData>();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        internal TaskCenterTask(string title, TaskProgressData data)
        {
            Title = title;
            CanBeCanceled = data.CanBeCanceled;
            Progress = new SynchronousProgress(this);
        }

        public string Title { get; }
        public bool CanBeCanceled { get; }
        public Task Task { get; private set; }
        public IProgress<TaskProgressData> Progress { get; }
        public CancellationToken UserCancellation => _cancellation.Token;

        public IReadOnlyList<TaskProgressData> Reports
        {
            get { lock (_reports) { return _reports.ToList(); } }
        }

        public void RegisterTask(Task task)
        {
            Task = task ?? throw new ArgumentNullException(nameof(task));
            _ = task.ContinueWith(t => Console.WriteLine($"[Visual Studio] task \"{Title}\" {t.Status}"), TaskScheduler.Default);
        }

        /// <summary>
        /// What the cancel button in the task status center does.
        /// </summary>
        public void Cancel() => _cancellation.Cancel();

        private sealed class SynchronousProgress : IProgress<TaskProgressData>
        {
            private readonly TaskCenterTask _task;

            public SynchronousProgress(TaskCenterTask task)
            {
                _task = task;
            }

            public void Report(TaskProgressData value)
            {
                lock (_task._reports)
                {
                    _task._reports.Add(value);
                }
                Console.WriteLine($"[Visual Studio] task \"{_task.Title}\": {value.PercentComplete}% {value.ProgressText}");
            }
        }
    }
}
