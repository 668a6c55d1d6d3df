using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.StandIn;
using Microsoft.Web.WebView2.Core;
using WellaVik.Clients;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.State;

namespace WellaVik.Host
{
    /// <summary>
    /// Plays Visual Studio's part and no more: starts the Visual Studio stand-in on a solution
    /// folder, points the options page at the services stand-in, opens the solution, loads
    /// WellaVikPackage and opens the chat panel as MainToolWindowControl.InitializeWebViewAsync
    /// does (that WPF control cannot be created under Mono, so its calls are made here on the
    /// WebView2 stand-in). Then each line of standard input is something a person does in the IDE.
    /// </summary>
    public static class Program
    {
        private const string Usage = "commands: signin <e-mail> | open <file> | select <from> <to> | type <text> (\\n for a new line) | save | "
            + "menu <ExplainCode|DocumentCode|RefactorCode|SmellCode|AddTestsToCode|QuickCommands|MainToolWindow> | "
            + "theme dark|light | screenshot <file.png> | cancel | quit";

        private static string _statusBar = "";

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: mono Host.exe <solution folder> <services URL> <settings folder>");
                return 2;
            }
            var services = args[1].TrimEnd('/');
            var settings = Path.GetFullPath(args[2]);
            Directory.CreateDirectory(settings);

            var host = VisualStudioHost.Start(args[0], Path.Combine(settings, "settings.json"));
            host.SetOptions<LanviFenAIGeneral>(options => PointAtServices(options, services));
            host.OpenSolution();
            host.LoadPackage<WellaVikPackage>();

            var controller = host.Run(() => OpenChatPanelAsync(Path.Combine(settings, "WebView2")));
            var page = controller.CoreWebView2;
            Console.WriteLine("DevTools: " + page.DevToolsUrl);
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                var rest = parts.Length > 1 ? parts[1].Trim() : "";
                try
                {
                    if (!Do(host, page, parts[0], rest))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {(e is TargetInvocationException ? e.InnerException : e).Message}");
                }
            }

            host.Run(() => controller.Close());
            host.Dispose();
            return 0;
        }

        /// <summary>
        /// What a person types in Tools > Options: every service URL on the services stand-in.
        /// </summary>
        public static void PointAtServices(LanviFenAIGeneral options, string services)
        {
            options.KeycloakUrl = services + "/identity";
            options.AuthMigrationUrl = services + "/identity-migrated";
            options.AccountUrl = services + "/account";
            options.CodebuddyUrl = services + "/api";
            options.AgentUrl = services + "/agent";
            options.WorkspaceUrl = services + "/workspace";
            options.DataIntegrationUrl = services + "/data";
        }

        /// <summary>
        /// Opens the chat panel as MainToolWindowControl.InitializeWebViewAsync does, on the main
        /// thread; the bridge is Bridge.Instance.
        /// </summary>
        public static async Task<CoreWebView2Controller> OpenChatPanelAsync(string userDataFolder)
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--enable-gpu" });
            var controller = await environment.CreateCoreWebView2ControllerAsync(IntPtr.Zero);
            var bridge = new Bridge();
            bridge.Init(controller.CoreWebView2);
            controller.CoreWebView2.AddHostObjectToScript("bridge", bridge.E2E);
            var index = Path.Combine(Path.GetDirectoryName(typeof(Bridge).Assembly.Location), "Resources", "webview", "index.html");
            controller.CoreWebView2.Navigate(new Uri(index).AbsoluteUri);
            new ThemeManager(controller.CoreWebView2, "visualstudio");
            return controller;
        }

        /// <summary>
        /// Mono cannot open the verification URL (BrowserUtils), so the person's browser is played
        /// here: LoginClient runs with a URL callback that opens the URL for that e-mail's user,
        /// and the session is stored as sign-in stores it. Runs on the main thread.
        /// </summary>
        public static async Task<Session> SignInAsBrowserAsync(string email)
        {
            Session session = null;
            Exception error = null;
            await new LoginClient(ExtensionOptionsService.Instance.GetOptions().AccountUrl).LoginWithEmailAsync(email,
                async url => (await Browser.GetAsync(url + "&email=" + Uri.EscapeDataString(email))).EnsureSuccessStatusCode(),
                async s => session = s,
                async e => error = e);
            if (error != null) throw error;
            SecretState.Instance.UserEmail = session.AccessTokenData.Email;
            SecretState.Instance.Session = session;
            return session;
        }

        private static readonly System.Net.Http.HttpClient Browser = new System.Net.Http.HttpClient();

        /// <summary>
        /// Runs one command; false when the person quits.
        /// </summary>
        private static bool Do(VisualStudioHost host, CoreWebView2 page, string command, string rest)
        {
            switch (command)
            {
                case "":
                    return true;
                case "quit":
                    return false;
                case "signin":
                    var session = host.Run(() => SignInAsBrowserAsync(rest));
                    host.Run(() => page.ExecuteScriptAsync("chrome.webview.hostObjects.bridge.attemptToRestoreSession()"));
                    Console.WriteLine($"signed in as {session.AccessTokenData.Email}");
                    break;
                case "open":
                    host.OpenDocument(rest);
                    Console.WriteLine($"active document: {host.ActiveDocumentPath}");
                    break;
                case "select":
                    var lines = rest.Split(' ');
                    host.Select(int.Parse(lines[0]), int.Parse(lines[lines.Length - 1]));
                    Console.WriteLine($"selected:\n{host.SelectedText}");
                    break;
                case "type":
                    host.TypeText(rest.Replace("\\n", "\n"));
                    break;
                case "save":
                    host.Save();
                    Console.WriteLine($"saved {host.ActiveDocumentPath}");
                    break;
                case "menu":
                    // The command ids are the package's own (PackageGuids, PackageIds; internal).
                    var key = rest == "QuickCommands" ? "SelectQuickCommands" : rest;
                    var assembly = typeof(WellaVikPackage).Assembly;
                    var set = (Guid)assembly.GetType("WellaVik.PackageGuids").GetField(key + "CommandSet").GetValue(null);
                    var ids = assembly.GetType("WellaVik.PackageIds");
                    var id = (int)(ids.GetField(key + "Command") ?? ids.GetField(key + "CommandId")).GetValue(null);
                    host.InvokeCommand(set, id);
                    break;
                case "theme":
                    host.SwitchTheme(rest == "dark");
                    break;
                case "screenshot":
                    var path = Path.GetFullPath(rest);
                    host.Run(() => page.CapturePreviewToFileAsync(path));
                    Console.WriteLine($"wrote {path}");
                    break;
                case "cancel":
                    Console.WriteLine(host.CancelWaitDialog() ? "wait dialog cancelled" : "no wait dialog open");
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
            if (host.StatusBarText != _statusBar)
            {
                _statusBar = host.StatusBarText;
                Console.WriteLine($"status bar: {_statusBar}");
            }
            return true;
        }
    }
}
