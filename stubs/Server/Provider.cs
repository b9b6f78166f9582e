// Stand-in for the user's IPTV provider (an Xtream Codes server): player_api.php with the actions the app sends
// (lists with paging and search, info, short EPG, search servers, playback versions, skip markers, warm-up),
// get.php (M3U) and the live/movie/series stream and downloadinfo URLs. Everything is computed from
// catalogue.json; nothing is stored.
using System.Security.Cryptography;
using System.Text;

namespace EvveTec.Stubs;

public sealed record Cat(string Id, string Name);
public sealed record Channel(string Id, string Name, string Category, string Epg, long Added, int Size, string Server, string[] Programmes);
public sealed record Markers(int[] Intro, int[] Outro);
public sealed record AudioVersion(string Language, string Label);
public sealed record Movie(string Id, string Name, string Category, string Rating, string Age, long Added, string Ext, int Size,
    string Server, string Year, string Genre, string Director, string Cast, string Plot, int Duration,
    Markers? Markers = null, AudioVersion[]? Versions = null);
public sealed record Episode(string Id, string Title, int Duration, int Size);
public sealed record Season(int Number, Episode[] Episodes);
public sealed record Show(string Id, string Name, string Ext, string Category, string Rating, string Age, long Added, string Server,
    string Released, string Genre, string Director, string Cast, string Plot, Season[] Seasons);
public sealed record ProviderSettings(string Username, string Password, int ExpiresInDays, int MaxConnections);
public sealed record SeedAccount(string Email, string Password, string? Totp);
public sealed record UpdateInfo(string Latest, string Minimum, string Notes, int Size);
public sealed record Notice(string Id, string Title, string[] Points, string Footer);
public sealed record Ad(string Id, string Title, string Body, string ImageUrl, string LinkUrl, string Placement, int Weight);
public sealed record Catalogue(ProviderSettings Provider, Cat[] SearchServers, Cat[] LiveCategories, Cat[] VodCategories,
    Cat[] SeriesCategories, Channel[] Channels, Movie[] Movies, Show[] Series, SeedAccount[] Accounts, UpdateInfo Update,
    Notice LegalNotice, Ad[] Ads);

public static class Provider
{
    const int Slot = 1800; // EPG slot length, seconds

