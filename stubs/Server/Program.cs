// Stands in for the LanviFen services (identity, accounts, AI API, agents, workspaces) on the local
// machine. It starts from data.json (or --data <file>) and keeps what it is sent in memory.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LanviFenStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = Store.Out.Encoder);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = new Store(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));

// A client that joins "{base}/" with "/path" sends "//": both reach the same endpoint.
app.Use((c, next) =>
{
    if (c.Request.Path.Value!.Contains("//")) c.Request.Path = System.Text.RegularExpressions.Regex.Replace(c.Request.Path.Value, "/{2,}", "/");
    return next(c);
});

// Every service but the identity one wants a bearer token from this server (settings.requireAuth),
// except the echo and upload targets, the account lookup and the debug endpoints.
app.Use(async (c, next) =>
{
    var p = c.Request.Path.Value!;
    bool open = p.StartsWith("/identity") || p.StartsWith("/_") || p.Contains("/_") || p.StartsWith("/api/echo")
        || (p == "/account/v1/accounts" && c.Request.Method == "GET");
    if (!open && store.Setting("requireAuth", true) && store.Caller(c) == null)
    {
        c.Response.StatusCode = 401;
        await c.Response.WriteAsJsonAsync(new { code = "UNAUTHORIZED", message = "Missing, invalid or expired access token." });
        return;
    }
    await next(c);
});

// Debug: read or replace any top-level part of the data while running (settings, flags, users,
// freemiumAccounts, conversations, receivedEvents, receivedUploads...).
app.MapGet("/_data/{name}", (string name) => store.Json(store.Data[name]));
app.MapPut("/_data/{name}", async (string name, HttpContext c) =>
{
    var node = await JsonNode.ParseAsync(c.Request.Body);
    lock (store) store.Data[name] = node;
    return Results.NoContent();
});

Identity.Map(app, store, "identity");
Identity.Map(app, store, "identity-migrated");
Api.Map(app, store);

// Accounts: the SSO tenant for an e-mail (by exact e-mail, else by its domain) and freemium accounts
// (one per owner).
app.MapGet("/account/v1/accounts", (string? email) =>
{
    if (string.IsNullOrWhiteSpace(email))
        return Results.Json(new { code = "ACC_VALIDATION_ERROR", message = "The e-mail is required." }, statusCode: 400);
    var domain = email.Contains('@') ? email[(email.LastIndexOf('@') + 1)..] : "";
    var acc = store.Arr("accounts").FirstOrDefault(a => Store.Eq(a!["email"], email))
        ?? store.Arr("accounts").FirstOrDefault(a => Store.Eq(a!["domain"], domain));
    return acc == null
        ? Results.Json(new { code = "ACC_ACCOUNT_NOT_FOUND_ERROR", message = $"No account found for {email}." }, statusCode: 404)
        : store.Json(acc, "email", "domain");
});
app.MapGet("/account/v1/accounts/freemium/available", (string? name, string? slug) =>
    new { available = !string.IsNullOrWhiteSpace(slug) && !store.Arr("freemiumAccounts").Any(a => Store.Eq(a!["slug"], slug) || Store.Eq(a!["name"], name)) });
app.MapPost("/account/v1/accounts/freemium", async (HttpContext c) =>
{
    var body = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
    var slug = Store.S(body, "slug");
    lock (store)
    {
        var owner = Store.S(store.Caller(c), "email");
        if (string.IsNullOrWhiteSpace(slug) || store.Arr("freemiumAccounts").Any(a => Store.Eq(a!["slug"], slug) || Store.Eq(a!["owner"], owner)))
            return Results.Json(new { code = "ACC_ACCOUNT_ALREADY_EXISTS_ERROR", message = $"The slug '{slug}' is taken, or {owner} already has an account." }, statusCode: 409);
        var acc = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = Store.S(body, "name"), ["slug"] = slug, ["owner"] = owner, ["createdAt"] = Store.Now() };
        store.Arr("freemiumAccounts").Add(acc);
        return Results.Json(acc.DeepClone(), statusCode: 201);
    }
});

// Agents: by visibility (any case; "all" gives every agent) and the public ones.
app.MapGet("/agent/v1/agents", (string? visibility) => store.List("agents", a =>
    string.IsNullOrEmpty(visibility) || visibility.Equals("all", StringComparison.OrdinalIgnoreCase) || Store.Eq(a["visibilityLevel"], visibility)));
