/*
 * Builds one clickable row of a channel list as a four-column Grid: index number, logo poster, a
 * stacked name/now-playing/progress column, and a favourite heart button. The constructor wires
 * the callbacks: a tap outside the heart plays, a right tap opens the menu, and the heart raises
 * its own click. SetNowNext refreshes the programme text and progress bar from guide data.
 * RowFactory lets a virtualising list build rows by passing each item to a supplied delegate.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;

namespace EvveTec.Ui;

/// <summary>Channel row: number, logo, name, inline now-playing, progress, favourite.</summary>
internal sealed class ChannelRow : Grid
{
    private readonly TextBlock nowText = Ui.Text("", 11, "semi", Theme.P.TextSecondary, 0, 1, TextAlignment.Left);
    /// <summary>
    /// The fill sits inside the track. The track starts collapsed and the fill starts at zero width
    /// until SetNowNext reports a current programme.
    /// </summary>
    private readonly Border fill = new Border
        {
            Height = 3, Background = Theme.Brush(Theme.P.Accent),
            HorizontalAlignment = HorizontalAlignment.Left, Width = 0
        },
        track = new Border
        {
            Height = 3, Background = Theme.Brush("rgba(243,242,242,0.12)"),
            CornerRadius = new CornerRadius(2), Visibility = Visibility.Collapsed
        };
    private readonly Tap fav;
    public Channel Channel { get; }

    public ChannelRow(Channel ch, int index, bool selected, bool isFav, Action onPlay, Action onFav, Action onMenu)
    {
        Channel = ch;
        Palette p = Theme.P;
        ColumnSpacing = 12;
        Padding = new Thickness(14, 10, 10, 10);
        Background = Theme.Brush(selected ? p.AccentSoft : p.Surface1);
        CornerRadius = new CornerRadius(12);

        // The number column is a fixed 30 wide, the poster and heart columns size to their
        // content, and the third column takes the leftover width.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // number
        Children.Add(Ui.Also(Ui.Text((index + 1).ToString(), 11, "extra", p.TextTertiary, 0, 0,
                                     TextAlignment.Left), t => t.VerticalAlignment = VerticalAlignment.Center));

        Grid poster = Ui.Poster(ch.Logo, 46, 34, 8, ch.Name);
        Grid.SetColumn(poster, 1);
        Children.Add(poster);

        // The pattern matches whole words without regard to case, so "Sport HD" or "Film 4k" gets
        // the badge, but "HDTV" does not because no word boundary follows "HD".
        bool hasHd = System.Text.RegularExpressions.Regex.IsMatch(ch.Name, @"\b(HD|FHD|UHD|4K)\b",
                     System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        name.Children.Add(Ui.Also(Ui.Text(ch.Name, 13, "bold", maxLines: 1), t => t.MaxWidth = 170));
        if (hasHd) name.Children.Add(new Border
        {
            BorderBrush = Theme.Brush(p.Border), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1),
            Child = Ui.Text("HD", 8, "extra", p.TextSecondary, .06, 0, TextAlignment.Left)
        });

        track.Child = fill;
        var col = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(name); col.Children.Add(nowText); col.Children.Add(track);
        Grid.SetColumn(col, 2);
        Children.Add(col);

        fav = new Tap(Ui.Icon("heart", 15, isFav ? p.Accent : "rgba(243,242,242,0.45)", isFav), 0.82)
        { Padding = new Thickness(6) };
        fav.Named(isFav ? "Remove favourite" : "Add favourite");
        fav.Click += onFav;
        Grid.SetColumn(fav, 3);
        Children.Add(fav);

        // Tapped bubbles up from child elements, so taps that start on the heart or anything
        // inside it are skipped. Without this check, toggling a favourite would also start
        // playback.
        Tapped += (_, e) => { if (!ReferenceEquals(e.OriginalSource, fav) && !IsDescendant(e.OriginalSource as DependencyObject, fav)) onPlay(); };
        // Marking the event handled stops it from routing on to ancestor elements.
        RightTapped += (_, e) => { e.Handled = true; onMenu(); };
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }

    private static bool IsDescendant(DependencyObject? d, DependencyObject ancestor)
    {
        // Walks up the visual parents from the tapped element until it reaches the ancestor or
        // runs out of parents.
        for (; d != null; d = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d)) if (ReferenceEquals(d, ancestor)) return true;
        return false;
    }

    public void SetNowNext(NowNext? nn)
    {
        // If there is no guide data, or no current programme, the text is cleared and the bar is
        // hidden.
        if (nn?.Now == null) { nowText.Text = ""; track.Visibility = Visibility.Collapsed; return; }
        nowText.Text = nn.Now.Title + " · until " + Epg.FmtTime(nn.Now.End);
        track.Visibility = Visibility.Visible;
        // This is the elapsed fraction, clamped to 0..1. A zero or negative duration gives 0 and
        // avoids dividing by zero. For example, with start 1000, end 5000 and now 2000, the
        // fraction is 0.25 and the fill width is 60.
        double p = nn.Now.End > nn.Now.Start
            ? System.Math.Clamp((double)(Util.NowMs() - nn.Now.Start) / (nn.Now.End - nn.Now.Start), 0, 1) : 0;
        fill.Width = 240 * p;
    }
}

/// <summary>Element factory for virtualising channel lists.</summary>
internal sealed class RowFactory : IElementFactory
{
    private readonly Func<object, UIElement> make;
    public RowFactory(Func<object, UIElement> make) => this.make = make;
    public UIElement GetElement(ElementFactoryGetArgs args) => make(args.Data);
    /// <summary>
    /// Recycled elements are not kept, so every GetElement call depends on make to produce the
    /// element.
    /// </summary>
    public void RecycleElement(ElementFactoryRecycleArgs args) { }
}
