/*
 * Builds up to two upper-case initials, one from each of the first words of a name. It returns the
 * caller's empty value when the name has no letters.
 */
namespace Lorbetec.Core.Phone;

public static class Initials
{
    public static string FromName(string? name, string empty)
    {
        if (string.IsNullOrWhiteSpace(name) || !name.Any(char.IsLetter)) return empty;

        var parts = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var letters = new List<char>(2);
        foreach (var part in parts)
        {
            // A word with no letters adds nothing, so "42 Anne Roy" gives AR.
            foreach (var ch in part.Where(char.IsLetter))
            {
                letters.Add(char.ToUpperInvariant(ch));
                break;
            }
            if (letters.Count == 2) break;
        }

        return letters.Count == 0 ? empty : new string(letters.ToArray());
    }
}
