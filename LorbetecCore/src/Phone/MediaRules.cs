/*
 * Static rules for phone media and presence. Chat attachments are accepted by matching the text
 * after the last dot against two case-insensitive extension sets. Peer-search text is cleaned down
 * to at most 64 characters. SIP dialog states are folded into idle, ringing, busy or unknown. No
 * method keeps any state beyond the read-only extension sets.
 */
using System;
using System.Collections.Generic;

namespace Lorbetec.Core.Phone;

/// <summary>
/// Media, search and dialing rules: SMS limits, the chat allowlist, the
/// peer-search sanitizer and the SIP dialog-state mapper.
/// </summary>
public static class MediaRules
{
    // ----- SMS / MMS limits -------------------------------------------------

    public const int SmsBodyMax = 1600;
    public const int SmsPhotoEdge = 1600;
    public const int SmsPhotoBytes = 1_000_000;
    public const int SmsFileBytes = 5_000_000;

    // ----- Internal chat allowlist ------------------------------------------

    public const int ChatPhotoEdge = 2048;
    public const long ChatFileBytes = 100_000_000;
    public const int ChatFileCount = 10;

    /// <summary>
    /// Both sets ignore case, so PHOTO.JPG and photo.jpg pass alike, and an empty extension is in
    /// neither set, so it never matches.
    /// </summary>
    static readonly HashSet<string> ChatImages = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "gif", "webp", "heic", "heif", "bmp", "tif", "tiff",
    };

    static readonly HashSet<string> ChatDocuments = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "mp3", "m4a", "aac", "pdf", "txt", "csv",
        "doc", "docx", "xls", "xlsx", "ppt", "pptx",
    };

    public static string ExtensionOf(string fileName)
    {
        // Returns the text after the last dot, or an empty string when there is no dot or the name
        // ends with one: report.pdf gives pdf, archive. and README give an empty string, and .png
        // gives png.
        var dot = fileName.LastIndexOf('.');
        return dot >= 0 && dot != fileName.Length - 1 ? fileName[(dot + 1)..] : "";
    }

    public static bool IsChatImage(string fileName) => ChatImages.Contains(ExtensionOf(fileName));

    public static bool IsChatDocument(string fileName) => ChatDocuments.Contains(ExtensionOf(fileName));

    public static bool IsAllowedChatFile(string fileName) => IsChatImage(fileName) || IsChatDocument(fileName);

    /// <summary>
    /// The limit is inclusive, so exactly 100,000,000 bytes already counts as too large.
    /// </summary>
    public static bool ChatFileTooLarge(long bytes) => bytes >= ChatFileBytes;

    // ----- Peer search sanitizer --------------------------------------------

    /// <summary>
    /// Trim, drop control characters, cap the length.
    /// </summary>
    public static string NormalizePeerQuery(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        var clean = new List<char>(Math.Min(raw.Length, 64));
        var trimmed = raw.Trim();
        foreach (var ch in trimmed)
        {
            // Control characters are dropped rather than replaced, so a tab between a and b yields
            // ab.
            if (char.IsControl(ch)) continue;
            clean.Add(ch);
            // The cap of 64 counts only characters that were kept after controls were removed.
            if (clean.Count == 64) break;
        }
        // The second trim is needed because Trim does not strip every control character. For a,
        // space, NUL, the first trim keeps the NUL, dropping the NUL leaves a trailing space, and
        // this trim removes it.
        return new string(clean.ToArray()).Trim();
    }
}

/// <summary>
/// Pure mapping from xcap dialog-info state to a presence state.
/// </summary>
public static class SipDialog
{
    public static string Map(string? state, bool subscriptionActive)
    {
        // Without an active subscription the reported state is ignored entirely.
        if (!subscriptionActive) return "unknown";
        // Matching ignores case, and a null state is treated as empty, which maps to idle.
        switch ((state ?? "").ToLowerInvariant())
        {
            case "terminated":
            case "idle":
            case "":
                return "idle";
            case "proceeding":
            case "trying":
            case "early":
            case "ringing":
                return "ringing";
            case "busy":
            case "confirmed":
                return "busy";
            // Any state not listed above yields unknown.
            default:
                return "unknown";
        }
    }
}
