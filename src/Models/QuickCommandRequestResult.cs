namespace WellaVik.Models
{
    /// <summary>
    /// A quick command's result together with the conversation it ran in; not sent as JSON.
    /// </summary>
    public class QuickCommandRequestResult
    {
        public string ConversationId { get; }

        public string Result { get; }

        public QuickCommandRequestResult(string conversationId, string result)
        {
            ConversationId = conversationId;
            Result = result;
        }
    }
}