app.MapGet("/agent/v1/public/agents", () => store.List("agents", a => a["public"]?.GetValue<bool>() == true));

// Workspaces the caller belongs to (members list empty or absent: everyone).
app.MapGet("/workspace/v1/workspaces", (HttpContext c) => store.List("workspaces", w => store.Sees(c, w), "members"));

// The fixture may pass port 0: the bound addresses are printed once listening.
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Listening on " + string.Join(" ", app.Urls)));
app.Run();

namespace LanviFenStandIn
{
    /// <summary>The in-memory data, the signing of tokens and small JSON helpers.</summary>
    public class Store
    {
        public JsonObject Data;
        public static readonly System.Text.Json.JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        /// <summary>Active sign-in sessions: session id to e-mail. Logout removes one.</summary>
        public Dictionary<string, string> Sessions = new();

        public Store(string path)
        {
            Data = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        }

        public JsonArray Arr(string name)
        {
            lock (this) return Data[name] as JsonArray ?? (JsonArray)(Data[name] = new JsonArray());
        }

        public T Setting<T>(string name, T fallback) => Data["settings"]?[name] is JsonValue v ? v.GetValue<T>() : fallback;

        public static string Now() => DateTime.UtcNow.ToString("o");

        public static bool Eq(JsonNode? node, string? text) =>
            node is JsonValue && text != null && string.Equals(node.ToString(), text, StringComparison.OrdinalIgnoreCase);

        /// <summary>The first of the given keys that the object has as a value, as text.</summary>
        public static string? S(JsonNode? obj, params string[] keys)
        {
            foreach (var k in keys)
                if (obj is JsonObject o && o[k] is JsonNode n && n.GetValueKind() != System.Text.Json.JsonValueKind.Null)
                    return n is JsonValue ? n.ToString() : n.ToJsonString();
            return null;
        }

        /// <summary>A copy of the node as the response, without the given keys (kept for the stand-in only).</summary>
        public IResult Json(JsonNode? node, params string[] drop)
        {
            if (node == null) return Results.NotFound(new { code = "NOT_FOUND", message = "Not found." });
            lock (this)
            {
                var copy = node.DeepClone();
                foreach (var item in copy is JsonArray a ? a.ToArray() : [copy])
                    if (item is JsonObject o) foreach (var k in drop) o.Remove(k);
                return Results.Content(copy.ToJsonString(Out), "application/json");
            }
        }

        public IResult List(string name, Func<JsonObject, bool> keep, params string[] drop)
        {
            lock (this) return Json(new JsonArray(Arr(name).OfType<JsonObject>().Where(keep).Select(o => o.DeepClone()).ToArray()), drop);
        }

        public JsonObject? Find(string name, string key, string? value) =>
            Arr(name).OfType<JsonObject>().FirstOrDefault(o => Eq(o[key], value));

        /// <summary>Whether the caller may see an item: no "members", or the caller's e-mail among them.</summary>
        public bool Sees(HttpContext c, JsonObject item) =>
            item["members"] is not JsonArray m || m.Count == 0 || m.Any(e => Eq(e, S(Caller(c), "email")));

        byte[] Key => Encoding.UTF8.GetBytes(Setting("secret", "lanvifen-stand-in-secret"));

        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] UnB64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        /// <summary>A JWT signed with HS256 and the settings' secret.</summary>
        public string Sign(JsonObject claims)
        {
            var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
            return head + "." + B64(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(head)));
        }

        /// <summary>The claims of a token this server signed, unexpired, whose session is still open; else null.</summary>
        public JsonObject? Verify(string? jwt, string type)
        {
            var parts = jwt?.Split('.');
            if (parts?.Length != 3) return null;
            try
            {
                var sig = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
                if (!CryptographicOperations.FixedTimeEquals(sig, UnB64(parts[2]))) return null;
                var claims = JsonNode.Parse(UnB64(parts[1]))!.AsObject();
                bool open;
                lock (this) open = Sessions.ContainsKey(S(claims, "sid") ?? "");
                return open && S(claims, "typ") == type && claims["exp"]!.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The claims of the request's bearer access token, or null.</summary>
        public JsonObject? Caller(HttpContext c)
        {
            var auth = c.Request.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Verify(auth[7..].Trim(), "Bearer") : null;
        }
    }
}
