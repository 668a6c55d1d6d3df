/*
 * Builds a markdown list of every registered command, hidden ones included. Each command gets a
 * line with its key, all parameters as {name} and its description. Below that line come sub-lines
 * for each parameter that has valid options.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Models;

namespace WellaVik.Commands.Chat
{
    public class HelpCommand : ChatCommand
    {
        public HelpCommand() : base(
            "Shows every command and their descriptions.",
            hidden: true
        )
        { }

        public override async Task<ChatEntry> Run(BridgeController bridge, List<string> args)
        {
            List<string> descriptions = new List<string>();
            foreach (var entry in ChatCommands.Commands)
            {
                // Example for unset: "- unset {entity}: Clears the property's value" followed by "
                // - entity: valid options are: workspace, stack.".
                List<string> detailedParams = entry.Value.Params
                    .FindAll(p => p.Valid.Count > 0)
                    .ConvertAll(p => "  - " + p.Name + ": valid options are: " + string.Join(", ", p.Valid) + ".");
                // With no parameters nothing is added, so no trailing space comes before the
                // colon; otherwise a leading space separates the key from the parameters.
                string genericParams = entry.Value.Params.Count == 0
                    ? ""
                    : ' ' +
                      string.Join(
                          " ",
                          entry.Value.Params.ConvertAll(p => '{' + p.Name + '}')
                      );
                descriptions.Add(
                    "- " + entry.Key + genericParams + ": " + entry.Value.Description
                );
                descriptions.AddRange(detailedParams);
            }
            return ChatEntry.CreateMarkdownEntry(
                "Here's a list with all the available commands:\n" +
                string.Join("\n", descriptions)
            );
        }
    }
}
