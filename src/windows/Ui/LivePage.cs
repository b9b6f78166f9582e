/*
 * Shows the live TV page: a sidebar with category chips and a virtualised channel list, and a main
 * pane previewing one channel with its now/next guide data. InitAsync loads categories, either
 * from Xtream when credentials exist or by parsing an M3U playlist and grouping channels by group
 * title, then picks the first category the adult filter keeps. SelectCat loads that category's
 * channels. A generation counter drops results from superseded category loads and guide fetches.
 * Guide data is requested lazily as rows are realised, at most three fetches at a time, cached in
 * nowNext and pushed to realised rows.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using EvveTec.Core;
using Windows.Foundation;

namespace EvveTec.Ui;

public sealed class LivePage : Grid
{
    /// <summary>
    /// Categories currently offered, and the id of the selected one, which SelectCat sets before
    /// loading.
    /// </summary>
    List<Category> cats = new(); string? selCat;
    /// <summary>
    /// Full parsed M3U channel list, filled only when not in Xtream mode; categories and
    /// per-category lists are derived from it.
    /// </summary>
    List<Channel> all = new();
    /// <summary>
    /// Channels of the selected category before adult and hidden filtering; Visible applies those
    /// filters.
    /// </summary>
    List<Channel> channels = new();
    Channel? preview;
    /// <summary>
    /// initialised makes OnShown load only once, until a playlist change clears it.
    /// </summary>
    bool loadingCats, loadingStreams, initialised;
    string? err;

    /// <summary>
    /// nowNext caches guide data by channel id; rows maps ids to realised rows so late results can
    /// reach them.
    /// </summary>
    readonly Dictionary<string, NowNext> nowNext = new();
    readonly Dictionary<string, ChannelRow> rows = new();
    /// <summary>
    /// wanted holds ids already requested since the last ResetEpg, so each channel is fetched once;
    /// queue holds ids not yet started.
    /// </summary>
    readonly HashSet<string> wanted = new();
    readonly Queue<string> queue = new();
    /// <summary>
    /// inflight counts running guide fetches; generation is bumped by each SelectCat and checked by
    /// async continuations to spot stale results.
    /// </summary>
    int inflight, generation;

    readonly StackPanel catHost = new() { Orientation = Orientation.Horizontal };
    readonly WrapCats catWrap = new();
    readonly ItemsRepeater list = new() { Layout = new StackLayout { Spacing = 6 } };
    readonly TextBlock countText = Ui.Text("0", 10, "extra", Theme.P.TextTertiary, 0.08, 0, TextAlignment.Center);
    readonly TextBlock listStatus = Ui.Text("", 12, "regular", Theme.P.TextSecondary, 0, 0, TextAlignment.Center);
    readonly ProgressRing listSpinner = new() { IsActive = false, Width = 36, Height = 36, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center };
    readonly ScrollViewer main = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly Border sidebar = new();

    public LivePage()
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Metrics.ChListW) });
        ColumnDefinitions.Add(new ColumnDefinition());
        var p = Theme.P;

        // Channel items become ChannelRows; any other item gets an empty Grid.
        list.ItemTemplate = new RowFactory(o => o is Channel c ? BuildRow(c) : new Grid());
        list.ElementPrepared += (_, e) =>
        {
            // A realised row is registered for later guide updates, its guide data is requested,
            // and any cached data is applied at once.
            if (e.Element is ChannelRow row) { rows[row.Channel.Id] = row; Request(row.Channel.Id);
                if (nowNext.TryGetValue(row.Channel.Id, out var nn)) row.SetNowNext(nn); }
        };
        list.ElementClearing += (_, e) =>
        {
            // Rows leaving the repeater are unregistered, so only realised rows receive guide
            // updates.
            if (e.Element is ChannelRow row) rows.Remove(row.Channel.Id);
        };

        // Sidebar
        var sbGrid = new Grid { Background = Theme.Brush(p.Surface1), BorderBrush = Theme.Brush(p.Border), BorderThickness = new(0, 0, 1, 0) };
        sbGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The chip area takes a 0.3 star share of the height but never more than 190 px; the list
        // gets the rest.
        sbGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star), MaxHeight = 190 });
        sbGrid.RowDefinitions.Add(new RowDefinition());

        var head = new Grid { Padding = new(16, 16, 16, 10) };
        head.ColumnDefinitions.Add(new ColumnDefinition()); head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Ui.RailLabel("CHANNELS"));
        Grid.SetColumn(countText, 1); head.Children.Add(countText);
        sbGrid.Children.Add(head);

        var catScroll = new ScrollViewer { Content = catWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(16, 0, 16, 8) };
        Grid.SetRow(catScroll, 1); sbGrid.Children.Add(catScroll);

        var listGrid = new Grid { BorderBrush = Theme.Brush(p.Border), BorderThickness = new(0, 1, 0, 0) };
        listGrid.Children.Add(new ScrollViewer { Content = new StackPanel { Children = { listSpinner, listStatus, list }, Padding = new(10, 10, 10, 20) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetRow(listGrid, 2); sbGrid.Children.Add(listGrid);
        sidebar.Child = sbGrid;
        Children.Add(sidebar);

        Grid.SetColumn(main, 1); Children.Add(main);
        // A playlist change clears initialised and reloads at once; the ?. skips the reload if the
        // page has no dispatcher queue.
        AppState.PlaylistChanged += () => DispatcherQueue?.TryEnqueue(() => { initialised = false; OnShown(); });
        // Watch data (favourites, hidden items) only triggers a re-render once the page has
        // loaded.
        AppState.WatchDataChanged += () => DispatcherQueue?.TryEnqueue(() => { if (initialised) { RenderMain(); RebuildList(); } });
        Nav.Resized += () => DispatcherQueue?.TryEnqueue(RelayoutWide);
        RenderMain();
    }

    public void OnShown()
    {
        if (initialised) return; initialised = true; _ = InitAsync();
    }

    /// <summary>
    /// Reloads regardless of initialised.
    /// </summary>
    public Task Refresh() => InitAsync(true);
    /// <summary>
    /// Xtream mode is chosen purely by whether credentials are present.
    /// </summary>
    bool IsXtream => AppState.Creds != null;

    async Task InitAsync(bool force = false)
    {
        // With no playlist, only the add-provider prompt is rendered.
        var pl = AppState.ActivePlaylist; if (pl == null) { RenderMain(); return; }
        // Setting loadingCats before RebuildCats shows a spinner in the chip area while no
        // categories are cached.
        loadingCats = true; err = null; RebuildCats();
        try
        {
            if (IsXtream) cats = await Xtream.FetchCategories(AppState.Creds!);
            else
            {
                all = Providers.ParseM3U(await Providers.FetchM3UText(pl));
                // Example: groups "News", null, "Sports" give All Channels, News, Uncategorized,
                // Sports in order of first appearance. Each id equals its name, which SelectCat
                // matches against GroupTitle.
                cats = new List<Category> { new("__all", "All Channels") };
                foreach (var n in all.Select(c => c.GroupTitle ?? "Uncategorized").Distinct()) cats.Add(new(n, n));
            }
            var hide = Adult.ShouldHide();
            // Falls back to the first category overall if the adult filter removes every one.
            var sel = Adult.Filter(cats, c => c.Name, hide).FirstOrDefault() ?? cats.FirstOrDefault();
            RebuildCats(); if (sel != null) await SelectCat(sel.Id);
        }
        catch (Exception ex) { err = Providers.Describe(ex); }
        finally { loadingCats = false; RebuildCats(); RebuildList(); RenderMain(); }
    }

    async Task SelectCat(string id)
    {
        // Bumping generation makes in-flight stream loads and guide fetches from the previous
        // selection discard their results.
        selCat = id; int gen = ++generation;
        loadingStreams = true; err = null;
        // Guide data is per category load, so the cache is emptied; RebuildList now shows the
        // spinner and an empty list.
        ResetEpg(); RebuildCats(); RebuildList();
        try
        {
            var fetched = IsXtream ? await Xtream.FetchStreams(AppState.Creds!, id)
                : (id == "__all" ? all : all.Where(c => (c.GroupTitle ?? "Uncategorized") == id).ToList());
            // If another category was chosen meanwhile, that newer call owns loadingStreams and
            // rendering, so this one stops.
            if (gen != generation) return;
            // The preview defaults to the first visible channel, or null when none is visible.
            channels = fetched; preview = Visible().FirstOrDefault();
        }
        catch (Exception e) { if (gen == generation) { err = Providers.Describe(e); channels = new(); } }
        finally { if (gen == generation) { loadingStreams = false; RebuildList(); RenderMain(); } }
    }

    List<Channel> Visible()
    {
        bool hide = Adult.ShouldHide(); var hidden = AppState.HiddenKeys();
        // Hidden keys use the same "live:" prefix as favourite keys.
        return Adult.Filter(channels, c => c.Name, hide).Where(c => !hidden.Contains("live:" + c.Id)).ToList();
    }

    /// <summary>
    /// An M3U channel with no DirectUrl uses its Id as the stream URL.
    /// </summary>
    string ChanUrl(Channel ch) => IsXtream ? Xtream.StreamUrl(AppState.Creds!, ch) : (ch.DirectUrl ?? ch.Id);

    void Play(Channel ch)
    {
        preview = ch;
        Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Live, Id = ch.Id, Name = ch.Name, Url = ChanUrl(ch), Logo = ch.Logo });
        RenderMain();
    }

    void ResetEpg() { wanted.Clear(); queue.Clear(); nowNext.Clear(); }
    /// <summary>
    /// Guide data is only fetched in Xtream mode; HashSet.Add returns false for repeats, so each id
    /// is queued once.
    /// </summary>
    void Request(string id) { if (IsXtream && wanted.Add(id)) { queue.Enqueue(id); Pump(); } }
    void Pump()
    {
        var creds = AppState.Creds; if (creds == null) return;
        // Captured so a result can be checked against the generation current when its fetch
        // started.
        int gen = generation;
        // Example: five rows realised at once start three fetches; the other two start as those
        // finish.
        while (inflight < 3 && queue.Count > 0)
        {
            var id = queue.Dequeue(); inflight++;
            _ = Task.Run(async () =>
            {
                // A failed fetch yields an empty NowNext, so the id is not retried and its slot is
                // still released.
                NowNext nn; try { nn = await Epg.FetchNowNext(creds, id); } catch { nn = new(); }
                DispatcherQueue.TryEnqueue(() =>
                {
                    // The slot is freed even for stale results, otherwise the limit of three would
                    // fill up over category switches.
                    inflight--;
                    if (gen == generation) { nowNext[id] = nn;
                        if (rows.TryGetValue(id, out var row)) row.SetNowNext(nn);
                        // The main pane only redraws when the previewed channel's data arrives.
                        if (preview?.Id == id) RenderMain(); }
                    // Each completion starts the next queued fetch.
                    Pump();
                });
            });
        }
    }

    void RelayoutWide()
    {
        // The sidebar width is reapplied and RenderMain recomputes the video size for the new
        // window width.
        ColumnDefinitions[0].Width = new GridLength(Metrics.ChListW);
        RenderMain();
    }

    // ---- render ----
    void RebuildCats()
    {
        catWrap.Children.Clear();
        // The spinner replaces chips only when nothing is cached, so a reload keeps old chips
        // visible.
        if (loadingCats && cats.Count == 0) { catWrap.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24 }); return; }
        bool hide = Adult.ShouldHide();
        foreach (var c in Adult.Filter(cats, x => x.Name, hide))
        {
            var id = c.Id;
            // id is copied per iteration so each chip's handler selects its own category.
            catWrap.Children.Add(Ui.Chip(c.Name.ToUpperInvariant(), selCat == id, () => _ = SelectCat(id)));
        }
    }

    ChannelRow BuildRow(Channel ch)
    {
        // Position in the visible list; a channel not found there gets 0 instead of -1.
        var vis = Visible(); int idx = Math.Max(0, vis.FindIndex(c => c.Id == ch.Id));
        bool sel = preview?.Id == ch.Id;
        bool fav = AppState.IsFavorite(ContentKind.Live, ch.Id);
        return new ChannelRow(ch, idx, sel, fav, () => Play(ch),
            () => AppState.ToggleFavorite(new FavoriteEntry { Key = "live:" + ch.Id, Kind = ContentKind.Live, Id = ch.Id, Name = ch.Name, Logo = ch.Logo, Url = ChanUrl(ch) }),
            () => ItemMenu.Present(new PosterItem { Id = ch.Id, Name = ch.Name, Logo = ch.Logo, Kind = ContentKind.Live, Url = ChanUrl(ch) }, RebuildList));
    }

    void RebuildList()
    {
        var vis = Visible();
        countText.Text = vis.Count.ToString(); listSpinner.IsActive = loadingStreams; listSpinner.Visibility = loadingStreams ? Visibility.Visible : Visibility.Collapsed;
        // An error message takes priority; the empty notice appears only after loading ends with
        // no visible channels.
        listStatus.Text = err ?? (!loadingStreams && vis.Count == 0 ? "No channels in this category." : "");
        listStatus.Foreground = Theme.Brush(err != null ? Theme.P.Danger : Theme.P.TextSecondary);
        listStatus.Margin = new(6, 14, 6, 6);
        // Resetting ItemsSource re-realises rows, which re-register through ElementPrepared.
        rows.Clear();
        // A null source empties the list while the spinner shows.
        list.ItemsSource = loadingStreams ? null : vis;
    }

    void RenderMain()
    {
        var p = Theme.P;
        var root = new StackPanel { Padding = new(Metrics.Pad), Spacing = 18 }; root.Background = Theme.Brush(p.Bg);
        if (AppState.ActivePlaylist == null)
        {
            root.Children.Add(Ui.Body("Add a provider to watch live TV."));
            var add = Ui.PrimaryButton("ADD A PROVIDER", "add", Nav.AddProvider); add.HorizontalAlignment = HorizontalAlignment.Left;
            root.Children.Add(add); main.Content = root; return;
        }
        // Without a previewed channel the pane shows only a loading or pick-a-channel hint.
        if (preview == null) { root.Children.Add(Ui.Body(loadingStreams ? "Loading channels…" : "Pick a channel to preview.")); main.Content = root; return; }

        // Example: a 1280 px window with a 360 px list and 32 px padding gives vw 856 and vh
        // Math.Round(481.5) = 482; vw never drops below 300.
        double vw = Math.Max(300, Nav.WindowWidth - Metrics.ChListW - Metrics.Pad * 2);
        double vh = Math.Round(vw * 9 / 16);
        var video = new Grid { Width = vw, Height = vh, CornerRadius = new(24), HorizontalAlignment = HorizontalAlignment.Left };
        video.Children.Add(Ui.Poster(preview.Logo, vw, vh, 24, preview.Name));
        // The gradient starts at 55% of the height, darkening the lower part so overlaid controls
        // stay readable.
        video.Children.Add(new Border { Background = new LinearGradientBrush
        { StartPoint = new(0, 0), EndPoint = new(0, 1), GradientStops = { new GradientStop { Color = Theme.Parse("rgba(14,13,12,0)"), Offset = .55 },
            new GradientStop { Color = Theme.Parse("rgba(14,13,12,0.7)"), Offset = 1 } } }, IsHitTestVisible = false });
        var liveBadge = new Border { Background = Theme.Brush(p.Accent), CornerRadius = new(999), Padding = new(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(18) };
        liveBadge.Child = Ui.HStack(6, new Border { Width = 6, Height = 6, CornerRadius = new(3), Background = Theme.Brush(p.AccentText), VerticalAlignment = VerticalAlignment.Center },
            Ui.Text("LIVE", 9, "extra", p.AccentText, 0.12, 0, TextAlignment.Center));
        video.Children.Add(Ui.Pilled(liveBadge));
        var full = new Tap(Ui.Text("FULL SCREEN", 9, "extra", null, 0.10, 0, TextAlignment.Center), .82)
        { BorderBrush = Theme.Brush(p.BorderStrong), BorderThickness = new(1), CornerRadius = new(999), Padding = new(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(18), Background = Theme.Brush("rgba(14,13,12,0.5)") }.Named("Full screen");
        // pv is captured so these handlers keep playing this channel even if preview later
        // changes.
        var pv = preview; full.Click += () => Play(pv); video.Children.Add(full);
        var big = new Tap(Ui.Icon("play", 22), .82) { Width = 72, Height = 72, CornerRadius = new(36), BorderBrush = Theme.Brush(p.Border), BorderThickness = new(1),
            Background = Theme.Brush("rgba(14,13,12,0.45)"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }.Named("Play " + pv.Name);
        big.Click += () => Play(pv); video.Children.Add(big);
        root.Children.Add(video);

        nowNext.TryGetValue(preview.Id, out var nn);
        var idx = Visible().FindIndex(c => c.Id == preview.Id);
        var info = new StackPanel { Spacing = 8 };
        // Appends the 1-based position in the visible list, or nothing when the channel is
        // filtered out.
        info.Children.Add(Ui.Text(preview.Name.ToUpperInvariant() + (idx >= 0 ? $" · {idx + 1}" : ""), 10, "extra", p.Accent, 0.08, 0, TextAlignment.Center));
        info.Children.Add(Ui.Text(nn?.Now?.Title ?? "No guide data", 26, "extra", null, -0.02, 2, TextAlignment.Center));
        if (nn?.Now is { } cur)
        {
            // Times are in milliseconds; minutes left round up and stop at zero, so 90 seconds
            // left shows 2.
            double left = Math.Max(0, Math.Ceiling((cur.End - Util.NowMs()) / 60000d));
            info.Children.Add(Ui.Text($"{Epg.FmtTime(cur.Start)} – {Epg.FmtTime(cur.End)}  ·  {left} MIN LEFT", 11, "semi", p.TextSecondary, 0.06, 0, TextAlignment.Center));
            if (!string.IsNullOrEmpty(cur.Description))
                info.Children.Add(Ui.Text(cur.Description!, 13, "regular", "rgba(243,242,242,0.75)", 0, 4, TextAlignment.Center));
        }
        bool fav = AppState.IsFavorite(ContentKind.Live, preview.Id);
        var favBtn = Ui.OutlineButton(fav ? "IN FAVOURITES" : "FAVOURITE", "heart",
            () => AppState.ToggleFavorite(new FavoriteEntry { Key = "live:" + pv.Id, Kind = ContentKind.Live, Id = pv.Id, Name = pv.Name, Logo = pv.Logo, Url = ChanUrl(pv) }), active: fav);
        favBtn.HorizontalAlignment = HorizontalAlignment.Left; info.Children.Add(favBtn);
        root.Children.Add(info);

        // Up next lists, in cached order, the first four entries starting at or after the current
        // programme's end, or after now when no current programme is known.
        var upNext = (nn?.All ?? new()).Where(p2 => p2.Start >= (nn?.Now?.End ?? Util.NowMs())).Take(4).ToList();
        if (upNext.Count > 0)
        {
            var panel = new StackPanel();
            // The header action switches to the Guide tab.
            panel.Children.Add(Ui.SectionHeader("UP NEXT", onAction: () => Nav.GoTab(Tab.Guide)));
            panel.Children.Add(Ui.Rule(p.BorderStrong, thickness: 2));
            foreach (var ev in upNext)
            {
                var row = new Grid { Padding = new(0, 12, 0, 12), ColumnSpacing = 18,
                    BorderBrush = Theme.Brush(p.Border), BorderThickness = new(0, 0, 0, 1) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(Ui.Text(Epg.FmtTime(ev.Start), 12, "extra", p.TextTertiary));
                var col = Ui.VStack(2, Ui.Text(ev.Title, 13, "bold", maxLines: 1));
                if (!string.IsNullOrEmpty(ev.Description)) col.Children.Add(Ui.Text(ev.Description!, 11, "regular", p.TextSecondary, maxLines: 2));
                Grid.SetColumn(col, 1); row.Children.Add(col); panel.Children.Add(row);
            }
            root.Children.Add(panel);
        }
        main.Content = root;
    }
}
