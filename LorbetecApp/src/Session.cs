using System.Windows.Threading;
using Lorbetec.App.Services;
using Lorbetec.App.Sip;
using Lorbetec.Core;
using Lorbetec.Core.Api;
using Lorbetec.Core.Phone;

namespace Lorbetec.App;

/// <summary>The app's hub: the settings, the vault, the API, the phone and the one call window,
/// shared by the main window and the call window.</summary>
public sealed class Session
{
    private int _liveCalls;

    public Session(UserSettings settings, Dispatcher dispatcher)
    {
        Settings = settings;
        Api = new LorbetecApi(new ApiClient(new ApiClientOptions
        {
            // LORBETEC_API_URL points the app at another server, such as the stand-in on this machine.
            BaseUrl = Environment.GetEnvironmentVariable("LORBETEC_API_URL") is { Length: > 0 } url ? url : ProductInfo.ApiBaseUrl,
            TokenStore = Secrets,
            Language = () => Loc.Current.Language,
            // The client calls this from whichever thread saw the refusal.
            OnSessionExpired = () => dispatcher.BeginInvoke(Expire),
            OnStoreError = error => DiagnosticLog.Write("vault", error),
            Handler = MachineTrust.CreateHandler(),
            TimeoutMs = ProductInfo.RequestTimeoutMs,
            RefreshSkewMs = ProductInfo.TokenRefreshSkewMs,
            UserAgent = ProductInfo.UserAgent,
        }));
        Phone = new SipPhone(dispatcher);
        CallWindow = new CallWindow(this);
        // A new or incoming call brings the call window forward; it hides itself once no call is left.
        Phone.Changed += () =>
        {
            if (Phone.LiveCount > _liveCalls)
                CallWindow.BringToFront();
            _liveCalls = Phone.LiveCount;
        };
        // A tel: link's number waits for the phone to be registered.
        Phone.RegistrationChanged += (active, sipStatus, pjsipStatus) =>
        {
            if (Registration.Map(active, sipStatus, pjsipStatus) == RegistrationKind.Online && PendingDial is { } number)
            {
                PendingDial = null;
                Dial(number);
            }
        };
    }

    public UserSettings Settings { get; }
    internal SecretStore Secrets { get; } = new();
    public LorbetecApi Api { get; }
    public SipPhone Phone { get; }
    public CallWindow CallWindow { get; }
    public AccountProfile? Profile { get; private set; }

    /// <summary>A number from a tel: link the app was started with, for the keypad.</summary>
    public string? PendingDial { get; set; }

    /// <summary>The main window shows the asked section.</summary>
    public event Action<AppSection>? SectionRequested;

    /// <summary>The return-to-call bar should be shown or hidden again.</summary>
    public event Action? ReturnChanged;

    /// <summary>The server refused the session; the phone has stopped.</summary>
    public event Action? Expired;

    /// <summary>Every dial in the app, from the keypad or a list, with one rule set: the number
    /// rewritten for the gateway, withheld when hide-my-number applies, and kept as the last
    /// number.</summary>
    public int Dial(string number)
    {
        number = number.Trim();
        var target = DialRules.Rewrite(number);
        if (string.IsNullOrEmpty(target))
            return -1;
        Settings.LastDialed = number;
        Settings.Save();
        return Phone.Dial(target, HideMyNumber.Applies(Settings.HideMyNumber, target));
    }

    public void Select(AppSection section) => SectionRequested?.Invoke(section);

    public void RefreshReturn() => ReturnChanged?.Invoke();

    public void RefreshAudioDevices() => Phone.RefreshDevices(Settings.CaptureDevice, Settings.PlaybackDevice);

    /// <summary>Chooses an output, an input or both; a side not named keeps the saved device.</summary>
    public void UseAudioDevice(string? render = null, string? capture = null) =>
        Phone.SelectDevices(capture ?? Settings.CaptureDevice, render ?? Settings.PlaybackDevice, (captureName, playbackName) =>
        {
            Settings.CaptureDevice = captureName;
            Settings.PlaybackDevice = playbackName;
            Settings.Save();
        });

    /// <summary>Keeps the tokens that login or pairing returned, then starts the account.</summary>
    public async Task SignInAsync(TokenPair pair)
    {
        await Secrets.SaveAsync(StoredTokens.From(pair, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // Signed in from Welcome, Login or a pairing link: the next start restores the session.
        Settings.FirstRunDone = true;
        Settings.Save();
        await StartAsync();
    }

    /// <summary>Reads the account, registers this device and starts the phone: after signing in,
    /// and at start when tokens are stored.</summary>
    public async Task StartAsync()
    {
        MeDocument me = await Api.MeAsync();
        Profile = me.ToProfile();
        if (me.SipPassword is { } sipPassword)
            Secrets.SipPassword = sipPassword;
        try
        {
            await Api.RegisterDeviceAsync(Environment.MachineName);
            Settings.LastDevicePostUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Settings.Save();
        }
        catch (Exception error)
        {
            // Without the device record the phone still works; the next start posts it again.
            DiagnosticLog.Write("device", error);
        }

        var result = Phone.Start(
            CallerIdDisplayName(),
            Profile.SipUsername,
            Secrets.SipPassword ?? "",
            Profile.SipServer,
            Profile.SipPort,
            Secrets.DeviceUuid(),
            MachineTrust.WritePem(),
            Settings.CaptureDevice,
            Settings.PlaybackDevice);
        if (result != 0)
            DiagnosticLog.Write($"sip start {result}");
    }

    /// <summary>The caller-ID name calls go out with: the saved override, else the account's default.</summary>
    public string CallerIdDisplayName() => CallerIdName.FieldValue(Secrets.CallerIdOverride, Profile?.TenantName, Profile?.Name) ?? "";

    /// <summary>Signs out: the server forgets this device and the session, a failure there is
    /// logged and does not hold the rest back; then the phone stops and the session's secrets and
    /// cached lists leave this machine.</summary>
    public async Task LogoutAsync()
    {
        try
        {
            await Api.UnregisterDeviceAsync();
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("unregister", error);
        }
        try
        {
            await Api.LogoutAsync();
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("logout", error);
        }
        Phone.Stop();
        Secrets.ClearSession();
        JsonCache.Clear();
        Profile = null;
    }

    private void Expire()
    {
        Phone.Stop();
        Profile = null;
        Expired?.Invoke();
    }
}
