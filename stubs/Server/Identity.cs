// Stands in for the LanviFen identity services (KeycloakUrl and AuthMigrationUrl): the OpenID Connect
// device flow, tokens, refresh and logout under /{prefix}/realms/{realm}/protocol/openid-connect/.
using System.Net;
using System.Text.Json.Nodes;

namespace LanviFenStandIn
{
    public static class Identity
    {
        /// <summary>A device authorization waiting for its verification URL to be opened.</summary>
        class Device
        {
            public string Code = "", UserCode = "", Realm = "", ClientId = "", Issuer = "", VerificationUri = "";
            public DateTime Expires;
            public string? Email;
        }

        static readonly List<Device> Devices = new();

        public static void Map(WebApplication app, Store store, string prefix)
        {
            var oidc = $"/{prefix}/realms/{{realm}}/protocol/openid-connect";
            string Issuer(HttpContext c, string realm) => $"{c.Request.Scheme}://{c.Request.Host}/{prefix}/realms/{realm}";
            IResult Error(string error, string description, int status = 400) =>
                Results.Json(new { error, error_description = description }, statusCode: status);
            bool Known(string realm) => store.Arr("users").Any(u => Store.Eq(u!["realm"], realm));

            app.MapPost(oidc + "/auth/device", async (string realm, HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                if (!Known(realm)) return Error("invalid_request", "Realm does not exist", 404);
                if (string.IsNullOrEmpty(form["client_id"])) return Error("invalid_client", "Missing client_id", 401);
                var seconds = store.Setting("deviceCodeSeconds", 600);
                var d = new Device
                {
                    Code = Guid.NewGuid().ToString(),
                    UserCode = $"{Random.Shared.Next(1000, 9999)}-{Random.Shared.Next(1000, 9999)}",
                    Realm = realm,
                    ClientId = form["client_id"]!,
                    Issuer = Issuer(c, realm),
                    Expires = DateTime.UtcNow.AddSeconds(seconds),
                };
                d.VerificationUri = d.Issuer + "/device";
                lock (Devices) Devices.Add(d);
                return Results.Json(new
                {
                    device_code = d.Code,
                    user_code = d.UserCode,
                    verification_uri = d.VerificationUri,
                    verification_uri_complete = $"{d.VerificationUri}?user_code={d.UserCode}",
                    expires_in = seconds,
                    interval = store.Setting("interval", 1),
                });
            });

            // The verification URL: opening it approves the code for ?email= (a user of the realm),
            // or for the realm's first user.
            app.MapGet($"/{prefix}/realms/{{realm}}/device", (string realm, string? user_code, string? email) =>
            {
                Device? d;
                lock (Devices) d = Devices.FirstOrDefault(x => x.UserCode == user_code && x.Realm == realm && x.Expires > DateTime.UtcNow);
                var user = store.Arr("users").OfType<JsonObject>().FirstOrDefault(u => Store.Eq(u["realm"], realm) && (email == null || Store.Eq(u["email"], email)));
                string text = d == null ? "This code is unknown or has expired."
                    : user == null ? $"No user {email} in realm {realm}."
                    : $"Device approved: signed in as {Store.S(user, "email")}. You may close this page.";
                if (d != null && user != null) d.Email = Store.S(user, "email");
                return Results.Content($"<!doctype html><html><head><title>LanviFen sign-in</title></head><body><h1>LanviFen sign-in</h1><p id=\"result\">{WebUtility.HtmlEncode(text)}</p></body></html>",
                    "text/html", null, d != null && user != null ? 200 : 400);
            });

            app.MapPost(oidc + "/token", async (string realm, HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                string grant = form["grant_type"].ToString();
                if (grant == "urn:ietf:params:oauth:grant-type:device_code")
                {
                    Device? d;
                    lock (Devices) d = Devices.FirstOrDefault(x => x.Code == form["device_code"] && x.Realm == realm);
                    if (d == null) return Error("invalid_grant", "Device code not valid");
                    if (d.ClientId != form["client_id"]) return Error("invalid_client", "Invalid client credentials", 401);
                    if (d.Expires <= DateTime.UtcNow) return Error("expired_token", "Device code is expired");
                    if (d.Email == null) return Error("authorization_pending", "The authorization request is still pending");
                    lock (Devices) Devices.Remove(d);
                    var sid = Guid.NewGuid().ToString();
                    lock (store) store.Sessions[sid] = d.Email;
                    return Tokens(store, Issuer(c, realm), realm, d.ClientId, d.Email, sid);
                }
                if (grant == "refresh_token")
                {
                    var claims = store.Verify(form["refresh_token"], "Refresh");
                    if (claims == null || Store.S(claims, "iss") != Issuer(c, realm)) return Error("invalid_grant", "Invalid refresh token");
                    // The form's client_id becomes the new tokens' azp and is not compared with
                    // the azp of the refresh token. OAuth 2.0 has the server make sure that a
                    // refresh token was issued to the client presenting it.
                    return Tokens(store, Issuer(c, realm), realm, form["client_id"].ToString(), Store.S(claims, "email")!, Store.S(claims, "sid")!);
                }
                return Error("unsupported_grant_type", "Unsupported grant_type");
            });

            // Ends the session named by the form's refresh_token or by the bearer token.
            app.MapPost(oidc + "/logout", async (HttpContext c) =>
            {
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
                foreach (var claims in new[] { store.Verify(form?["refresh_token"].ToString(), "Refresh"), store.Caller(c) })
                    lock (store) store.Sessions.Remove(Store.S(claims, "sid") ?? "");
                return Results.NoContent();
            });

            // Debug: the device codes waiting to be approved, with their verification URLs.
            app.MapGet($"/{prefix}/_devices", () =>
            {
                lock (Devices) return Devices.Select(d => new { realm = d.Realm, user_code = d.UserCode, approved_for = d.Email, verification_uri_complete = $"{d.VerificationUri}?user_code={d.UserCode}" }).ToList();
            });
        }

