/*
 * Registers a Visual Studio menu command that lets a signed-in user pick and run a quick command.
 * On a click, Execute first asks for the current session; if that throws, it shows an information
 * box and stops. Otherwise it opens a modal selector dialog owned by the IDE's main window. When
 * the user confirms, it starts the chosen command by its slug and name.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WellaVik.CustomControls;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Interop;
using WellaVik.Managers;

namespace WellaVik.Commands.ContextMenu
{
    internal sealed class QuickCommands
    {
        public const int CommandId = PackageIds.SelectQuickCommandsCommand;
        public static readonly Guid CommandSet = PackageGuids.SelectQuickCommandsCommandSet;
        public static QuickCommands Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Throws if the package or the command service is null; the service is null when the
        /// lookup in InitializeAsync does not return an OleMenuCommandService.
        /// </summary>
        private QuickCommands(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            var menuCommandID = new CommandID(CommandSet, CommandId);
            var menuItem = new MenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(menuItem);
        }

        private readonly AsyncPackage package;

        private IAsyncServiceProvider ServiceProvider
        {
            get
            {
                return this.package;
            }
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            OleMenuCommandService commandService = await package.GetServiceAsync((typeof(IMenuCommandService))) as OleMenuCommandService;
            Instance = new QuickCommands(package, commandService);
        }

        private async void Execute(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                // The returned session is discarded; only whether this call throws decides whether
                // the dialog opens.
                await Managers.SessionManager.Instance.GetCurrentSessionAsync();

            }
            catch (Exception exception)
            {
                System.Console.WriteLine(exception.StackTrace);
                VsShellUtilities.ShowMessageBox(
                    this.package,
                    "You must be authenticated to execute Quick Commands!",
                    "LanviFen AI",
                    OLEMSGICON.OLEMSGICON_INFO,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                return;
            }

            var dialog = new QuickCommandSelectorDialog();
            var dte = (DTE)await ServiceProvider.GetServiceAsync(typeof(DTE));
            // Setting the owner to the main window's handle ties the WPF dialog to the IDE window,
            // so it stays above that window while it is open.
            var interop = new WindowInteropHelper(dialog);

            interop.Owner = dte.MainWindow.HWnd;
            var result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // starts nothing.
            if (result == true)
            {
                // The third argument is passed as an empty string.
                await QuickCommandsManager.Instance.StartRunCommandAsync(dialog.SelectedOption.Slug, dialog.SelectedOption.Name, "");
            }
        }
    }
}
