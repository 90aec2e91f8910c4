/*
 * Shows one call picked from the phone's call list and redraws everything from scratch in Paint
 * whenever the phone raises Changed, the one-second clock ticks, or the window is activated. Paint
 * picks the call to show, switches panels on and off, and hides the window once no call is left at
 * all. Buttons act through Act, which targets the shown call or else the first unfinished one, and
 * leave the new look to the next Paint. A consult transfer spans two calls: the sheet records the
 * first call in _consultFor, holds it and dials the target, and a later button joins the two.
 * Closing only hides the window, so the same window and its state serve later calls.
 */
namespace Lorbetec.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lorbetec.App.Sip;
using Lorbetec.Core.Phone;

/// <summary>The in-call window: answer or decline, mute, hold, keypad tones, the
/// audio device picker, transfer, and swapping, merging or splitting two calls.</summary>
public sealed class CallWindow : Window
{
    /// <summary>
    /// Source of the phone and its calls, plus dialing, section selection, audio device choice and
    /// the return refresh.
    /// </summary>
    private readonly Session _session;

    /// <summary>
    /// Shared palette for tiles, pills and the sheet; Dark is also the mark colour an active tile
    /// switches to.
    /// </summary>
    private static readonly Color Dark = Color.FromRgb(28, 28, 30);
    private static readonly Color Gray = Color.FromRgb(62, 62, 65);
    private static readonly Color Red = Color.FromRgb(255, 59, 48);
    private static readonly Color Green = Color.FromRgb(52, 199, 89);
    private static readonly Color SheetColor = Color.FromRgb(38, 42, 49);
    /// <summary>
    /// Border colour of the transfer field while it holds keyboard focus; the field goes back to
    /// its plain border when focus leaves.
    /// </summary>
    private static readonly Color FieldFocus = Color.FromRgb(181, 124, 58);

    /// <summary>
    /// A font fallback list: glyphs render in the first listed family that is installed.
    /// </summary>
    private static readonly FontFamily IconFont =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private readonly TextBlock _name;
    private readonly TextBlock _number;
    /// <summary>
    /// Rewritten on every Paint, including each clock tick, so it carries the running call time.
    /// </summary>
    private readonly TextBlock _phase;
    /// <summary>
    /// Holds an icon at index 0 and a label at index 1; Paint fills the label by that index.
    /// </summary>
    private readonly StackPanel _secure;
    private readonly StackPanel _incoming;
    private readonly StackPanel _controls;
    private readonly StackPanel _padPanel;
    private readonly WrapPanel _pad;
    private readonly StackPanel _end;
    private readonly StackPanel _pair;
    private readonly Grid _transfer;
    /// <summary>
    /// Ticks once a second only to redraw the elapsed time; it is started on activation or when
    /// Paint finds the shown call active.
    /// </summary>
    private readonly DispatcherTimer _clock;
    private readonly Tile _mute;
    private readonly Tile _hold;
    private readonly Tile _transferTile;
    private readonly Tile _add;
    private readonly Button _split;
    private readonly Button _complete;

    /// <summary>
    /// The call the last Paint chose to show; Act prefers it as the target of button actions.
    /// </summary>
    private PhoneCall? _current;
    /// <summary>
    /// UTC time of the last hold click that was acted on; MinValue lets the very first click
    /// through the debounce.
    /// </summary>
    private DateTime _holdAt = DateTime.MinValue;
    /// <summary>
    /// Whether the tone pad replaces the control rows; Paint forces it off for ringing or ended
    /// calls.
    /// </summary>
    private bool _keypad;

    /// <summary>The call id whose consult a transfer is underway — the complete bar
    /// joins it to the other call, and shows while that other call is still there
    /// to join.</summary>
    private int? _consultFor;

    /// <summary>The call whose transfer sheet is open; <c>-1</c> when it is not.
    /// The sheet closes once another call takes the window.</summary>
    private int _transferFor = -1;

