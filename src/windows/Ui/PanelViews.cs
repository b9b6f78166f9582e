/*
 * Builds three views that share one pattern: each constructor creates its child controls in code
 * and wires closures that keep small pieces of local state. UpgradePanel formats a typed licence
 * key, awaits License.Activate, and then either closes the modal or shows the error inline.
 * InterstitialView shows an ad card with a one-second DispatcherTimer that unlocks the skip button
 * and later calls `done` by itself. PersonPage draws a loading state first and starts three TMDB
 * requests together. When they finish, it rebuilds its whole scroll content from the fields that
 * Load filled.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using EvveTec.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;

namespace EvveTec.Ui;

/// The premium upsell modal body: license-key entry + activate, plus a
/// secondary button that opens the licence website in the browser.
public sealed class UpgradePanel : StackPanel
{
    public UpgradePanel()
    {
        var p = Theme.P;
        Spacing = 14;
        Children.Add(Ui.Kicker("EVVETEC PREMIUM", p.Accent));
        Children.Add(Ui.Title("Unlock everything", 24));
        Children.Add(Ui.Body("Search, downloads, the TV guide, buffer and speed controls, multiple profiles and no ads."));

        // The placeholder shows the grouped shape that the TextChanging handler below produces.
        var key = Field.Text("Licence key", "0000-0000-0000-0000");
        var err = Ui.Text("", 12, "semi", p.Accent, align: TextAlignment.Center);
        err.Visibility = Visibility.Collapsed;
        var go = Ui.PrimaryButton("ACTIVATE KEY");
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Auto-group the raw typed characters into the NNNN‑NNNN‑NNNN‑NNNN
        // shape the licence format uses.
        key.TextChanging += (s, _) =>
        {
            // Keeps only digits and at most sixteen of them, so pasted letters or dashes are
            // dropped before regrouping.
            var digits = new string(s.Text.Where(char.IsDigit).Take(16).ToArray());
            // Splits the digits into chunks of four, with a shorter last chunk. For example,
            // "12345" gives (5+3)/4 = 2 chunks, "1234" and "5", which become "1234-5".
            var f = string.Join("-",
                Enumerable.Range(0, (digits.Length + 3) / 4).Select(i => digits.Substring(i * 4, Math.Min(4, digits.Length - i * 4))));
            // Setting Text raises TextChanging again, but the second pass finds f equal to the
            // text and stops. The caret is moved to the end because replacing the text would
            // otherwise misplace it.
            if (f != s.Text) { s.Text = f; s.SelectionStart = f.Length; }
        };
        // Shared by the click and Enter paths, so a second trigger while a request is pending is
        // ignored.
        bool busy = false;
        async void Go()
        {
            if (busy) return;
            busy = true;
            go.Opacity = .5;
            err.Visibility = Visibility.Collapsed;
            // The flag and opacity are restored before the result is checked, so the button works
            // again after either outcome.
            var res = await License.Activate(key.Text.Trim());
            busy = false;
            go.Opacity = 1;
            if (res.Ok)
            {
                Modal.Close();
                Nav.ShowToast("Premium activated");
            }
            else
            {
                // Uses a generic message when the result carries no error text.
                err.Text = res.Error ?? "Activation failed. Please try again.";
                err.Visibility = Visibility.Visible;
            }
        }
        go.Click += Go;
        key.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) Go(); };
        Children.Add(Field.Labeled("HAVE A KEY?", key));
        Children.Add(err);
        Children.Add(go);

        // Falls back to a default site when the configured value yields null. Trailing slashes are
        // removed.
        var site = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? "https://license-server.example").TrimEnd('/');
        var upgrade = Ui.OutlineButton("GET A PLAN ON THE WEBSITE", "globe", () =>
        {
            // An unparsable address makes the button do nothing, with no message.
            if (!Uri.TryCreate(site, UriKind.Absolute, out var u)) return;
            _ = Launcher.LaunchUriAsync(u);
        }, false);
        upgrade.HorizontalAlignment = HorizontalAlignment.Stretch;
        Children.Add(upgrade);

        // Back out without activating.
        var cancel = Ui.OutlineButton("NOT NOW", onClick: Modal.Close, small: false);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        Children.Add(cancel);
    }
}

/// The mid-stream interstitial ad card. `done` fires once — from the skip
/// button, or from the safety timeout.
public sealed class InterstitialView : Grid
{
    public InterstitialView(TierAd ad, Action done)
    {
        var p = Theme.P;
        Background = Theme.Brush("#000000");
        // A negative configured delay is treated as zero, meaning the skip button is usable at
        // once.
        int skipAfter = Math.Max(0, Tier.Config.InterstitialSkipSec);
        // A separate countdown for the automatic close, starting at no less than 5 so the close
        // still happens later when skipping is immediate.
        int skipRemaining = Math.Max(skipAfter, 5);
        bool finished = false;
        // Guards `done` so it runs once, whether the skip button or the timer gets there first.
        void Finish() { if (finished) return; finished = true; done(); }

        var card = new StackPanel { Spacing = 16, MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        card.Children.Add(Ui.Kicker("SPONSORED", p.TextSecondary));
        if (!string.IsNullOrEmpty(ad.ImageUrl))
            card.Children.Add(Ui.Img(ad.ImageUrl, 680, 380, Stretch.Uniform));
        card.Children.Add(Ui.Title(ad.Title, 28, "#f3f2f2"));
        if (!string.IsNullOrEmpty(ad.Body))
            card.Children.Add(Ui.Body(ad.Body, "rgba(243,242,242,0.7)"));
        if (!string.IsNullOrEmpty(ad.LinkUrl))
        {
            var link = Ui.OutlineButton("LEARN MORE", onClick: () =>
            {
                Tier.TrackAd(ad.Id, "click");
                if (Uri.TryCreate(ad.LinkUrl, UriKind.Absolute, out var u)) _ = Launcher.LaunchUriAsync(u);
            });
            link.HorizontalAlignment = HorizontalAlignment.Left;
            card.Children.Add(link);
        }
        Children.Add(card);

        var skip = Ui.OutlineButton(skipAfter > 0 ? $"SKIP IN {skipAfter}" : "SKIP");
        skip.HorizontalAlignment = HorizontalAlignment.Right;
        skip.VerticalAlignment = VerticalAlignment.Bottom;
        skip.Margin = new Thickness(30);
        if (skipAfter > 0) skip.Opacity = .5;
        // Counts down the skip lock. It keeps falling below zero after unlocking, which does no
        // harm because only `left > 0` is tested.
        int left = skipAfter;
        // Clicks while the countdown is still positive are ignored.
        skip.Click += () => { if (left <= 0) Finish(); };
        Children.Add(skip);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            left--; skipRemaining--;
            // Rebuilds the button label every tick; at zero it switches to full opacity and plain
            // "SKIP".
            if (left > 0) skip.Child = Ui.Text($"SKIP IN {left}", 13, "extra", track: .04, align: TextAlignment.Center);
            else { skip.Opacity = 1; skip.Child = Ui.Text("SKIP", 13, "extra", track: .04, align: TextAlignment.Center); }
            // Safety net — if nobody skipped, close on its own; never trap the user.
            if (skipRemaining <= -25) { timer.Stop(); Finish(); }
        };
        // The timer runs only while the view is in the tree. If the view is reattached, the
        // counters resume where they stopped.
        Loaded += (_, _) => timer.Start();
        Unloaded += (_, _) => timer.Stop();
    }
}

/// Cast & crew bio page: biography, photos and credits loaded from TMDB.
public sealed class PersonPage : Grid
{
    private readonly PersonTarget target;
    private PersonDetails? person;
    private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private List<string> photos = [];
    /// <summary>
    /// Empty lists, so Render can read counts before or without a successful load.
    /// </summary>
    private PersonCredits credits = new([], [], []);
    /// <summary>
    /// Starts true so the first Render, called from the constructor, shows the spinner.
    /// </summary>
    private bool loading = true;
    private readonly CancellationTokenSource cts = new();

    public PersonPage(PersonTarget target)
    {
        this.target = target;
        Background = Theme.Brush(Theme.P.Bg);
        Children.Add(scroll);
        // Load checks this token after its awaits instead of passing it to the requests, so a page
        // that has left the tree is not rendered again.
        Unloaded += (_, _) => cts.Cancel();
        Render();
        _ = Load();
    }

    private async Task Load()
    {
        var keys = Tmdb.Keys();
        // Without keys there is nothing to fetch. Render then shows the licence message.
        if (keys.Count == 0) { loading = false; Render(); return; }
        try
        {
            var pTask = Tmdb.Person(target.TmdbId, keys);
            var iTask = Tmdb.PersonImages(target.TmdbId, keys);
            var cTask = Tmdb.PersonCreditsFor(target.TmdbId, keys);
            // The three requests run concurrently. If any of them throws, WhenAll throws, the
            // catch runs before any assignment, and all three fields keep their defaults.
            await Task.WhenAll(pTask, iTask, cTask);
            // A cancelled page returns here without clearing `loading` or rendering again.
            if (cts.IsCancellationRequested) return;
            person = pTask.Result;
            photos = iTask.Result;
            credits = cTask.Result;
        }
        catch { /* fall through to rendering whatever we have */ }
        loading = false;
        if (!cts.IsCancellationRequested) Render();
    }

    /// <summary>
    /// Builds a fresh panel each call and swaps it in as the scroll content, so calling it again
    /// replaces everything, including the back button.
    /// </summary>
    private void Render()
    {
        var p = Theme.P;
        var panel = new StackPanel { Background = Theme.Brush(p.Bg), Padding = new Thickness(Metrics.Pad, 22, Metrics.Pad, 44), Spacing = 18 };
        var back = Ui.OutlineButton("BACK", "chevronLeft", Nav.ClosePerson, false);
        back.Padding = new Thickness(14, 8, 14, 8); back.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(back);

        var head = new Grid { ColumnSpacing = 18 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        // Fetched values take precedence; the target's name and photo cover the time before
        // loading and any failed request.
        var photo = Ui.Poster(Tmdb.ImageUrl(person?.ProfilePath ?? target.ProfilePath, "w185"), 110, 110, 55, person?.Name ?? target.Name);
        head.Children.Add(photo);
        var meta = new[] { person?.Department, person?.PlaceOfBirth }.Where(s => !string.IsNullOrEmpty(s));
        var nameStack = Ui.VStack(7, Ui.Kicker("CAST", p.Accent), Ui.Text(person?.Name ?? target.Name, 30, "extra", track: -.03, lines: 3, align: TextAlignment.Center));
        if (meta.Any()) nameStack.Children.Add(Ui.Text(string.Join(" · ", meta), 12, "semi", p.TextSecondary, .04, 2, TextAlignment.Center));
        nameStack.VerticalAlignment = VerticalAlignment.Bottom; Grid.SetColumn(nameStack, 1);
        head.Children.Add(nameStack);
        panel.Children.Add(head);
        panel.Children.Add(Ui.Rule(p.BorderStrong, 2));

        // Checked before `loading`, so without keys the spinner never appears even though
        // `loading` starts true.
        if (Tmdb.Keys().Count == 0)
        {
            panel.Children.Add(Ui.Body("Cast bios, photos and filmography need a valid licence — check Settings → Advanced."));
            scroll.Content = panel;
            return;
        }
        if (loading)
        {
            panel.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32, Foreground = Theme.Brush(p.Accent), HorizontalAlignment = HorizontalAlignment.Left });
            scroll.Content = panel;
            return;
        }

        panel.Children.Add(Ui.Text((!string.IsNullOrEmpty(person?.Biography)) ? person.Biography! : "No biography was returned for this person. The credits below are matched against titles in your library.", 13, "regular", "rgba(243,242,242,0.72)", lines: 0, align: TextAlignment.Center));

        var stats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // All three stat cards are shown even when a count is zero; only the rails below are
        // skipped when empty.
        foreach (var (n, label) in new[] { (credits.KnownFor.Count, "KNOWN FOR"), (credits.Movies.Count, "MOVIE CREDITS"), (credits.Series.Count, "SERIES CREDITS") })
            stats.Children.Add(Ui.Card(Ui.VStack(3,
                Ui.Text(n.ToString(), 21, "extra", track: -.02, align: TextAlignment.Center),
                Ui.Text(label, 9, "extra", tone: p.TextSecondary, track: .11, align: TextAlignment.Center)),
            bg: p.Surface1, radius: 16, pad: new Thickness(20, 14, 28, 14)));
        panel.Children.Add(stats);

        if (credits.KnownFor.Count > 0) panel.Children.Add(CreditRail("KNOWN FOR", credits.KnownFor));

        if (photos.Count > 0)
        {
            var photoRail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            foreach (var path in photos)
                photoRail.Children.Add(new Border { CornerRadius = new CornerRadius(14), Child = Ui.Img(Tmdb.ImageUrl(path, "w342"), 150, 225, Stretch.UniformToFill) });
            panel.Children.Add(Ui.VStack(0, Ui.SectionHeader("PHOTOS", photos.Count.ToString(), null, "SEE ALL"), Ui.HScroll(photoRail)));
        }
        if (credits.Movies.Count > 0) panel.Children.Add(CreditRail("MOVIES", credits.Movies));
        if (credits.Series.Count > 0) panel.Children.Add(CreditRail("SERIES", credits.Series));

        scroll.Content = panel;
    }

    /// <summary>
    /// Static helper that builds a titled horizontal rail of poster cards; PersonPage uses it for
    /// known-for, movie and series credits.
    /// </summary>
    private static UIElement CreditRail(string title, List<CreditItem> items)
    {
        var p = Theme.P;
        var rail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        foreach (var item in items)
        {
            var card = new StackPanel { Width = 120, Spacing = 2 };
            card.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14), BorderBrush = Theme.Brush(p.Border), BorderThickness = new Thickness(1),
                Child = Ui.Poster(Tmdb.ImageUrl(item.PosterPath, "w342"), 118, 177, 13, item.Title),
            });
            card.Children.Add(Ui.Text(item.Title, 11, "semi", lines: 2, align: TextAlignment.Center)
                .Also(t => t.Margin = new Thickness(0, 6, 0, 0)));
            // Joins year and character with a dot, skipping empty parts. For example, Year "2019"
            // with an empty Character gives just "2019".
            card.Children.Add(Ui.Text(string.Join(" · ", new[] { item.Year, item.Character }.Where(s => !string.IsNullOrEmpty(s))), 9, "extra", p.TextSecondary, .04, 1, TextAlignment.Center));
            rail.Children.Add(card);
        }
        // The header shows the item count next to the title.
        return Ui.VStack(0, Ui.SectionHeader(title, items.Count.ToString(), null, "SEE ALL"), Ui.HScroll(rail));
    }
}
