/*
 * Registers a menu command that opens the tool window. InitializeAsync has to run before the
 * command can fire. It switches to the UI thread, gets the menu command service from the package
 * and builds the single Instance. The constructor then adds a MenuCommand keyed by CommandSet and
 * CommandId. When the shell invokes that command, Execute asks the package for the tool window and
 * shows its frame.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace WellaVik.ToolWindows
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class MainToolWindowCommand
    {
        public const int CommandId = PackageIds.MainToolWindowCommandId;
        public static readonly Guid CommandSet = PackageGuids.MainToolWindowCommandSet;

        private readonly AsyncPackage package;

        private MainToolWindowCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            var toolwndCommandID = new CommandID(CommandSet, CommandId);
            var menuToolWin = new MenuCommand(Execute, toolwndCommandID);
            commandService.AddCommand(menuToolWin);
        }

        public static MainToolWindowCommand Instance
        {
            get;
            private set;
        }

        private Microsoft.VisualStudio.Shell.IAsyncServiceProvider ServiceProvider
        {
            get
            {
                return this.package;
            }
        }
        
        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Switch to the main thread - the call to AddCommand in MainToolWindowCommand's constructor requires
            // the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            // The as cast gives null if the service is missing or is not an OleMenuCommandService,
            // and the constructor then throws ArgumentNullException.
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new MainToolWindowCommand(package, commandService);
        }
        
        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Instance 0 with create set to true means the same window is reused on later
            // invocations and is only created when it does not exist yet.
            var window = package.FindToolWindow(typeof(MainToolWindow), 0, true);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException("Cannot create tool window");
            }

            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(((IVsWindowFrame)window.Frame).Show());
        }
    }
}
