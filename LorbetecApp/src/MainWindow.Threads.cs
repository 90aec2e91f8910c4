using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Lorbetec.App.Services;
using Lorbetec.Core;
using Lorbetec.Core.Api;
using Lorbetec.Core.Phone;

namespace Lorbetec.App;

public sealed partial class MainWindow
{
    /// <summary>The conversation lists the shell keeps: Messages (SMS) and Chat, each shown only
    /// when the account has it.</summary>
    private static readonly AppSection[] ThreadSections = [AppSection.Messages, AppSection.Chat];

    private bool Enabled(AppSection section) => section switch
    {
        AppSection.Messages => _session.Profile?.SmsEnabled == true,
        AppSection.Chat => _session.Profile?.ChatEnabled == true,
        _ => true,
    };

    private void ShowTabs()
    {
        foreach (var tab in _bar.Children.OfType<Button>())
            tab.Visibility = Enabled((AppSection)tab.Tag) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Reloads the thread lists of the sections the account has, even while another
    /// section is shown, so a new message is noticed, and the list of the section shown.</summary>
    private async Task RefreshLists()
    {
        ShowTabs();
        if (Screen != AppScreen.Shell)
            return;
        foreach (var section in ThreadSections.Where(Enabled).Append(Section).Distinct())
        {
            if (!_places.TryGetValue(section, out var place))
                _places[section] = place = Place(section);
            if (place is IRefreshable list)
                await list.RefreshAsync();
        }
    }

    /// <summary>Opens, or starts, the SMS conversation with a number, as a contact's "text" does.</summary>
    public async Task TextTo(string number)
    {
        _session.Select(AppSection.Messages);
        if (_places.GetValueOrDefault(AppSection.Messages) is SmsPane pane)
            await pane.OpenNumberAsync(number);
    }

    /// <summary>The name when there is one, else the number as it is shown.</summary>
    private static string Caller(string? name, string number) => string.IsNullOrWhiteSpace(name) ? PhoneFormat.Display(number) : name;

    /// <summary>A server time in the app's language, or nothing when it can't be read.</summary>
    private static string When(DateTimeOffset? instant) =>
        instant is { } at ? TorontoTime.Display(at, Loc.Current.Language, DateTimeOffset.Now) : "";

    private static DateTimeOffset? Instant(string? raw)
    {
        try { return string.IsNullOrWhiteSpace(raw) ? null : TorontoTime.Parse(raw); }
        catch (FormatException) { return null; }
    }

    private static TextBlock Small(string text) =>
        new() { Text = text, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.75 };

    /// <summary>A section whose list comes from the server.</summary>
    private interface IRefreshable
    {
        Task RefreshAsync();
    }

    /// <summary>A list of threads beside the open thread's bubbles and a composer. Each kind says
    /// where its threads and bubbles come from and how a message goes out.</summary>
    private abstract class ThreadsPane<TThread> : Grid, IRefreshable
    {
        private readonly StackPanel _threads = new();
        private readonly StackPanel _bubbles = new() { Margin = new Thickness(12) };
        private readonly ScrollViewer _scroll;
        private readonly TextBlock _title = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 12, 12, 4) };
        private readonly TextBox _box = new() { VerticalContentAlignment = VerticalAlignment.Center };
        private readonly Button _attached;
        private readonly TextBlock _error = Error();
        private readonly DockPanel _thread = new() { Visibility = Visibility.Collapsed };
        private readonly List<string> _files = [];
        private Dictionary<string, int>? _unread;

