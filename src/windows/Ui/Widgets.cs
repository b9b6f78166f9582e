using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using EvveTec.Core;
using Windows.UI;

namespace EvveTec.Ui;

public static class Widgets
{
    /// <summary>
    /// Any kind other than Live, Movie or Series is labelled "EPISODE".
    /// </summary>
    public static PosterItem FromFavorite(FavoriteEntry f) => new()
    {
        Id = f.Id,
        Name = f.Name,
        Logo = f.Logo,
        Kind = f.Kind,
        Url = f.Url,
        ParentId = f.ParentId,
        Subtitle = f.Kind switch { ContentKind.Live => "LIVE", ContentKind.Movie => "MOVIE", ContentKind.Series => "SERIES", _ => "EPISODE" },
    };

    /// <summary>Open an item the way its row would: channels play, VOD goes to its detail.</summary>
    public static void OpenItem(PosterItem it)
    {
        // Live channels and episodes with an empty Url do nothing when opened; movies and series
        // always open their detail page, with or without a Url.
        switch (it.Kind)
        {
            case ContentKind.Live:
                if (!string.IsNullOrEmpty(it.Url))
                    Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Live, Id = it.Id, Name = it.Name, Url = it.Url, Logo = it.Logo });
                break;
            case ContentKind.Movie:
            case ContentKind.Series:
                // When the item has no container extension of its own, it is derived from its Url.
                Nav.OpenDetail(new DetailTarget { Kind = it.Kind, Id = it.Id, Name = it.Name, Logo = it.Logo, ContainerExtension = it.ContainerExtension ?? Xtream.UrlContainerExtension(it.Url) });
                break;
            case ContentKind.Episode:
                if (!string.IsNullOrEmpty(it.Url))
                    Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Episode, Id = it.Id, Name = it.Name, Url = it.Url, Logo = it.Logo, ParentId = it.ParentId });
                break;
        }
    }

    /// <summary>The right-click menu for a tile.</summary>
    public static void ShowMenu(PosterItem it, Action? changed = null)
    {
        // Only movies and series get an open action; other kinds pass null.
        ItemMenu.Present(it, onChanged: changed,
            onOpen: it.Kind is ContentKind.Movie or ContentKind.Series ? (() => OpenItem(it)) : null);
    }

    /// <summary>
    /// A poster tile: 2:3 art with the title + type under it. Click opens the item;
    /// right-click opens the shared action menu (favourite, hide, open). Matches the
    /// native Windows poster — overlay text was read as clutter, so it lives below.
    /// <paramref name="compact"/> trims the label for grid density; <paramref name="posterH"/>
    /// makes it wider than 2:3 for channel, "keep watching" and continue-playing tiles.
    /// </summary>
    public static UIElement PosterCard(PosterItem item, double posterW, Action<PosterItem>? onOpen = null, Action? onChanged = null, int? rank = null, bool grid = false, bool compact = false, double? posterH = null)
    {
        var t = Theme.P;
        // With no posterH the art is 2:3, e.g. posterW 120 gives a height of 180.
        double ph = posterH ?? Math.Round(posterW * 1.5);

        var artFrame = new Grid
        {
            Width = posterW, Height = ph,
            CornerRadius = new CornerRadius(14),
            BorderBrush = Theme.Brush(t.Border), BorderThickness = new Thickness(1),
        };
        // Same radius as the frame's corners, so the art follows its rounded edge.
        artFrame.Children.Add(Ui.Poster(item.Logo, posterW, ph, 14, item.Name));

        // The badge appears only when a rank is given; PosterRail passes 1-based positions.
        if (rank is { } r)
        {
            var badge = new Border
            {
                Background = Theme.Brush("rgba(14,13,12,0.85)"),
                CornerRadius = new CornerRadius(999), Padding = new Thickness(11, 3, 11, 3),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(6),
                Child = Ui.Text(r.ToString(), 19, "extra", "#f3f2f2", -0.03),
            };
            artFrame.Children.Add(Ui.Pilled(badge));
        }

        // Densest row (4-across editorial grid) gets the smallest text; airy 3-across and
        // browse columns get the native 12pt. Richer in the grid than on promo/continue rows.
        double titleSize = grid ? (compact ? 10 : 11) : 12, subSize = grid ? (compact ? 8 : 9) : 10;
        var stack = new StackPanel { Width = posterW, Spacing = 2 };
        stack.Children.Add(artFrame);
        var title = Ui.Text(item.Name, titleSize, "semi", t.TextPrimary, 0, 2);
        title.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(title);
        // A null or empty subtitle adds no line, leaving the title alone under the art.
        var sub = item.Subtitle ?? "";
        if (sub.Length > 0)
            stack.Children.Add(Ui.Text(sub, subSize, grid ? "extra" : "semi", t.TextSecondary, 0.05, 1));

        var tap = new Tap(stack, 0.88);        // lift the poster art only — the text stays put
        tap.Named(item.Name);
        // A caller's onOpen replaces the default open behaviour.
        tap.Click += () => (onOpen ?? OpenItem)(item);
        // Right-click / the app Menu key — the shared action sheet.
        tap.RightClick += () => ShowMenu(item, onChanged);
        // The Application (context menu) key opens the same menu as right-click, so it can be
        // reached without a mouse.
        tap.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Application) ShowMenu(item, onChanged); };
        return tap;
    }

    /// <summary>A horizontal strip of posters with a title row.</summary>
    public static UIElement PosterRail(string title, IReadOnlyList<PosterItem> items, bool numbered = false, Action? onChanged = null, string? meta = null)
    {
        // An empty list gives an empty element, so no header or arrows are shown.
        if (items.Count == 0) return new Grid();
        double w = numbered ? Metrics.TileW : Metrics.PosterW;
        double gap = Metrics.Gap;
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap, Padding = new Thickness(Metrics.Pad, 0, Metrics.Pad, 0) };
        for (int i = 0; i < items.Count; i++)
            strip.Children.Add(PosterCard(items[i], w, rank: numbered ? i + 1 : null, onChanged: onChanged));
        // Each arrow press scrolls three tiles with their gaps, e.g. width 120 and gap 12 give
        // 396.
        return RailShell(title, strip, (w + gap) * 3, meta);
    }

    /// <summary>Header + an arrow-cycling horizontal scroller around any cell row.</summary>
    public static UIElement RailShell(string title, UIElement content, double jump, string? meta = null)
    {
        var scroller = Ui.HScroll(content);
        Tap Arrow(string glyph, int dir)
        {
            var b = new Tap(Ui.Icon(glyph, 12, Theme.P.TextSecondary), 0.82)
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                BorderBrush = Theme.Brush(Theme.P.Border), BorderThickness = new Thickness(1),
            };
            b.Named(dir < 0 ? "Scroll left" : "Scroll right");
            // Scrolling left stops at offset 0.
            b.Click += () => scroller.ChangeView(Math.Max(0, scroller.HorizontalOffset + dir * jump), null, null, false);
            return b;
        }
        var head = new Grid { Padding = new Thickness(Metrics.Pad, 0, Metrics.Pad, 12) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Ui.RailLabel(title));
        var rightStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        if (meta != null) rightStack.Children.Add(Ui.Text(meta, 10, "semi", Theme.P.TextTertiary, 0.08));
        rightStack.Children.Add(Arrow("chevronLeft", -1));
        rightStack.Children.Add(Arrow("chevronRight", 1));
        // The arrows sit in the auto-width column; the title takes the rest.
        Grid.SetColumn(rightStack, 1);
        head.Children.Add(rightStack);
        var outer = new StackPanel { Spacing = 0, Margin = new Thickness(0, 0, 0, 28) };
        outer.Children.Add(head);
        outer.Children.Add(scroller);
        return outer;
    }

    // ── Tiers + ads ───────────────────────────────────────────────────────────
    /// <summary>The first enabled banner ad, or an empty row.</summary>
    public static UIElement AdBanner()
    {
        var ad = Tier.BannerAd();
        if (ad == null) return new Grid();
        // The impression is counted each time this row is built.
        Tier.TrackAd(ad.Id, "impression");
        var row = new Grid { ColumnSpacing = 14, Padding = new Thickness(16) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // Without an image, the auto-width first column is empty and the text still sits in column
        // 1.
        if (!string.IsNullOrEmpty(ad.ImageUrl))
            row.Children.Add(Ui.Img(ad.ImageUrl, 120, 68, Stretch.UniformToFill));
        var copy = Ui.VStack(3,
            Ui.Kicker("SPONSORED"),
            Ui.Text(ad.Title, 14, "extra", null, 0, 1));
        if (!string.IsNullOrEmpty(ad.Body)) copy.Children.Add(Ui.Text(ad.Body, 11, "regular", Theme.P.TextSecondary, 0, 2));
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        var card = Ui.Card(row, Theme.P.Surface1, 14, Theme.P.Border);
        var tap = new Tap(card, 0.82) { Margin = new Thickness(Metrics.Pad, 0, Metrics.Pad, 28) };
        tap.Click += () =>
        {
            // The click is counted even when the link can't be opened.
            Tier.TrackAd(ad.Id, "click");
            // Only an absolute URL is launched; the launch isn't awaited, so a failure never
            // reaches the click handler.
            if (Uri.TryCreate(ad.LinkUrl, UriKind.Absolute, out var u))
                _ = Windows.System.Launcher.LaunchUriAsync(u);
        };
        return tap;
    }
}
