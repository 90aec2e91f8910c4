namespace Lorbetec.Core.Phone;

// Presentation of phone numbers and durations that has no place in the
// viewmodels and nothing to do with the view either.
public static class PhoneFormat
{
    public static string Display(string? number)
    {
        if (string.IsNullOrEmpty(number)) return "";

        foreach (var character in number)
        {
            // Anything with a non-digit, including a plus, is shown as given.
            if (!char.IsDigit(character)) return number;
        }

        if (number.Length == 10)
        {
            return $"({number.Substring(0, 3)}) {number.Substring(3, 3)}-{number[6..]}";
        }
        if (number.Length == 11 && number[0] == '1')
        {
            // Eleven digits are grouped only with a leading 1: "15551234567" shows as "1 (555)
            // 123-4567".
            return $"1 ({number.Substring(1, 3)}) {number.Substring(4, 3)}-{number[7..]}";
        }
        return number;
    }

    public static string Duration(int seconds)
    {
        if (seconds < 0) seconds = 0;
        var span = TimeSpan.FromSeconds(seconds);
        // An hour or more gets an hours field: 3725 shows "1:02:05", 125 shows "2:05".
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }
}
