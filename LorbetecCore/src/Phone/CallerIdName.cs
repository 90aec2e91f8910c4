using System.Globalization;
using System.Text;

namespace Lorbetec.Core.Phone;

// The name a call is delivered with. The display name travels in the quoted
// part of a From header, so it carries no account credentials of any kind.
public static class CallerIdName
{
    public const int MaxLength = 15;

    // The visible layer of a display name: upper-case ASCII letters, digits and
    // & ' , - . only, at most 15 characters. Backslash and double quote never
    // pass, so nothing the caller typed can end a quoted-string early, and CR,
    // LF and NUL are gone with every other control character, so a crafted
    // display name cannot split the INVITE's header block either.
    public static string? Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Decomposing first splits accented letters into base letter plus mark so the mark can be
        // removed.
        var decomposed = raw.Normalize(NormalizationForm.FormD);
        var stripped = StripMarks(decomposed).Normalize(NormalizationForm.FormC).ToUpperInvariant();

        var builder = new StringBuilder(MaxLength);
        var pendingSpace = false;
        foreach (var ch in stripped)
        {
            if (ch == ' ')
            {
                // Internal spaces survive, a run of them does not, and a trailing
                // one is dropped rather than counted against the limit.
                pendingSpace = builder.Length > 0;
                continue;
            }

            var atom = ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or
                             '&' or '\'' or ',' or '-' or '.';
            if (!atom) continue;

            if (pendingSpace)
            {
                // A space is only added with room for the space and one character after it.
                if (builder.Length + 2 > MaxLength) break;
                builder.Append(' ');
                pendingSpace = false;
            }
            if (builder.Length >= MaxLength) break;
            builder.Append(ch);
        }

        var result = builder.ToString().Trim();
        // These two words are treated as no name at all, as if nothing were entered.
        return result.Length == 0 || result == "UNKNOWN" || result == "ANONYMOUS" ? null : result;
    }

    // A saved name that survives sanitizing wins; otherwise the tenant's name,
    // or else the account's, is used.
    public static string? FieldValue(string? savedOverride, string? tenantName, string? accountName)
    {
        var defaultName = DefaultName(tenantName, accountName);
        var savedSanitized = Sanitize(savedOverride);
        if (savedSanitized is not null) return savedSanitized;
        // If the default sanitizes to nothing, the default is sent as written, less what could
        // break the header, and trimmed to fifteen characters.
        return Sanitize(defaultName) ?? TrimVisible(defaultName);
    }

    public static string DefaultName(string? tenantName, string? accountName)
    {
        if (!string.IsNullOrWhiteSpace(tenantName)) return tenantName.Trim();
        return accountName?.Trim() ?? "";
    }

    // Quotes, backslashes and control characters go here too, so a non-Latin default can
    // neither end the quoted display name early nor split the header block.
    private static string TrimVisible(string value)
    {
        var trimmed = new string(value.Where(ch => ch is not ('"' or '\\') && !char.IsControl(ch)).ToArray()).Trim();
        return trimmed.Length <= MaxLength ? trimmed : trimmed[..MaxLength];
    }

    // Accents come off as combining marks, so "Café" sends as CAFE rather than
    // losing the letter.
    private static string StripMarks(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Only non-spacing marks are removed; spacing marks and other symbols fall to the atom
            // filter later.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }
        return builder.ToString();
    }
}
