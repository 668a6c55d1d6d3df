// Stand-in for WebView2's WPF control (Microsoft.Web.WebView2.Wpf.WebView2), present so the XAML that names it
// compiles; WPF does not run under Mono, so hosts there use CoreWebView2Environment directly.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Wpf
{
    /// <summary>
    /// A WPF element whose page is a <see cref="Core.CoreWebView2"/> of the headless browser.
    /// </summary>
    public class WebView2 : FrameworkElement
    {
        private CoreWebView2Controller _controller;

        /// <summary>
        /// Null until <see cref="EnsureCoreWebView2Async"/> has finished.
        /// </summary>
        public CoreWebView2 CoreWebView2 => _controller?.CoreWebView2;

        /// <summary>
        /// Creates the page on the calling (UI) thread, in the given environment or a new default one.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (_controller != null)
            {
                return;
            }
            environment ??= await CoreWebView2Environment.CreateAsync();
            var window = PresentationSource.FromVisual(this) as HwndSource;
            _controller = await environment.CreateCoreWebView2ControllerAsync(window?.Handle ?? IntPtr.Zero);
        }
    }
}
