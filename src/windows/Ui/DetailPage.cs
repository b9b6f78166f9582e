/*
 * Shows the detail screen for one movie or series: a hero banner with title, metadata chips and
 * play, favourite and download actions, then a body with plot, cast, an episode list for series, a
 * similar-titles shelf and a stream-details rail. The constructor draws a first frame and starts
 * Load, which fetches provider info, starts LoadCast, then builds the similar list; each of these
 * fills fields and asks for a redraw. Render rebuilds the whole content tree from those fields
 * every time while keeping the scroll offset, so any state change (resize, watch progress, season
 * chip, stills arriving) just calls Render. The Unloaded handler detaches the two app-wide event
 * subscriptions and cancels the token that the background loads check before they store errors or
 * redraw.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;
using Windows.UI;

namespace EvveTec.Ui;

/// <summary>
/// The page is a Grid whose only child is the scroll viewer; all visible content lives in
/// scroll.Content and is replaced wholesale on each Render.
/// </summary>
public sealed class DetailPage : Grid
{
    /// <summary>
    /// What the opener asked to show; Kind picks the series or movie path everywhere, and Id, Name
    /// and Logo feed playback, favourites and downloads.
    /// </summary>
    private readonly DetailTarget target;
    private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Starts true so the constructor's first Render shows the spinner and leaves Body out until
    /// Load finishes.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Provider metadata. For a series it is built from the series-info response with only Plot,
    /// Cast, Director, Genre, ReleaseDate and Rating set.
    /// </summary>
    private VodInfo? vod;
    private List<SeriesSeason> seasons = [];
    /// <summary>
    /// A season number, not an index into seasons; when it is null or matches no season,
    /// ActiveEpisodes is empty.
    /// </summary>
    private int? selSeason;
    /// <summary>
    /// Shown with a retry button above the body; Load clears it at the start of each attempt.
    /// </summary>
    private string? err;
    private List<PosterItem> similar = [];
    private List<CastMember> cast = [];
    /// <summary>
    /// Cancelled only when the page unloads; the loads do not abort on it, they only check it
    /// before setting err or redrawing.
    /// </summary>
    private CancellationTokenSource cts = new();
    /// <summary>
    /// Written only through the dispatcher in LoadStills; an empty inner map records that a season
    /// was fetched and had no stills.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, string>> stills = []; // season → episodeNum → image url.
    private readonly HashSet<int> stillsRequested = []; // dedupe the stills fetch — see LoadStills.

    /// <summary>
    /// Render runs before Load so the spinner shows at once; Load's task is discarded, not awaited.
    /// </summary>
    public DetailPage(DetailTarget target)
    {
        this.target = target;
        Background = Theme.Brush(Theme.P.Bg);
        Children.Add(scroll);
        Nav.Resized += OnResize;
        AppState.WatchDataChanged += OnWatch; // the inline episode progress + resume prominence update live.
        // Unhooks both app-wide events so a closed page stops redrawing, and cancels cts so
        // pending loads skip their final Render.
        Unloaded += (_, _) => { Nav.Resized -= OnResize; AppState.WatchDataChanged -= OnWatch; cts.Cancel(); };
        Render();
        Load();
    }

    /// <summary>
    /// Render is queued on the page's dispatcher instead of called inline; the ?. skips it when no
    /// queue is attached.
    /// </summary>
    private void OnResize() => DispatcherQueue?.TryEnqueue(Render);
    private void OnWatch() => DispatcherQueue?.TryEnqueue(Render); // repaint so episode bars/resume prominence update.

    private bool IsSeries => target.Kind == ContentKind.Series;
    private string FavKey => AppState.KeyOf(target.Kind, target.Id);
    // ── DATA ──
    private async Task Load()
    {
        // Without credentials nothing can be fetched, so the spinner is cleared and the page
        // renders from the target alone.
        var creds = AppState.Creds; if (creds is null) { loading = false; Render(); return; }
        // Also the entry point for the RETRY button, so it resets the error and shows the spinner
        // again.
        loading = true; err = null; Render();
        var token = cts.Token;
        try
        {
            if (IsSeries)
            {
                var r = await Xtream.FetchSeriesInfo(creds, target.Id, 30000);
                // Series info is copied into a VodInfo so Hero and Body read a single shape for
                // both kinds.
                vod = new VodInfo { Plot = r.Series.Plot, Cast = r.Series.Cast, Director = r.Series.Director, Genre = r.Series.Genre, ReleaseDate = r.Series.ReleaseDate, Rating = r.Series.Rating };
                seasons = r.Seasons;
                // Opens on the season of the most recently resumed episode, else the first listed
                // season; e.g. a resume point in season 3 selects S3.
                selSeason = ResumeEpisode()?.Season ?? seasons.FirstOrDefault()?.SeasonNumber;
            }
            else vod = await Xtream.FetchVodInfo(creds, target.Id, 20000);
        }
        catch (Exception ex) { if (!token.IsCancellationRequested) err = Providers.Describe(ex); }
        // loading is cleared even after a failure so the error text and body appear; the redraw is
        // skipped once the page is unloaded.
        loading = false; if (!token.IsCancellationRequested) Render();
        // Cast independently of the similar-titles lookup below.
        _ = LoadCast(token);
        try
        {
            // The adult-content flag and the user's hidden keys are applied to every
            // similar-titles branch below.
            var hide = Adult.ShouldHide();
            var hidden = AppState.HiddenKeys();
            // Same category the poster came from (the detail can open over Search, which has no
            // category of its own); resolved from the cached catalogue when the opener didn't pass one.
            var catId = target.CategoryId;
            Catalogs? cats = null;
            if (string.IsNullOrEmpty(catId)) // e.g. from Search — which has no category of its own.
            {
                // A failed catalogue read is swallowed: catId stays empty and the fallback below
                // runs, retrying Catalog.Get because cats is still null.
                try { cats = await Catalog.Get(creds, false);
                    catId = IsSeries ? cats.Series.FirstOrDefault(s => s.Id == target.Id)?.CategoryId
                                     : cats.Movies.FirstOrDefault(m => m.Id == target.Id)?.CategoryId; }
                catch { }
            }
            if (!string.IsNullOrEmpty(catId))
            {
                if (!IsSeries)
                {
                    var list = await Xtream.FetchVodStreams(creds, catId, 30000, 1, 60);
                    // Drops the title itself and anything the user hid (keyed "movie:<id>"), then
                    // keeps at most 10 posters.
                    similar = Adult.Filter(list, m => m.Name, hide).Where(m => m.Id != target.Id && !hidden.Contains("movie:" + m.Id))
                        .Take(10).Select(m => Catalog.ToPoster(creds!, m)).ToList();
                }
                else
                {
                    var list = await Xtream.FetchSeries(creds, catId, 30000, 1, 60);
                    // Same filtering as the movie branch with "series:<id>" hidden keys.
                    similar = Adult.Filter(list, s => s.Name, hide).Where(s => s.Id != target.Id && !hidden.Contains("series:" + s.Id))
                        .Take(10).Select(Catalog.ToPoster).ToList();
                }
            }
            // Fallback when the category branch yielded nothing: highest-rated titles across the
            // whole provider catalogue.
            if (similar.Count == 0)
            {
                // Reuses the catalogue already read for the category lookup; if this read throws,
                // the outer catch leaves similar empty.
                cats ??= await Catalog.Get(creds, false);
                // Ranks the whole catalogue by provider score, highest first, after the same adult
                // and hidden filters, and keeps the top 10.
                similar = IsSeries
                    ? Adult.Filter(cats.Series, s => s.Name, hide).Where(s => s.Id != target.Id && !hidden.Contains("series:" + s.Id))
                        .OrderByDescending(s => Catalog.ProviderScore(s.Rating)).Take(10)
                        .Select(Catalog.ToPoster).ToList()
                    : Adult.Filter(cats.Movies, m => m.Name, hide).Where(m => m.Id != target.Id && !hidden.Contains("movie:" + m.Id))
                        .OrderByDescending(m => Catalog.ProviderScore(m.Rating)).Take(10)
                        .Select(m => Catalog.ToPoster(creds, m)).ToList();
            }
            // The redraw is queued through the dispatcher and skipped after unload; any failure in
            // this block only leaves the shelf out.
            if (!token.IsCancellationRequested) DispatcherQueue.TryEnqueue(Render);
        }
        catch { }
    }

    private async Task LoadCast(CancellationToken token)
    {
        // With no TMDB keys there is no lookup at all, and Body falls back to the provider's plain
        // cast names.
        var keys = Tmdb.Keys(); if (keys.Count == 0) return;
        try
        {
            // The cleaned catalogue title is the search query; the year comes from the title if it
            // holds one.
            var (qTitle, qYearNull) = TitleMatch.CleanCatalogTitle(target.Name);
            // Otherwise the first four characters of the release date are parsed, e.g.
            // "2014-05-16" gives 2014; shorter or non-numeric dates give no year.
            int? qYear = qYearNull ?? (vod?.ReleaseDate is { Length: >= 4 } s && int.TryParse(s[..4], out var y) ? y : null);
            var match = await Tmdb.FindId(qTitle, IsSeries, qYear, keys);
            // No TMDB match, or the page is gone, leaves cast empty so the name-list fallback
            // stays.
            if (match is null || token.IsCancellationRequested) return;
            cast = await Tmdb.Credits(match.Value, IsSeries, keys);
            // Redraws only when people came back, because an empty list changes nothing on screen.
            if (!token.IsCancellationRequested && cast.Count > 0) DispatcherQueue.TryEnqueue(Render);
        }
        catch { }
    }

    /// <summary>Text-name cast list (the providers don't have normalized people yet).</summary>
    private UIElement CastNames(string names)
    {
        var P = Theme.P; var wrap = new WrapCats();
        // Splits on commas, semicolons and slashes, trims, drops empty pieces and caps at 24
        // chips; e.g. "A, B / C" gives three chips.
        foreach (var n in names.Split([',', ';', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(24))
            wrap.Children.Add(Ui.Pilled(new Border
            {
                BorderBrush = Theme.Brush(P.Border), BorderThickness = new(1), Padding = new(12, 7, 12, 7),
                Child = Ui.Text(n, 12, "semi", P.TextChip, align: TextAlignment.Left),
            }));
        // The header is stacked above the wrapped chips with no extra spacing.
        return new StackPanel
        {
            Spacing = 0,
            Children =
            {
                Ui.SectionHeader("CAST"), wrap,
            },
        };
    }

    /// <summary>Horizontal portrait cards (TMDB headshot circles), tappable into the person page.</summary>
    private UIElement CastSection()
    {
        var P = Theme.P;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        foreach (var cm in cast)
        {
            // Each card is 92 wide with an 88×88 headshot whose corner radius of 44 makes it a
            // circle, and the name is limited to two lines.
            var col = new StackPanel { Width = 92, Spacing = 2, Children =
            {
                new Border { CornerRadius = new(44), BorderBrush = Theme.Brush(P.Border), BorderThickness = new(1),
                    Child = Ui.Poster(Tmdb.ImageUrl(cm.ProfilePath, "w185"), 88, 88, 44, cm.Name) },
                Ui.Text(cm.Name, 11, "semi", align: TextAlignment.Left, maxLines: 2).Also(t => t.Margin = new(0, 6, 0, 0)),
            } };
            // The character line is added only when TMDB supplied one.
            if (!string.IsNullOrEmpty(cm.Character))
                col.Children.Add(Ui.Text(cm.Character, 9, "semi", P.TextSecondary, align: TextAlignment.Left, maxLines: 2));
            var tap = new Tap(col, 0.85).Named(cm.Name);
            // Opens the person page by TMDB id, passing name and photo along for display.
            tap.Click += () => Nav.OpenPerson(new PersonTarget { TmdbId = cm.Id, Name = cm.Name, ProfilePath = cm.ProfilePath });
            row.Children.Add(tap);
        }
        // The cards sit in a horizontal scroller so long casts do not wrap.
        return new StackPanel
        {
            Spacing = 0,
            Children = { Ui.SectionHeader("CAST"), Ui.HScroll(row) },
        };
    }

    // ── RESUME (series: the most-recently-watched episode; movies: where this movie stopped) ──
    private (Episode Ep, int Season)? ResumeEpisode()
    {
        (Episode Ep, int Season, long At)? best = null;
        // Scans every episode of every season, not just the selected one, so the resume target can
        // lie in any season.
        foreach (var s in seasons) foreach (var e in s.Episodes)
        {
            // Skips episodes with no resume record, a completed one, or a zero position.
            var r = AppState.GetResume("episode:" + e.Id); if (r is null || r.Completed || r.PositionMs <= 0) continue;
            // Keeps the latest UpdatedAt; with equal timestamps the first one found wins because
            // the test is strictly greater.
            if (best is null || r.UpdatedAt > best.Value.At) best = (e, s.SeasonNumber, r.UpdatedAt);
        }
        // Drops the timestamp and returns only the episode and its season, or null when nothing is
        // in progress.
        return best is var b and not null ? (b.Value.Ep, b.Value.Season) : null;
    }
    /// <summary>
    /// Always null for a series; for a movie, returns a position only when playback stopped
    /// part-way and was not marked completed.
    /// </summary>
    private long? ResumeMovieMs() => IsSeries ? null : AppState.GetResume("movie:" + target.Id) is { Completed: false, PositionMs: > 0 } r ? r.PositionMs : null;

    /// <summary>
    /// Episodes of the selected season, or an empty list when none matches.
    /// </summary>
    private List<Episode> ActiveEpisodes => seasons.FirstOrDefault(s => s.SeasonNumber == selSeason)?.Episodes ?? [];

    // ── PLAYBACK ──
    private void PlayMovie()
    {
        // No provider connected means nothing can be built, so the tap does nothing.
        if (AppState.Creds is not { } creds) return;
        // Container extension is on `movie_data`, not the /info envelope — read it from the cached
        // info if loaded, else from the item itself (set when the opener built the detail target).
        var (url, ext, _) = Xtream.MovieUrl(creds, new Movie { Id = target.Id, Name = target.Name, ContainerExtension = vod?.ContainerExtension ?? target.ContainerExtension, DirectSource = vod?.DirectSource });
        // The detail is closed before the player opens.
        Nav.CloseDetail();
        Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Movie, Id = target.Id, Name = target.Name, Url = url, Logo = target.Logo, ContainerExtension = ext, DownloadUrl = vod?.DownloadUrl });
    }
    private void PlayEpisode(Episode ep)
    {
        if (AppState.Creds is not { } creds) return;
        var (url, ext, dl) = Xtream.EpisodeUrl(creds, ep);
        PlayTarget? next = null;
        // Flattens all seasons in list order, so the episode after a season's last one is the next
        // season's first.
        var all = seasons.SelectMany(s => s.Episodes).ToList();
        var i = all.FindIndex(e => e.Id == ep.Id);
        // Builds the autoplay target for the following episode; the last episode of the last
        // season gets no Next.
        if (i >= 0 && i + 1 < all.Count) { var n = all[i + 1]; var (nu, ne, ndl) = Xtream.EpisodeUrl(creds, n); next = new() { Kind = ContentKind.Episode, Id = n.Id, Name = n.Name, Url = nu, Logo = target.Logo, ParentId = target.Id, SeasonNumber = n.SeasonNumber, EpisodeNumber = n.EpisodeNum, ContainerExtension = ne, DownloadUrl = ndl }; }
        Nav.CloseDetail();
        Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Episode, Id = ep.Id, Name = ep.Name, Url = url, Logo = target.Logo, ParentId = target.Id, SeasonNumber = ep.SeasonNumber, EpisodeNumber = ep.EpisodeNum, ContainerExtension = ext, DownloadUrl = dl, Next = next });
    }
    private void PlayPrimary()
    {
        // Picks the in-progress episode, else the first of the selected season, else the first of
        // the first season, and does nothing when there are no episodes.
        if (IsSeries) { var ep = ResumeEpisode()?.Ep ?? ActiveEpisodes.FirstOrDefault() ?? seasons.FirstOrDefault()?.Episodes.FirstOrDefault(); if (ep is not null) PlayEpisode(ep); }
        else PlayMovie();
    }
    /// <summary>
    /// Callers check credentials first, which the Creds! dereference relies on.
    /// </summary>
    private DownloadEntry MakeEpisodeDownload(Episode ep)
    {
        var (url, ext, dl) = Xtream.EpisodeUrl(AppState.Creds!, ep);
        return new DownloadEntry
        {
            Kind = DownloadKind.Episode, Id = ep.Id, Name = target.Name + " - " + ep.Name,
            Logo = target.Logo, ParentId = target.Id, ContainerExtension = ext, Url = dl.Nz() ?? url, SeasonNumber = ep.SeasonNumber, EpisodeNumber = ep.EpisodeNum,
        };
    }
    private DownloadEntry MakeMovieDownload()
    {
        // Extension resolution mirrors PlayMovie: the loaded info's value first, then the
        // target's.
        var (url, ext, _) = Xtream.MovieUrl(AppState.Creds!, new Movie { Id = target.Id, Name = target.Name, ContainerExtension = vod?.ContainerExtension ?? target.ContainerExtension });
        return new DownloadEntry
        {
            Kind = DownloadKind.Movie, Id = target.Id, Name = target.Name,
            Logo = target.Logo, ContainerExtension = ext, Url = vod?.DownloadUrl.Nz() ?? url,
        };
    }
    /// <summary>
    /// Picks which episode the header download button acts on: the resume episode, else the first
    /// of the selected season.
    /// </summary>
    private Episode? HeaderEpisode()
    {
        if (!IsSeries) return null; // movies: handled by MakeMovieDownload instead
        var r = ResumeEpisode();
        return r?.Ep ?? ActiveEpisodes.FirstOrDefault();
    }
    /// <summary>
    /// Returns null for a series with no episode in view, which makes the header button's getter
    /// report no download.
    /// </summary>
    private string? HeaderDownloadKey()
    {
        if (!IsSeries) return Downloads.KeyFor(DownloadKind.Movie, target.Id);
        var ep = HeaderEpisode();
        return ep is not null ? Downloads.KeyFor(DownloadKind.Episode, ep.Id) : null;
    }
    /// <summary>
    /// The DownloadEntry argument from the button is ignored; the entry is looked up again from the
    /// current key.
    /// </summary>
    private void ToggleHeaderDownload(DownloadEntry _)
    {
        // Unlike the per-episode path, the header button tells the user why nothing happens when
        // no provider is connected.
        if (AppState.Creds is null) { Modal.Message("Downloads", "Connect a provider before downloading.", "OK"); return; }
        if (IsSeries) { var ep = HeaderEpisode(); if (ep is not null) ToggleEpisodeDownload(ep); }
        else DownloadActions.Toggle(Downloads.Get(Downloads.KeyFor(DownloadKind.Movie, target.Id)), MakeMovieDownload);
    }
    private void ToggleEpisodeDownload(Episode ep)
    {
        if (AppState.Creds is null) return;
        // The entry is built lazily through the delegate, only when Toggle needs to start a
        // download.
        DownloadActions.Toggle(Downloads.Get(Downloads.KeyFor(DownloadKind.Episode, ep.Id)), () => MakeEpisodeDownload(ep));
    }

    // ── RENDER ──
    private void Render()
    {
        // The offset is captured before the content is swapped, because replacing it resets the
        // scroll position.
        var P = Theme.P; var offset = scroll.VerticalOffset;
        var outer = new StackPanel { Background = Theme.Brush(P.Bg), Children =
        {
            Hero(),
        } };
        // The spinner and Body never show together; the error block can appear alongside the body.
        if (loading) outer.Children.Add(new ProgressRing { IsActive = true, Width = 36, Height = 36, Margin = new(0, 24, 0, 0), Foreground = Theme.Brush(P.Accent) });
        if (err is not null) outer.Children.Add(new StackPanel { Margin = new(Metrics.Pad, 12, Metrics.Pad, 0), Spacing = 10, Children =
        {
            Ui.Text(err, 11, "semi", P.Danger, align: TextAlignment.Left),
            Ui.OutlineButton("↻  RETRY", null, () => Load())
        } });
        // Body is left out while loading, so plot, cast and episodes only show after Load
        // finishes.
        if (!loading) outer.Children.Add(Body());
        // A fixed 50-pixel spacer at the bottom of the page.
        outer.Children.Add(new Border { Height = 50 });
        scroll.Content = outer;
        // Restores the saved position after the new content is laid out, without animation; an
        // offset of 0 needs no restore.
        if (offset > 0) DispatcherQueue.TryEnqueue(() => scroll.ChangeView(null, offset, null, disableAnimation: true));
    }

    private UIElement Hero()
    {
        var P = Theme.P;
        // Big featured artwork: poster column (16:9) pinned right.
        var heroH = Metrics.HeroH; // responsive — Metrics.HeroH
        // 54 is the stage's top and bottom margins (22 + 32), floored at zero.
        var h = Math.Max(0, heroH - 54);
        // Artwork is 16:9 at that height; e.g. heroH 420 gives h 366 and posterW 651.
        var posterW = Math.Round(h * 16.0 / 9.0);
        var hero = new Grid { Height = heroH, BorderBrush = Theme.Brush(P.Border), BorderThickness = new(0, 0, 0, 1) };
        hero.ColumnDefinitions.Add(new());
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new Grid { Padding = new(Metrics.Pad, 22, Metrics.Pad, 32) };
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });
        left.RowDefinitions.Add(new());
        var back = new Tap(Ui.HStack(8, Ui.Icon("chevronLeft", 13), Ui.Text("BACK", 9, "extra", sp: 0.10, align: TextAlignment.Left)), 0.82)
        { BorderBrush = Theme.Brush(P.BorderStrong), BorderThickness = new(1), CornerRadius = new(999), Padding = new(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top }.Named("Close");
        back.Click += Nav.CloseDetail;
        left.Children.Add(back);
        var info = new StackPanel { Spacing = 14, MaxWidth = Metrics.HeroTextMaxW, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom };
        info.Children.Add(Ui.Text(target.Name, Metrics.TitleSize * 0.8, "extra", maxLines: 2, sp: -0.03));
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var meta = new List<(string Text, bool Acc)>();
        // Rating chip is accented; the year is the first four characters of the release date.
        if (!string.IsNullOrEmpty(vod?.Rating)) meta.Add(("★ " + vod!.Rating, true));
        if (!string.IsNullOrEmpty(vod?.ReleaseDate) && vod.ReleaseDate.Length >= 4) meta.Add((vod.ReleaseDate[..4], false));
        // Duration is shown in whole minutes, e.g. 6300 seconds becomes "105 min".
        if (vod?.DurationSecs is > 0) meta.Add(($"{Math.Round(vod.DurationSecs.Value / 60.0)} min", false));
        for (var i = 0; i < meta.Count; i++)
        {
            // A dot separator goes between chips, never before the first.
            if (i > 0) chips.Children.Add(Ui.Text("·", 12, "semi", P.TextSecondary, align: TextAlignment.Left));
            chips.Children.Add(Ui.Text(meta[i].Text, 12, "semi", meta[i].Acc ? P.Accent : P.TextSecondary, sp: 0.04, align: TextAlignment.Left));
        }
        info.Children.Add(chips);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var resEp = ResumeEpisode(); var resMs = ResumeMovieMs(); string lab;
        // Movies show RESUME only when ResumeMovieMs found an unfinished position; a series names
        // the resume episode, with "?" when its number is missing.
        if (!IsSeries) lab = resMs is not null ? "RESUME" : "PLAY";
        else lab = resEp is null ? "PLAY S1 E1" : $"RESUME S{resEp.Value.Season} E{resEp.Value.Ep.EpisodeNum?.ToString() ?? "?"}";
        var play = Ui.PrimaryButton(lab, "play", PlayPrimary);
        if (IsSeries && resEp is null && ActiveEpisodes.Count == 0) play.Opacity = 0.45; // no episodes yet — PlayPrimary no-ops until then
        actions.Children.Add(play);
        var isFav = AppState.IsFavorite(target.Kind, target.Id);
        // The favourite is stored under FavKey, which combines kind and id, and the button shows
        // the filled state when already saved.
        actions.Children.Add(Ui.OutlineButton(isFav ? "IN FAVOURITES" : "FAVOURITE", "heart", () => AppState.ToggleFavorite(new FavoriteEntry { Key = FavKey, Kind = target.Kind, Id = target.Id, Name = target.Name, Logo = target.Logo }), isFav));
        // Resolved once per render; the button's getter looks up the download by this captured
        // key.
        var hdKey = HeaderDownloadKey();
        actions.Children.Add(new DownloadButton(() => hdKey is not null ? Downloads.Get(hdKey) : null, ToggleHeaderDownload,
            "Download", 16, 30, 50));
        info.Children.Add(actions);
        left.Children.Add(info);
        Grid.SetRow(info, 1);
        hero.Children.Add(left);
        // The stage takes the right column at the computed 16:9 size with the same vertical
        // margins subtracted above.
        var stage = new Grid { Width = posterW, Height = h, Margin = new(0, 22, Metrics.Pad, 32),
            BorderBrush = Theme.Brush(P.Border), BorderThickness = new(1), VerticalAlignment = VerticalAlignment.Center };
        stage.Children.Add(Ui.Poster(target.Logo, posterW, h, 0, target.Name));
        // Not hit-testable so taps reach the artwork; it fades from dark at the left edge to
        // transparent at 38% of the width.
        stage.Children.Add(new Border { IsHitTestVisible = false, Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(1, 0), GradientStops = { new() { Color = Theme.Parse("rgba(14,13,12,0.55)"), Offset = 0 }, new() { Color = Theme.Parse("rgba(14,13,12,0)"), Offset = 0.38 } },
        } });
        Grid.SetColumn(stage, 1);
        hero.Children.Add(stage);
        return hero;
    }

    private UIElement Body()
    {
        var P = Theme.P;
        // Two columns: the flexible main column and a fixed-width rail on the right.
        var body = new Grid { Padding = new(Metrics.Pad, 24, Metrics.Pad, 0), ColumnSpacing = Metrics.Gap * 1.8 };
        body.ColumnDefinitions.Add(new());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new(Metrics.NextW) });
        var left = new StackPanel { Spacing = 28 };
        // 1) PLOT — the full description of the title.
        if (!string.IsNullOrEmpty(vod?.Plot)) left.Children.Add(Ui.Text(vod!.Plot!, 14, "regular", "rgba(243,242,242,0.8)"));
        // 2) CAST — prefer normalized TMDB people (headshots, tappable into a person page);
        //    fall back to the provider's plain name list if TMDB had nothing.
        if (cast.Count > 0) left.Children.Add(CastSection());
        else if (!string.IsNullOrWhiteSpace(vod?.Cast) && vod!.Cast!.Trim() != "N/A" && vod.Cast.Trim() != "n/a") left.Children.Add(CastNames(vod.Cast!));
        // 3) EPISODES (series only) — genuinely the primary content of a TV title, so it belongs
        //    with the description, not hidden in the narrow stream-details rail.
        if (IsSeries) left.Children.Add(Episodes());
        // The shelf appears only once Load has found similar titles.
        if (similar.Count > 0)
        {
            var shelf = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Metrics.Gap };
            foreach (var p in similar)
                shelf.Children.Add(Widgets.PosterCard(p, Metrics.PosterW));
            left.Children.Add(new StackPanel { Spacing = 0, Children =
            {
                Ui.SectionHeader("MORE LIKE THIS"),
                Ui.HScroll(shelf)
            } });
        }
        body.Children.Add(left);
        var right = new StackPanel { BorderBrush = Theme.Brush(P.Border), BorderThickness = new(1, 0, 0, 0), Padding = new(16, 0, 0, 0) };
        right.Children.Add(Ui.RailLabel("STREAM DETAILS").Also(t => t.Margin = new(0, 0, 0, 10)));
        right.Children.Add(Ui.Rule(P.BorderStrong, 2));
        // SOURCE and CONTAINER always appear, with "—" when unknown; the other rows appear only
        // when the provider sent a value.
        var rows = new List<(string L, string V)>
        {
            ("SOURCE", AppState.ActivePlaylist?.Name ?? "—"),
            ("CONTAINER", target.ContainerExtension?.ToUpperInvariant() ?? "—"),
        };
        if (!string.IsNullOrEmpty(vod?.Rating)) rows.Add(("RATING", vod!.Rating!));
        if (!string.IsNullOrEmpty(vod?.ReleaseDate)) rows.Add(("RELEASED", vod!.ReleaseDate!));
        if (!string.IsNullOrEmpty(vod?.Director)) rows.Add(("DIRECTOR", vod!.Director!));
        if (!string.IsNullOrEmpty(vod?.Genre)) rows.Add(("GENRE", vod!.Genre!));
        if (!string.IsNullOrEmpty(vod?.Cast)) rows.Add(("CAST", vod!.Cast!));
        foreach (var (k, v) in rows)
        {
            // Each row has an auto-width label and a right-aligned value of up to two lines.
            var r = new Grid { Padding = new(0, 11, 0, 11), ColumnSpacing = 14, BorderBrush = Theme.Brush(P.Border), BorderThickness = new(0, 0, 0, 1) };
            r.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            r.ColumnDefinitions.Add(new());
            r.Children.Add(Ui.Text(k, 11, "semi", P.TextTertiary, sp: 0.08));
            var val = Ui.Text(v, 11, "semi", P.TextPrimary, align: TextAlignment.Right, maxLines: 2);
            Grid.SetColumn(val, 1); r.Children.Add(val);
            right.Children.Add(r);
        }
        Grid.SetColumn(right, 1);
        body.Children.Add(right);
        return body;
    }

    /// <summary>TMDB episode still for this episode, falling back to the provider-supplied image.</summary>
    private string? EpisodeImage(Episode ep)
    {
        // A TMDB still keyed by season and episode number wins when both numbers exist and that
        // season's stills are loaded.
        if (ep.SeasonNumber is { } s && ep.EpisodeNum is { } n && stills.TryGetValue(s, out var m) && m.TryGetValue(n, out var url)) return url;
        // The provider image is used only when present and not just the show's logo; otherwise the
        // placeholder stays visible.
        return !string.IsNullOrEmpty(ep.Image) && ep.Image != target.Logo ? ep.Image : null;
    }
    /// <summary>Fetches one season's TMDB episode stills in the background (up to three tries) and
    /// re-renders when any arrive. Failures are silent.</summary>
    private void LoadStills(int season)
    {
        // Skips seasons already loaded or with a fetch in flight; HashSet.Add returns false for a
        // repeat request.
        if (stills.ContainsKey(season) || !stillsRequested.Add(season)) return;
        // The fetch and retries run on a pool thread; each result is handed back through the
        // dispatcher before the collections are touched.
        _ = Task.Run(async () =>
        {
            Dictionary<int, string>? got = null; // null → the fetch failed
            for (var attempt = 0; attempt < 3 && got is null; attempt++)
            {
                // Waits 2 s before the second try and 4 s before the third.
                if (attempt > 0) await Task.Delay(2000 * attempt); // only failures are retried; an empty result is final
                got = await Tmdb.ServerSeasonStills(target.Name, season);
            }
            if (got is null) { DispatcherQueue?.TryEnqueue(() => stillsRequested.Remove(season)); return; } // unfinished fetch must stay retryable — later Renders re-enter here
            // Stored even when empty so the season is never fetched again; redraws only when
            // stills arrived.
            DispatcherQueue?.TryEnqueue(() => { stills[season] = got; if (got.Count > 0) Render(); });
        });
    }

    private UIElement Episodes()
    {
        var P = Theme.P;
        // Each render asks for stills of the selected season; the dedupe in LoadStills makes
        // repeat calls cheap.
        if (selSeason is { } sl) LoadStills(sl);
        var box = new StackPanel { Spacing = 0 };
        var head = new Grid { Margin = new(0, 0, 0, 10) };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new());
        head.Children.Add(Ui.RailLabel("EPISODES"));
        // Season chips appear only with more than one season; tapping one changes selSeason and
        // redraws.
        if (seasons.Count > 1)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(18, 0, 0, 0) };
            foreach (var s in seasons)
            {
                var n = s.SeasonNumber;
                chips.Children.Add(Ui.Chip($"S{n}", selSeason == n, () => { selSeason = n; Render(); }));
            }
            var ch = Ui.HScroll(chips);
            Grid.SetColumn(ch, 1); head.Children.Add(ch);
        }
        box.Children.Add(head);
        box.Children.Add(Ui.Rule(P.BorderStrong, 2));
        // Each episode row shows its number, thumbnail with progress bar, title and plot, optional
        // duration and a download button.
        foreach (var ep in ActiveEpisodes)
        {
            var r = AppState.GetResume("episode:" + ep.Id);
            // Progress is position over duration, clamped to 0–1; e.g. 30 of 45 minutes gives
            // 0.667, an 88-pixel bar on the 132-pixel thumbnail.
            var frac = r is { DurationMs: > 0 } ? Math.Clamp((double)r.PositionMs / r.DurationMs!.Value, 0, 1) : 0;
            var row = new Grid { ColumnSpacing = 18, Padding = new(0, 14, 0, 14), BorderBrush = Theme.Brush(P.Border), BorderThickness = new(0, 0, 0, 1) };
            // Five columns: a fixed 28-wide number, thumbnail, stretching info, duration,
            // download.
            row.ColumnDefinitions.Add(new() { Width = new(28) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new());
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var num = Ui.Text(ep.EpisodeNum?.ToString() ?? "?", 13, "extra", P.TextTertiary, align: TextAlignment.Left); num.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(num);
            const int epThW = 132, epThH = 74; // episode thumbnail size.
            Grid thumb = new() { Width = epThW, Height = epThH, CornerRadius = new(10) };
            // The placeholder stays under the image so a missing or loading image still shows a
            // tile.
            thumb.Children.Add(Ui.Placeholder(epThW, epThH, 10));
            if (EpisodeImage(ep) is { } u) thumb.Children.Add(Ui.Img(u, epThW, epThH));
            if (frac > 0) thumb.Children.Add(new Border { Height = 3, Width = epThW * frac, Background = Theme.Brush(P.Accent), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom });
            Grid.SetColumn(thumb, 1); row.Children.Add(thumb);
            var info = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                Ui.Text(ep.Name, 13, "semi", maxLines: 1),
            } };
            if (!string.IsNullOrEmpty(ep.Plot)) info.Children.Add(Ui.Text(ep.Plot, 11, "regular", P.TextSecondary, maxLines: 2));
            Grid.SetColumn(info, 2); row.Children.Add(info);
            // With no duration, column 3 has no child and its auto width collapses to nothing.
            if (ep.DurationSecs is > 0) { var d = Ui.Text($"{Math.Round(ep.DurationSecs.Value / 60.0)} min", 11, "semi", P.TextTertiary, sp: 0.06, align: TextAlignment.Left); d.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(d, 3); row.Children.Add(d); }
            // Per-episode download button — AFTER the duration text (Grid.Column 4) so it
            // anchors at the far right of the row.
            var epDl = new DownloadButton(
                () => Downloads.Get(Downloads.KeyFor(DownloadKind.Episode, ep.Id)),
                _ => ToggleEpisodeDownload(ep),
                "Download episode",
                18, 28, 0);
            epDl.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(epDl, 4);
            row.Children.Add(epDl);
            // The whole row is tappable and plays that episode, with the queued next episode
            // worked out in PlayEpisode.
            var tap = new Tap(row, 0.9).Named(ep.Name);
            tap.Click += () => PlayEpisode(ep);
            box.Children.Add(tap);
        }
        // Shown when no season is selected or the selected one has no episodes.
        if (ActiveEpisodes.Count == 0) box.Children.Add(Ui.Text("No episodes available.", 12, "regular", P.TextSecondary, align: TextAlignment.Left).Also(t => t.Margin = new(0, 14, 0, 0)));
        return box;
    }
}
