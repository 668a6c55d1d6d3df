/*
 * Stores per-project settings such as workspace, stack, conversation, agent and indexing data,
 * each under a fixed key. All accessors are async because the collection name is computed on each
 * call from the open project and the signed-in user, so different users or solutions on one
 * machine keep separate values. GetStateAsDataAsync reads the keys one by one into a single
 * ProjectStateData. SecretState must be initialized and hold a session before any accessor runs,
 * since the collection name depends on it.
 */
using WellaVik.Models;
using WellaVik.Helpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace WellaVik.State
{
    public class ProjectState : State
    {
        public ProjectState(string collectionName) : base(collectionName)
        {
        }

        /// <summary>
        /// Stays null until Initialize runs. The name passed there is used only by the base class's
        /// synchronous members and Clear, not by the async accessors below.
        /// </summary>
        public static ProjectState Instance { get; private set; }

        /// <summary>
        /// Runs on the UI thread before it asks ProjectHelper for the project identifier. For
        /// project id p1 the result is "WellaVik.WorkspaceState.p1." followed by the user's email.
        /// A missing session or missing token data throws a NullReferenceException here, and that
        /// makes every accessor of this class fail.
        /// </summary>
        protected override async Task<string> GetCollectionNameAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var projectId = ProjectHelper.Instance.GetUniqueProjectIdentifier();
            string userEmail = SecretState.Instance.Session.AccessTokenData.Email;

            return $"WellaVik.WorkspaceState.{projectId}.{userEmail}";
        }

        public async Task<string> GetProjectIdAsync()
        {
            return await GetValueAsync<string>("projectId");
        }

        public async Task SetProjectIdAsync(string projectId)
        {
            await SetValueAsync("projectId", projectId);
        }

        public async Task<string> GetWorkspaceIdAsync()
        {
            return await GetValueAsync<string>("workspaceId");
        }

        public async Task SetWorkspaceIdAsync(string workspaceId)
        {
            await SetValueAsync("workspaceId", workspaceId);
        }

        public async Task<string> GetStackIdAsync()
        {
            return await GetValueAsync<string>("stackId");
        }

        public async Task SetStackIdAsync(string stackId)
        {
            await SetValueAsync("stackId", stackId);
        }

        public async Task<string> GetConversationIdAsync()
        {
            return await GetValueAsync<string>("conversationId");
        }

        public async Task SetConversationIdAsync(string conversationId)
        {
            await SetValueAsync("conversationId", conversationId);
        }

        public async Task<string> GetLastProjectIndexingAsync()
        {
            return await GetValueAsync<string>("lastProjectIndexing");
        }

        public async Task SetLastProjectIndexingAsync(string lastProjectIndexing)
        {
            await SetValueAsync("lastProjectIndexing", lastProjectIndexing);
        }

        public async Task<List<string>> GetKnowledgeSourcesAsync()
        {
            return await GetValueAsync<List<string>>("knowledgeSources");
        }

        public async Task SetKnowledgeSourcesAsync(List<string> knowledgeSources)
        {
            await SetValueAsync("knowledgeSources", knowledgeSources);
        }

        /// <summary>
        /// Stored as JSON, so a missing key gives null rather than an empty dictionary; the
        /// knowledge source list behaves the same way.
        /// </summary>
        public async Task<Dictionary<string, long>> GetIndexedFilesAsync()
        {
            return await GetValueAsync<Dictionary<string, long>>("indexedFiles");
        }

        public async Task SetIndexedFilesAsync(Dictionary<string, long> indexedFiles)
        {
            await SetValueAsync("indexedFiles", indexedFiles);
        }

        public async Task<string> GetAgentIdAsync()
        {
            return await GetValueAsync<string>("agentId");
        }

        public async Task SetAgentIdAsync(string agentId)
        {
            await SetValueAsync("agentId", agentId);
        }

        /// <summary>
        /// A missing key reads as false, and the same holds for the status indicator below.
        /// </summary>
        public async Task<bool> GetAgentBuiltInAsync()
        {
            return await GetValueAsync<bool>("agentBuiltIn");
        }

        public async Task SetAgentBuiltInAsync(bool value)
        {
            await SetValueAsync("agentBuiltIn", value);
        }
        
        public async Task<bool> GetProjectIndexStatusIndicatorAsync()
        {
            return await GetValueAsync<bool>("projectIndexStatusIndicator");
        }

        public async Task SetProjectIndexStatusIndicatorAsync(bool status)
        {
            await SetValueAsync("projectIndexStatusIndicator", status);
        }

        /// <summary>
        /// Each getter is awaited in turn, and each one recomputes the collection name and switches
        /// to the UI thread. The status indicator is not part of the result, and the
        /// lastProjectIndexing key fills LastFullProjectIndexed.
        /// </summary>
        public async Task<ProjectStateData> GetStateAsDataAsync()
        {
            var result = new ProjectStateData();

            result.WorkspaceId = await GetWorkspaceIdAsync();
            result.StackId = await GetStackIdAsync();
            result.ConversationId = await GetConversationIdAsync();
            result.KnowledgeSources = await GetKnowledgeSourcesAsync();
            result.AgentId = await GetAgentIdAsync();
            result.AgentBuiltIn = await GetAgentBuiltInAsync();
            result.ProjectId = await GetProjectIdAsync();
            result.IndexedFiles = await GetIndexedFilesAsync();
            result.LastFullProjectIndexed = await GetLastProjectIndexingAsync();

            return result;
        }

        public static void Initialize()
        {
            Instance = new ProjectState("WellaVik.WorkspaceState");
        }
    }
}
