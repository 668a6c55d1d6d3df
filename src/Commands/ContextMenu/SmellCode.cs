/*
 * Registers a Visual Studio menu command that starts the BugFinder quick action with the prompt
 * "Review this code:". InitializeAsync moves to the main thread, obtains the menu command service
 * and builds the single instance, and the constructor adds the command to that service.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using WellaVik.Enums;
using WellaVik.Managers;

namespace WellaVik.Commands.ContextMenu
{
    internal sealed class SmellCode
    {
        public const int CommandId = PackageIds.SmellCodeCommand;
        public static readonly Guid CommandSet = PackageGuids.SmellCodeCommandSet;

        public static SmellCode Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Throws if the package or the command service is null; the service is null when the
        /// lookup in InitializeAsync does not return an OleMenuCommandService.
        /// </summary>
        private SmellCode(AsyncPackage package, OleMenuCommandService commandService)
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
            Instance = new SmellCode(package, commandService);			
        }

        /// <summary>
        /// This is async void because it handles a menu event, and it switches to the main thread
        /// before starting the review action.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            await ChatActionManager.Instance.RunQuickActionAsync(
                QuickCommandActionType.BugFinder,
                "Review this code:"
            );
        }
    }
}
