// Stand-in for the user's IPTV provider (an Xtream Codes server): player_api.php with the actions the app sends
// (lists with paging and search, info, short EPG, search servers, playback versions, skip markers, warm-up),
// xmltv.php, get.php (M3U) and the live/movie/series stream and downloadinfo URLs. Everything is computed from
// catalogue.json; nothing is stored.
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace EvveTec.Stubs;

public sealed record Cat(string Id, string Name);
public sealed record Channel(string Id, string Name, string Category, string Epg, long Added, int Size, string Server, string[] Programmes);
public sealed record Movie(string Id, string Name, string Category, string Rating, string Age, long Added, string Ext, int Size,
    string Server, string Year, string Genre, string Director, string Cast, string Plot, int Duration, int Tmdb);
public sealed record Episode(string Id, string Title, int Duration, int Size);
public sealed record Season(int Number, Episode[] Episodes);
public sealed record Show(string Id, string Name, string Ext, string Category, string Rating, string Age, long Added, string Server,
    string Year, string Genre, string Director, string Cast, string Plot, Season[] Seasons);
public sealed record ProviderSettings(string Username, string Password, int ExpiresInDays, int MaxConnections, string Timezone);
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
    static string Hms(int s) => TimeSpan.FromSeconds(s).ToString(@"hh\:mm\:ss");
    static string Utc(long unix, string fmt) => DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString(fmt);
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    public static void Map(WebApplication app, Catalogue cat)
    {
        var p = cat.Provider;
        var exp = DateTimeOffset.UtcNow.AddDays(p.ExpiresInDays).ToUnixTimeSeconds();
        var created = DateTimeOffset.UtcNow.AddDays(-365).ToUnixTimeSeconds();
        bool Auth(HttpRequest r) => Q(r, "username") == p.Username && Q(r, "password") == p.Password;
        var episodes = cat.Series.SelectMany(s => s.Seasons.SelectMany(se => se.Episodes.Select(e => (Show: s, Season: se.Number, Ep: e))))
            .ToDictionary(x => x.Ep.Id);
        string CatName(Cat[] cats, string id) => cats.FirstOrDefault(c => c.Id == id)?.Name ?? "";

        Dictionary<string, object?> LiveItem(Channel c) => new()
        {
            ["num"] = Array.IndexOf(cat.Channels, c) + 1, ["name"] = c.Name, ["stream_type"] = "live", ["stream_id"] = Num(c.Id),
            ["stream_icon"] = "", ["epg_channel_id"] = c.Epg, ["added"] = c.Added.ToString(), ["category_id"] = c.Category,
            ["custom_sid"] = "", ["tv_archive"] = 0, ["direct_source"] = "",
        };
        Dictionary<string, object?> MovieItem(Movie m) => new()
        {
            ["num"] = Array.IndexOf(cat.Movies, m) + 1, ["name"] = m.Name, ["stream_type"] = "movie", ["stream_id"] = Num(m.Id),
            ["stream_icon"] = "", ["rating"] = m.Rating, ["age"] = m.Age, ["added"] = m.Added.ToString(), ["category_id"] = m.Category,
            ["container_extension"] = m.Ext, ["custom_sid"] = "", ["direct_source"] = "",
        };
        Dictionary<string, object?> SeriesItem(Show s) => new()
        {
            ["num"] = Array.IndexOf(cat.Series, s) + 1, ["name"] = s.Name, ["series_id"] = Num(s.Id), ["cover"] = "", ["plot"] = s.Plot,
            ["cast"] = s.Cast, ["director"] = s.Director, ["genre"] = s.Genre, ["releaseDate"] = s.Year, ["last_modified"] = s.Added.ToString(),
            ["rating"] = s.Rating, ["age"] = s.Age, ["category_id"] = s.Category, ["backdrop_path"] = Array.Empty<string>(), ["youtube_trailer"] = "",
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
                var title = c.Programmes[(int)((slot + Array.IndexOf(cat.Channels, c)) % c.Programmes.Length)];
                return (slot * Slot, title, $"{title} on {c.Name}.");
            });
        long NowSlot() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Slot;

        string MovieUrl(HttpRequest r, Movie m) => $"{Base(r)}/movie/{p.Username}/{p.Password}/{m.Id}.{m.Ext}";
        string EpisodeUrl(HttpRequest r, Show s, Episode e) => $"{Base(r)}/series/{p.Username}/{p.Password}/{e.Id}.{s.Ext}";

        app.MapGet("/player_api.php", (HttpRequest r) =>
        {
            var action = Q(r, "action");
            if (!Auth(r)) return action == null ? Results.Json(new { user_info = new { auth = 0 } }) : Results.StatusCode(401);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            switch (action)
            {
                case null:
                    return Results.Json(new
                    {
                        user_info = new
                        {
                            username = p.Username, password = p.Password, message = "", auth = 1, status = "Active",
                            exp_date = exp.ToString(), is_trial = "0", active_cons = "0", created_at = created.ToString(),
                            max_connections = p.MaxConnections.ToString(), max_cons = p.MaxConnections.ToString(),
                            allowed_output_formats = new[] { "m3u8", "ts" },
                        },
                        server_info = new
                        {
                            url = r.Host.Host, port = (r.Host.Port ?? 80).ToString(), https_port = "", server_protocol = r.Scheme,
                            rtmp_port = "", timezone = p.Timezone, timestamp_now = now, time_now = Utc(now, "yyyy-MM-dd HH:mm:ss"),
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
                            genre = m.Genre, releasedate = m.Year, rating = m.Rating, age = m.Age, duration = Hms(m.Duration),
                            duration_secs = m.Duration, backdrop_path = Array.Empty<string>(), movie_image = "", cover_big = "",
                            youtube_trailer = "", tmdb_id = m.Tmdb > 0 ? m.Tmdb.ToString() : "",
                        },
                        movie_data = new
                        {
                            stream_id = Num(m.Id), name = m.Name, added = m.Added.ToString(), category_id = m.Category,
                            container_extension = m.Ext, custom_sid = "", direct_source = "",
                        },
                    });
                }
                case "get_series_info":
                {
                    var s = cat.Series.FirstOrDefault(x => x.Id == Q(r, "series_id"));
                    if (s == null) return Results.Json(new { seasons = Array.Empty<object>(), info = Array.Empty<object>(), episodes = Array.Empty<object>() });
                    return Results.Json(new
                    {
                        info = SeriesItem(s),
                        seasons = s.Seasons.Select(se => new { season_number = se.Number, name = $"Season {se.Number}", episode_count = se.Episodes.Length, cover = "" }),
                        episodes = s.Seasons.ToDictionary(se => se.Number.ToString(), se => se.Episodes.Select((e, i) => new
                        {
                            id = e.Id, episode_num = i + 1, title = e.Title, container_extension = s.Ext, season = se.Number,
                            added = s.Added.ToString(), custom_sid = "", direct_source = "",
                            info = new { plot = $"{s.Name}, season {se.Number}, episode {i + 1}: {e.Title}.", duration_secs = e.Duration, duration = Hms(e.Duration), movie_image = "" },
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
                            id = $"{c.Id}-{e.Start}", epg_id = c.Epg, channel_id = c.Epg, lang = "en",
                            title = B64(e.Title), description = B64(e.Desc),
                            start = Utc(e.Start, "yyyy-MM-dd HH:mm:ss"), end = Utc(e.Start + Slot, "yyyy-MM-dd HH:mm:ss"),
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
                case "get_playback_versions":
                {
                    var id = Q(r, "id") ?? "";
                    string? url = Q(r, "type") == "episode"
                        ? episodes.TryGetValue(id, out var e) ? EpisodeUrl(r, e.Show, e.Ep) : null
                        : cat.Movies.FirstOrDefault(m => m.Id == id) is { } m ? MovieUrl(r, m) : null;
                    if (url == null) return Results.Json(new { error = "Unknown title." }, statusCode: 404);
                    var langs = id.StartsWith("anime-") ? new[] { ("ja", "Japanese (original)"), ("en", "English (dub)") } : [];
                    return Results.Json(new { versions = langs.Select(x => new { id = x.Item1, label = x.Item2, language = x.Item1, url = $"{url}?lang={x.Item1}" }) });
                }
                case "get_skip_markers":
                {
                    var id = Q(r, "id") ?? "";
                    if (Q(r, "type") != "episode" || !episodes.TryGetValue(id, out var e)) return Results.Json(new { });
                    var len = int.TryParse(Q(r, "length"), out var n) && n > 0 ? n : e.Ep.Duration;
                    if (len < 300) return Results.Json(new { });
                    return Results.Json(new { intro = new[] { 30, 110 }, outro = new[] { len - 90, len } });
                }
                default: return Results.Json(new { error = $"Unknown action {action}." }, statusCode: 400);
            }
        });
        static IResult Cats(Cat[] cats) => Results.Json(cats.Select(c => new { category_id = c.Id, category_name = c.Name, parent_id = 0 }));

        app.MapGet("/xmltv.php", (HttpRequest r) =>
        {
            if (!Auth(r)) return Results.StatusCode(401);
            var x = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tv generator-info-name=\"stand-in\">\n");
            var listed = cat.Channels.Where(c => c.Epg.Length > 0).ToList();
            foreach (var c in listed)
                x.Append($"  <channel id=\"{SecurityElement.Escape(c.Epg)}\"><display-name>{SecurityElement.Escape(c.Name)}</display-name></channel>\n");
            foreach (var c in listed)
                foreach (var e in Schedule(c, NowSlot() - 2, 12))
                    x.Append($"  <programme start=\"{Utc(e.Start, "yyyyMMddHHmmss")} +0000\" stop=\"{Utc(e.Start + Slot, "yyyyMMddHHmmss")} +0000\" channel=\"{SecurityElement.Escape(c.Epg)}\">" +
                             $"<title lang=\"en\">{SecurityElement.Escape(e.Title)}</title><desc lang=\"en\">{SecurityElement.Escape(e.Desc)}</desc></programme>\n");
            return Results.Text(x.Append("</tv>\n").ToString(), "application/xml; charset=utf-8");
        });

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
            var pct = quality switch { "360" => 40, "480" => 55, "720" => 75, _ => 100 };
            return size * pct / 100;
        }

        app.MapMethods("/{kind:regex(^(live|movie|series)$)}/{user}/{pass}/{file}", ["GET", "HEAD"],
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
                if (HttpMethods.IsHead(r.Method)) return;
                var limitKBps = int.TryParse(Q(r, "limit"), out var l) && l > 0 ? l : 0;
                var chunk = limitKBps > 0 ? Math.Max(1, limitKBps * 1024 / 10) : 64 * 1024;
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
