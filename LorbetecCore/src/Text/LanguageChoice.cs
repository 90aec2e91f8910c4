namespace Lorbetec.Core.Text;

public enum LanguageChoice
{
    /// <summary>
    /// Follows the device language rather than a fixed one.
    /// </summary>
    Device,
    French,
    English,
    Spanish,
}
