using EvveTec.Core;
using Xunit;

namespace EvveTec.Tests;

/// <summary>Provider jobs against the provider stand-in: connect, catalogue and rails, details, guide, search, downloads.</summary>
[Collection("server")]
public class ProviderTests(StandIns s)
{
    XtreamCreds Creds => s.Creds;

    [Fact]
    public async Task XtreamLoginAddsThePlaylistAndAWrongPasswordIsRefused()
    {
        var bad = await Assert.ThrowsAsync<ConnectError>(() =>
            Providers.Connect(ConnectMethod.Xtream, new ConnectInput { Host = s.Url, User = "demo", Pass = "wrong" }));
        Assert.Contains("rejected these credentials", bad.Message);
        var host = s.Url.Replace("http://", "") + "/";           // typed without scheme, with a slash
        var p = await Providers.Connect(ConnectMethod.Xtream, new ConnectInput { Host = host, User = "demo", Pass = "demo-pass" });
        Assert.Equal(PlaylistType.Xtream, p.Type);
        Assert.Equal(s.Url, p.Creds!.Host);
        Assert.Contains(await Providers.Stats(p.Creds, p.Type), x => x.Label == "CONNECTIONS" && x.Value.EndsWith("/2"));
    }

    [Fact]
    public async Task M3uUrlIsReachedThenItsChannelsLoad()
    {
        var e = await Assert.ThrowsAsync<ConnectError>(() =>
            Providers.Connect(ConnectMethod.M3u, new ConnectInput { Url = s.Url + "/get.php?username=demo&password=nope&type=m3u_plus" }));
        Assert.Contains("rejected", e.Message);
        var p = await Providers.Connect(ConnectMethod.M3u, new ConnectInput { Url = s.Url + "/get.php?username=demo&password=demo-pass&type=m3u_plus" });
        var ch = Providers.ParseM3U(await Providers.FetchM3UText(p));
        Assert.Contains(ch, c => c.Name == "Harbour News 24" && c.GroupTitle == "News" && c.DirectUrl!.Contains("/live/"));
    }

    [Fact]
    public async Task CatalogueBuildsHomeRailsWithAgeAndAdultFilters()
    {
        Catalog.Invalidate();
        AppState.UpdateSettings(x => { x.MaxAgeRating = "PG-13"; x.HideAdult = true; });
        try
        {
            var rails = await Catalog.BuildRails(Creds);
            var all = rails.TopMovies.Concat(rails.NewMovies).ToList();
            Assert.NotEmpty(all);
            Assert.DoesNotContain(all, m => m.Id is "100" or "103");                 // R-rated are over the limit
            Assert.DoesNotContain(rails.NewChannels, c => c.Name.Contains("XXX"));
            Assert.True(Adult.IsAdultName("Late Night 18+") && Adult.IsAdultName("Кино для взрослых"));
            Assert.Equal("Featured", rails.Hero.Badge);
            Assert.Equal(rails.NewMovies.OrderByDescending(m => long.Parse(m.Added!)).Select(m => m.Id), rails.NewMovies.Select(m => m.Id));
            Assert.Contains("/movie/demo/demo-pass/", rails.NewMovies[0].Url);
            Assert.Equal("10", rails.NewSeries[0].Id);                                 // newest release date first
            Assert.NotNull(Catalog.LoadRailsCache(Creds));
        }
        finally { AppState.UpdateSettings(x => { x.MaxAgeRating = "off"; x.HideAdult = false; }); }
    }

    [Fact]
    public async Task FilmAndSeriesDetailsWithSeasonsAndEpisodes()
    {
        var vod = await Xtream.FetchVodInfo(Creds, "101");
        Assert.Equal("Tom Ellery", vod!.Director);
        Assert.Equal("mkv", vod.ContainerExtension);
        var (series, seasons) = await Xtream.FetchSeriesInfo(Creds, "7");
        Assert.Equal("Harbour Precinct", series.Name);
        Assert.Equal(new[] { 1, 2 }, seasons.Select(x => x.SeasonNumber));
        var ep = seasons[1].Episodes[1];
        Assert.Equal(("55", 2, 2), (ep.Id, ep.SeasonNumber, ep.EpisodeNum));
        var (url, ext, dl) = Xtream.EpisodeUrl(Creds, ep);
        Assert.EndsWith("/series/demo/demo-pass/55.mp4", url);
        Assert.Equal(url + "?download=1", dl);
        Assert.Equal("mp4", ext);
        var versions = await Xtream.FetchPlaybackVersions(Creds, ContentKind.Movie, "anime-106");
        Assert.Equal(new[] { "ja", "en" }, versions.Select(v => v.Language));
        Assert.All(versions, v => Assert.EndsWith("?lang=" + v.Id, v.Url));
        Assert.Equal(((45.0, 130.0), (6150.0, 6300.0)), await Xtream.FetchSkipMarkers(Creds, ContentKind.Movie, "anime-106", 6300));
        Assert.Null(await Xtream.FetchSkipMarkers(Creds, ContentKind.Episode, "55", 2700));
    }

