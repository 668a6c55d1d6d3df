using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using WellaVik.Commands.ContextMenu;
using WellaVik.Handlers;
using WellaVik.ToolWindows;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace WellaVik
{
    /// <summary>
    /// Background loading lets InitializeAsync run off the UI thread, which is why it switches to
    /// the main thread first.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(WellaVikPackage.PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindowVisibility(typeof(MainToolWindow), "{ADFC4E64-0397-11D1-9F4E-00A0C911004F}")]
    [ProvideToolWindowVisibility(typeof(MainToolWindow), "{ADFC4E66-0397-11D1-9F4E-00A0C911004F}")]
    [ProvideToolWindowVisibility(typeof(MainToolWindow), "{93694FA0-0397-11D1-9F4E-00A0C911004F}")]
    [ProvideToolWindowVisibility(typeof(MainToolWindow), "{ADFC4E65-0397-11D1-9F4E-00A0C911004F}")]
    [ProvideToolWindowVisibility(typeof(MainToolWindow), "{ADFC4E61-0397-11D1-9F4E-00A0C911004F}")]
    [ProvideOptionPage(typeof(LanviFenAIGeneral), "LanviFen AI", "General", 0, 0, true, SupportsProfiles = true)]
    [ProvideToolWindow(typeof(MainToolWindow), Style = VsDockStyle.Tabbed, Window = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}")]
    public sealed class WellaVikPackage : AsyncPackage
    {
        public const string PackageGuidString = "4bc91382-f73d-43de-8174-1d78ee59d5e8";

        protected override async Task InitializeAsync(
            CancellationToken cancellationToken,
            IProgress<ServiceProgressData> progress)
        {
            // When initialized asynchronously, the current thread may be a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.

            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Solution events are advised on the main thread. The cookie is not kept, so the
            // handler is never unadvised.
            var solutionEvents = new SolutionEventsHandler(this);
            if (await GetServiceAsync(typeof(SVsSolution)) is IVsSolution solution)
            {
                solution.AdviseSolutionEvents(solutionEvents, out uint cookie);
            }
            // The package usually loads after the solution has opened, or with none open, so no
            // solution event comes: the shared services are created here once as well.
            await solutionEvents.InitializeExtensionGlobalInstancesAsync();

            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Initialize commands
            await MainToolWindowCommand.InitializeAsync(this);
            // Each context menu command is registered once here, after the tool window command, on
            // the main thread.
            await AddTestsToCode.InitializeAsync(this);
            await DocumentCode.InitializeAsync(this);
            await ExplainCode.InitializeAsync(this);
            await QuickCommands.InitializeAsync(this);
            await RefactorCode.InitializeAsync(this);
            await SmellCode.InitializeAsync(this);
        }
    }
}
