/*
 * Builds the fixed-height top navigation bar with four columns. The columns hold the logo, the tab
 * strip, a star-sized spacer that pushes the last column to the right edge, and a right-aligned
 * cluster with search, settings and the profile button. Every clickable item is a Tap whose Click
 * routes to Nav: tabs and search go to Nav.GoTab, and the profile button goes to Nav.OpenProfiles.
 * Colors come from Theme.P at construction, so a settings change only shows in a newly built
 * TopNav.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;

namespace EvveTec.Ui;

public sealed class TopNav : Grid
{
    static readonly (Tab Tab, string Label)[] Items =
    {
        (Tab.Home, "HOME"), (Tab.Live, "LIVE TV"), (Tab.Guide, "GUIDE"), (Tab.Library, "LIBRARY"),
    };

    public TopNav(Tab current)
    {
        var p = Theme.P;
        Height = Metrics.NavH;
        Background = Theme.Brush(p.Surface1);
        BorderBrush = Theme.Brush(p.Border);
        BorderThickness = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(Metrics.Pad, 0, Metrics.Pad, 0);
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // logo
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // tabs
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // search + settings + profile

        // Logo.
        var logo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
        logo.Children.Add(Ui.Text("EVVETEC", 17, "extra", p.TextPrimary, -0.02, maxLines: 0));
        logo.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = Theme.Brush(p.Accent), VerticalAlignment = VerticalAlignment.Center });
        Children.Add(logo);

        // Tabs.
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 28, Margin = new Thickness(40, 0, 0, 0) };
        foreach (var (tab, label) in Items)
        {
            // The active tab gets primary text and an accent underline. The other tabs keep the
            // same 2-pixel bottom border in a transparent brush, so labels do not shift when the
            // selection changes.
            bool active = current == tab;
            var t = new Tap(Ui.Text(label, 12, "extra", active ? p.TextPrimary : p.TextTab, 0.14, maxLines: 0), hoverOpacity: 0.82)
            {
                BorderBrush = Theme.Brush(active ? p.Accent : "transparent"),
                BorderThickness = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Stretch,
            }.Named(label);
            ((FrameworkElement)t.Child).VerticalAlignment = VerticalAlignment.Center;
            // The handler captures this per-item copy of the tab.
            var dest = tab;
            t.Click += () => Nav.GoTab(dest);
            tabs.Children.Add(t);
        }
        Grid.SetColumn(tabs, 1);
        Children.Add(tabs);

        // Right cluster.
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var search = new Tap(Ui.HStack(10, new UIElement[] {
            Ui.Icon("search", 15, p.TextSecondary),
            Ui.Text("Search channels, films, series", 12, "semi", p.TextSecondary, maxLines: 1),
            Ui.Text("Ctrl K", 10, "extra", p.TextTertiary, 0.06, maxLines: 0),
        }), hoverOpacity: 0.82)
        {
            // A CornerRadius of 999 is at least 500, so Tap's SizeChanged handler resets it to
            // half the measured height, which gives a pill shape.
            Width = Metrics.SearchW,
            Background = Theme.Brush(p.Surface2),
            BorderBrush = Theme.Brush(p.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 9, 14, 9),
        }.Named("Search");
        search.Click += () => Nav.GoTab(Tab.Search);
        right.Children.Add(search);

        var gear = new Tap(Ui.Icon("settings", 19, p.TextSecondary), hoverOpacity: 0.82) { Padding = new Thickness(6) }.Named("Settings");
        gear.Click += () => Nav.GoTab(Tab.Settings);
        right.Children.Add(gear);

        var prof = AppState.ActiveProfile;
        // The avatar uses the profile's own color when it has one, otherwise the accent. Its
        // initial is the first character of the name in uppercase, or "?" for a missing or empty
        // name. The initial is drawn in white on a profile color, or in AccentText on the accent,
        // so it stays readable.
        var avatar = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = Theme.Brush(prof?.Avatar ?? p.Accent),
            Child = Ui.Also(Ui.Text(string.IsNullOrEmpty(prof?.Name) ? "?" : prof!.Name[..1].ToUpperInvariant(), 13, "extra", prof?.Avatar != null ? "#ffffff" : p.AccentText, align: TextAlignment.Center),
                t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }) };
        // The name falls back to "—" without a profile, and its width is capped at 110 so a long
        // name cannot widen the cluster.
        var profBtn = new Tap(Ui.HStack(9, new UIElement[] { avatar, Ui.Also(Ui.Text(prof?.Name ?? "—", 12, "bold", p.TextSecondary, 0.04, maxLines: 1), t => { t.MaxWidth = 110; t.VerticalAlignment = VerticalAlignment.Center; }) }), hoverOpacity: 0.82) { Padding = new Thickness(4) }.Named("Switch profile");
        profBtn.Click += Nav.OpenProfiles;
        right.Children.Add(profBtn);

        Grid.SetColumn(right, 3);
        Children.Add(right);
    }
}
