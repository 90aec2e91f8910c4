/*
 * Turns a typed or linked pairing code into two five-character groups joined by a dash.
 * FromPairingUri checks the scheme, parses the URI and finds the code parameter by a
 * case-insensitive key. It then unescapes the value and passes it to Normalize, which does all the
 * validation.
 */
namespace Lorbetec.Core.Phone;

// A lorbetecvoip:// pairing link carries the code inside a query string. The value can
// arrive percent-encoded; a code typed on its own is normalized the same way.
public static class PairingCode
{
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var characters = new List<char>(10);
        foreach (var character in raw)
        {
            // Separators such as dashes and spaces are skipped. A letter or digit outside ASCII
            // A-Z and 0-9, such as É, rejects the whole code instead of being dropped.
            if (!char.IsLetterOrDigit(character)) continue;
            var upper = char.ToUpperInvariant(character);
            if ((upper is < 'A' or > 'Z') && (upper is < '0' or > '9')) return null;
            characters.Add(upper);
        }

        // Exactly ten kept characters are needed, so "ab12c-d34ef" becomes AB12C-D34EF, while nine
        // or eleven gives null.
        if (characters.Count != 10) return null;

        var head = string.Concat(characters.GetRange(0, 5));
        var tail = string.Concat(characters.GetRange(5, 5));
        return $"{head}-{tail}";
    }

    public static string? FromPairingUri(string? uriText)
    {
        if (string.IsNullOrWhiteSpace(uriText)) return null;
        if (!uriText.StartsWith("lorbetecvoip://", StringComparison.OrdinalIgnoreCase)) return null;

        if (!Uri.TryCreate(uriText.Trim(), UriKind.Absolute, out var uri)) return null;

        var parameters = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var parameter in parameters)
        {
            var separator = parameter.IndexOf('=');
            if (separator <= 0) continue;
            var key = Uri.UnescapeDataString(parameter[..separator]);
            if (!key.Equals("code", StringComparison.OrdinalIgnoreCase)) continue;
            // Only the first code parameter is read, even if its value fails to normalize.
            return Normalize(Uri.UnescapeDataString(parameter[(separator + 1)..]));
        }
        return null;
    }
}
