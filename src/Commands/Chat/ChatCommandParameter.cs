using System.Collections.Generic;

namespace WellaVik.Commands.Chat
{
    /// <summary>
    /// One positional parameter of a chat command. An empty Valid list accepts any value.
    /// </summary>
    public class ChatCommandParameter
    {
        public string Name { get; }
        public List<string> Valid { get; }

        public ChatCommandParameter(string name, List<string> valid = null)
        {
            Name = name;
            Valid = valid ?? new List<string>();
        }
    }
}
