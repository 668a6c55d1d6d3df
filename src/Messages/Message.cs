/*
 * Builds fixed chat entries for workspace setup. SelectStack turns each stack into an option whose
 * value is a set stack command, e.g. id 7 gives "/set stack 7".
 */
using WellaVik.Enums;
using WellaVik.Models;
using System.Collections.Generic;
using System.Linq;

namespace WellaVik.Messages
{
    public static class Message
    {
        public static ChatEntry SelectStack(List<Stack> stacks)
        {
            return ChatEntry.CreateSelectEntry("Please, select a stack within your workspace:", stacks.Select(o => new ChatOption(o.Name, "/set stack " + o.Id)).ToList());
        }

        public static ChatEntry AllSet = ChatEntry.CreateTextEntry("All set! Enter your prompt to get started!");
    }
}
