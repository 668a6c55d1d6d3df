// Stands in for the LanviFen AI API (CodebuddyUrl) under /api. Its "model" is plain: every answer is a
// text made from the prompt, the code and the context received, streamed in several chunks.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanviFenStandIn
{
    public static class Api
    {
        public static void Map(WebApplication app, Store store)
        {
            string Email(HttpContext c) => Store.S(store.Caller(c), "email") ?? "";
            async Task<JsonObject> Body(HttpContext c) => (await JsonNode.ParseAsync(c.Request.Body)) as JsonObject ?? new JsonObject();
            bool Visible(JsonObject o, string? visibility, HttpContext c) =>
                (string.IsNullOrEmpty(visibility) || visibility == "all" || Store.Eq(o["visibilityLevel"], visibility)) && store.Sees(c, o);

            // Chat: the answer streams as server-sent events; the exchange joins the conversation of the context.
            app.MapPost("/api/v3/chat", async (HttpContext c) =>
            {
                var body = await Body(c);
                var context = body["context"] as JsonObject;
                var prompt = Store.S(body, "prompt") ?? "";
                var answer = Answer(prompt, null, Store.S(context, "language"), context);
                var conversationId = Store.S(context, "conversationId");
                if (conversationId != null) Remember(store, Email(c), conversationId, prompt, answer);
                await Stream(c, store, answer, Sources(store, context));
            });

            // Pages count from 1, as the page asks for them.
            app.MapGet("/api/v1/conversations", (HttpContext c, int? size, int? page) =>
            {
                int n = size ?? 20, p = Math.Max((page ?? 1) - 1, 0);
                lock (store)
                    return store.Json(new JsonArray(store.Arr("conversations").OfType<JsonObject>().Where(o => Store.Eq(o["owner"], Email(c)))
                        .OrderByDescending(o => Store.S(o, "updatedAt")).Skip(p * n).Take(n).Select(o => o.DeepClone()).ToArray()), "owner", "history");
            });
            JsonObject? Conversation(HttpContext c, string id) =>
                store.Arr("conversations").OfType<JsonObject>().FirstOrDefault(o => Store.Eq(o["id"], id) && Store.Eq(o["owner"], Email(c)));
            app.MapGet("/api/v1/conversations/{id}", (string id, HttpContext c) => store.Json(Conversation(c, id), "owner"));
            app.MapGet("/api/v1/conversations/{id}/download", (string id, HttpContext c) => store.Json(Conversation(c, id), "owner"));
            // Rename: the body's title replaces the conversation's.
            app.MapMethods("/api/v1/conversations/{id}", new[] { "PATCH" }, async (string id, HttpContext c) =>
            {
                var title = Store.S(await Body(c), "title");
                lock (store)
                {
                    if (Conversation(c, id) is not JsonObject o || string.IsNullOrWhiteSpace(title)) return store.Json(null);
                    o["title"] = title;
                    o["updatedAt"] = Store.Now();
                    return store.Json(o, "owner", "history");
                }
            });
            app.MapDelete("/api/v1/conversations/{id}", (string id, HttpContext c) =>
            {
                lock (store) return Conversation(c, id) is JsonObject o && store.Arr("conversations").Remove(o) ? Results.NoContent() : store.Json(null);
            });

            // A workspace's detail: the stacks, knowledge sources and quick commands that belong to it.
            app.MapGet("/api/v1/workspace/{id}", (string id, HttpContext c) =>
            {
                if (store.Find("workspaces", "id", id) is not JsonObject ws || !store.Sees(c, ws)) return store.Json(null);
                var detail = new JsonArray();
                foreach (var (name, type) in new[] { ("stacks", "ai_stack"), ("knowledgeSources", "knowledge_source"), ("quickCommands", "quick_command") })
                    foreach (var o in store.Arr(name).OfType<JsonObject>().Where(o => o["workspaces"] is JsonArray w && w.Any(x => Store.Eq(x, id))))
                        detail.Add(new JsonObject
                        {
                            ["slug"] = Store.S(o, "slug", "id"), ["name"] = Store.S(o, "name"), ["description"] = Store.S(o, "description"),
                            ["type"] = type, ["visibilityLevel"] = Store.S(o, "visibilityLevel"), ["creator"] = Store.S(o, "creator"),
                        });
                return store.Json(detail);
            });
            app.MapGet("/api/v1/workspaces/{id}/ai-stacks", (string id, HttpContext c) =>
                store.List("stacks", o => o["workspaces"] is JsonArray w && w.Any(x => Store.Eq(x, id)) && store.Sees(c, o)));
            app.MapGet("/api/v1/ai-stacks", (string? visibility, HttpContext c) => store.List("stacks", o => Visible(o, visibility, c)));
            app.MapGet("/api/v1/knowledge-sources", (string? visibility, HttpContext c) => store.List("knowledgeSources", o => Visible(o, visibility, c), "documents"));
            app.MapGet("/api/v1/knowledge-sources/{slug}/objects/{id}", (string slug, string id) =>
                store.Json((store.Find("knowledgeSources", "slug", slug)?["documents"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(d => Store.Eq(d["id"], id))));

            // Quick actions (Explain, Document, ...): one answer about the code, not streamed.
            app.MapPost("/api/v1/quick-actions", async (HttpContext c) =>
            {
                var body = await Body(c);
                var action = Store.S(body, "action") ?? "";
                var code = Store.S(body, "code") ?? "";
                var label = action.Length == 0 ? "Quick action" : char.ToUpper(action[0]) + action[1..].Replace('_', ' ').ToLowerInvariant();
                var answer = Answer($"{label} ({action})", code, Store.S(body["context"], "language"), body["context"] as JsonObject);
                return Results.Json(new { answer, prompt_tokens = Words(code), completion_tokens = Words(answer), total_cost = (Words(code) + Words(answer)) * 0.000002 });
            });

            app.MapGet("/api/v1/quick-commands/all", (string? types, string? visibility, HttpContext c) =>
            {
                var wanted = (types ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                lock (store)
                {
                    var list = store.Arr("quickCommands").OfType<JsonObject>()
                        .Where(o => (wanted.Length == 0 || wanted.Any(t => Store.Eq(o["type"], t))) && Visible(o, visibility, c))
                        .OrderBy(o => Store.S(o, "name"), StringComparer.OrdinalIgnoreCase);
                    return store.Json(new JsonArray(list.Select(o => o.DeepClone()).ToArray()));
                }
            });
            // An unknown slug answers with an empty body, which the client reads as no command
            // (ChatCommandHandler then shows its own message for an unknown chat command).
            app.MapGet("/api/v1/quick-commands/{slug}", (string slug) =>
                store.Find("quickCommands", "slug", slug) is JsonObject qc ? store.Json(qc) : Results.Content("", "application/json"));
            JsonObject? Step(string slug, string step) =>
                (store.Find("quickCommands", "slug", slug)?["steps"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(s => Store.Eq(s["slug"], step));

            // A fetch step: the request the client is to make, its templates filled from the execution.
            app.MapPost("/api/v1/quick-commands/{slug}/steps/{step}/fetch_format", async (string slug, string step, HttpContext c) =>
            {
                if (Step(slug, step) is not JsonObject s || !Store.Eq(s["type"], "FETCH")) return store.Json(null);
                var body = await Body(c);
                var url = Fill(Store.S(s, "url") ?? "", body);
                var headers = new JsonObject();
                if (s["headers"] is JsonObject h) foreach (var kv in h) headers[kv.Key] = Fill(kv.Value?.ToString() ?? "", body);
                return Results.Json(new
                {
                    method = (Store.S(s, "method") ?? "get").ToLowerInvariant(),
                    url = url.StartsWith('/') ? $"{c.Request.Scheme}://{c.Request.Host}{url}" : url,
                    headers,
                    data = s["data"] == null ? null : Fill(Store.S(s, "data")!, body),
                });
            });

            // An LLM step: its prompt template filled from the execution, answered as a stream.
            app.MapPost("/api/v2/quick-commands/{slug}/steps/{step}/run", async (string slug, string step, HttpContext c) =>
            {
                if (Step(slug, step) is not JsonObject s) { c.Response.StatusCode = 404; return; }
                var body = await Body(c);
                var context = body["context"] as JsonObject;
                var answer = Answer(Fill(Store.S(s, "prompt") ?? step, body), Code(body), Store.S(context, "language"), context);
                await Stream(c, store, answer, Sources(store, context));
            });

            // The command's result from its last step: the whole answer for CHAT; the code of the
            // answer's last code block for REPLACE_CODE; only the lines the model added for BEFORE_/AFTER_CODE.
            app.MapPost("/api/v1/quick-commands/{slug}/result_format", async (string slug, HttpContext c) =>
            {
                if (store.Find("quickCommands", "slug", slug) is not JsonObject qc) return store.Json(null);
                var body = await Body(c);
                var lastStep = Store.S((qc["steps"] as JsonArray)?.LastOrDefault(), "slug") ?? "";
                var last = Executions(body)?[lastStep];
                var text = Store.S(last, "answer", "data") ?? (last is JsonValue ? last.ToString() : "");
                var returnType = Store.S(qc, "returnType") ?? "CHAT";
                var blocks = Regex.Matches(text, "```[^\\n]*\\n(.*?)\\n?```", RegexOptions.Singleline);
                if (returnType != "CHAT" && blocks.Count > 0)
                {
                    text = blocks[^1].Groups[1].Value;
                    if (returnType != "REPLACE_CODE")
                    {
                        var original = (Code(body) ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).ToHashSet();
                        text = string.Join("\n", text.Split('\n').Where(l => !original.Contains(l.Trim())));
                    }
                }
                return Results.Json(new { result = text });
            });

            // Echo target for fetch steps: answers with the body it got (or ?text=), and ?status= if given.
            app.Map("/api/echo", async (HttpContext c, string? text, int? status) =>
            {
                var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
                c.Response.Headers["X-Echo-Method"] = c.Request.Method;
                foreach (var h in c.Request.Headers.Where(h => h.Key.StartsWith("X-", StringComparison.OrdinalIgnoreCase))) c.Response.Headers["X-Echo-" + h.Key[2..]] = h.Value;
                return Results.Text(body.Length > 0 ? body : text ?? "", "text/plain", null, status ?? 200);
            });

            app.MapGet("/api/v1/flags", () => store.Json(store.Arr("flags")));

            app.MapPost("/api/v1/events", async (HttpContext c) =>
            {
                var events = await JsonNode.ParseAsync(c.Request.Body) as JsonArray ?? new JsonArray();
                lock (store)
                    foreach (var e in events)
                        store.Arr("receivedEvents").Add(new JsonObject { ["receivedAt"] = Store.Now(), ["from"] = Email(c), ["event"] = e?.DeepClone() });
                return Results.Json(new { received = events.Count });
            });
            app.MapGet("/api/_received/events", () => store.Json(store.Arr("receivedEvents")));

            // Upload forms: a URL on this server and the fields it wants back with the file.
            app.MapPost("/api/v1/file-upload/form", async (HttpContext c) =>
            {
                var body = await Body(c);
                var id = Guid.NewGuid().ToString("N");
                var key = $"{Store.S(body, "targetType")}/{Store.S(body, "targetId")}/{Store.S(body, "fileName")}";
                var expires = DateTime.UtcNow.AddSeconds(int.TryParse(Store.S(body, "expiration"), out var s) ? s : 3600);
                lock (store) store.Arr("uploadForms").Add(new JsonObject { ["id"] = id, ["key"] = key, ["expires"] = expires.ToString("o"), ["from"] = Email(c) });
                return Results.Json(new
                {
                    url = $"{c.Request.Scheme}://{c.Request.Host}/api/_upload/{id}",
                    form = new Dictionary<string, string> { ["key"] = key, ["policy"] = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"expiration\":\"{expires:o}\"}}")), ["x-amz-signature"] = id },
                });
            });
            app.MapPost("/api/_upload/{id}", async (string id, HttpContext c) =>
            {
                var f = store.Find("uploadForms", "id", id);
                if (f == null || !c.Request.HasFormContentType) return Results.StatusCode(403);
                // settings.failUploads: that many uploads fail first (503), as a storage outage does.
                lock (store)
                    if (store.Setting("failUploads", 0) is int fail && fail > 0) { store.Data["settings"]!["failUploads"] = fail - 1; return Results.StatusCode(503); }
                var form = await c.Request.ReadFormAsync();
                var file = form.Files["file"];
                // The upload is accepted on the form's id and on the key and expiry stored with
                // it. The policy and x-amz-signature fields sent back with the file are never
                // read. Amazon S3, by contrast, checks a form post against its signed policy.
                if (file == null || form["key"] != Store.S(f, "key") || DateTime.Parse(Store.S(f, "expires")!).ToUniversalTime() < DateTime.UtcNow) return Results.StatusCode(403);
                var entries = new JsonArray();
                using (var ms = new MemoryStream())
                {
                    await file.CopyToAsync(ms);
                    ms.Position = 0;
                    try
                    {
                        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
                        foreach (var e in zip.Entries)
                            entries.Add(new JsonObject { ["name"] = e.FullName, ["content"] = new StreamReader(e.Open()).ReadToEnd() });
                    }
                    catch (InvalidDataException) { }
                }
                lock (store)
                    store.Arr("receivedUploads").Add(new JsonObject
                    {
                        ["receivedAt"] = Store.Now(), ["key"] = Store.S(f, "key"), ["from"] = Store.S(f, "from"), ["fileName"] = file.FileName,
                        ["size"] = file.Length, ["entries"] = entries,
                    });
                return Results.NoContent();
            });
            app.MapGet("/api/_received/uploads", () => store.Json(store.Arr("receivedUploads")));
        }

        static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

        static JsonObject? Executions(JsonObject body) => body["slugsExecutions"] as JsonObject;

        static string? Code(JsonObject body) => Store.S(body, "codeSelection");

        /// <summary>
        /// Fills {{name}} in a template: selected_code, language, a custom input's slug, or a step's
        /// slug with .answer, .data, .status or .headers.X.
        /// </summary>
        static string Fill(string template, JsonObject body) => Regex.Replace(template, @"\{\{\s*([\w.-]+)\s*\}\}", m =>
        {
            var path = m.Groups[1].Value.Split('.');
            if (path[0] == "selected_code") return Code(body) ?? "";
            if (path[0] == "language") return Store.S(body["context"], "language") ?? "";
            JsonNode? node = Executions(body)?[path[0]];
            foreach (var p in path.Skip(1)) node = node is JsonObject o ? o[p] : null;
            return node is JsonObject obj ? Store.S(obj, "answer", "data") ?? obj.ToJsonString() : node?.ToString() ?? "";
        });

        /// <summary>
        /// The stand-in model: the question (the prompt's first line), the code's size (the code, or
        /// the prompt's other lines), what the context chose, and the code back in a block under a
        /// comment that repeats the question.
        /// </summary>
        public static string Answer(string prompt, string? code, string? language, JsonObject? context)
        {
            var lines = prompt.Replace("\r", "").Split('\n');
            var question = lines[0].Trim();
            code = (code ?? string.Join("\n", lines.Skip(1))).Replace("\r", "").Trim('\n');
            int count = code.Length == 0 ? 0 : code.Split('\n').Length;
            var sb = new StringBuilder($"You asked: {question}\n\n");
            sb.Append(count == 0 ? "No code was sent.\n" : $"The code has {count} line{(count == 1 ? "" : "s")}.\n");
            foreach (var (key, label) in new[] { ("stackId", "AI stack"), ("agentId", "Agent"), ("workspaceId", "Workspace") })
                if (Store.S(context, key) is string v && v.Length > 0) sb.Append($"{label}: {v}.\n");
            if (context?["knowledgeSources"] is JsonArray ks && ks.Count > 0)
                sb.Append($"Knowledge sources: {string.Join(", ", ks)}.\n");
            var comment = Regex.IsMatch(language ?? "", "^(python|ruby|shell|bash|yaml|powershell|r)$", RegexOptions.IgnoreCase) ? "#" : "//";
            sb.Append($"\n```{language}\n{comment} {question}\n{(count > 0 ? code + "\n" : "")}```\n");
            return sb.ToString();
        }

        /// <summary>The knowledge sources of the context that the data knows, as answer sources.</summary>
        static JsonArray Sources(Store store, JsonObject? context)
        {
            var result = new JsonArray();
            if (context?["knowledgeSources"] is JsonArray ks)
                foreach (var slug in ks.Select(k => k?.ToString()))
                    if (store.Find("knowledgeSources", "slug", slug) is JsonObject o)
                        result.Add(new JsonObject { ["type"] = "knowledge_source", ["slug"] = slug, ["name"] = Store.S(o, "name") });
            return result;
        }

        /// <summary>Writes the answer as server-sent events of StreamData, in about six chunks.</summary>
        static async Task Stream(HttpContext c, Store store, string answer, JsonArray sources)
        {
            c.Response.ContentType = "text/event-stream";
            c.Response.Headers.CacheControl = "no-cache";
            var id = Guid.NewGuid().ToString();
            var words = Regex.Split(answer, @"(?<=\s)");
            int per = Math.Max(1, (int)Math.Ceiling(words.Length / 6.0));
            for (int i = 0; i < words.Length; i += per)
            {
                var chunk = new JsonObject { ["message_id"] = id, ["answer"] = string.Concat(words.Skip(i).Take(per)), ["sources"] = i + per >= words.Length ? sources.DeepClone() : new JsonArray() };
                await c.Response.WriteAsync($"data: {chunk.ToJsonString(Store.Out)}\n\n", c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
                await Task.Delay(store.Setting("streamChunkDelayMs", 50), c.RequestAborted);
            }
        }

        /// <summary>Adds the question and the answer to the caller's conversation, made on first use.</summary>
        static void Remember(Store store, string owner, string id, string prompt, string answer)
        {
            lock (store)
            {
                var o = store.Arr("conversations").OfType<JsonObject>().FirstOrDefault(x => Store.Eq(x["id"], id) && Store.Eq(x["owner"], owner));
                if (o == null)
                {
                    var title = prompt.Replace("\r", "").Split('\n')[0].Trim();
                    o = new JsonObject { ["id"] = id, ["title"] = title.Length > 60 ? title[..60] : title, ["owner"] = owner, ["agentType"] = "AI", ["createdAt"] = Store.Now(), ["history"] = new JsonArray() };
                    store.Arr("conversations").Add(o);
                }
                o["updatedAt"] = Store.Now();
                var history = (JsonArray)o["history"]!;
                history.Add(new JsonObject { ["type"] = "USER", ["message"] = prompt, ["createdAt"] = Store.Now() });
                history.Add(new JsonObject { ["type"] = "AI", ["message"] = answer, ["createdAt"] = Store.Now() });
            }
        }
    }
}
