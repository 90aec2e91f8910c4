/*
 * Holds per-user preferences and persists them as JSON at the settings file path. It uses default
 * serializer options for reading and writing, so property names match their declared names.
 */
using System.IO;
using System.Text.Json;

namespace Lorbetec.App.Services;

/// <summary>Small per-user settings. These are preferences, not credentials.</summary>
public sealed class UserSettings
{
    public string Language { get; set; } = "device";
    public bool HideMyNumber { get; set; }
    public bool Notifications { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool FirstRunDone { get; set; }
    public string LastDialed { get; set; } = "";
    public List<string> Favorites { get; set; } = new();
    public string CaptureDevice { get; set; } = "";
    public string PlaybackDevice { get; set; } = "";
    /// <summary>Unix seconds of the last device post from this install.</summary>
    public long LastDevicePostUnix { get; set; }

    public static UserSettings Load()
    {
        // A missing, unreadable or malformed file, or JSON null, yields all defaults. Properties
        // absent from the file keep their initializers, such as "device" for Language and true for
        // Notifications.
        try { if (File.Exists(AppPaths.SettingsFile)) return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new(); }
        catch { }
        return new UserSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.SettingsFile)!);
        // Unlike Load, Save lets errors from creating the directory or writing the file propagate
        // to the caller.
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
