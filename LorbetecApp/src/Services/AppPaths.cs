using System.IO;

namespace Lorbetec.App.Services;

/// <summary>Where the app keeps its files: under the user's local app data, never roaming, since
/// the log, the cache and the device choices belong to this machine.</summary>
internal static class AppPaths
{
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CallWindow.ProductTitle());

    public static string LogFile => Path.Combine(Root, "diagnostics.log");
    public static string CacheDir => Path.Combine(Root, "cache");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
}
