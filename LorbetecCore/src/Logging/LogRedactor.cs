/*
 * Redact runs five generated regular expressions in a fixed order, each one working on the output
 * of the one before, and returns the masked text. Null comes back as an empty string, and empty
 * text comes back unchanged.
 */
using System.Text.RegularExpressions;

namespace Lorbetec.Core.Logging;

// Tokens, SIP passwords and codes are masked before text reaches a log file or
// a diagnostic bundle.
public static partial class LogRedactor
{
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";

        var result = BearerPattern().Replace(text, "Bearer [redacted]");
        // $1 keeps the quoted field name and its colon, so "password": "x" becomes "password":
        // [redacted], with the value's quotes removed along with the value.
        result = SecretFieldPattern().Replace(result, "$1[redacted]");
        result = InlineKeyPattern().Replace(result, "inline:[redacted]");
        result = MvaPattern().Replace(result, "mva_[redacted]");
        // $1 keeps the ? or & and the parameter name, so ?code=AB12&x=1 becomes
        // ?code=[redacted]&x=1.
        result = QueryPattern().Replace(result, "$1[redacted]");
        return result;
    }

    [GeneratedRegex(@"(?i)bearer\s+\S+", RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();

    [GeneratedRegex(@"(?i)(""(?:password|access_token|refresh_token|sip_password)""\s*:\s*)(""[^""]*""|\S+)",
        RegexOptions.CultureInvariant)]
    private static partial Regex SecretFieldPattern();

    [GeneratedRegex(@"(?i)inline:[^\s;""]+", RegexOptions.CultureInvariant)]
    private static partial Regex InlineKeyPattern();

    [GeneratedRegex(@"mva_[A-Za-z0-9_\-]+", RegexOptions.CultureInvariant)]
    private static partial Regex MvaPattern();

    [GeneratedRegex(@"(?i)([?&](?:code|signature|token)=)[^&\s""]+", RegexOptions.CultureInvariant)]
    private static partial Regex QueryPattern();
}
