using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Clients;
using WellaVik.Controllers;
using WellaVik.Models;
using WellaVik.State;

namespace WellaVik.Commands.Chat
{
    /// <summary>
    /// Ends the session on the server when one exists, then clears local state and returns the view
    /// to login.
    /// </summary>
    public class LogoutCommand : ChatCommand
    {
        public LogoutCommand() : base("Ends the current session.") { }

        public async Task Run(BridgeController bridge)
        {

            // A failed server logout is swallowed so local state is always cleared.
            try {
                if(SecretState.Instance.Session != null)
                {
                    await new TokenClient("").LogoutAsync();
                }
            } catch (Exception) {}
            
            // Local state is cleared even when no session existed. The project state is named
            // after the signed-in user, so it is cleared only while a session is there.
            await GlobalState.Instance.ClearAsync();
            if (SecretState.Instance.Session?.AccessTokenData != null && ProjectState.Instance != null)
            {
                await ProjectState.Instance.ClearAsync();
            }
            SecretState.Instance.Session = null;
            
            await bridge.SetStateAsync(LoginController.InitialState);

        }

        /// <summary>
        /// Returns null so no chat entry is added.
        /// </summary>
        public override async Task<ChatEntry> Run(BridgeController bridge, List<string> args)
        {
            await Run(bridge);
            return null;
        }
    }
}
