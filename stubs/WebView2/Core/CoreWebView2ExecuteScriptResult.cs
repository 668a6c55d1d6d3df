// Stand-in for WebView2's CoreWebView2ExecuteScriptResult.
namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The outcome of <see cref="CoreWebView2.ExecuteScriptWithResultAsync"/>.
    /// </summary>
    public class CoreWebView2ExecuteScriptResult
    {
        internal CoreWebView2ExecuteScriptResult(string resultAsJson)
        {
            ResultAsJson = resultAsJson;
        }

        /// <summary>
        /// The script's value as JSON; "null" for undefined or when the script threw.
        /// </summary>
        public string ResultAsJson { get; }
    }
}
