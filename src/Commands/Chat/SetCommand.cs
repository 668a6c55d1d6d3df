/*
 * Stores a workspace or stack id in project state, using args[0] as the entity and args[1] as the
 * value. Every run starts a new conversation first, so changing either entity begins a fresh
 * conversation. Setting a workspace also clears the notification from the bridge's view state and
 * then leads the user on to stack selection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Clients;
using WellaVik.Controllers;
using WellaVik.Messages;
using WellaVik.Models;
using WellaVik.State;
using WellaVik.Utils;

namespace WellaVik.Commands.Chat
{
    public class SetCommand : ChatCommand
    {
        public SetCommand() : base("Sets the property with a value", 0, new List<ChatCommandParameter>() {
                new ChatCommandParameter("entity", new List<string>() { "workspace", "stack" }),
                new ChatCommandParameter("value"),
            }, hidden: true)
        { }

        public override async Task<ChatEntry> Run(BridgeController bridge, List<string> args)
        {
            string entity = args[0];
            string value = args[1];
            // This runs before the switch, so even an unknown entity, which returns null, replaces
            // the conversation id.
            await ProjectState.Instance.SetConversationIdAsync(ULID.New());
            switch (entity)
            {
                case "workspace":
                    await bridge.UnsetStateAsync(new List<string>() { ViewState.GetKeyString(ViewState.Key.Notification) });
                    await ProjectState.Instance.SetWorkspaceIdAsync(value);
                    try
                    {
                        // After a workspace change, lists its stacks so the user can pick one;
                        // none means setup is done, and a failed listing is told to the user.
                        var stacks = await CodeBuddyClient.Instance.ListStacksAsync(value);
                        return stacks.Count == 0
                            ? Message.AllSet
                            : Message.SelectStack(stacks);
                    }
                    catch (System.Exception e)
                    {
                        System.Console.WriteLine(e);
                        return ChatEntry.CreateTextEntry("The workspace is set, but its stacks could not be listed: " + e.Message);
                    }
                // Choosing a stack finishes setup directly, and no further listing is made.
                case "stack":
                    await ProjectState.Instance.SetStackIdAsync(value);
                    return Message.AllSet;
                default:
                    return null;
            }
        }
    }
}
