using System.Text;

namespace Lorbetec.Core.Phone;

// What a `tel:` link asked us to dial. Only the number is taken from the
// argument, never the rest of it.
public static class TelLink
{
    public static string? Number(string? argument)
    {
        if (string.IsNullOrWhiteSpace(argument)) return null;

        var text = argument.Trim().Trim('"');
        if (!text.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) return null;

        // Unescaping happens before the cut, so an encoded '?' or ';' also ends the number.
        text = Uri.UnescapeDataString(text[4..]);
        var terminator = text.IndexOfAny(new[] { '?', ';' });
        if (terminator >= 0) text = text[..terminator];

        var cleaned = new StringBuilder();
        foreach (var character in text.Trim())
        {
            // A plus only counts as the first kept character; any later one is dropped.
            if (character == '+' && cleaned.Length == 0) cleaned.Append(character);
            else if (char.IsDigit(character) || character is '#' or '*') cleaned.Append(character);
        }

        if (cleaned.Length == 0 || (cleaned.Length == 1 && cleaned[0] == '+')) return null;
        // A lone "+" is no number; anything longer than 64 characters is cut to 64.
        return cleaned.Length > DialRules.MaxLength ? cleaned.ToString(0, DialRules.MaxLength) : cleaned.ToString();
    }
}
