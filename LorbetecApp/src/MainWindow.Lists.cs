using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Lorbetec.App.Services;
using Lorbetec.Core;
using Lorbetec.Core.Api;
using Lorbetec.Core.Phone;

namespace Lorbetec.App;

public sealed partial class MainWindow
{
    /// <summary>What the Stations list keeps: the stations and their states from the server.</summary>
    private sealed record StationsData(List<ExtensionRow> Extensions, Dictionary<string, string> States);

    /// <summary>What the Recents list keeps: the calls and the voicemails.</summary>
    private sealed record RecentsData(List<CallHistoryItem> Calls, List<Voicemail> Voicemails);

    /// <summary>A section's list from the server under its heading and, where it has one, a search.
    /// Each good load is kept as the last good snapshot and shown from it when the server can't be
    /// reached.</summary>
    private abstract class ListPane<TData> : DockPanel, IRefreshable where TData : class
    {
        private readonly string _cacheName;
        private readonly SearchField? _search;

        protected ListPane(Session session, AppSection section, string cacheName, bool search)
        {
            Session = session;
            _cacheName = cacheName;
            var header = new StackPanel { Margin = new Thickness(32, 24, 32, 8) };
            header.Children.Add(Heading(Loc.Current[SectionKey(section)]));
            if (search)
            {
                _search = new SearchField { Placeholder = Loc.Current["list.search"] };
                _search.TextChanged += (_, _) => Redraw();
                header.Children.Add(_search);
            }
            SetDock(header, Dock.Top);
            Children.Add(header);
            Children.Add(new ScrollViewer { Content = Rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }

        protected Session Session { get; }
        protected TData? Data { get; private set; }
        private StackPanel Rows { get; } = new() { Margin = new Thickness(32, 0, 32, 16) };

        protected abstract Task<TData> FetchAsync();

        /// <summary>Adds the rows of the list.</summary>
        protected abstract void Show(TData data);

        public async Task RefreshAsync()
        {
            try
            {
                Data = await FetchAsync();
                JsonCache.Save(_cacheName, Data);
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write(_cacheName, failure);
                Data = JsonCache.Load<TData>(_cacheName) ?? Data;
            }
            Redraw();
        }

        protected void Redraw()
        {
            Rows.Children.Clear();
            if (Data is not null)
                Show(Data);
        }

        /// <summary>True while the search is empty, or when one of the fields holds it.</summary>
        protected bool Matches(params string?[] fields)
        {
            var query = _search?.Text.Trim() ?? "";
            return query.Length == 0 || fields.Any(field => field?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);
        }

        protected void Header(string text)
        {
            var header = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4), Opacity = 0.75 };
            header.SetBinding(TextBlock.TextProperty, new Binding { Source = text, Converter = UpperConverter.Instance, ConverterCulture = CultureInfo.GetCultureInfo(Loc.Current.Language) });
            Rows.Children.Add(header);
        }

        /// <summary>A row: its face is a button for its main action, with its other actions at its end.</summary>
        protected DockPanel Add(FrameworkElement lead, StackPanel texts, Action click, params (string Glyph, Action Click)[] actions)
        {
            var row = new DockPanel();
            foreach (var (glyph, act) in actions.Reverse())
            {
                var button = Flat(Ui.Glyph(glyph, 16, "Fg"), new Thickness(10, 0, 10, 0), act);
                SetDock(button, Dock.Right);
                row.Children.Add(button);
            }
            var face = new DockPanel();
            lead.Margin = new Thickness(0, 0, 12, 0);
            SetDock(lead, Dock.Left);
            face.Children.Add(lead);
            texts.VerticalAlignment = VerticalAlignment.Center;
            face.Children.Add(texts);
            var main = Flat(face, new Thickness(0, 6, 0, 6), click);
            main.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            row.Children.Add(main);
            Rows.Children.Add(row);
            return row;
        }

        protected static StackPanel Texts(string title, string subtitle)
        {
            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            texts.Children.Add(Small(subtitle));
            return texts;
        }
    }

