/*
 * Supplies the current authentication session from SecretState and refreshes it through a token
 * client when it says it should be refreshed. An invalid session, or a refresh that fails, raises
 * NotAuthenticated. Callers that overlap share one refresh in progress.
 */
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using WellaVik.Clients;
using WellaVik.Enums;
using WellaVik.Errors;
using WellaVik.Models;
using WellaVik.Settings;
using WellaVik.State;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace WellaVik.Managers
{
    public class SessionManager
    {
        public static SessionManager Instance = new SessionManager();
        private Task<Session>? _currentRefresh = null;
        /// <summary>
        /// Reuses _currentRefresh while it is still running, so callers arriving mid-refresh await
        /// the same task. A new task starts only when none exists or the last one has completed,
        /// whether it succeeded or failed. The new session is stored in SecretState before it is
        /// returned, and any failure becomes NotAuthenticated.
        /// </summary>
        private async Task<Session> RefreshSessionAsync()
        {
            if (_currentRefresh == null || _currentRefresh.IsCompleted)
            {
                _currentRefresh = Task.Run(async () =>
                {
                    Session oldSession = SecretState.Instance.Session;
                    var oldSessionData = oldSession.AccessTokenData;
                    if (oldSessionData?.Realm == null)
                    {
                        throw new AuthenticationError.NotAuthenticated();
                    }

                    try
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        var tokenClient = new TokenClient("");
                        var newSession = await tokenClient.GetTokenSessionAsync(oldSessionData.Realm, realmKey: Constants.ClientId, oldSession.RefreshToken, SecretState.Instance.IsAccountMigrated);

                        SecretState.Instance.Session = newSession;

                        return newSession;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                        throw new AuthenticationError.NotAuthenticated();
                    }

                });
            }

            return await _currentRefresh ?? throw new AuthenticationError.NotAuthenticated();
        }

        public async Task<Session> GetCurrentSessionAsync()
        {
            Session session = SecretState.Instance.Session;
            // A missing or invalid session is cleared from SecretState before the error is thrown.
            if (session?.IsValid() != true)
            {
                SecretState.Instance.Session = null;
                throw new AuthenticationError.NotAuthenticated();
            }

            if (session?.ShouldRefresh() == true)
            {
                return await RefreshSessionAsync();
            }

            return SecretState.Instance.Session;
        }
        public async Task<bool> IsAuthenticatedAsync()
        {
            // Any exception, not only NotAuthenticated, counts as not authenticated.
            try
            {
                await GetCurrentSessionAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
