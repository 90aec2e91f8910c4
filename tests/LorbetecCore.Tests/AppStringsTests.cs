using System.Text.Json;
using System.Text.RegularExpressions;
using Lorbetec.Core.Phone;

namespace Lorbetec.Core.Tests;

/// The app's strings file, read the way its Loc reads it: a key missing there shows as the bare key.
public class AppStringsTests
{
    private static string App(string path)
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Lorbetec.sln"))) folder = Path.GetDirectoryName(folder)!;
        return Path.Combine(folder, "LorbetecApp", path);
    }

    [Fact]
    public void EveryKeyTheAppAsksForIsThereInFrenchEnglishAndSpanish()
    {
        using JsonDocument strings = JsonDocument.Parse(File.ReadAllText(App("Resources/strings.json")));
        IEnumerable<string> asked = Directory.GetFiles(App("src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"(?:Loc\.Current\[|errorKey = )""([^""]+)""\]?").Select(m => m.Groups[1].Value))
            // The shell shows the registration state through the key the core's rule names.
            .Concat(Enum.GetValues<RegistrationKind>().Select(Registration.StringKey))
            .Distinct();

        foreach (string language in new[] { "fr", "en", "es" })
        {
            JsonElement table = strings.RootElement.GetProperty(language);
            Assert.All(asked, key => Assert.True(table.TryGetProperty(key, out _), $"{language} lacks {key}"));
            Assert.Equal(strings.RootElement.GetProperty("fr").EnumerateObject().Count(), table.EnumerateObject().Count());
        }
    }
}
