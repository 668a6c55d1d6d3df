/*
 * Fetches agent lists from the agent API, either filtered by visibility or the public set. The
 * static Instance is assigned only by Initialize, which reads the agent URL from the extension
 * options, so Initialize must run before Instance is used.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.Utils;

namespace WellaVik.Clients
{
    public class AgentClient : NetworkClient
    {
        public AgentClient(string baseApiUrl) : base(baseApiUrl)
        {
        }

        public static AgentClient Instance { get; private set; }

        public async Task<List<AgentResponse>> GetAgentsAsync(VisibilityType visibility)
        {
            // The visibility enum is turned into its string form and uppercased for the query
            // value.
            return await GetAsync<List<AgentResponse>>($"v1/agents?visibility={EnumUtils.ParseToString(visibility).ToUpper()}");
        }

        /**
         * Get public agents.
         */
        public async Task<List<AgentResponse>> GetPublicAgentsAsync()
        {
            return await GetAsync<List<AgentResponse>>($"v1/public/agents");
        }

        public static void Initialize()
        {
            Instance = new AgentClient(ExtensionOptionsService.Instance.GetOptions().AgentUrl);
        }
    }
}