    [Fact]
    public async Task LiveChannelsHaveNowAndNextFromTheGuide()
    {
        var news = await Xtream.FetchStreams(Creds, "1");
        var nn = await Epg.FetchNowNext(Creds, news[0].Id);
        Assert.NotNull(nn.Now);
        Assert.True(nn.Now!.Start <= Util.NowMs() && Util.NowMs() < nn.Now.End);
        Assert.Contains(nn.Now.Title, new[] { "Morning Briefing", "World Desk", "Business Hour", "Weather Watch" });   // Harbour News 24's, decoded
        Assert.EndsWith("/live/demo/demo-pass/" + news[0].Id + ".ts", Xtream.StreamUrl(Creds, news[0]));
    }

    [Fact]
    public async Task SearchGoesThroughTheSearchServersAndPages()
    {
        var servers = await Xtream.FetchNovaServers(Creds);
        Assert.Equal(2, servers!.Count);
        var r = await Xtream.SearchNovaServer(Creds, servers[0].Id, "harbour", "all");
        Assert.Contains(r.Series, x => x.Name == "Harbour Precinct");
        Assert.Contains(r.Channels, x => x.Name == "Harbour News 24");
        Assert.DoesNotContain(r.Movies, x => x.Name == "Quiet Harbour");            // on the other server
        var p1 = await Xtream.FetchVodStreams(Creds, "", 30000, 1, 3);
        var p2 = await Xtream.FetchVodStreams(Creds, "", 30000, 2, 3);
        Assert.Equal(3, p1.Count);
        Assert.Empty(p1.Select(m => m.Id).Intersect(p2.Select(m => m.Id)));
        Assert.Single(await Xtream.FetchVodStreams(Creds, "", 30000, 1, 300, "quiet"));
    }

    [Fact]
    public async Task LibraryCategoriesListTheirOwnTitles()
    {
        var cats = await Xtream.FetchVodCategories(Creds);
        var films = await Xtream.FetchVodStreams(Creds, cats[0].Id);
        Assert.NotEmpty(films);
        Assert.All(films, m => Assert.Contains(cats[0].Id, m.CategoryIds));
        var shows = await Xtream.FetchSeries(Creds, (await Xtream.FetchSeriesCategories(Creds))[0].Id);
        Assert.NotEmpty(shows);
        Assert.Equal(8, (await Catalog.Get(Creds, force: true)).Movies.Count);
    }

    [Fact]
    public async Task DownloadFinishesOnDiskAndAPausedOneResumes()
    {
        var (url, ext, dl) = Xtream.MovieUrl(Creds, new Movie { Id = "102", Name = "The Paper Kite", ContainerExtension = "mp4" });
        await Downloads.Start(new DownloadEntry { Kind = DownloadKind.Movie, Id = "102", Name = "The Paper Kite", ContainerExtension = ext, Url = dl });
        var key = Downloads.KeyFor(DownloadKind.Movie, "102");
        var done = Downloads.Get(key)!;
        Assert.Equal(DownloadStatus.Completed, done.Status);
        Assert.Equal(new FileInfo(Downloads.LocalPath(key)!).Length, done.TotalBytes);
        Assert.True(Downloads.TotalStorageUsed() >= done.TotalBytes);
        var dated = new DownloadEntry { Kind = DownloadKind.Movie, Id = "2024/102", Name = "The Paper Kite", Url = dl };
        await Downloads.Start(dated);
        Assert.Equal(Downloads.DownloadsFolder, Path.GetDirectoryName(dated.FilePath));   // an id with a slash stays in the folder
        Downloads.Delete(dated.Key);

        AppState.UpdateSettings(x => x.DownloadSpeedLimitKBps = 256);                  // slow enough to pause midway
        try
        {
            var ep = Xtream.EpisodeUrl(Creds, new Episode { Id = "51", Name = "Low Tide" });
            var run = Downloads.Start(new DownloadEntry { Kind = DownloadKind.Episode, Id = "51", Name = "Low Tide", Url = ep.Item3, ContainerExtension = ep.Item2 });
            var k2 = Downloads.KeyFor(DownloadKind.Episode, "51");
            await Until(() => Downloads.Get(k2)!.BytesWritten > 0);
            Downloads.Pause(k2);
            await run;
            var paused = Downloads.Get(k2)!;
            Assert.Equal(DownloadStatus.Paused, paused.Status);
            Assert.True(paused.Progress is > 0 and < 1);
            var kept = await File.ReadAllBytesAsync(paused.FilePath + ".part");
            kept[0] ^= 0xFF;                                                          // marks the paused bytes
            await File.WriteAllBytesAsync(paused.FilePath + ".part", kept);
            AppState.UpdateSettings(x => x.DownloadSpeedLimitKBps = 0);
            Downloads.Resume(k2);
            await Until(() => Downloads.Get(k2)!.Status == DownloadStatus.Completed, 30);
            var bytes = await File.ReadAllBytesAsync(Downloads.LocalPath(k2)!);
            var served = await Xtream.Http.GetByteArrayAsync(ep.Item1);
            Assert.Equal(served.Length, bytes.Length);
            Assert.Equal(kept, bytes[..kept.Length]);                                 // the resume carried on from the paused bytes
            Assert.Equal(served[kept.Length..], bytes[kept.Length..]);
            Downloads.Delete(k2);
            Assert.Null(Downloads.Get(k2));
            Assert.False(File.Exists(paused.FilePath));
        }
        finally { AppState.UpdateSettings(x => x.DownloadSpeedLimitKBps = 0); }
    }

    internal static async Task Until(Func<bool> cond, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!cond())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }
}
