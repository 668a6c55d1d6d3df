/*
 * Drives sign-in by pushing ViewState updates through the shared BridgeController.
 * StartDeviceLoginAsync shows a loading state, then starts either a realm login or an email login
 * on a new LoginClient, handing it OnUrlAsync, a success callback and OnErrorAsync to call back
 * into. On success the session is stored in SecretState and GlobalState and the user is shown.
 * OnSuccessfullyStartSessionAsync then brings up the post-login managers and clients before the
 * chat state is loaded and a telemetry event is sent. AttemptToRestoreSessionAsync reuses the same
 * success path for a stored session.
 */
using System;
using System.Threading.Tasks;
using WellaVik.Enums;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.Settings;
using WellaVik.State;
using WellaVik.Clients;
using WellaVik.Analytics;

namespace WellaVik.Controllers;

public class LoginController
{
    private BridgeController _bridge { get; set; }

    public LoginController(BridgeController bridge)
    {
        _bridge = bridge;
    }

    /// <summary>
    /// Static, so InitialEmail is read from SecretState once, when the class is first used; a null
    /// SecretState instance gives an empty email.
    /// </summary>
    public static readonly ViewState InitialState = new()
    {
        Status = ViewStatus.Unauthenticated,
        Login = new LoginState()
        {
            Status = LoginStatus.Initial,
            InitialEmail = SecretState.Instance != null ? SecretState.Instance.UserEmail : ""
        },
        Chats = new(),
        User = null,
    };

    private string? GetUserName()
    {
        var accessToken = SecretState.Instance.Session.AccessTokenData;
        // Prefers Name, then given plus family name, then email; e.g. Name null, GivenName "A",
        // FamilyName "B" gives "A B".
        return accessToken?.Name ?? (accessToken?.GivenName != null ? accessToken?.GivenName + " " + accessToken.FamilyName : null) ?? accessToken?.Email;
    }

    private async Task OnSuccessAsync(Session session, string? email = null, ThirdPartyLoginType? type = null)
    {
        SecretState.Instance.UserEmail = session.AccessTokenData.Email;
        GlobalState.Instance.Email = session.AccessTokenData.Email;
        var extensionOptions = ExtensionOptionsService.Instance.GetOptions();
        GlobalState.Instance.KeycloakUrl = extensionOptions.KeycloakUrl;
        // Stored before the user is built, because GetUserName reads the name from
        // SecretState.Instance.Session rather than from the session argument.
        SecretState.Instance.Session = session;

        await _bridge.SetStateAsync(
            new ViewState()
            {
                User = new User()
                {
                    Email = session.AccessTokenData.Email,
                    Name = GetUserName(),
                    Type = type
                },
            });

        // Managers and clients are set up before the initial chat state is fetched and applied.
        await OnSuccessfullyStartSessionAsync();

        var state = await _bridge.Chat.GetInitialStateAsync();
        await _bridge.SetStateAsync(state);

        _bridge.SendTelemetryEventAsync("login_success", null);
    }

    private async Task OnUrlAsync(string url)
    {
        // Opens the URL the login client supplies, then switches the login view to its browser
        // status.
        _bridge.OpenExternalURL(url);

        await _bridge.SetStateAsync(
            new ViewState()
            {
                Login = new LoginState() { Status = LoginStatus.Browser }
            });
    }

    private async Task OnErrorAsync(Exception exception)
    {
        await _bridge.SetStateAsync(
        new ViewState()
        {
            Login = new LoginState() { Status = LoginStatus.Error, Error = exception.Message }
        });

        _bridge.SendTelemetryEventAsync("login_failed", null);
    }

    public async Task OnSuccessfullyStartSessionAsync()
    {
        // Called from both login and session restore, and it reinitializes each static manager and
        // client with this bridge.
        ProjectState.Initialize();

        await ProjectIndexingManager.InitializeAsync(_bridge);

        ChatActionManager.Initialize(_bridge);
        QuickCommandFlowController.Initialize(_bridge);
        QuickCommandsManager.Initialize(_bridge);

        CodeBuddyClient.Initialize(_bridge);
        await WorkspaceClient.InitializeAsync();
        AgentClient.Initialize();

        Analytics.Analytics.Resume();
    }

    public async Task StartDeviceLoginAsync(ThirdPartyLoginParams loginParams)
    {
        await _bridge.SetStateAsync(
            new ViewState()
            {
                Login = new LoginState()
                {
                    Status = LoginStatus.Loading
                }
            });

        try
        {
            // Each attempt gets a new client aimed at the account URL from the current options.
            var client = new LoginClient(ExtensionOptionsService.Instance.GetOptions().AccountUrl);

            switch (loginParams.Type)
            {
                // IDP logs in through the fixed realm constant, and every other type takes the
                // email path.
                case ThirdPartyLoginType.IDP:
                    await client.LoginWithRealmAsync(
                        Constants.GithubRealm,
                        OnUrlAsync,
                        async (result) => { await OnSuccessAsync(result); },
                        OnErrorAsync);
                    break;
                default:
                    // A missing email is passed on as an empty string, not null.
                    var email = loginParams.Email ?? string.Empty;
                    await client.LoginWithEmailAsync(
                        email,
                        OnUrlAsync,
                        async (result) => { await OnSuccessAsync(result, email); },
                        OnErrorAsync);
                    break;
            }
        }
        catch (Exception error)
        {
            // Exceptions escaping the login calls become an error toast and are not rethrown, so
            // the login view keeps the last status set, such as Loading.
            await ToastNotificationManager.Instance.ShowNotificationAsync("LanviFen AI - Error", error.Message, ToastLevel.Error);
        }
    }


    /// <summary>
    /// Uses the session SessionManager returns, refreshed when due, so a refresh just stored is
    /// kept; a missing or invalid session throws before OnSuccessAsync runs.
    /// </summary>
    public async Task AttemptToRestoreSessionAsync()
    {
        var sessionData = await SessionManager.Instance.GetCurrentSessionAsync();
        var accessToken = sessionData.AccessTokenData;

        await OnSuccessAsync(sessionData, accessToken.Email);
    }
}
