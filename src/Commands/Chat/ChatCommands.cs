/*
 * Keeps the registry of chat commands, keyed by the word the user types, and builds the display
 * list of the commands that are not hidden. Each command object is created once and shared by
 * every lookup.
 */
using System.Collections.Generic;
using System.Linq;
using WellaVik.Models;

namespace WellaVik.Commands.Chat
{
    public static class ChatCommands
    {
        public static readonly Dictionary<string, ChatCommand> Commands = new Dictionary<string, ChatCommand>(){
            { "set", new SetCommand() },
            { "unset", new UnsetCommand() },
            { "get", new GetCommand() },
            { "logout", new LogoutCommand() },
            { "wipe", new WipeCommand() },
            { "help", new HelpCommand() },
            { "skip", new SkipCommand() }
        };

        /// <summary>
        /// A new list is built on every read, so callers can change it without touching the
        /// registry.
        /// </summary>
        public static List<ChatCommandDisplay> All
        {
            get
            {
                return ChatCommandsToDisplay();
            }
        }

        /// <summary>
        /// Hidden commands are left out here; HelpCommand walks the full registry instead.
        /// </summary>
        private static List<ChatCommandDisplay> ChatCommandsToDisplay()
        {
            List<ChatCommandDisplay> displayChatCommands = new List<ChatCommandDisplay>();
            foreach (var entry in Commands)
            {
                if (!entry.Value.Hidden)
                {
                    displayChatCommands.Add(new ChatCommandDisplay(
                        CommandAsText(entry),
                        entry.Value.Description
                    ));
                }
            }
            return displayChatCommands;
        }

        /// <summary>
        /// A parameter with exactly one valid option is shown literally, and any other parameter as
        /// {name}. Example: "unset", whose entity has two options, shows as "unset {entity}", and a
        /// command with no parameters shows as its bare key.
        /// </summary>
        private static string CommandAsText(KeyValuePair<string, ChatCommand> entry)
        {
            IEnumerable<string> parameterNames = from p in entry.Value.Params
                                                 select p.Valid.Count == 1
                                                    ? p.Valid[0]
                                                    : "{" + p.Name + "}";
            return parameterNames.Any()
                ? entry.Key + ' ' + string.Join(" ", parameterNames)
                : entry.Key;
        }
    }
}
