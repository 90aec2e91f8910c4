/*
 * Appends timestamped, redacted lines to one log file under the app root and trims the file once
 * it grows past a byte limit. Write swallows every failure inside its body, so a disk or redaction
 * error never reaches its caller.
 */
using System.IO;
using System.Text;
using Lorbetec.Core.Logging;

namespace Lorbetec.App.Services;

/// <summary>Append-only diagnostics with bounded local retention and redaction.</summary>
internal static class DiagnosticLog
{
    private const int MaxBytes = 1_000_000;

    /// <summary>
    /// Records only the area plus the API error's status, code and kind, or the exception's type
    /// name. The exception message and stack trace are not written.
    /// </summary>
    public static void Write(string area, Exception ex) => Write(ex is Core.Api.ApiError api ? $"{area} ApiError {api.Status} {api.Code} {api.Kind}" : area + " " + ex.GetType().Name);

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + LogRedactor.Redact(message) + Environment.NewLine;
            File.AppendAllText(AppPaths.LogFile, line, Encoding.UTF8);
            var info = new FileInfo(AppPaths.LogFile);
            // MaxBytes is compared with the file's byte length, while the cut below counts
            // characters.
            if (info.Length <= MaxBytes) return;
            var text = File.ReadAllText(AppPaths.LogFile, Encoding.UTF8);
            // Keeps the last 700,000 characters. For example, a 1,050,000-character file loses its
            // first 350,000.
            var tail = text.Length > 700_000 ? text[^700_000..] : text;
            var newline = tail.IndexOf('\n');
            // Drops the partial first line left by the cut, but only when that line ends within
            // 2,000 characters, so a very long line is kept whole.
            if (newline >= 0 && newline < 2000) tail = tail[(newline + 1)..];
            File.WriteAllText(AppPaths.LogFile, tail, Encoding.UTF8);
        }
        catch { }
    }

    public static void Clear()
    {
        try { if (File.Exists(AppPaths.LogFile)) File.Delete(AppPaths.LogFile); }
        catch { }
    }
}
