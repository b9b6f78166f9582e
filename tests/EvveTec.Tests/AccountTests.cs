using System.Text;
using System.Text.Json;
using EvveTec.Core;
using Xunit;
using static EvveTec.Tests.ProviderTests;

namespace EvveTec.Tests;

/// <summary>Jobs against the EvveTec server stand-in: account, sync, licence, tier, support, updates, legal notice.</summary>
[Collection("server")]
public class AccountTests(StandIns s)
{
    [Fact]
    public async Task SignInAsksForTheCodeRefusesAWrongOneAndSignupNeedsTheAgeBox()
    {
        // With no code the login should come back not Ok but with TotpRequired set, while a wrong
        // code clears both flags and gives an error text. A caller tells "ask for the code" from
        // "refused" by TotpRequired alone.
        var asked = await Account.Login("tester+2fa@example.com", "pw-correct-1");
        Assert.True(asked is { Ok: false, TotpRequired: true });
        var wrong = await Account.Login("tester+2fa@example.com", "pw-correct-1", "000000");
        Assert.False(wrong.Ok || wrong.TotpRequired);
        Assert.False(string.IsNullOrEmpty(wrong.Error));
        var ok = await Account.Login("tester+2fa@example.com", "pw-correct-1", "123456");
        Assert.True(ok.Ok);
        // A successful login leaves the session in Account, and the referral fetch and SignOut
        // below act on it.
        Assert.True(Account.IsLinked);
        Assert.Equal("tester+2fa@example.com", Account.Email);
        Assert.False(string.IsNullOrEmpty((await Account.FetchReferral())?.Code));
        Account.SignOut();
        Assert.False(Account.IsLinked);

        // With the age box unticked, signup is refused with a message that mentions 16. When
        // ticked, it signs the new account in, which is why DeleteAccount below acts on it: a
        // wrong password is refused and the right one deletes the account and unlinks.
        var under = await Account.Signup("kid@example.com", "longenough1", null, false);
        Assert.False(under.Ok);
        Assert.Contains("16", under.Error);
        Assert.True((await Account.Signup("adult@example.com", "longenough1", null, true)).Ok);
        Assert.False((await Account.DeleteAccount("wrong-password")).Ok);
        Assert.True((await Account.DeleteAccount("longenough1")).Ok);
        Assert.False(Account.IsLinked);
    }

    [Fact]
    public async Task PhonePairingSignsThisDeviceInOnceApproved()
    {
        var pairing = await Account.StartPairing();
        // The display code is two groups of three characters drawn from A-Z and 2-9. Code and
        // Secret are kept in the Pairing for the wait and the approval.
        Assert.Matches("^[A-Z2-9]{3}-[A-Z2-9]{3}$", pairing!.DisplayCode);
        using var http = new HttpClient();
        // Plays the phone: it logs in through the pairing endpoint to get the device token that
        // authorises the approval.
        var login = await http.PostAsync(s.Url + "/api/pair/login", new StringContent(JsonSerializer.Serialize(new
            { email = "sync@example.com", password = "pw-correct-1", deviceId = "phone-1", deviceName = "Phone", platform = "ios" }), Encoding.UTF8, "application/json"));
        var phoneToken = Util.Str(JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement, "token")!;
        // The wait is started before the approval is sent and awaited only afterwards, so it is
        // already pending when the server records the approval.
        var wait = Account.WaitForPairing(pairing, CancellationToken.None);
        using var approve = new HttpRequestMessage(HttpMethod.Post, s.Url + "/api/pair/approve")
            { Content = new StringContent(JsonSerializer.Serialize(new { code = pairing.Code }), Encoding.UTF8, "application/json") };
        approve.Headers.Add("x-device-token", phoneToken);
        Assert.True((await http.SendAsync(approve)).IsSuccessStatusCode);
        Assert.True(await wait);
        Assert.Equal("sync@example.com", Account.Email);
        Account.SignOut();
        // For a pairing the server doesn't know, the wait is expected to end with false even
        // though it is given no cancellation.
        Assert.False(await Account.WaitForPairing(new Account.Pairing { Code = "ZZZZZZ", Secret = "x" }, CancellationToken.None));
    }

