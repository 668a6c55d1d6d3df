using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Models;

namespace WellaVik.Commands.Chat
{
    /// <summary>
    /// A slash command typed in the chat. Optional counts the trailing parameters that may be left
    /// out; Params is never null, so commands without parameters have an empty list.
    /// </summary>
    public abstract class ChatCommand
    {
        public string Description { get; }
        public int Optional { get; }
        public List<ChatCommandParameter> Params { get; }
        public bool Hidden { get; }

        protected ChatCommand(string description, int optional = 0, List<ChatCommandParameter> parameters = null, bool hidden = false)
        {
            Description = description;
            Optional = optional;
            Params = parameters ?? new List<ChatCommandParameter>();
            Hidden = hidden;
        }

        /// <summary>
        /// Runs the command with arguments already checked against Params; the returned entry is
        /// shown in the chat.
        /// </summary>
        public abstract Task<ChatEntry> Run(BridgeController bridge, List<string> args);
    }
}
