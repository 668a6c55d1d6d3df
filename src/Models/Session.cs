using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;

namespace WellaVik.Models
{
    /// <summary>
    /// Tokens of a signed-in user and their absolute expiry times, in Unix seconds. Stored as JSON,
    /// so every field round-trips.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// The realm role a user needs to use the extension; see IsAuthorized.
        /// </summary>
        public const string RequiredRole = "lanvifen_user";

        /// <summary>
        /// The access token is refreshed when it expires within this many seconds.
        /// </summary>
        private const long RefreshMarginSeconds = 60;

        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("accessTokenExpiresAt")]
        public long AccessTokenExpiresAt { get; set; }

        [JsonProperty("refreshTokenExpiresAt")]
        public long RefreshTokenExpiresAt { get; set; }

        [JsonProperty("accessTokenData")]
        public Token AccessTokenData { get; set; }

        /// <summary>
        /// Builds a session from a token response: the expiry times are now plus expires_in and
        /// refresh_expires_in, and AccessTokenData comes from the access token's payload.
        /// </summary>
        public static Session Create(string accessToken, string refreshToken, long expiresIn, long refreshExpiresIn)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JObject payload = ReadPayload(accessToken);
            Token data = payload.ToObject<Token>();
            data.Realm = RealmFromIssuer((string)payload["iss"]);

            return new Session
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                AccessTokenExpiresAt = now + expiresIn,
                RefreshTokenExpiresAt = now + refreshExpiresIn,
                AccessTokenData = data
            };
        }

        /// <summary>
        /// Rule: the session is valid while its refresh token has not expired.
        /// </summary>
        public bool IsValid()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < RefreshTokenExpiresAt;
        }

        /// <summary>
        /// Rule: refresh when the access token expires within the next 60 seconds.
        /// </summary>
        public bool ShouldRefresh()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + RefreshMarginSeconds >= AccessTokenExpiresAt;
        }

        /// <summary>
        /// Rule: authorized when the access token's claim "realm_access.roles" contains the role
        /// "lanvifen_user".
        /// </summary>
        public bool IsAuthorized()
        {
            try
            {
                var roles = ReadPayload(AccessToken).SelectToken("realm_access.roles") as JArray;
                return roles != null && roles.Any(role => (string)role == RequiredRole);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes the middle, base64url-encoded part of a JWT. The signature is not checked: the
        /// token comes straight from the identity server over its own connection.
        /// </summary>
        private static JObject ReadPayload(string jwt)
        {
            string[] parts = (jwt ?? "").Split('.');
            if (parts.Length < 2)
                throw new FormatException("The access token is not a JWT.");

            string base64 = parts[1].Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }

        /// <summary>
        /// "https://host/realms/acme" gives "acme"; a missing issuer gives null.
        /// </summary>
        private static string RealmFromIssuer(string issuer)
        {
            if (string.IsNullOrEmpty(issuer))
                return null;

            return issuer.TrimEnd('/').Split('/').Last();
        }
    }
}