    /// <summary>Stations: the extensions, park slots and forwardings by group, favourites first;
    /// a click dials one.</summary>
    private sealed class StationsPane : ListPane<StationsData>
    {
        private readonly Dictionary<string, string> _presence = new();
        private string? _watched;

        public StationsPane(Session session) : base(session, AppSection.Stations, "stations", search: true)
        {
            session.Phone.PresenceChanged += (target, active, state) =>
            {
                _presence[target] = SipDialog.Map(state, active);
                Redraw();
            };
            // Subscriptions made before the phone registered are asked for again once it has.
            session.Phone.RegistrationChanged += (active, sipStatus, pjsipStatus) =>
            {
                if (Registration.Map(active, sipStatus, pjsipStatus) != RegistrationKind.Online)
                    return;
                _watched = null;
                Redraw();
            };
        }

        protected override async Task<StationsData> FetchAsync() =>
            new(await Session.Api.ExtensionsAsync(), await Session.Api.ExtensionStatusAsync());

        protected override void Show(StationsData data)
        {
            // The BLF stations' states come from SIP presence, asked for again only when they change.
            var targets = string.Join("\n", data.Extensions.Where(station => station.Blf).Select(station => station.Number));
            if (targets != _watched)
            {
                _watched = targets;
                Session.Phone.Subscribe(targets);
            }
            var rows = data.Extensions.Where(station => Matches(station.Name, station.Number)).Select(station => new StationRow
            {
                Name = station.Name,
                Number = station.Number,
                Type = station.Type,
                Group = station.Group ?? "",
                Line = station.Line ?? "",
                Blf = station.Blf,
                Favorite = Session.Settings.Favorites.Contains(station.Number),
                State = station.Blf && _presence.TryGetValue(station.Number, out var heard) ? heard : data.States.GetValueOrDefault(station.Number, "unknown"),
            });
            foreach (var group in rows.GroupBy(row => row.Favorite ? Loc.Current["stations.favorites"] : row.Group).OrderBy(group => !group.First().Favorite))
            {
                if (group.Key.Length > 0)
                    Header(group.Key);
                foreach (var row in group)
                {
                    var subtitle = row.Line.Length > 0 ? $"{row.Number}  ·  {PhoneFormat.Display(row.Line)}" : row.Number;
                    Add(Ui.Avatar(row.Initials, 36, row.Dot), Texts(row.Name, subtitle), () => Session.Dial(row.Number), (row.Star, () => Star(row.Number)))
                        .Opacity = row.RowOpacity;
                }
            }
        }

        private void Star(string number)
        {
            if (!Session.Settings.Favorites.Remove(number))
                Session.Settings.Favorites.Add(number);
            Session.Settings.Save();
            Redraw();
        }
    }

    /// <summary>Recents: calls and voicemails, newest first. A click on a call dials it back; a
    /// click on a voicemail plays it.</summary>
    private sealed class RecentsPane : ListPane<RecentsData>
    {
        private readonly MediaPlayer _player = new();

        public RecentsPane(Session session) : base(session, AppSection.Recents, "recents", search: false)
        {
            session.Phone.StopVoicemail += _player.Stop;
        }

        // An account whose /me turns voicemail off is not asked for it; one with no voicemail block still is.
        protected override async Task<RecentsData> FetchAsync() =>
            new(await Session.Api.CallsAsync(ProductInfo.PageSize, 0),
                Session.Profile is { VoicemailPresent: true, VoicemailEnabled: false } ? [] : await Session.Api.VoicemailsAsync(ProductInfo.PageSize, 0));

