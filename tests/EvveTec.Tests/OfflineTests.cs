/*
 * Covers EvveTec.Core jobs that run with no server: M3U parsing and pasting, per-profile
 * favourites and resume, age and Kids limits, title matching, log redaction, playback and download
 * URL rules, and remembered track languages. All of them work on the static AppState. Changes that
 * would affect later tests are undone at the end, such as removing the Kids profiles and resetting
 * the settings.
 */
using EvveTec.Core;
using Xunit;

namespace EvveTec.Tests;

/// <summary>Core jobs that need no server: M3U, profiles, age policy, title matching, redaction, parental limits.</summary>
public class OfflineTests
{
    /// <summary>
    /// Three entries: the first carries tvg attributes, the second has none and takes its group
    /// from the entry above, and the third has an #EXTVLCOPT line between its #EXTINF and its URL.
    /// </summary>
    const string M3u = "#EXTM3U\n#EXTINF:-1 tvg-id=\"news.uk\" tvg-logo=\"http://logo/n.png\" group-title=\"News\",News One\nhttp://example.invalid/1.ts\n" +
                       "#EXTINF:-1,Second News\nhttp://example.invalid/2.ts\n#EXTINF:-1 group-title=\"Sport\",Match\n#EXTVLCOPT:foo\nhttp://example.invalid/3.ts\n";

    /// <summary>The active profile (a first one is made with a playlist if needed) and a new Kids profile beside it.</summary>
    static (Profile, Profile) WithKidsProfile(string name)
    {
        if (AppState.Profiles.Count == 0) AppState.AddPlaylist(new Playlist { Type = PlaylistType.M3uLocal, M3u = M3u, Name = "P" });
        var kid = new Profile { Name = name, IsKids = true };
        var me = AppState.ActiveProfile!;
        // Builds the new profile list and passes it to SetProfiles instead of editing
        // AppState.Profiles in place.
        AppState.SetProfiles(AppState.Profiles.Append(kid).ToList());
        return (me, kid);
    }

    [Fact]
    public void M3uParsingKeepsGroupsLogosAndUrls()
    {
        var ch = Providers.ParseM3U(M3u);
        Assert.Equal(new[] { "News One", "Second News", "Match" }, ch.Select(c => c.Name));
        Assert.Equal("news.uk", ch[0].EpgChannelId);
        Assert.Equal("http://logo/n.png", ch[0].Logo);
        Assert.Equal("News", ch[1].GroupTitle);            // a group carries on to the entries below it
        Assert.Equal("Sport", ch[2].GroupTitle);
        // The #EXTVLCOPT line is skipped, so the URL after it still belongs to "Match".
        Assert.Equal("http://example.invalid/3.ts", ch[2].DirectUrl);
    }

    [Fact]
    public async Task PastedPlaylistIsCheckedAndAddedWithFirstProfile()
    {
        // Text that isn't a playlist makes Connect throw ConnectError. For valid text, steps.Add
        // collects each snapshot of the checks, and the last one should show the first check Done.
        await Assert.ThrowsAsync<ConnectError>(() => Providers.Connect(ConnectMethod.Paste, new ConnectInput { Paste = "not a playlist" }));
        var steps = new List<List<Check>>();
        var p = await Providers.Connect(ConnectMethod.Paste, new ConnectInput { Paste = M3u, Name = "Mine" }, steps.Add);
        Assert.Equal(PlaylistType.M3uLocal, p.Type);
        Assert.Contains(AppState.Playlists, x => x.Id == p.Id);
        Assert.Equal(CheckState.Done, steps.Last()[0].State);
        Assert.Contains(AppState.Profiles, x => x.Name == "Me");
        // The saved playlist keeps the pasted text, so fetching it gives back all three entries.
        Assert.Equal(3, Providers.ParseM3U(await Providers.FetchM3UText(p)).Count);
    }

