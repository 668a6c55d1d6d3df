/*
 * Drives the chat panel through the shared IDE fixture, which runs work on the host thread with
 * Host.InvokeAsync. It reads the page with StateAsync and EvalAsync. One test writes view state
 * through the controller and reads it back from both the bridge and the page, then unsets it. The
 * other switches the host theme and polls the page until its body attributes and CSS variables
 * follow.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.State;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>
    /// Opening the chat panel: the page loaded in the panel, the bridge carrying the view
    /// state both ways, and the IDE's theme reaching the page.
    /// </summary>
    [Collection("IDE")]
    public class PanelTests
    {
        private readonly IdeFixture _ide;

        public PanelTests(IdeFixture ide) { _ide = ide; }

        [Fact]
        public async Task TheViewStateSetThroughTheBridgeIsWhatThePageGivesBack()
        {
            // The controller every product class gets from the bridge (it holds the bridge's calls).
            var controller = _ide.Controller;
            // The label has embedded quotes and the value has query characters, so any escaping
            // lost on the way through the bridge shows up in the equality checks below.
            var notification = new ChatAction { Type = ChatActionType.Link, Appearance = ChatActionAppearance.Primary, Label = "It's \"new\"", Value = "https://example.test/?a=1&b=2" };

            // The controller's calls go through Host.InvokeAsync so they run on the host thread.
            await _ide.Host.InvokeAsync(() => controller.SetStateAsync(new ViewState { Notification = notification, AuthError = "line 1\nline 2" }));
            var state = await _ide.Host.InvokeAsync(() => _ide.Bridge.GetStateAsync());
            // The page keeps its own copy of the state, read here as JSON, where the notification
            // type appears as the lower-case string "link" rather than the enum value.
            var page = await _ide.StateAsync();

            Assert.Equal("link", (string)page["notification"]["type"]);
            Assert.Equal(notification.Label, state.Notification.Label);
            Assert.Equal(notification.Value, state.Notification.Value);
            Assert.Equal(ChatActionType.Link, state.Notification.Type);
            Assert.Equal(ChatActionAppearance.Primary, state.Notification.Appearance);
            // The newline in AuthError must come back as a real line break and not as an escaped
            // sequence.
            Assert.Equal("line 1\nline 2", state.AuthError);

            // Unset takes the page's camel-case property names, not the C# property names, and
            // both fields must come back null afterwards.
            await _ide.Host.InvokeAsync(() => controller.UnsetStateAsync(new List<string> { "notification", "authError" }));
            state = await _ide.Host.InvokeAsync(() => _ide.Bridge.GetStateAsync());

            Assert.Null(state.Notification);
            Assert.Null(state.AuthError);
        }

        [Fact]
        public async Task TheThemeReachesThePageAndFollowsASwitch()
        {
            // Evaluates a script in the page and casts its result to a string, so each check below
            // compares plain text.
            async Task<string> Body(string script) => (string)await _ide.EvalAsync(script);
            const string kind = "document.body.getAttribute('data-theme-kind')";
            const string background = "getComputedStyle(document.body).getPropertyValue('--TextArea-background').trim()";
            // The finally block puts the host back in the light theme even when an assertion
            // fails, so the fixture is not left dark.
            try
            {
                _ide.Host.SwitchTheme(dark: true);
                // The theme reaches the page after the switch returns, so the checks poll with
                // WaitUntil instead of asserting right away.
                _ide.WaitUntil(async () => await Body(kind) == "dark");
                // The stand-in's dark tool window background, as the page's CSS sees it.
                _ide.WaitUntil(async () => await Body(background) == "#252526");
                Assert.Equal("visualstudio", await Body("document.body.getAttribute('data-platform')"));
                // The computed body background is the same colour as the CSS variable above,
                // written in rgb() notation.
                Assert.Equal("rgb(37, 37, 38)", await Body("getComputedStyle(document.body).backgroundColor"));

                _ide.Host.SwitchTheme(dark: false);
                _ide.WaitUntil(async () => await Body(kind) == "light");
                _ide.WaitUntil(async () => await Body(background) == "#F5F5F5");
            }
            finally
            {
                _ide.Host.SwitchTheme(dark: false);
            }
        }
    }
}
