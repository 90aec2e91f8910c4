using System.Windows;
using System.Windows.Controls;

namespace Lorbetec.App;

public sealed class SearchField : TextBox
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SearchField), new PropertyMetadata(""));

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template may omit PART_Clear and the box still works without a clear button. Focus
        // goes back to the box so typing can continue right after clearing.
        if (GetTemplateChild("PART_Clear") is Button clear)
        {
            clear.Click += (_, _) => { Clear(); Focus(); };
        }
    }
}