    [Fact]
    public void EachProfileKeepsItsOwnFavouritesAndResume()
    {
        var (me, kid) = WithKidsProfile("Kid");
        // The favourite and the resume point are stored per profile. Switching to the Kids profile
        // hides both, and switching back shows them again.
        AppState.ToggleFavorite(new FavoriteEntry { Key = AppState.KeyOf(ContentKind.Movie, "m1"), Kind = ContentKind.Movie, Id = "m1", Name = "M1" });
        AppState.SaveResume(new ResumePoint { Key = "movie:m1", Kind = ContentKind.Movie, Id = "m1", PositionMs = 60_000 });
        AppState.SwitchProfile(kid.Id);
        Assert.False(AppState.IsFavorite(ContentKind.Movie, "m1"));
        Assert.Null(AppState.GetResume("movie:m1"));
        AppState.SwitchProfile(me.Id);
        Assert.True(AppState.IsFavorite(ContentKind.Movie, "m1"));
        Assert.Equal(60_000, AppState.GetResume("movie:m1")!.PositionMs);
        AppState.RemoveProfile(kid);
        Assert.DoesNotContain(AppState.Profiles, p => p.Id == kid.Id);
        AppState.ToggleFavorite(new FavoriteEntry { Key = "movie:m1", Kind = ContentKind.Movie, Id = "m1" });   // toggles off
        Assert.False(AppState.IsFavorite(ContentKind.Movie, "m1"));
    }

    [Fact]
    public void AgePolicyFollowsTheLimitAndTheUnratedBlock()
    {
        // With a limit of PG-13, R is blocked and lower-case pg-13 passes. NR passes until
        // BlockUnratedTitles is set. With the limit "off", even NC-17 passes.
        AppState.UpdateSettings(s => { s.MaxAgeRating = "PG-13"; s.BlockUnratedTitles = false; });
        Assert.True(AgePolicy.Blocked("R"));
        Assert.False(AgePolicy.Blocked("pg-13"));
        Assert.False(AgePolicy.Blocked("NR"));
        AppState.UpdateSettings(s => s.BlockUnratedTitles = true);
        Assert.True(AgePolicy.Blocked("NR"));
        AppState.UpdateSettings(s => { s.MaxAgeRating = "off"; s.BlockUnratedTitles = false; });
        Assert.False(AgePolicy.Blocked("NC-17"));
        Assert.Equal("off", AgePolicy.EffectiveLimit());
    }

    [Fact]
    public void TitleMatchingStripsProviderTagsAndPrefersTheYear()
    {
        // The "FR| " prefix, the bracketed tag and the parenthesised alternative title are
        // stripped, and the trailing year 2024 is returned apart from the title.
        Assert.Equal(("Beaver", 2024), TitleMatch.CleanCatalogTitle("FR| Beaver (La Castrice) [EN] (2024)"));
        Assert.Equal("stranger things", TitleMatch.CatalogKey("EN - Stranger Things S4"));
        var idx = TitleMatch.BuildIndex(new[] { "EN - Dune (1984)", "Dune (2021)", "Other" }, s => s);
        // Dune 2021 takes "Dune (2021)" by its exact year. The entry with no title matches
        // nothing. The first yearless Dune takes the one left, "EN - Dune (1984)", so the second
        // finds nothing, and the result has two items.
        var hit = TitleMatch.MatchTrending(new[] { new TrendingTitle("Dune", 2021, 1), new TrendingTitle(null, null, 1), new TrendingTitle("Dune", null, 1), new TrendingTitle("Dune", null, 1) }, idx, s => TitleMatch.CatalogYear(s));
        Assert.Equal(new[] { "Dune (2021)", "EN - Dune (1984)" }, hit);   // year-exact first, each entry claimed once
    }

    [Fact]
    public void RedactionHidesCredentialsBeforeALogLeaves()
    {
        var r = Support.Redact("GET http://h:80/movie/alice/s3cret/12.mp4 and http://h:80/alice/s3cret/7.ts and player_api.php?username=alice&password=s3cret");
        Assert.DoesNotContain("alice", r);
        Assert.DoesNotContain("s3cret", r);
        Assert.Contains("GET http://h:80/*** and http://h:80/*** and", r);   // only the host survives
        // Besides hiding credentials, Redact cuts a 500-character input to 200.
        Assert.Equal(200, Support.Redact(new string('x', 500)).Length);
    }

