using System.Text.RegularExpressions;

namespace EvveTec.Core;

/// <summary>
/// The merged provider catalog + poster mapping + featured-rail math.
/// </summary>
public static class Catalog {
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Fetches pages 1 to 3 together and joins them in page order. An id already seen on an earlier
    /// page is dropped, so the first copy wins. A fault on any page fails the whole load.
    /// </summary>
    internal static async Task<List<T>> LoadPages<T>(Func<int, Task<List<T>>> load, Func<T, string> id) {
        List<T>[] pages = await Task.WhenAll(new[]{1, 2, 3}.Select(load));
        HashSet<string> seen = new HashSet<string>();
        return pages.SelectMany(p => p).Where(x => seen.Add(id(x))).ToList();
    }
    /// <summary>
    /// Cached catalog and the fetch in progress. Both are plain statics shared by every caller.
    /// </summary>
    private static Catalogs? entry;
    private static Task<Catalogs>? inflight;

    /// <summary>Drop the cached catalog (call after credentials change).</summary>
    public static void Invalidate() {
        entry = null;
        inflight = null;
    }

    /// <summary>Full provider catalog with a 10-minute cache and request
    /// coalescing.</summary>
    public static Task<Catalogs> Get(XtreamCreds c, bool force = false) {
        // A cached catalog is reused only for the same credentials key and while it is younger
        // than Ttl. force always refetches.
        if (!force && entry != null && entry.CredsKey == c.Key && DateTime.UtcNow - entry.FetchedAt < Ttl)
            return Task.FromResult(entry);
        // Callers who arrive while a fetch runs share its task instead of starting another. The
        // continuation clears inflight on success and on failure, so a failed fetch is not handed
        // to later callers. Unwrap passes the fetch's own result or exception through.
        Task<Catalogs>? shared = inflight;
        if (shared == null) {
            shared = FetchFresh(c).ContinueWith(t => { inflight = null; return t; }).Unwrap();
            inflight = shared;
        }
        return shared;
    }

    private static async Task<Catalogs> FetchFresh(XtreamCreds c) {
        // This probe only picks the loading style. A null result loads movies and series in one
        // call each; a list loads them as pages 1 to 3 through LoadPages.
        List<Xtream.NovaServer>? novaServers = await Xtream.FetchNovaServers(c, 8000);
        Task<List<Movie>> movies = novaServers == null
            ? Xtream.FetchVodStreams(c)
            : LoadPages(pg => Xtream.FetchVodStreams(c, "", 30000, pg, 300), m => m.Id);
        Task<List<Series>> series = novaServers == null
            ? Xtream.FetchSeries(c)
            : LoadPages(pg => Xtream.FetchSeries(c, "", 30000, pg, 300), s => s.Id);
        Task<List<Channel>> channels = Xtream.FetchStreams(c);
        // A failed list is not fatal here, because each task is checked on its own below.
        try {
            await Task.WhenAll(new Task[] { movies, series, channels });
        } catch { }
        // The fetch throws only when all three lists fail, and then it throws the movie error.
        // Otherwise each failed list becomes empty, and that partial catalog is cached for the
        // full Ttl.
        if (movies.IsFaulted && series.IsFaulted && channels.IsFaulted) throw movies.Exception!.GetBaseException();
        Catalogs fresh = new Catalogs {
            CredsKey  = c.Key,
            FetchedAt = DateTime.UtcNow,
            Movies    = movies.IsCompletedSuccessfully ? movies.Result  : new List<Movie>(),
            Series    = series.IsCompletedSuccessfully ? series.Result  : new List<Series>(),
            Channels  = channels.IsCompletedSuccessfully ? channels.Result : new List<Channel>(),
        };
        entry = fresh;
        return fresh;
    }

    // ---------------------------------------------------------------------
    //  Rails
    // ---------------------------------------------------------------------

