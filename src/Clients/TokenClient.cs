using Newtonsoft.Json.Linq;
using WellaVik.Errors;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.Settings;
using WellaVik.State;
using WellaVik.Utils;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace WellaVik.Clients
{
    /// <summary>
    /// Talks OpenID Connect to the identity server: device authorization, token polling, refresh
    /// and logout, under "{server}/realms/{realm}/protocol/openid-connect/". The server is the
    /// options' KeycloakUrl, or AuthMigrationUrl for migrated accounts, read on every call; the
    /// URL given to the constructor is not used for these endpoints.
    /// </summary>
    public class TokenClient : NetworkClient
    {
        private const string DeviceCodeGrantType = "urn:ietf:params:oauth:grant-type:device_code";

        public TokenClient(string apiBaseUrl) : base(apiBaseUrl)
        {
        }

        private static string GetEndpoint(string realm, bool isMigrated, string endpoint)
        {
            var options = ExtensionOptionsService.Instance.GetOptions();
            string server = (isMigrated ? options.AuthMigrationUrl : options.KeycloakUrl).TrimEnd('/');
            return $"{server}/realms/{Uri.EscapeDataString(realm)}/protocol/openid-connect/{endpoint}";
        }

        /// <summary>
        /// Posts a form and returns the JSON answer. While the user has not approved the device
        /// yet the server answers "authorization_pending" (or "slow_down"), which throws
        /// AuthPending; any other error throws with the server's message.
        /// </summary>
        private async Task<JObject> PostFormAsync(string url, Dictionary<string, string> form)
        {
            using (var response = await httpClient.PostAsync(url, new FormUrlEncodedContent(form)))
            {
                string content = await response.Content.ReadAsStringAsync();
                if ((int)response.StatusCode < 400)
                {
                    return string.IsNullOrWhiteSpace(content) ? new JObject() : JObject.Parse(content);
                }

                string error = null;
                try
                {
                    error = (string)JObject.Parse(content)["error"];
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    // Not JSON: reported below with the body as the message.
                }

                if (error == "authorization_pending" || error == "slow_down")
                {
                    throw new AuthenticationError.AuthPending();
                }
                throw new AuthenticationError(await ReadErrorMessageAsync(response));
            }
        }

        private static Session CreateSession(JObject tokens)
        {
            return Session.Create(
                (string)tokens["access_token"],
                (string)tokens["refresh_token"],
                (long?)tokens["expires_in"] ?? 0,
                (long?)tokens["refresh_expires_in"] ?? 0);
        }

        public async Task<DeviceAuth> GetDeviceFlowAsync(string tenant, string clientId, bool isMigrated)
        {
            var answer = await PostFormAsync(GetEndpoint(tenant, isMigrated, "auth/device"), new Dictionary<string, string>
            {
                { "client_id", clientId }
            });
            return JsonUtils.Deserialize<DeviceAuth>(answer.ToString());
        }

        /// <summary>
        /// One poll of the device-code grant; it throws while the authorization is pending, and the
        /// caller retries. On success it records whether the account is migrated, for later
        /// refreshes and logout, and creates the user's freemium account.
        /// </summary>
        public async Task<Session> GetTokenSessionAsync(AccountClient accountClient, string tenant, string clientId, DeviceAuth auth, bool isMigrated)
        {
            var tokens = await PostFormAsync(GetEndpoint(tenant, isMigrated, "token"), new Dictionary<string, string>
            {
                { "grant_type", DeviceCodeGrantType },
                { "device_code", auth.DeviceCode },
                { "client_id", clientId }
            });
            Session session = CreateSession(tokens);

            SecretState.Instance.IsAccountMigrated = isMigrated;
            await accountClient.CreateAccountAsync(session);
            return session;
        }

        /// <summary>
        /// Refresh grant; realmKey is the client id the session was issued to.
        /// </summary>
        public async Task<Session> GetTokenSessionAsync(string realm, string realmKey, string refreshToken, bool isMigrated)
        {
            var tokens = await PostFormAsync(GetEndpoint(realm, isMigrated, "token"), new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "client_id", realmKey },
                { "refresh_token", refreshToken }
            });
            return CreateSession(tokens);
        }

        /// <summary>
        /// Ends the stored session on the server; the caller clears the local state.
        /// </summary>
        public async Task LogoutAsync()
        {
            Session session = SecretState.Instance.Session;
            await PostFormAsync(GetEndpoint(session.AccessTokenData.Realm, SecretState.Instance.IsAccountMigrated, "logout"), new Dictionary<string, string>
            {
                { "client_id", Constants.ClientId },
                { "refresh_token", session.RefreshToken }
            });
        }
    }
}