    [Fact]
    public void KidsProfileStopsAtBedtimeAndAtTheDailyLimit()
    {
        var (me, kid) = WithKidsProfile("Kid2");
        AppState.SwitchProfile(kid.Id);
        // The finally block resets bedtime and the daily limit and removes the Kids profile, so
        // later tests see neither.
        try
        {
            // With a bedtime of 9pm to 7am, 22:00 and 06:00 are blocked and noon is not. The
            // 30-minute limit is reached by adding exactly 1800 seconds, after which noon is
            // blocked too.
            AppState.UpdateSettings(s => { s.KidsBedtime = "9pm-7am"; s.KidsDailyLimitMin = 30; });
            Assert.NotNull(Parental.BlockedReason(DateTime.Today.AddHours(22)));
            Assert.NotNull(Parental.BlockedReason(DateTime.Today.AddHours(6)));
            // On a Kids profile the effective age limit is PG.
            Assert.Equal("PG", AgePolicy.EffectiveLimit());
            Assert.Null(Parental.BlockedReason(DateTime.Now.Date.AddHours(12)));
            Parental.AddSeconds(30 * 60);
            Assert.Equal("That's all for today", Parental.BlockedReason(DateTime.Now.Date.AddHours(12))!.Value.Item1);
            AppState.SwitchProfile(me.Id);
            Assert.Null(Parental.BlockedReason(DateTime.Today.AddHours(22)));   // only a Kids profile is limited
        }
        finally { AppState.UpdateSettings(s => { s.KidsBedtime = "off"; s.KidsDailyLimitMin = 0; }); AppState.SwitchProfile(me.Id); AppState.RemoveProfile(kid); }
    }

    [Fact]
    public void PlayerRulesForQualityAndTrackLanguages()
    {
        const string vod = "http://h/movie/u/p/1.mkv";
        // The quality query is added to a VOD URL but not to a live one. Download parameters go
        // only onto URLs that already carry download=1.
        Assert.Equal(vod + "?quality=720", Quality.WithPlaybackQuality(vod, VideoQuality.P720));
        Assert.Equal("http://h/live/u/p/1.ts", Quality.WithPlaybackQuality("http://h/live/u/p/1.ts", VideoQuality.P720));
        Assert.Equal(vod + "?download=1&quality=480&limit=512", Quality.WithDownloadParams(vod + "?download=1", VideoQuality.P480, 512));
        Assert.Equal(vod, Quality.WithDownloadParams(vod, VideoQuality.P480, 512));          // only download URLs
        // The downloadinfo URL is built from the path with the query dropped.
        Assert.Equal("http://h/downloadinfo/movie/u/p/1.mkv", Quality.DownloadInfoUrl(vod + "?download=1", VideoQuality.Auto));
        // Three-letter codes map to two letters, and the "_0" suffix is ignored. An unknown code
        // gives "", and a French track label gives fr.
        Assert.Equal(("de", "ja", "", "fr"), (Languages.Norm("ger"), Languages.Norm("jpn_0"), Languages.Norm("xx"), Languages.FromLabel("Track 2 - French")));
        // A choice remembered for an episode can be read back under its series key.
        Languages.Remember("episode:1", "series:9", audio: "ja");
        Assert.Equal("ja", Languages.Get("series:9")!.Audio);
        // Filling 402 entries and adding one more makes the store trim itself, and the newest
        // entry must survive the trim.
        for (var i = 0; i < 402; i++) Languages.Remember("movie:" + i, "");
        Languages.Remember("movie:new", "", sub: "fr");
        Assert.Equal("fr", Languages.Get("movie:new")?.Sub);                      // trimming drops the oldest, not the newest
    }
}
