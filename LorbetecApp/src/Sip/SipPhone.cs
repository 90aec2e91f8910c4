using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Threading;

using Lorbetec.App.Services;
using Lorbetec.Core;
using Lorbetec.Core.Logging;
using Lorbetec.Core.Phone;

using MediaPlayer = System.Windows.Media.MediaPlayer;
using Path = System.IO.Path;
using File = System.IO.File;

namespace Lorbetec.App.Sip;

/// The softphone, as seen from the UI. Owns the native library, the call list and the ringer, and
/// marshals every event from pjsip's thread onto the UI dispatcher, which is all the UI ever sees.
public sealed class SipPhone
{
    public const int Incoming = 0;
    public const int Calling = 1;
    public const int Ringing = 2;
    public const int Connecting = 3;
    public const int Active = 4;
    public const int Ended = 5;

    private readonly Dispatcher _dispatcher;
    private readonly List<PhoneCall> _calls = [];
    private readonly DispatcherTimer _options = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer _meter = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private MediaPlayer? _ring;
    private bool _started;
    private bool _deferredIp;
    private bool _ringing;
    private string _path = "";
    private DateTime _lastForcedRegister = DateTime.MinValue;

    public SipPhone(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _options.Tick += (_, _) => SendOptions();
        // The mic level drives the dial-pad progress meter; pjsip measures it, this only reads it
        _meter.Tick += (_, _) => LevelChanged?.Invoke(MonitorLevel);

        if (!SipNative.Available)
            return;

        // pjsip reports from its own thread through these callbacks
        SipNative.Bind(OnLog, OnReg, OnCall, OnPresence);

        NetworkChange.NetworkAddressChanged +=
            (_, _) => _dispatcher.BeginInvoke(OnNetwork);
    }

    public bool Ready => _started && SipNative.Available;
    public bool Muted { get; private set; }
    public bool Conference { get; private set; }
    public IReadOnlyList<PhoneCall> Calls => _calls;

    /// Calls that are setting up or live — ended ones shown only to underline a failure do not count
    public int LiveCount => _calls.Count(call => call.Phase != Ended);

    public event Action? Changed;
    public event Action<bool, int, int>? RegistrationChanged;
    public event Action<string, bool, string>? PresenceChanged;
    /// 0 to 100, while a test of the microphone is running; stops firing when it stops
    public event Action<int>? LevelChanged;

    /// Raised when an incoming call starts ringing
    public event Action? StopVoicemail;

    /// Creates the accounts and the transports and registers.
    public int Start(string display, string username, string password, string server, int port,
        string instance, string caFile, string captureName, string playbackName)
    {
        if (!SipNative.Available)
            return -1;

        var result = SipNative.AccountSet(display, username, password, server, port, instance, ProductInfo.RegisterExpiresSeconds, caFile);
        if (result != 0)
            return result;

        _started = true;
        // The path is recorded now so that the first address-change event is compared with the
        // network the phone registered on.
        _path = PathKey();
        SipNative.OptionsFailures(clear: true);
        ApplyDevices(captureName, playbackName);

        // OPTIONS is how the phone finds out its path stopped carrying traffic
        _dispatcher.Invoke(_options.Start);
        return 0;
    }

    /// Leaves the network and every call, without giving the library up. Exit pressed twice would
    /// tear pjsua down twice; this makes the second press the one the first was too slow for
    public void Stop()
    {
        // Stop touches the dispatcher timers and the call list, which belong to the UI thread, so
        // a call from any other thread is sent there first.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(Stop);
            return;
        }

        StopAudioTest();
        StopRing();
        _options.Stop();
        _started = false;
        _deferredIp = false;

        if (SipNative.Available)
        {
            // The accounts are cleared before the list is emptied, and Pump lets the library
            // handle the unregistration while it is still running.
            SipNative.AccountClear();
            SipNative.Pump();
        }

