namespace WellaVik.Models
{
    /// <summary>
    /// A fetch step's response as the client made it. It derives from QuickCommandFetchResponse so
    /// that the converter writes it with the same keys.
    /// </summary>
    public class QuickCommandFetchResponseResult : QuickCommandFetchResponse
    {
    }
}
