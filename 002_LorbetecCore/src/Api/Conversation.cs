using System.Text.Json.Serialization;

namespace Lorbetec.Core.Api;

public sealed class Conversation
{
    /// <summary>
    /// Only this field defaults to empty; the other text fields stay null when absent.
    /// </summary>
    [JsonPropertyName("contact")] public string Contact { get; set; } = "";
    [JsonPropertyName("contact_name")] public string? ContactName { get; set; }
    [JsonPropertyName("last_message")] public string? LastMessage { get; set; }
    [JsonPropertyName("last_message_date")] public string? LastMessageDate { get; set; }
    [JsonPropertyName("last_message_type")] public int LastMessageType { get; set; }
    [JsonPropertyName("unread_count")] public int UnreadCount { get; set; }
}

/// Response of sending an SMS.
public sealed class SendSmsResponse
{
    [JsonPropertyName("message_id")] public string MessageId { get; set; } = "";
}

/// The account's auto-reply rules.
public sealed class SmsAutoReplies
{
    /// <summary>
    /// Default match mode when no rule set has been loaded.
    /// </summary>
    public string Match { get; set; } = "whole";
    public List<SmsAutoReply> Replies { get; set; } = new List<SmsAutoReply>();
}
