using System.IO;
using Lorbetec.Core.Text;

namespace Lorbetec.App;

/// <summary>The app's strings in its language, read from Resources/strings.json; a key missing in
/// that language falls back to French, then to the key itself.</summary>
public sealed class Loc
{
    private readonly StringCatalog _catalog;

    private Loc(StringCatalog catalog, string language)
    {
        _catalog = catalog;
        Language = language;
    }

    /// <summary>Set by <see cref="Load"/> at start and again when the language setting changes.</summary>
    public static Loc Current { get; private set; } = null!;

    /// <summary>"fr", "en" or "es".</summary>
    public string Language { get; }

    public string this[string key] => _catalog.Format(Language, key);

    /// <summary>Loads the catalog for a <see cref="LanguageChoice"/> name as UserSettings keeps it;
    /// "device" follows Windows' UI languages.</summary>
    public static void Load(string setting)
    {
        var choice = Enum.TryParse<LanguageChoice>(setting, ignoreCase: true, out var parsed) ? parsed : LanguageChoice.Device;
        var language = StringCatalog.ToLanguageCode(choice, Windows.System.UserProfile.GlobalizationPreferences.Languages);
        Current = new Loc(StringCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "strings.json")), language);
    }
}
