/*
 * Registers a Visual Studio context-menu command that sends a fixed test-writing prompt to the
 * chat as a GenerateUnitTest quick action. InitializeAsync must run once on the main thread during
 * package load. It fetches the menu command service and builds the single Instance, whose
 * constructor binds Execute to the command's set and ID.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using WellaVik.Enums;
using WellaVik.Managers;

namespace WellaVik.Commands.ContextMenu;
internal sealed class AddTestsToCode
{
    public const int CommandId = PackageIds.AddTestsToCodeCommand;

    public static readonly Guid CommandSet = PackageGuids.AddTestsToCodeCommandSet;
    private readonly AsyncPackage package;

    private AddTestsToCode(AsyncPackage package, OleMenuCommandService commandService)
    {
        this.package = package ?? throw new ArgumentNullException(nameof(package));
        // A null service, for example when the cast in InitializeAsync fails, throws here before
        // any command is added.
        commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

        var menuCommandID = new CommandID(CommandSet, CommandId);
        var menuItem = new MenuCommand(this.Execute, menuCommandID);
        commandService.AddCommand(menuItem);
    }

    public static AddTestsToCode Instance
    {
        get;
        private set;
    }

    private IAsyncServiceProvider ServiceProvider
    {
        get
        {
            return this.package;
        }
    }

    public static async Task InitializeAsync(AsyncPackage package)
    {
        // The disposal token ends the wait if the package is disposed first.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

        // The 'as' cast gives null when the service is not an OleMenuCommandService, and the
        // constructor rejects that.
        var commandService = await package.GetServiceAsync((typeof(IMenuCommandService))) as OleMenuCommandService;
        Instance = new AddTestsToCode(package, commandService);
    }

    private async void Execute(object sender, EventArgs e)
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        // The action type selects the quick action, and the string is the prompt text passed with
        // it.
        await ChatActionManager.Instance.RunQuickActionAsync(QuickCommandActionType.GenerateUnitTest, $"Add some tests for this code:");
    }
}
