/*
 * Builds styled WinUI elements in code: text, icons, buttons, cards, posters, download indicators,
 * horizontal scrollers and stacks. Colors come from the current Theme.P palette, and font scale,
 * bold text and extra line spacing come from AppState.Settings. These values are read when an
 * element is built and copied into its properties, so elements made earlier keep their old values.
 * Text is the base for every label helper, including the labels inside buttons and chips. Buttons
 * and chips wrap their content in a Tap, pass a name to Named and attach an optional click Action.
 * PosterGrid pairs with ElementTemplateAdapter to show elements that are already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Text;
using Microsoft.UI;
using Windows.UI;

namespace EvveTec.Ui;

public static class Ui
{
    // Current palette lookup
    public static string P(Func<Palette, string> pick) => pick(Theme.P);

    /// <summary>
    /// These are expression-bodied properties, so each read creates a new FontFamily instance.
    /// </summary>
    public static FontFamily Font   => new("Segoe UI Variable Text");
    public static FontFamily Display => new("Segoe UI Variable Display");

    /// <summary>User font-size multiplier (0.8 – 1.8), applied to every text size.</summary>
    public static double Scale => Math.Clamp(EvveTec.Core.AppState.Settings.FontScale <= 0 ? 1 : EvveTec.Core.AppState.Settings.FontScale, 0.8, 1.8);

    /// <summary>
    /// Maps "regular" and "semi", and treats any other string as "extra". When BoldText is on, the
    /// first two move up one weight, and anything else stays ExtraBold, so a misspelled weight also
    /// renders ExtraBold.
    /// </summary>
    public static Windows.UI.Text.FontWeight Weight(string w)
    {
        bool bold = EvveTec.Core.AppState.Settings.BoldText;
        return w switch
        {
            "regular" => bold ? FontWeights.SemiBold : FontWeights.Normal,
            "semi" => bold ? FontWeights.ExtraBold : FontWeights.SemiBold,
            _ => FontWeights.ExtraBold,
        };
    }

    /// <summary>
    /// The size is multiplied by Scale and rounded: 13 at scale 1.25 gives 16.25, which becomes 16.
    /// Tracking in em is converted to milli-em: 0.14 becomes 140.
    /// </summary>
    public static TextBlock Text(string text, double size, string weight = "semi", string? color = null, double trackingEm = 0,
        int maxLines = 0, TextAlignment align = TextAlignment.Left, double? kerning = null, TextAlignment? alignment = null,
        int? lines = null, double? sp = null, string? tone = null, double? track = null)
    {
        // The alias parameters take priority over the positional ones when they are given. For
        // tracking the order is kerning, then sp, then track, then trackingEm; alignment, lines
        // and tone likewise override align, maxLines and color.
        trackingEm = kerning ?? sp ?? track ?? trackingEm; align = alignment ?? align; maxLines = lines ?? maxLines; color = tone ?? color;
        var tb = new TextBlock
        {
            Text = text,
            FontSize = Math.Round(size * Scale),
            FontWeight = Weight(weight),
            FontFamily = Font,
            Foreground = Theme.Brush(color ?? Theme.P.TextPrimary),
            CharacterSpacing = (int)Math.Round(trackingEm * 1000), // WinUI uses milli-em
            TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextTrimming = maxLines > 0 ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            TextAlignment = align,
            IsTextSelectionEnabled = false
        };
        // A maxLines of 0 means unlimited wrapping with no trimming. A maxLines of 1 is already
        // held to one line by NoWrap plus the ellipsis, so MaxLines is set only for values above
        // 1, which wrap up to that count and then trim.
        if (maxLines > 1) tb.MaxLines = maxLines;
        // The line height is 1.55 times the scaled size. For example, 13 at scale 1 gives 20.15,
        // which becomes 20.
        if (EvveTec.Core.AppState.Settings.ExtraLineSpacing) tb.LineHeight = Math.Round(size * Scale * 1.55);
        return tb;
    }

    public static TextBlock Kicker(string t, string? color = null)
        => Text(t, 9, "extra", color ?? Theme.P.TextTertiary, 0.14);

    public static TextBlock RailLabel(string t, string? color = null)
        => Text(t, 11, "extra", color ?? Theme.P.TextPrimary, 0.14);

    public static TextBlock Body(string t, string? color = null)
        => Text(t, 13, "regular", color ?? Theme.P.TextSecondary);

    public static TextBlock Title(string t, double size = 32, string? color = null)
        => Text(t, size, "extra", color, -0.03);

    // ---------- Icons (Segoe Fluent Icons glyphs) ----------

    public static readonly Dictionary<string, string> Glyphs = new()
    {
        ["play"] = "\uE768", ["pause"] = "\uE769", ["heart"] = "\uEB51", ["heartOutline"] = "\uEB51",
        ["download"] = "\uE896", ["check"] = "\uE73E", ["search"] = "\uE721", ["settings"] = "\uE713",
        ["back"] = "\uE72B", ["close"] = "\uE711", ["chevronRight"] = "\uE76C", ["chevronLeft"] = "\uE76B",
        ["chevronDown"] = "\uE70D", ["fullscreen"] = "\uE740", ["exitFullscreen"] = "\uE73F", ["volume"] = "\uE767",
        ["mute"] = "\uE74F", ["captions"] = "\uE7F0", ["prev"] = "\uE892", ["next"] = "\uE893", ["rewind"] = "\uED3C",
        ["forward"] = "\uED3D", ["refresh"] = "\uE72C", ["delete"] = "\uE74D", ["folder"] = "\uE8B7", ["person"] = "\uE77B",
        ["home"] = "\uE80F", ["tv"] = "\uE7F4", ["calendar"] = "\uE787", ["library"] = "\uE8F1", ["info"] = "\uE946",
        ["add"] = "\uE710", ["edit"] = "\uE70F", ["more"] = "\uE712", ["lock"] = "\uE72E", ["globe"] = "\uE774",
        ["audio"] = "\uE8D6", ["speed"] = "\uEC4A", ["star"] = "\uE734", ["warning"] = "\uE7BA", ["list"] = "\uEA37"
    };

    public static FontIcon Icon(string name, double size = 14, string? color = null, bool filled = false)
    {
        // "heart" skips the dictionary and chooses its glyph by filled. Any name missing from
        // Glyphs falls back to a single default glyph instead of throwing.
        string glyph = name == "heart" ? (filled ? "\uEB52" : "\uEB51") : Glyphs.GetValueOrDefault(name, "\uE783");
        return new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            Foreground = Theme.Brush(color ?? Theme.P.TextPrimary),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MirroredWhenRightToLeft = false
        };
    }

    // ---------- Cards / buttons ----------

    public static Border Card(UIElement child, string? bg = null, double radius = 14, string? border = null, Thickness? pad = null)
        => new()
        {
            Background = Theme.Brush(bg ?? Theme.P.Surface1),
            CornerRadius = new CornerRadius(radius),
            BorderBrush = border != null ? Theme.Brush(border) : null,
            BorderThickness = border != null ? new Thickness(1) : new Thickness(0),
            Padding = pad ?? new Thickness(0),
            Child = child
        };

    /// <summary>
    /// The button has a pill shape on the Accent background, and the label text becomes its name.
    /// </summary>
    public static Tap PrimaryButton(string label, string? icon = null, Action? onClick = null, Action? onTap = null, Action? onPress = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, HorizontalAlignment = HorizontalAlignment.Center };
        if (icon != null) row.Children.Add(Icon(icon, 13, Theme.P.AccentText));
        row.Children.Add(Text(label, 13, "extra", Theme.P.AccentText, 0.04));

        var b = new Tap(row) { Background = Theme.Brush(Theme.P.Accent), CornerRadius = new CornerRadius(999), Padding = new Thickness(26, 14, 26, 14) };
        b.Named(label);
        // Only one callback is attached: onClick, otherwise onTap, otherwise onPress.
        onClick ??= onTap ?? onPress;
        if (onClick != null) b.Click += onClick;
        return b;
    }

    public static Tap OutlineButton(string label, string? icon = null, Action? onClick = null, bool filledIcon = false,
        Action? onTap = null, Action? onPress = null, bool active = false, bool primary = false, bool small = false)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, HorizontalAlignment = HorizontalAlignment.Center };
        // When active is true, the icon and label are tinted Accent and the icon is forced to its
        // filled form.
        string fg = active ? Theme.P.Accent : Theme.P.TextPrimary;
        if (icon != null) row.Children.Add(Icon(icon, 14, fg, filledIcon || active));
        if (!string.IsNullOrEmpty(label)) row.Children.Add(Text(label, 13, "extra", fg, 0.04));
        var b = new Tap(row)
        {
            BorderBrush = Theme.Brush(active ? Theme.P.Accent : Theme.P.BorderStrong),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(22, 14, 22, 14)
        };
        // An icon-only button is named after its icon key, or "button" if it has no icon either.
        b.Named(string.IsNullOrEmpty(label) ? (icon ?? "button") : label);
        onClick ??= onTap ?? onPress;
        if (onClick != null) b.Click += onClick;
        return b;
    }

    public static Tap RoundButton(UIElement glyph, string name, double size = 48, Action? onClick = null)
    {
        var b = new Tap(glyph)
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            BorderBrush = Theme.Brush(Theme.P.BorderStrong),
            BorderThickness = new Thickness(1)
        };
        b.Named(name);
        if (onClick != null) b.Click += onClick;
        return b;
    }

    public static Tap Chip(string label, bool active, Action? onClick = null)
    {
        // An active chip gets an Accent fill and AccentText; an inactive chip has no background,
        // only a border.
        var b = new Tap(Text(label, 10, "extra", active ? Theme.P.AccentText : Theme.P.TextChip, 0.1))
        {
            Background = active ? Theme.Brush(Theme.P.Accent) : null,
            BorderBrush = Theme.Brush(active ? Theme.P.Accent : Theme.P.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 8, 14, 8)
        };
        b.Named(label);
        if (onClick != null) b.Click += onClick;
        return b;
    }

    public static UIElement Rule(string? color = null, double thickness = 1)
        => new Border { Height = thickness, Background = Theme.Brush(color ?? Theme.P.Border), HorizontalAlignment = HorizontalAlignment.Stretch };

    public static UIElement SectionHeader(string title, string? meta = null, Action? onAction = null, string actionLabel = "SEE ALL")
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(RailLabel(title));
        // The action link takes priority over meta, so column 1 holds at most one of the two.
        if (onAction != null)
        {
            var link = new Tap(Text(actionLabel, 10, "extra", Theme.P.Accent, 0.08)) { Padding = new Thickness(6, 2, 6, 2) };
            link.Click += onAction;
            Grid.SetColumn(link, 1);
            grid.Children.Add(link);
        }
        else if (meta != null)
        {
            var t = Text(meta, 10, "semi", Theme.P.TextTertiary, 0.08);
            Grid.SetColumn(t, 1);
            grid.Children.Add(t);
        }
        return grid;
    }

    // ---------- Images ----------

    public static Microsoft.UI.Xaml.Controls.Image Img(string? url, double width, double height, Stretch stretch = Stretch.UniformToFill)
    {
        var img = new Microsoft.UI.Xaml.Controls.Image { Width = width, Height = height, Stretch = stretch };
        // Only absolute http or https URLs are loaded. Anything else, including null or blank
        // input, returns an Image with no source at the given size.
        if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            // The decode width is twice the display width with a floor of 64: width 40 decodes at
            // 80, and width 20 decodes at 64. If creating the bitmap throws, the exception is
            // swallowed and the image stays empty.
            try { img.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(uri) { DecodePixelWidth = (int)Math.Max(64, width * 2) }; }
            catch { }
        }
        return img;
    }

    /// <summary>Neutral rounded rectangle — never colored tiles.</summary>
    public static Border Placeholder(double w, double h, double radius = 0)
        => new()
        {
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(radius),
            Background = Theme.Brush(Theme.P.Surface2)
        };

    public static Grid Poster(string? url, double w, double h, double radius = 12, string? initialsFrom = null)
    {
        var g = new Grid
        {
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(radius),
            Background = Theme.Brush(Theme.P.Surface2)
        };
        // The initials are added before the image so the image, drawn on top, covers them once it
        // loads. The font size is a quarter of the width with a floor of 14: w 120 gives 30.
        if (initialsFrom != null)
            g.Children.Add(Text(Initials(initialsFrom), Math.Max(14, w / 4), "extra", Theme.P.TextTertiary, 0, 1, TextAlignment.Center)
                .Also(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }));
        if (!string.IsNullOrWhiteSpace(url))
            g.Children.Add(Img(url, w, h));
        return g;
    }

    /// <summary>
    /// Takes the first letter of up to two space-separated words, upper-cased: "ada lovelace king"
    /// gives "AL". An empty or all-space name gives "?".
    /// </summary>
    public static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var letters = parts.Take(2).Select(p => char.ToUpperInvariant(p[0])).ToArray();
        return letters.Length > 0 ? new string(letters) : "?";
    }

    /// <summary>
    /// Runs f on x and returns the same x, so an element can be set up inline inside an expression.
    /// </summary>
    public static T Also<T>(this T x, Action<T> f) { f(x); return x; }

    /// <summary>Keeps a pill border's corners fully rounded at any height.</summary>
    public static Microsoft.UI.Xaml.Controls.Border Pilled(this Microsoft.UI.Xaml.Controls.Border b)
    {
        // The radius is recalculated on every resize to half the new height, so the ends stay
        // round whatever height layout gives the border.
        b.SizeChanged += (_, e) => b.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
        return b;
    }

    /// <summary>Download-state affordance for a download button: determinate ring + centered glyph
    /// while queued/downloading, plain state glyph otherwise.</summary>
    public static UIElement DownloadGlyph(EvveTec.Core.DownloadEntry? e, double iconSize, double ringSize)
    {
        var p = Theme.P;
        // Downloading and Paused show a determinate ring. The value has a floor of 2 so some arc
        // shows at zero progress; Progress 0.37 gives 37.
        if (e is { Status: EvveTec.Core.DownloadStatus.Downloading or EvveTec.Core.DownloadStatus.Paused })
        {
            var grid = new Grid { Width = ringSize, Height = ringSize };
            grid.Children.Add(new ProgressRing
            {
                IsIndeterminate = false, Minimum = 0, Maximum = 100,
                Value = Math.Max(2, e.Progress * 100), Width = ringSize, Height = ringSize,
                Foreground = Theme.Brush(p.Accent), Background = Theme.Brush(p.Border),
                IsActive = true
            });
            // The center glyph shows pause while downloading and download while paused, sized at
            // 42% of the ring: ring 40 gives 17.
            grid.Children.Add(Icon(e.Status == EvveTec.Core.DownloadStatus.Downloading ? "pause" : "download",
                Math.Round(ringSize * 0.42), p.Accent));
            return grid;
        }
        // Completed shows a check in the Live color, and Failed shows the download glyph in
        // Accent. A null entry or any other status shows the download glyph in TextPrimary.
        string glyphColor = e?.Status == EvveTec.Core.DownloadStatus.Completed ? p.Live
            : e?.Status == EvveTec.Core.DownloadStatus.Failed ? p.Accent : p.TextPrimary;
        return Icon(e?.Status == EvveTec.Core.DownloadStatus.Completed ? "check" : "download", iconSize, glyphColor);
    }

    /// <summary>
    /// Returns the idle text for a null entry and for any status not listed, including Failed.
    /// </summary>
    public static string DownloadLabel(EvveTec.Core.DownloadEntry? e, string idle) => e?.Status switch
    {
        EvveTec.Core.DownloadStatus.Completed => "Downloaded",
        EvveTec.Core.DownloadStatus.Downloading => "Pause download",
        EvveTec.Core.DownloadStatus.Paused => "Resume download",
        _ => idle
    };

    // ---------- Horizontal swimlane helper ----------

    public static ScrollViewer HScroll(UIElement content)
    {
        // User panning and scroll bars are turned off. The wheel handler attached below is what
        // moves the content sideways.
        var sv = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };
        EnableHorizontalWheel(sv);
        return sv;
    }

    /// <summary>
    /// Scrolls the viewer horizontally from the mouse wheel: a horizontal wheel moves it directly,
    /// and a vertical wheel moves it while Shift is held.
    /// </summary>
    public static void EnableHorizontalWheel(ScrollViewer sv)
    {
        // With handledEventsToo, the handler still runs when a child element has already marked
        // the wheel event as handled.
        sv.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler((_, e) =>
        {
            var props = e.GetCurrentPoint(sv).Properties;
            // A vertical wheel without Shift returns early and leaves the event alone, so the
            // enclosing page keeps scrolling vertically.
            if (!props.IsHorizontalMouseWheel && (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Shift) == 0) return;
            int delta = props.MouseWheelDelta;
            // A horizontal wheel delta is added directly, and a vertical one is negated.
            // Wheel-down with Shift (delta -120) moves the content 120 to the right. The target is
            // clamped so it never goes below offset 0.
            double target = Math.Max(0, sv.HorizontalOffset + (props.IsHorizontalMouseWheel ? delta : -delta));
            sv.ChangeView(target, null, null, disableAnimation: true);
            // Marking the event handled stops parent scrollers from also acting on it.
            e.Handled = true;
        }), handledEventsToo: true);
    }

    /// <summary>
    /// Children are added in argument order; when no children are passed, the panel is empty.
    /// </summary>
    public static StackPanel HStack(double spacing, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>
    /// Children are added in argument order; Modal builds its cards with this helper.
    /// </summary>
    public static StackPanel VStack(double spacing, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>
    /// The cells are enumerated once into a list, and each item is itself the element to display.
    /// ItemsStretch None keeps every cell at its own width instead of widening it to fill the row.
    /// </summary>
    public static ItemsRepeater PosterGrid(IEnumerable<UIElement> cells, double cellW, double hGap, double vGap)
    {
        var items = cells.ToList();
        return new ItemsRepeater
        {
            ItemsSource = items,
            Layout = new UniformGridLayout
            {
                MinItemWidth = cellW,
                MinColumnSpacing = hGap,
                MinRowSpacing = vGap,
                ItemsStretch = UniformGridLayoutItemsStretch.None,
                MinItemHeight = 0
            },
            ItemTemplate = new ElementTemplateAdapter()
        };
    }
}

/// <summary>
/// GetElement hands back the data item itself, so each cell is the UIElement that was supplied to
/// PosterGrid.
/// </summary>
public sealed class ElementTemplateAdapter : IElementFactory
{
    // ItemsSource holds a fresh UIElement per item so layout height = content height.
    public UIElement GetElement(ElementFactoryGetArgs args) => (UIElement)args.Data!;
    /// <summary>
    /// Recycling does nothing, so elements are never pooled or reused between items.
    /// </summary>
    public void RecycleElement(ElementFactoryRecycleArgs args) { }
}
