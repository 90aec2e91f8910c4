/*
 * Stores and reads one JSON file per name in the cache directory, using the shared core serializer
 * options. Load treats a missing or unparsable file as absent, while Save, Delete and Clear let
 * I/O errors propagate.
 */
using System.IO;
using System.Text.Json;

namespace Lorbetec.App.Services;

/// <summary>
/// Last-good snapshots.
/// </summary>
internal static class JsonCache
{
    public static void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(AppPaths.CacheDir);
        // Overwrites any earlier snapshot of the same name.
        File.WriteAllText(Path.Combine(AppPaths.CacheDir, name + ".json"), JsonSerializer.Serialize(value, Lorbetec.Core.Api.Json.Options));
    }

    public static T? Load<T>(string name)
    {
        var path = Path.Combine(AppPaths.CacheDir, name + ".json");
        if (!File.Exists(path)) return default;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Lorbetec.Core.Api.Json.Options); }
        catch { return default; }
    }

    public static void Delete(string name)
    {
        var path = Path.Combine(AppPaths.CacheDir, name + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    public static void Clear()
    {
        // Removes every snapshot at once, together with the directory.
        if (Directory.Exists(AppPaths.CacheDir)) Directory.Delete(AppPaths.CacheDir, recursive: true);
    }
}
