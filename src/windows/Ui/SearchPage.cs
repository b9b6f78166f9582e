/*
 * Runs a debounced search over the connected Xtream provider and shows the merged results as a
 * grid of poster cards. Typing, chip taps and resizes all go through Schedule, which cancels the
 * previous search's token so only the newest Run updates the page. OnShown reloads the provider's
 * server list when the credentials key changes. While a list with more than one server is loaded,
 * a search waits until one is picked and then goes to that server. Otherwise it falls back to up
 * to three parallel catalog fetches, which are scored, filtered and capped at 300 cards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;
using static EvveTec.Core.Xtream;

namespace EvveTec.Ui;

public sealed class SearchPage : Grid
{
    /// <summary>
    /// Sets which catalogs are queried; on the server path its name, lowercased, is sent as the
    /// kind string (for example "movie").
    /// </summary>
    private enum Kind
    {
    	All,
    	Live,
    	Movie,
    	Series
    }

    private Kind kind = Kind.All;
    private readonly TextBox box = new();
    private readonly StackPanel chipHost = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly StackPanel serverHost = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly StackPanel suggestHost = new() { Spacing = 10 };
    private readonly TextBlock status = Ui.Text("", 12, "semi", Theme.P.TextSecondary, 0, 0, TextAlignment.Left);
    private readonly ObservableCollection<UIElement> cells = [];
    private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ProgressRing spinner = new() { IsActive = false, Width = 28, Height = 28, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Null until a server fetch for the current credentials completes; with more than one entry,
    /// searching is blocked until serverId is set.
    /// </summary>
    private List<NovaServer>? servers;
    private string? serverId;
    /// <summary>
    /// Token source of the newest search; Schedule cancels it before replacing it, so stale runs
    /// see cancellation.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Credentials key the server list was last loaded for; resetting it to empty forces OnShown to
    /// reload.
    /// </summary>
    private string lastCredsKey = "";

    public SearchPage()
    {
        var c = Theme.P;
        var column = new StackPanel
        {
            Background = Theme.Brush(c.Bg),
            Padding = new Thickness(Metrics.Pad, 22, Metrics.Pad, 40),
            Spacing = 14,
        };
        column.Children.Add(Ui.Title("SEARCH"));

        box.PlaceholderText = "Channels, movies, series";
        box.Background = Theme.Brush(c.Surface1);
        box.Foreground = Theme.Brush(c.TextPrimary);
        box.BorderBrush = Theme.Brush(c.BorderStrong);
        box.CornerRadius = new CornerRadius(22);
        box.Padding = new Thickness(18, 12, 18, 12);
        box.FontSize = Math.Round(15 * Ui.Scale);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(box, "Search");
        // Every keystroke restarts the default 250 ms debounce, so only a pause in typing reaches
        // the network.
        box.TextChanged += (_, _) => Schedule();
        box.KeyDown += (_, e) =>
        {
            // Enter only records the term in history; the search itself was already scheduled by
            // TextChanged.
            if (e.Key == Windows.System.VirtualKey.Enter) AppState.AddSearchTerm(box.Text);
        };
        column.Children.Add(box);
        column.Children.Add(Ui.HScroll(serverHost));
        column.Children.Add(Ui.HScroll(chipHost));
        column.Children.Add(status);
        column.Children.Add(suggestHost);
        column.Children.Add(spinner);
        column.Children.Add(new ItemsRepeater
        {
            ItemsSource = cells,
            ItemTemplate = new ElementTemplateAdapter(),
            Layout = new UniformGridLayout
            {
                MinItemWidth = 140,
                MinColumnSpacing = 14,
                MinRowSpacing = 20,
                ItemsStretch = UniformGridLayoutItemsStretch.None,
            },
        });
        scroll.Content = column;
        Children.Add(scroll);

        BuildChips();
        // Clearing lastCredsKey makes OnShown refetch servers even when the new playlist has the
        // same key; the handler is queued onto the UI thread.
        AppState.PlaylistChanged += () => DispatcherQueue?.TryEnqueue(() => { lastCredsKey = ""; OnShown(); });
        // Results are rebuilt immediately after a resize, so card widths match the new window; an
        // empty grid is left alone.
        Nav.Resized += () => DispatcherQueue?.TryEnqueue(() => { if (cells.Count > 0) Schedule(0); });
    }

    public void OnShown()
    {
        box.Focus(FocusState.Programmatic);
        BuildSuggestions();

        var creds = AppState.Creds;
        var key = creds?.Key ?? "";
        if (key == lastCredsKey) return;
        lastCredsKey = key;
        // Until the new list arrives, servers is null, so a search in the meantime uses the plain
        // catalog fetches.
        servers = null;
        serverId = null;
        BuildServers();
        if (creds != null)
            _ = Task.Run(async () =>
            {
                // The fetch runs off the UI thread; the result is applied back on the dispatcher.
                var list = await Xtream.FetchNovaServers(creds);
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (key != lastCredsKey) return;   // a newer provider's fetch owns the list
                    servers = list;
                    // A single server is picked automatically; with several, the user must choose
                    // one before searching.
                    if (list?.Count == 1) serverId = list[0].Id;
                    BuildServers();
                });
            });
    }

    /// <summary>
    /// Rebuilds all four chips so the highlight follows the current kind; a tap searches at once
    /// with no debounce.
    /// </summary>
    private void BuildChips()
    {
        chipHost.Children.Clear();
        foreach (var (k, name) in new (Kind, string)[]
            { (Kind.All, "ALL"), (Kind.Live, "LIVE"), (Kind.Movie, "MOVIES"), (Kind.Series, "SERIES") })
        {
            chipHost.Children.Add(Ui.Chip(name, kind == k, () =>
                    {
                        kind = k;
                        BuildChips();
                        Schedule(0);
                    }));
        }
    }

    private void BuildServers()
    {
        serverHost.Children.Clear();
        // Server chips appear only when there is a real choice, that is two or more servers.
        if (servers == null || servers.Count <= 1) return;
        foreach (var s in servers)
        {
            // Each chip's closure captures its own server's id.
            var id = s.Id;
            serverHost.Children.Add(Ui.Chip(s.Name.ToUpperInvariant(), serverId == id, () =>
                    {
                        serverId = id;
                        BuildServers();
                        Schedule(0);
                    }));
        }
    }

    private void BuildSuggestions()
    {
        suggestHost.Children.Clear();
        // Recent terms show only while the box is blank, at most six of them.
        if (!string.IsNullOrWhiteSpace(box.Text) || AppState.SearchHistory.Count == 0) return;
        suggestHost.Children.Add(Ui.Kicker("RECENT"));
        foreach (var t in AppState.SearchHistory.Take(6))
        {
            var row = new Tap(Ui.HStack(10, Ui.Icon("search", 13, Theme.P.TextTertiary), Ui.Text(t, 13, "semi")), 0.82)
            {
                Padding = new Thickness(0, 6, 0, 6)
            }.Named(t);
            // Setting the text fires TextChanged, which schedules the search for that term.
            row.Click += () => box.Text = t;
            suggestHost.Children.Add(row);
        }
    }

    /// <summary>
    /// Run is started without awaiting; a pending or running search is cancelled first, so results
    /// from an older term never overwrite newer ones.
    /// </summary>
    private void Schedule(int delay = 250)
    {
        cts?.Cancel();
        var c = cts = new CancellationTokenSource();
        _ = Run(c.Token, delay);
    }

    private async Task Run(CancellationToken ct, int delay)
    {
        var term = box.Text.Trim();
        var creds = AppState.Creds;
        BuildSuggestions();
        // These cases clear the grid at once, before any delay, and show why nothing is searched.
        if (term.Length == 0 || creds == null || servers is { Count: > 1 } && serverId == null)
        {
            cells.Clear();
            spinner.IsActive = false;
            spinner.Visibility = Visibility.Collapsed;
            status.Text = creds == null ? "Connect an Xtream provider to search."
                : servers is { Count: > 1 } && serverId == null ? "Select a server to search." : "";
            return;
        }
        // A cancellation during the debounce ends this run quietly; the newer run takes over.
        try { await Task.Delay(delay, ct); } catch { return; }
        spinner.IsActive = true;
        spinner.Visibility = Visibility.Visible;
        status.Text = "";
        try
        {
            List<Movie> movies;
            List<Series> series;
            List<Channel> live;
            if (servers != null && serverId != null)
            {
                var r = await Xtream.SearchNovaServer(creds, serverId, term, kind.ToString().ToLowerInvariant());
                movies = r.Movies;
                series = r.Series;
                live = r.Channels;
            }
            else
            {
                // Kinds not selected become already-completed empty tasks, so WhenAll and the
                // merging below stay uniform.
                var mT = kind is Kind.All or Kind.Movie
                    ? Xtream.FetchVodStreams(creds, "", 30000, 1, 300, term)
                    : Task.FromResult(new List<Movie>());
                var sT = kind is Kind.All or Kind.Series
                    ? Xtream.FetchSeries(creds, "", 30000, 1, 300, term)
                    : Task.FromResult(new List<Series>());
                var cT = kind is Kind.All or Kind.Live
                    ? Xtream.FetchStreams(creds, null, 30000, 1, 100, term)
                    : Task.FromResult(new List<Channel>());
                await Task.WhenAll(mT, sT, cT);
                movies = mT.Result;
                series = sT.Result;
                live = cT.Result;
            }
            // A result that arrives after a newer search started is discarded.
            if (ct.IsCancellationRequested) return;
            var scored = new List<(PosterItem, double, int)>();
            foreach (var m in movies)
            {
                var item = Catalog.ToPoster(creds, m);
                item.Subtitle = string.Join(" · ", new[] { Catalog.Year(m.Added), "MOVIE" }
                    .Where(x => x != null));
                // An unparsable year becomes 0, so such items sort after dated items with the same
                // score.
                scored.Add((item, Catalog.ProviderScore(m.Rating),
                    int.TryParse(Catalog.Year(m.Added), out var y) ? y : 0));
            }
            foreach (var s in series)
            {
                var item = Catalog.ToPoster(s);
                item.Subtitle = string.Join(" · ", new[] { Catalog.Year(s.ReleaseDate), "SERIES" }
                    .Where(x => x != null));
                scored.Add((item, Catalog.ProviderScore(s.Rating),
                    int.TryParse(Catalog.Year(s.ReleaseDate), out var y) ? y : 0));
            }
            foreach (var ch in live)
            {
                var item = Catalog.ToPoster(creds, ch);
                item.Subtitle = "LIVE";
                // Providers don't notably order live search results; keep theirs.
                scored.Add((item, 0, 0));
            }
            var hide = Adult.ShouldHide();
            var hidden = AppState.HiddenKeys();
            // Sorting happens before filtering, and the 300 cap applies to what survives the
            // adult, hidden and age filters.
            var sorted = scored
                .OrderByDescending(r => r.Item2).ThenByDescending(r => r.Item3)
                .Select(r => r.Item1)
                .Where(i => !(hide && Adult.IsAdultName(i.Name))
                    && !hidden.Contains(AppState.KeyOf(i.Kind, i.Id))
                    && !AgePolicy.Blocked(i.Age))
                .Take(300).ToList();
            // Example: an inner width of 900 gives round(900/150) = 6 columns, and width =
            // floor((900 - 14*5)/6) = 138; the column count is clamped to 3..10.
            var inner = Math.Max(0, Nav.WindowWidth - Metrics.Pad * 2);
            var cols = Math.Clamp((int)Math.Round(inner / 150.0), 3, 10);
            var width = Math.Floor((inner - 14.0 * (cols - 1)) / cols);
            cells.Clear();
            foreach (var item in sorted)
                cells.Add(Widgets.PosterCard(item, width, onChanged: () => Schedule(0)));
            // The grid's minimum item width is matched to the computed card width so the layout
            // keeps that column count.
            if (scroll.Content is StackPanel panel && panel.Children.OfType<ItemsRepeater>().FirstOrDefault()?.Layout
                    is UniformGridLayout g)
                g.MinItemWidth = width;
            // Example: zero results shows the term in quotes; otherwise the count, such as "42
            // RESULTS".
            status.Text = sorted.Count == 0 ? "No results for “" + term + "”." : $"{sorted.Count} RESULTS";
        }
        catch (Exception e)
        {
            // Errors are shown only for the current search; a cancelled one leaves the newer run's
            // output untouched.
            if (!ct.IsCancellationRequested)
            {
                status.Text = Providers.Describe(e);
                cells.Clear();
            }
        }
        finally
        {
            if (!ct.IsCancellationRequested)   // a newer search still loading keeps the spinner
            {
                spinner.IsActive = false;
                spinner.Visibility = Visibility.Collapsed;
            }
        }
    }
}
