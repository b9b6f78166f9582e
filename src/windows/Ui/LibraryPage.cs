/*
 * A WinUI grid page that lists movies and series from an Xtream provider and favourites held in
 * AppState, filtered, sorted and shown as poster cards. Constructor, OnShown and Refresh lead into
 * InitCategories, which loads both category lists and then the first page of the chosen category;
 * LoadMore appends pages as the user nears the bottom of the scroll. In multi-genre mode,
 * ReloadMulti fetches whole categories and merges them. Every load writes the shared movies/series
 * lists, err and loading, then calls RebuildCells. BuildHeader redraws tabs and filters from the
 * same fields. A shared request counter lets a newer load discard the results of an older one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using EvveTec.Core;

namespace EvveTec.Ui;

/// <summary>
/// Movies / Series / Favourites. Movies and series come from the provider a page at a time,
/// so more rows are fetched as the window is scrolled. Favourites are held locally.
/// </summary>
public sealed class LibraryPage : Grid
{
    enum LTab { Movies, Series, Favorites }
    enum SortMode { Rating, AzAsc, AzDesc, Added, Year }

    /// <summary>
    /// The array order is the order the sort button cycles through: after RELEASE YEAR it wraps
    /// back to TOP RATED.
    /// </summary>
    static readonly (SortMode Mode, string Label)[] SortModes =
    {
        (SortMode.Rating, "TOP RATED"),
        (SortMode.AzAsc, "A–Z"),
        (SortMode.AzDesc, "Z–A"),
        (SortMode.Added, "NEWEST ADDED"),
        (SortMode.Year, "RELEASE YEAR"),
    };
    /// <summary>
    /// The rating chip steps through these values: 0, 6, 7, 8, then back to 0. A value not in the
    /// array gives IndexOf -1, and -1 + 1 selects 0.
    /// </summary>
    static readonly int[] MinRatings = { 0, 6, 7, 8 };
    int minRating, yearFilter; // yearFilter: 0 any, 1 = before 2000, else the year
    const int PageSize = 120;

    LTab tab = LTab.Movies;
    SortMode sort = SortMode.Rating;
    bool multiGenre, matchAll;
    /// <summary>
    /// Each tab keeps its own set of category ids for multi-genre picking, so picks on Movies never
    /// reach the Series fetch.
    /// </summary>
    readonly HashSet<string> pickedMovie = new(), pickedSeries = new();
    readonly ScrollViewer scroll;
    readonly StackPanel header = new();
    /// <summary>
    /// This is the repeater's items source. RebuildCells clears it and refills it in full each
    /// time, rather than patching it.
    /// </summary>
    readonly System.Collections.ObjectModel.ObservableCollection<UIElement> cells = new();
    readonly TextBlock status = Ui.Text("", 12, "semi", Theme.P.TextSecondary, align: TextAlignment.Left);
    readonly ProgressRing busy = new() { IsActive = false, Width = 28, Height = 28, Visibility = Visibility.Collapsed };

    List<Category> vodCats = new(), seriesCats = new();
    string? selMovieCat, selSeriesCat;

    readonly List<Movie> movies = new();
    readonly List<Series> series = new();
    /// <summary>
    /// These are paging cursors. The page number is the last page fetched, and more* stays true
    /// only while the last page came back full (PageSize rows).
    /// </summary>
    int moviePage = 1, seriesPage = 1;
    bool moreMovies = true, moreSeries = true, loadingMore;

    bool loading;
    string? err;
    /// <summary>
    /// This is a load generation counter. A load takes a new value, and after each await it drops
    /// its result if the counter has moved on, so only the newest load writes the lists.
    /// </summary>
    int request;
    bool initialised;
    /// <summary>
    /// BuildHeader sets this to the category chip row, or to null when the header has none.
    /// </summary>
    UIElement? chipRow;

    public LibraryPage()
    {
        scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var page = new StackPanel { Background = Theme.Brush(Theme.P.Bg) };
        page.Children.Add(header);
        // The status line sits above the grid and shows the error, "Loading…", an empty-state hint
        // or the title count, as RebuildCells decides.
        page.Children.Add(new Border { Padding = new Thickness(Metrics.Pad, 0, Metrics.Pad, 0), Child = status });
        page.Children.Add(new Border { Height = 12 });
        var repeater = new ItemsRepeater { ItemsSource = cells, ItemTemplate = new ElementTemplateAdapter() };
        repeater.Layout = new UniformGridLayout { MinItemWidth = 130, MinColumnSpacing = 14, MinRowSpacing = 20,
            ItemsStretch = UniformGridLayoutItemsStretch.None };
        repeater.Margin = new Thickness(Metrics.Pad, 0, Metrics.Pad, 0);
        page.Children.Add(repeater);
        busy.HorizontalAlignment = HorizontalAlignment.Center;
        busy.Margin = new Thickness(0, 20, 0, 20);
        // The ring below the grid shows during first loads and LoadMore, through SetBusy.
        page.Children.Add(busy);
        page.Children.Add(new Border { Height = 40 });

        scroll.Content = page;
        // Scrolling near the bottom drives paging; see OnScroll.
        scroll.ViewChanged += OnScroll;
        Children.Add(scroll);

        // The watch data changed elsewhere: the favourites grid is redrawn so it shows at once.
        AppState.WatchDataChanged += () => DispatcherQueue?.TryEnqueue(() => { if (tab == LTab.Favorites) RebuildCells(); });
        // A playlist change clears initialised, so OnShown runs the full first-time path again and
        // refetches the categories for the new provider. TryEnqueue queues these handlers on the
        // page's dispatcher, because the events may be raised off it.
        AppState.PlaylistChanged += () => DispatcherQueue?.TryEnqueue(() => { initialised = false; OnShown(); });
        Nav.Resized += () => DispatcherQueue?.TryEnqueue(UpdateLayoutMetrics);

        BuildHeader();
    }

    bool IsXtream => AppState.Creds != null;

    public void OnShown()
    {
        // Without Xtream credentials only the Favourites tab is offered, so the tab is forced
        // there before the header is drawn.
        if (!IsXtream) tab = LTab.Favorites; // Movies/Series tabs don't exist with m3u
        BuildHeader();
        // On later visits the lists are already loaded, so only the grid is redrawn from them.
        if (initialised) { RebuildCells(); return; }
        initialised = true;
        // The category load runs without being awaited. RebuildCells runs at once, so the page
        // shows its current state while the fetch is in flight.
        _ = InitCategories();
        RebuildCells();
    }

    /// <summary>Fetch the category list again unconditionally — the Refresh button calls this.</summary>
    public Task Refresh()
    {
        // Setting initialised keeps the next OnShown from starting a second category load on top
        // of this one.
        initialised = true;
        return InitCategories(force: true);
    }

    void UpdateLayoutMetrics()
    {
        if (scroll.Content is not StackPanel page) return;
        var repeater = page.Children.OfType<ItemsRepeater>().FirstOrDefault();
        if (repeater is null) return;
        repeater.Margin = new Thickness(Metrics.Pad, 0, Metrics.Pad, 0);
        if (repeater.Layout is not UniformGridLayout grid) return;
        double width = Math.Max(0, Nav.WindowWidth - Metrics.Pad * 2);
        // For example, a usable width of 900 gives 900/150 = 6 columns and an item width of
        // floor((900 - 14*5)/6) = 138. The 14 matches the layout's MinColumnSpacing.
        int columns = Math.Clamp((int)Math.Round(width / 150), 3, 10);
        grid.MinItemWidth = Math.Floor((width - 14.0 * (columns - 1)) / columns);
    }

    // ---------- header (tabs + sort) ----------

    void BuildHeader()
    {
        var p = Theme.P;
        header.Children.Clear();

        // Any tab other than Movies or Series falls to FAVOURITES.
        string title = tab switch { LTab.Movies => "MOVIES", LTab.Series => "SERIES", _ => "FAVOURITES" };
        var top = new Grid
        {
            Padding = new Thickness(Metrics.Pad, 22, Metrics.Pad, 10),
            ColumnSpacing = 16,
        };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Ui.Title(title));

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (IsXtream)
        {
            tabs.Children.Add(Ui.Chip("MOVIES", tab == LTab.Movies, () => SetTab(LTab.Movies)));
            tabs.Children.Add(Ui.Chip("SERIES", tab == LTab.Series, () => SetTab(LTab.Series)));
        }
        tabs.Children.Add(Ui.Chip("FAVOURITES", tab == LTab.Favorites, () => SetTab(LTab.Favorites)));
        Grid.SetColumn(tabs, 1);
        top.Children.Add(tabs);

        // A single button that cycles through the sort modes, rather than five buttons side by side.
        var sortBtn = Ui.OutlineButton(SortModes.First(m => m.Mode == sort).Label, "list",
            () => { sort = SortModes[(Array.FindIndex(SortModes, m => m.Mode == sort) + 1) % SortModes.Length].Mode;
                    BuildHeader(); RebuildCells(); },
            primary: false);
        sortBtn.Padding = new Thickness(16, 9, 16, 9);
        Grid.SetColumn(sortBtn, 2);
        top.Children.Add(sortBtn);
        header.Children.Add(top);

        // Favourites are never paged or filtered by rating or year, so the filter and category
        // rows appear only on the Movies and Series tabs.
        if (tab != LTab.Favorites)
        {
            var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Padding = new Thickness(Metrics.Pad, 0, Metrics.Pad, 12) };
            filters.Children.Add(Ui.Chip(minRating > 0 ? $"RATING {minRating}+" : "ANY RATING", minRating > 0,
                () => { minRating = MinRatings[(Array.IndexOf(MinRatings, minRating) + 1) % MinRatings.Length];
                        BuildHeader(); RebuildCells(); }));
            filters.Children.Add(Ui.Chip(yearFilter > 0 ? "YEAR " + YearLabel(yearFilter) : "ANY YEAR", yearFilter > 0, PickYear));
            filters.Children.Add(Ui.Chip("MULTI-GENRE", multiGenre, () => _ = ToggleMulti()));
            if (multiGenre)
                filters.Children.Add(Ui.Chip(matchAll ? "MATCH ALL" : "MATCH ANY", matchAll,
                    () => { matchAll = !matchAll; BuildHeader(); _ = ReloadMulti(); }));
            header.Children.Add(Ui.HScroll(filters));
        }
        chipRow = null;
        if (tab != LTab.Favorites)
        {
            var cats = tab == LTab.Movies ? vodCats : seriesCats;
            var sel = tab == LTab.Movies ? selMovieCat : selSeriesCat;
            var picked = tab == LTab.Movies ? pickedMovie : pickedSeries;
            if (cats.Count > 0)
            {
                var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Padding = new Thickness(Metrics.Pad, 0, Metrics.Pad, 12) };
                // Chips go through the same adult filter as the cells, so a hidden category gets
                // no chip, although it may still be the selected one.
                bool hide = Adult.ShouldHide();
                foreach (var c in Adult.Filter(cats, x => x.Name, hide))
                {
                    string id = c.Id;
                    // A chip is lit by membership in the picked set in multi-genre mode, or by
                    // matching the single selected id otherwise.
                    bool on = multiGenre ? picked.Contains(id) : sel == id;
                    chips.Children.Add(Ui.Chip(c.Name.ToUpperInvariant(), on,
                        () => { if (!multiGenre) { _ = SelectCategory(id); return; }
                                // The last picked category can't be cleared — multi-genre with nothing chosen
                                // would fetch everything, which is what the plain library is for.
                                if (!picked.Add(id) && picked.Count > 1) picked.Remove(id);
                                BuildHeader(); _ = ReloadMulti(); }));
                }
                chipRow = Ui.HScroll(chips);
                header.Children.Add(chipRow);
            }
        }
    }

    /// <summary>
    /// Value 1 is the "before 2000" marker of yearFilter. Every other value prints as the year
    /// itself.
    /// </summary>
    static string YearLabel(int y) => y switch { < 2000 and not 1 => y.ToString(), 1 => "BEFORE 2000", _ => y.ToString() };

    /// <summary>Pick a release year to filter the titles by.</summary>
    void PickYear()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Ui.Title("Release year", 20));
        // Four years to a row.
        var list = new StackPanel { Spacing = 8 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        int count = 0;
        // Each call adds a chip to the current row. On every fourth chip the full row moves into
        // the list and a fresh row starts. Picking a chip stores its value, closes the modal and
        // redraws.
        void Add(string label, int value)
        {
            row.Children.Add(Ui.Chip(label, yearFilter == value, () =>
            {
                yearFilter = value;
                Modal.Close();
                BuildHeader();
                RebuildCells();
            }));
            if (++count % 4 == 0) { list.Children.Add(row); row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; }
        }
        Add("ANY", 0);
        // The chips run ANY, then each year from the current one down to 2000, then BEFORE 2000.
        for (int y = DateTime.Now.Year; y >= 2000; y--) Add(y.ToString(), y);
        Add("BEFORE 2000", 1);
        // This adds the last, partly filled row, which the four-chip check never flushed.
        if (row.Children.Count > 0) list.Children.Add(row);
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(Ui.OutlineButton("CLOSE", null, Modal.Close));
        Modal.Show(panel, 480);
    }

    // ---------- multi-genre ----------

    async Task ToggleMulti()
    {
        multiGenre = !multiGenre;
        var picked = tab == LTab.Movies ? pickedMovie : pickedSeries;
        var single = tab == LTab.Movies ? selMovieCat : selSeriesCat;
        // Turning multi-genre on seeds the picks with the current single category. Turning it off
        // clears them and reloads that single category through the paged path.
        picked.Clear();
        if (multiGenre && single is not null) picked.Add(single);
        BuildHeader();
        if (!multiGenre) await SelectCategory(single ?? "");
        else await ReloadMulti();
    }

    async Task ReloadMulti()
    {
        var creds = AppState.Creds;
        if (creds is null) return;
        var picked = (tab == LTab.Movies ? pickedMovie : pickedSeries).ToList();
        // With nothing picked there is no fetch, and the lists keep what they held.
        if (picked.Count == 0) return;
        loading = true; err = null; SetBusy(true); RebuildCells();
        int my = ++request;
        try
        {
            if (tab == LTab.Movies)
            {
                // For match all, only the first picked category is fetched. Every title that is in
                // all picked categories must be in that one too, so the list is then cut down by
                // CategoryIds.
                var lists = await Task.WhenAll((matchAll ? picked.Take(1) : picked)
                    .Select(c => Xtream.FetchVodStreams(creds, c, 30000)));
                if (my != request) return;
                // A title found in several fetched categories is kept once, as its first
                // occurrence by Id.
                var merged = lists.SelectMany(p => p).GroupBy(m => m.Id).Select(g => g.First());
                if (matchAll && picked.Count > 1)
                    merged = merged.Where(m => m.CategoryIds is not null && picked.All(m.CategoryIds.Contains));
                movies.Clear(); movies.AddRange(merged);
                moreMovies = false; // the whole set came back in one go
            }
            else
            {
                var lists = await Task.WhenAll((matchAll ? picked.Take(1) : picked)
                    .Select(c => Xtream.FetchSeries(creds, c, 30000)));
                if (my != request) return;
                var merged = lists.SelectMany(p => p).GroupBy(s => s.Id).Select(g => g.First());
                if (matchAll && picked.Count > 1)
                    merged = merged.Where(s => s.CategoryIds is not null && picked.All(s.CategoryIds.Contains));
                series.Clear(); series.AddRange(merged);
                moreSeries = false;
            }
        }
        catch (Exception ex) { err = Providers.Describe(ex); }
        finally { loading = false; SetBusy(false); RebuildCells(); }
    }

    void SetTab(LTab t)
    {
        // When leaving a tab in multi-genre mode, the first page of the tab being left is started
        // again. The merged multi-genre list does not remain there once multi-genre is switched
        // off.
        if (multiGenre && t != tab) _ = LoadFirstPage(tab);
        tab = t;
        multiGenre = false; // a genre multi-pick belongs to one tab's library, not both
        BuildHeader();
        RebuildCells();
        // The category lists are fetched again only when the tab being opened has none, for
        // example after an earlier fetch failed.
        if (t != LTab.Favorites && ((t == LTab.Movies && vodCats.Count == 0) || (t == LTab.Series && seriesCats.Count == 0)))
            _ = InitCategories();
    }

    async Task InitCategories(bool force = false)
    {
        var creds = AppState.Creds;
        if (creds is null) return;
        int my = ++request;
        loading = true; err = null; SetBusy(true);
        try
        {
            // Both category requests start before either is awaited, so they run at the same time.
            var vodT = Xtream.FetchVodCategories(creds, 20000);
            var serT = Xtream.FetchSeriesCategories(creds, 20000);
            vodCats = await vodT;
            seriesCats = await serT;
            bool hide = Adult.ShouldHide();
            // The default category is the first one the adult filter lets through. The first
            // category overall is used when the filter removes all of them, and null when the list
            // is empty.
            selMovieCat = Adult.Filter(vodCats, c => c.Name, hide).FirstOrDefault()?.Id ?? vodCats.FirstOrDefault()?.Id;
            selSeriesCat = Adult.Filter(seriesCats, c => c.Name, hide).FirstOrDefault()?.Id ?? seriesCats.FirstOrDefault()?.Id;
            BuildHeader();
            // The header already shows the new categories. If a newer load has started since, the
            // first-page fetch is left to that load.
            if (my != request) return;
            // From the Favourites tab the movie page is loaded, so Movies has rows once it is
            // opened.
            await LoadFirstPage(tab == LTab.Series ? LTab.Series : LTab.Movies);
        }
        catch (Exception ex) { err = Providers.Describe(ex); }
        finally { loading = false; SetBusy(false); RebuildCells(); }
    }

    async Task SelectCategory(string id)
    {
        if (tab == LTab.Movies) selMovieCat = id; else selSeriesCat = id;
        BuildHeader();
        // The cells are redrawn before the fetch, so the status reads "Loading…" while the old
        // rows remain.
        loading = true; err = null; SetBusy(true); RebuildCells();
        try { await LoadFirstPage(tab); }
        catch (Exception ex) { err = Providers.Describe(ex); }
        finally { loading = false; SetBusy(false); RebuildCells(); }
    }

    async Task LoadFirstPage(LTab which)
    {
        var creds = AppState.Creds;
        if (creds is null) return;
        // This takes a new generation, so a LoadMore or an older load still in flight drops its
        // page when it returns.
        int my = ++request;

        if (which == LTab.Movies && selMovieCat is not null)
        {
            var page = await Xtream.FetchVodStreams(creds, selMovieCat, 30000, 1, PageSize);
            if (my != request) return;
            movies.Clear(); movies.AddRange(page);
            // A full page means there may be more. For example, 120 rows keeps paging on, and 119
            // ends it.
            moviePage = 1; moreMovies = page.Count == PageSize;
        }
        else if (which == LTab.Series && selSeriesCat is not null)
        {
            var page = await Xtream.FetchSeries(creds, selSeriesCat, 30000, 1, PageSize);
            if (my != request) return;
            series.Clear(); series.AddRange(page);
            seriesPage = 1; moreSeries = page.Count == PageSize;
        }
    }

    async Task LoadMore()
    {
        var creds = AppState.Creds;
        // This guard stops the stream of scroll events from starting overlapping page fetches, and
        // stops paging during a first load.
        if (creds is null || loading || loadingMore) return;
        // The current generation is read but not raised, so a category switch during the fetch
        // makes this page stale and it is dropped.
        int my = request;
        loadingMore = true; SetBusy(true);
        try
        {
            if (tab == LTab.Movies && moreMovies && selMovieCat is not null)
            {
                var page = await Xtream.FetchVodStreams(creds, selMovieCat, 30000, moviePage + 1, PageSize);
                if (my != request) return;
                // A title the provider repeats on a later page is skipped. Because seen.Add
                // returns false for an Id already held, the new page is deduplicated against
                // itself too.
                var seen = movies.Select(m => m.Id).ToHashSet();
                movies.AddRange(page.Where(m => seen.Add(m.Id)));
                moviePage++; moreMovies = page.Count == PageSize;
            }
            else if (tab == LTab.Series && moreSeries && selSeriesCat is not null)
            {
                var page = await Xtream.FetchSeries(creds, selSeriesCat, 30000, seriesPage + 1, PageSize);
                if (my != request) return;
                var seen = series.Select(s => s.Id).ToHashSet();
                series.AddRange(page.Where(s => seen.Add(s.Id)));
                seriesPage++; moreSeries = page.Count == PageSize;
            }
        }
        catch (Exception ex) { err = Providers.Describe(ex); }
        finally { loadingMore = false; SetBusy(false); RebuildCells(); }
    }

    void OnScroll(object? s, ScrollViewerViewChangedEventArgs e)
    {
        if (tab == LTab.Favorites) return;
        // Paging starts once the view is within 900 pixels of the end of the scrollable content.
        // The check is skipped when the content does not scroll at all.
        if (scroll.ScrollableHeight > 0 && scroll.VerticalOffset > scroll.ScrollableHeight - 900)
            _ = LoadMore();
    }

    void SetBusy(bool on)
    {
        busy.IsActive = on;
        busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- filter / sort / cells ----------

    static double Num(string? r) => Catalog.ProviderScore(r);

    /// <summary>Release year, read from "(1994)" in the title, else from the API's date — a date
    /// made only of nine or more digits (a Unix stamp) is rejected.</summary>
    static int YearOf(string? name, string? date)
    {
        var m = Regex.Match(name ?? "", @"\((19|20)\d{2}\)");
        // For example, "Heat (1995)" matches "(1995)", the brackets are trimmed, and the year is
        // 1995.
        if (m.Success) return int.Parse(m.Value.Trim('(', ')'));
        // A date made only of digits, nine or more of them, is not read as a date. Any other date
        // goes to Catalog.Year, and only a parsed year after 1900 is used.
        if (!string.IsNullOrEmpty(date) && !Regex.IsMatch(date, @"^\d{9,}$")
            && int.TryParse(Catalog.Year(date), out int y) && y > 1900) return y;
        return 0;
    }

    bool PassesFilters(string? rating, string? name, string? date)
    {
        if (minRating > 0 && Num(rating) < minRating) return false;
        // "Before 2000" needs a known year from 1 to 1999, so a title with no readable year (0) is
        // excluded.
        if (yearFilter == 1) { int y = YearOf(name, date); return y > 0 && y < 2000; }
        // A specific year must match exactly, so titles with no readable year drop out here too.
        if (yearFilter > 1 && YearOf(name, date) != yearFilter) return false;
        return true;
    }

    IEnumerable<T> Sorted<T>(IEnumerable<T> list, Func<T, string?> name, Func<T, double> rating,
        Func<T, double> added, Func<T, int> year) => sort switch
    {
        SortMode.AzAsc => list.OrderBy(name, StringComparer.CurrentCultureIgnoreCase),
        SortMode.AzDesc => list.OrderByDescending(name, StringComparer.CurrentCultureIgnoreCase),
        SortMode.Added => list.OrderByDescending(added),
        SortMode.Year => list.OrderByDescending(year).ThenByDescending(rating),
        _ => list.OrderByDescending(rating),
    };

    void RebuildCells()
    {
        var p = Theme.P;
        var creds = AppState.Creds;
        bool hide = Adult.ShouldHide();
        // Hidden keys are matched as "movie:" or "series:" plus the id for library titles, and as
        // the entry's own Key for favourites.
        var hidden = AppState.HiddenKeys(); // titles not to present at all
        List<PosterItem> items;

        switch (tab)
        {
            case LTab.Movies:
                if (creds is not null)
                    items = Sorted(Adult.Filter(movies, m => m.Name, hide)
                        .Where(m => !hidden.Contains("movie:" + m.Id) && !AgePolicy.Blocked(m.Age) && PassesFilters(m.Rating, m.Name, m.Added)),
                            m => m.Name, m => Num(m.Rating),
                            m => Catalog.DateScore(m.Added), m => YearOf(m.Name, m.Added))
                        .Select(m => Catalog.ToPoster(creds, m)).ToList();
                else goto default;
                break;

            case LTab.Series:
                items = Sorted(Adult.Filter(series, s => s.Name, hide)
                    .Where(s => !hidden.Contains("series:" + s.Id) && !AgePolicy.Blocked(s.Age) && PassesFilters(s.Rating, s.Name, s.ReleaseDate)),
                        s => s.Name, s => Num(s.Rating),
                        s => Catalog.DateScore(s.ReleaseDate), s => YearOf(s.Name, s.ReleaseDate))
                    .Select(Catalog.ToPoster).ToList();
                break;

            default:
                IEnumerable<FavoriteEntry> favs = AppState.Favorites.Where(f => !hidden.Contains(f.Key));
                // Favourites sort only by name. The rating, newest added and release year modes
                // all order them by AddedAt, newest first.
                favs = sort switch
                {
                    SortMode.AzAsc => favs.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase),
                    SortMode.AzDesc => favs.OrderByDescending(f => f.Name, StringComparer.CurrentCultureIgnoreCase),
                    _ => favs.OrderByDescending(f => f.AddedAt),
                };
                items = favs.Select(Widgets.FromFavorite).ToList();
                break;
        }

        // Fit the grid to the window before stamping out cells: three to ten columns of about 150 wide.
        double avail = Math.Max(0, Nav.WindowWidth - Metrics.Pad * 2);
        // This uses the same sizing as UpdateLayoutMetrics, so the card width and the grid's item
        // width agree.
        int columns = Math.Clamp((int)Math.Round(avail / 150), 3, 10);
        double cardWidth = Math.Floor((avail - 14.0 * (columns - 1)) / columns);

        cells.Clear();
        foreach (var item in items)
        {
            // Library titles get their subtitle rebuilt by Catalog.PosterMeta. Favourites keep the
            // subtitle FromFavorite set.
            item.Subtitle = tab == LTab.Favorites
                ? item.Subtitle
                : Catalog.PosterMeta(item);

            // A card that reports a change redraws the whole grid from the current lists.
            cells.Add(Widgets.PosterCard(item, cardWidth, onChanged: () => RebuildCells()));
        }

        if (scroll.Content is StackPanel page && page.Children.OfType<ItemsRepeater>().FirstOrDefault()?.Layout is UniformGridLayout grid)
            grid.MinItemWidth = cardWidth;

        // The status line shows an error first. Otherwise it shows "Loading…" during a load, then
        // the empty-state hint for the tab or the provider state, and otherwise the count of shown
        // titles.
        status.Text = err ?? (loading ? "Loading…" : items.Count == 0 ? (tab == LTab.Favorites
            ? "No favourites yet. Right-click any title to add it." : (IsXtream ? "Nothing here." : "Connect an Xtream provider to browse movies and series.")) : $"{items.Count} TITLES");
        status.Foreground = Theme.Brush(err is not null ? p.Danger : p.TextSecondary);
    }
}
