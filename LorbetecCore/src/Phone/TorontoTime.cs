using System.Globalization;

namespace Lorbetec.Core.Phone;

// Call times from the server: an instant that carries a zone is taken as it is,
// a bare one is read as Toronto time. Display shows it in local time, with today
// and yesterday spelled out.
public static class TorontoTime
{
    public static DateTimeOffset Parse(string raw)
    {
        var trimmed = raw.Trim();
        // A zoned value that fails to parse falls through to the bare-time path below.
        if (HasZone(trimmed) && DateTimeOffset.TryParse(
                trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed;
        }

        // Throws FormatException on unparseable text.
        var local = DateTime.Parse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
        // This zone id is a Windows id; "Eastern Standard Time" covers daylight time too, and the
        // offset is taken for that local moment.
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
        return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone.GetUtcOffset(local));
    }

    public static string Display(DateTimeOffset instant, string language, DateTimeOffset now)
    {
        // Any language other than en or es falls back to French.
        var culture = language switch
        {
            "en" => CultureInfo.GetCultureInfo("en-CA"),
            "es" => CultureInfo.GetCultureInfo("es-CA"),
            _ => CultureInfo.GetCultureInfo("fr-CA"),
        };
        var local = instant.ToLocalTime();
        // Today and yesterday are local calendar days of "now", not 24-hour windows.
        var today = now.ToLocalTime().Date;

        if (local.Date == today) return local.ToString("t", culture);
        if (local.Date == today.AddDays(-1))
        {
            var yesterday = language switch
            {
                "en" => "Yesterday",
                "es" => "ayer",
                _ => "hier",
            };
            return $"{yesterday} {local.ToString("t", culture)}";
        }
        return $"{local.ToString("d MMM yyyy", culture)} {local.ToString("t", culture)}";
    }

    private static bool HasZone(string text)
    {
        if (text.EndsWith('Z') || text.EndsWith('z')) return true;
        // The time follows a T or, as servers also write it, a space.
        var tIndex = text.IndexOfAny(['T', ' ']);
        if (tIndex < 0) return false;
        var timePart = text[(tIndex + 1)..];
        // A dash after the T or space, beyond its first character, is read as a negative offset
        // such as "-05:00".
        return timePart.Contains('+') || timePart.LastIndexOf('-') > 0;
    }
}