        /// <summary>Access and refresh JWTs for a user of the realm; the user's "claims" join the access token.</summary>
        static IResult Tokens(Store store, string issuer, string realm, string clientId, string email, string sid)
        {
            var user = store.Arr("users").OfType<JsonObject>().FirstOrDefault(u => Store.Eq(u["realm"], realm) && Store.Eq(u["email"], email));
            if (user == null) return Results.Json(new { error = "invalid_grant", error_description = "User not found" }, statusCode: 400);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int accessSeconds = store.Setting("accessTokenSeconds", 300), refreshSeconds = store.Setting("refreshTokenSeconds", 1800);
            JsonObject Claims(string typ, int seconds) => new()
            {
                ["exp"] = now + seconds, ["iat"] = now, ["jti"] = Guid.NewGuid().ToString(), ["iss"] = issuer, ["aud"] = "account",
                ["sub"] = Store.S(user, "id"), ["typ"] = typ, ["azp"] = clientId, ["sid"] = sid, ["email"] = email,
            };
            var access = Claims("Bearer", accessSeconds);
            access["email_verified"] = true;
            access["name"] = Store.S(user, "name");
            access["given_name"] = Store.S(user, "givenName");
            access["family_name"] = Store.S(user, "familyName");
            access["preferred_username"] = Store.S(user, "username") ?? email;
            access["scope"] = "openid email profile";
            if (user["claims"] is JsonObject extra)
                foreach (var kv in extra) access[kv.Key] = kv.Value?.DeepClone();
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = store.Sign(access),
                ["expires_in"] = accessSeconds,
                ["refresh_expires_in"] = refreshSeconds,
                ["refresh_token"] = store.Sign(Claims("Refresh", refreshSeconds)),
                ["token_type"] = "Bearer",
                ["not-before-policy"] = 0,
                ["session_state"] = sid,
                ["scope"] = "openid email profile",
            });
        }
    }
}
