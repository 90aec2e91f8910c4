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

/// Whether SMS is on for the account, and its number.
public sealed class SmsStatus
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("did")] public string? Did { get; set; }
}

public sealed class SmsMessagesPage
{
    [JsonPropertyName("messages")] public List<SmsMessage> Messages { get; set; } = new List<SmsMessage>();
}

public sealed class SmsMessage
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("contact")] public string Contact { get; set; } = "";
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
    /// <summary>
    /// As in a conversation's last_message_type: 1 received, 2 sent.
    /// </summary>
    [JsonPropertyName("type")] public int Type { get; set; }
    /// <summary>
    /// Delivery status of a sent message, such as "sent", "delivered" or "failed".
    /// </summary>
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("read")] public bool Read { get; set; }
    [JsonPropertyName("media_url")] public string? MediaUrl { get; set; }
}

public sealed class SmsTemplate
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
}

public sealed class SmsAutoReply
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("keyword")] public string Keyword { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

/// An SMS queued to go out later.
public sealed class SmsScheduledJob
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("contact")] public string Contact { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("send_at")] public string? SendAt { get; set; }
    /// "pending", "sent", "failed" or "cancelled".
    [JsonPropertyName("status")] public string Status { get; set; } = "";
}