    /// <summary>
    /// Builds the whole element tree once; afterwards only visibility, text and enabled state
    /// change. Paint runs last because it reads every field set above.
    /// </summary>
    public CallWindow(Session session)
    {
        _session = session;
        Title = ProductTitle();
        Width = 330;
        Height = 520;
        MinWidth = 310;
        MinHeight = 480;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanMinimize;
        Background = new SolidColorBrush(Dark);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TitleBar.AttachDark(this);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 16, 20, 16) };

        _name = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        stack.Children.Add(_name);
        _number = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(_number);
        _phase = new TextBlock { FontSize = 15, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        stack.Children.Add(_phase);
        _secure = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _secure.Children.Add(new TextBlock { Text = "\uE72E", FontFamily = IconFont, FontSize = 11, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        _secure.Children.Add(new TextBlock { Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(_secure);

        // An incoming call asks before anything else.
        _incoming = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0),
        };
        // Decline and answer go through Act, whose target is the shown call, and Paint always
        // shows a ringing call first.
        var decline = Tile.Make(Loc.Current["call.decline"], Handset(135), 58, Red,
            (_, _) => Act(call => _session.Phone.Decline(call.Id)));
        decline.Root.Margin = new Thickness(0, 0, 30, 0);
        var answer = Tile.Make(Loc.Current["call.answer"], Handset(0), 58, Green,
            (_, _) => Act(call => _session.Phone.Answer(call.Id)));
        _incoming.Children.Add(decline.Root);
        _incoming.Children.Add(answer.Root);
        stack.Children.Add(_incoming);

        // Working calls: two rows of round controls, with the two-call extras below.
        _controls = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 34, 0, 0) };
        // Muting is a phone-wide flag, not tied to one call; the immediate Paint updates the tile
        // without waiting for Changed.
        _mute = Tile.Make(Loc.Current["call.mute"], Glyph("\uE720"), 44, Gray,
            (_, _) => { _session.Phone.SetMuted(!_session.Phone.Muted); Paint(); });
        // Only sets the flag; Paint then hides the controls and hang-up and shows the pad.
        var keypad = Tile.Make(Loc.Current["call.keypad"], DialGlyph(), 44, Gray,
            (_, _) => { _keypad = true; Paint(); });
        _hold = Tile.Make(Loc.Current["call.hold"], Glyph("\uE769"), 44, Gray, Hold_Click);
        _transferTile = Tile.Make(Loc.Current["call.transfer"], Glyph("\uE72A"), 44, Gray,
            (_, _) => ShowTransfer());
        _add = Tile.Make(Loc.Current["call.addCall"], Glyph("\uE710"), 44, Gray, Add_Click);
        var top = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        // Three 86-unit columns; the mute tile stays in column 0 by default and AudioItem places
        // the picker in column 2 itself.
        for (var i = 0; i < 3; i++)
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        Grid.SetColumn(keypad.Root, 1);
        top.Children.Add(_mute.Root);
        top.Children.Add(keypad.Root);
        top.Children.Add(AudioItem());
        _controls.Children.Add(top);

        var bottom = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        };
        for (var i = 0; i < 3; i++)
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        Grid.SetColumn(_transferTile.Root, 1);
        Grid.SetColumn(_add.Root, 2);
        // Hold sits in column 0 by default, beside transfer in 1 and add-call in 2.
        bottom.Children.Add(_hold.Root);
        bottom.Children.Add(_transferTile.Root);
        bottom.Children.Add(_add.Root);
        _controls.Children.Add(bottom);

        // The two-call row, shown by Paint only while at least two live calls are active.
        _pair = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 16, 0, 0),
        };
        _pair.Children.Add(Pill(Loc.Current["call.swap"], (_, _) => _session.Phone.Swap()));
        _pair.Children.Add(Pill(Loc.Current["call.merge"], (_, _) => _session.Phone.Merge()));
        // Split acts on the call Act chooses, and Paint shows the button only while the phone
        // reports a conference.
        _split = Pill(Loc.Current["call.split"], (_, _) => Act(call => _session.Phone.Split(call.Id)));
        _pair.Children.Add(_split);
        _controls.Children.Add(_pair);

        stack.Children.Add(_controls);

        // The complete-transfer bar; Paint shows it while a consult is recorded and another live
        // call exists, and enables it only once that call is active.
        _complete = new Button
        {
            Content = Loc.Current["call.completeTransfer"],
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Green),
            Padding = new Thickness(20, 9, 20, 9),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0),
            Cursor = Cursors.Hand,
            Template = RoundedTemplate(18),
            Visibility = Visibility.Collapsed,
        };
        _complete.Click += Complete_Click;
        stack.Children.Add(_complete);

        // The in-call keypad: tones reaching the call itself.
        _padPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 36, 0, 0) };
        // Each key takes 64 plus 5+5 margin, so 74 units; three fit in 228 (222) but four would
        // need 296, so the twelve keys wrap into four rows of three.
        _pad = new WrapPanel { Width = 228, HorizontalAlignment = HorizontalAlignment.Center };
        BuildPad();
        _padPanel.Children.Add(_pad);
        var back = new Button
        {
            Content = Loc.Current["call.hideKeypad"],
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Gray),
            Padding = new Thickness(18, 6, 18, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
            Cursor = Cursors.Hand,
            Template = RoundedTemplate(8),
        };
        // Leaving the pad only clears the flag; Paint brings the controls and hang-up back.
        back.Click += (_, _) => { _keypad = false; Paint(); };
        _padPanel.Children.Add(back);
        stack.Children.Add(_padPanel);

        var hangup = Tile.Make(Loc.Current["call.hangup"], Handset(135), 58, Red, Hangup_Click);
        _end = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        _end.Children.Add(hangup.Root);
        stack.Children.Add(_end);

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => Paint();

        // The transfer layer is added after the stack in the same cell, so when visible it draws
        // over the whole call view.
        var layers = new Grid();
        layers.Children.Add(stack);
        _transfer = new Grid { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Dark) };
        layers.Children.Add(_transfer);
        Content = layers;

        // The redraw is queued on the window's dispatcher rather than run inside the event
        // handler.
        _session.Phone.Changed += () =>
            Dispatcher.BeginInvoke(new Action(Paint));
        // Showing or hiding the window changes what the session's return control should offer, so
        // it is refreshed each time.
        IsVisibleChanged += (_, _) => _session.RefreshReturn();
        Paint();
    }

    public bool IsCallKey => IsActive;

    /// <summary>Brings the in-call window on top even while another window of the app
    /// is open — a new call should not hide behind the one you are browsing.</summary>
    public void BringToFront()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        // Topmost set here lasts only until the next Paint, which sets it back to whether the
        // shown call is ringing.
        Topmost = true;
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        try
        {
            // Windows limits which thread may take the foreground; joining input with the current
            // foreground window's thread lets the calls below succeed. Thread zero (no foreground
            // window) and our own thread are not joined.
            var rival = GetForegroundWindow();
            var rivalThread = rival == IntPtr.Zero ? 0 : GetWindowThreadProcessId(rival, out _);
            var mine = GetCurrentThreadId();
            var linked = rivalThread != 0 && rivalThread != mine && AttachThreadInput(mine, rivalThread, true);
            BringWindowToTop(handle);
            SetForegroundWindow(handle);
            // Undoes the join only if it was made, so the two threads' input is not left shared.
            if (linked)
                AttachThreadInput(mine, rivalThread, false);
        }
        catch { }
        // Native failures are swallowed above so this WPF activation still runs.
        Activate();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool BringWindowToTop(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is turned into hiding, keeping the window and its built controls for the next
        // call.
        e.Cancel = true;
        Hide();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Activation restarts the clock and repaints, so the shown time is current as soon as the
        // window gets focus.
        _clock.Start();
        Paint();
        _session.RefreshReturn();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        _session.RefreshReturn();
    }

    private void BuildPad()
    {
        // Each key string is captured by its own Click handler, so every button sends its own tone
        // to the call Act picks.
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" })
        {
            var button = new Button
            {
                Width = 64,
                Height = 38,
                Margin = new Thickness(5),
                Background = new SolidColorBrush(Gray),
                Foreground = Brushes.White,
                FontSize = 18,
                FontWeight = FontWeights.Medium,
                Content = key,
                Cursor = Cursors.Hand,
                Template = RoundedTemplate(7),
            };
            button.Click += (_, _) => Act(call => _session.Phone.Dtmf(call.Id, key));
            _pad.Children.Add(button);
        }
    }

    private void Paint()
    {
        // Live means any phase but ended; these calls drive the two-call row, add-call and the
        // consult checks below.
        var live = _session.Phone.Calls.Where(call => call.Phase != SipPhone.Ended).ToList();
        // A ringing call comes first; a finished call shows only while no other is left.
        var finished = _session.Phone.Calls.FirstOrDefault(call => call.Phase == SipPhone.Ended);
        // Choice order: a ringing call, then a live call not on hold, then any live call, then a
        // finished one. Example: A active and held, B active and not held, gives B; if C then
        // rings, C wins.
        var call = live.FirstOrDefault(item => item.Phase == SipPhone.Incoming)
            ?? live.FirstOrDefault(item => !item.Held)
            ?? live.FirstOrDefault() ?? finished;
        _current = call;

        // With no live call, transfer, consult and keypad state are reset; a finished call is
        // still shown with its end reason, and with nothing at all the window hides.
        if (call is null || live.Count == 0)
        {
            ResetViews();
            if (call is null)
            {
                Hide();
                return;
            }
        }
        else if (_transfer.Visibility == Visibility.Visible && _transferFor != call.Id)
        {
            _transfer.Visibility = Visibility.Collapsed;
        }

        var incoming = call.Phase == SipPhone.Incoming;
        var ended = call.Phase == SipPhone.Ended;
        // Stays on top only while ringing, which also clears the Topmost that BringToFront set
        // once the call is answered.
        if (Topmost != incoming)
            Topmost = incoming;
        if (incoming || ended)
            _keypad = false;

        // A blank name falls back to the formatted number; the number line then hides because it
        // would repeat the name.
        _name.Text = string.IsNullOrWhiteSpace(call.Name) ? PhoneFormat.Display(call.Number) : call.Name;
        _number.Text = PhoneFormat.Display(call.Number);
        _number.Visibility = string.IsNullOrWhiteSpace(_number.Text) || _number.Text == _name.Text
            ? Visibility.Collapsed : Visibility.Visible;
        _phase.Text = PhaseText(call);
        _secure.Visibility = call.Secure && !ended ? Visibility.Visible : Visibility.Collapsed;
        // The label is re-read from Loc on each Paint, so a language change shows on the next
        // redraw.
        if (_secure.Children[1] is TextBlock label)
            label.Text = Loc.Current["call.secure"];

        _incoming.Visibility = incoming ? Visibility.Visible : Visibility.Collapsed;
        _controls.Visibility = incoming || ended || _keypad ? Visibility.Collapsed : Visibility.Visible;
        _padPanel.Visibility = _keypad && !incoming && !ended ? Visibility.Visible : Visibility.Collapsed;
        _end.Visibility = incoming || ended || _keypad ? Visibility.Collapsed : Visibility.Visible;
        _pair.Visibility = live.Count(item => item.Phase == SipPhone.Active) >= 2
            ? Visibility.Visible : Visibility.Collapsed;
        _split.Visibility = _session.Phone.Conference ? Visibility.Visible : Visibility.Collapsed;

        // Drops the consult marker once the original call has left the live list.
        if (_consultFor is { } original
            && live.All(item => item.Id != original))
            _consultFor = null;
        // The first live call other than the recorded original; with no consult recorded this
        // stays null and the bar hides.
        var held = _consultFor is not { } consult ? null
            : live.FirstOrDefault(item => item.Id != consult);
        _complete.Visibility = held is not null && !incoming && !ended && !_keypad
            ? Visibility.Visible : Visibility.Collapsed;
        // Visible but greyed while the other call is still calling or ringing; it turns on once
        // that call is active.
        _complete.IsEnabled = held?.Phase == SipPhone.Active;

        var talking = call.Phase == SipPhone.Active;
        _mute.SetActive(_session.Phone.Muted);
        _hold.SetActive(call.Held);
        _hold.SetEnabled(talking);
        _transferTile.SetEnabled(talking);
        // A third call is not offered: add-call is enabled only below two live calls.
        _add.SetEnabled(live.Count < 2);

        if (!_clock.IsEnabled && talking)
            _clock.Start();
    }

    /// <summary>The call's state line: how it ended, on hold, the running time or
    /// its progress.</summary>
    private static string PhaseText(PhoneCall call)
    {
        // An ended call shows why it ended, with a plain ended text for any end kind not matched.
        if (call.Phase == SipPhone.Ended)
            return call.EndKind switch
            {
                PhoneCall.Insecure => Loc.Current["call.endReasons.insecure"],
                PhoneCall.Timeout => Loc.Current["call.endReasons.timeout"],
                PhoneCall.Failed => Loc.Current["call.endReasons.failed"],
                _ => Loc.Current["call.ended"],
            };
        if (call.Phase == SipPhone.Active && call.Held)
            return Loc.Current["call.onHold"];
        if (call.Phase == SipPhone.Active)
            return call.ConnectedAt is { } connected
                ? PhoneFormat.Duration((int)(DateTimeOffset.Now - connected).TotalSeconds)
                : Loc.Current["call.connecting"];
        // Any other phase value yields an empty line.
        return call.Phase switch
        {
            SipPhone.Incoming => Loc.Current["call.incoming"],
            SipPhone.Calling => Loc.Current["call.calling"],
            SipPhone.Ringing => Loc.Current["call.ringing"],
            SipPhone.Connecting => Loc.Current["call.connecting"],
            _ => "",
        };
    }

    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a consult is recorded; the other call is looked up again here
        // instead of reusing Paint's result.
        if (_consultFor is not { } original)
            return;
        var held = _session.Phone.Calls.FirstOrDefault(call =>
            call.Id != original && call.Phase != SipPhone.Ended);
        if (held is null)
            return;
        // Joins the original call to the other call, then clears the marker so the bar hides on
        // the Paint below.
        _session.Phone.CompleteTransfer(original, held.Id);
        _consultFor = null;
        Paint();
    }

    /// <summary>
    /// Clearing the sheet's children means the next ShowTransfer builds it fresh.
    /// </summary>
    private void ResetViews()
    {
        _keypad = false;
        _consultFor = null;
        _transfer.Visibility = Visibility.Collapsed;
        _transfer.Children.Clear();
    }

    private void Act(Action<PhoneCall> action)
    {
        // Falls back to the first unfinished call when nothing is shown or the shown call has
        // ended; with no unfinished call the action is skipped.
        var call = _current is not null && _current.Phase != SipPhone.Ended
            ? _current
            : _session.Phone.Calls.FirstOrDefault(item => item.Phase != SipPhone.Ended);
        if (call is not null)
            action(call);
    }

    private void Hold_Click(object sender, RoutedEventArgs e)
    {
        // Clicks within 700 ms of the last accepted one are ignored; clicks at 0, 500 and 800 ms
        // act at 0 and 800 only.
        if (DateTime.UtcNow - _holdAt < TimeSpan.FromMilliseconds(700))
            return;
        _holdAt = DateTime.UtcNow;
        // Toggles: a held call is resumed, any other is put on hold.
        Act(call => _session.Phone.Hold(call.Id, !call.Held));
        Paint();
    }

    private void Hangup_Click(object sender, RoutedEventArgs e)
    {
        // In a conference every unfinished call is hung up; ToList takes a snapshot first so the
        // loop does not walk a collection the hang-ups change.
        if (_session.Phone.Conference)
            foreach (var call in _session.Phone.Calls.Where(call => call.Phase != SipPhone.Ended).ToList())
                _session.Phone.Hangup(call.Id);
        else
            Act(call => _session.Phone.Hangup(call.Id));
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Sends the user to the main window's keypad section to dial a second call while this one
        // stays up.
        _keypad = false;
        _session.Select(AppSection.Keypad);
        if (Application.Current.MainWindow is { } window)
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }
        _session.RefreshReturn();
    }

    /// <summary>The audio device picker in the top control row: send or receive
    /// audio on another device.</summary>
    private UIElement AudioItem()
    {
        // A text-style button rather than a round tile, placed in column 2 of the top grid.
        var picker = new Button
        {
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 0, 0),
            Template = RoundedTemplate(6),
            Padding = new Thickness(6, 3, 6, 3),
        };
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(new TextBlock { Text = "\uE767", FontFamily = IconFont, FontSize = 11, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        face.Children.Add(new TextBlock { Text = Loc.Current["call.audio"], FontSize = 11, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        face.Children.Add(new TextBlock { Text = "\uE70D", FontFamily = IconFont, FontSize = 8, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 1, 0, 0) });
        picker.Content = face;
        picker.Click += Audio_Click;
        Grid.SetColumn(picker, 2);
        return picker;
    }

    private void Audio_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes the device list before building the menu, so it reflects devices present at
        // click time.
        _session.RefreshAudioDevices();
        var menu = new ContextMenu();
        // Output devices come first and input devices follow the separator; each item sets only
        // the render or only the capture device.
        foreach (var device in _session.Phone.Devices.Where(device => device.Output))
        {
            var item = new MenuItem { Header = device.Name };
            item.Click += (_, _) => _session.UseAudioDevice(render: device.Name);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        foreach (var device in _session.Phone.Devices.Where(device => device.Input))
        {
            var item = new MenuItem { Header = device.Name };
            item.Click += (_, _) => _session.UseAudioDevice(capture: device.Name);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ShowTransfer()
    {
        // The sheet is rebuilt on every open, so no text or buttons carry over from a previous
        // one.
        _transfer.Children.Clear();
        // A translucent black backdrop (alpha 176 of 255) dims the call view behind the sheet.
        _transfer.Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0));
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Current["call.transferTitle"],
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 14),
        });
        var box = new TextBox
        {
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            MaxLength = DialRules.MaxLength,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 6, 8, 6),
        };
        var placeholder = new TextBlock
        {
            Text = Loc.Current["call.transferTarget"],
            Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 147)),
            FontSize = 14,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        var frame = new Border
        {
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(74, 79, 88)),
            Background = new SolidColorBrush(Color.FromRgb(31, 35, 41)),
        };
        var field = new Grid();
        field.Children.Add(box);
        field.Children.Add(placeholder);
        frame.Child = field;
        panel.Children.Add(frame);

        box.GotKeyboardFocus += (_, _) => frame.BorderBrush = new SolidColorBrush(FieldFocus);
        box.LostKeyboardFocus += (_, _) => frame.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 79, 88));

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Current["call.transferHint"],
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(168, 172, 180)),
            Margin = new Thickness(0, 14, 0, 0),
        });

        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var blind = SheetButton(Loc.Current["call.transferBlind"], Gray);
        var first = SheetButton(Loc.Current["call.consultFirst"], Gray);
        // Both transfer choices start disabled and stay so until the field holds non-blank text.
        blind.IsEnabled = first.IsEnabled = false;
        actions.Children.Add(blind);
        actions.Children.Add(first);

        // Blind transfer: targets the call the sheet was opened for, or else the first unfinished
        // call, sends the number through DialRules.Rewrite and closes the sheet.
        void Commit()
        {
            var number = box.Text.Trim();
            if (number.Length == 0)
                return;
            if ((_session.Phone.Calls.FirstOrDefault(call => call.Id == _transferFor && call.Phase != SipPhone.Ended)
                ?? _session.Phone.Calls.FirstOrDefault(call => call.Phase != SipPhone.Ended)) is not { } call)
                return;
            _session.Phone.Transfer(call.Id, DialRules.Rewrite(number));
            _transfer.Visibility = Visibility.Collapsed;
        }

        box.TextChanged += (_, _) =>
        {
            var filled = box.Text.Trim().Length > 0;
            // The placeholder keys on raw length, the buttons on trimmed length: typing only
            // spaces hides the placeholder but keeps both buttons disabled.
            placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            blind.IsEnabled = first.IsEnabled = filled;
        };
        box.KeyDown += (_, e) =>
        {
            // Enter commits a blind transfer and Escape closes the sheet; both are marked handled
            // so no other handler sees the key.
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _transfer.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
        };
        blind.Click += (_, _) => Commit();
        // Consult first: records the call, puts it on hold and dials the target; Paint then shows
        // the complete bar once the new call is live.
        first.Click += (_, _) =>
        {
            var number = box.Text.Trim();
            if (number.Length == 0)
                return;
            if ((_session.Phone.Calls.FirstOrDefault(call => call.Id == _transferFor && call.Phase != SipPhone.Ended)
                ?? _session.Phone.Calls.FirstOrDefault(call => call.Phase != SipPhone.Ended)) is not { } call)
                return;
            _consultFor = call.Id;
            _session.Phone.Hold(call.Id, true);
            _session.Dial(number);
            _transfer.Visibility = Visibility.Collapsed;
        };
        // A join button is added only if, when the sheet is built, a consult is recorded and
        // another unfinished call exists.
        if (_consultFor is { } original
            && _session.Phone.Calls.Any(call => call.Id != original && call.Phase != SipPhone.Ended))
        {
            var join = SheetButton(Loc.Current["call.completeTransfer"], Gray);
            join.Click += (_, _) =>
            {
                if (_session.Phone.Calls.FirstOrDefault(call =>
                        call.Id != original && call.Phase != SipPhone.Ended) is { } held)
                    _session.Phone.CompleteTransfer(original, held.Id);
                _transfer.Visibility = Visibility.Collapsed;
            };
            actions.Children.Add(join);
        }
        panel.Children.Add(actions);

        var cancel = SheetButton(Loc.Current["common.cancel"], Color.FromRgb(88, 91, 99));
        cancel.Margin = new Thickness(0, 14, 0, 0);
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Click += (_, _) => _transfer.Visibility = Visibility.Collapsed;
        panel.Children.Add(cancel);

        var sheet = new Border
        {
            Background = new SolidColorBrush(SheetColor),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20),
            Margin = new Thickness(12),
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Opacity = 0.5,
            },
        };
        _transfer.Children.Add(sheet);
        // Ties the sheet to the call shown now, or -1 when none; Paint closes the sheet when the
        // shown call changes.
        _transferFor = _current?.Id ?? -1;
        _transfer.Visibility = Visibility.Visible;
        // Focus the field once the sheet has been shown.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            new Func<bool>(() => box.Focus()));
    }

    /// <summary>
    /// Flat rounded button shared by the sheet's actions; its right margin spaces buttons inside
    /// the wrap panel.
    /// </summary>
    private static Button SheetButton(string text, Color color)
    {
        return new Button
        {
            Content = text,
            FontSize = 13,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(color),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            Template = RoundedTemplate(6),
        };
    }

    // ---- Glyphs --------------------------------------------------------

    /// <summary>A glyph with a way to tint it.</summary>
    private sealed record IconArt(UIElement Element, Action<Brush> Tint);

    /// <summary>A solid icon glyph.</summary>
    private static IconArt Glyph(string glyph, double size = 18)
    {
        // The Tint closure recolours the text, so callers can recolour the glyph without knowing
        // its element type.
        var text = new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return new IconArt(text, brush => text.Foreground = brush);
    }

    /// <summary>The handset glyph, upright for the answer mark and turned for
    /// decline and hang-up.</summary>
    private static IconArt Handset(double rotate)
    {
        // Rotation in degrees about the glyph's centre; 0 for answer, 135 for decline and hang-up.
        var text = new TextBlock
        {
            Text = "\uE717",
            FontFamily = IconFont,
            FontSize = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(rotate),
        };
        return new IconArt(text, brush => text.Foreground = brush);
    }

    /// <summary>The keypad glyph: a 3x3 grid of dots.</summary>
    private static IconArt DialGlyph()
    {
        // The dots are kept in a list so Tint can refill all nine; a UniformGrid spaces them
        // evenly in 18x18.
        var grid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Rows = 3,
            Columns = 3,
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var dots = new List<Ellipse>();
        for (var i = 0; i < 9; i++)
        {
            var dot = new Ellipse
            {
                Width = 4,
                Height = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            dots.Add(dot);
            grid.Children.Add(dot);
        }
        return new IconArt(grid, brush => dots.ForEach(dot => dot.Fill = brush));
    }

    private static Button Pill(string text, RoutedEventHandler click)
    {
        var pill = new Button
        {
            Content = text,
            FontSize = 13,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Gray),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(4, 0, 4, 0),
            Cursor = Cursors.Hand,
            Template = RoundedTemplate(14),
        };
        pill.Click += click;
        return pill;
    }

    private static ControlTemplate RoundedTemplate(double radius)
    {
        // A $$ raw string: single braces in TemplateBinding stay literal while {{radius}} is
        // filled in. Pressed dims the face to 0.65 opacity and disabled to 0.4.
        return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            $$"""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                             TargetType="Button">
              <Border x:Name="Face" Background="{TemplateBinding Background}" CornerRadius="{{radius}}" Padding="{TemplateBinding Padding}">
                <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" />
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsPressed" Value="True"><Setter TargetName="Face" Property="Opacity" Value="0.65" /></Trigger>
                <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Face" Property="Opacity" Value="0.4" /></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);
    }

    private static ControlTemplate RoundTemplate()
    {
        // The ellipse fills the button, so a square button like a tile draws as a circle; the same
        // opacity triggers mark pressed and disabled.
        return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            """
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                             TargetType="Button">
              <Grid x:Name="Face">
                <Ellipse Fill="{TemplateBinding Background}" />
                <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" />
              </Grid>
              <ControlTemplate.Triggers>
                <Trigger Property="IsPressed" Value="True"><Setter TargetName="Face" Property="Opacity" Value="0.65" /></Trigger>
                <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Face" Property="Opacity" Value="0.4" /></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);
    }

    /// <summary>A round button in its own colour, with its glyph inside and its
    /// caption beneath.</summary>
    private sealed class Tile
    {
        private readonly Button _circle;
        private readonly IconArt _icon;
        private readonly Color _color;
        /// <summary>
        /// Starts false, matching the tile's own colour set in Make.
        /// </summary>
        private bool _active;

        private Tile(Button circle, IconArt icon, Color color, StackPanel root)
        {
            _circle = circle;
            _icon = icon;
            _color = color;
            Root = root;
        }

        public StackPanel Root { get; }

        public static Tile Make(string label, IconArt icon, double size, Color color,
            RoutedEventHandler click)
        {
            // Glyphs start white on the tile's colour; SetActive swaps this later.
            icon.Tint(Brushes.White);
            var circle = new Button
            {
                Width = size,
                Height = size,
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Content = icon.Element,
                Template = RoundTemplate(),
                Focusable = false,
            };
            circle.Click += click;
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
            };
            stack.Children.Add(circle);
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            });
            return new Tile(circle, icon, color, stack);
        }

        /// <summary>Inverts to a white circle with a dark mark while on (Muted /
        /// On Hold), back to its own colour otherwise.</summary>
        public void SetActive(bool active)
        {
            // Skips when the state is unchanged, so repeated Paints do not replace the brushes.
            if (active == _active)
                return;
            _active = active;
            _circle.Background = new SolidColorBrush(active ? Colors.White : _color);
            _icon.Tint(active ? new SolidColorBrush(Dark) : Brushes.White);
        }

        public void SetEnabled(bool enabled)
        {
            _circle.IsEnabled = enabled;
        }
    }

    /// <summary>The softphone's own name.</summary>
    internal static string ProductTitle()
    {
        // The fixed window title, also used for Title in the constructor.
        return "BrameNex";
    }
}
