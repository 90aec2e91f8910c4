using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorbetec.Core.Api;

/// Lenient JSON bool: accepts real booleans, 1/0, and "true"/"false"/"1"/"0"
/// strings. Null maps to false.
public sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            case JsonTokenType.Number:
                // Integers go through TryGetInt64 so large whole numbers compare exactly; anything
                // else, such as 0.5 or an out-of-range value, falls back to a double, where any
                // non-zero value is true.
                return reader.TryGetInt64(out long l) ? l != 0 : reader.GetDouble() != 0;
            case JsonTokenType.String:
                // Strings other than "true" (any case) or "1" read as false, so "yes", "" and " 1"
                // all give false.
                return IsTrue(reader.GetString());
            case JsonTokenType.Null:
                return false;
            default:
                // Arrays and objects are rejected rather than guessed at, so the surrounding
                // deserialization fails.
                throw new JsonException();
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        => writer.WriteBooleanValue(value);

    private static bool IsTrue(string? text)
        => text != null && (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1");
}

/// Lenient list extraction from an API payload. Accepts a bare JSON array or
/// the common envelope keys; any other shape, including a JSON null, yields an
/// empty list. Malformed JSON still throws.
public static class ListPayload
{
    public static List<T> AsList<T>(string json, string key)
    {
        using JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "null" : json);
        return AsList<T>(document.RootElement, key);
    }

    /// For callers that already hold a parsed element.
    public static List<T> AsList<T>(JsonElement payload, string key)
    {
        if (payload.ValueKind == JsonValueKind.Array)
        {
            return DeserializeArray<T>(payload);
        }
        if (payload.ValueKind == JsonValueKind.Object)
        {
            // The caller's key is tried before the generic envelope keys, so a payload carrying
            // both returns the key's array.
            foreach (string candidate in new[] { key, "items", "data", "results" })
            {
                // A matching property that is not an array is skipped and the next candidate is
                // tried; a null key is skipped entirely.
                if (candidate != null && payload.TryGetProperty(candidate, out JsonElement element)
                    && element.ValueKind == JsonValueKind.Array)
                {
                    return DeserializeArray<T>(element);
                }
            }
        }
        return new List<T>();
    }

    private static List<T> DeserializeArray<T>(JsonElement array)
        => JsonSerializer.Deserialize<List<T>>(array.GetRawText(), Json.Options) ?? new List<T>();
}

/// Helpers for the mixed-type order/priority parameters.
public static class OrderIds
{
    /// Wire form of a set of ids (priorities): a JSON number when the id is a
    /// pure non-negative integer, else a string — preserving the input order.
    public static List<object> NumbersWhenNumeric(IEnumerable<string> ids)
    {
        List<object> values = new List<object>();
        foreach (string id in ids)
        {
            // NumberStyles.None rejects signs, spaces and separators: "42" becomes 42, but "-1", "
            // 42" and "1,000" stay strings, as do digit strings beyond long's range.
            if (long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long number))
            {
                values.Add(number);
            }
            else
            {
                values.Add(id);
            }
        }
        return values;
    }
}

public sealed class AccountProfile
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    public string Extension { get; set; } = "";
    public string CallerIdNumber { get; set; } = "";
    public string TenantName { get; set; } = "";
    public string SipServer { get; set; } = "";
    /// <summary>
    /// Used when the API gives no port or a non-positive one; ToProfile applies the same fallback.
    /// </summary>
    public int SipPort { get; set; } = 5061;
    public string SipUsername { get; set; } = "";
    public bool SmsEnabled { get; set; }
    public string SmsDid { get; set; } = "";

    /// True when the API provided a voicemail block at all.
    public bool VoicemailPresent { get; set; }

    public bool VoicemailEnabled { get; set; }

    public bool ChatEnabled { get; set; }
}

/// Account document as returned by the API.
public sealed class MeDocument
{
    [JsonPropertyName("account")] public MeAccount? Account { get; set; }
    [JsonPropertyName("sip")] public MeSip? Sip { get; set; }
    [JsonPropertyName("sms")] public MeSms? Sms { get; set; }
    [JsonPropertyName("voicemail")] public MeFlag? Voicemail { get; set; }
    [JsonPropertyName("chat")] public MeFlag? Chat { get; set; }

    public AccountProfile ToProfile()
        => new AccountProfile
        {
            Id = Account?.Id ?? "",
            Username = Account?.Username ?? "",
            Name = Account?.Name ?? "",
            Extension = Account?.Extension ?? "",
            CallerIdNumber = Account?.CallerIdNumber ?? "",
            TenantName = Account?.TenantName ?? "",
            SipServer = Sip?.Server ?? "",
            SipPort = Sip?.Port > 0 ? Sip!.Port!.Value : 5061,
            SipUsername = Sip?.Username ?? "",
            SmsEnabled = Sms?.Enabled ?? false,
            SmsDid = Sms?.Did ?? "",
            VoicemailPresent = Voicemail != null,
            VoicemailEnabled = Voicemail?.Enabled ?? false,
            ChatEnabled = Chat?.Enabled ?? false,
        };

    /// Null when the SIP block carries no password.
    public string? SipPassword => string.IsNullOrEmpty(Sip?.Password) ? null : Sip!.Password;
}

public sealed class MeFlag
{
    /// <summary>
    /// A missing "enabled" property leaves this false.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

public sealed class MeAccount
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("extension")] public string? Extension { get; set; }
    [JsonPropertyName("caller_id_number")] public string? CallerIdNumber { get; set; }
    [JsonPropertyName("tenant_name")] public string? TenantName { get; set; }
}

public sealed class MeSip
{
    [JsonPropertyName("server")] public string? Server { get; set; }
    /// <summary>
    /// Null when the API gives no port; ToProfile then falls back to 5061.
    /// </summary>
    [JsonPropertyName("port")] public int? Port { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
}

public sealed class MeSms
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("did")] public string? Did { get; set; }
}
