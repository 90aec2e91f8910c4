// A stand-in for the product's mobile API (ProductInfo.ApiBaseUrl), which can't be had here. It
// serves the endpoints that LorbetecApi calls under /api/mobile/v1, each computed from state held
// in memory and loaded at start from seed.json. Nothing is written to disk.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Lorbetec.Stubs.ApiServer;

public static class StubServer
{
    public const string BasePath = "/api/mobile/v1";

    /// <summary>Builds the server; `--urls` says where it listens and `--TokenSeconds` how long
    /// an access token lives.</summary>
    public static WebApplication Create(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        WebApplication app = builder.Build();
        StubState state = new(AppContext.BaseDirectory, builder.Configuration.GetValue("TokenSeconds", 3600));

        // One request at a time, so the handlers need no locks of their own.
        SemaphoreSlim gate = new(1, 1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try { await next(context); }
            finally { gate.Release(); }
        });

        RouteGroupBuilder api = app.MapGroup(BasePath);
        MapAuth(api, state);
        // Uploaded and seeded files are fetched without a token, as the app's MediaFetcher does.
        api.MapGet("/files/{name}", (string name) => state.Files.TryGetValue(name, out StubFile? file)
            ? Results.Bytes(file.Content, file.ContentType)
            : Fail(404, "not_found"));