        _calls.Clear();
        Muted = false;
        Conference = false;
        Changed?.Invoke();
    }

    /// Leaves the network and every call, then gives the library up entirely. The app only calls
    /// this at exit; there is no starting again after it.
    public void Shutdown()
    {
        Stop();
        if (SipNative.Available)
            SipNative.Shutdown();
    }

    public void SetDisplayName(string name)
    {
        if (Ready)
            SipNative.SetDisplayName(name);
    }

    public int Dial(string target, bool anonymous)
    {
        if (!Ready)
            return -1;
        return SipNative.Dial(target, anonymous);
    }

    public void Answer(int id)
    {
        // The calls to put on hold are collected before anything changes, so the call being
        // answered is never held.
        var others = _calls.Where(call => call.Id != id && call.Phase == Active && !call.Held).ToList();
        // The conference is turned off before the others are held; otherwise the call being
        // answered would join the mix.
        if (others.Count > 0 && Conference)
        {
            // Answering another call must not add it into the conference the operator is on
            Conference = false;
            SipNative.Conference(false);
        }
        foreach (var other in others)
            Hold(other.Id, true);                       // one active call at a time
        SipNative.Answer(id);
        Changed?.Invoke();
    }

    public void Decline(int id) => SipNative.Decline(id);

    public void Hangup(int id) => SipNative.Hangup(id);

    public void Hold(int id, bool held) => SipNative.Hold(id, held);

    public bool HasIncoming => _calls.Any(call => call.Phase == Incoming);
    public bool InCall => _calls.Any(call => call.Phase is not (Incoming or Ended));

    /// The round button: what it does follows from what the phone is doing at the time, exactly as a
    /// mechanical handset's hook switch follows from whether it is picked up
    public void HookSwitch()
    {
        var incoming = _calls.FirstOrDefault(call => call.Phase == Incoming);
        if (incoming is not null)
        {
            Answer(incoming.Id);
            return;
        }
        var live = _calls.Where(call => call.Phase != Ended).ToList();
        if (live.Count == 0)
            return;
        if (Conference)
        {
            foreach (var call in live)
                Hangup(call.Id);
            return;
        }
        // The active call, the one the press is most likely meant for; the held one is answered by swap
        Hangup((live.FirstOrDefault(call => !call.Held) ?? live[0]).Id);
    }

    /// Hold swaps what is heard, and that is what the button says happens: the call that was being
    /// spoken to waits, and the other is heard
    public void Swap()
    {
        var live = _calls.Where(call => call.Phase != Ended).ToList();
        if (live.Count < 2)
            return;
        var active = live.FirstOrDefault(call => !call.Held) ?? live[0];
        // With three or more live calls, only the first call that is not the active one is
        // resumed.
        var other = live.First(call => call.Id != active.Id);
        Hold(active.Id, true);
        Hold(other.Id, false);
    }

    /// Every live call heard together: the held ones are resumed and joined in a conference
    public void Merge()
    {
        // Held calls are resumed first, so the conference starts with every live call in it.
        foreach (var call in _calls.Where(call => call.Phase != Ended && call.Held))
            Hold(call.Id, false);
        Conference = true;
        SipNative.Conference(true);
        Changed?.Invoke();
    }

    /// Only the named call is heard; the others are held and the conference ends
    public void Split(int keepId)
    {
        Conference = false;
        SipNative.Conference(false);
        foreach (var call in _calls.Where(call => call.Phase != Ended && call.Id != keepId))
            Hold(call.Id, true);
        // The kept call is resumed last, after the others have been put on hold.
        Hold(keepId, false);
    }

    public void SetMuted(bool muted)
    {
        Muted = muted;
        if (Ready)
            SipNative.Mute(muted);
        Changed?.Invoke();
    }

    public void Dtmf(int id, string digits)
    {
        if (Ready)
            SipNative.Dtmf(id, digits);
    }

    /// Blind transfer of the call to the target
    public void Transfer(int id, string target) => SipNative.Transfer(id, target);

    /// Attended transfer: connects the call to the other one
    public void CompleteTransfer(int id, int other) => SipNative.TransferReplaces(id, other);

    /// <paramref name="targets"/> is newline-separated, one BLF target per line
    public void Subscribe(string targets)
    {
        if (Ready)
            SipNative.Subscribe(targets);
    }

    public IReadOnlyList<SipDevice> Devices => Ready ? SipNative.Devices() : [];

    /// Speakers and headsets go and come while running. pjsua notices; this asks it to look
    public void RefreshDevices(string? captureName, string? playbackName)
    {
        if (!Ready)
            return;
        var before = SipNative.Devices();
        if (SipNative.RefreshDevices() != 0)
            return;
        // The ids are counted, not stable — a headset coming and going renumbers them — so the
        // choices the user made are looked up again by what they named
        var after = SipNative.Devices();
        var captureBefore = before.FirstOrDefault(device => device.Input && device.Name == captureName);
        var playbackBefore = before.FirstOrDefault(device => device.Output && device.Name == playbackName);
        var captureAfter = after.FirstOrDefault(device => device.Input && device.Name == captureName);
        var playbackAfter = after.FirstOrDefault(device => device.Output && device.Name == playbackName);

        // If the device was missing before the refresh, its old id is null, which never equals the
        // new id, so a device that has just reappeared is set again.
        var captureId = captureAfter is not null && captureAfter.Id != captureBefore?.Id ? captureAfter.Id : -1;
        var playbackId = playbackAfter is not null && playbackAfter.Id != playbackBefore?.Id ? playbackAfter.Id : -1;
        // Only a device whose id moved is set again; -1 stands for a side that did not move
        if (captureId >= 0 || playbackId >= 0)
            SipNative.SetDevices(captureId, playbackId);
    }

    /// Chooses by device — input and output are separate lists, and `SetDevices` wants both at once
    public void SelectDevices(string? captureName, string? playbackName, Action<string, string> save)
    {
        var devices = SipNative.Devices();
        var capture = devices.FirstOrDefault(device => device.Input && device.Name == captureName);
        var playback = devices.FirstOrDefault(device => device.Output && device.Name == playbackName);
        // A side that is not found is passed as -1, so that side is left unchanged.
        SipNative.SetDevices(capture?.Id ?? -1, playback?.Id ?? -1);
        // A device that is not present now still keeps the name it was chosen by, so the choice is
        // remembered for when the device returns.
        save(capture?.Name ?? captureName ?? "", playback?.Name ?? playbackName ?? "");
    }

    public int PlayTone()
    {
        // The test tone and the microphone monitor are refused while any call is live, so they
        // never use the call's audio.
        if (!Ready || LiveCount > 0)
            return -1;
        StopRing();
        return SipNative.ToneStart();
    }

    public int StartMonitor()
    {
        if (!Ready || LiveCount > 0)
            return -1;
        var result = SipNative.MonitorStart();
        if (result == 0)
            _meter.Start();
        return result;
    }

    public void StopAudioTest()
    {
        _meter.Stop();
        if (!SipNative.Available)
            return;
        SipNative.ToneStop();
        SipNative.MonitorStop();
    }

    public int MonitorLevel => Ready ? SipNative.MonitorLevel() : 0;

    /// The call timer: time since the heard call connected, or since any live call connected
    public string Elapsed()
    {
        var active = _calls.FirstOrDefault(item => item.Phase == Active && item.ConnectedAt is not null && !item.Held)
            ?? _calls.FirstOrDefault(item => item.ConnectedAt is not null && item.Phase != Ended);
        // Returns an empty string when no live call has connected yet.
        if (active?.ConnectedAt is not { } at)
            return "";
        var seconds = (int)(DateTimeOffset.Now - at).TotalSeconds;
        // A clock set backwards could make the elapsed time negative, so it is floored at zero.
        // For a call that connected 75 seconds ago, 75 is passed to Duration.
        return PhoneFormat.Duration(Math.Max(0, seconds));
    }

    private void ApplyDevices(string? captureName, string? playbackName)
    {
        // At start, nothing is set unless at least one of the named devices exists.
        var devices = SipNative.Devices();
        var capture = devices.FirstOrDefault(device => device.Input && device.Name == captureName);
        var playback = devices.FirstOrDefault(device => device.Output && device.Name == playbackName);
        if (capture is not null || playback is not null)
            SipNative.SetDevices(capture?.Id ?? -1, playback?.Id ?? -1);
    }

    // Three failed OPTIONS in a row force a re-registration, at most once every two seconds
    private void SendOptions()
    {
        if (!Ready)
            return;
        SipNative.Options();
        if (SipNative.OptionsFailures(clear: false) < 3)
            return;

        // The count is cleared even when the two-second limit then skips the re-register, so three
        // new failures are needed before another try. At one OPTIONS every 20 seconds, that is
        // about a minute of silence.
        SipNative.OptionsFailures(clear: true);
        if (DateTime.UtcNow - _lastForcedRegister < TimeSpan.FromSeconds(2))
            return;
        _lastForcedRegister = DateTime.UtcNow;
        SipNative.Reregister();
    }

    private void OnNetwork()
    {
        if (!Ready)
            return;
        var path = PathKey();
        // The address-change event fires for changes that leave the path the same; only a
        // different key counts as a move.
        if (path == _path)
            return;
        _path = path;

        // A call established over the old path is not re-INVITEd mid-conversation; the change is
        // made once no call is live any more
        if (LiveCount > 0)
            _deferredIp = true;
        else
            SipNative.IpChange();
    }

    private void OnLog(int level, IntPtr message)
        => DiagnosticLog.Write("sip " + LogRedactor.Redact(Text(message)).TrimEnd());

    private void OnReg(int active, int sipStatus, int pjsipStatus)
    {
        _dispatcher.BeginInvoke(() => RegistrationChanged?.Invoke(active != 0, sipStatus, pjsipStatus));
    }

    /// <summary>
    /// As in <see cref="OnCall"/>, the target and state are read here, before the callback returns
    /// and the native pointers stop being the library's to give.
    /// </summary>
    private void OnPresence(IntPtr target, int active, IntPtr state)
    {
        var copyTarget = Text(target);
        var copyState = Text(state);
        _dispatcher.BeginInvoke(() => PresenceChanged?.Invoke(copyTarget, active != 0, copyState));
    }

    /// <summary>
    /// The name and number are read here, on pjsip's thread, so the queued work carries managed
    /// strings and never touches the native pointers after this callback returns.
    /// </summary>
    private void OnCall(int callId, int phase, int sipCode, int secure, int held, int endKind, IntPtr name, IntPtr number)
    {
        var copyName = Text(name);
        var copyNumber = Text(number);
        _dispatcher.BeginInvoke(() =>
            ApplyCall(callId, phase, sipCode, secure != 0, held != 0, endKind, copyName, copyNumber));
    }

    private void ApplyCall(int callId, int phase, int sipCode, bool secure, bool held, int endKind, string name, string number)
    {
        var call = _calls.FirstOrDefault(item => item.Id == callId);
        var added = call is null;
        if (call is null)
        {
            call = new PhoneCall { Id = callId };
            _calls.Add(call);
        }

        // This has to be worked out before Phase is overwritten below; afterwards the old phase is
        // gone and the comparison would always be false.
        var reachedRingingOrActive = call.Phase != phase && (phase == Ringing || phase == Active);
        call.Phase = phase;
        call.SipCode = sipCode;
        call.Secure = secure;
        call.Held = held;
        call.EndKind = endKind;
        if (!string.IsNullOrEmpty(name))
            call.Name = name;
        if (!string.IsNullOrEmpty(number))
            call.Number = number;
        // Set only the first time a call goes Active, so resuming after a hold does not restart
        // the timer.
        if (phase == Active && call.ConnectedAt is null)
            call.ConnectedAt = DateTimeOffset.Now;              // start of the billed call
        // The ringer keeps going while any call in the list is still Incoming; it stops only when
        // none is.
        if (phase == Incoming)
            StartRing();
        else if (_calls.All(item => item.Phase != Incoming))
            StopRing();

        // pjsip may report Ended more than once for the same call, and the flag makes sure only
        // one removal is scheduled for it.
        if (phase == Ended && !call.RemovalArmed)
        {
            call.RemovalArmed = true;
            _ = RemoveLater(call);
        }

        // A network change deferred behind a call is made once the last live call is gone
        if (_deferredIp && LiveCount == 0)
        {
            _deferredIp = false;
            SipNative.IpChange();
        }

        Changed?.Invoke();
        if (added || reachedRingingOrActive)
            Changed?.Invoke();
    }

    /// The ended call stays in the list for a moment, then the library lets it go and it is removed
    private async Task RemoveLater(PhoneCall call)
    {
        await Task.Delay(1500);
        await _dispatcher.InvokeAsync(() =>
        {
            if (SipNative.Available)
            {
                SipNative.Release(call.Id);
                SipNative.Pump();
            }
            _calls.Remove(call);
            // Mute and conference describe the current calls, so they are reset once the last live
            // call has gone, ready for the next one.
            if (LiveCount == 0)
            {
                Conference = false;
                Muted = false;
            }
            Changed?.Invoke();
        });
    }

    // ---------- ring ----------

    private void StartRing()
    {
        if (_ringing)
            return;
        // The flag is set before checking for the file, so a missing ringtone still counts as
        // ringing and still silences the test audio and voicemail.
        _ringing = true;
        StopAudioTest();
        StopVoicemail?.Invoke();
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "ringtone.mp3");
        if (!File.Exists(path))
            return;
        _ring ??= new MediaPlayer { Volume = 1 };
        // Removing the handler before adding it keeps a reused player from replaying twice per
        // ending.
        _ring.MediaEnded -= Replay;
        _ring.MediaEnded += Replay;
        _ring.Open(new Uri(path));
        _ring.Play();
    }

    private void Replay(object? sender, EventArgs e)
    {
        // A MediaEnded that arrives after StopRing does nothing, so a stopped ring does not start
        // again.
        if (!_ringing || _ring is null)
            return;
        _ring.Position = TimeSpan.Zero;
        _ring.Play();
    }

    private void StopRing()
    {
        _ringing = false;
        if (_ring is null)
            return;
        _ring.Stop();
        _ring.Close();
    }

    private static string Text(IntPtr value)
        => value == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(value) ?? "";

    /// Every address of an interface that is up, loopback and tunnels aside, sorted; a change in
    /// the list is a change of the network path
    private static string PathKey()
    {
        var addresses = new List<string>();
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus != OperationalStatus.Up
                || network.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            foreach (var unicast in network.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                    addresses.Add(unicast.Address.ToString());
            }
        }
        // Interfaces can be listed in any order; sorting them makes the same set of addresses
        // always give the same key.
        addresses.Sort(StringComparer.Ordinal);
        return string.Join("|", addresses);
    }
}
