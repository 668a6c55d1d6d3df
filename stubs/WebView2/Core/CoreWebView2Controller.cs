// Stand-in for WebView2's CoreWebView2Controller: owns one page of the headless browser.
namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Holds the page's <see cref="CoreWebView2"/>; Close ends the page and, with the last controller, the browser.
    /// </summary>
    public class CoreWebView2Controller
    {
        private readonly CoreWebView2Environment _environment;
        private bool _closed;

        internal CoreWebView2Controller(CoreWebView2Environment environment, CoreWebView2 coreWebView2)
        {
            _environment = environment;
            CoreWebView2 = coreWebView2;
        }

        public CoreWebView2 CoreWebView2 { get; }

        public void Close()
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            CoreWebView2.Disconnect();
            _environment.ControllerClosed();
        }
    }
}
