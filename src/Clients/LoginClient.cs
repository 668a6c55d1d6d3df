/*
 * Signs the user in through a device authorization flow. The tenant is taken from a realm, or
 * looked up by email, and a device code is requested. The verification URL goes to the caller, and
 * the token endpoint is polled until a session arrives or the code expires. Outcomes are reported
 * only through the onSuccessAsync and onErrorAsync callbacks.
 */
using WellaVik.Errors;
using WellaVik.Models;
using WellaVik.Settings;
using System;
using System.Threading.Tasks;

namespace WellaVik.Clients
{
    public class LoginClient : NetworkClient
    {
        /// <summary>
        /// Looks up tenant data by email and is also passed to the token client when a session is
        /// built.
        /// </summary>
        private AccountClient _accountClient { get; set; }
        private TokenClient _tokenClient { get; set; }

        public LoginClient(string apiBaseUrl) : base(apiBaseUrl)
        {
            _accountClient = new AccountClient(apiBaseUrl);
            _tokenClient = new TokenClient(apiBaseUrl);
        }

        /// <summary>
        /// Waits Interval seconds before each attempt. Any exception, including "not yet approved",
        /// triggers another attempt until maxTime (Unix seconds) passes, then AuthTimeOut is
        /// thrown. With Interval 5 and ExpiresIn 600 this allows about 120 attempts, each adding
        /// one level of recursion.
        /// </summary>
        private async Task<Session> AwaitExternalLoginAsync(string tenant, bool isMigrated, DeviceAuth auth, long maxTime)
        {
            try
            {
                await Task.Delay(auth.Interval * 1000);
                return await _tokenClient.GetTokenSessionAsync(_accountClient, tenant, Constants.ClientId, auth, isMigrated);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < maxTime)
                {
                    return await AwaitExternalLoginAsync(tenant, isMigrated, auth, maxTime);
                }
                throw new Errors.AuthenticationError.AuthTimeOut();
            }
        }

        private async Task StartDeviceFlowAsync(string realm, string email, Func<string, Task> onUrlAsync, Func<Session, Task> onSuccessAsync, Func<Exception, Task> onErrorAsync)
        {
            try
            {
                bool isMigrated = false;
                string tenant = "";

                // A realm takes precedence over an email. A realm login is never treated as
                // migrated.
                if (!String.IsNullOrEmpty(realm))
                {
                    isMigrated = false;
                    tenant = realm;
                }
                else if (!String.IsNullOrEmpty(email))
                {
                    var auth = await _accountClient.FindAuthDataByEmailAsync(email);
                    isMigrated = auth.IsIamMigrated ?? false;
                    // Migrated accounts use the IAM tenant, others the classic tenant. A missing
                    // flag counts as not migrated.
                    tenant = isMigrated ? auth.IamTenant : auth.Tenant;
                }
                else
                {
                    throw new Errors.AuthenticationError("Invalid parameters");
                }

                var deviceAuth = await _tokenClient.GetDeviceFlowAsync(tenant, Constants.ClientId, isMigrated);
                // The caller shows this URL before polling starts; polling waits until the
                // callback returns.
                await onUrlAsync(deviceAuth.VerificationUriComplete);

                // The deadline is the current time plus the code lifetime in seconds.
                var session = await AwaitExternalLoginAsync(tenant, isMigrated, deviceAuth, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + deviceAuth.ExpiresIn);

                // A session can be issued yet lack permission for this extension; that case is
                // reported as an error.
                if (session.IsAuthorized())
                {
                    await onSuccessAsync(session);
                }
                else
                {
                    throw new Errors.AuthenticationError("Sorry, you do not have the necessary permissions to access this LanviFen AI extension. Please contact your account administrator to request access.");
                }
            }
            catch (Exception e)
            {
                // All failures, including timeouts and lookup errors, go to the callback. This
                // method throws only if onErrorAsync throws.
                await onErrorAsync(e);
            }
        }

        public async Task LoginWithEmailAsync(string email, Func<string, Task> onUrlAsync, Func<Session, Task> onSuccessAsync, Func<Exception, Task> onErrorAsync)
        {
            // Email-only login: the tenant is resolved from the account lookup.
            await StartDeviceFlowAsync(null, email, onUrlAsync, onSuccessAsync, onErrorAsync);
        }

        public async Task LoginWithRealmAsync(string realm, Func<string, Task> onUrlAsync, Func<Session, Task> onSuccessAsync, Func<Exception, Task> onErrorAsync)
        {
            // Realm login: the realm is used directly as the tenant.
            await StartDeviceFlowAsync(realm, null, onUrlAsync, onSuccessAsync, onErrorAsync);
        }
    }
}