    static string? Q(HttpRequest r, string k) => r.Query.TryGetValue(k, out var v) && v.ToString().Length > 0 ? v.ToString() : null;
    static object Num(string id) => int.TryParse(id, out var n) ? n : id; // Xtream sends numeric ids as numbers
    static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    public static void Map(WebApplication app, Catalogue cat)
    {
        var p = cat.Provider;
        // The expiry is computed from the clock when Map runs, so it moves forward with every
        // restart, while a real provider reports the account's stored expiry date.
        var exp = DateTimeOffset.UtcNow.AddDays(p.ExpiresInDays).ToUnixTimeSeconds();
        var created = DateTimeOffset.UtcNow.AddDays(-365).ToUnixTimeSeconds();
        bool Auth(HttpRequest r) => Q(r, "username") == p.Username && Q(r, "password") == p.Password;
        var episodes = cat.Series.SelectMany(s => s.Seasons.SelectMany(se => se.Episodes.Select(e => (Show: s, Season: se.Number, Ep: e))))
            .ToDictionary(x => x.Ep.Id);
        string CatName(Cat[] cats, string id) => cats.FirstOrDefault(c => c.Id == id)?.Name ?? "";

        // stream_icon and direct_source are always empty strings, so no title carries artwork or a
        // direct link, whereas a real provider sends whatever it has on file.
        Dictionary<string, object?> LiveItem(Channel c) => new()
        {
            ["name"] = c.Name, ["stream_type"] = "live", ["stream_id"] = Num(c.Id),
            ["stream_icon"] = "", ["epg_channel_id"] = c.Epg, ["added"] = c.Added.ToString(), ["category_id"] = c.Category,
            ["direct_source"] = "",
        };
        Dictionary<string, object?> MovieItem(Movie m) => new()
        {
            ["name"] = m.Name, ["stream_type"] = "movie", ["stream_id"] = Num(m.Id),
            ["stream_icon"] = "", ["rating"] = m.Rating, ["age"] = m.Age, ["added"] = m.Added.ToString(), ["category_id"] = m.Category,
            ["container_extension"] = m.Ext, ["direct_source"] = "",
        };
        Dictionary<string, object?> SeriesItem(Show s) => new()
        {
            ["name"] = s.Name, ["series_id"] = Num(s.Id), ["cover"] = "", ["plot"] = s.Plot,
            ["cast"] = s.Cast, ["director"] = s.Director, ["genre"] = s.Genre, ["releaseDate"] = s.Released, ["last_modified"] = s.Added.ToString(),
            ["rating"] = s.Rating, ["age"] = s.Age, ["category_id"] = s.Category,
        };

        // category_id, search (case-insensitive substring) and page (1-based) + limit, paging only when both are given.
        IEnumerable<T> Filter<T>(IEnumerable<T> xs, HttpRequest r, Func<T, string> name, Func<T, string> category)
        {
            if (Q(r, "category_id") is { } c) xs = xs.Where(x => category(x) == c);
            if (Q(r, "search") is { } s) xs = xs.Where(x => name(x).Contains(s, StringComparison.OrdinalIgnoreCase));
            if (int.TryParse(Q(r, "page"), out var page) && int.TryParse(Q(r, "limit"), out var limit) && page > 0 && limit > 0)
                xs = xs.Skip((page - 1) * limit).Take(limit);
            return xs;
        }

        // The guide: 30-minute slots; a slot's programme is picked from the channel's titles by the slot's number.
        IEnumerable<(long Start, string Title, string Desc)> Schedule(Channel c, long fromSlot, int count) =>
            Enumerable.Range(0, count).Select(i =>
            {
                var slot = fromSlot + i;
                // The guide is invented, not stored. Each 1800-second slot takes a title from the
                // channel's Programmes list, indexed by the slot number plus the channel's
                // position in the catalogue, so neighbouring channels show different titles in the
                // same slot.
                var title = c.Programmes[(int)((slot + Array.IndexOf(cat.Channels, c)) % c.Programmes.Length)];
                return (slot * Slot, title, $"{title} on {c.Name}.");
            });
        long NowSlot() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Slot;

        string MovieUrl(HttpRequest r, Movie m) => $"{Base(r)}/movie/{p.Username}/{p.Password}/{m.Id}.{m.Ext}";

        app.MapGet("/player_api.php", (HttpRequest r) =>
        {
            var action = Q(r, "action");
            if (!Auth(r)) return action == null ? Results.Json(new { user_info = new { auth = 0 } }) : Results.StatusCode(401);
            switch (action)
            {
                case null:
                    return Results.Json(new
                    {
                        user_info = new
                        {
                            username = p.Username, password = p.Password, message = "", auth = 1, status = "Active",
                            exp_date = exp.ToString(), is_trial = "0", created_at = created.ToString(),
                            max_connections = p.MaxConnections.ToString(), max_cons = p.MaxConnections.ToString(),
                        },
                    });
                case "get_live_categories": return Cats(cat.LiveCategories);
                case "get_vod_categories": return Cats(cat.VodCategories);
                case "get_series_categories": return Cats(cat.SeriesCategories);
                case "get_live_streams": return Results.Json(Filter(cat.Channels, r, c => c.Name, c => c.Category).Select(LiveItem));
                case "get_vod_streams": return Results.Json(Filter(cat.Movies, r, m => m.Name, m => m.Category).Select(MovieItem));
                case "get_series": return Results.Json(Filter(cat.Series, r, s => s.Name, s => s.Category).Select(SeriesItem));
                case "get_vod_info":
                {
                    var m = cat.Movies.FirstOrDefault(x => x.Id == Q(r, "vod_id"));
                    if (m == null) return Results.Json(new { info = Array.Empty<object>(), movie_data = Array.Empty<object>() });
                    return Results.Json(new
                    {
                        info = new
                        {
                            name = m.Name, plot = m.Plot, description = m.Plot, cast = m.Cast, actors = m.Cast, director = m.Director,
                            genre = m.Genre, releasedate = m.Year, rating = m.Rating, duration_secs = m.Duration,
                        },
                        movie_data = new { stream_id = Num(m.Id), name = m.Name, added = m.Added.ToString(), container_extension = m.Ext, direct_source = "" },
                    });
                }
                case "get_series_info":
                {
                    var s = cat.Series.FirstOrDefault(x => x.Id == Q(r, "series_id"));
                    if (s == null) return Results.Json(new { info = Array.Empty<object>(), episodes = Array.Empty<object>() });
                    return Results.Json(new
                    {
                        info = SeriesItem(s),
                        episodes = s.Seasons.ToDictionary(se => se.Number.ToString(), se => se.Episodes.Select((e, i) => new
                        {
                            id = e.Id, episode_num = i + 1, title = e.Title, container_extension = s.Ext, season = se.Number,
                            added = s.Added.ToString(), direct_source = "",
                            info = new { plot = $"{s.Name}, season {se.Number}, episode {i + 1}: {e.Title}.", duration_secs = e.Duration, movie_image = "" },
                        })),
                    });
                }
                case "get_short_epg":
                {
                    var c = cat.Channels.FirstOrDefault(x => x.Id == Q(r, "stream_id"));
                    var limit = int.TryParse(Q(r, "limit"), out var l) && l > 0 ? l : 4;
                    if (c == null) return Results.Json(new { epg_listings = Array.Empty<object>() });
                    return Results.Json(new
                    {
                        epg_listings = Schedule(c, NowSlot(), limit).Select(e => new
                        {
                            id = $"{c.Id}-{e.Start}", channel_id = c.Epg, title = B64(e.Title), description = B64(e.Desc),
                            start_timestamp = e.Start.ToString(), stop_timestamp = (e.Start + Slot).ToString(),
                        }),
                    });
                }
                case "get_search_servers":
                    return Results.Json(new { servers = cat.SearchServers.Select(s => new { id = s.Id, name = s.Name }) });
                case "search_server":
                {
                    var server = Q(r, "server_id");
                    if (cat.SearchServers.All(s => s.Id != server)) return Results.Json(new { error = "Unknown search server." }, statusCode: 404);
                    var q = Q(r, "q") ?? ""; var type = Q(r, "type") ?? "all";
                    bool Hit(string srv, string name, string kind) => srv == server && q.Length > 0
                        && (type == "all" || type == kind) && name.Contains(q, StringComparison.OrdinalIgnoreCase);
                    return Results.Json(new
                    {
                        movies = cat.Movies.Where(m => Hit(m.Server, m.Name, "movie")).Select(MovieItem),
                        series = cat.Series.Where(s => Hit(s.Server, s.Name, "series")).Select(SeriesItem),
                        live = cat.Channels.Where(c => Hit(c.Server, c.Name, "live")).Select(LiveItem),
                    });
                }
                case "warm_stream":
                {
                    var id = Q(r, "stream_id");
                    int? secs = cat.Movies.FirstOrDefault(m => m.Id == id)?.Duration
                        ?? (id != null && episodes.TryGetValue(id, out var e) ? e.Ep.Duration : null);
                    if (secs == null) return Results.Json(new { ok = false, error = "Unknown stream." }, statusCode: 404);
                    return Results.Json(new { ok = true, duration_secs = secs });
                }
                // Audio versions and skip markers: a film's own, as catalogue.json gives them.
                case "get_playback_versions":
                {
                    var m = cat.Movies.FirstOrDefault(x => Q(r, "type") == "movie" && x.Id == Q(r, "id"));
                    if (m == null) return Results.Json(new { error = "Unknown title." }, statusCode: 404);
                    return Results.Json(new { versions = (m.Versions ?? []).Select(v => new { id = v.Language, label = v.Label, language = v.Language, url = $"{MovieUrl(r, m)}?lang={v.Language}" }) });
                }
                case "get_skip_markers":
                {
                    var k = cat.Movies.FirstOrDefault(x => Q(r, "type") == "movie" && x.Id == Q(r, "id"))?.Markers;
                    return k == null ? Results.Json(new { }) : Results.Json(new { intro = k.Intro, outro = k.Outro });
                }
                default: return Results.Json(new { error = $"Unknown action {action}." }, statusCode: 400);
            }
        });
        static IResult Cats(Cat[] cats) => Results.Json(cats.Select(c => new { category_id = c.Id, category_name = c.Name, parent_id = 0 }));

        app.MapGet("/get.php", (HttpRequest r) =>
        {
            if (!Auth(r)) return Results.StatusCode(401);
            var m3u = new StringBuilder("#EXTM3U\n");
            foreach (var c in cat.Channels)
                m3u.Append($"#EXTINF:-1 tvg-id=\"{c.Epg}\" tvg-name=\"{c.Name}\" tvg-logo=\"\" group-title=\"{CatName(cat.LiveCategories, c.Category)}\",{c.Name}\n")
                   .Append($"{Base(r)}/live/{p.Username}/{p.Password}/{c.Id}.ts\n");
            return Results.Text(m3u.ToString(), "audio/x-mpegurl; charset=utf-8");
        });

        // A title's size in bytes at the asked quality (a lower height is a smaller file).
        int? SizeOf(string kind, string id, string? quality)
        {
            int? size = kind switch
            {
                "live" => cat.Channels.FirstOrDefault(c => c.Id == id)?.Size,
                "movie" => cat.Movies.FirstOrDefault(m => m.Id == id)?.Size,
                "series" => episodes.TryGetValue(id, out var e) ? e.Ep.Size : null,
                _ => null,
            };
            // File sizes are the catalogue size scaled by a fixed percentage per quality, so "480"
            // gives 55% of the size. This rule exists only in this stub.
            var pct = quality switch { "360" => 40, "480" => 55, "720" => 75, _ => 100 };
            return size * pct / 100;
        }

        app.MapGet("/{kind:regex(^(live|movie|series)$)}/{user}/{pass}/{file}",
            async (HttpContext ctx, string kind, string user, string pass, string file) =>
            {
                var r = ctx.Request; var res = ctx.Response;
                if (user != p.Username || pass != p.Password) { res.StatusCode = 401; return; }
                var dot = file.LastIndexOf('.');
                var (id, ext) = dot > 0 ? (file[..dot], file[(dot + 1)..]) : (file, "");
                if (SizeOf(kind, id, Q(r, "quality")) is not int size) { res.StatusCode = 404; return; }
                long from = 0, to = size - 1;
                var range = r.GetTypedHeaders().Range?.Ranges.FirstOrDefault();
                if (range != null)
                {
                    if (range.From is long f) { from = f; if (range.To is long t) to = Math.Min(t, size - 1); }
                    else if (range.To is long suffix) from = Math.Max(0, size - suffix);
                    if (from >= size || from > to) { res.StatusCode = 416; res.Headers.ContentRange = $"bytes */{size}"; return; }
                    res.StatusCode = 206; res.Headers.ContentRange = $"bytes {from}-{to}/{size}";
                }
                res.Headers.AcceptRanges = "bytes";
                res.ContentType = ext switch { "ts" => "video/mp2t", "mkv" => "video/x-matroska", _ => "video/mp4" };
                res.ContentLength = to - from + 1;
                var limitKBps = int.TryParse(Q(r, "limit"), out var l) && l > 0 ? l : 0;
                var chunk = limitKBps > 0 ? Math.Max(1, limitKBps * 1024 / 10) : 64 * 1024;
                // The body is not media. Fill writes pseudo-random bytes seeded by a hash of kind
                // and id, so any byte range of the same title is identical on every request. With
                // a limit query of L KB/s, each 100 ms delay sends L*1024/10 bytes.
                var seed = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes($"{kind}/{id}")));
                var buf = new byte[chunk];
                for (var pos = from; pos <= to;)
                {
                    var n = (int)Math.Min(chunk, to - pos + 1);
                    Fill(buf.AsSpan(0, n), seed, pos);
                    await res.Body.WriteAsync(buf.AsMemory(0, n), ctx.RequestAborted);
                    pos += n;
                    if (limitKBps > 0) await Task.Delay(100, ctx.RequestAborted);
                }
            });

        app.MapGet("/downloadinfo/{kind:regex(^(movie|series)$)}/{user}/{pass}/{file}", (HttpRequest r, string kind, string user, string pass, string file) =>
        {
            if (user != p.Username || pass != p.Password) return Results.StatusCode(401);
            var dot = file.LastIndexOf('.');
            return SizeOf(kind, dot > 0 ? file[..dot] : file, Q(r, "quality")) is int size
                ? Results.Json(new { size }) : Results.Json(new { error = "Unknown title." }, statusCode: 404);
        });
    }

    /// <summary>The deterministic bytes of a file at an offset: splitmix64 of (seed, offset / 8).</summary>
    public static void Fill(Span<byte> dst, ulong seed, long offset)
    {
        for (var i = 0; i < dst.Length; i++)
        {
            var at = offset + i;
            var z = seed + (ulong)(at / 8) * 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; z ^= z >> 31;
            dst[i] = (byte)(z >> (int)(8 * (at % 8)));
        }
    }
}
