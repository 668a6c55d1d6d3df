/*
 * Holds each command-set GUID twice: as a string constant, usable where a compile-time constant is
 * needed such as an attribute argument, and as a Guid parsed from that string.
 * MainToolWindowCommand builds its CommandID from MainToolWindowCommandSet. Each string has to
 * match the GUID symbol in the command table that the summary names, or the shell cannot route the
 * command to its handler.
 */
using System;
using System.Runtime.CompilerServices;

namespace WellaVik
{
    /// <summary>
    /// Helper class that exposes all GUIDs used across VS Package.
    /// </summary>
    internal sealed class PackageGuids
    {
        /// <summary>
        /// VSCommandTable.vsct
        /// </summary>
        public const string MainToolWindowCommandSetString = "af2b2a4b-6797-41f5-b4e1-7e92d709f39a";
        /// <summary>
        /// The Guid fields are parsed by new Guid when the type initializes. A malformed string
        /// would make the first access to any member of this class throw
        /// TypeInitializationException.
        /// </summary>
        public static Guid MainToolWindowCommandSet = new Guid(MainToolWindowCommandSetString);

        public const string LanviFenAIString = "4bc91382-f73d-43de-8174-1d78ee59d5e8";
        public static Guid LanviFenAI = new Guid(LanviFenAIString);

        public const string DocumentCodeCommandSetString = "0b7d90d8-433a-4533-86f1-b2300d0065c9";
        public static Guid DocumentCodeCommandSet = new Guid(DocumentCodeCommandSetString);

        public const string ExplainCodeCommandSetString = "efc347dd-6699-44b6-bb40-e6dbb4c9128f";
        public static Guid ExplainCodeCommandSet = new Guid(ExplainCodeCommandSetString);

        public const string RefactorCodeCommandSetString = "6c862193-03e3-4574-bd0f-c4d40895e2b0";
        public static Guid RefactorCodeCommandSet = new Guid(RefactorCodeCommandSetString);

        public const string SmellCodeCommandSetString = "00ae55e5-114c-405a-bce4-4bcb1be9f66d";
        public static Guid SmellCodeCommandSet = new Guid(SmellCodeCommandSetString);

        public const string AddTestsToCodeCommandSetString = "0b02140e-a430-4d35-a6a3-f94660641afb";
        public static Guid AddTestsToCodeCommandSet = new Guid(AddTestsToCodeCommandSetString);

        public const string SelectQuickCommandsCommandSetString = "78d225b7-6cfd-48d3-ac54-8d95b834c461";
        public static Guid SelectQuickCommandsCommandSet = new Guid(SelectQuickCommandsCommandSetString);
    }
}
