using Microsoft.VisualStudio.Shell;
using WellaVik.Models;
using WellaVik.Options;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WellaVik.Clients
{
    /// <summary>
    /// Client for the workspace service. Instance stays null until InitializeAsync runs.
    /// </summary>
    public class WorkspaceClient : NetworkClient
    {
        public static WorkspaceClient Instance { get; private set; }

        public WorkspaceClient(string apiBaseUrl) : base(apiBaseUrl)
        {
        }

        public async Task<List<Workspace>> ListAllAsync()
        {
            return await GetAsync<List<Workspace>>("v1/workspaces");
        }

        /// <summary>
        /// Reads WorkspaceUrl from the options page on the UI thread, where the page lives.
        /// </summary>
        public static async Task InitializeAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            Instance = new WorkspaceClient(ExtensionOptionsService.Instance.GetOptions().WorkspaceUrl);
        }
    }
}
