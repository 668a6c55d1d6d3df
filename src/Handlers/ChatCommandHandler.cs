/*
 * Parses chat text of the form "/name args", checks it against the ChatCommands table, and runs
 * the matching command with the bridge controller. Validation returns an error string, or null
 * when the input is acceptable. When validation fails, the name is looked up as a quick command
 * through the client, and if one exists it is started with the raw argument string instead of
 * showing the error. FormatOrdinal and GetFormattedCommand only build error text.
 */
using WellaVik.Analytics;
using WellaVik.Clients;
using WellaVik.Commands.Chat;
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.Errors;
using WellaVik.Helpers;
using WellaVik.Managers;
using WellaVik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WellaVik.Handlers
{
    public class ChatCommandHandler
    {
        private readonly BridgeController bridge;
        public ChatCommandHandler(BridgeController bridge)
        {
            this.bridge = bridge;
        }

        /**
         * Converts a number to its formatted ordinal representation
        */
        private string FormatOrdinal(int value)
        {
            // Values other than 1, 2 and 3 take "th", so 4 gives "4th".
            switch (value)
            {
                case 1:
                    return "1st";
                case 2:
                    return "2nd";
                case 3:
                    return "3rd";
                default:
                    return $"{value}th";
            }
        }

        /**
         * Returns a string representation of the command, based on its name and parameters
         */
        private string GetFormattedCommand(string process, List<ChatCommandParameter> parameters, int optional)
        {
            // The last `optional` parameters get a trailing "?"; with params a, b, c and optional
            // 1 this yields "/x a b c?", and with no parameters just "/x".
            string paramsString = parameters.Select((p, i) => i < parameters.Count - optional ? p.Name : p.Name + "?")
                                                .Aggregate("", (current, next) => current + " " + next);
            return $"/{process}{paramsString}";
        }

        /**
         * Checks all arguments needed for a command are provided and if so, if they are valid
         */
        private string ValidateArguments(string process, List<string> args)
        {
            if (!ChatCommands.Commands.TryGetValue(process, out ChatCommand command))
            {
                return $"/{process} is not a valid command. Type /help to get a list of all commands available.";
            }

            // With 3 params and Optional 1, from 2 to 3 arguments are accepted; any other count
            // gets the expected-format message.
            int requiredCount = command.Params.Count - command.Optional;
            int expectedCount = command.Params.Count;
            if (args.Count < requiredCount || args.Count > expectedCount)
            {
                return $"Invalid command. Expected format for \"{process}\" is: {GetFormattedCommand(process, command.Params, command.Optional)}";
            }

            // Only supplied arguments are checked, and a parameter with an empty Valid list
            // accepts any value; a bad second argument is reported as "the 2nd argument".
            for (int i = 0; i < args.Count; i++)
            {
                List<string> valid = command.Params[i].Valid;
                if (valid.Any() && !valid.Contains(args[i]))
                {
                    string formattedIndex = FormatOrdinal(i + 1);
                    ChatCommandParameter parameter = command.Params[i];
                    return $"Invalid command. Expected the {formattedIndex} argument ({parameter.Name}) to be one of: {String.Join(", ", parameter.Valid)}.";
                }
            }
            // Null means the command exists and its arguments pass.
            return null;
        }

        public async Task<ChatEntry> HandleCommandAsync(string text)
        {
            string newText = text.Trim();
            // Group 1 is the name up to the first whitespace, and group 2 is everything after one
            // optional whitespace character; text without a leading slash doesn't match, so
            // process stays empty and validation fails.
            var match = new Regex(@"^/(\S+)\s?([.\s\S]*)$").Match(newText);
            string process = "";
            string argumentString = "";
            if (match.Success)
            {
                process = match.Groups[1].Value;
                argumentString = match.Groups[2].Value;
            }
            // Splits only on spaces and drops blank pieces, so "a  b" yields [a, b], while tabs or
            // newlines stay inside an argument.
            List<string> args = argumentString
                .Split(' ')
                .Where(arg => !String.IsNullOrWhiteSpace(arg))
                .ToList();

            string error = ValidateArguments(process, args);
            if (error != null)
            {
                // A failed validation falls through to quick commands, which receive the whole
                // argument string; the error is shown only when no quick command has this slug,
                // and a started quick command returns no chat entry.
                QuickCommand quickCommand = await CodeBuddyClient.Instance.GetQuickCommandBySlugAsync(process);
                if (quickCommand == null) return ChatEntry.CreateTextEntry(error);
               
                await QuickCommandsManager.Instance.StartRunCommandAsync(quickCommand.Slug, quickCommand.Name, argumentString);
                return null;
            }

            // Validation passed, so the command key is known to exist here.
            return await ChatCommands.Commands[process].Run(bridge, args);
        }
    }
}