        protected ThreadsPane(Session session, AppSection section, string cacheName)
        {
            Session = session;
            Section = section;
            CacheName = cacheName;
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            ColumnDefinitions.Add(new ColumnDefinition());

            var list = new DockPanel();
            Header.Children.Add(Heading(Loc.Current[SectionKey(section)]));
            DockPanel.SetDock(Header, Dock.Top);
            list.Children.Add(Header);
            list.Children.Add(new ScrollViewer { Content = _threads, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Children.Add(list);

            var composer = new DockPanel { Margin = new Thickness(12, 4, 12, 12) };
            var send = Primary(Loc.Current["messages.send"], SendComposedAsync);
            send.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(send, Dock.Right);
            composer.Children.Add(send);
            var attach = Flat(Ui.Glyph("\uE723", 16, "Fg"), new Thickness(8, 0, 8, 0), Attach);
            DockPanel.SetDock(attach, Dock.Left);
            composer.Children.Add(attach);
            composer.Children.Add(_box);
            _attached = Link("", () => { _files.Clear(); ShowFiles(); });
            _attached.Margin = new Thickness(12, 0, 12, 0);
            _attached.HorizontalAlignment = HorizontalAlignment.Left;
            _error.Margin = new Thickness(12, 0, 12, 0);
            foreach (var (part, dock) in new (FrameworkElement, Dock)[] { (_title, Dock.Top), (composer, Dock.Bottom), (_attached, Dock.Bottom), (_error, Dock.Bottom) })
            {
                DockPanel.SetDock(part, dock);
                _thread.Children.Add(part);
            }
            _scroll = new ScrollViewer { Content = _bubbles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _thread.Children.Add(_scroll);
            SetColumn(_thread, 1);
            Children.Add(_thread);
            ShowFiles();
        }

        protected Session Session { get; }
        protected AppSection Section { get; }
        private string CacheName { get; }
        protected StackPanel Header { get; } = new() { Margin = new Thickness(12) };
        protected ThreadRow? Open { get; private set; }
        protected List<ThreadRow> Rows { get; private set; } = [];

        /// <summary>True while the list shows a search's results, which a refresh leaves in place.</summary>
        protected virtual bool Searching => false;

        /// <summary>How many files one message may carry.</summary>
        protected abstract int MaxFiles { get; }
        protected abstract Task<List<TThread>> FetchAsync();
        protected abstract ThreadRow Row(TThread thread);
        protected abstract Task<List<BubbleRow>> BubblesAsync(ThreadRow thread);
        protected abstract Task MarkReadAsync(ThreadRow thread);
        /// <summary>Sends a message; returns the strings key of why it could not go, or null.</summary>
        protected abstract Task<string?> SendAsync(ThreadRow thread, string text, IReadOnlyList<string> files);

        /// <summary>Loads the threads, or the last good list when the server can't be reached, and
        /// raises a notification for a thread whose unread count grew while the app is behind.</summary>
        public async Task RefreshAsync()
        {
            List<TThread> threads;
            try
            {
                threads = await FetchAsync();
                JsonCache.Save(CacheName, threads);
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write(CacheName, failure);
                threads = JsonCache.Load<List<TThread>>(CacheName) ?? [];
            }
            Rows = threads.Select(Row).ToList();
            if (!Searching)
                ShowThreads(Rows, row => _ = OpenAsync(row));

            var before = _unread;
            _unread = Rows.ToDictionary(row => row.Id, row => row.Unread);
            if (before is null || !Session.Settings.Notifications || Application.Current.Windows.OfType<Window>().Any(window => window.IsActive))
                return;
            foreach (var row in Rows.Where(row => row.Unread > before.GetValueOrDefault(row.Id)))
            {
                Toasts.Show(row.Title, row.Preview, () => Dispatcher.BeginInvoke(() =>
                {
                    // The toast is clicked from the notification's own thread, and brings the app back.
                    Session.Select(Section);
                    if (Window.GetWindow(this) is { } window)
                    {
                        window.Show();
                        window.WindowState = WindowState.Normal;
                        window.Activate();
                    }
                    _ = OpenAsync(row);
                }));
            }
        }

        /// <summary>Shows rows in the list; a click on one hands it on.</summary>
        protected void ShowThreads(IEnumerable<ThreadRow> rows, Action<ThreadRow> click)
        {
            _threads.Children.Clear();
            foreach (var row in rows)
            {
                var face = new DockPanel();
                var avatar = Ui.Avatar(row.Initials);
                avatar.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(avatar, Dock.Left);
                face.Children.Add(avatar);
                if (row.ShowUnread)
                {
                    var badge = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = row.Unread.ToString(CultureInfo.CurrentCulture), Foreground = System.Windows.Media.Brushes.White, FontSize = 11 } };
                    badge.SetResourceReference(Border.BackgroundProperty, "Accent");
                    DockPanel.SetDock(badge, Dock.Right);
                    face.Children.Add(badge);
                }
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = row.Title, FontWeight = row.ShowUnread ? FontWeights.Bold : FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                text.Children.Add(Small($"{row.When}  {row.Preview}"));
                face.Children.Add(text);
                var button = Flat(face, new Thickness(12, 6, 12, 6), () => click(row));
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                _threads.Children.Add(button);
            }
        }

        /// <summary>Shows a thread and marks it read.</summary>
        protected async Task OpenAsync(ThreadRow row)
        {
            Open = row;
            _title.Text = row.Title;
            _thread.Visibility = Visibility.Visible;
            if (!await ReloadAsync(row) || row.Unread == 0)
                return;
            try
            {
                await MarkReadAsync(row);
                await RefreshAsync();
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write(CacheName, failure);
            }
        }

        /// <summary>Shows the thread's bubbles again, newest at the bottom; false when they could
        /// not be loaded.</summary>
        private async Task<bool> ReloadAsync(ThreadRow thread)
        {
            _error.Text = "";
            List<BubbleRow> rows;
            try
            {
                rows = await BubblesAsync(thread);
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write(CacheName, failure);
                _error.Text = Loc.Current["common.error"];
                return false;
            }
            _bubbles.Children.Clear();
            foreach (var row in rows)
                _bubbles.Children.Add(Bubble(row));
            _scroll.ScrollToEnd();
            return true;
        }

        private FrameworkElement Bubble(BubbleRow row)
        {
            if (!row.Plain)
            {
                var note = Small(row.Text);
                note.HorizontalAlignment = HorizontalAlignment.Center;
                note.Margin = new Thickness(0, 8, 0, 4);
                if (row.NewMarker)
                    note.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                return note;
            }
            var content = new StackPanel();
            if (row.ShowSender)
                content.Children.Add(new TextBlock { Text = row.Sender, FontSize = 11, FontWeight = FontWeights.SemiBold });
            foreach (var media in row.Media)
                content.Children.Add(Media(media));
            if (row.HasText)
                content.Children.Add(new TextBlock { Text = row.Text, TextWrapping = TextWrapping.Wrap });
            var foot = Small(row.HasStatus ? $"{row.When}  {row.Status}" : row.When);
            if (row.Failed)
                foot.SetResourceReference(TextBlock.ForegroundProperty, "Hangup");
            content.Children.Add(foot);
            if (row.CanCancel)
                content.Children.Add(Link(row.CancelText, () => _ = CancelAsync(row.ScheduleId)));
            var bubble = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(row.Outgoing ? 48 : 0, 3, row.Outgoing ? 0 : 48, 3),
                HorizontalAlignment = row.Outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Opacity = row.Scheduled ? 0.6 : 1,
            };
            bubble.SetResourceReference(Border.BackgroundProperty, row.Outgoing ? "Accent" : "Field");
            if (row.Outgoing)
            {
                content.Resources[typeof(TextBlock)] = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White) } };
                // Links are drawn in the accent colour, which the bubble's own background would hide.
                foreach (var link in content.Children.OfType<Button>())
                    link.Foreground = System.Windows.Media.Brushes.White;
            }
            return bubble;
        }

        /// <summary>A picture shown in the bubble once loaded; another file opens on a click; a file
        /// the server no longer keeps says so.</summary>
        private static FrameworkElement Media(MediaView media)
        {
            if (media.Gone)
                return new TextBlock { Text = Loc.Current["chat.fileGone"], FontStyle = FontStyles.Italic };
            if (!media.IsImage)
                return Link(media.Name, () => _ = MediaFetcher.OpenAsync(media));
            var image = new Image { MaxWidth = 240, MaxHeight = 240, Cursor = Cursors.Hand, Margin = new Thickness(0, 2, 0, 2) };
            image.SetBinding(Image.SourceProperty, new Binding(nameof(MediaView.Image)) { Source = media });
            image.MouseLeftButtonUp += (_, _) => _ = MediaFetcher.OpenAsync(media);
            _ = MediaFetcher.LoadAsync(media);
            return image;
        }

        private async Task CancelAsync(string scheduleId)
        {
            try
            {
                await Session.Api.CancelScheduledAsync(scheduleId);
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write(CacheName, failure);
                _error.Text = Loc.Current["common.error"];
                return;
            }
            if (Open is { } row)
                await ReloadAsync(row);
        }

        private void Attach()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = MaxFiles > 1 };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            _files.Clear();
            _files.AddRange(dialog.FileNames);
            ShowFiles();
        }

        private void ShowFiles()
        {
            _attached.Content = string.Join(", ", _files.Select(Path.GetFileName)) + "  \u2715";
            _attached.Visibility = _files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>An empty message with nothing attached is not sent.</summary>
        private async Task SendComposedAsync()
        {
            var text = _box.Text.Trim();
            if (Open is not { } row || (text.Length == 0 && _files.Count == 0))
                return;
            _error.Text = "";
            string? errorKey;
            try
            {
                errorKey = await SendAsync(row, text, _files);
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write(CacheName, failure);
                errorKey = "common.error";
            }
            if (errorKey is not null)
            {
                _error.Text = Loc.Current[errorKey];
                return;
            }
            _box.Clear();
            _files.Clear();
            ShowFiles();
            await ReloadAsync(row);
            await RefreshAsync();
        }

        protected void LimitText(int length) => _box.MaxLength = length;

        /// <summary>A day divider before the first bubble of each local day.</summary>
        protected static void AddDay(List<BubbleRow> rows, DateTimeOffset? instant)
        {
            if (instant?.ToLocalTime().Date is not { } day || rows.LastOrDefault(row => row.Separator)?.Text == Day(day))
                return;
            rows.Add(new BubbleRow { Separator = true, Text = Day(day) });
        }

        private static string Day(DateTime day) => day.ToString("D", CultureInfo.GetCultureInfo(Loc.Current.Language));
    }

    /// <summary>Messages: SMS conversations by number, with their pending scheduled texts.</summary>
    private sealed class SmsPane : ThreadsPane<Conversation>
    {
        public SmsPane(Session session) : base(session, AppSection.Messages, "conversations") => LimitText(MediaRules.SmsBodyMax);

        protected override int MaxFiles => 1;

        protected override Task<List<Conversation>> FetchAsync() => Session.Api.ConversationsAsync();

        protected override ThreadRow Row(Conversation conversation) => new()
        {
            Id = conversation.Contact,
            Title = Caller(conversation.ContactName, conversation.Contact),
            Preview = conversation.LastMessage ?? "",
            When = When(Instant(conversation.LastMessageDate)),
            Unread = conversation.UnreadCount,
            Sms = true,
        };

        /// <summary>The conversation with a number, or a new one when there is none yet.</summary>
        public async Task OpenNumberAsync(string number)
        {
            if (Rows.Count == 0)
                await RefreshAsync();
            await OpenAsync(Rows.FirstOrDefault(row => ScheduledMatch.SameRecipient(row.Id, number))
                ?? new ThreadRow { Id = number, Title = PhoneFormat.Display(number), Sms = true });
        }

        protected override async Task<List<BubbleRow>> BubblesAsync(ThreadRow thread)
        {
            var page = await Session.Api.SmsMessagesAsync(thread.Id, ProductInfo.PageSize, null);
            var jobs = await Session.Api.ScheduledAsync("pending", ProductInfo.PageSize, null);
            var rows = new List<BubbleRow>();
            var marked = false;
            // The server pages newest first; the thread reads oldest first.
            foreach (var message in Enumerable.Reverse(page.Messages))
            {
                var at = Instant(message.Date);
                AddDay(rows, at);
                var outgoing = message.Type == 2;
                if (!outgoing && !message.Read && !marked)
                {
                    marked = true;
                    rows.Add(new BubbleRow { NewMarker = true, Text = Loc.Current["messages.new"] });
                }
                rows.Add(new BubbleRow
                {
                    Text = message.Message ?? "",
                    When = When(at),
                    Outgoing = outgoing,
                    Status = !outgoing ? "" : message.Status switch
                    {
                        "sent" => Loc.Current["messages.sent"],
                        "delivered" => Loc.Current["messages.delivered"],
                        "failed" => Loc.Current["messages.failed"],
                        _ => "",
                    },
                    Failed = message.Status == "failed",
                    Media = message.MediaUrl is { Length: > 0 } url ? [SmsMedia(url)] : [],
                });
            }
            foreach (var job in jobs.Where(job => ScheduledMatch.SameRecipient(thread.Id, job.Contact)))
                rows.Add(new BubbleRow { Text = job.Message, When = When(Instant(job.SendAt)), Outgoing = true, Scheduled = true, ScheduleId = job.Id });
            return rows;
        }

        private static MediaView SmsMedia(string url)
        {
            var name = Uri.UnescapeDataString(Path.GetFileName(url.Split('?')[0]));
            return new MediaView { Url = url, Name = name, IsImage = MediaRules.IsChatImage(name) };
        }

        protected override Task MarkReadAsync(ThreadRow thread) => Session.Api.MarkSmsReadAsync(thread.Id);

        protected override async Task<string?> SendAsync(ThreadRow thread, string text, IReadOnlyList<string> files)
        {
            UploadPart? media = null;
            if (files.Count > 0)
            {
                media = MediaFiles.PrepareSms(files[0], out var errorKey);
                if (errorKey is not null)
                    return errorKey;
            }
            try
            {
                await Session.Api.SendSmsAsync(thread.Id, text, media);
                return null;
            }
            finally
            {
                media?.Content.Dispose();
            }
        }
    }

    /// <summary>Chat: the workspace's direct and group threads, and a peer search that starts a
    /// direct one.</summary>
    private sealed class ChatPane : ThreadsPane<ChatThread>
    {
        private readonly SearchField _search = new() { Placeholder = Loc.Current["chat.newDirect"] };

        public ChatPane(Session session) : base(session, AppSection.Chat, "threads")
        {
            _search.TextChanged += async (_, _) => await SearchAsync();
            Header.Children.Add(_search);
        }

        protected override bool Searching => MediaRules.NormalizePeerQuery(_search.Text).Length > 0;

        protected override int MaxFiles => MediaRules.ChatFileCount;

        protected override async Task<List<ChatThread>> FetchAsync() => (await Session.Api.ThreadsAsync()).Threads;

        protected override ThreadRow Row(ChatThread thread) => new()
        {
            Id = thread.Id,
            Title = thread.Title ?? thread.Peer?.Name ?? "",
            Preview = thread.LastMessage ?? "",
            When = When(Instant(thread.LastMessageAt)),
            Unread = thread.UnreadCount,
            IsGroup = thread.IsGroup,
        };

        /// <summary>While the search holds a name or extension, the list shows the peers it finds;
        /// a click opens the direct thread with one.</summary>
        private async Task SearchAsync()
        {
            var query = MediaRules.NormalizePeerQuery(_search.Text);
            if (query.Length == 0)
            {
                ShowThreads(Rows, row => _ = OpenAsync(row));
                return;
            }
            List<ChatPeer> peers;
            try
            {
                peers = (await Session.Api.PeersAsync(query, ProductInfo.PageSize, 0)).Peers;
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write("peers", failure);
                return;
            }
            // A reply to an older query is dropped once the search has moved on.
            if (query != MediaRules.NormalizePeerQuery(_search.Text))
                return;
            ShowThreads(peers.Select(peer => new ThreadRow { Id = peer.Id, Title = peer.Name, Preview = peer.Extension ?? "" }), async row =>
            {
                try
                {
                    var thread = await Session.Api.OpenDirectAsync(row.Id);
                    _search.Clear();
                    await RefreshAsync();
                    await OpenAsync(Row(thread));
                }
                catch (Exception failure)
                {
                    DiagnosticLog.Write("peers", failure);
                }
            });
        }

        protected override async Task<List<BubbleRow>> BubblesAsync(ThreadRow thread)
        {
            var page = await Session.Api.ChatMessagesAsync(thread.Id, ProductInfo.PageSize, null);
            var rows = new List<BubbleRow>();
            // The server pages newest first; the thread reads oldest first.
            foreach (var message in Enumerable.Reverse(page.Messages))
            {
                var at = Instant(message.CreatedAt);
                AddDay(rows, at);
                rows.Add(new BubbleRow
                {
                    Text = message.Body ?? "",
                    When = When(at),
                    Sender = thread.IsGroup && !message.Mine ? message.SenderName ?? "" : "",
                    Outgoing = message.Mine,
                    System = message.Kind == "system",
                    Media = message.Attachments.Select(file => new MediaView
                    {
                        Url = file.Url,
                        Name = file.Name,
                        IsImage = file.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? MediaRules.IsChatImage(file.Name),
                        Gone = file.Expired,
                    }).ToList(),
                });
            }
            return rows;
        }

        protected override Task MarkReadAsync(ThreadRow thread) => Session.Api.MarkChatReadAsync(thread.Id);

        protected override async Task<string?> SendAsync(ThreadRow thread, string text, IReadOnlyList<string> files)
        {
            var parts = MediaFiles.PrepareChat(files, out var errorKey);
            if (errorKey is not null)
                return errorKey;
            try
            {
                await Session.Api.SendChatAsync(thread.Id, text.Length > 0 ? text : null, parts.Length > 0 ? parts : null);
                return null;
            }
            finally
            {
                foreach (var part in parts)
                    part.Content.Dispose();
            }
        }
    }
}
