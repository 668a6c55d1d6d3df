/*
 * Hosts a WebView2 browser in the tool window and loads a bundled HTML page into it. The
 * constructor starts InitializeWebViewAsync. That method creates a browser environment with its
 * own data folder under local application data, waits for the control's browser core and passes
 * that core to the Bridge. It then exposes the bridge's E2E object to page script as "bridge",
 * navigates to index.html beside the assembly and attaches a ThemeManager. A failure anywhere on
 * this path is written to the console and shown as an error toast, not thrown.
 */
using System;
using System.Windows.Controls;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Windows;
using System.Reflection;
using WellaVik.Enums;
using WellaVik.Managers;

namespace WellaVik.ToolWindows
{
    /// <summary>
    /// Interaction logic for MainToolWindowControl.
    /// </summary>
    public partial class MainToolWindowControl : UserControl
    {
        // https://github.com/MicrosoftEdge/WebView2Feedback/issues/449
        // https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/user-data-folder
        private ThemeManager themeManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainToolWindowControl"/> class.
        /// </summary>
        public MainToolWindowControl()
        {
            this.InitializeComponent();
            // This call is not awaited, so construction finishes before WebView2 is ready. Any
            // exception is reported as a toast by the method's own catch.
            InitializeWebViewAsync();
        }

        private Bridge bridge = new Bridge();

        private async Task InitializeWebViewAsync()
        {
            try
            {
                var webView2DataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    "LanviFen AI", "WebView2"
                );

                // CreateDirectory does nothing if the folder already exists, so this is harmless
                // on later loads.
                Directory.CreateDirectory(webView2DataFolder);

                var environment = await CoreWebView2Environment.CreateAsync(null, webView2DataFolder, new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--enable-gpu"
                });

                await webView.EnsureCoreWebView2Async(environment);

                bridge.Init(webView.CoreWebView2);
                
                var extensionRoot = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location
                );

                var indexFile = Path.Combine(extensionRoot, "Resources", "webview", "index.html");

                // Registering the host object before Navigate means it is already present when the
                // page loads.
                webView.CoreWebView2.AddHostObjectToScript("bridge", bridge.E2E);

                webView.CoreWebView2.Navigate(new Uri(indexFile).AbsoluteUri);

                themeManager = new ThemeManager(webView.CoreWebView2, "visualstudio");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                await ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI - Error", e.Message, ToastLevel.Error);
            }
        }
    }
}
