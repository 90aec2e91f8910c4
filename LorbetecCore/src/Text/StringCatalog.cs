/*
 * Holds translated strings loaded from one JSON file whose top-level properties are language
 * codes, each mapping keys to text. Load builds the tables once, and no member changes them
 * afterwards. Format resolves a key through the requested language, then French, then the key
 * itself, and then substitutes {{name}} markers. The static helpers pick the language code that
 * callers pass to Format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Lorbetec.Core.Text;

/// <summary>
/// Loads the string catalogs and formats {{placeholders}} with a French
/// fallback.
/// </summary>
public sealed class StringCatalog
{
    private readonly Dictionary<string, Dictionary<string, string>> _tables;

    private StringCatalog(Dictionary<string, Dictionary<string, string>> tables) => _tables = tables;

    public static StringCatalog Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var doc = JsonDocument.Parse(stream);
        // Language codes and keys compare ordinally, so en and EN would be separate tables.
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var lang in doc.RootElement.EnumerateObject())
        {
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in lang.Value.EnumerateObject())
            {
                // A JSON null becomes an empty string, and a repeated key keeps its last value;
                // any other non-string value makes GetString throw, which aborts Load.
                entries[kv.Name] = kv.Value.GetString() ?? "";
            }
            tables[lang.Name] = entries;
        }
        return new StringCatalog(tables);
    }

    public static string ResolveDeviceLanguage(IEnumerable<string> windowsLanguageTags)
    {
        foreach (var tag in windowsLanguageTags)
        {
            if (string.IsNullOrWhiteSpace(tag)) continue;
            // Only the primary subtag counts: en-US and en_CA both give en, while pt-BR is skipped
            // and the next tag is tried.
            var primary = tag.Split('-', '_')[0].ToLowerInvariant();
            if (primary is "fr" or "en" or "es") return primary;
        }
        // French is the default when the list is empty or no tag is French, English or Spanish.
        return "fr";
    }

    /// <summary>
    /// Any choice other than the three explicit languages defers to the device's language tags.
    /// </summary>
    public static string ToLanguageCode(LanguageChoice choice, IEnumerable<string> windowsLanguageTags) =>
        choice switch
        {
            LanguageChoice.English => "en",
            LanguageChoice.Spanish => "es",
            LanguageChoice.French => "fr",
            _ => ResolveDeviceLanguage(windowsLanguageTags),
        };

    public string Format(string language, string key, IReadOnlyDictionary<string, string>? placeholders = null)
    {
        // A key missing from both the requested language and French is shown as its own name.
        var value = Lookup(language, key) ?? Lookup("fr", key) ?? key;
        if (placeholders is null) return value;
        // Each {{name}} marker is replaced ordinally and case-sensitively. A null value blanks the
        // marker, and markers with no entry stay as written. For example, Hello {{name}} with
        // name=Ana gives Hello Ana.
        foreach (var (k, v) in placeholders) value = value.Replace("{{" + k + "}}", v ?? "", StringComparison.Ordinal);
        return value;
    }

    private string? Lookup(string language, string key) =>
        _tables.TryGetValue(language, out var table) && table.TryGetValue(key, out var value) ? value : null;
}
