/*
 * Runs the full logout steps: remote logout, clearing local state, dropping the session and
 * resetting the bridge to the login state. It then asks the bridge to log out and returns no chat
 * entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Models;
using WellaVik.State;

namespace WellaVik.Commands.Chat
{
    public class WipeCommand : ChatCommand
    {
        public WipeCommand() : base("Wipes all the data for this project from the extension and redirects back to the login page.", hidden: true) { }

        public override async Task<ChatEntry> Run(BridgeController bridge, List<string> args)
        {
            await new LogoutCommand().Run(bridge);
            await bridge.LogoutAsync();
            return null;
        }
    }
}
