using Microsoft.VisualStudio.StandIn;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WellaVik.Host;
using WellaVik.Controllers;
using WellaVik.State;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>
    /// The program as a person runs it: the services stand-in on a free port, the Visual Studio
    /// stand-in on a copy of the sample solution with the options page pointed at the services,
    /// the package loaded with the solution already open, and the chat panel opened as
    /// MainToolWindowControl.InitializeWebViewAsync does (that WPF control cannot be created here).
    /// </summary>
    public sealed class IdeFixture : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();

        public VisualStudioHost Host { get; }
        public WellaVikPackage Package { get; }
        public string ServerUrl { get; }
        public string SolutionFolder { get; }
        public Bridge Bridge { get; private set; }
        public CoreWebView2 Page { get; private set; }
        public HttpClient Http { get; } = new HttpClient();

        private readonly Process _server;
        private readonly CoreWebView2Controller _controller;

        public IdeFixture()
        {
            var work = Path.Combine(Path.GetTempPath(), "wellavik-tests-" + Guid.NewGuid().ToString("N"));
            SolutionFolder = Path.Combine(work, "Sample");
            CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample"), SolutionFolder);

            _server = StartServer(out var url);
            ServerUrl = url;

            Host = VisualStudioHost.Start(SolutionFolder, Path.Combine(work, "settings.json"));
            Host.SetOptions<LanviFenAIGeneral>(PointAtServices);
            Host.OpenSolution();
            Package = Host.LoadPackage<WellaVikPackage>();

            _controller = Host.Run(() => Program.OpenChatPanelAsync(Path.Combine(work, "WebView2")));
            Page = _controller.CoreWebView2;
            Bridge = Bridge.Instance;
            WaitUntil(async () => (string)await EvalAsync("typeof viewState") == "object");
        }

        /// <summary>What a person types in Tools > Options: every service URL on the stand-in.</summary>
        public void PointAtServices(LanviFenAIGeneral options) => Program.PointAtServices(options, ServerUrl);

        /// <summary>Runs a script in the page on the main thread and gives its JSON result.</summary>
        public async Task<JToken> EvalAsync(string script)
        {
            var json = await Host.InvokeAsync(async () => await Page.ExecuteScriptAsync(script));
            return json == null ? null : JToken.Parse(json);
        }

        /// <summary>The page's view state, as viewState.get() gives it.</summary>
        public Task<JToken> StateAsync() => EvalAsync("viewState.get()");

        /// <summary>Clicks the first element that the selector finds.</summary>
        public Task ClickAsync(string selector) => EvalAsync($"document.querySelector({JsonString(selector)}).click()");

        /// <summary>Types into an input as a person would, then fires its input event.</summary>
        public Task TypeAsync(string selector, string text) => EvalAsync(
            $"(() => {{ const e = document.querySelector({JsonString(selector)}); e.value = {JsonString(text)}; e.dispatchEvent(new Event('input', {{ bubbles: true }})); }})()");

        /// <summary>Calls a bridge method from the page, as the page's controls do, and gives what it resolved with.</summary>
        public async Task<JToken> CallBridgeAsync(string method, params object[] args)
        {
            var argList = string.Join(",", args.Select(a => Newtonsoft.Json.JsonConvert.SerializeObject(a)));
            await EvalAsync($"window.__call = undefined; chrome.webview.hostObjects.bridge.{method}({argList}).then(r => window.__call = {{ ok: true, r: r === undefined ? null : r }}, e => window.__call = {{ ok: false, r: String(e && e.message || e) }});");
            JToken call = null;
            WaitUntil(async () => (call = await EvalAsync("window.__call")) != null && call.Type != JTokenType.Null);
            if (!(bool)call["ok"]) throw new InvalidOperationException((string)call["r"]);
            return call["r"];
        }

        /// <summary>
        /// Mono cannot open the verification URL (README, "What cannot run here"), so the person's
        /// browser is played as the host's signin does; attemptToRestoreSession then takes the page
        /// to the chat view through the product.
        /// </summary>
        public async Task SignInAsync(string email = "ana@acme.test")
        {
            await Host.InvokeAsync(() => Program.SignInAsBrowserAsync(email));
            await CallBridgeAsync("attemptToRestoreSession");
            WaitUntil(async () => (string)(await StateAsync())["status"] == "authenticated");
        }

        /// <summary>Signs in unless the page already shows a signed-in chat with a stored session.</summary>
        public async Task EnsureSignedInAsync()
        {
            var signedIn = Host.Invoke(() => SecretState.Instance.Session?.IsValid() ?? false);
            if (!signedIn || (string)(await StateAsync())["status"] != "authenticated")
            {
                await SignInAsync();
            }
        }

        /// <summary>Polls until the condition holds, or fails after the timeout.</summary>
        public void WaitUntil(Func<Task<bool>> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                if (Task.Run(condition).GetAwaiter().GetResult()) return;
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met in " + timeoutMs + " ms");
                System.Threading.Thread.Sleep(100);
            }
        }

        public void WaitUntil(Func<bool> condition, int timeoutMs = 20000) => WaitUntil(() => Task.FromResult(condition()), timeoutMs);

        /// <summary>The controller behind the page's bridge (Bridge keeps it private).</summary>
        public BridgeController Controller => (BridgeController)typeof(Bridge)
            .GetProperty("Controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Bridge);

        /// <summary>A top-level part of the services stand-in's data, read or replaced while it runs.</summary>
        public async Task<JToken> DataAsync(string name) => JToken.Parse(await Http.GetStringAsync(ServerUrl + "/_data/" + name));

        public async Task PutDataAsync(string name, JToken value) =>
            (await Http.PutAsync(ServerUrl + "/_data/" + name, new StringContent(value.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        /// <summary>What the services stand-in has received (events, uploads), from its debug endpoints.</summary>
        public async Task<JToken> ReceivedAsync(string what) => JToken.Parse(await Http.GetStringAsync(ServerUrl + "/api/_received/" + what));

        public static string JsonString(string s) => Newtonsoft.Json.JsonConvert.SerializeObject(s);

        public void Dispose()
        {
            try { Host.Run(() => _controller?.Close()); } catch { }
            Host.Dispose();
            try { Process.Start("kill", "-TERM -- -" + _server.Id).WaitForExit(); } catch { }
        }

        private static Process StartServer(out string url)
        {
            // In its own process group (setsid), so that the server under dotnet run stops with it.
            var info = new ProcessStartInfo("setsid", $"dotnet run --project \"{Path.Combine(RepoRoot, "stubs", "Server")}\" -- --urls http://127.0.0.1:0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The test runner's MSBuild settings would leak into the nested build.
            foreach (var name in info.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase) || k.StartsWith("MSBUILD")).ToList())
            {
                info.EnvironmentVariables.Remove(name);
            }
            var process = Process.Start(info);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                var match = Regex.Match(line, @"Listening on (http://127\.0\.0\.1:\d+)");
                if (match.Success)
                {
                    url = match.Groups[1].Value;
                    new System.Threading.Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
                    return process;
                }
            }
            throw new InvalidOperationException("the services stand-in did not start");
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "Server"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("repository root");
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }

    [CollectionDefinition("IDE")]
    public class IdeCollection : ICollectionFixture<IdeFixture> { }
}
