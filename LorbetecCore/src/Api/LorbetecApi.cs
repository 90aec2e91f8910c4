/*
 * Wraps an ApiClient in one typed method per server operation, covering sign-in, devices, SMS,
 * templates, auto-replies, scheduled sends, chat threads, contacts, extensions, calls and
 * voicemail. Each method picks an HTTP verb and path, escapes any id it puts in the path, and
 * builds a body, query dictionary or upload array for the client. Responses come back in one of
 * three ways: decoded straight into a type, passed as raw text to ListPayload.AsList with the key
 * of the array, or read by hand with JsonDocument. Missing lists and missing envelope objects are
 * replaced with empty instances, so callers get non-null values.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorbetec.Core.Api;

/// <summary>
/// Holds no state beyond the client it is given, so every call's result depends only on its
/// arguments and the server's reply.
/// </summary>
public sealed class LorbetecApi
{
    /// <summary>
    /// Set once in the constructor and shared by every request method below.
    /// </summary>
    private readonly ApiClient _client;

    public LorbetecApi(ApiClient client) => _client = client;

    /// <summary>
    /// Login and pairing pass false for the flag that every other call in this class sets to true.
    /// </summary>
    public async Task<TokenPair> LoginAsync(string account, string password, string deviceUuid, string deviceName, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync<TokenPair>(
            "POST",
            "/auth/login",
            new DeviceLogin(account, password, deviceUuid, deviceName),
            false,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Exchanges a pairing code for a token pair, reporting the same platform and app version that
    /// login does.
    /// </summary>
    public async Task<TokenPair> PairAsync(string code, string deviceUuid, string deviceName, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync<TokenPair>(
            "POST",
            "/auth/pair",
            new DevicePair(code, deviceUuid, deviceName),
            false,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Sends no body. Like every bodyless call here, it passes null where other calls pass the
    /// payload.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default) =>
        await _client.RequestAsync("POST", "/auth/logout", null, true, null, null, cancellationToken);

    /// <summary>
    /// The registration payload always carries a null push token; only the device name comes from
    /// the caller.
    /// </summary>
    public async Task RegisterDeviceAsync(string deviceName, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "POST",
            "/devices",
            new DeviceRegistration(deviceName),
            true,
            null,
            null,
            cancellationToken);

    public async Task UnregisterDeviceAsync(CancellationToken cancellationToken = default) =>
        await _client.RequestAsync("DELETE", "/devices", null, true, null, null, cancellationToken);

    /// <summary>
    /// Unlike the neighbouring one-line calls, this one awaits with ConfigureAwait(false), so it
    /// resumes off the caller's context.
    /// </summary>
    public async Task<MeDocument> MeAsync(CancellationToken cancellationToken = default) =>
        await _client.RequestAsync<MeDocument>("GET", "/me", null, true, null, null, cancellationToken)
            .ConfigureAwait(false);

    public async Task<SmsStatus> SmsStatusAsync(CancellationToken cancellationToken = default) =>
        await _client.RequestAsync<SmsStatus>("GET", "/sms/status", null, true, null, null, cancellationToken);

    /// <summary>
    /// The server's reply is read as raw text so that ListPayload.AsList can pull the array stored
    /// under "conversations".
    /// </summary>
    public async Task<List<Conversation>> ConversationsAsync(CancellationToken cancellationToken = default)
    {
        string raw = await _client.RequestRawAsync(
            "GET",
            "/sms/conversations",
            null,
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        return ListPayload.AsList<Conversation>(raw, "conversations");
    }

    public async Task<SmsMessagesPage> SmsMessagesAsync(string contact, int limit, int? offset, CancellationToken cancellationToken = default)
    {
        // limit is always sent, while a null offset becomes a null query value and is left to
        // ApiClient to handle.
        Dictionary<string, string?> query = new()
        {
            ["contact"] = contact,
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset?.ToString(CultureInfo.InvariantCulture)
        };

        SmsMessagesPage page = await _client.RequestAsync<SmsMessagesPage>(
            "GET",
            "/sms/messages",
            null,
            true,
            query,
            null,
            cancellationToken).ConfigureAwait(false);

        // A reply without a messages array still yields a page with an empty list, so callers can
        // enumerate it without a null check.
        page.Messages ??= new List<SmsMessage>();
        return page;
    }

    /// <summary>
    /// Without media, the request is a plain body whose message defaults to an empty string. With
    /// media, the message field is dropped entirely when it is null or empty.
    /// </summary>
    public async Task<SendSmsResponse> SendSmsAsync(string contact, string message, UploadPart? media, CancellationToken cancellationToken = default)
    {
        if (media is null)
        {
            return await _client.RequestAsync<SendSmsResponse>(
                "POST",
                "/sms/send",
                new { contact, message = message ?? "" },
                true,
                null,
                null,
                cancellationToken);
        }

        // Choosing between two anonymous shapes leaves out an empty caption rather than sending
        // message as "" next to the upload.
        object fields = string.IsNullOrEmpty(message)
            ? new { contact }
            : new { contact, message };

        // The single attachment is wrapped in a one-element array because the client takes a list
        // of uploads.
        return await _client.RequestAsync<SendSmsResponse>(
            "POST",
            "/sms/send",
            fields,
            true,
            null,
            new[] { media },
            cancellationToken);
    }

    public async Task MarkSmsReadAsync(string contact, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "POST",
            "/sms/read",
            new { contact },
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Fetches the template list the same way as conversations, using the "templates" key.
    /// </summary>
    public async Task<List<SmsTemplate>> TemplatesAsync(CancellationToken cancellationToken = default)
    {
        string raw = await _client.RequestRawAsync(
            "GET",
            "/sms/templates",
            null,
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        return ListPayload.AsList<SmsTemplate>(raw, "templates");
    }

    public async Task<SmsTemplate> CreateTemplateAsync(string label, string body, CancellationToken cancellationToken = default)
    {
        // Create and update both reply with the template wrapped under "template", which
        // TemplateEnvelope unwraps.
        TemplateEnvelope envelope = await _client.RequestAsync<TemplateEnvelope>(
                "POST",
                "/sms/templates",
                new { label, body },
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        // When the reply has no "template" object, a fresh default SmsTemplate is returned instead
        // of null, so the caller cannot tell a missing body from an empty template.
        return envelope.Template ?? new SmsTemplate();
    }

    public async Task<SmsTemplate> UpdateTemplateAsync(string id, string label, string body, CancellationToken cancellationToken = default)
    {
        // The id is escaped, so characters such as "/" or "?" stay inside one path segment.
        TemplateEnvelope envelope = await _client.RequestAsync<TemplateEnvelope>(
                "PUT",
                "/sms/templates/" + Uri.EscapeDataString(id),
                new { label, body },
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        return envelope.Template ?? new SmsTemplate();
    }

    public async Task DeleteTemplateAsync(string id, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "DELETE",
            "/sms/templates/" + Uri.EscapeDataString(id),
            null,
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Ids go through OrderIds.NumbersWhenNumeric before being sent; their order in the sequence is
    /// the order the server receives.
    /// </summary>
    public async Task ReorderTemplatesAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "PUT",
            "/sms/templates/order",
            new { ids = OrderIds.NumbersWhenNumeric(ids) },
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Read as raw text and parsed by ParseAutoReplies, which validates the match mode before
    /// accepting it.
    /// </summary>
    public async Task<SmsAutoReplies> AutoRepliesAsync(CancellationToken cancellationToken = default)
    {
        string raw = await _client.RequestRawAsync(
            "GET",
            "/sms/auto-replies",
            null,
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        return ParseAutoReplies(raw);
    }

    /// <summary>
    /// Returns the match mode the server reports, but only when it is one of the three known
    /// values. Otherwise it returns what the caller asked for. Example: sending "first_word" and
    /// getting {"match":"anywhere"} returns "anywhere". A reply with no match, or with "exact",
    /// returns "first_word".
    /// </summary>
    public async Task<string> SetAutoReplyMatchAsync(string match, CancellationToken cancellationToken = default)
    {
        string raw = await _client.RequestRawAsync(
            "PUT",
            "/sms/auto-replies/match",
            new { match },
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        using JsonDocument doc = JsonDocument.Parse(raw);
        // TryGetProperty requires the root to be a JSON object. A non-object root makes it throw
        // rather than fall through to the requested value.
        if (doc.RootElement.TryGetProperty("match", out JsonElement matchElement))
        {
            // GetString returns null for a JSON null and throws for numbers, booleans or nested
            // values.
            string? result = matchElement.GetString();
            if (result is "whole" or "first_word" or "anywhere")
            {
                return result;
            }
        }

        return match;
    }

    public async Task<SmsAutoReply> CreateAutoReplyAsync(
        string keyword,
        string body,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // The enabled flag is sent as a JSON boolean alongside keyword and body, and the created
        // rule comes back under "reply".
        ReplyEnvelope envelope = await _client.RequestAsync<ReplyEnvelope>(
                "POST",
                "/sms/auto-replies",
                new { keyword, body, enabled },
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        // A missing "reply" object yields a default SmsAutoReply, following the same rule as the
        // template methods.
        return envelope.Reply ?? new SmsAutoReply();
    }

    public async Task<SmsAutoReply> UpdateAutoReplyAsync(
        string id,
        string keyword,
        string body,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        ReplyEnvelope envelope = await _client.RequestAsync<ReplyEnvelope>(
                "PUT",
                "/sms/auto-replies/" + Uri.EscapeDataString(id),
                new { keyword, body, enabled },
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        return envelope.Reply ?? new SmsAutoReply();
    }

    public async Task DeleteAutoReplyAsync(string id, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "DELETE",
            "/sms/auto-replies/" + Uri.EscapeDataString(id),
            null,
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Same ordering request as templates, sent to the auto-reply order path.
    /// </summary>
    public async Task ReorderAutoRepliesAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "PUT",
            "/sms/auto-replies/order",
            new { ids = OrderIds.NumbersWhenNumeric(ids) },
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Every filter is optional. A null status, limit or offset becomes a null query value rather
    /// than a default number.
    /// </summary>
    public async Task<List<SmsScheduledJob>> ScheduledAsync(string? status, int? limit, int? offset, CancellationToken cancellationToken = default)
    {
        Dictionary<string, string?> query = new()
        {
            ["status"] = status,
            ["limit"] = limit?.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset?.ToString(CultureInfo.InvariantCulture)
        };

        string raw = await _client.RequestRawAsync(
            "GET",
            "/sms/scheduled",
            null,
            true,
            query,
            null,
            cancellationToken).ConfigureAwait(false);

        // Jobs are read from the "jobs" array of the raw reply.
        return ListPayload.AsList<SmsScheduledJob>(raw, "jobs");
    }

    public async Task<SmsScheduledJob> CreateScheduledAsync(
        string contact,
        string message,
        string sendAt,
        CancellationToken cancellationToken = default)
    {
        // sendAt is passed through as the caller's string, unparsed and unvalidated here.
        JobEnvelope envelope = await _client.RequestAsync<JobEnvelope>(
                "POST",
                "/sms/scheduled",
                new { contact, message, sendAt },
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        return envelope.Job ?? new SmsScheduledJob();
    }

    /// <summary>
    /// Cancelling is a POST to a "/cancel" sub-path with no body; the reply carries the job's
    /// updated state.
    /// </summary>
    public async Task<SmsScheduledJob> CancelScheduledAsync(string id, CancellationToken cancellationToken = default)
    {
        JobEnvelope envelope = await _client.RequestAsync<JobEnvelope>(
                "POST",
                "/sms/scheduled/" + Uri.EscapeDataString(id) + "/cancel",
                null,
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        return envelope.Job ?? new SmsScheduledJob();
    }

    /// <summary>
    /// Gathers every chat thread by following a before_id cursor in pages of 200. It stops when the
    /// server reports no more, a page comes back empty, or 20 requests have been made, which caps
    /// the result at 4000 threads before duplicates are removed.
    /// </summary>
    public async Task<ChatThreadsPage> ThreadsAsync(CancellationToken cancellationToken = default)
    {
        ChatThreadsPage page = new();
        // Tracks ids already added, so a thread that appears on two pages is kept only once, in
        // the position where it was first seen.
        HashSet<string> seen = new(StringComparer.Ordinal);
        // A null cursor on the first request asks for the newest page. Each later request passes
        // the id of the last thread received.
        string? before = null;
        int guard = 0;

        while (guard < 20)
        {
            Dictionary<string, string?> query = new()
            {
                ["limit"] = "200",
                ["before_id"] = before
            };

            // Each page waits for the previous one, because its cursor comes from that page's last
            // thread.
            string raw = await _client.RequestRawAsync(
                "GET",
                "/chat/threads",
                null,
                true,
                query,
                null,
                cancellationToken).ConfigureAwait(false);

            using JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            JsonElement root = document.RootElement;
            // Retention is read only from the first page; any retention values on later pages are
            // ignored.
            if (guard == 0 && root.TryGetProperty("retention", out JsonElement retentionElement))
            {
                page.Retention = JsonSerializer.Deserialize<ChatRetention>(retentionElement.GetRawText(), Json.Options)
                    ?? new ChatRetention();
            }

            // A page without a "threads" key is treated as empty, which stops the loop at the
            // check below.
            List<ChatThread> batch = root.TryGetProperty("threads", out _)
                ? ListPayload.AsList<ChatThread>(root, "threads")
                : new List<ChatThread>();

            foreach (ChatThread thread in batch)
            {
                if (seen.Add(thread.Id))
                {
                    page.Threads.Add(thread);
                }
            }

            // Only a literal JSON true counts. A string "true", the number 1 or a missing key all
            // end paging.
            bool hasMore = root.TryGetProperty("has_more", out JsonElement hasMoreElement) &&
                hasMoreElement.ValueKind == JsonValueKind.True;

            // Checking for an empty batch also protects the index below, which would throw on an
            // empty list.
            if (!hasMore || batch.Count == 0)
            {
                break;
            }

            // The cursor is taken from the raw batch, duplicates included, so it follows the
            // server's order. Example: a page ending in id "701" makes the next request send
            // before_id=701.
            before = batch[batch.Count - 1].Id;
            // Incremented only when another page will be fetched, so guard counts requests made
            // after the first.
            guard += 1;
        }

        return page;
    }

    /// <summary>
    /// The peer id is converted by PeerId, so all-digit ids go out as JSON numbers.
    /// </summary>
    public async Task<ChatThread> OpenDirectAsync(string peerId, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync<ChatThread>(
            "POST",
            "/chat/threads",
            new { peer_id = PeerId(peerId) },
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Member ids for a new group go through the same numeric conversion as the reorder calls.
    /// </summary>
    public async Task<ChatThread> CreateGroupAsync(string title, IEnumerable<string> memberIds, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync<ChatThread>(
            "POST",
            "/chat/groups",
            new { title, member_ids = OrderIds.NumbersWhenNumeric(memberIds) },
            true,
            null,
            null,
            cancellationToken);

    public async Task<ChatThread> ThreadAsync(string id, CancellationToken cancellationToken = default)
    {
        ChatThread thread = await _client.RequestAsync<ChatThread>(
            "GET",
            "/chat/threads/" + Uri.EscapeDataString(id),
            null,
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        // Guarantees a non-null member list for callers that iterate it right away.
        thread.Members ??= new List<ChatPeer>();
        return thread;
    }

    /// <summary>
    /// PATCH with only a title, so other thread fields are not part of this request.
    /// </summary>
    public async Task RenameThreadAsync(string id, string title, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "PATCH",
            "/chat/threads/" + Uri.EscapeDataString(id),
            new { title },
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Adding a member sends the converted peer id in the body, whereas removal puts the raw id,
    /// escaped, into the path.
    /// </summary>
    public async Task AddMemberAsync(string id, string peerId, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "POST",
            "/chat/threads/" + Uri.EscapeDataString(id) + "/members",
            new { peer_id = PeerId(peerId) },
            true,
            null,
            null,
            cancellationToken);

    public async Task RemoveMemberAsync(string id, string peerId, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "DELETE",
            "/chat/threads/" + Uri.EscapeDataString(id) + "/members/" + Uri.EscapeDataString(peerId),
            null,
            true,
            null,
            null,
            cancellationToken);

    public async Task<ChatMessagesPage> ChatMessagesAsync(string id, int limit, int? offset, CancellationToken cancellationToken = default)
    {
        // limit is required, while offset is optional, as in the SMS message page.
        Dictionary<string, string?> query = new()
        {
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset?.ToString(CultureInfo.InvariantCulture)
        };

        ChatMessagesPage page = await _client.RequestAsync<ChatMessagesPage>(
                "GET",
                "/chat/threads/" + Uri.EscapeDataString(id) + "/messages",
                null,
                true,
                query,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        page.Messages ??= new List<ChatMessage>();
        return page;
    }

    /// <summary>
    /// With no files, the body is JSON text that defaults to an empty string. With files, the text
    /// is sent alongside the uploads and omitted when empty.
    /// </summary>
    public async Task<ChatMessage> SendChatAsync(string id, string? body, UploadPart[]? files, CancellationToken cancellationToken = default)
    {
        string path = "/chat/threads/" + Uri.EscapeDataString(id) + "/messages";
        // An empty array is treated the same as null, so an upload request is never sent with zero
        // parts.
        if (files is null || files.Length == 0)
        {
            ChatEnvelope envelope = await _client.RequestAsync<ChatEnvelope>(
                    "POST",
                    path,
                    new { body = body ?? "" },
                    true,
                    null,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);

            return envelope.Message ?? new ChatMessage();
        }

        // An empty anonymous object sends no text field at all next to the files.
        object fields = string.IsNullOrEmpty(body)
            ? new { }
            : new { body };

        ChatEnvelope withFiles = await _client.RequestAsync<ChatEnvelope>(
                "POST",
                path,
                fields,
                true,
                null,
                files,
                cancellationToken)
            .ConfigureAwait(false);

        // A reply without a "message" object yields a default ChatMessage rather than null.
        return withFiles.Message ?? new ChatMessage();
    }

    public async Task MarkChatReadAsync(string id, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "POST",
            "/chat/threads/" + Uri.EscapeDataString(id) + "/read",
            null,
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// A blank or whitespace search is sent as a null query value, while limit and offset are
    /// always sent.
    /// </summary>
    public async Task<ChatPeersPage> PeersAsync(string query, int limit, int offset, CancellationToken cancellationToken = default)
    {
        Dictionary<string, string?> values = new()
        {
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["query"] = string.IsNullOrWhiteSpace(query) ? null : query
        };

        ChatPeersPage page = await _client.RequestAsync<ChatPeersPage>(
                "GET",
                "/chat/peers",
                null,
                true,
                values,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        // Guarantees a non-null peer list even when the reply omits it.
        page.Peers ??= new List<ChatPeer>();
        return page;
    }

    public async Task<List<Contact>> ContactsAsync(CancellationToken cancellationToken = default)
    {
        string raw = await _client.RequestRawAsync(
            "GET",
            "/contacts",
            null,
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        return ListPayload.AsList<Contact>(raw, "contacts");
    }

    /// <summary>
    /// Create (POST) and update (PATCH) send the same ContactInput object and both read the saved
    /// contact from "contact".
    /// </summary>
    public async Task<Contact> CreateContactAsync(ContactInput input, CancellationToken cancellationToken = default)
    {
        ContactEnvelope envelope = await _client.RequestAsync<ContactEnvelope>(
                "POST",
                "/contacts",
                input,
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        // A missing "contact" object yields a default Contact.
        return envelope.Contact ?? new Contact();
    }

    public async Task<Contact> UpdateContactAsync(string id, ContactInput input, CancellationToken cancellationToken = default)
    {
        ContactEnvelope envelope = await _client.RequestAsync<ContactEnvelope>(
                "PATCH",
                "/contacts/" + Uri.EscapeDataString(id),
                input,
                true,
                null,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        return envelope.Contact ?? new Contact();
    }

    public async Task DeleteContactAsync(string id, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "DELETE",
            "/contacts/" + Uri.EscapeDataString(id),
            null,
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Reads the extension list from the "extensions" array of the raw reply.
    /// </summary>
    public async Task<List<ExtensionRow>> ExtensionsAsync(CancellationToken cancellationToken = default)
    {
        string raw = await _client.RequestRawAsync(
            "GET",
            "/extensions",
            null,
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        return ListPayload.AsList<ExtensionRow>(raw, "extensions");
    }

    /// <summary>
    /// Returns a map from each key of the reply's "states" object to its state string. Example:
    /// {"states":{"101":"online","102":null}} gives 101 → online and 102 → unknown. A missing or
    /// non-object "states" gives an empty map.
    /// </summary>
    public async Task<Dictionary<string, string>> ExtensionStatusAsync(CancellationToken cancellationToken = default)
    {
        string raw = await _client.RequestRawAsync(
            "GET",
            "/extensions/status",
            null,
            true,
            null,
            null,
            cancellationToken).ConfigureAwait(false);

        using JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
        // Keys are compared ordinally, so case and culture never merge two extension keys.
        Dictionary<string, string> output = new(StringComparer.Ordinal);
        if (document.RootElement.TryGetProperty("states", out JsonElement states) &&
            states.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in states.EnumerateObject())
            {
                // Null states become "unknown", and a non-string state makes GetString throw. A
                // repeated key keeps its last value because the indexer overwrites.
                output[property.Name] = property.Value.GetString() ?? "unknown";
            }
        }

        return output;
    }

    /// <summary>
    /// Both paging values are required here and are always formatted with the invariant culture.
    /// </summary>
    public async Task<List<CallHistoryItem>> CallsAsync(int limit, int offset, CancellationToken cancellationToken = default)
    {
        Dictionary<string, string?> query = new()
        {
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture)
        };

        string raw = await _client.RequestRawAsync(
            "GET",
            "/calls",
            null,
            true,
            query,
            null,
            cancellationToken).ConfigureAwait(false);

        return ListPayload.AsList<CallHistoryItem>(raw, "calls");
    }

    /// <summary>
    /// Paged the same way as call history, with the list read from "voicemails".
    /// </summary>
    public async Task<List<Voicemail>> VoicemailsAsync(int limit, int offset, CancellationToken cancellationToken = default)
    {
        Dictionary<string, string?> query = new()
        {
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture)
        };

        string raw = await _client.RequestRawAsync(
            "GET",
            "/voicemails",
            null,
            true,
            query,
            null,
            cancellationToken).ConfigureAwait(false);

        return ListPayload.AsList<Voicemail>(raw, "voicemails");
    }

    public async Task MarkVoicemailReadAsync(string id, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "POST",
            "/voicemails/" + Uri.EscapeDataString(id) + "/read",
            null,
            true,
            null,
            null,
            cancellationToken);

    public async Task DeleteVoicemailAsync(string id, CancellationToken cancellationToken = default) =>
        await _client.RequestAsync(
            "DELETE",
            "/voicemails/" + Uri.EscapeDataString(id),
            null,
            true,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// Returns the id as a long when it consists only of ASCII digits that fit in a long, so it
    /// serializes as a JSON number. Otherwise it is returned unchanged as a string. With
    /// NumberStyles.None, "42" becomes 42, while "-5", " 42", "" and a 20-digit value stay strings.
    /// </summary>
    private static object PeerId(string peerId)
    {
        if (long.TryParse(peerId, NumberStyles.None, CultureInfo.InvariantCulture, out long value))
        {
            return value;
        }

        return peerId;
    }

    /// <summary>
    /// Builds the auto-reply settings from raw JSON. Blank input returns a default instance
    /// untouched, an unknown match value leaves Match at its default, and a missing "replies" key
    /// leaves Replies at its default.
    /// </summary>
    private static SmsAutoReplies ParseAutoReplies(string json)
    {
        SmsAutoReplies payload = new();
        if (string.IsNullOrWhiteSpace(json))
        {
            return payload;
        }

        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.TryGetProperty("match", out JsonElement matchElement))
        {
            // As in SetAutoReplyMatchAsync, a non-string match value makes GetString throw.
            string? value = matchElement.GetString();
            if (value is "whole" or "first_word" or "anywhere")
            {
                payload.Match = value;
            }
        }

        if (root.TryGetProperty("replies", out JsonElement repliesElement))
        {
            // The replies array is re-serialized to text and decoded with the shared Json.Options.
            // A JSON null there becomes an empty list.
            payload.Replies = JsonSerializer.Deserialize<List<SmsAutoReply>>(repliesElement.GetRawText(), Json.Options)
                ?? new List<SmsAutoReply>();
        }

        return payload;
    }

    /// <summary>
    /// Login body sent as JSON. Each property carries an explicit snake_case key, so the wire names
    /// do not depend on serializer naming options. The password is sent in the body as given.
    /// </summary>
    private sealed record DeviceLogin(
        [property: JsonPropertyName("account")] string Account,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("device_uuid")] string DeviceUuid,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("device_name")] string DeviceName,
        [property: JsonPropertyName("app_version")] string AppVersion)
    {
        /// <summary>
        /// The platform and app version are fixed here. Every login reports ProductInfo.Platform and
        /// ProductInfo.Version no matter where the client actually runs.
        /// </summary>
        public DeviceLogin(string account, string password, string deviceUuid, string deviceName)
            : this(account, password, deviceUuid, ProductInfo.Platform, deviceName, ProductInfo.Version)
        {
        }
    }

    /// <summary>
    /// Pairing body with the same device fields as login, but a code in place of account and
    /// password.
    /// </summary>
    private sealed record DevicePair(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("device_uuid")] string DeviceUuid,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("device_name")] string DeviceName,
        [property: JsonPropertyName("app_version")] string AppVersion)
    {
        /// <summary>
        /// Fills platform and app version from ProductInfo, exactly as the login constructor does.
        /// </summary>
        public DevicePair(string code, string deviceUuid, string deviceName)
            : this(code, deviceUuid, ProductInfo.Platform, deviceName, ProductInfo.Version)
        {
        }
    }

    private sealed record DeviceRegistration(
        [property: JsonPropertyName("push_token")] string? PushToken,
        [property: JsonPropertyName("app_version")] string AppVersion,
        [property: JsonPropertyName("device_name")] string DeviceName)
    {
        /// <summary>
        /// Always sends a null push token together with ProductInfo.Version.
        /// </summary>
        public DeviceRegistration(string deviceName)
            : this(null, ProductInfo.Version, deviceName)
        {
        }
    }

    /// <summary>
    /// Unwraps replies shaped as {"reply": {...}}. The property stays null when that key is absent.
    /// </summary>
    private sealed class ReplyEnvelope
    {
        [JsonPropertyName("reply")]
        public SmsAutoReply? Reply { get; set; }
    }

    /// <summary>
    /// Unwraps {"template": {...}} replies for template create and update.
    /// </summary>
    private sealed class TemplateEnvelope
    {
        [JsonPropertyName("template")]
        public SmsTemplate? Template { get; set; }
    }

    /// <summary>
    /// Unwraps {"job": {...}} replies for scheduling and cancelling.
    /// </summary>
    private sealed class JobEnvelope
    {
        [JsonPropertyName("job")]
        public SmsScheduledJob? Job { get; set; }
    }

    /// <summary>
    /// Unwraps {"message": {...}} replies for sending a chat message.
    /// </summary>
    private sealed class ChatEnvelope
    {
        [JsonPropertyName("message")]
        public ChatMessage? Message { get; set; }
    }

    /// <summary>
    /// Unwraps {"contact": {...}} replies for contact create and update.
    /// </summary>
    private sealed class ContactEnvelope
    {
        [JsonPropertyName("contact")]
        public Contact? Contact { get; set; }
    }
}
