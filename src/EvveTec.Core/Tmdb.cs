/*
 * Looks up movie and TV metadata from the TMDB API and the configured licensing server, and turns
 * the JSON into the app's records and image URLs. TMDB calls go through Request, which builds an
 * authenticated GET, and Fetch, which tries each key from Keys in order until one succeeds. The
 * server lookups (episode stills and home curation) read the server address from settings.
 * Failures never throw to callers: they come back as null, an empty list or an empty curation.
 * Relative image paths from either source become full URLs through ImageUrl.
 */
using System.Net.Http;
using System.Globalization;
using System.Text.Json;

namespace EvveTec.Core;

public static class Tmdb
{
    /// <summary>
    /// Image URLs are this base, then a size segment, then the path appended as-is, so paths must
    /// start with '/'; e.g. "/x.jpg" with the default size gives base + "/w185/x.jpg".
    /// </summary>
    const string ImgBase = "https://image.tmdb.org/t/p";

    /// <summary>
    /// Null or empty paths yield null, so callers can pass optional fields straight through.
    /// </summary>
    public static string? ImageUrl(string? path, string size = "w185")
        => string.IsNullOrEmpty(path) ? null : $"{ImgBase}/{size}{path}";

    // Episode stills for a series, keyed by episode number — one request to the
    // EvveTec server.
    public static async Task<Dictionary<int, string>?> ServerSeasonStills(string title, int season)
    {
        // Any exception, including the timeout and malformed JSON, ends as null, the same as a
        // non-success status.
        try
        {
            // Falls back to a built-in host when the setting is blank; trimming '/' avoids a
            // double slash before "/api".
            var baseUrl = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? "https://licensing.example").TrimEnd('/');
            // One 25-second budget covers both the request and reading the body.
            using var cts = new CancellationTokenSource(25000);
            var req = $"{baseUrl}/api/tmdb/details?kind=tv&title={Uri.EscapeDataString(title)}&season={season}";
            using var res = await Xtream.Http.GetAsync(req, cts.Token);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cts.Token));
            var map = new Dictionary<int, string>();
            if (doc.RootElement.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object &&
                d.TryGetProperty("episodes", out var eps) && eps.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in eps.EnumerateArray())
                {
                    // The episode number is read as text and parsed, so entries without a numeric
                    // episode are skipped.
                    if (!int.TryParse(Util.Str(e, "episode"), out var n)) continue;
                    var still = Util.Nz(Util.Str(e, "still"));
                    // Relative paths are expanded at w300 and absolute values kept; a repeated
                    // episode number keeps the last still seen.
                    if (still != null)
                        map[n] = still.StartsWith('/') ? ImageUrl(still, "w300")! : still;
                }
            }
            // A successful response without the expected shape gives an empty map, not null.
            return map;
        }
        catch { return null; }
    }

    /// <summary>
    /// The default key comes first and the user's key second, and this order decides which key
    /// Fetch and Trending try first; blank keys are dropped and the rest trimmed.
    /// </summary>
    public static List<string> Keys()
    {
        var s = AppState.Settings;
        return new[] { s.TmdbApiKeyDefault, s.TmdbApiKey }
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .ToList();
    }

    static HttpRequestMessage Request(string path, string key, Dictionary<string, string> p)
    {
        // Copied so that adding api_key never changes the caller's dictionary.
        var parms = new Dictionary<string, string>(p);
        var msg = new HttpRequestMessage();
        // Keys longer than 80 characters that look like a JWT go in a Bearer header; any other
        // key, such as a short hex key, goes in the api_key query parameter.
        if (key.Length > 80 && Jwt.IsMatch(key))
            msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
        else
            parms["api_key"] = key;
        msg.Method = HttpMethod.Get;
        // Only values are escaped; parameter names are used verbatim.
        msg.RequestUri = new Uri("https://api.themoviedb.org/3" + path + "?" +
            string.Join("&", parms.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value))));
        return msg;
    }

    /// <summary>
    /// Tries each key in turn, each with its own 8-second timeout; a non-success status or
    /// exception moves on to the next key. Returns null when every key fails or there are none, and
    /// the caller owns and must dispose the document.
    /// </summary>
    static async Task<JsonDocument?> Fetch(string path, IEnumerable<string> keys, Dictionary<string, string>? p = null)
    {
        foreach (var key in keys)
        {
            try
            {
                using var cts = new CancellationTokenSource(8000);
                using var res = await Xtream.Http.SendAsync(Request(path, key, p ?? new()), cts.Token);
                if (res.IsSuccessStatusCode)
                    return JsonDocument.Parse(await res.Content.ReadAsStringAsync(cts.Token));
            }
            catch { }
        }
        return null;
    }

    static string Kind(bool tv) => tv ? "tv" : "movie";

    /// <summary>
    /// Returns the id of the first search result only; the year filter uses a different parameter
    /// name for TV and for movies.
    /// </summary>
    public static async Task<int?> FindId(string name, bool tv, int? year, List<string> keys)
    {
        var p = new Dictionary<string, string> { ["query"] = name };
        if (year is int y) p[tv ? "first_air_date_year" : "year"] = y.ToString();
        using var doc = await Fetch("/search/" + Kind(tv), keys, p);
        if (doc != null && doc.RootElement.TryGetProperty("results", out var results)
            && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0
            && results[0].TryGetProperty("id", out var id) && id.TryGetInt32(out int v))
            return v;
        return null;
    }

    /// <summary>
    /// Keeps at most the first 20 cast entries and skips any without an integer id; a missing name
    /// becomes "" and empty optional fields become null.
    /// </summary>
    public static async Task<List<CastMember>> Credits(int tmdbId, bool tv, List<string> keys)
    {
        using var doc = await Fetch($"/{Kind(tv)}/{tmdbId}/credits", keys);
        var list = new List<CastMember>();
        if (doc != null && doc.RootElement.TryGetProperty("cast", out var cast) && cast.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in cast.EnumerateArray().Take(20))
            {
                if (!c.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out int pid)) continue;
                list.Add(new CastMember(pid, Util.Str(c, "name") ?? "", Util.Nz(Util.Str(c, "character")), Util.Nz(Util.Str(c, "profile_path"))));
            }
        }
        return list;
    }

    public static async Task<PersonDetails?> Person(int id, List<string> keys)
    {
        using var doc = await Fetch($"/person/{id}", keys);
        // Null only when no key produced a successful response.
        if (doc == null) return null;
        var r = doc.RootElement;
        return new PersonDetails(id, Util.Str(r, "name") ?? "", Util.Nz(Util.Str(r, "biography")),
            Util.Nz(Util.Str(r, "profile_path")), Util.Nz(Util.Str(r, "birthday")),
            Util.Nz(Util.Str(r, "place_of_birth")), Util.Nz(Util.Str(r, "known_for_department")));
    }

    /// <summary>
    /// Returns up to 12 raw relative profile paths, to be expanded with ImageUrl.
    /// </summary>
    public static async Task<List<string>> PersonImages(int id, List<string> keys)
    {
        using var doc = await Fetch($"/person/{id}/images", keys);
        var list = new List<string>();
        if (doc != null && doc.RootElement.TryGetProperty("profiles", out var profiles) && profiles.ValueKind == JsonValueKind.Array)
            foreach (var f in profiles.EnumerateArray().Take(12))
                if (Util.Str(f, "file_path") is string p) list.Add(p);
        return list;
    }

    public static async Task<PersonCredits> PersonCreditsFor(int id, List<string> keys)
    {
        using var doc = await Fetch($"/person/{id}/combined_credits", keys);
        var movies = new List<CreditItem>();
        var series = new List<CreditItem>();
        if (doc != null && doc.RootElement.TryGetProperty("cast", out var cast) && cast.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in cast.EnumerateArray())
            {
                if (!c.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out int mid)) continue;
                // Movies carry release_date and TV carries first_air_date, so either supplies the
                // year; e.g. "2019-03-08" gives "2019", and a shorter string gives null.
                var date = Util.Str(c, "release_date") ?? Util.Str(c, "first_air_date") ?? "";
                var item = new CreditItem(mid,
                    Util.Nz(Util.Str(c, "title")) ?? Util.Str(c, "name") ?? "",
                    Util.Nz(Util.Str(c, "poster_path")),
                    Util.Nz(Util.Str(c, "character")),
                    date.Length >= 4 ? date[..4] : null,
                    double.TryParse(Util.Str(c, "popularity"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pop) ? pop : 0);
                // Entries whose media_type is neither "movie" nor "tv" are dropped.
                var bucket = Util.Str(c, "media_type") == "movie" ? movies : Util.Str(c, "media_type") == "tv" ? series : null;
                bucket?.Add(item);
            }
        }
        // Sorts by descending popularity; entries with unparsable popularity were given 0 and sink
        // to the end.
        static List<CreditItem> Pop(IEnumerable<CreditItem> l) => l.OrderByDescending(x => x.Popularity).ToList();
        // The top ten are chosen from both kinds together, before each list is capped at 40.
        var top = Pop(movies.Concat(series)).Take(10).ToList();
        return new PersonCredits(Pop(movies).Take(40).ToList(), Pop(series).Take(40).ToList(), top);
    }

    /// <summary>
    /// Per key, requests pages 1 to pages concurrently and parses them in page order; the first key
    /// that yields any titles wins. A failed or timed-out page makes WhenAll throw, and the catch
    /// then moves on to the next key.
    /// </summary>
    public static async Task<List<TrendingTitle>> Trending(bool tv, int pages = 3)
    {
        var keys = Keys();
        var outp = new List<TrendingTitle>();
        // With no keys configured, returns an empty list without any request.
        if (keys.Count == 0) return outp;
        foreach (var key in keys)
        {
            try
            {
                var pageTasks = Enumerable.Range(1, pages).Select(async page =>
                {
                    using var cts = new CancellationTokenSource(8000);
                    using var res = await Xtream.Http.SendAsync(
                        Request("/trending/" + Kind(tv) + "/day", key, new() { ["page"] = page.ToString() }), cts.Token);
                    return res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync(cts.Token) : null;
                });
                foreach (var body in await Task.WhenAll(pageTasks))
                {
                    if (body == null) continue;
                    using var doc = JsonDocument.Parse(body);
                    if (!doc.RootElement.TryGetProperty("results", out var results)) continue;
                    foreach (var r in results.EnumerateArray())
                    {
                        var t = tv ? Util.Str(r, "name") : Util.Str(r, "title");
                        if (string.IsNullOrEmpty(t)) continue;
                        var date = tv ? Util.Str(r, "first_air_date") : Util.Str(r, "release_date");
                        // The year is set only when the date starts with four digits; e.g.
                        // "2021-05-01" gives 2021, and "" gives null.
                        int? yr = (date != null && System.Text.RegularExpressions.Regex.IsMatch(date, @"^\d{4}")) ? int.Parse(date[..4]) : null;
                        outp.Add(new TrendingTitle(t, yr,
                            double.TryParse(Util.Str(r, "popularity"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pop) ? pop : 0));
                    }
                }
                // An empty result from this key falls through to the next one.
                if (outp.Count > 0) return outp;
            }
            catch { }
        }
        return outp;
    }

    // EvveTec server's curated home lists (top films, top series and featured items).
    public sealed record Curated(string Title, int? Year, bool Tv);
    public sealed record Curation(List<Curated> TopMovies, List<Curated> TopSeries, List<Curated> Featured);

    /// <summary>
    /// Reads the named array; entries without a title are skipped, a non-numeric year becomes null,
    /// and any kind other than "tv" counts as a film.
    /// </summary>
    static List<Curated> Arr(string name, JsonDocument doc)
    {
        var list = new List<Curated>();
        if (doc.RootElement.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
            {
                var t = Util.Str(e, "title");
                if (t != null)
                    list.Add(new Curated(t, int.TryParse(Util.Str(e, "year"), out var y) ? y : null,
                        Util.Str(e, "kind") == "tv"));
            }
        return list;
    }

    /// <summary>
    /// Uses a 6-second timeout; any failure returns three empty lists, so callers never receive
    /// null.
    /// </summary>
    public static async Task<Curation> HomeCuration()
    {
        var empty = new Curation(new(), new(), new());
        try
        {
            var baseUrl = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? "https://licensing.example").TrimEnd('/');
            using var cts = new CancellationTokenSource(6000);
            using var res = await Xtream.Http.GetAsync(baseUrl + "/api/home-curation", cts.Token);
            if (!res.IsSuccessStatusCode) return empty;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cts.Token));
            return new Curation(Arr("topMovies", doc), Arr("topSeries", doc), Arr("featured", doc));
        }
        catch { return empty; }
    }

    /// <summary>
    /// Matches three dot-separated base64url segments; Request pairs it with the length check to
    /// tell bearer tokens from plain API keys.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Jwt = new(@"^[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+$");
}
