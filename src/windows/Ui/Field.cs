using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace EvveTec.Ui;

/// <summary>A labelled field: a filled container with a 12px radius.
/// Header = null on purpose: a PasswordBox/TextBox Header is rendered as a label,
/// and an empty placeholder would leave a dead gap above every field. AutomationProperties name
/// covers screen readers; Labeled puts a visible kicker label above the field.</summary>
public static class Field
{
    /// <summary>
    /// Builds a single-line or multiline text field in the shared filled style. The only name the
    /// field carries is the automation name, so wrap it in Labeled when sighted users need a
    /// visible label.
    /// </summary>
    public static TextBox Text(string label, string placeholder, string initial = "", bool multiline = false)
    {
        var p = Theme.P;
        var f = new TextBox { Header = null, PlaceholderText = placeholder, Text = initial, AcceptsReturn = multiline };
        f.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        f.Background = Theme.Brush(p.Surface2);
        f.Foreground = Theme.Brush(p.TextPrimary);
        f.BorderBrush = Theme.Brush(p.Border);
        f.CornerRadius = new CornerRadius(12);
        f.Padding = new Thickness(14, 12, 14, 12);
        // Rounded so the font size stays a whole number at any scale.
        f.FontSize = Math.Round(14 * Ui.Scale);
        // Zero leaves single-line height to the content. Multiline fields get 140 so a few lines
        // show before they grow.
        f.MinHeight = multiline ? 140 : 0;
        AutomationProperties.SetName(f, label);
        return f;
    }

    public static PasswordBox Password(string label, string placeholder)
    {
        var p = Theme.P;
        // Same styling as Text, so the two field kinds look identical side by side.
        var f = new PasswordBox { PlaceholderText = placeholder };
        f.Background = Theme.Brush(p.Surface2);
        f.Foreground = Theme.Brush(p.TextPrimary);
        f.BorderBrush = Theme.Brush(p.Border);
        f.CornerRadius = new CornerRadius(12);
        f.Padding = new Thickness(14, 12, 14, 12);
        f.FontSize = Math.Round(14 * Ui.Scale);
        AutomationProperties.SetName(f, label);
        return f;
    }

    /// <summary>
    /// A 6px gap separates the kicker label from the field.
    /// </summary>
    public static UIElement Labeled(string label, UIElement field)
        => Ui.VStack(6, Ui.Kicker(label, null), field);
}
