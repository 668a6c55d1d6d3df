/*
 * Lists agents for a visibility level through the shared AgentClient. When public agents are
 * requested, it fetches the public list instead and sets each entry's VisibilityLevel to BUILT_IN.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WellaVik.Clients;
using WellaVik.Models;
using WellaVik.Enums;

namespace WellaVik.Controllers
{
    public class AgentController
    {
        private BridgeController _bridge { get; set; }

        public AgentController(BridgeController bridge)
        {
            this._bridge = bridge;
        }

        public async Task<List<AgentResponse>> ListAgentsAsync(VisibilityType visibility, bool? isPublic)
        {
            // A null isPublic counts as false.
            if (isPublic ?? false)
            {
                var publicAgents = await AgentClient.Instance.GetPublicAgentsAsync();
                return publicAgents.Select(agent => { agent.VisibilityLevel = "BUILT_IN"; return agent; }).ToList();
            }

            return await AgentClient.Instance.GetAgentsAsync(visibility);
        }
    }
}
