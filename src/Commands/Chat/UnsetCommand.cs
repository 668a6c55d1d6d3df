/*
 * Clears the workspace or stack id by storing null. Any entity other than "workspace" clears the
 * stack, and the reply repeats whatever entity text was given.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Models;
using WellaVik.State;

namespace WellaVik.Commands.Chat
{
    public class UnsetCommand : ChatCommand
    {
        public UnsetCommand() : base(
            "Clears the property's value",
            parameters: new List<ChatCommandParameter>() {
                new ChatCommandParameter(
                    "entity",
                    new List<string>() { "workspace", "stack" }
                )
            },
            hidden: true
        )
        { }

        public override async Task<ChatEntry> Run(BridgeController bridge, List<string> args)
        {
            string entity = args[0];
            if (entity == "workspace") {
                await ProjectState.Instance.SetWorkspaceIdAsync(null);
            } else {
                await ProjectState.Instance.SetStackIdAsync(null);
            }
            return ChatEntry.CreateTextEntry("You're not using any " + entity + " now.");
        }
    }
}
