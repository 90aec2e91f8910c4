using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lorbetec.App;

// The dark title bar is a Windows decoration — no XAML template reaches it, so the DWM attribute
// is applied behind every window. Attach before Show(); the handle exists from SourceInitialized.
internal static class TitleBar
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    // Every attached window — reapplied on theme change.
    private static readonly List<WeakReference<Window>> Windows = [];
    private static bool _dark;

    // Attached windows follow the current mode, or they sit in a dark theme behind a bright title bar.
    public static void Apply(bool dark)
    {
        _dark = dark;
        // ToList takes a snapshot to enumerate. Entries whose window has been collected are
        // skipped; they are not removed.
        foreach (var reference in Windows.ToList())
        {
            if (reference.TryGetTarget(out var window)) Paint(window);
        }
    }

    /// <summary>
    /// This always requests dark, whatever _dark holds. The window is not added to Windows, so
    /// Apply never repaints it.
    /// </summary>
    public static void AttachDark(Window window) => window.SourceInitialized += (_, _) =>
    {
        var handle = new WindowInteropHelper(window).Handle;
        int on = 1;
        DwmSetWindowAttribute(handle, 20, ref on, sizeof(int));
    };

    public static void Attach(Window window)
    {
        // The reference is weak, so the list alone does not keep a closed window alive.
        Windows.Add(new WeakReference<Window>(window));
        window.SourceInitialized += (_, _) => Paint(window);
    }

    private static void Paint(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Apply can reach a tracked window before its handle exists. Its SourceInitialized handler
        // paints it once the handle is there.
        if (handle == IntPtr.Zero) return;
        int on = _dark ? 1 : 0;
        DwmSetWindowAttribute(handle, 20, ref on, sizeof(int));
    }
}
