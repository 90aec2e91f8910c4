namespace Lorbetec.Core.Phone;

// Matches a staged follow-up task to the open conversation on its
// recipient. The server stores the number the client staged with,
// while the client dials the canonical thread number, so the two are
// compared by digits, not bytes. A suffix match needs at least ten
// digits on both sides, so a country prefix is tolerated but a short
// number never claims a longer one.
public static class ScheduledMatch
{
    public static bool SameRecipient(string threadContact, string jobContact)
    {
        var thread = Digits(threadContact);
        var job = Digits(jobContact);
        // Either side with no digits never matches, so a blank or all-letter contact cannot pair
        // with anything.
        if (thread.Length == 0 || job.Length == 0) return false;
        if (thread == job) return true;

        // A short code only matches exactly; with ten digits each, "15551234567" and "5551234567"
        // match by suffix.
        if (thread.Length < 10 || job.Length < 10) return false;
        var longer = thread.Length >= job.Length ? thread : job;
        var shorter = thread.Length >= job.Length ? job : thread;
        return longer.EndsWith(shorter, StringComparison.Ordinal);
    }

    private static string Digits(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return DialRules.Digits(value);
    }
}
