using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Lorbetec.App.Services;
using Lorbetec.Core;
using Lorbetec.Core.Api;
using Lorbetec.Core.Phone;

namespace Lorbetec.App;

public sealed class StationRow {
    public string Name { get; init; } = "";
    public string Number { get; init; } = "";
    public string Type { get; init; } = "";
    public string Group { get; init; } = "";
    public string State { get; init; } = "unknown";
    public string Line { get; init; } = "";
    public bool Favorite { get; init; }
    public bool Blf { get; init; }
    /// <summary>Initials of the name, for the avatar.</summary>
    public string Initials => Lorbetec.Core.Phone.Initials.FromName(Name, "#");
    public bool IsExtension => Type == "extension";
    public bool IsPark => Type == "park";
    public bool IsForwarding => Type == "forwarding";
    /// <summary>A park slot that currently holds a call.</summary>
    public bool Occupied => IsPark && State == "busy";
    /// <summary>Free park slots are dimmed; occupied slots and all other rows stay fully visible.</summary>
    public double RowOpacity => IsPark && !Occupied ? 0.5 : 1;
    /// <summary>Filled star for favourites, outline star otherwise.</summary>
    public string Star => Favorite ? "\uE735" : "\uE734";
    /// <summary>BLF presence dot colour key for extensions: idle, ringing, busy or anything else;
    /// empty when no dot is shown.</summary>
    public string Dot => IsExtension && Blf
        ? State switch { "idle" => "Online", "ringing" => "Accent", "busy" => "Hangup", _ => "Offline" }
        : "";
    public bool ShowDot => Dot.Length > 0;
}

public sealed class RecentRow {
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Number { get; init; } = "";
    public string Glyph { get; init; } = "↗";
    public bool Missed { get; init; }
    public bool IsVoicemail { get; init; }
    public bool Unheard { get; init; }
    public string Transcription { get; init; } = "";
}

public sealed class ContactRow {
    public Contact Source { get; init; } = new();
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public bool CanText { get; init; }
    public string Initials => Lorbetec.Core.Phone.Initials.FromName(Title, "#");
}

public sealed class ThreadRow {
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Preview { get; init; } = "";
    public string When { get; init; } = "";
    public int Unread { get; init; }
    public bool ShowUnread => Unread > 0;
    public bool Sms { get; init; }
    public bool IsGroup { get; init; }
    public string Initials => Lorbetec.Core.Phone.Initials.FromName(Title, Sms ? "?" : "#");
}

/// <summary>An attachment of a message bubble; <see cref="Image"/> is filled in once the picture
/// has been loaded.</summary>
public sealed class MediaView : INotifyPropertyChanged {
    private ImageSource? _image;

    public string Url { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsImage { get; init; }
    public bool Gone { get; init; }

    public ImageSource? Image {
        get => _image;
        set { _image = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class BubbleRow {
    public string Text { get; init; } = "";
    public string When { get; init; } = "";
    public string Sender { get; init; } = "";   // shown above inbound bubbles
    public bool Outgoing { get; init; }
    public bool System { get; init; }
    public bool Scheduled { get; init; }
    public string ScheduleId { get; init; } = "";
    public bool CanCancel => ScheduleId.Length > 0;
    public string CancelText => Loc.Current["scheduled.cancelAction"];
    public string Status { get; init; } = "";
    public bool HasStatus => Status.Length > 0;
    public List<MediaView> Media { get; init; } = new();
    public bool Separator { get; init; }   // day divider
    public bool NewMarker { get; init; }   // unseen-messages divider
    public bool Failed { get; init; }
    public bool HasText => Text.Length > 0;
    public bool HasMedia => Media.Count > 0;
    public bool Plain => !Separator && !NewMarker && !System;
    public bool ShowSender => Sender.Length > 0 && !Outgoing && Plain;
}

/// <summary>Fetches bubble attachments.</summary>
internal static class MediaFetcher {
    private static readonly HttpClient Http = new(MachineTrust.CreateHandler()) { Timeout = TimeSpan.FromMilliseconds(ProductInfo.RequestTimeoutMs) };

    public static async Task<byte[]?> BytesAsync(string url) {
        try {
            return await Http.GetByteArrayAsync(url).ConfigureAwait(false);
        } catch (Exception e) {
            DiagnosticLog.Write("media", e);
            return null;
        }
    }

    /// <summary>Downloads an image and decodes it into the view as a thumbnail.</summary>
    public static async Task LoadAsync(MediaView view) {
        byte[]? bytes = await BytesAsync(view.Url).ConfigureAwait(false);
        if (bytes == null) return;
        Application.Current?.Dispatcher.Invoke(() => {
            try {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 480;
                img.StreamSource = new MemoryStream(bytes);
                img.EndInit();
                img.Freeze();
                view.Image = img;
            } catch { }
        });
    }

    /// <summary>Downloads a file part into a temporary folder and opens it with its shell
    /// association. A type outside the chat allowlist, such as a program or script the sender
    /// named, is not run: its folder is opened instead.</summary>
    public static async Task OpenAsync(MediaView view) {
        string? path = await SaveAsync(view).ConfigureAwait(false);
        if (path == null) return;
        string open = MediaRules.IsAllowedChatFile(Path.GetFileName(path)) ? path : Path.GetDirectoryName(path)!;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(open) { UseShellExecute = true });
    }

    /// <summary>Downloads a file part into a temporary folder; null when it could not be fetched.</summary>
    public static async Task<string?> SaveAsync(MediaView view) {
        byte[]? bytes = await BytesAsync(view.Url).ConfigureAwait(false);
        if (bytes == null) return null;
        string dir = Path.Combine(Path.GetTempPath(), "BrameNex");
        Directory.CreateDirectory(dir);
        string name = string.IsNullOrWhiteSpace(view.Name) ? "file" : Path.GetFileName(view.Name);
        string path = Path.Combine(dir, name);
        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        return path;
    }
}
