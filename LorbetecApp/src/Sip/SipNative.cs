/*
 * Wraps the native SIP library for the app: the DLL is probed once, four managed callbacks are
 * handed to it, and each account, call, audio-device, tone, level-monitor and subscription
 * operation is forwarded as a plain call. Strings go out as unmanaged, null-terminated UTF-8
 * buffers that are freed as soon as the native call returns, and bool arguments go out as 1 or 0.
 * Native return codes come back unchanged, so callers interpret them. Device names come back
 * through a caller-owned byte buffer that Devices decodes row by row.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Lorbetec.Core;

namespace Lorbetec.App.Sip;

/// <summary>P/Invoke bindings into the native <c>lorbetec_sip.dll</c>.</summary>
internal static class SipNative
{
    /// <summary>
    /// Null means not yet probed; after the first read of Available it holds the load result for
    /// the rest of the process.
    /// </summary>
    private static bool? _available;

    public static bool Available
    {
        get
        {
            // Only the first read tries the load, so a missing or unloadable DLL is logged once
            // and never retried; the log line records whether the file existed, which separates an
            // absent file from one that failed to load.
            if (_available is null)
            {
                var path = Path.Combine(AppContext.BaseDirectory, "lorbetec_sip.dll");
                _available = NativeLibrary.TryLoad(path, out _);
                if (_available != true)
                    Services.DiagnosticLog.Write($"sip native library not loaded from {path} exists={File.Exists(path)}");
            }
            // Comparing to true turns the cached nullable into a plain bool.
            return _available == true;
        }
    }

    // The native layer calls these back on its own threads; keep the delegates
    // rooted for the process lifetime.
    private static sip_log_fn? _log;
    private static sip_reg_fn? _reg;
    private static sip_call_fn? _call;
    private static sip_presence_fn? _presence;

    /// <summary>
    /// These signatures must match the native function-pointer types exactly, including Cdecl,
    /// because native code calls through them directly; text arrives as raw pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void sip_log_fn(int level, IntPtr message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void sip_reg_fn(int active, int sipStatus, int pjsipStatus);
    /// <summary>
    /// The int flags here line up with PhoneCall's fields: secure and held are nonzero for true,
    /// and endKind carries 0 for a plain hang-up or one of the Insecure, Timeout or Failed values
    /// declared there.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void sip_call_fn(int callId, int phase, int sipCode, int secure, int held, int endKind, IntPtr name, IntPtr number);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void sip_presence_fn(IntPtr target, int active, IntPtr state);

    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void sip_set_callbacks(sip_log_fn log, sip_reg_fn reg, sip_call_fn call, sip_presence_fn presence);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_account_set(IntPtr display, IntPtr username, IntPtr password, IntPtr server, int port, IntPtr instance, int expires, IntPtr caFile, IntPtr userAgent);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_account_clear();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void sip_shutdown();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_set_display_name(IntPtr name);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_reregister();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_options();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_options_failures(int reset);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_ip_change();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_dial(IntPtr target, int anonymous);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_answer(int callId);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_decline(int callId);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_hangup(int callId);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_hold(int callId, int held);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_dtmf(int callId, IntPtr digits);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_transfer(int callId, IntPtr target);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_transfer_replaces(int callId, int otherId);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_mute(int muted);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_conference(int enabled);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_live_count();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void sip_release(int callId);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void sip_pump();

    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_dev_refresh();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_dev_count();
    /// <summary>
    /// The native side writes the device name into the supplied byte array, limited by nameLen, and
    /// reports id and the input/output flags through the out parameters; a nonzero return means
    /// that row could not be read.
    /// </summary>
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_dev_info(int index, out int id, out int input, out int output, byte[] name, int nameLen);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_set_devices(int captureId, int playbackId);
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_tone_start();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void sip_tone_stop();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_monitor_start();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void sip_monitor_stop();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_monitor_level();
    [DllImport("lorbetec_sip.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sip_subscribe(IntPtr targets);

    /// <summary>
    /// The delegates are stored in the static fields before being registered, so the references the
    /// native layer keeps stay alive; calling Bind again replaces both the stored delegates and the
    /// native registration.
    /// </summary>
    public static void Bind(sip_log_fn log, sip_reg_fn reg, sip_call_fn call, sip_presence_fn presence)
    {
        _log = log; _reg = reg; _call = call; _presence = presence;
        sip_set_callbacks(log, reg, call, presence);
    }

    /// <summary>
    /// All seven strings, including the product user agent, are converted to unmanaged UTF-8 and
    /// released in the finally block whether the native call returns normally or throws.
    /// </summary>
    public static int AccountSet(string display, string username, string password, string server, int port, string instance, int expires, string caFile)
    {
        var d = Utf8(display); var u = Utf8(username); var p = Utf8(password); var s = Utf8(server);
        // The product's user agent is sent with every account setup.
        var i = Utf8(instance); var c = Utf8(caFile); var a = Utf8(ProductInfo.UserAgent);
        try { return sip_account_set(d, u, p, s, port, i, expires, c, a); }
        finally { Marshal.FreeHGlobal(d); Marshal.FreeHGlobal(u); Marshal.FreeHGlobal(p); Marshal.FreeHGlobal(s); Marshal.FreeHGlobal(i); Marshal.FreeHGlobal(c); Marshal.FreeHGlobal(a); }
    }

    /// <summary>
    /// These one-line wrappers add nothing beyond argument conversion; the int they return is the
    /// native status code as is.
    /// </summary>
    public static int AccountClear() => sip_account_clear();
    public static void Shutdown() => sip_shutdown();
    public static int SetDisplayName(string name) => WithUtf8(name, w => sip_set_display_name(w));
    public static int Reregister() => sip_reregister();
    public static int Options() => sip_options();
    /// <summary>
    /// Passing true asks the native counter of failed OPTIONS probes to be reset as part of the
    /// same call.
    /// </summary>
    public static int OptionsFailures(bool clear) => sip_options_failures(clear ? 1 : 0);
    public static int IpChange() => sip_ip_change();
    /// <summary>
    /// anonymous becomes 1 or 0; the target string is only valid for the duration of the native
    /// call, since WithUtf8 frees it afterwards.
    /// </summary>
    public static int Dial(string target, bool anonymous) => WithUtf8(target, w => sip_dial(w, anonymous ? 1 : 0));
    public static int Answer(int id) => sip_answer(id);
    public static int Decline(int id) => sip_decline(id);
    public static int Hangup(int id) => sip_hangup(id);
    public static int Hold(int id, bool held) => sip_hold(id, held ? 1 : 0);
    public static int Dtmf(int id, string digits) => WithUtf8(digits, w => sip_dtmf(id, w));
    public static int Transfer(int id, string target) => WithUtf8(target, w => sip_transfer(id, w));
    public static int TransferReplaces(int id, int other) => sip_transfer_replaces(id, other);
    public static int Mute(bool muted) => sip_mute(muted ? 1 : 0);
    public static int Conference(bool enabled) => sip_conference(enabled ? 1 : 0);
    public static int LiveCount() => sip_live_count();
    public static void Release(int id) => sip_release(id);
    public static void Pump() => sip_pump();

    public static int ToneStart() => sip_tone_start();
    public static void ToneStop() => sip_tone_stop();
    public static int MonitorStart() => sip_monitor_start();
    public static void MonitorStop() => sip_monitor_stop();
    public static int MonitorLevel() => sip_monitor_level();
    public static int Subscribe(string targets) => WithUtf8(targets, w => sip_subscribe(w));

    public static int SetDevices(int captureId, int playbackId) => sip_set_devices(captureId, playbackId);

    public static int RefreshDevices() => sip_dev_refresh();

    /// <summary>
    /// The count is read once, then each index is queried; rows whose info call fails are skipped,
    /// so the result can hold fewer entries than the count.
    /// </summary>
    public static List<SipDevice> Devices()
    {
        var result = new List<SipDevice>();
        var count = sip_dev_count();
        // One 256-byte buffer is reused for every row; this works because each name is cut at its
        // own first zero byte, so leftover bytes from a longer earlier name are ignored.
        var name = new byte[256];
        for (var index = 0; index < count; index++)
        {
            if (sip_dev_info(index, out var id, out var input, out var output, name, name.Length) != 0) continue;
            // The name ends at the first zero byte; if none appears in the 256 bytes, the whole
            // buffer is decoded. For example, bytes 'M','i','c',0 give length 3 and the name
            // "Mic".
            var length = Array.IndexOf(name, (byte)0);
            if (length < 0) length = name.Length;
            result.Add(new SipDevice(id, input != 0, output != 0, Encoding.UTF8.GetString(name, 0, length)));
        }
        return result;
    }

    /// <summary>Passes a string to the native layer as a null-terminated UTF-8 buffer
    /// that is freed once the call returns.</summary>
    private static int WithUtf8(string value, Func<IntPtr, int> call)
    {
        // The buffer is allocated before the try, so the finally only ever frees a pointer that
        // was actually obtained.
        var buffer = Utf8(value);
        try { return call(buffer); }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Returns unmanaged memory that the caller must release with Marshal.FreeHGlobal; both
    /// AccountSet and WithUtf8 do so in finally blocks.
    /// </summary>
    private static IntPtr Utf8(string value)
    {
        // Appending the terminator before encoding makes it part of the byte count: "12" becomes 3
        // bytes. A null string concatenates to just "\0", so it reaches native code as an empty
        // string.
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return ptr;
    }
}

/// <summary>An audio device row from the native layer.</summary>
public sealed record SipDevice(int Id, bool Input, bool Output, string Name);
