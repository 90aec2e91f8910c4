/*
 * Adds or removes a value under the current user's Run key so that Windows launches this
 * executable at logon.
 */
using Microsoft.Win32;

namespace Lorbetec.App.Services;

internal static class StartupRegistration
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BrameNex";

    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        // The path is quoted so that spaces in it survive. With no process path, enabling falls
        // through to removal.
        if (enabled && !string.IsNullOrEmpty(Environment.ProcessPath)) key?.SetValue(ValueName, "\"" + Environment.ProcessPath + "\"");
        else key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
