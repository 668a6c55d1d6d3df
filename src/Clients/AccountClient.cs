/*
 * Creates a freemium account for a signed-in user and looks up single sign-on data by email.
 * CreateAccountAsync takes a name from the access-token claims and passes it to
 * GenerateAccountAsync. GenerateAccountAsync checks candidate name and slug pairs against the
 * availability endpoint until one is free, and CreateAccountAsync then posts that pair with the
 * session's bearer token. FindAuthDataByEmailAsync reads the raw HTTP response itself so it can
 * turn error bodies into specific authentication errors.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Errors;
using WellaVik.Models;
using WellaVik.State;
using WellaVik.Utils;
using WellaVik.Managers;
using WellaVik.Options;

namespace WellaVik.Clients
{
    public class AccountClient : NetworkClient
    {
        /// <summary>
        /// Counts every availability check, including the first one made with the bare name, so at
        /// most five candidates are checked before a random name is used.
        /// </summary>
        private const int MAX_ATTEMPTS_TO_GENERATE_ACCOUNT = 5;

        public AccountClient(string apiBaseUrl) : base(apiBaseUrl)
        {
        }

        /// <summary>
        /// An exception or a null response counts as unavailable, so GenerateAccountAsync moves on
        /// to its next candidate instead of failing. A null name or slug is sent as an empty query
        /// value.
        /// </summary>
        private async Task<bool> IsAccountAvailableAsync(AccountParams accountParams, string accessToken)
        {
            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers["Authorization"] = "Bearer " + accessToken;
                AccountAvailable accountAvailable = await GetAsync<AccountAvailable>(
                    "v1/accounts/freemium/available" +
                    "?name=" + Uri.EscapeDataString(accountParams.Name ?? "") +
                    "&slug=" + Uri.EscapeDataString(accountParams.Slug ?? ""),
                    headers, false
                );
                return accountAvailable != null && accountAvailable.Available;
            }
            catch
            {
                return false;
            }
        }

        private async Task<AccountParams> GenerateAccountAsync(
            string accessToken,
            string name = null,
            int remainingAttempts = MAX_ATTEMPTS_TO_GENERATE_ACCOUNT
        )
        {
            // A null name skips every check. When the last suffixed attempt fails, a 20-character
            // generated value becomes both name and slug, and it is not checked for availability.
            if (remainingAttempts == 0 || name == null) // Avoid infinite looping
            {
                string generatedName = AccountNameGenerator.Generate(20);
                return new AccountParams
                {
                    Name = generatedName,
                    Slug = generatedName
                };
            }
            // Example: for the name "Dev Team", the first call (five remaining) checks "Dev Team"
            // as it is. Each later call, down to one remaining, checks "Dev Team" plus a space and
            // a new four-character suffix, with the slug built from that whole string.
            string suffix = (remainingAttempts == MAX_ATTEMPTS_TO_GENERATE_ACCOUNT)
                ? null
                : AccountNameGenerator.Generate(4);
            string generatedAccountName = suffix == null ? name : (name + " " + suffix);
            AccountParams account = new AccountParams
            {
                Name = generatedAccountName,
                Slug = SlugCreator.Create(generatedAccountName)
            };
            return await IsAccountAvailableAsync(account, accessToken)
                ? account
                : await GenerateAccountAsync(accessToken, name, remainingAttempts - 1);
        }

        private string GetUserFullName(Token tokenData)
        {
            // The names are joined only when both parts are present; otherwise null lets
            // GetUserName fall through to the next claim.
            return (tokenData.GivenName != null && tokenData.FamilyName != null)
                ? (tokenData.GivenName + " " + tokenData.FamilyName)
                : null;
        }

        private string GetUserName(Token tokenData)
        {
            // Preference order: Name, the joined given and family names, Email, PreferredUsername,
            // then either single name part. The result is null when all are missing, which sends
            // GenerateAccountAsync straight to a random name.
            return tokenData.Name
                ?? (this.GetUserFullName(tokenData)
                ?? (tokenData.Email
                ?? (tokenData.PreferredUsername
                ?? (tokenData.GivenName
                ?? tokenData.FamilyName))));
        }

        public async Task<ThirdPartyAuth> FindAuthDataByEmailAsync(string email)
        {
            try
            {
                var response = await httpClient.GetAsync("v1/accounts?email=" + Uri.EscapeDataString(email));
                string stringContent = await response.Content.ReadAsStringAsync();
                // Any status below 400 counts as success, but a result without a tenant still
                // raises InvalidSSOError.
                if (response.StatusCode < System.Net.HttpStatusCode.BadRequest)
                {
                    ThirdPartyAuth thirdPartyAuth = JsonUtils.Deserialize<ThirdPartyAuth>(stringContent);
                    if (thirdPartyAuth.Tenant == null)
                    {
                        throw new AuthenticationError.InvalidSSOError();
                    }
                    return thirdPartyAuth;
                }

                // The error body is a JSON object whose "code" names the failure.
                var errorCode = (string)(JsonUtils.Deserialize<object>(stringContent) as JObject)?["code"];
                // Only the account-not-found code maps to InvalidSSOError. Every other error,
                // including a JSON body that is not an object or has no code, raises
                // AuthMethodUnavailable.
                if (errorCode == "ACC_ACCOUNT_NOT_FOUND_ERROR")
                {
                    throw new AuthenticationError.InvalidSSOError();
                }

                throw new AuthenticationError.AuthMethodUnavailable();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task CreateAccountAsync(Session session)
        {
            try
            {
                string name = this.GetUserName(session.AccessTokenData);
                AccountParams account = await GenerateAccountAsync(session.AccessToken, name);
                var headers = new Dictionary<string, string>(){
                    { "Authorization", "Bearer " + session.AccessToken }
                };
                await PostAsync<object, AccountParams>(
                    "v1/accounts/freemium",
                    account,
                    headers,
                    false
                );
            }
            catch (Exception exception)
            {
                // Failures are only written to standard error and never reach the caller, so the
                // caller continues as if creation had succeeded.
                await Console.Error.WriteLineAsync(
                    "It was not possible to complete the account creation."
                    + " The user will be able to use some features, but not all."
                    + " A new attempt will be made in the next login."
                    + " See the stacktrace below:"
                );
                await Console.Error.WriteLineAsync(exception.StackTrace);
            }
        }
    }
}