        RouteGroupBuilder user = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            StubSession? session = state.SessionOf(context.HttpContext.Request);
            if (session is null) return Fail(401, "unauthorized");
            context.HttpContext.Items[typeof(StubSession)] = session;
            return await next(context);
        });
        MapAccount(user, state);
        MapSms(user, state);
        MapChat(user, state);
        MapTelephony(user, state);
        return app;
    }

    private static void MapAuth(RouteGroupBuilder api, StubState state)
    {
        api.MapPost("/auth/login", async (HttpRequest request) =>
        {
            JsonObject body = await ReadJson(request);
            bool known = string.Equals(Text(body["account"]), Text(state.Seed["account"]!["username"]), StringComparison.OrdinalIgnoreCase)
                && Text(body["password"]) == Text(state.Seed["password"]);
            return known ? Results.Json(state.Issue(Text(body["device_uuid"]))) : Fail(401, "invalid_credentials");
        });
        api.MapPost("/auth/pair", async (HttpRequest request) =>
        {
            JsonObject body = await ReadJson(request);
            // The code is spent by its first use.
            if (state.PairingUsed || !string.Equals(Text(body["code"]), Text(state.Seed["pairing_code"]), StringComparison.OrdinalIgnoreCase))
            {
                return Fail(401, "invalid_code");
            }
            state.PairingUsed = true;
            return Results.Json(state.Issue(Text(body["device_uuid"])));
        });
        api.MapPost("/auth/refresh", async (HttpRequest request) =>
        {
            string? token = Text((await ReadJson(request))["refresh_token"]);
            StubSession? session = state.Sessions.FirstOrDefault(s => !s.Revoked && s.RefreshToken == token);
            if (session is null) return Fail(401, "invalid_refresh_token");
            // A refresh token is spent once: the old session ends and a new pair replaces it.
            session.Revoked = true;
            return Results.Json(state.Issue(session.DeviceUuid));
        });
    }

    private static void MapAccount(RouteGroupBuilder user, StubState state)
    {
        user.MapPost("/auth/logout", (HttpContext context) =>
        {
            SessionOf(context).Revoked = true;
            return Results.NoContent();
        });
        user.MapGet("/me", () => new JsonObject
        {
            ["account"] = Copy(state.Seed["account"]),
            ["sip"] = Copy(state.Seed["sip"]),
            ["sms"] = Copy(state.Seed["sms"]),
            ["voicemail"] = Copy(state.Seed["voicemail"]),
            ["chat"] = Copy(state.Seed["chat"]),
        });
        user.MapPost("/devices", async (HttpContext context) =>
        {
            JsonObject body = await ReadJson(context.Request);
            StubSession session = SessionOf(context);
            body["device_uuid"] = session.DeviceUuid;
            state.Devices[session.DeviceUuid] = body;
            return Results.Json(new JsonObject { ["device"] = Copy(body) });
        });
        user.MapDelete("/devices", (HttpContext context) =>
            state.Devices.Remove(SessionOf(context).DeviceUuid) ? Results.NoContent() : Fail(404, "not_found"));
    }

    private static void MapSms(RouteGroupBuilder user, StubState state)
    {
        JsonArray messages = state.List("sms_messages");
        user.MapGet("/sms/status", () => Copy(state.Seed["sms"]));
        user.MapGet("/sms/conversations", () =>
        {
            JsonArray conversations = new();
            foreach (IGrouping<string, JsonNode> thread in messages.Select(m => m!).GroupBy(m => Text(m["contact"])!)
                .OrderByDescending(g => g.Max(m => Text(m["date"])), StringComparer.Ordinal))
            {
                JsonNode last = thread.OrderBy(m => Text(m["date"]), StringComparer.Ordinal).Last();
                conversations.Add(new JsonObject
                {
                    ["contact"] = thread.Key,
                    ["contact_name"] = Text(state.List("contacts").FirstOrDefault(c => Text(c!["number"]) == thread.Key)?["name"]),
                    ["last_message"] = Text(last["message"]),
                    ["last_message_date"] = Text(last["date"]),
                    ["last_message_type"] = Copy(last["type"]),
                    ["unread_count"] = thread.Count(m => (int)m["type"]! == 1 && !(bool)m["read"]!),
                });
            }
            return new JsonObject { ["conversations"] = conversations };
        });
        user.MapGet("/sms/messages", (HttpRequest request) => new JsonObject
        {
            ["messages"] = Page(messages.Where(m => Text(m!["contact"]) == request.Query["contact"].ToString())
                .OrderByDescending(m => Text(m!["date"]), StringComparer.Ordinal), request),
        });
        user.MapPost("/sms/send", async (HttpRequest request) =>
        {
            (JsonObject fields, IFormFileCollection? files) = await ReadFields(request);
            string contact = Text(fields["contact"]) ?? "";
            string message = Text(fields["message"]) ?? "";
            if (contact.Length == 0) return Fail(400, "missing_contact");
            if (message.Length == 0 && files is not { Count: > 0 }) return Fail(400, "empty_message");
            string id = state.NextId();
            messages.Add(new JsonObject
            {
                ["id"] = id,
                ["contact"] = contact,
                ["message"] = message,
                ["date"] = StubState.Now(),
                ["type"] = 2,
                ["status"] = "sent",
                ["read"] = true,
                ["media_url"] = files is { Count: > 0 } ? state.FileUrl(request, state.Keep(files[0])) : null,
            });
            return Results.Json(new JsonObject { ["message_id"] = id });
        });
        user.MapPost("/sms/read", async (HttpRequest request) =>
        {
            string? contact = Text((await ReadJson(request))["contact"]);
            foreach (JsonNode? message in messages.Where(m => Text(m!["contact"]) == contact)) message!["read"] = true;
            return Results.NoContent();
        });

        JsonArray templates = state.List("templates");
        MapOrderedList(user, state, "/sms/templates", templates, () => new JsonObject { ["templates"] = Copy(templates) }, "template", body =>
            Text(body["label"]) is { Length: > 0 } label ? new JsonObject { ["label"] = label, ["body"] = Text(body["body"]) ?? "" } : null);

        JsonObject autoReplies = state.Seed["auto_replies"]!.AsObject();
        user.MapPut("/sms/auto-replies/match", async (HttpRequest request) =>
        {
            string? match = Text((await ReadJson(request))["match"]);
            if (match is not ("whole" or "first_word" or "anywhere")) return Fail(400, "invalid_match");
            autoReplies["match"] = match;
            return Results.Json(new JsonObject { ["match"] = match });
        });
        MapOrderedList(user, state, "/sms/auto-replies", autoReplies["replies"]!.AsArray(), () => Copy(autoReplies)!, "reply", body =>
            Text(body["keyword"]) is { Length: > 0 } keyword
                ? new JsonObject { ["keyword"] = keyword, ["body"] = Text(body["body"]) ?? "", ["enabled"] = Flag(body["enabled"]) }
                : null);

        JsonArray jobs = state.List("scheduled");
        user.MapGet("/sms/scheduled", (HttpRequest request) => new JsonObject
        {
            ["jobs"] = Page(jobs.Where(j => !request.Query.ContainsKey("status") || Text(j!["status"]) == request.Query["status"].ToString())
                .OrderBy(j => Text(j!["send_at"]), StringComparer.Ordinal), request),
        });
        user.MapPost("/sms/scheduled", async (HttpRequest request) =>
        {
            JsonObject body = await ReadJson(request);
            if (string.IsNullOrEmpty(Text(body["contact"])) || string.IsNullOrEmpty(Text(body["message"]))) return Fail(400, "missing_field");
            if (!DateTimeOffset.TryParse(Text(body["send_at"]), out DateTimeOffset sendAt)) return Fail(400, "invalid_send_at");
            JsonObject job = new()
            {
                ["id"] = state.NextId(),
                ["contact"] = Text(body["contact"]),
                ["message"] = Text(body["message"]),
                ["send_at"] = sendAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["status"] = "pending",
            };
            jobs.Add(job);
            return Results.Json(new JsonObject { ["job"] = Copy(job) });
        });
        user.MapPost("/sms/scheduled/{id}/cancel", (string id) =>
        {
            JsonNode? job = Find(jobs, id);
            if (job is null) return Fail(404, "not_found");
            if (Text(job["status"]) != "pending") return Fail(409, "not_pending");
            job["status"] = "cancelled";
            return Results.Json(new JsonObject { ["job"] = Copy(job) });
        });
    }

    private static void MapChat(RouteGroupBuilder user, StubState state)
    {
        JsonArray threads = state.List("chat_threads");
        JsonArray peers = state.List("peers");
        IResult View(JsonNode? thread) => thread is null ? Fail(404, "not_found") : Results.Json(state.ThreadView(thread));
        JsonNode? Group(string id) => Find(threads, id) is { } thread && Text(thread["kind"]) == "group" ? thread : null;

        user.MapGet("/chat/threads", (HttpRequest request) =>
        {
            List<JsonNode> ordered = threads.Select(t => t!).OrderByDescending(StubState.LastActivity, StringComparer.Ordinal).ToList();
            int start = request.Query.ContainsKey("before_id")
                ? ordered.FindIndex(t => Text(t["id"]) == request.Query["before_id"].ToString()) + 1
                : 0;
            // An unknown cursor is past the end, not the start, so a client never loops.
            if (start == 0 && request.Query.ContainsKey("before_id")) start = ordered.Count;
            int limit = Number(request, "limit", 50);
            return new JsonObject
            {
                ["threads"] = new JsonArray(ordered.Skip(start).Take(limit).Select(state.ThreadView).ToArray<JsonNode?>()),
                ["has_more"] = start + limit < ordered.Count,
                ["retention"] = Copy(state.Seed["retention"]),
            };
        });
        user.MapPost("/chat/threads", async (HttpRequest request) =>
        {
            string? peerId = Text((await ReadJson(request))["peer_id"]);
            if (Find(peers, peerId) is null) return Fail(404, "peer_not_found");
            // A direct thread with a peer is opened again rather than made twice.
            JsonNode? thread = threads.FirstOrDefault(t => Text(t!["kind"]) == "direct" && Text(t!["member_ids"]![0]) == peerId)
                ?? state.NewThread("direct", null, [peerId!]);
            return View(thread);
        });
        user.MapPost("/chat/groups", async (HttpRequest request) =>
        {
            JsonObject body = await ReadJson(request);
            List<string> members = body["member_ids"]?.AsArray().Select(m => Text(m)!).ToList() ?? new List<string>();
            if (string.IsNullOrWhiteSpace(Text(body["title"])) || members.Count == 0) return Fail(400, "missing_field");
            if (members.Any(m => Find(peers, m) is null)) return Fail(404, "peer_not_found");
            return View(state.NewThread("group", Text(body["title"]), members.Distinct()));
        });
        user.MapGet("/chat/threads/{id}", (string id) => View(Find(threads, id)));
        user.MapPatch("/chat/threads/{id}", async (string id, HttpRequest request) =>
        {
            string? title = Text((await ReadJson(request))["title"]);
            JsonNode? thread = Group(id);
            if (thread is null || string.IsNullOrWhiteSpace(title)) return Fail(thread is null ? 404 : 400, thread is null ? "not_found" : "missing_field");
            thread["title"] = title;
            return View(thread);
        });
        user.MapPost("/chat/threads/{id}/members", async (string id, HttpRequest request) =>
        {
            string? peerId = Text((await ReadJson(request))["peer_id"]);
            JsonNode? thread = Group(id);
            if (thread is null || Find(peers, peerId) is null) return Fail(404, "not_found");
            JsonArray members = thread["member_ids"]!.AsArray();
            if (!members.Any(m => Text(m) == peerId)) members.Add(peerId);
            return View(thread);
        });
        user.MapDelete("/chat/threads/{id}/members/{peerId}", (string id, string peerId) =>
        {
            JsonArray? members = Group(id)?["member_ids"]?.AsArray();
            JsonNode? member = members?.FirstOrDefault(m => Text(m) == peerId);
            if (member is null) return Fail(404, "not_found");
            members!.Remove(member);
            return Results.NoContent();
        });
        user.MapGet("/chat/threads/{id}/messages", (string id, HttpRequest request) =>
        {
            JsonNode? thread = Find(threads, id);
            if (thread is null) return Fail(404, "not_found");
            JsonArray page = Page(thread["messages"]!.AsArray().OrderByDescending(m => Text(m!["created_at"]), StringComparer.Ordinal), request);
            return Results.Json(new JsonObject { ["messages"] = new JsonArray(page.Select(m => state.MessageView(m!, request)).ToArray<JsonNode?>()) });
        });
        user.MapPost("/chat/threads/{id}/messages", async (string id, HttpRequest request) =>
        {
            JsonNode? thread = Find(threads, id);
            if (thread is null) return Fail(404, "not_found");
            (JsonObject fields, IFormFileCollection? files) = await ReadFields(request);
            string body = Text(fields["body"]) ?? "";
            if (body.Length == 0 && files is not { Count: > 0 }) return Fail(400, "empty_message");
            JsonArray attachments = new();
            foreach (IFormFile file in files ?? (IEnumerable<IFormFile>)Array.Empty<IFormFile>())
            {
                attachments.Add(new JsonObject { ["file"] = state.Keep(file), ["name"] = file.FileName, ["content_type"] = file.ContentType });
            }
            JsonObject message = new()
            {
                ["id"] = state.NextId(),
                ["sender_id"] = Text(state.Seed["account"]!["id"]),
                ["kind"] = "text",
                ["body"] = body,
                ["created_at"] = StubState.Now(),
                ["attachments"] = attachments,
            };
            thread["messages"]!.AsArray().Add(message);
            return Results.Json(new JsonObject { ["message"] = state.MessageView(message, request) });
        });
        user.MapPost("/chat/threads/{id}/read", (string id) =>
        {
            JsonNode? thread = Find(threads, id);
            if (thread is null) return Fail(404, "not_found");
            thread["unread_count"] = 0;
            return Results.NoContent();
        });
        user.MapGet("/chat/peers", (HttpRequest request) =>
        {
            string query = request.Query["query"].ToString();
            return new JsonObject
            {
                ["peers"] = Page(peers.Where(p => Text(p!["name"])!.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || (Text(p!["extension"]) ?? "").StartsWith(query, StringComparison.Ordinal)), request),
            };
        });
    }

    private static void MapTelephony(RouteGroupBuilder user, StubState state)
    {
        JsonArray contacts = state.List("contacts");
        MapOrderedList(user, state, "/contacts", contacts, () => new JsonObject { ["contacts"] = Copy(contacts) }, "contact", body =>
            Text(body["name"]) is { Length: > 0 } name ? new JsonObject { ["name"] = name, ["number"] = Text(body["number"]) } : null);

        JsonArray extensions = state.List("extensions");
        user.MapGet("/extensions", () => new JsonObject
        {
            ["extensions"] = new JsonArray(extensions.Select(e =>
            {
                JsonObject row = Copy(e)!.AsObject();
                row.Remove("state");
                return (JsonNode?)row;
            }).ToArray()),
        });
        user.MapGet("/extensions/status", () =>
        {
            JsonObject states = new();
            foreach (JsonNode? extension in extensions) states[Text(extension!["number"])!] = Text(extension["state"]);
            return new JsonObject { ["states"] = states };
        });

        user.MapGet("/calls", (HttpRequest request) => new JsonObject
        {
            ["calls"] = Page(state.List("calls").OrderByDescending(c => Text(c!["date"]), StringComparer.Ordinal), request),
        });

        JsonArray voicemails = state.List("voicemails");
        user.MapGet("/voicemails", (HttpRequest request) =>
        {
            JsonArray page = Page(voicemails.OrderByDescending(v => Text(v!["date"]), StringComparer.Ordinal), request);
            foreach (JsonNode? voicemail in page)
            {
                voicemail!["audio_url"] = state.FileUrl(request, Text(voicemail["audio"]));
                voicemail.AsObject().Remove("audio");
            }
            return new JsonObject { ["voicemails"] = page };
        });
        user.MapPost("/voicemails/{id}/read", (string id) =>
        {
            JsonNode? voicemail = Find(voicemails, id);
            if (voicemail is null) return Fail(404, "not_found");
            voicemail["read"] = true;
            return Results.NoContent();
        });
        user.MapDelete("/voicemails/{id}", (string id) => Remove(voicemails, id));
    }

    /// <summary>List, create, update, delete and reorder for a list of items with ids, as
    /// templates, auto-replies and contacts have. `list` gives the listing, and `accept` turns a
    /// request body into the item's fields, or null when a required field is missing.</summary>
    private static void MapOrderedList(RouteGroupBuilder user, StubState state, string path, JsonArray items,
        Func<JsonNode> list, string itemKey, Func<JsonObject, JsonObject?> accept)
    {
        user.MapGet(path, list);
        user.MapPost(path, async (HttpRequest request) =>
        {
            JsonObject? fields = accept(await ReadJson(request));
            if (fields is null) return Fail(400, "missing_field");
            JsonObject item = new() { ["id"] = state.NextId() };
            foreach ((string key, JsonNode? value) in fields) item[key] = Copy(value);
            items.Add(item);
            return Results.Json(new JsonObject { [itemKey] = Copy(item) });
        });
        string update = path == "/contacts" ? "PATCH" : "PUT";
        user.MapMethods(path + "/{id}", [update], async (string id, HttpRequest request) =>
        {
            JsonNode? item = Find(items, id);
            JsonObject? fields = accept(await ReadJson(request));
            if (item is null || fields is null) return Fail(item is null ? 404 : 400, item is null ? "not_found" : "missing_field");
            foreach ((string key, JsonNode? value) in fields) item[key] = Copy(value);
            return Results.Json(new JsonObject { [itemKey] = Copy(item) });
        });
        user.MapDelete(path + "/{id}", (string id) => Remove(items, id));
        user.MapPut(path + "/order", async (HttpRequest request) =>
        {
            // Ids arrive as numbers or strings; the named ones come first in the order given,
            // the others keep their place after them.
            List<string> ids = (await ReadJson(request))["ids"]?.AsArray().Select(i => Text(i)!).ToList() ?? new List<string>();
            List<JsonNode> ordered = items.Select(i => i!).OrderBy(i => ids.IndexOf(Text(i["id"])!) is int at && at >= 0 ? at : int.MaxValue).ToList();
            items.Clear();
            foreach (JsonNode item in ordered) items.Add(item);
            return Results.Json(list());
        });
    }

    internal static string? Text(JsonNode? node) => node is JsonValue value
        ? value.TryGetValue(out string? text) ? text : value.ToJsonString()
        : null;

    private static bool Flag(JsonNode? node) => node is JsonValue value && (value.TryGetValue(out bool flag) ? flag : Text(value) is "true" or "1");

    internal static JsonNode? Copy(JsonNode? node) => node?.DeepClone();

    internal static JsonNode? Find(JsonArray items, string? id) => items.FirstOrDefault(i => Text(i!["id"]) == id);

    private static IResult Remove(JsonArray items, string id)
    {
        JsonNode? item = Find(items, id);
        if (item is null) return Fail(404, "not_found");
        items.Remove(item);
        return Results.NoContent();
    }

    private static IResult Fail(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    private static StubSession SessionOf(HttpContext context) => (StubSession)context.Items[typeof(StubSession)]!;

    private static int Number(HttpRequest request, string name, int fallback) =>
        int.TryParse(request.Query[name], out int value) && value >= 0 ? value : fallback;

    /// <summary>Copies of the items from `offset`, at most `limit` of them.</summary>
    private static JsonArray Page(IEnumerable<JsonNode?> items, HttpRequest request) =>
        new(items.Skip(Number(request, "offset", 0)).Take(Number(request, "limit", 50)).Select(Copy).ToArray());

    private static async Task<JsonObject> ReadJson(HttpRequest request) =>
        request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject() : new JsonObject();

    /// <summary>The body's fields, from JSON or from a multipart form with its files.</summary>
    private static async Task<(JsonObject Fields, IFormFileCollection? Files)> ReadFields(HttpRequest request)
    {
        if (!request.HasFormContentType) return (await ReadJson(request), null);
        IFormCollection form = await request.ReadFormAsync();
        JsonObject fields = new();
        foreach ((string key, Microsoft.Extensions.Primitives.StringValues value) in form) fields[key] = value.ToString();
        return (fields, form.Files);
    }
}

