using System.Text;

namespace Lorbetec.Core.Phone;

// Pure rules for the dial pad, kept free of the UI so a phone number can be
// reasoned about without a screen attached. A number is not text: spaces and
// punctuation a person typed for readability must never reach the server, and
// a canadian client has to spell an international number the way the gateway
// accepts it.
public static class DialRules
{
    public const int MaxLength = 64;

    public static string Append(string current, string text)
    {
        var candidate = current + text;
        // The cut keeps the first 64 characters, so extra typing is lost from the end.
        return candidate.Length > MaxLength ? candidate[..MaxLength] : candidate;
    }

    // Reading a number off the clipboard copies its digits, star, hash and a
    // leading plus and nothing else, so a number pasted from an address book
    // arrives without separators and without a trailing period from the sentence
    // it was copied out of. An `tel:` link is read the same way.
    public static string? FromClipboard(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var candidate = text.Trim();
        if (candidate.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
        {
            candidate = candidate[4..];
        }

        var terminator = candidate.IndexOfAny(new[] { ';', '?' });
        if (terminator >= 0) candidate = candidate[..terminator];

        var cleaned = new StringBuilder(candidate.Length);
        foreach (var character in candidate)
        {
            var wanted = character is (>= '0' and <= '9') or '#' or '*' ||
                         (character == '+' && cleaned.Length == 0);
            if (!wanted) continue;
            cleaned.Append(character);
            // Stops at the dial limit instead of trimming afterwards.
            if (cleaned.Length == MaxLength) break;
        }

        return cleaned.Length > 0 ? cleaned.ToString() : null;
    }

    public static string? Rewrite(string? dial)
    {
        if (string.IsNullOrEmpty(dial)) return dial;

        // Cleaning only runs when a separator is present, so other stray characters in an
        // unseparated number pass through unchanged.
        if (dial.IndexOfAny([' ', '\u00A0', '-', '.', '(', ')']) >= 0)
        {
            var cleaned = new StringBuilder(dial.Length);
            foreach (var ch in dial)
            {
                if (char.IsDigit(ch) || ch is '#' or '*' || (ch == '+' && cleaned.Length == 0))
                    cleaned.Append(ch);
            }
            dial = cleaned.ToString();
            // A number made only of separators comes back empty rather than null.
            if (dial.Length == 0) return dial;
        }

        if (dial[0] == '+')
        {
            var international = Digits(dial);
            // With a plus, North American numbers drop it, "+15551234567" to "15551234567"; others
            // get the 011 exit code, "+442071234567" to "011442071234567".
            return international.StartsWith('1') ? international : $"011{international}";
        }

        if (!dial.Contains('*') && !dial.Contains('#'))
        {
            var digits = Digits(dial);
            // Only a pure digit string of eleven or more not starting with 0 or 1 is taken as
            // international, so "442071234567" becomes "011442071234567".
            if (digits.Length == dial.Length && digits.Length >= 11
                && digits[0] != '0' && digits[0] != '1')
            {
                return $"011{digits}";
            }
        }

        return dial;
    }

    public static string Digits(string value)
    {
        var chars = new char[value.Length];
        var count = 0;
        foreach (var ch in value)
        {
            // char.IsDigit also accepts non-ASCII decimal digits, which are kept.
            if (char.IsDigit(ch)) chars[count++] = ch;
        }
        return new string(chars, 0, count);
    }
}
