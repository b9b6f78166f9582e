/*
 * Builds the settings screen's row widgets. Each row is a card with a label and an optional hint
 * on the left and a control beside or below it. Each builder takes an initial value and reports
 * user edits through a callback. None of them reads or writes settings itself, so the caller has
 * to persist the value and rebuild the row if needed.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace EvveTec.Ui;
/// <summary>Settings rows — segmented control / toggle / slider / value / action / text input.</summary>
public static class Rows
{
    /// <summary>
    /// Section heading with extra space above it (22) and less below (8), so it visually groups the
    /// cards that follow.
    /// </summary>
    public static UIElement Group(string label) =>
        Ui.Also(Ui.Text(label, 10, "extra", Theme.P.TextTertiary, 0.13, alignment: TextAlignment.Left),
            t => t.Margin = new Thickness(0, 22, 0, 8));

    /// <summary>
    /// Label over an optional hint; a null or empty hint adds no second line.
    /// </summary>
    private static StackPanel Head(string label, string? hint)
    {
        var s = new StackPanel { Spacing = 3 };
        s.Children.Add(Ui.Text(label, 14, "bold", alignment: TextAlignment.Left));
        if (!string.IsNullOrEmpty(hint)) s.Children.Add(Ui.Text(hint, 11, "regular", Theme.P.TextSecondary, alignment: TextAlignment.Left));
        return s;
    }
    /// <summary>
    /// Shared card wrapper; the bottom margin of 8 spaces consecutive rows.
    /// </summary>
    private static Border Card(UIElement c) => new Border
    {
        Background = Theme.Brush(Theme.P.Surface1), CornerRadius = new CornerRadius(16),
        Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 0, 8), Child = c,
    };

    /// <summary>
    /// Segmented choice rendered as a horizontally scrollable row of chips.
    /// </summary>
    public static UIElement Choice<T>(string label, string? hint, IEnumerable<(T Value, string Label)> options,
        T value, Action<T> onChange)
    {
        var s = new StackPanel { Spacing = 10 };
        s.Children.Add(Head(label, hint));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (v, l) in options)
        {
            var key = v;
            // A chip starts selected when its value equals the current value under the default
            // comparer. Pressing a chip only reports its value, so the highlight does not move
            // unless the caller rebuilds the row.
            row.Children.Add(Ui.Chip(l, EqualityComparer<T>.Default.Equals(key, value), () => onChange(key)));
        }
        s.Children.Add(Ui.HScroll(row));
        return Card(s);
    }

    public static UIElement Toggle(string label, string? hint, bool value, Action<bool> onChange, bool enabled = true)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Head(label, hint));
        var sw = new ToggleSwitch { IsOn = value, IsEnabled = enabled, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(sw, label);
        // The captured value is updated on every change, so onChange fires only when the switch
        // actually differs from the last reported state.
        sw.Toggled += (_, _) => { if (sw.IsOn != value) onChange(value = sw.IsOn); };
        Grid.SetColumn(sw, 1);
        grid.Children.Add(sw);
        return Card(grid);
    }

    public static UIElement Slider(string label, string? hint, double min, double max, double step,
        double value, Func<double, string> format, Action<double> onChange)
    {
        var s = new StackPanel { Spacing = 8 };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Head(label, hint));
        var val = Ui.Text(format(value), 12, "extra", Theme.P.Accent, 0.04, alignment: TextAlignment.Left);
        Grid.SetColumn(val, 1);
        head.Children.Add(val);
        s.Children.Add(head);
        // StepFrequency controls how finely the thumb can move, for example a step of 0.5 on a
        // range of 0 to 2 gives five stops.
        var sl = new Slider { Minimum = min, Maximum = max, StepFrequency = step, Value = value, Foreground = Theme.Brush(Theme.P.Accent) };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(sl, label);
        // The readout follows every movement, but onChange is called only when a drag ends
        // (pointer capture lost) or a key is released, so a drag commits one value instead of one
        // per step.
        sl.ValueChanged += (_, e) => val.Text = format(e.NewValue);
        sl.PointerCaptureLost += (_, _) => onChange(sl.Value);
        sl.KeyUp += (_, _) => onChange(sl.Value);
        s.Children.Add(sl);
        return Card(s);
    }

    public static UIElement Value(string label, string? hint, string value, Action? onPress = null)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Head(label, hint));
        // The value is drawn in the accent colour only when it is pressable; otherwise it uses the
        // muted tertiary colour.
        var v = Ui.Text(value, 11, "extra", onPress != null ? Theme.P.Accent : Theme.P.TextTertiary, 0.06, 1, TextAlignment.Left);
        v.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(v, 1);
        grid.Children.Add(v);
        // Without a handler the row is plain. With one, the whole grid is wrapped in a Tap that is
        // named after the label.
        if (onPress == null) return Card(grid);
        var t = new Tap(grid, 0.82) { Margin = new Thickness(0) }.Named(label);
        t.Click += onPress;
        return Card(t);
    }

    public static UIElement Action(string label, string hint, string button, Action onPress, bool danger = false)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Head(label, hint));
        var b = Ui.OutlineButton(button, onPress: onPress);
        b.Padding = new Thickness(16, 9, 16, 9);
        // Danger rows get a reddish half-transparent border to mark destructive actions.
        if (danger) b.BorderBrush = Theme.Brush("rgba(236,48,19,0.5)");
        b.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(b, 1);
        grid.Children.Add(b);
        return Card(grid);
    }

    public static UIElement TextInput(string label, string? hint, string? value, string? placeholder,
        Action<string> onChange, bool secret = false)
    {
        var s = new StackPanel { Spacing = 8 };
        s.Children.Add(Head(label, hint));
        if (secret)
        {
            var pb = Field.Password(label, placeholder);
            pb.Password = value ?? "";
            // Secret input commits the trimmed text only on focus loss. A null starting value
            // shows as empty.
            pb.LostFocus += (_, _) => onChange(pb.Password.Trim());
            s.Children.Add(pb);
        }
        else
        {
            var tb = Field.Text(label, placeholder, value ?? "");
            // Plain text commits the same way, trimmed on focus loss, so typing alone never calls
            // onChange.
            tb.LostFocus += (_, _) => onChange(tb.Text.Trim());
            s.Children.Add(tb);
        }
        return Card(s);
    }

    /// <summary>
    /// Lets other screens put arbitrary content in the same card styling.
    /// </summary>
    public static UIElement CardOf(UIElement c) => Card(c);
}