    /// <summary>Numeric value of a provider rating (0 when missing).
    /// Values up to 10 are taken as they are; values above 10 are assumed
    /// to be a 0-100 percentage and divided accordingly.</summary>
    public static double ProviderScore(string? s) {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Zero, negatives, NaN and values above 100 all score 0. Examples: "7.2" gives 7.2, "85"
        // gives 8.5, "150" gives 0.
        if (double.TryParse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double v) && v > 0) {
            if (v <= 10)  return v;          // already on the 0-10 scale
            if (v <= 100) return v / 10.0;   // 0-100 percentage
        }
        return 0;
    }

    /// <summary>Convert a release date string/epoch into a numeric score
    /// for sorting; 0 when missing or unparseable. Handles both Unix
    /// epochs (seconds — Xtream movies `added`) and text dates
    /// (`release_date` is usually "YYYY-MM-DD").</summary>
    public static double DateScore(string? s) {
        if (string.IsNullOrEmpty(s)) return 0;
        // Ten or more digits are read as epoch seconds as they stand. Shorter digit runs go
        // through text parsing.
        if (Regex.IsMatch(s, @"^\d{10,}$")) return double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        // The space becomes 'T' so "2020-01-02 10:00:00" parses as an ISO date. Text without a
        // zone counts as UTC, so "2020-01-01" scores 1577836800, on the same scale as the epoch
        // branch.
        return DateTime.TryParse(s.Replace(' ', 'T'),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime d)
            ? new DateTimeOffset(d).ToUnixTimeSeconds() : 0;
    }

    /// <summary>Supporting line under a poster tile: the provider rating,
    /// or the fallback text when there is none.</summary>
    private static string Subtitle(string? rating, string fallback) {
        double r = ProviderScore(rating);
        // Only a positive score shows the star line.
        return r > 0 ? $"★ {r:0.0}" : fallback;
    }

    public static PosterItem ToPoster(XtreamCreds c, Movie m) {
        var (url, ext, dl) = Xtream.MovieUrl(c, m);
        return new PosterItem {
            Id = m.Id, Name = m.Name, Logo = m.Logo, Kind = ContentKind.Movie,
            Url = url, DownloadUrl = dl, ContainerExtension = ext, Added = m.Added,
            Rating = m.Rating, Age = m.Age,
            Subtitle = Subtitle(m.Rating, "Movie"),
        };
    }
    /// <summary>
    /// Series tiles carry their own id as ParentId too, and ReleaseDate stands in for Added.
    /// </summary>
    public static PosterItem ToPoster(Series s) => new PosterItem {
        Id = s.Id, Name = s.Name, Logo = s.Logo, Kind = ContentKind.Series,
        ParentId = s.Id, Added = s.ReleaseDate, Rating = s.Rating, Age = s.Age,
        Subtitle = Subtitle(s.Rating, "Series"),
    };
    public static PosterItem ToPoster(XtreamCreds c, Channel ch) => new PosterItem {
        Id = ch.Id, Name = ch.Name, Logo = ch.Logo, Kind = ContentKind.Live,
        Url = Xtream.StreamUrl(c, ch), Added = ch.Added, Subtitle = "Live",
    };

    /// <summary>Dedup a list of mixed-kind items by catalog id, keeping
    /// order, capped at `limit`. The catalog can report the same id twice
    /// (or two records for one title); this guarantees one tile per title
    /// on every home rail.</summary>
    private static List<PosterItem> UniqueTake(IEnumerable<PosterItem> items, int limit) {
        // The first item with an id wins, so earlier input takes precedence. The limit is checked
        // after the add, so a limit of 0 or less still returns one item.
        HashSet<string> seen = new HashSet<string>();
        List<PosterItem> outList = new List<PosterItem>();
        foreach (PosterItem item in items) {
            if (seen.Add(item.Id)) outList.Add(item);
            if (outList.Count >= limit) break;
        }
        return outList;
    }

    /// <summary>Top `n` items of a catalog slice by a numeric score.</summary>
    private static List<T> Top<T>(IEnumerable<T> items, int n, Func<T, double> score)
        => items.OrderByDescending(score).Take(n).ToList();

    /// <summary>Build all home rails (Movies, Series, Recently Updated,
    /// New Arrivals) from the provider catalog, with 18+ titles removed
    /// when adult filtering is active.</summary>
    public static async Task<HomeRails> BuildRails(XtreamCreds c) {
        // Adult hiding is read once per build. Channels are filtered by name only, not by
        // AgePolicy.
        bool hide = Adult.ShouldHide();
        Catalogs data = await Get(c);
        List<Movie> movies = Adult.Filter(data.Movies, m => m.Name, hide)
            .Where(m => !AgePolicy.Blocked(m.Age)).ToList();
        List<Series> series = Adult.Filter(data.Series, s => s.Name, hide)
            .Where(s => !AgePolicy.Blocked(s.Age)).ToList();
        List<Channel> channels = Adult.Filter(data.Channels, ch => ch.Name, hide);
        // Titles with no date score 0 and sink to the end, and ties keep catalog order.
        List<PosterItem> newMovies = Top(movies, 20, m => DateScore(m.Added)).Select(m => ToPoster(c, m)).ToList();
        // Curated rail: TMDB charts matched to what the provider carries,
        // topped up with the provider's own best-rated titles.
        Task<Tmdb.Curation> curTask = Tmdb.HomeCuration();
        Task<List<TrendingTitle>> tmM = Tmdb.Trending(false, 3);
        Task<List<TrendingTitle>> tmS = Tmdb.Trending(true, 3);
        // Any TMDB failure faults this await and the whole build, even though the catalog is
        // already loaded.
        await Task.WhenAll(new Task[] { curTask, tmM, tmS });
        Tmdb.Curation tmdb = curTask.Result;
        // Curated chart titles come before trending ones in the list handed to the matcher.
        List<TrendingTitle> movT = tmdb.TopMovies.Select(ToTrending).Concat(tmM.Result).ToList();
        List<TrendingTitle> serT = tmdb.TopSeries.Select(ToTrending).Concat(tmS.Result).ToList();
        var mIdx = TitleMatch.BuildIndex(movies, m => m.Name);
        var sIdx = TitleMatch.BuildIndex(series, s => s.Name);
        var curM = TitleMatch.MatchTrending(movT, mIdx, m => TitleMatch.CatalogYear(m.Name))
            .Select(m => ToPoster(c, m));
        // Matched chart titles come first and win duplicates. Provider titles with a positive
        // rating fill the rest up to 20.
        List<PosterItem> topMovies = UniqueTake(
            curM.Concat(Top(movies.Where(m => ProviderScore(m.Rating) > 0), 20,
                               m => ProviderScore(m.Rating)).Select(m => ToPoster(c, m))),
            20);
        // Nothing matched or rated: fall back to the newest movies.
        if (topMovies.Count == 0) topMovies = newMovies.ToList();
        List<PosterItem> newSeries = Top(series, 20, s => DateScore(s.ReleaseDate)).Select(ToPoster).ToList();
        var curS = TitleMatch.MatchTrending(serT, sIdx, s => TitleMatch.CatalogYear(s.Name, s.ReleaseDate))
            .Select(ToPoster);
        List<PosterItem> topSeries = UniqueTake(
            curS.Concat(Top(series.Where(s => ProviderScore(s.Rating) > 0), 20,
                               s => ProviderScore(s.Rating)).Select(ToPoster)),
            20);
        if (topSeries.Count == 0) topSeries = newSeries.ToList();
        // LastModified orders this rail, apart from the ReleaseDate used by newSeries.
        List<PosterItem> updatedSeries = Top(series, 20, s => DateScore(s.LastModified)).Select(ToPoster).ToList();
        List<PosterItem> newChannels = Top(channels, 20, ch => DateScore(ch.Added)).Select(ch => ToPoster(c, ch)).ToList();

        // Hero: the first TMDB featured title the provider carries, then a
        // top movie with artwork, the newest movie, a top series with
        // artwork, and finally the newest series.
        PosterItem? curHero = null;
        // Featured titles are tried in order, each against the index for its own kind. The first
        // match ends the loop.
        foreach (var f in tmdb.Featured) {
            var hit = (f.Tv
                ? TitleMatch.MatchTrending(new[] { ToTrending(f) }, sIdx,
                    s => TitleMatch.CatalogYear(s.Name, s.ReleaseDate)).Select(ToPoster).FirstOrDefault()
                : TitleMatch.MatchTrending(new[] { ToTrending(f) }, mIdx,
                    m => TitleMatch.CatalogYear(m.Name)).Select(m => ToPoster(c, m)).FirstOrDefault());
            if (hit != null) { curHero = hit; break; }
        }
        // Artwork is required only for the top-rail picks. The newest-title fallbacks are taken as
        // they are.
        PosterItem? heroSrc = curHero
            ?? topMovies.FirstOrDefault(m => !string.IsNullOrEmpty(m.Logo))
            ?? newMovies.FirstOrDefault()
            ?? topSeries.FirstOrDefault(s => !string.IsNullOrEmpty(s.Logo))
            ?? newSeries.FirstOrDefault();
        // hero stays null when every source is empty. The ! below only silences the compiler, so
        // HomeRails.Hero can be null.
        PosterItem? hero = null;
        if (heroSrc is not null) {
            double hr = ProviderScore(heroSrc.Rating);
            // Anything not a series is labelled Movie, and the hero sources never include live
            // channels.
            string kindLabel = heroSrc.Kind == ContentKind.Series ? "Series" : "Movie";
            hero = new PosterItem {
                Id = heroSrc.Id, Name = heroSrc.Name, Logo = heroSrc.Logo,
                Kind = heroSrc.Kind, Url = heroSrc.Url, DownloadUrl = heroSrc.DownloadUrl,
                ParentId = heroSrc.ParentId, ContainerExtension = heroSrc.ContainerExtension, Added = heroSrc.Added,
                Rating = heroSrc.Rating, Badge = "Featured",
                Subtitle = hr > 0 ? "★ " + hr.ToString("0.0") + "  ·  " + kindLabel : kindLabel,
            };
        }
        HomeRails outRails = new HomeRails {
            Hero = hero!,
            TopMovies = topMovies, TopSeries = topSeries,
            NewMovies = newMovies, NewSeries = newSeries, UpdatedSeries = updatedSeries,
            NewChannels = newChannels,
            FetchedAt = Util.NowMs(), CredsKey = RailsKey(c),
        };
        // The saved rails carry RailsKey, so LoadRailsCache rejects them after a credentials or
        // age-policy change.
        Store.Save("home-rails.json", outRails);
        return outRails;
    }

    /// <summary>How long the saved home rails stay usable.</summary>
    private static readonly TimeSpan RailsTtl = TimeSpan.FromHours(6);
    /// <summary>
    /// Curated titles enter the matcher with a fixed 1e9 as the third value.
    /// </summary>
    internal static TrendingTitle ToTrending(Tmdb.Curated x) => new TrendingTitle(x.Title, x.Year, 1e9);

    private static string RailsKey(XtreamCreds c) => c.Key + "|" + AgePolicy.Signature;

    /// <summary>Warm-start cache for instant Home paint on launch.
    /// Rejected on a credentials change or when it has aged past RailsTtl.</summary>
    public static HomeRails? LoadRailsCache(XtreamCreds c) {
        HomeRails? r = Store.Load<HomeRails?>("home-rails.json");
        if (r is null || r.CredsKey != RailsKey(c)) return null;
        // FetchedAt is in Unix milliseconds, and rails older than six hours are dropped.
        if (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(r.FetchedAt) > RailsTtl) return null;
        return r;
    }

    /// <summary>Release year as "YYYY" from either a Unix epoch or a
    /// text date; null when missing or implausible (year ≤ 1900).</summary>
    public static string? Year(string? value) {
        if (string.IsNullOrEmpty(value)) return null;
        // Nine or more digits count as epoch seconds, so "1577836800" gives "2020". Epochs that
        // land at 1900 or earlier give null. Text dates return their first four-digit run without
        // that check.
        if (Regex.IsMatch(value, @"^\d{9,}$")) {
            int y = DateTimeOffset.FromUnixTimeSeconds(long.Parse(value)).Year;
            return y > 1900 ? y.ToString() : null;
        }
        Match m = Regex.Match(value, @"(\d{4})");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Poster secondary line: release year + provider rating
    /// when both exist, otherwise the kind fallback.</summary>
    public static string PosterMeta(PosterItem r) {
        string? year = Year(r.Added);
        double rating = ProviderScore(r.Rating);
        List<string> a = new List<string>();
        if (year != null) a.Add(year);
        if (rating > 0) a.Add($"★ {rating:0.0}");
        return a.Count > 0 ? string.Join(" · ", a) : r.Subtitle ?? "";
    }

    /// <summary>Player remaining-time readout: "47 MIN LEFT" /
    /// "1 H 12 MIN LEFT", falling back to elapsed clock when duration
    /// is unknown.</summary>
    public static string FmtLeft(long positionMs, long? durationMs) {
        if (durationMs == null || durationMs <= 0) return Util.FmtClock(positionMs);
        // Minutes left are rounded and floored at 0. For example, 4,320,000 ms remaining is 72
        // minutes, shown as "1 H 12 MIN LEFT". Math.Round rounds halves to even, and 59.5 minutes
        // becomes "1 H LEFT".
        int left = (int)Math.Max(0, Math.Round((durationMs.Value - positionMs) / 60000.0));
        if (left < 60) return $"{left} MIN LEFT";
        int h = left / 60, m = left % 60;
        return m > 0 ? $"{h} H {m} MIN LEFT" : $"{h} H LEFT";
    }
}
