using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WellaVik.Enums;
using WellaVik.Managers;
using WellaVik.Options;
using WellaVik.Utils;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>
    /// The page's calls to the IDE: toasts, the options page, accessibility text, project
    /// files and name, the proxy settings page, the version check, the commands' update time,
    /// conversation ids and external URLs; and the theme's CSS variables.
    /// </summary>
    [Collection("IDE")]
    public class ShellTests
    {
        private readonly IdeFixture _ide;

        public ShellTests(IdeFixture ide) { _ide = ide; }

        /// <summary>The toasts ToastNotificationManager tracks as shown.</summary>
        private int ToastsShown() => _ide.Host.Invoke(() => ((IDictionary)typeof(ToastNotificationManager)
            .GetField("_toastsBeingShown", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ToastNotificationManager.Instance)).Count);

        [Fact]
        public async Task AToastFromThePageRunsUntilItLooksForTheIdesWpfWindow()
        {
            var unhandled = _ide.Host.UnhandledExceptions.Count;

            // An unknown level falls back to Info. ShowNotificationAsync goes to the main thread,
            // asks IVsUIShell for the dialog owner window and looks up its WPF window
            // (HwndSource.FromHwnd); in Visual Studio it then places a topmost window at the main
            // window's right edge, below the toasts already shown, and closes it after 8 s. There
            // is no WPF window here, so the call ends at that lookup and shows nothing.
            await _ide.CallBridgeAsync("showToastMessage", "Saved", "nonsense");
            await _ide.CallBridgeAsync("dismissNotification");

            Assert.Equal(0, ToastsShown());
            Assert.Equal(unhandled, _ide.Host.UnhandledExceptions.Count);
        }

        [Fact]
        public async Task AChangedServiceUrlIsUsedByTheNextClientCreated()
        {
            await _ide.EnsureSignedInAsync();
            try
            {
                _ide.Host.SetOptions<LanviFenAIGeneral>(o => o.AgentUrl = _ide.ServerUrl + "/moved-agent");
                Assert.Equal(_ide.ServerUrl + "/moved-agent", _ide.Host.Invoke(() => ExtensionOptionsService.Instance.GetOptions().AgentUrl));

                // Restoring the session creates the clients again, from the options.
                await _ide.CallBridgeAsync("attemptToRestoreSession");
                await Assert.ThrowsAsync<InvalidOperationException>(() => _ide.CallBridgeAsync("listAgents", "account", false));
            }
            finally
            {
                _ide.Host.SetOptions<LanviFenAIGeneral>(_ide.PointAtServices);
                await _ide.CallBridgeAsync("attemptToRestoreSession");
            }
            Assert.NotEmpty(JArray(await _ide.CallBridgeAsync("listAgents", "account", false)));
        }

        [Fact]
        public async Task AccessibilityTextGoesToTheStatusBar()
        {
            await _ide.CallBridgeAsync("sendAccessibilityText", "The answer is ready.");

            Assert.Equal("The answer is ready.", _ide.Host.StatusBarText);
        }

        [Fact]
        public async Task AProjectFileOpensInTheEditorAndAMissingOneOnlyTriesTheErrorToast()
        {
            var notes = Path.Combine(_ide.SolutionFolder, "src", "Notes.md");
            _ide.Host.OpenDocument("Sample.csproj");

            await _ide.CallBridgeAsync("openProjectFile", notes);
            Assert.Equal(notes, _ide.Host.ActiveDocumentPath);

            await _ide.CallBridgeAsync("openProjectFile", Path.Combine(_ide.SolutionFolder, "src", "Missing.cs"));
            Assert.Equal(notes, _ide.Host.ActiveDocumentPath);
            Assert.Equal(0, ToastsShown());
        }

        [Fact]
        public async Task TheProjectNameIsTheSolutionsFolder()
        {
            Assert.Equal(_ide.SolutionFolder, (string)await _ide.CallBridgeAsync("getOpenedProjectName"));
        }

        [Fact]
        public async Task TheProxySettingsButtonOpensToolsOptions()
        {
            var before = _ide.Host.ExecutedCommands.Count(c => c == "Tools.Options");

            await _ide.CallBridgeAsync("openProxySettingsPage");

            Assert.Equal(before + 1, _ide.Host.ExecutedCommands.Count(c => c == "Tools.Options"));
        }

        [Fact]
        public async Task VersionCheckUpdateTimeAndConversationIdsAnswerThePage()
        {
            var version = Newtonsoft.Json.Linq.JObject.Parse((string)await _ide.CallBridgeAsync("validateExtensionVersion"));
            Assert.False((bool)version["isOutdated"]);
            Assert.False((bool)version["updateAvailable"]);

            var before = DateTime.UtcNow.AddSeconds(-1);
            // The page's JSON is read with Json.NET, which takes an ISO 8601 text as a date.
            var update = (DateTime)await _ide.CallBridgeAsync("getLastCommandsUpdate");
            Assert.Equal(DateTimeKind.Utc, update.Kind);
            Assert.InRange(update, before, DateTime.UtcNow.AddSeconds(1));

            var first = (string)await _ide.CallBridgeAsync("generateConversationId");
            var second = (string)await _ide.CallBridgeAsync("generateConversationId");
            Assert.Matches("^[0-9A-HJKMNP-TV-Z]{26}$", first);
            Assert.True(string.CompareOrdinal(first, second) < 0, $"{first} then {second}");
        }

        [Fact]
        public async Task AnExternalUrlMeetsMonosLimit()
        {
            // Mono 6.8 on Linux never opens a URL through Process.Start with UseShellExecute: it
            // looks for a file of that name and throws, so the page's promise is rejected. In
            // Visual Studio the system's browser opens the URL; BrowserUtils stays as it is.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _ide.CallBridgeAsync("openExternalURL", _ide.ServerUrl + "/help"));

            Assert.Equal("Cannot find the specified file", error.Message);
        }

        [Theory]
        [InlineData(false, "--light-300: #FFFFFF", "--light-500: #E4E4E4", "--light-700: #B0B0B0", "--inverse-700: #4F4F4F",
            "--primary-700: #BEC0CC", "--secondary-600: #EDEDED", "--select-arrow-border: #CCCEDB", "--scrollbar-bg: #F5F5F5", "--Button-shadowColor: transparent")]
        [InlineData(true, "--light-300: #222223", "--light-500: #282829", "--light-700: #2F2F31", "--inverse-700: #D0D0CE",
            "--primary-300: #3A3A3F", "--secondary-contrastText: #F1F1F1", "--select-arrow-border: #434346", "--scrollbar-bg: #3E3E42", "--Component-focusWidth: 0px")]
        public void TheThemesCssVariablesComeFromTheColourTable(bool dark, params string[] expected)
        {
            try
            {
                _ide.Host.SwitchTheme(dark);
                string[] style = null;
                _ide.WaitUntil(async () => (style = ((string)await _ide.EvalAsync("document.body.getAttribute('style')") ?? "")
                    .Split(';').Select(s => s.Trim()).ToArray()).Contains(expected[0]));

                Assert.All(expected, e => Assert.Contains(e, style));
            }
            finally
            {
                _ide.Host.SwitchTheme(dark: false);
            }
        }

        private static Newtonsoft.Json.Linq.JArray JArray(Newtonsoft.Json.Linq.JToken token) =>
            Newtonsoft.Json.Linq.JArray.Parse((string)token);
    }

    /// <summary>
    /// The rules the shell calls rest on: colours, paths, slugs and text counts.
    /// </summary>
    public class ShellRuleTests
    {
        [Theory]
        [InlineData(255, 1, 2, 255, "#0102FF")]
        [InlineData(128, 255, 0, 16, "#FF001080")]
        [InlineData(0, 0, 0, 0, "#00000000")]
        public void HexIsRrggbbWithAlphaOnlyWhenNotOpaque(int a, int r, int g, int b, string hex)
        {
            Assert.Equal(hex, ColorUtils.Hex(Color.FromArgb(a, r, g, b)));
        }

        [Theory]
        [InlineData(1, "#6BD6FF")]   // 7% up, clamped at 255
        [InlineData(2, "#72E4FF")]
        [InlineData(-1, "#5DBADF")]  // 7% down
        [InlineData(-2, "#56ACCE")]
        [InlineData(-15, "#000000")] // clamped at 0
        public void EachBrightnessStepScalesTheChannelsBySevenPercentAndDropsAlpha(int times, string hex)
        {
            var color = Color.FromArgb(10, 100, 200, 240);

            Assert.Equal(hex, ColorUtils.Hex(times > 0 ? color.Brighter(times) : color.Darker(-times)));
        }

        [Fact]
        public void SanitizeGivesAnExistingAbsolutePathOrNull()
        {
            var folder = Path.Combine(Path.GetTempPath(), "wellavik-sanitize-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(folder, "a b.txt");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(file, "x");
            try
            {
                Assert.Equal(file, FilePathUtils.Sanitize($"  {folder}/sub/../a b.txt \t"));
                Assert.Equal(file, FilePathUtils.Sanitize(folder + "\\a b.txt"));
                Assert.Equal(file, FilePathUtils.Sanitize(folder + "/a b\0.txt"));
                Assert.Equal(Path.Combine(folder, "sub"), FilePathUtils.Sanitize(Path.Combine(folder, "sub")));
                Assert.Null(FilePathUtils.Sanitize(Path.Combine(folder, "missing.txt")));
                Assert.Null(FilePathUtils.Sanitize("   "));
                Assert.Null(FilePathUtils.Sanitize(null));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("Ação Rápida", "acao-rapida")]
        [InlineData("Review  PR #42!", "review-pr-42")]
        [InlineData("Über_Tests", "ubertests")]
        public void ASlugIsLowerCaseAsciiWithSingleHyphens(string name, string slug)
        {
            Assert.Equal(slug, SlugCreator.Create(name));
        }

        [Theory]
        [InlineData("error", ToastLevel.Error)]
        [InlineData("Warning", ToastLevel.Warning)]
        [InlineData("nonsense", null)]
        [InlineData("", null)]
        public void AToastLevelIsReadFromItsValueOrName(string text, ToastLevel? level)
        {
            Assert.Equal(level, EnumUtils.ParseFromString<ToastLevel>(text));
        }
    }
}
