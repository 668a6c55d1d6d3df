/*
 * Registers a Visual Studio menu command that starts the ExplainMyCode quick action with the
 * prompt "Explain this code to me:". InitializeAsync switches to the main thread, fetches the menu
 * command service and builds the single instance, whose constructor adds the command. Clicks then
 * arrive at Execute.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using WellaVik.Enums;
using WellaVik.Managers;

namespace WellaVik.Commands.ContextMenu
{
    internal sealed class ExplainCode
    {
        public const int CommandId = PackageIds.ExplainCodeCommand;
        public static readonly Guid CommandSet = PackageGuids.ExplainCodeCommandSet;

        public static ExplainCode Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Throws if the package or the command service is null; the service is null when the
        /// lookup in InitializeAsync does not return an OleMenuCommandService.
        /// </summary>
        private ExplainCode(AsyncPackage package, OleMenuCommandService commandService)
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
            // The menu command service is fetched on the main thread, after the switch above.
            OleMenuCommandService commandService = await package.GetServiceAsync((typeof(IMenuCommandService))) as OleMenuCommandService;
            Instance = new ExplainCode(package, commandService);			
        }

        /// <summary>
        /// Event handlers cannot return a Task, so this is async void, and it switches to the main
        /// thread before starting the action.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            await ChatActionManager.Instance.RunQuickActionAsync(
                QuickCommandActionType.ExplainMyCode,
                "Explain this code to me:"
            );
        }
    }
}
