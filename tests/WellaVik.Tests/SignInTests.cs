/*
 * Exercises the extension in a shared IDE host fixture through sign-in, session restore, token
 * refresh, logout and /wipe. It checks what the page shows, the stored secret state, and what the
 * server at ServerUrl records. Every test in the IDE collection shares one fixture, so each test
 * first sets the state it needs with logout or EnsureSignedInAsync and, where later tests depend
 * on it, signs in again at the end. Tests that change server settings, extension options or the
 * migration flag restore them in finally blocks. Singleton state is read and written through the
 * fixture's Host.Invoke and Host.Run, and the server's data and device endpoints are reached
 * through Http. SessionRuleTests checks Session's expiry and role rules on their own, with
 * hand-built tokens.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using WellaVik.Clients;
using WellaVik.Errors;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.State;
using WellaVik.Utils;
using Xunit;

namespace WellaVik.Tests
{
    /// <summary>Sign-in, session restore and refresh, logout and /wipe.</summary>
    [Collection("IDE")]
    public class SignInTests
    {
        /// <summary>
        /// Shared by the whole IDE collection, so a session, setting or page state left by one test
        /// is what the next test starts from.
        /// </summary>
        private readonly IdeFixture _ide;

        public SignInTests(IdeFixture ide) { _ide = ide; }

        /// <summary>
        /// Unix seconds, the unit the Session expiry fields use; for example, Now + 5 means the
        /// token expires in five seconds.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Reads the "status" key of the fixture's state object; the tests expect "authenticated"
        /// or "unauthenticated".
        /// </summary>
        private async Task<string> StatusAsync() => (string)(await _ide.StateAsync())["status"];

        private Session StoredSession() => _ide.Host.Invoke(() => SecretState.Instance.Session);

        /// <summary>A copy of the stored session, changed, stored back as sign-in stores it.</summary>
        private void StoreChangedSession(Action<Session> change) => _ide.Host.Run(() =>
        {
            // The JSON round trip makes a separate Session object, so the change is made on the
            // copy. Assigning the copy back through the setter then writes it to storage the same
            // way sign-in does.
            var copy = JsonUtils.Deserialize<Session>(JsonUtils.Serialize(SecretState.Instance.Session));
            change(copy);
            SecretState.Instance.Session = copy;
        });

        /// <summary>LoginClient's e-mail flow, the browser played when approve (Mono cannot open URLs: README, "What cannot run here").</summary>
        private async Task<(string url, Session session, Exception error)> LoginClientAsync(string email, bool approve)
        {
            // Each value is filled only by its own callback, so the caller can tell whether the
            // flow gave a URL, a session, an error, or a mix of these.
            string url = null;
            Session session = null;
            Exception error = null;
            await _ide.Host.InvokeAsync(async () =>
            {
                // The account URL is taken from the current options, so the client talks to the
                // fixture's server.
                var client = new LoginClient(ExtensionOptionsService.Instance.GetOptions().AccountUrl);
                // The URL callback records the verification URL. When approve is set, it also
                // approves the device code by fetching that URL with the e-mail added as an extra
                // query parameter; a non-success reply throws there.
                await client.LoginWithEmailAsync(email,
                    async u => { url = u; if (approve) (await _ide.Http.GetAsync(u + "&email=" + Uri.EscapeDataString(email))).EnsureSuccessStatusCode(); },
                    s => { session = s; return Task.CompletedTask; },
                    e => { error = e; return Task.CompletedTask; });
            });
            // This is reached only after LoginWithEmailAsync returns. An unapproved code returns
            // only after the server gives up on it, which is why the timeout test shortens the
            // code lifetime first.
            return (url, session, error);
        }

        /// <summary>
        /// Counts the device codes the server has issued for one realm. Comparing the count before
        /// and after a sign-in shows whether that sign-in asked for a code.
        /// </summary>
        private async Task<int> DevicesAsync(string realm) =>
            JArray.Parse(await _ide.Http.GetStringAsync(_ide.ServerUrl + "/identity/_devices")).Count(d => (string)d["realm"] == realm);

        /// <summary>
        /// One freemium account owned by another user. It makes the name and slug "Taken Name"
        /// unavailable to the accounts the tests create.
        /// </summary>
        private static readonly JArray SeedFreemium = JArray.Parse("[{\"id\":\"fa-1\",\"name\":\"Taken Name\",\"slug\":\"taken-name\",\"owner\":\"someone@else.test\"}]");

        /// <summary>
        /// The cases are: the SSO button with a known tenant, the identity-provider sign-in through
        /// the bridge, and an e-mail no tenant matches, for which realm is null.
        /// </summary>
        [Theory]
        [InlineData("#login-sso", "ana@acme.test", "acme")]
        [InlineData("#login-idp", "ana@acme.test", "lanvifen-freemium")]
        [InlineData("#login-sso", "nobody@nowhere.test", null)]
        public async Task PageSignInRunsUntilTheVerificationUrlCannotBeOpened(string button, string email, string realm)
        {
            // Logging out shows the login view, and clearing telemetryEvents means only this
            // test's login_failed event can satisfy the later wait.
            await _ide.CallBridgeAsync("logout");
            await _ide.EvalAsync("window.telemetryEvents = []");
            // With no realm, the count is taken for "acme" so the test can show that the unknown
            // e-mail requested no code there.
            int devices = await DevicesAsync(realm ?? "acme");

            if (button == "#login-sso")
            {
                await _ide.TypeAsync("#email", email);
                await _ide.ClickAsync(button);
            }
            else
            {
                // The identity-provider sign-in ignores an e-mail in its parameters: the realm wins.
                await _ide.CallBridgeAsync("login", JsonConvert.SerializeObject(new { type = "idp", email }));
            }
            // Both the tenant-found and the no-tenant cases end in the login error state here, so
            // the test waits for "error" in both.
            _ide.WaitUntil(async () => (string)(await _ide.StateAsync())["login"]?["status"] == "error");

            string shown = (string)await _ide.EvalAsync("document.querySelector('#login-status.error').textContent");
            if (realm == null)
            {
                Assert.Equal(new AuthenticationError.InvalidSSOError().Message, shown);
                Assert.Equal(devices, await DevicesAsync("acme"));
            }
            else
            {
                // A device code was requested for the tenant; Mono's failure to open its URL (README, "What cannot run here") is the error shown.
                Assert.Equal(devices + 1, await DevicesAsync(realm));
                // The test opens the same device URL itself to capture the exception text the page
                // is expected to show.
                var opening = Record.Exception(() => BrowserUtils.OpenExternalURL(_ide.ServerUrl + "/identity/realms/" + realm + "/device"));
                Assert.Equal(opening.Message, shown);
            }
            _ide.WaitUntil(async () => ((JArray)await _ide.EvalAsync("window.telemetryEvents")).Any(e => (string)e["name"] == "login_failed"));
            Assert.Equal("unauthenticated", await StatusAsync());
            // Signs in again so the next test in the collection starts authenticated.
            await _ide.EnsureSignedInAsync();
        }

        [Fact]
        public async Task EmailSignInStoresTheSessionEncryptedAndOpensTheChat()
        {
            await _ide.CallBridgeAsync("logout");
            // The seeded account is present before sign-in, so the account created for this user
            // must avoid its name and slug.
            await _ide.PutDataAsync("freemiumAccounts", SeedFreemium);
            // The client instance before sign-in is kept to show that sign-in replaces it.
            var clientBefore = _ide.Host.Invoke(() => CodeBuddyClient.Instance);
            await _ide.EvalAsync("window.telemetryEvents = []");

            // LoginClient with the person's browser played, then attemptToRestoreSession (see IdeFixture.SignInAsync).
            await _ide.SignInAsync("ana@acme.test");

            Assert.Equal("Ana Souza", (string)await _ide.EvalAsync("document.getElementById('user-name').textContent"));
            var session = StoredSession();
            Assert.Equal("ana@acme.test", session.AccessTokenData.Email);
            Assert.Equal("acme", session.AccessTokenData.Realm);
            // Reads the raw stored value from the settings file at WellaVik.SecretState → Session
            // → value. The refresh token must not appear in it, and its base64-decoded bytes must
            // not contain the JSON key "accessToken", so it is not plain JSON in base64.
            var stored = JObject.Parse(File.ReadAllText(_ide.Host.SettingsFile))["WellaVik.SecretState"]["Session"]["value"].ToString();
            Assert.DoesNotContain(session.RefreshToken, stored);
            Assert.DoesNotContain("accessToken", Encoding.UTF8.GetString(Convert.FromBase64String(stored)));

            Assert.NotSame(clientBefore, _ide.Host.Invoke(() => CodeBuddyClient.Instance));
            // DoesNotContain(null) fails if any of the three singletons was left unset after
            // sign-in.
            Assert.DoesNotContain(null, _ide.Host.Invoke(() => new object[] { WorkspaceClient.Instance, AgentClient.Instance, ProjectState.Instance }));
            _ide.WaitUntil(async () => ((JArray)await _ide.EvalAsync("window.telemetryEvents")).Any(e => (string)e["name"] == "login_success"));
            // Single fails unless exactly one account is owned by the signed-in e-mail.
            var account = (await _ide.DataAsync("freemiumAccounts")).Single(a => (string)a["owner"] == "ana@acme.test");
            Assert.Equal("Ana Souza", (string)account["name"]);
            Assert.Equal("ana-souza", (string)account["slug"]);
        }

        [Theory]
        [InlineData("carla@acme.test", true, "Sorry, you do not have the necessary permissions")]
        [InlineData("diego@acme.test", false, "The authorization request has timed out.")]
        public async Task UnauthorizedUserOrUnapprovedDeviceCodeFails(string email, bool approve, string message)
        {
            var settings = await _ide.DataAsync("settings");
            // A changed copy of the settings is sent with deviceCodeSeconds set to 4, so the
            // unapproved code expires within seconds. The finally block puts the original settings
            // back.
            var shortCodes = settings.DeepClone();
            shortCodes["deviceCodeSeconds"] = 4;
            await _ide.PutDataAsync("settings", shortCodes);
            try
            {
                var (url, session, error) = await LoginClientAsync(email, approve);
                Assert.NotNull(url);
                Assert.Null(session);
                // StartsWith allows extra text after the expected message.
                Assert.StartsWith(message, error.Message);
            }
            finally
            {
                await _ide.PutDataAsync("settings", settings);
            }
        }

        [Fact]
        public async Task MigratedAccountSignsInWithItsIamTenantOnTheMigrationServer()
        {
            try
            {
                var (url, session, error) = await LoginClientAsync("bruno@beta.test", approve: true);
                Assert.Null(error);
                // The migrated account's device URL must be under /identity-migrated with the
                // beta-iam realm, not the usual identity path.
                Assert.StartsWith(_ide.ServerUrl + "/identity-migrated/realms/beta-iam/", url);
                Assert.Equal("beta-iam", session.AccessTokenData.Realm);
                Assert.True(_ide.Host.Invoke(() => SecretState.Instance.IsAccountMigrated));
            }
            finally
            {
                // Clears the flag so it does not carry into later sign-ins in the collection.
                _ide.Host.Run(() => SecretState.Instance.IsAccountMigrated = false);
            }
        }

        /// <summary>
        /// A tenant the lookup cannot use gives InvalidSSOError, and a blank e-mail gives
        /// AuthMethodUnavailable.
        /// </summary>
        [Theory]
        [InlineData("someone@broken.test", typeof(AuthenticationError.InvalidSSOError))]
        [InlineData(" ", typeof(AuthenticationError.AuthMethodUnavailable))]
        public async Task TenantLookupErrors(string email, Type expected) =>
            Assert.IsType(expected, await Record.ExceptionAsync(() => new AccountClient(_ide.ServerUrl + "/account").FindAuthDataByEmailAsync(email)));

        /// <summary>
        /// The cases are: a free full name is used as is; a taken full name gets a space and four
        /// letters or digits added; with no full name, given and family names are joined; with no
        /// names at all, the result is 20 random letters or digits.
        /// </summary>
        [Theory]
        [InlineData("Ana Souza", null, null, null, "^Ana Souza$")]
        [InlineData("Ana Souza", null, null, "Ana Souza", "^Ana Souza [A-Za-z0-9]{4}$")]
        [InlineData(null, "Devi", "Rao", null, "^Devi Rao$")]
        [InlineData(null, null, null, null, "^[A-Za-z0-9]{20}$")]
        public async Task FreemiumAccountNameIsTriedBareThenSuffixedElseRandom(string name, string given, string family, string taken, string pattern)
        {
            await _ide.EnsureSignedInAsync();
            var accounts = (JArray)SeedFreemium.DeepClone();
            // The taken entry's slug is made with SlugCreator so it matches the slug the new
            // account would get from that name.
            if (taken != null) accounts.Add(new JObject { ["name"] = taken, ["slug"] = SlugCreator.Create(taken), ["owner"] = "other@else.test" });
            await _ide.PutDataAsync("freemiumAccounts", accounts);

            var session = StoredSession();
            session.AccessTokenData = new Token { Name = name, GivenName = given, FamilyName = family };
            await _ide.Host.InvokeAsync(() => new AccountClient(_ide.ServerUrl + "/account").CreateAccountAsync(session));

            var created = (await _ide.DataAsync("freemiumAccounts")).Single(a => (string)a["owner"] == "ana@acme.test");
            Assert.Matches(pattern, (string)created["name"]);
        }

        [Theory]
        [InlineData(false, "authenticated")]
        [InlineData(true, "unauthenticated")]
        public async Task StartUsesAStoredSessionUnlessTheKeycloakUrlChanged(bool changeUrl, string expected)
        {
            await _ide.EnsureSignedInAsync();
            // Pointing KeycloakUrl at a different address makes start find a session saved for
            // another server.
            if (changeUrl) _ide.Host.SetOptions<LanviFenAIGeneral>(o => o.KeycloakUrl = _ide.ServerUrl + "/identity/");
            try
            {
                var state = JToken.Parse((string)await _ide.CallBridgeAsync("start"));
                Assert.Equal(expected, (string)state["status"]);
                // When the URL changed, the stored session is discarded as well as the status
                // being unauthenticated.
                Assert.Equal(changeUrl, StoredSession() == null);
                if (!changeUrl) Assert.Equal("Ana Souza", (string)state["user"]["name"]);
            }
            finally
            {
                // PointAtServices sets the options back to the fixture's services, whatever the
                // test changed.
                _ide.Host.SetOptions<LanviFenAIGeneral>(_ide.PointAtServices);
            }
            await _ide.EnsureSignedInAsync();
        }

        [Fact]
        public async Task RestoringASessionDueForRefreshKeepsTheRefreshedSession()
        {
            await _ide.EnsureSignedInAsync();
            var old = StoredSession();
            // Five seconds left is inside the one-minute refresh window that SessionRuleTests
            // checks, so restoring must refresh.
            StoreChangedSession(s => s.AccessTokenExpiresAt = Now + 5);

            await _ide.CallBridgeAsync("attemptToRestoreSession");

            var kept = StoredSession();
            Assert.NotEqual(old.AccessToken, kept.AccessToken);
            // ShouldRefresh being false shows the kept session has a new expiry beyond that
            // window.
            Assert.False(kept.ShouldRefresh());
            Assert.Equal("authenticated", await StatusAsync());
        }

        [Fact]
        public async Task SessionManagerRefreshesOnceForConcurrentCallers()
        {
            await _ide.EnsureSignedInAsync();
            var old = StoredSession();
            StoreChangedSession(s => s.AccessTokenExpiresAt = Now + 5);

            var (first, second) = await _ide.Host.InvokeAsync(async () =>
            {
                // Both calls start before either is awaited, so they overlap.
                var a = SessionManager.Instance.GetCurrentSessionAsync();
                var b = SessionManager.Instance.GetCurrentSessionAsync();
                return (await a, await b);
            });

            // Same shows both callers got the one Session produced by a single refresh.
            Assert.Same(first, second);
            Assert.NotEqual(old.AccessToken, first.AccessToken);
            Assert.Equal(first.AccessToken, StoredSession().AccessToken);
        }

        [Theory]
        [InlineData("button")]
        [InlineData("/logout")]
        [InlineData("/wipe")]
        public async Task LoggingOutEndsTheSessionAndClearsTheProjectChoices(string how)
        {
            await _ide.EnsureSignedInAsync();
            // A workspace is chosen so the test can show that logout clears it.
            await _ide.CallBridgeAsync("setWorkspace", "workspaceId", "ws-mobile");
            var refreshToken = StoredSession().RefreshToken;

            if (how == "button") await _ide.ClickAsync("#logout");
            else await _ide.CallBridgeAsync("sendChatMessage", how);

            _ide.WaitUntil(async () => await StatusAsync() == "unauthenticated" && StoredSession() == null);
            // Using the old refresh token at the token endpoint should fail. A 400 reply shows
            // that logout ended the session on the server too, not only locally.
            var refresh = await _ide.Http.PostAsync(_ide.ServerUrl + "/identity/realms/acme/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" }, { "client_id", Settings.Constants.ClientId }, { "refresh_token", refreshToken }
            }));
            Assert.Equal(400, (int)refresh.StatusCode);

            await _ide.EnsureSignedInAsync();
            // After signing in again, no workspace choice remains.
            Assert.Null(await _ide.Host.InvokeAsync(() => ProjectState.Instance.GetWorkspaceIdAsync()));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ARequestWithAnExpiredOrUnrefreshableSessionReturnsToTheLoginView(bool expired)
        {
            await _ide.EnsureSignedInAsync();
            StoreChangedSession(s =>
            {
                // One case has a refresh token that expired a second ago. The other has an access
                // token due now with a refresh token the server will reject.
                if (expired) s.RefreshTokenExpiresAt = Now - 1;
                else { s.AccessTokenExpiresAt = Now; s.RefreshToken = "not-a-token"; }
            });

            // Sending a message makes the extension fetch the session, which fails in both cases.
            await _ide.CallBridgeAsync("sendChatMessage", "Hello after the session ended");

            Assert.Equal("unauthenticated", await StatusAsync());
            Assert.Null(StoredSession());
            await _ide.EnsureSignedInAsync();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task StoredSessionRoundTripsEncrypted(bool empty)
        {
            await _ide.EnsureSignedInAsync();
            var session = StoredSession();
            // Stores either null or the session, reads it back, then restores the original before
            // asserting, so a failure does not leave the session empty.
            _ide.Host.Run(() => SecretState.Instance.Session = empty ? null : session);
            var read = StoredSession();
            _ide.Host.Run(() => SecretState.Instance.Session = session);
            // A null session serializes as "null", so both cases are compared as JSON text.
            Assert.Equal(empty ? "null" : JsonUtils.Serialize(session), JsonUtils.Serialize(read));
        }

        [Fact]
        public void EncryptedValuesNeverStoredReadAsDefaults()
        {
            // A settings collection with nothing in it yet, as on the first run before a sign-in.
            var state = _ide.Host.Invoke(() => new SecretState("WellaVik.Tests." + Guid.NewGuid().ToString("N")));
            Assert.Null(_ide.Host.Invoke(() => state.Session));
            Assert.False(_ide.Host.Invoke(() => state.IsAccountMigrated));
        }
    }

    /// <summary>Session's rules on its own times and claims.</summary>
    public class SessionRuleTests
    {
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Builds a token whose middle part is the payload in base64url form: padding is trimmed
        /// and + and / are replaced by - and _. The last part is a placeholder signature.
        /// </summary>
        private static string Jwt(string payload) =>
            "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

        /// <summary>
        /// The cases are: 120 s left is valid with no refresh; 30 s left is valid and inside the
        /// one-minute window, so it refreshes; with both tokens expired it is invalid and due for
        /// refresh.
        /// </summary>
        [Theory]
        [InlineData(120, 1800, true, false)]
        [InlineData(30, 1800, true, true)]
        [InlineData(-10, -1, false, true)]
        public void ValidWhileTheRefreshTokenLastsAndRefreshedWithinAMinuteOfExpiry(long accessIn, long refreshIn, bool valid, bool refresh)
        {
            var session = new Session { AccessTokenExpiresAt = Now + accessIn, RefreshTokenExpiresAt = Now + refreshIn };
            Assert.Equal(valid, session.IsValid());
            Assert.Equal(refresh, session.ShouldRefresh());
        }

        /// <summary>
        /// Only a realm_access role list containing lanvifen_user authorizes. Other roles, no roles
        /// claim, or a token that is not a JWT all give false.
        /// </summary>
        [Theory]
        [InlineData("{\"realm_access\":{\"roles\":[\"offline_access\",\"lanvifen_user\"]}}", true)]
        [InlineData("{\"realm_access\":{\"roles\":[\"offline_access\"]}}", false)]
        [InlineData("{\"email\":\"a@b.test\"}", false)]
        [InlineData(null, false)]
        public void AuthorizedOnlyWithTheRequiredRealmRole(string payload, bool authorized)
        {
            var session = new Session { AccessToken = payload == null ? "not-a-jwt" : Jwt(payload) };
            Assert.Equal(authorized, session.IsAuthorized());
        }
    }
}