public sealed record StubFile(byte[] Content, string ContentType);

public sealed class StubSession
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required string DeviceUuid { get; init; }
    public bool Revoked { get; set; }
}

/// <summary>The stand-in's data: the seed as loaded and changed since, sessions and files.</summary>
public sealed class StubState
{
    private readonly int _tokenSeconds;
    private int _nextId = 1000;

    public StubState(string folder, int tokenSeconds)
    {
        _tokenSeconds = tokenSeconds;
        Seed = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "seed.json")))!.AsObject();
        foreach (string path in Directory.GetFiles(Path.Combine(folder, "files")))
        {
            Files[Path.GetFileName(path)] = new StubFile(File.ReadAllBytes(path), path.EndsWith(".wav") ? "audio/wav" : "application/octet-stream");
        }
    }

    public JsonObject Seed { get; }
    public List<StubSession> Sessions { get; } = new();
    public Dictionary<string, JsonObject> Devices { get; } = new();
    public Dictionary<string, StubFile> Files { get; } = new();
    public bool PairingUsed { get; set; }

    public JsonArray List(string key) => Seed[key]!.AsArray();

    public string NextId() => (++_nextId).ToString();

    public static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    public JsonObject Issue(string? deviceUuid)
    {
        StubSession session = new()
        {
            AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            RefreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(_tokenSeconds),
            DeviceUuid = deviceUuid ?? "",
        };
        Sessions.Add(session);
        return new JsonObject
        {
            ["access_token"] = session.AccessToken,
            ["refresh_token"] = session.RefreshToken,
            ["expires_in"] = _tokenSeconds,
        };
    }

    /// <summary>The session whose bearer token the request carries, while it is live.</summary>
    public StubSession? SessionOf(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        string token = header["Bearer ".Length..];
        return Sessions.FirstOrDefault(s => s.AccessToken == token && !s.Revoked && s.ExpiresAt > DateTimeOffset.UtcNow);
    }

    /// <summary>Keeps an uploaded file under a new name, which FileUrl turns into its URL.</summary>
    public string Keep(IFormFile file)
    {
        using MemoryStream content = new();
        file.CopyTo(content);
        string name = NextId() + "-" + Path.GetFileName(file.FileName);
        Files[name] = new StubFile(content.ToArray(), string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
        return name;
    }

    public string? FileUrl(HttpRequest request, string? name) => name is null
        ? null
        : $"{request.Scheme}://{request.Host}{StubServer.BasePath}/files/{Uri.EscapeDataString(name)}";

    public static string LastActivity(JsonNode thread) =>
        StubServer.Text(thread["messages"]!.AsArray().LastOrDefault()?["created_at"]) ?? StubServer.Text(thread["created_at"])!;

    public JsonNode NewThread(string kind, string? title, IEnumerable<string> memberIds)
    {
        JsonObject thread = new()
        {
            ["id"] = NextId(),
            ["kind"] = kind,
            ["title"] = title,
            ["member_ids"] = new JsonArray(memberIds.Select(m => (JsonNode?)m).ToArray()),
            ["created_at"] = Now(),
            ["unread_count"] = 0,
            ["messages"] = new JsonArray(),
        };
        List("chat_threads").Add(thread);
        return thread;
    }

    public JsonObject ThreadView(JsonNode thread)
    {
        JsonArray members = new(thread["member_ids"]!.AsArray()
            .Select(id => StubServer.Copy(StubServer.Find(List("peers"), StubServer.Text(id)))).ToArray());
        JsonNode? last = thread["messages"]!.AsArray().LastOrDefault();
        return new JsonObject
        {
            ["id"] = StubServer.Text(thread["id"]),
            ["kind"] = StubServer.Text(thread["kind"]),
            ["title"] = StubServer.Text(thread["title"]),
            ["peer"] = StubServer.Text(thread["kind"]) == "direct" ? StubServer.Copy(members[0]) : null,
            ["members"] = members,
            // The account itself is a member too.
            ["member_count"] = members.Count + 1,
            ["last_message"] = StubServer.Text(last?["body"]),
            ["last_message_at"] = LastActivity(thread),
            ["unread_count"] = StubServer.Copy(thread["unread_count"]),
        };
    }

    public JsonObject MessageView(JsonNode message, HttpRequest request)
    {
        string? sender = StubServer.Text(message["sender_id"]);
        JsonNode account = Seed["account"]!;
        bool mine = sender == StubServer.Text(account["id"]);
        JsonArray attachments = new();
        foreach (JsonNode? attachment in message["attachments"]!.AsArray())
        {
            string file = StubServer.Text(attachment!["file"])!;
            attachments.Add(new JsonObject
            {
                ["url"] = FileUrl(request, file),
                ["name"] = StubServer.Text(attachment["name"]),
                ["content_type"] = StubServer.Text(attachment["content_type"]),
                // A file that is no longer held has passed the workspace's file retention.
                ["expired"] = !Files.ContainsKey(file),
            });
        }
        return new JsonObject
        {
            ["id"] = StubServer.Text(message["id"]),
            ["sender_name"] = StubServer.Text((mine ? account : StubServer.Find(List("peers"), sender))?["name"]),
            ["mine"] = mine,
            ["kind"] = StubServer.Text(message["kind"]),
            ["body"] = StubServer.Text(message["body"]),
            ["created_at"] = StubServer.Text(message["created_at"]),
            ["attachments"] = attachments,
        };
    }
}
