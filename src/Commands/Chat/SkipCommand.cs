/*
 * Hands the skip request to the quick-command input flow and returns no chat entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Models;

namespace WellaVik.Commands.Chat
{
    public class SkipCommand : ChatCommand
    {
        public SkipCommand() : base("During a custom input flow filling for quick commands, this command will skip the non-mandatory ones.", hidden: true) { }

        public override async Task<ChatEntry> Run(BridgeController bridge, List<string> args)
        {
            await QuickCommandFlowController.Instance.SkipInputAsync();
            return null;
        }
    }
}
