/*
 * Shows one screen at a time as the window's whole Content: Welcome, Pair, Login or the Shell.
 * Inside the Shell, one section pane at a time sits in a border that lives as long as the window.
 * Open picks the first screen. Pair and Login both go through SignIn, which asks for tokens and
 * then calls EnterShell; EnterShell shows the Shell before starting the session and then refreshes
 * the lists. Session and phone events drive the return bar, the registration line and requested
 * sections. Two dispatcher timers keep the call's running time and the lists current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Lorbetec.App.Services;
using Lorbetec.Core;
using Lorbetec.Core.Api;
using Lorbetec.Core.Phone;

namespace Lorbetec.App;

/// <summary>The main window. It shows one <see cref="AppScreen"/> at a time: Welcome on the first
/// run, Pair or Login to sign in, then the Shell with a bar of <see cref="AppSection"/>'s
/// sections.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shell builds one bar tab per entry by enumerating this table, so a section left out of it
    /// gets no tab.
    /// </summary>
    private static readonly Dictionary<AppSection, string> Glyphs = new()
    {
        [AppSection.Stations] = "\uE716",
        [AppSection.Recents] = "\uE81C",
        [AppSection.Keypad] = "\uE75F",
        [AppSection.Messages] = "\uE8BD",
        [AppSection.Chat] = "\uE8F2",
        [AppSection.Contacts] = "\uE77B",
        [AppSection.Mic] = "\uE720",
        [AppSection.Settings] = "\uE713",
    };

    private readonly Session _session;
    /// <summary>
    /// Panes built so far in the current Shell, keyed by section; Shell clears it, so each new
    /// Shell builds its panes afresh.
    /// </summary>
    private readonly Dictionary<AppSection, FrameworkElement> _places = new();
    /// <summary>
    /// Ticks only while the return bar is visible; RefreshReturn starts and stops it, and each tick
    /// redraws the running time.
    /// </summary>
    private readonly DispatcherTimer _returnClock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Started in the constructor and not stopped by anything here, so the lists refresh on this
    /// period from the first screen on.
    /// </summary>
    private readonly DispatcherTimer _listsClock = new() { Interval = TimeSpan.FromSeconds(ProductInfo.SessionCheckSeconds) };
    /// <summary>
    /// Its Child is the current section pane; ShowSection swaps it.
    /// </summary>
    private readonly Border _place = new();
    private readonly StackPanel _bar = new() { Margin = new Thickness(6, 10, 6, 10) };
    private readonly Border _return = new() { Padding = new Thickness(12, 8, 12, 8), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed };
    private readonly TextBlock _returnText = new() { Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _registration = new() { FontSize = 12, Margin = new Thickness(32, 12, 32, 0) };
    /// <summary>
    /// The last registration state mapped from the phone. A newly built Shell reads it, so it shows
    /// the right text before the next event arrives.
    /// </summary>
    private RegistrationKind _registered = RegistrationKind.Offline;

    public MainWindow(Session session, string? pairingCode)
    {
        _session = session;
        Title = CallWindow.ProductTitle();
        Width = 900;
        Height = 680;
        MinWidth = 640;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Fg");

        _return.SetResourceReference(Border.BackgroundProperty, "Online");
        _return.Child = _returnText;
        _return.MouseLeftButtonUp += (_, _) => _session.CallWindow.BringToFront();
        _returnClock.Tick += (_, _) => RefreshReturn();
        // Calls RefreshLists every tick, whatever screen is showing.
        _listsClock.Tick += async (_, _) => await RefreshLists();
        _listsClock.Start();
        _registration.SetResourceReference(TextBlock.ForegroundProperty, "Secondary");
        // Updates the stored state and the line's text even while no Shell is showing, because
        // both outlive the Shell.
        session.Phone.RegistrationChanged += (active, sipStatus, pjsipStatus) =>
        {
            _registered = Registration.Map(active, sipStatus, pjsipStatus);
            _registration.Text = Loc.Current[Registration.StringKey(_registered)];
        };
        // A tel: link opens on the keypad, its number in the field.
        if (session.PendingDial is not null)
            Section = AppSection.Keypad;

        // Ignored outside the Shell, because ShowSection works on the bar and place that only the
        // Shell holds.
        session.SectionRequested += section =>
        {
            if (Screen == AppScreen.Shell)
                ShowSection(section);
        };
        session.ReturnChanged += RefreshReturn;
        session.Phone.Changed += RefreshReturn;
        session.Expired += () => ShowScreen(AppScreen.Login);
        // Open is async void, so the constructor returns before a first screen that waits on
        // stored secrets appears.
        Open(pairingCode);
    }

    public AppScreen Screen { get; private set; }
    public AppSection Section { get; private set; }

    /// <summary>The first screen: Pair for a pairing link the app was started with, Welcome on the
    /// first run, the Shell while tokens are stored, else Login.</summary>
    private async void Open(string? pairingCode)
    {
        // A pairing code wins over the first-run check, so a first launch from a pairing link goes
        // straight to Pair and leaves FirstRunDone false.
        if (pairingCode is not null)
            ShowScreen(AppScreen.Pair, pairingCode);
        else if (!_session.Settings.FirstRunDone)
            ShowScreen(AppScreen.Welcome);
        else if (await _session.Secrets.LoadAsync() is null)
            ShowScreen(AppScreen.Login);
        else
            await EnterShell(_session.StartAsync);
    }

    /// <summary>
    /// Every call builds the screen anew. The default arm means any screen other than Welcome, Pair
    /// or Login shows the Shell.
    /// </summary>
    public void ShowScreen(AppScreen screen, string? code = null)
    {
        // Set before the screen is built, because Shell() calls RefreshReturn, which only shows
        // the bar when Screen is Shell.
        Screen = screen;
        Content = screen switch
        {
            AppScreen.Welcome => Welcome(),
            AppScreen.Pair => Pair(code),
            AppScreen.Login => Login(),
            _ => Shell(),
        };
    }

    public void ShowSection(AppSection section)
    {
        Section = section;
        // A pane is built on its first visit in a Shell and reused after that.
        if (!_places.TryGetValue(section, out var place))
            _places[section] = place = Place(section);
        _place.Child = place;
        // Tag holds the boxed section, so Equals compares enum values. The current tab shows at
        // full opacity and the others are dimmed to 0.55.
        foreach (var tab in _bar.Children.OfType<Button>())
            tab.Opacity = Equals(tab.Tag, section) ? 1 : 0.55;
        // A list shown is loaded afresh, once the account has started.
        if (place is IRefreshable list && _session.Profile is not null)
            _ = list.RefreshAsync();
    }

    /// <summary>The bar back to the call window: shown while a call is live and the call window is
    /// not the active one, with the call's running time.</summary>
    private void RefreshReturn()
    {
        // For example, with a live call and the call window not the active one, the bar shows; it
        // hides again on any other screen.
        var show = Screen == AppScreen.Shell && _session.Phone.InCall && !_session.CallWindow.IsCallKey;
        _return.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even when the bar is hidden, so it is current the moment the bar
        // appears.
        _returnText.Text = $"{Loc.Current["call.return"]}  {_session.Phone.Elapsed()}";
        if (show)
            _returnClock.Start();
        else
            _returnClock.Stop();
    }

    private FrameworkElement Welcome()
    {
        var panel = Column();
        panel.Children.Add(Heading(CallWindow.ProductTitle()));
        panel.Children.Add(Line(Loc.Current["welcome.body"]));
        panel.Children.Add(Primary(Loc.Current["welcome.pair"], () => LeaveWelcome(AppScreen.Pair)));
        panel.Children.Add(Link(Loc.Current["welcome.login"], () => LeaveWelcome(AppScreen.Login)));
        return panel;
    }

    private void LeaveWelcome(AppScreen next)
    {
        // Saved before leaving, so later launches skip Welcome whichever way the user left it.
        _session.Settings.FirstRunDone = true;
        _session.Settings.Save();
        ShowScreen(next);
    }

    /// <summary>A code, or a whole pairing link pasted, from the account's web page.</summary>
    private FrameworkElement Pair(string? code)
    {
        var panel = Column();
        panel.Children.Add(Heading(Loc.Current["pair.title"]));
        panel.Children.Add(Line(Loc.Current["pair.hint"]));
        var box = new TextBox { Text = code ?? "", Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(box);
        var error = Error();
        panel.Children.Add(error);
        panel.Children.Add(Primary(Loc.Current["pair.submit"], async () =>
        {
            var text = box.Text.Trim();
            // A whole pairing link is tried first, then a bare code; null from both means the text
            // is not a code.
            var normalized = PairingCode.FromPairingUri(text) ?? PairingCode.Normalize(text);
            // The empty case comes first, so empty input shows "pair.empty" rather than
            // "pair.invalid".
            if (text.Length == 0 || normalized is null)
            {
                error.Text = Loc.Current[text.Length == 0 ? "pair.empty" : "pair.invalid"];
                return;
            }
            // An Unauthorized reply to pairing shows "pair.invalid".
            await SignIn(error, "pair.invalid", () => _session.Api.PairAsync(normalized, _session.Secrets.DeviceUuid(), Environment.MachineName));
        }));
        panel.Children.Add(Link(Loc.Current["pair.useLogin"], () => ShowScreen(AppScreen.Login)));
        return panel;
    }

    private FrameworkElement Login()
    {
        var panel = Column();
        panel.Children.Add(Heading(Loc.Current["login.title"]));
        panel.Children.Add(Line(Loc.Current["login.account"]));
        var account = new TextBox { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(account);
        panel.Children.Add(Line(Loc.Current["login.password"]));
        var password = new PasswordBox { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(password);
        var error = Error();
        panel.Children.Add(error);
        panel.Children.Add(Primary(Loc.Current["login.submit"], async () =>
        {
            // The account name is trimmed, but the password is only tested for length, so spaces
            // in it count.
            if (account.Text.Trim().Length == 0 || password.Password.Length == 0)
            {
                error.Text = Loc.Current["login.empty"];
                return;
            }
            await SignIn(error, "login.invalid", () => _session.Api.LoginAsync(account.Text.Trim(), password.Password, _session.Secrets.DeviceUuid(), Environment.MachineName));
        }));
        panel.Children.Add(Link(Loc.Current["login.usePair"], () => ShowScreen(AppScreen.Pair)));
        return panel;
    }

    /// <summary>Asks for the tokens; a refusal shows in the screen's own text, and once they are
    /// there the Shell opens and the account starts.</summary>
    private async Task SignIn(TextBlock error, string refusedKey, Func<Task<TokenPair>> ask)
    {
        // Clears the message from an earlier try.
        error.Text = "";
        TokenPair pair;
        try
        {
            pair = await ask();
        }
        catch (Exception failure)
        {
            DiagnosticLog.Write("sign-in", failure);
            // Only an Unauthorized API error shows the screen's refusal text; any other failure
            // shows the common error. Every failure is logged first.
            error.Text = Loc.Current[failure is ApiError { Kind: ApiErrorKind.Unauthorized } ? refusedKey : "common.error"];
            return;
        }
        // Only reached once tokens arrived; the session then signs in with them.
        await EnterShell(() => _session.SignInAsync(pair));
    }

    /// <summary>Shows the Shell, then starts the account. A failure to start leaves the Shell up
    /// and is logged; a refused session has already sent the window back to Login.</summary>
    private async Task EnterShell(Func<Task> start)
    {
        // Shown first, so the Shell stays up even if starting fails.
        ShowScreen(AppScreen.Shell);
        try
        {
            await start();
        }
        catch (Exception failure)
        {
            DiagnosticLog.Write("start", failure);
        }
        // Runs even after a failed start.
        await RefreshLists();
    }

    private FrameworkElement Shell()
    {
        // Both are cleared so a rebuilt Shell does not keep panes or tabs from the last one.
        _places.Clear();
        _bar.Children.Clear();
        foreach (var (section, glyph) in Glyphs)
        {
            var face = new StackPanel();
            face.Children.Add(Ui.Glyph(glyph, 20, "Fg"));
            face.Children.Add(new TextBlock { Text = Loc.Current[SectionKey(section)], FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            // Each tab's click shows its own section; the Tag lets ShowSection find the active
            // tab.
            var tab = Flat(face, new Thickness(4, 8, 4, 8), () => ShowSection(section));
            tab.Tag = section;
            _bar.Children.Add(tab);
        }

        var shell = new DockPanel();
        // Each reused element is detached before it is added here, since it may still sit in the
        // previous Shell.
        Detach(_bar);
        var side = new Border { Child = _bar, Width = 76 };
        side.SetResourceReference(Border.BackgroundProperty, "Field");
        ShowTabs();
        DockPanel.SetDock(side, Dock.Left);
        shell.Children.Add(side);
        Detach(_return);
        DockPanel.SetDock(_return, Dock.Top);
        shell.Children.Add(_return);
        // Restores the text from the stored state.
        _registration.Text = Loc.Current[Registration.StringKey(_registered)];
        Detach(_registration);
        DockPanel.SetDock(_registration, Dock.Top);
        shell.Children.Add(_registration);
        // Added last and not docked, so as the DockPanel's last child it fills the remaining
        // space.
        Detach(_place);
        shell.Children.Add(_place);
        // Reopens the section that was showing before: the enum's default value on the first
        // Shell, or Keypad when a tel: link is pending.
        ShowSection(Section);
        RefreshReturn();
        return shell;
    }

    /// <summary>
    /// Settings is the default arm, so any section not listed opens the settings pane.
    /// </summary>
    private FrameworkElement Place(AppSection section) => section switch
    {
        AppSection.Keypad => Keypad(),
        AppSection.Messages => new SmsPane(_session),
        AppSection.Chat => new ChatPane(_session),
        AppSection.Stations => new StationsPane(_session),
        AppSection.Recents => new RecentsPane(_session),
        AppSection.Contacts => new ContactsPane(_session, TextTo),
        AppSection.Mic => MicTest(),
        _ => SettingsPane(),
    };

    /// <summary>A single-column section under its heading.</summary>
    private static StackPanel Page(AppSection section)
    {
        var place = Column();
        place.VerticalAlignment = VerticalAlignment.Top;
        place.Children.Add(Heading(Loc.Current[SectionKey(section)]));
        return place;
    }

    /// <summary>The dial pad: digits typed, pressed or pasted, the last number dialled, and the call
    /// button, which is the hook switch while a call rings, or is live with nothing typed.</summary>
    private FrameworkElement Keypad()
    {
        var panel = Column();
        panel.VerticalAlignment = VerticalAlignment.Top;
        // A pending tel: number fills the field, limited to the dialling length.
        var field = new TextBox { Text = _session.PendingDial ?? "", MaxLength = DialRules.MaxLength, FontSize = 22, HorizontalContentAlignment = HorizontalAlignment.Center };
        // A paste keeps only what can be dialled, so a number copied from a sentence arrives clean.
        DataObject.AddPastingHandler(field, (_, e) =>
        {
            // The normal paste is cancelled and the filtered text inserted by hand. If the
            // clipboard gives nothing dialable, the field stays as it was and only the caret moves
            // to the end.
            e.CancelCommand();
            if (DialRules.FromClipboard(e.DataObject.GetData(DataFormats.UnicodeText) as string) is { } pasted)
                field.Text = DialRules.Append(field.Text, pasted);
            field.CaretIndex = field.Text.Length;
        });
        panel.Children.Add(field);
        // Puts the last dialled number back in the field.
        var last = Link("", () => field.Text = _session.Settings.LastDialed);
        panel.Children.Add(last);

        var pad = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
        // Twelve keys in three columns make four rows.
        foreach (var key in "123456789*0#")
        {
            var digit = new Button { Content = key.ToString(), FontSize = 20, Padding = new Thickness(0, 10, 0, 10), Margin = new Thickness(4), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            digit.SetResourceReference(BackgroundProperty, "Field");
            digit.SetResourceReference(ForegroundProperty, "Fg");
            digit.Click += (_, _) => field.Text = DialRules.Append(field.Text, key.ToString());
            pad.Children.Add(digit);
        }
        panel.Children.Add(pad);

        // For example, with a call live and "5" typed, Hook is false, so a press goes to Dial
        // rather than hanging up.
        bool Hook() => _session.Phone.HasIncoming || (_session.Phone.InCall && field.Text.Trim().Length == 0);
        var call = Primary(Loc.Current["keypad.call"], () =>
        {
            if (Hook())
                _session.Phone.HookSwitch();
            // Once placed, the field empties, so the button becomes the hang-up and a second press
            // does not dial again; the last-number link brings the number back.
            else if (field.Text.Trim().Length > 0 && _session.Dial(field.Text) >= 0)
                field.Clear();
        });
        panel.Children.Add(call);

        // Redraws the button and link. Idle, it reads Call on the online colour. Ringing, it reads
        // Answer, still online. In a call with the field empty, it reads Hang up on the hang-up
        // colour.
        void Paint()
        {
            var hook = Hook();
            call.Content = Loc.Current[!hook ? "keypad.call" : _session.Phone.HasIncoming ? "call.answer" : "call.hangup"];
            call.SetResourceReference(BackgroundProperty, hook && !_session.Phone.HasIncoming ? "Hangup" : "Online");
            last.Content = $"{Loc.Current["keypad.last"]}  {PhoneFormat.Display(_session.Settings.LastDialed)}";
            last.Visibility = _session.Settings.LastDialed.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        field.TextChanged += (_, _) => Paint();
        // Repaints on every phone change, so the button follows rings, answers and hang-ups
        // without anything being typed.
        _session.Phone.Changed += Paint;
        Paint();
        return panel;
    }

    /// <summary>
    /// For example, AppSection.Stations gives "section.stations".
    /// </summary>
    private static string SectionKey(AppSection section) => "section." + section.ToString().ToLowerInvariant();

    // The section bar, the registration line, the return bar and the place outlive one Shell; WPF
    // refuses an element that still has a parent, so each leaves the old Shell before joining the new.
    private static void Detach(FrameworkElement part)
    {
        // Only Panel and Decorator parents are handled; these are the DockPanel and Border kinds
        // the Shell puts these elements in.
        if (part.Parent is Panel panel)
            panel.Children.Remove(part);
        else if (part.Parent is Decorator decorator)
            decorator.Child = null;
    }

    private static StackPanel Column() => new() { Margin = new Thickness(32), MaxWidth = 460, VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };

    private static TextBlock Line(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    private static TextBlock Error()
    {
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        error.SetResourceReference(TextBlock.ForegroundProperty, "Hangup");
        return error;
    }

    /// <summary>The screen's main button; it stays disabled while its work runs, and Enter presses it.</summary>
    private static Button Primary(string text, Func<Task> click)
    {
        // IsDefault lets Enter press this button.
        var button = new Button { Content = text, IsDefault = true, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 16, 0, 0), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
        button.SetResourceReference(BackgroundProperty, "Accent");
        button.Click += async (_, _) =>
        {
            // Disabled while its work runs, so a double click cannot start the work twice; finally
            // enables it again even when the work throws.
            button.IsEnabled = false;
            try { await click(); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Wraps synchronous work so it goes through the same disable and re-enable path.
    /// </summary>
    private static Button Primary(string text, Action click) => Primary(text, () => { click(); return Task.CompletedTask; });

    /// <summary>A borderless button on the page's background, in the text colour.</summary>
    private static Button Flat(object content, Thickness padding, Action click)
    {
        var button = new Button { Content = content, Padding = padding, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
        button.SetResourceReference(ForegroundProperty, "Fg");
        button.Click += (_, _) => click();
        return button;
    }

    private static Button Link(string text, Action click)
    {
        // Styled as a link: transparent and borderless, with text in the accent colour.
        var link = new Button { Content = text, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 10, 0, 0), Cursor = Cursors.Hand };
        link.SetResourceReference(ForegroundProperty, "Accent");
        link.Click += (_, _) => click();
        return link;
    }
}