        protected override void Show(RecentsData data)
        {
            var calls = data.Calls.Select(call => (At: Instant(call.Date), Row: new RecentRow
            {
                Id = call.Id,
                Title = Caller(call.Name, call.Number),
                Subtitle = Subtitle(call.Name, call.Number, Instant(call.Date), call.Duration),
                Number = call.Number,
                Glyph = call.Direction == "inbound" ? "↙" : "↗",
                Missed = call.Missed,
            }));
            var voicemails = data.Voicemails.Select(voicemail => (At: Instant(voicemail.Date), Row: new RecentRow
            {
                Id = voicemail.Id,
                Title = Caller(voicemail.CallerName, voicemail.Caller),
                Subtitle = Subtitle(voicemail.CallerName, voicemail.Caller, Instant(voicemail.Date), voicemail.Duration),
                Number = voicemail.Caller,
                Glyph = "✉",
                IsVoicemail = true,
                Unheard = !voicemail.Read,
                Transcription = voicemail.Transcription ?? "",
            }));
            foreach (var (_, row) in calls.Concat(voicemails).OrderByDescending(item => item.At))
            {
                var glyph = new TextBlock { Text = row.Glyph, FontSize = 18, Width = 36, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var texts = Texts(row.Title, row.Subtitle);
                if (row.Missed || row.Unheard)
                {
                    var mark = row.Missed ? "Hangup" : "Accent";
                    ((TextBlock)texts.Children[0]).SetResourceReference(TextBlock.ForegroundProperty, mark);
                    glyph.SetResourceReference(TextBlock.ForegroundProperty, mark);
                }
                if (!row.IsVoicemail)
                {
                    Add(glyph, texts, () => Session.Dial(row.Number));
                    continue;
                }
                if (row.Transcription.Length > 0)
                    texts.Children.Add(new TextBlock { Text = row.Transcription, TextWrapping = TextWrapping.Wrap, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 2, 0, 0) });
                Add(glyph, texts, () => _ = PlayAsync(row), ("\uE74D", () => _ = DeleteAsync(row)));
            }
        }

        /// <summary>The number when a name stands above it, the time, and how long it lasted.</summary>
        private static string Subtitle(string? name, string number, DateTimeOffset? at, int seconds) =>
            string.Join("  ·  ", new[] { string.IsNullOrWhiteSpace(name) ? "" : PhoneFormat.Display(number), When(at), seconds > 0 ? PhoneFormat.Duration(seconds) : "" }.Where(part => part.Length > 0));

        /// <summary>Plays a voicemail's audio, then marks it heard.</summary>
        private async Task PlayAsync(RecentRow row)
        {
            if (Data?.Voicemails.FirstOrDefault(voicemail => voicemail.Id == row.Id)?.AudioUrl is not { Length: > 0 } url)
                return;
            // The player lets go of the file it holds before that file is written again.
            _player.Close();
            try
            {
                if (await MediaFetcher.SaveAsync(new MediaView { Url = url, Name = $"voicemail-{row.Id}{Path.GetExtension(url.Split('?')[0])}" }) is not { } path)
                    return;
                _player.Open(new Uri(path));
                _player.Play();
                if (!row.Unheard)
                    return;
                await Session.Api.MarkVoicemailReadAsync(row.Id);
                await RefreshAsync();
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write("voicemail", failure);
            }
        }

        private async Task DeleteAsync(RecentRow row)
        {
            try
            {
                await Session.Api.DeleteVoicemailAsync(row.Id);
            }
            catch (Exception failure)
            {
                DiagnosticLog.Write("voicemail", failure);
                return;
            }
            await RefreshAsync();
        }
    }

    /// <summary>Contacts: a click calls one; one with a number can be texted while the account has SMS.</summary>
    private sealed class ContactsPane : ListPane<List<Contact>>
    {
        private readonly Func<string, Task> _text;

        public ContactsPane(Session session, Func<string, Task> text) : base(session, AppSection.Contacts, "contacts", search: true) => _text = text;

        protected override Task<List<Contact>> FetchAsync() => Session.Api.ContactsAsync();

        protected override void Show(List<Contact> data)
        {
            foreach (var contact in data.Where(contact => Matches(contact.Name, contact.Number)))
            {
                var row = new ContactRow
                {
                    Source = contact,
                    Title = contact.Name,
                    Subtitle = PhoneFormat.Display(contact.Number),
                    CanText = Session.Profile?.SmsEnabled == true && !string.IsNullOrWhiteSpace(contact.Number),
                };
                (string, Action)[] actions = row.CanText ? [("\uE8BD", () => _ = _text(row.Source.Number!))] : [];
                Add(Ui.Avatar(row.Initials), Texts(row.Title, row.Subtitle), () => Session.Dial(row.Source.Number ?? ""), actions);
            }
        }
    }
}
