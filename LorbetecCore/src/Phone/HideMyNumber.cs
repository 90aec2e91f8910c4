namespace Lorbetec.Core.Phone;

// Withholding the caller-id on a call. The switch applies to a dialled number
// of at least seven digits; a star code or a short code is left alone.
public static class HideMyNumber
{
    public static bool Applies(bool enabled, string dial)
    {
        if (!enabled) return false;
        // Any star means a feature code, whatever its digit count.
        if (dial.Contains('*')) return false; // star code
        var significantDigits = 0;
        foreach (var character in dial) if (char.IsDigit(character)) significantDigits++;
        // Seven digits is the threshold; "5551234" applies, "411" does not.
        return significantDigits >= 7;
    }
}
