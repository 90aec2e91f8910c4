using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorbetec.App;

internal static class Ui
{
    public static Brush Brush(string key)
    {
        // FindResource walks the logical tree up to the application — unlike
        // Application.Resources[] it sees our MergedDictionaries.
        return (Brush)Application.Current.FindResource(key);
    }

    public static Style Style(string key)
    {
        return (Style)Application.Current.FindResource(key);
    }

    // The resource colors track the theme, so nothing needs reapplying on a switch.
    public static TextBlock Glyph(string glyph, double size, string brush = "Secondary")
    {
        return new TextBlock
        {
            Text = glyph,
            FontSize = size,
            Style = Style("Icon"),
            Foreground = Brush(brush),
        };
    }

    // Equal segments built from grouped radio buttons styled as a segmented control.
    public static void Segments(Border host, IReadOnlyList<string> labels, int selected,
        Action<int> changed, double itemWidth = 0, Thickness? padding = null)
    {
        host.Background = Brush("Field");
        host.CornerRadius = new CornerRadius(16);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Radio buttons sharing a GroupName exclude each other across the same root. A fresh GUID
        // keeps two segment controls from unchecking each other.
        var group = "seg" + Guid.NewGuid().ToString("N");
        for (int index = 0; index < labels.Count; index++)
        {
            // The lambda needs its own copy of the index. Closing over the loop variable would
            // make every handler see labels.Count.
            int captured = index;
            var item = new RadioButton
            {
                Content = labels[index], GroupName = group,
                Style = Style("SegmentItem"), IsChecked = index == selected,
            };
            if (itemWidth > 0) item.Width = itemWidth;
            if (padding.HasValue) item.Padding = padding.Value;
            // The handler is attached after IsChecked is set in the initializer. So the initial
            // selection does not call changed; only later user picks do.
            item.Checked += (_, _) => changed(captured);
            panel.Children.Add(item);
        }
        host.Child = panel;
    }

    public static string Initials(string name, string empty = "#")
    {
        return Lorbetec.Core.Phone.Initials.FromName(name, empty);
    }

    // A filled circle behind white initials, with an optional status dot.
    public static FrameworkElement Avatar(string initials, double size = 36, string dot = null)
    {
        var host = new Grid { Width = size, Height = size };
        host.Children.Add(new Ellipse { Fill = Brush("AvatarFill") });
        host.Children.Add(new TextBlock
        {
            Text = initials, Foreground = Brushes.White,
            FontSize = size * 0.34, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (!string.IsNullOrEmpty(dot))
        {
            host.Children.Add(new Ellipse
            {
                // Matching 11px dot at the avatar's corner with its 2px Bg ring.
                Width = 11, Height = 11, Fill = Brush(dot),
                Stroke = Brush("Bg"), StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -2, -2),
            });
        }
        return host;
    }
}

// Uppercases bound text for display.
internal sealed class UpperConverter : IValueConverter
{
    public static UpperConverter Instance { get; } = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value?.ToString() ?? "").ToUpper(culture);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
