/*
 * Reports the stored workspace, stack or conversation id from project state as a chat text entry.
 * It expects at least one argument, because args[0] is read without a check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Models;
using WellaVik.State;

namespace WellaVik.Commands.Chat
{
    public class GetCommand : ChatCommand
    {
        public GetCommand() : base("Recovers the value of a property", 0, new List<ChatCommandParameter>() {
                new ChatCommandParameter("entity", new List<string>() { "workspace", "stack", "conversation" })
            }, hidden: true)
        { }

        public override async Task<ChatEntry> Run(BridgeController bridge, List<string> args)
        {
            string entity = args[0];
            string value = "";
            switch (entity)
            {
                case "workspace":
                    value = await ProjectState.Instance.GetWorkspaceIdAsync();
                    break;
                case "stack":
                    value = await ProjectState.Instance.GetStackIdAsync();
                    break;
                case "conversation":
                    value = await ProjectState.Instance.GetConversationIdAsync();
                    break;
                // An unknown entity leaves the value empty, so the reply ends with "is " and no
                // id.
                default:
                    value = "";
                    break;
            }

            return ChatEntry.CreateTextEntry("The current " + entity + " is " + value);
        }
    }
}