    [Fact]
    public async Task SyncRoundTripAcrossDevices()
    {
        using var http = new HttpClient();
        // Clone gives an element that doesn't depend on the parsed JsonDocument it came from.
        async Task<JsonElement> State() => JsonDocument.Parse(await http.GetStringAsync(s.Url + "/_test/state")).RootElement.Clone();
        static bool Has(JsonElement arr, string prop, string id) =>
            arr.ValueKind == JsonValueKind.Array && arr.EnumerateArray().Any(e => Util.Str(e, prop) == id);

        // Reuses an Xtream playlist left by an earlier test, or else adds one. The favourite is
        // added only when missing, because ToggleFavorite on an existing one removes it.
        var pl = AppState.Playlists.FirstOrDefault(p => p.Type == PlaylistType.Xtream)
                 ?? AppState.AddPlaylist(new Playlist { Type = PlaylistType.Xtream, Creds = s.Creds, Name = "Demo" });
        var me = AppState.ActiveProfile!;
        me.PlaylistId = pl.Id;
        AppState.SaveProfilesQuiet();
        if (!AppState.IsFavorite(ContentKind.Movie, "100"))
            AppState.ToggleFavorite(new FavoriteEntry { Key = "movie:100", Kind = ContentKind.Movie, Id = "100", Name = "Iron Meridian" });

        Assert.True((await Account.Login("sync@example.com", "pw-correct-1")).Ok);
        // After login, AfterLink uploads the local profile and gives it a RemoteId, under which
        // the server keeps its favourites.
        await Sync.AfterLink();
        var rid = me.RemoteId!;
        var st = await State();
        Assert.True(Has(st.GetProperty("profiles"), "id", rid));
        Assert.True(Has(st.GetProperty("favs").GetProperty(rid), "contentId", "100"));

        // Another device's favourite and progress, and a profile made there.
        async Task Seed(object o) => await http.PostAsync(s.Url + "/_test/seed", new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json"));
        // The seeded progress is stamped five minutes ahead of now, so it is newer than anything
        // written locally in this test.
        await Seed(new
        {
            profile = me.Name,
            favs = new[] { new { type = "series", id = "7", name = "Harbour Precinct" } },
            resume = new[] { new { contentType = "episode", contentId = "55", name = "Salt", parentId = "7", position = 120, duration = 2700, completed = false, updatedAt = DateTime.UtcNow.AddMinutes(5).ToString("o") } },
        });
        await Seed(new { name = "Kids", isKids = true });
        // The second AfterLink brings the seeded data down. The progress of 120 seconds arrives as
        // 120_000 ms with parent 7 and a series URL, and the Kids profile arrives with a RemoteId.
        await Sync.AfterLink();
        Assert.Contains(AppState.Favorites, f => f.Key == "series:7");
        var rp = AppState.GetResume("episode:55")!;
        Assert.Equal((120_000L, "7"), (rp.PositionMs, rp.ParentId));
        Assert.Contains("/series/", rp.Url);
        var kids = AppState.Profiles.Single(p => p.Name == "Kids");
        Assert.True(kids is { IsKids: true, RemoteId: not null });

        // Local changes go up: progress on flush, a removed favourite, a removed profile.
        AppState.SaveResume(new ResumePoint { Key = "movie:100", Kind = ContentKind.Movie, Id = "100", Name = "Iron Meridian", PositionMs = 9_000 });
        // After the flush, the position of 9_000 ms appears on the server as 9 seconds.
        await Sync.FlushResume();
        Assert.Contains((await State()).GetProperty("progress").GetProperty(rid).EnumerateArray(),
            e => Util.Str(e, "contentId") == "100" && Util.Str(e, "positionSeconds") == "9");
        AppState.ToggleFavorite(new FavoriteEntry { Key = "movie:100", Kind = ContentKind.Movie, Id = "100" });
        // The server copy is checked through Until rather than with one read of State.
        await Until(() => !Has(State().Result.GetProperty("favs").GetProperty(rid), "contentId", "100"));
        var kidsRid = kids.RemoteId!;
        AppState.RemoveProfile(kids);
        await Until(() => !Has(State().Result.GetProperty("profiles"), "id", kidsRid));
        Account.SignOut();
    }

    [Fact]
    public async Task LicenceActivationAndTrialAreRefusedWithTheServersMessage()
    {
        // "12345" fails the format check, and the error shows the expected mask. A well-formed key
        // is still refused by the server, and License.Current stays null.
        var format = await License.Activate("12345");
        Assert.Contains("0000-0000-0000-0000", format.Error);
        var act = await License.Activate("1234-5678-9012-3456");
        Assert.False(act.Ok);
        Assert.False(string.IsNullOrEmpty(act.Error));
        Assert.Null(License.Current);
        var trial = await License.StartTrial();
        Assert.False(trial.Ok);
        Assert.False(string.IsNullOrEmpty(trial.Error));
        Assert.True(Tier.IsFree);
        await Tier.Refresh();
        // After Refresh the free tier locks the guide.
        Assert.True(Tier.IsLocked(Feature.Epg));
        var upgrade = 0;
        // Guard and DownloadBlocked each raise UpgradeRequested once, so the counter ends at 2.
        // Guard returns false for the locked Search.
        Tier.UpgradeRequested += () => upgrade++;
        Assert.False(Tier.Guard(Feature.Search));
        Assert.True(Tier.DownloadBlocked());
        Assert.Equal(2, upgrade);
        Assert.NotNull(Tier.BannerAd());
    }

    [Fact]
    public async Task ProblemReportUpdateCheckAndLegalNotice()
    {
        var code = await Support.SendProblemReport("The guide is empty");
        // The report reference is NC- followed by six capitals or digits.
        Assert.Matches("^NC-[A-Z0-9]{6}$", code!);
        var u = await Updater.Check();
        Assert.True(Version.Parse(u!.Latest) > Updater.Current);
        Assert.StartsWith(s.Url, u.Url);
        var notice = await LegalNotice.Fetch();
        Assert.Equal(LegalNotice.CurrentId, notice!.Id);
        Assert.NotEmpty(notice.Points);
    }
}
