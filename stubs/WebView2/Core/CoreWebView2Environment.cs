// Stand-in for WebView2's CoreWebView2Environment and CoreWebView2EnvironmentOptions: the browser process is
// Debian's Chromium, started headless with a DevTools port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Options for the browser process; only the extra command-line arguments are used.
    /// </summary>
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        /// <summary>
        /// Appended after the stand-in's own Chromium flags, so a repeated flag here wins.
        /// </summary>
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>
    /// One headless Chromium process. It gets a fresh profile in a temporary folder every time (the user-data
    /// folder argument is not used, so no page storage outlives a run), and it is killed when the last controller
    /// closes or this process exits.
    /// </summary>
    public class CoreWebView2Environment
    {
        private const string DefaultBrowser = "/usr/bin/chromium";

        private readonly Process _browser;
        private readonly string _profileFolder;
        private readonly string _devToolsAddress;
        private int _openControllers;

        private CoreWebView2Environment(Process browser, string profileFolder, string devToolsAddress)
        {
            _browser = browser;
            _profileFolder = profileFolder;
            _devToolsAddress = devToolsAddress;
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Shutdown();
        }

        /// <summary>
        /// Starts the browser. browserExecutableFolder, when given, is the folder holding a "chromium" executable.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var executable = browserExecutableFolder == null ? DefaultBrowser : Path.Combine(browserExecutableFolder, "chromium");
            var profileFolder = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profileFolder);

            var arguments = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --allow-file-access-from-files --window-size=600,800"
                + $" --remote-debugging-port=0 --user-data-dir=\"{profileFolder}\" {options?.AdditionalBrowserArguments} about:blank";
            var browser = new Process
            {
                StartInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                },
                EnableRaisingEvents = true,
            };

            // Chromium prints "DevTools listening on ws://127.0.0.1:PORT/devtools/browser/ID" on stderr once ready.
            var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var output = new List<string>();
            browser.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data == null)
                {
                    listening.TrySetException(new InvalidOperationException("Chromium stopped before it was ready: " + string.Join("\n", output)));
                }
                else if (e.Data.StartsWith("DevTools listening on ws://"))
                {
                    listening.TrySetResult(new Uri(e.Data.Substring("DevTools listening on ".Length)).Authority);
                }
                else if (!listening.Task.IsCompleted && output.Count < 50)
                {
                    output.Add(e.Data);
                }
            };
            browser.OutputDataReceived += (sender, e) => { };
            browser.Start();
            browser.BeginErrorReadLine();
            browser.BeginOutputReadLine();
            StartWatchdog(browser.Id, profileFolder);

            if (await Task.WhenAny(listening.Task, Task.Delay(TimeSpan.FromSeconds(60))).ConfigureAwait(false) != listening.Task)
            {
                KillQuietly(browser);
                throw new InvalidOperationException("Chromium did not open its DevTools port within 60 seconds.");
            }
            return new CoreWebView2Environment(browser, profileFolder, await listening.Task.ConfigureAwait(false));
        }

        /// <summary>
        /// Opens a new page in the browser. The calling thread becomes the page's owner: it must have a
        /// SynchronizationContext (a UI thread), which is where host-object methods are called.
        /// </summary>
        public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow)
        {
            var owner = Thread.CurrentThread;
            var context = SynchronizationContext.Current
                ?? throw new InvalidOperationException("CoreWebView2 needs a UI thread: the calling thread has no SynchronizationContext.");

            var request = (HttpWebRequest)WebRequest.Create($"http://{_devToolsAddress}/json/new?about:blank");
            request.Method = "PUT";
            request.Proxy = null;
            string body;
            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            var pageUrl = (string)JObject.Parse(body)["webSocketDebuggerUrl"];
            var connection = await DevToolsConnection.ConnectAsync(pageUrl).ConfigureAwait(false);
            var core = new CoreWebView2(connection, owner, context, pageUrl);
            await core.StartAsync().ConfigureAwait(false);
            Interlocked.Increment(ref _openControllers);
            return new CoreWebView2Controller(this, core);
        }

        internal void ControllerClosed()
        {
            if (Interlocked.Decrement(ref _openControllers) <= 0)
            {
                Shutdown();
            }
        }

        private void Shutdown()
        {
            KillQuietly(_browser);
            try
            {
                Directory.Delete(_profileFolder, true);
            }
            catch (Exception)
            {
                // A file still held by an exiting child process; the folder is in the temp folder anyway.
            }
        }

        private static void KillQuietly(Process browser)
        {
            try
            {
                if (!browser.HasExited)
                {
                    browser.Kill();
                    browser.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
                // Already gone.
            }
        }

        /// <summary>
        /// Kills the browser when this process dies without running its exit handlers (a killed test run), and
        /// removes the profile folder once the browser and its children have let go of it.
        /// </summary>
        private static void StartWatchdog(int browserId, string profileFolder)
        {
            var self = Process.GetCurrentProcess().Id;
            var script = $"while kill -0 {self} 2>/dev/null && kill -0 {browserId} 2>/dev/null; do sleep 1; done;"
                + $" kill {browserId} 2>/dev/null; sleep 2; rm -rf '{profileFolder}'";
            using var watchdog = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"{script}\"") { UseShellExecute = false });
        }
    }
}
