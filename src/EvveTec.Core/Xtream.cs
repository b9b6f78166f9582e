/*
 * Builds player_api.php request URLs from stored credentials, fetches them as JSON through one
 * shared HttpClient, and maps the provider's loosely typed replies into Core models. Every fetch
 * passes through Api, which builds the query, and Get, which applies a per-call timeout, checks
 * the status and parses the body. The private helpers Arr, Prop and Int turn missing or mistyped
 * JSON into an empty sequence, a default element or 0, so the mapping code does not throw on odd
 * shapes. The plain list and info fetches let HTTP, timeout and JSON errors reach the caller.
 * WarmStream, FetchSkipMarkers and FetchNovaServers catch every error and return a neutral result
 * instead. Playback URLs are built from the same host and credentials with no network call.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvveTec.Core;

/// <summary>
/// The Xtream Codes client over player_api.php, plus the provider's extensions (search servers,
/// playback versions, skip markers, stream warm-up). Every Core class shares its HttpClient.
/// </summary>
public static class Xtream
{
    /// <summary>The one HttpClient the app uses; callers set their own timeouts.</summary>
    public static readonly HttpClient Http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    {
        // The client never times a request out itself. The limit is the CancellationTokenSource in
        // Get, or the caller's own token. PooledConnectionLifetime retires pooled connections
        // after five minutes, so this long-lived client picks up DNS changes.
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { { "User-Agent", "EvveTec/1.0 (Windows)" } },
    };

    /// <summary>"example.com:8080/" -> "http://example.com:8080": a scheme, no trailing slash or path file.</summary>
    public static string NormalizeHost(string host)
    {
        var h = host.Trim().TrimEnd('/');
        if (h.Length == 0) return h;
        if (!Regex.IsMatch(h, "^https?://", RegexOptions.IgnoreCase)) h = "http://" + h;
        // The regex removes the first known script name and everything after it, such as a query
        // string, so only the server root stays.
        h = Regex.Replace(h, @"/(player_api\.php|get\.php|xmltv\.php).*$", "", RegexOptions.IgnoreCase);
        return h.TrimEnd('/');
    }

    /// <summary>
    /// Only the user name, the password and the query values are escaped. The action and the query
    /// keys go in as given. Null or empty values are skipped, so ListQuery can leave out the page
    /// and limit. Example: user "a b", action get_live_streams, query {category_id="5", page=null}
    /// gives
    /// ".../player_api.php?username=a%20b&amp;password=...&amp;action=get_live_streams&amp;category_id=5".
    /// </summary>
    internal static string Api(XtreamCreds c, string? action, Dictionary<string, string?>? q = null)
    {
        var url = $"{c.Host}/player_api.php?username={Uri.EscapeDataString(c.User)}&password={Uri.EscapeDataString(c.Pass)}";
        if (action != null) url += "&action=" + action;
        if (q != null)
            foreach (var (k, v) in q)
                if (!string.IsNullOrEmpty(v)) url += "&" + k + "=" + Uri.EscapeDataString(v);
        return url;
    }

    /// <summary>
    /// The same token bounds both the wait for headers and the reading of the body, so timeoutMs
    /// covers the whole exchange. When it fires, the cancellation exception reaches the caller.
    /// </summary>
    internal static async Task<JsonElement> Get(string url, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        using var res = await Http.GetAsync(url, cts.Token);
        // Any status outside 2xx throws with only the code, such as "HTTP 404". The reply body is
        // not read.
        if (!res.IsSuccessStatusCode) throw new Exception($"HTTP {(int)res.StatusCode}");
        var text = await res.Content.ReadAsStringAsync(cts.Token);
        // Clone copies the root element so that it stays valid after the JsonDocument is disposed
        // at the end of the using statement.
        try { using var doc = JsonDocument.Parse(text); return doc.RootElement.Clone(); }
        catch (JsonException) { throw new Exception("Your provider sent a reply that isn't valid JSON."); }
    }

    /// <summary>
    /// A non-array gives an empty sequence, so callers can chain Select and Where without checking.
    /// This includes the default element that Prop returns.
    /// </summary>
    static IEnumerable<JsonElement> Arr(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// The default JsonElement has ValueKind Undefined. Arr, Prop and Util.Str all treat it as
    /// missing, so lookups can be chained safely, as in Prop(Prop(j, "a"), "b").
    /// </summary>
    static JsonElement Prop(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;

    /// <summary>
    /// Null, empty, decimal ("12.5") or out-of-range text all give 0. Callers read 0 as "none"
    /// through their "is &gt; 0" patterns.
    /// </summary>
    static int Int(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>The account's user_info block (auth, status, exp_date, max_cons...), or null when there is none.</summary>
    public static async Task<JsonElement?> FetchUserInfo(XtreamCreds c, int timeoutMs = 15000)
    {
        // With no action, the base player_api call is made. Its reply carries the user_info block.
        var j = await Get(Api(c, null), timeoutMs);
        var ui = Prop(j, "user_info");
        // A missing block or one that is not an object gives null. Network and parse errors from
        // Get still propagate.
        return ui.ValueKind == JsonValueKind.Object ? ui : null;
    }

    /// <summary>
    /// Entries without a category_id are dropped, and a missing name becomes "". A reply that is
    /// not an array gives an empty list rather than an error.
    /// </summary>
    static async Task<List<Category>> Categories(XtreamCreds c, string action, int timeoutMs) =>
        Arr(await Get(Api(c, action), timeoutMs))
            .Where(x => Util.Str(x, "category_id") != null)
            .Select(x => new Category(Util.Str(x, "category_id")!, Util.Str(x, "category_name") ?? ""))
            .ToList();

    /// <summary>
    /// The three category kinds differ only in the action name. They share the parsing in
    /// Categories.
    /// </summary>
    public static Task<List<Category>> FetchCategories(XtreamCreds c, int timeoutMs = 20000) => Categories(c, "get_live_categories", timeoutMs);
    public static Task<List<Category>> FetchVodCategories(XtreamCreds c, int timeoutMs = 20000) => Categories(c, "get_vod_categories", timeoutMs);
    public static Task<List<Category>> FetchSeriesCategories(XtreamCreds c, int timeoutMs = 20000) => Categories(c, "get_series_categories", timeoutMs);

    /// <summary>Query for a list call: the category, and the page, page size and search term where the caller passes them.</summary>
    static Dictionary<string, string?> ListQuery(string? category, int page, int limit, string? search) => new()
    {
        ["category_id"] = category,
        ["page"] = page > 0 ? page.ToString(CultureInfo.InvariantCulture) : null,
        ["limit"] = limit > 0 ? limit.ToString(CultureInfo.InvariantCulture) : null,
        ["search"] = Util.Nz(search),
    };

    /// <summary>
    /// A missing stream_id becomes "", and the Fetch methods filter such entries out. Numeric ids
    /// arrive as their raw text, such as "123". A blank logo or EPG id becomes null.
    /// </summary>
    static Channel ToChannel(JsonElement x) => new()
    {
        Id = Util.Str(x, "stream_id") ?? "", Name = Util.Str(x, "name") ?? "",
        Logo = Util.Nz(Util.Str(x, "stream_icon")), EpgChannelId = Util.Nz(Util.Str(x, "epg_channel_id")),
        CategoryId = Util.Str(x, "category_id"), Added = Util.Str(x, "added"),
    };

    /// <summary>The provider's category_ids list, or the single category_id where there is no list.</summary>
    static List<string>? CatIds(JsonElement x)
    {
        // List elements may be strings or numbers, and numbers are taken as raw text. Example:
        // [12, "7"] gives ["12", "7"]. Empty strings are dropped.
        var ids = Arr(Prop(x, "category_ids")).Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
            .Where(v => !string.IsNullOrEmpty(v)).Select(v => v!).ToList();
        // An empty or absent list falls back to the single category_id as a one-element list. The
        // result is null only when neither is present.
        return ids.Count > 0 ? ids : Util.Str(x, "category_id") is { } one ? new() { one } : null;
    }

    /// <summary>
    /// Movies use stream_id as their id and stream_icon as their logo. Blank optional fields become
    /// null, so later code can use ?? fallbacks such as the default "mp4" in MovieUrl.
    /// </summary>
    static Movie ToMovie(JsonElement x) => new()
    {
        Id = Util.Str(x, "stream_id") ?? "", Name = Util.Str(x, "name") ?? "",
        Logo = Util.Nz(Util.Str(x, "stream_icon")), CategoryId = Util.Str(x, "category_id"), CategoryIds = CatIds(x),
        Rating = Util.Nz(Util.Str(x, "rating")), Age = Util.Nz(Util.Str(x, "age")), Added = Util.Str(x, "added"),
        ContainerExtension = Util.Nz(Util.Str(x, "container_extension")), DirectSource = Util.Nz(Util.Str(x, "direct_source")),
    };

    /// <summary>
    /// Series use series_id and cover instead of stream_id and stream_icon. The release date is
    /// read from either key spelling. FetchSeriesInfo reuses this mapping for the info block.
    /// </summary>
    static Series ToSeries(JsonElement x) => new()
    {
        Id = Util.Str(x, "series_id") ?? "", Name = Util.Str(x, "name") ?? "",
        Logo = Util.Nz(Util.Str(x, "cover")), CategoryId = Util.Str(x, "category_id"), CategoryIds = CatIds(x),
        Rating = Util.Nz(Util.Str(x, "rating")), Age = Util.Nz(Util.Str(x, "age")),
        Plot = Util.Nz(Util.Str(x, "plot")), Genre = Util.Nz(Util.Str(x, "genre")),
        Cast = Util.Nz(Util.Str(x, "cast")), Director = Util.Nz(Util.Str(x, "director")),
        ReleaseDate = Util.Nz(Util.Str(x, "releaseDate") ?? Util.Str(x, "release_date")),
        LastModified = Util.Nz(Util.Str(x, "last_modified")),
    };

    /// <summary>
    /// A null category is left out of the query, which lists the streams of every category. Rows
    /// whose id comes out empty are dropped.
    /// </summary>
    public static async Task<List<Channel>> FetchStreams(XtreamCreds c, string? category = null, int timeoutMs = 30000,
        int page = 0, int limit = 0, string? search = null) =>
        Arr(await Get(Api(c, "get_live_streams", ListQuery(category, page, limit, search)), timeoutMs))
            .Select(ToChannel).Where(x => x.Id.Length > 0).ToList();

    /// <summary>
    /// The default "" category is skipped by Api just as null would be, so it too asks for every
    /// category.
    /// </summary>
    public static async Task<List<Movie>> FetchVodStreams(XtreamCreds c, string? category = "", int timeoutMs = 30000,
        int page = 0, int limit = 0, string? search = null) =>
        Arr(await Get(Api(c, "get_vod_streams", ListQuery(category, page, limit, search)), timeoutMs))
            .Select(ToMovie).Where(x => x.Id.Length > 0).ToList();

    /// <summary>
    /// The filters match FetchVodStreams. Entries with no series_id are dropped.
    /// </summary>
    public static async Task<List<Series>> FetchSeries(XtreamCreds c, string? category = "", int timeoutMs = 30000,
        int page = 0, int limit = 0, string? search = null) =>
        Arr(await Get(Api(c, "get_series", ListQuery(category, page, limit, search)), timeoutMs))
            .Select(ToSeries).Where(x => x.Id.Length > 0).ToList();

    public static async Task<VodInfo?> FetchVodInfo(XtreamCreds c, string id, int timeoutMs = 20000)
    {
        // The reply is expected to hold an "info" block of descriptive fields and a "movie_data"
        // block holding the container and source.
        var j = await Get(Api(c, "get_vod_info", new() { ["vod_id"] = id }), timeoutMs);
        var info = Prop(j, "info"); var data = Prop(j, "movie_data");
        // The result is null only when both blocks are missing. A lone block is enough, because
        // Util.Str on the missing one yields null fields.
        if (info.ValueKind != JsonValueKind.Object && data.ValueKind != JsonValueKind.Object) return null;
        // plot falls back to description, and cast falls back to actors, only when the first key
        // is absent or not a scalar. A duration of 0, or one that is missing or unparsable,
        // becomes null. The download URL is built by MovieUrl with the movie_data extension, or
        // "mp4" when there is none.
        return new VodInfo
        {
            Plot = Util.Nz(Util.Str(info, "plot") ?? Util.Str(info, "description")),
            Cast = Util.Nz(Util.Str(info, "cast") ?? Util.Str(info, "actors")),
            Director = Util.Nz(Util.Str(info, "director")), Genre = Util.Nz(Util.Str(info, "genre")),
            ReleaseDate = Util.Nz(Util.Str(info, "releasedate") ?? Util.Str(info, "release_date")),
            Rating = Util.Nz(Util.Str(info, "rating")),
            DurationSecs = Int(Util.Str(info, "duration_secs")) is > 0 and var d ? d : null,
            ContainerExtension = Util.Nz(Util.Str(data, "container_extension")), DirectSource = Util.Nz(Util.Str(data, "direct_source")),
            DownloadUrl = MovieUrl(c, new Movie { Id = id, ContainerExtension = Util.Str(data, "container_extension") }).Item3,
        };
    }

    /// <summary>A series' own info with its seasons and their episodes, seasons in order.</summary>
    public static async Task<(Series Series, List<SeriesSeason> Seasons)> FetchSeriesInfo(XtreamCreds c, string id, int timeoutMs = 30000)
    {
        // Errors from the request propagate. Unlike the extension calls, nothing here is caught.
        var j = await Get(Api(c, "get_series_info", new() { ["series_id"] = id }), timeoutMs);
        var s = ToSeries(Prop(j, "info"));
        // The returned series always carries the requested id, whatever series_id the info block
        // holds. Without this line it could be "".
        s.Id = id;
        var seasons = new List<SeriesSeason>();
        // "episodes" is an object keyed by season, such as {"1": [...], "2": [...]}. Any other
        // shape gives no seasons.
        var eps = Prop(j, "episodes");
        if (eps.ValueKind == JsonValueKind.Object)
            foreach (var season in eps.EnumerateObject())
            {
                // A season key that is not a number gives season 0. An episode's own "season"
                // field wins when it is above 0.
                var n = Int(season.Name);
                // Episodes without an id are dropped. They are sorted by episode number, and those
                // with no number sort first, because LINQ orders null before any value.
                // episode_num is parsed with the current culture.
                var list = Arr(season.Value).Select(e =>
                {
                    var info = Prop(e, "info");
                    return new Episode
                    {
                        Id = Util.Str(e, "id") ?? "", Name = Util.Str(e, "title") ?? "",
                        SeasonNumber = Int(Util.Str(e, "season")) is > 0 and var sn ? sn : n,
                        EpisodeNum = int.TryParse(Util.Str(e, "episode_num"), out var en) ? en : null,
                        ContainerExtension = Util.Nz(Util.Str(e, "container_extension")),
                        DirectSource = Util.Nz(Util.Str(e, "direct_source")),
                        Plot = Util.Nz(Util.Str(info, "plot")), Image = Util.Nz(Util.Str(info, "movie_image")),
                        DurationSecs = Int(Util.Str(info, "duration_secs")) is > 0 and var d ? d : null,
                    };
                }).Where(e => e.Id.Length > 0).OrderBy(e => e.EpisodeNum).ToList();
                // Every season key yields a season, even when its list comes out empty.
                seasons.Add(new SeriesSeason { SeasonNumber = n, Episodes = list });
            }
        // Seasons are sorted by number, so "10" comes after "2" rather than before it as text.
        // OrderBy is stable, so seasons with equal numbers keep the reply's order.
        return (s, seasons.OrderBy(x => x.SeasonNumber).ToList());
    }

    // Playback URLs: /live|movie|series/{user}/{pass}/{id}.{ext}; the download form adds download=1.

    static string PlaybackUrl(XtreamCreds c, string kind, string id, string ext) =>
        $"{c.Host}/{kind}/{Uri.EscapeDataString(c.User)}/{Uri.EscapeDataString(c.Pass)}/{id}.{ext}";

    /// <summary>
    /// Live streams always use the .ts form. For example, id 123 gives
    /// ".../live/{user}/{pass}/123.ts". The id is not escaped.
    /// </summary>
    public static string StreamUrl(XtreamCreds c, Channel ch) => PlaybackUrl(c, "live", ch.Id, "ts");

    /// <summary>(play URL, container extension, download URL) of a film.</summary>
    public static (string, string, string) MovieUrl(XtreamCreds c, Movie m)
    {
        // The container defaults to mp4. The play URL prefers direct_source, but the download URL
        // is always the provider's own path with ?download=1. Example: id 42 with extension mkv
        // gives ".../movie/u/p/42.mkv" and ".../movie/u/p/42.mkv?download=1".
        var ext = Util.Nz(m.ContainerExtension) ?? "mp4";
        var url = PlaybackUrl(c, "movie", m.Id, ext);
        return (Util.Nz(m.DirectSource) ?? url, ext, url + "?download=1");
    }

    /// <summary>(play URL, container extension, download URL) of an episode.</summary>
    public static (string, string, string) EpisodeUrl(XtreamCreds c, Episode e)
    {
        // This is the same rule as MovieUrl, under the series path.
        var ext = Util.Nz(e.ContainerExtension) ?? "mp4";
        var url = PlaybackUrl(c, "series", e.Id, ext);
        return (Util.Nz(e.DirectSource) ?? url, ext, url + "?download=1");
    }

    /// <summary>The extension of a stream URL's file ("mkv"), or null.</summary>
    public static string? UrlContainerExtension(string? url)
    {
        // Null or empty input gives null.
        if (string.IsNullOrEmpty(url)) return null;
        // The query and fragment are cut off first. Then 2 to 5 letters or digits after a final
        // dot are taken. Example: ".../42.MKV?token=x" gives "mkv", and ".../live/u/p/7" gives
        // null.
        var m = Regex.Match(url.Split('?', '#')[0], @"\.([A-Za-z0-9]{2,5})$");
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
    }

    /// <summary>Asks the provider to get a VOD stream ready; (ready, length in seconds when it says).</summary>
    public static async Task<(bool, int?)> WarmStream(XtreamCreds c, string id, int timeoutMs = 15000)
    {
        // Any failure, including a timeout or an HTTP error, gives (false, null), so callers can
        // go ahead and play without the warm-up.
        try
        {
            var j = await Get(Api(c, "warm_stream", new() { ["stream_id"] = id }), timeoutMs);
            var secs = Int(Util.Str(j, "duration_secs"));
            // ok counts only when it is JSON true or the string "true", because Util.Str renders
            // both as "true". A duration of 0 or less becomes null.
            return (Util.Str(j, "ok") == "true", secs > 0 ? secs : null);
        }
        catch { return (false, null); }
    }

    /// <summary>
    /// Every kind other than Movie is sent as "episode", Live included.
    /// </summary>
    static string TypeOf(ContentKind k) => k == ContentKind.Movie ? "movie" : "episode";

    /// <summary>A title's alternative streams (other audio languages); empty when there are none.</summary>
    public static async Task<List<PlaybackVersion>> FetchPlaybackVersions(XtreamCreds c, ContentKind kind, string id)
    {
        // The timeout is fixed at 15 s and errors propagate. Versions without an id or a URL are
        // dropped.
        var j = await Get(Api(c, "get_playback_versions", new() { ["type"] = TypeOf(kind), ["id"] = id }), 15000);
        return Arr(Prop(j, "versions")).Select(v => new PlaybackVersion
        {
            Id = Util.Str(v, "id") ?? "", Label = Util.Str(v, "label") ?? "",
            Language = Util.Str(v, "language") ?? "", Url = Util.Str(v, "url") ?? "",
        }).Where(v => v.Id.Length > 0 && v.Url.Length > 0).ToList();
    }

    /// <summary>Intro and outro (start, end) in seconds, or null when the provider has none.</summary>
    public static async Task<((double, double), (double, double))?> FetchSkipMarkers(XtreamCreds c, ContentKind kind, string id, int lengthSec)
    {
        // Any failure gives null, the same as a provider with no markers.
        try
        {
            // The length is sent as an integer in invariant culture, as with every other number in
            // these queries.
            var j = await Get(Api(c, "get_skip_markers", new() { ["type"] = TypeOf(kind), ["id"] = id, ["length"] = lengthSec.ToString(CultureInfo.InvariantCulture) }), 10000);
            (double, double) Pair(string k)
            {
                // Only numeric elements are kept, and exactly two are needed. Example: intro [0,
                // 85.5] gives (0, 85.5), while [30] or ["0", "85"] gives (0, 0).
                var a = Arr(Prop(j, k)).Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetDouble()).ToList();
                return a.Count == 2 ? (a[0], a[1]) : (0, 0);
            }
            var intro = Pair("intro"); var outro = Pair("outro");
            // A pair ending at 0 counts as absent. The result is null unless the intro or the
            // outro ends after 0 s.
            return intro.Item2 > 0 || outro.Item2 > 0 ? (intro, outro) : null;
        }
        catch { return null; }
    }

    /// <summary>One of the provider's search servers.</summary>
    public sealed record NovaServer(string Id, string Name);
    /// <summary>
    /// Holds the results of one server search, grouped by kind.
    /// </summary>
    public sealed record NovaResults(List<Movie> Movies, List<Series> Series, List<Channel> Channels);

    /// <summary>The provider's search servers, or null where the provider has none.</summary>
    public static async Task<List<NovaServer>?> FetchNovaServers(XtreamCreds c, int timeoutMs = 10000)
    {
        // Any failure gives null, the same as a provider with no search servers.
        try
        {
            var j = await Get(Api(c, "get_search_servers"), timeoutMs);
            // Servers without an id are dropped, and a missing name falls back to the id.
            var list = Arr(Prop(j, "servers")).Where(s => Util.Str(s, "id") != null)
                .Select(s => new NovaServer(Util.Str(s, "id")!, Util.Str(s, "name") ?? Util.Str(s, "id")!)).ToList();
            // An empty list is turned into null, so callers have one "no servers" case to test.
            return list.Count > 0 ? list : null;
        }
        catch { return null; }
    }

    /// <summary>Search one search server for live, movie, series or all ("all") titles.</summary>
    public static async Task<NovaResults> SearchNovaServer(XtreamCreds c, string serverId, string term, string kind)
    {
        // The timeout is fixed at 30 s and errors propagate. Unlike the list fetches, results are
        // not filtered by id, so items with an empty Id can appear.
        var j = await Get(Api(c, "search_server", new() { ["server_id"] = serverId, ["q"] = term, ["type"] = kind }), 30000);
        return new NovaResults(
            Arr(Prop(j, "movies")).Select(ToMovie).ToList(),
            Arr(Prop(j, "series")).Select(ToSeries).ToList(),
            Arr(Prop(j, "live")).Select(ToChannel).ToList());
    }
}
