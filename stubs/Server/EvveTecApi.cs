// Stand-in for the EvveTec server (Settings.LicenseServerUrl): sign-in with 2FA, sign-up, phone pairing, profiles /
// favourites / watch-progress sync, referral, account deletion, tier config, ad events, legal notice, home curation,
// season stills, problem reports, update info, and the /_test/* hooks of MainWindow's flow checks. The licence part
// (activate, validate, ping, trial, claim) always refuses: this server issues and checks no licence. State is in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvveTec.Stubs;

public static class EvveTecApi
{
    sealed class Acct
    {
        public required string Email, Password; public string? Totp, ReferredBy;
        public bool Expired, Paid; public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
        public List<Prof> Profiles = new();
    }
    sealed record Prof(string Id, string Name, string? Avatar, bool IsKids, string? Pin);
    sealed record Fav(string ContentKind, string ContentId, string? ContentTitle);
    sealed record Progress(string ContentKind, string ContentId, string? ContentTitle, string? ContentParentId,
        long PositionSeconds, long? DurationSeconds, bool Completed, DateTimeOffset UpdatedAt);
    sealed record Device(string Email, string DeviceId, string DeviceName, string Platform);
    sealed class Pairing
    {
        public required string Secret, DeviceId, DeviceName, Platform; public DateTimeOffset Expires;
        public readonly TaskCompletionSource<(string Token, string Email)> Approved = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    static readonly object Gate = new();
    static readonly Dictionary<string, Acct> Accounts = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Device> Tokens = new();
    static readonly Dictionary<string, Pairing> Pairings = new();
    static readonly Dictionary<string, List<Fav>> Favs = new();
    static readonly Dictionary<string, List<Progress>> Prog = new();
    static readonly Dictionary<string, int> AdCounts = new();
    static readonly List<JsonElement> Logs = new();
    static string? lastSignedIn;
    static int nextProfile;

    static IResult Err(int status, string code, string error) => Results.Json(new { error, code }, statusCode: status);
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static string? S(JsonElement j, string k) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v)
        ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? v.GetRawText() : null
        : null;
    static bool B(JsonElement j, string k) => S(j, k) == "true";
    static long? L(JsonElement j, string k) => double.TryParse(S(j, k), System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : null;
    static async Task<JsonElement> Body(HttpRequest r)
    {
        try { return (await JsonDocument.ParseAsync(r.Body)).RootElement.Clone(); }
        catch (JsonException) { return default; }
    }
    static string ReferralCode(string email) => "EV" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())))[..6];

    static string SignIn(Acct a, JsonElement b)
    {
        // A device holds one sign-in: signing in again on the same device revokes its previous token.
        var device = new Device(a.Email, S(b, "deviceId") ?? "", S(b, "deviceName") ?? "", S(b, "platform") ?? "");
        foreach (var t in Tokens.Where(t => t.Value.Email == a.Email && device.DeviceId.Length > 0 && t.Value.DeviceId == device.DeviceId).Select(t => t.Key).ToList())
            Tokens.Remove(t);
        var token = NewToken();
        Tokens[token] = device;
        lastSignedIn = a.Email;
        return token;
    }

    static Acct? Caller(HttpRequest r) =>
        r.Headers["x-device-token"].ToString() is { Length: > 0 } t && Tokens.TryGetValue(t, out var d) ? Accounts.GetValueOrDefault(d.Email) : null;
    static readonly IResult Revoked = Err(401, "token_revoked", "This sign-in has ended. Sign in again.");

    static object ProfileJson(Prof p) => new { id = p.Id, name = p.Name, avatar = p.Avatar, isKids = p.IsKids, hasPin = p.Pin != null };
    static object ProgressJson(Progress e) => new
    {
        contentKind = e.ContentKind, contentId = e.ContentId, contentTitle = e.ContentTitle, contentParentId = e.ContentParentId,
        positionSeconds = e.PositionSeconds, durationSeconds = e.DurationSeconds, completed = e.Completed, updatedAt = e.UpdatedAt.ToString("o"),
    };
    static Prof AddProfile(Acct a, string name, bool kids, string? avatar, string? pin)
    {
        var p = new Prof($"prof-{++nextProfile}", name, avatar, kids, pin);
        a.Profiles.Add(p); Favs[p.Id] = new(); Prog[p.Id] = new();
        return p;
    }
    static void UpsertProgress(string profileId, Progress e)
    {
        var list = Prog[profileId];
        list.RemoveAll(x => x.ContentKind == e.ContentKind && x.ContentId == e.ContentId);
        list.Add(e);
    }

    // Every handler runs under the one lock; long polls wait outside it.
    static Func<HttpRequest, Task<IResult>> Locked(Func<HttpRequest, JsonElement, IResult> f) => async r =>
    {
        var body = r.ContentLength > 0 || r.Headers.ContainsKey("Transfer-Encoding") ? await Body(r) : default;
        lock (Gate) return f(r, body);
    };
    // The same for /api/sync/*: the caller must hold a live device token.
    static Func<HttpRequest, Task<IResult>> Synced(Func<HttpRequest, JsonElement, Acct, IResult> f) =>
        Locked((r, b) => Caller(r) is { } a ? f(r, b, a) : Revoked);

    public static void Map(WebApplication app, Catalogue cat)
    {
        foreach (var s in cat.Accounts) Accounts[s.Email] = new Acct { Email = s.Email, Password = s.Password, Totp = s.Totp };

        app.MapPost("/api/pair/login", Locked((r, b) =>
        {
            var a = Accounts.GetValueOrDefault(S(b, "email")?.Trim() ?? "");
            if (a == null || a.Password != S(b, "password")) return Err(401, "bad_credentials", "Wrong email or password.");
            if (a.Totp != null && S(b, "totp") is not { Length: > 0 } code) return Err(401, "totp_required", "Enter the 6-digit code from your authenticator app.");
            if (a.Totp != null && S(b, "totp") != a.Totp) return Err(401, "totp_invalid", "That code isn't right.");
            return Results.Json(new { token = SignIn(a, b), accountEmail = a.Email });
        }));

        app.MapPost("/api/pair/signup", Locked((r, b) =>
        {
            var email = S(b, "email")?.Trim() ?? ""; var password = S(b, "password") ?? "";
            if (!B(b, "ageConfirmed")) return Err(400, "age_required", "Please confirm you are at least 16 years old to create an account.");
            if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')) return Err(400, "bad_email", "Enter a valid email address.");
            if (password.Length < 8) return Err(400, "weak_password", "Use a password of at least 8 characters.");
            if (Accounts.ContainsKey(email)) return Err(409, "email_taken", "An account with this email already exists. Sign in instead.");
            var referral = S(b, "referralCode")?.Trim().ToUpperInvariant();
            if (referral is { Length: > 0 } && Accounts.Values.All(x => ReferralCode(x.Email) != referral))
                return Err(400, "referral_invalid", "That referral code isn't valid.");
            var a = Accounts[email] = new Acct { Email = email, Password = password, ReferredBy = referral is { Length: > 0 } ? referral : null };
            return Results.Json(new { token = SignIn(a, b), accountEmail = a.Email });
        }));

        app.MapPost("/api/pair/start", Locked((r, b) =>
        {
            var code = S(b, "code")?.Trim().ToUpperInvariant() ?? ""; var secret = S(b, "secret") ?? "";
            if (code.Length < 6 || secret.Length < 16) return Err(400, "bad_request", "A pairing needs a code and a secret.");
            if (Pairings.ContainsKey(code)) return Err(409, "code_taken", "That code is already in use.");
            Pairings[code] = new Pairing { Secret = secret, DeviceId = S(b, "deviceId") ?? "", DeviceName = S(b, "deviceName") ?? "",
                Platform = S(b, "platform") ?? "", Expires = DateTimeOffset.UtcNow.AddMinutes(10) };
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/pair/wait", async (HttpRequest r) =>
        {
            Pairing? p;
            var code = r.Query["c"].ToString().ToUpperInvariant();
            lock (Gate) p = Pairings.GetValueOrDefault(code);
            if (p == null) return Err(404, "unknown_code", "That pairing code isn't known.");
            if (r.Headers["x-pair-secret"].ToString() != p.Secret) return Err(403, "bad_secret", "This pairing belongs to another device.");
            if (DateTimeOffset.UtcNow > p.Expires) { lock (Gate) Pairings.Remove(code); return Err(410, "expired", "This pairing code has expired."); }
            var done = await Task.WhenAny(p.Approved.Task, Task.Delay(TimeSpan.FromSeconds(20), r.HttpContext.RequestAborted).ContinueWith(_ => { }));
            if (done != p.Approved.Task) return Results.Json(new { pending = true }, statusCode: 202);
            lock (Gate) Pairings.Remove(code);
            return Results.Json(new { token = p.Approved.Task.Result.Token, accountEmail = p.Approved.Task.Result.Email });
        });

        app.MapPost("/api/pair/approve", Locked((r, b) =>
        {
            if (Caller(r) is not { } a) return Revoked;
            var p = Pairings.GetValueOrDefault(S(b, "code")?.Replace("-", "").Trim().ToUpperInvariant() ?? "");
            if (p == null || DateTimeOffset.UtcNow > p.Expires) return Err(404, "unknown_code", "That pairing code isn't known or has expired.");
            if (p.Approved.Task.IsCompleted) return Err(409, "already_approved", "That code was already used.");
            var token = SignIn(a, JsonSerializer.SerializeToElement(new { deviceId = p.DeviceId, deviceName = p.DeviceName, platform = p.Platform }));
            p.Approved.SetResult((token, a.Email));
            return Results.Json(new { ok = true, deviceName = p.DeviceName });
        }));

        app.MapGet("/api/sync/profiles", Synced((r, b, a) => Results.Json(new { profiles = a.Profiles.Select(ProfileJson) })));
        app.MapPost("/api/sync/profiles", Synced((r, b, a) =>
        {
            var name = S(b, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Err(400, "bad_request", "A profile needs a name.");
            return Results.Json(new { profile = ProfileJson(AddProfile(a, name, B(b, "isKids"), S(b, "avatar"), S(b, "pin"))) });
        }));
        app.MapDelete("/api/sync/profiles", Synced((r, b, a) =>
        {
            var id = r.Query["id"].ToString();
            if (a.Profiles.RemoveAll(p => p.Id == id) == 0) return Err(404, "unknown_profile", "No such profile.");
            Favs.Remove(id); Prog.Remove(id);
            return Results.Json(new { ok = true });
        }));

        Prof? Own(Acct a, string? id) => a.Profiles.FirstOrDefault(p => p.Id == id);
        IResult NoProfile() => Err(404, "unknown_profile", "No such profile.");

        app.MapGet("/api/sync/favorites", Synced((r, b, a) => Own(a, r.Query["profileId"]) is { } p
            ? Results.Json(new { favorites = Favs[p.Id].Select(f => new { contentKind = f.ContentKind, contentId = f.ContentId, contentTitle = f.ContentTitle }) })
            : NoProfile()));
        app.MapPost("/api/sync/favorites", Synced((r, b, a) =>
        {
            if (Own(a, S(b, "profileId")) is not { } p) return NoProfile();
            if (S(b, "contentKind") is not { Length: > 0 } kind || S(b, "contentId") is not { Length: > 0 } id) return Err(400, "bad_request", "contentKind and contentId are needed.");
            var list = Favs[p.Id];
            var old = list.FindIndex(f => f.ContentKind == kind && f.ContentId == id);
            var fav = new Fav(kind, id, S(b, "contentTitle") ?? (old >= 0 ? list[old].ContentTitle : null));
            if (old >= 0) list[old] = fav; else list.Add(fav);
            return Results.Json(new { ok = true });
        }));
        app.MapDelete("/api/sync/favorites", Synced((r, b, a) =>
        {
            if (Own(a, r.Query["profileId"]) is not { } p) return NoProfile();
            Favs[p.Id].RemoveAll(f => f.ContentKind == r.Query["contentKind"] && f.ContentId == r.Query["contentId"]);
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/sync/watch-progress", Synced((r, b, a) => Own(a, r.Query["profileId"]) is { } p
            ? Results.Json(new { entries = Prog[p.Id].OrderByDescending(e => e.UpdatedAt).Select(ProgressJson) })
            : NoProfile()));
        app.MapPost("/api/sync/watch-progress", Synced((r, b, a) =>
        {
            if (Own(a, S(b, "profileId")) is not { } p) return NoProfile();
            if (S(b, "contentKind") is not { Length: > 0 } kind || S(b, "contentId") is not { Length: > 0 } id || L(b, "positionSeconds") is not long pos)
                return Err(400, "bad_request", "contentKind, contentId and positionSeconds are needed.");
            UpsertProgress(p.Id, new Progress(kind, id, S(b, "contentTitle"), S(b, "contentParentId"), pos, L(b, "durationSeconds"), B(b, "completed"), DateTimeOffset.UtcNow));
            return Results.Json(new { ok = true });
        }));

        app.MapDelete("/api/sync/account", Synced((r, b, a) =>
        {
            if (!B(b, "confirm")) return Err(400, "confirm_required", "Confirm that you want to delete the account.");
            if (S(b, "password") != a.Password) return Err(403, "bad_password", "That password isn't right.");
            foreach (var p in a.Profiles) { Favs.Remove(p.Id); Prog.Remove(p.Id); }
            foreach (var t in Tokens.Where(t => t.Value.Email == a.Email).Select(t => t.Key).ToList()) Tokens.Remove(t);
            Accounts.Remove(a.Email);
            if (lastSignedIn == a.Email) lastSignedIn = null;
            return Results.Json(new { ok = true });
        }));

        // Each friend who signs up with the code earns 7 days, at most 3 friends per 30 days; the rest wait.
        app.MapGet("/api/sync/referral", Synced((r, b, a) =>
        {
            var code = ReferralCode(a.Email);
            var friends = Accounts.Values.Where(x => x.ReferredBy == code).OrderBy(x => x.CreatedAt).ToList();
            var now = DateTimeOffset.UtcNow;
            var inWindow = friends.Where(x => x.CreatedAt > now.AddDays(-30)).ToList();
            var used = Math.Min(3, inWindow.Count);
            var pending = inWindow.Count - used;
            return Results.Json(new
            {
                ok = true, code, shareUrl = $"{r.Scheme}://{r.Host}/r/{code}", daysPerFriend = 7, maxPerWindow = 3, windowDays = 30,
                usedInWindow = used, remainingInWindow = 3 - used,
                nextSlotAt = used == 3 ? inWindow[0].CreatedAt.AddDays(30).ToString("o") : null,
                friendsPending = pending, daysEarned = (friends.Count - pending) * 7,
            });
        }));

        // Licences: refused, always, for everyone.
        foreach (var path in new[] { "/api/activate", "/api/validate", "/api/ping", "/api/trial/device", "/api/license/claim" })
            app.MapPost(path, () => Err(403, "licensing_unavailable", "This server doesn't issue or check licences."));

        app.MapGet("/api/tier-config", () => Results.Json(new
        {
            locks = new[] { "search", "bufferSettings", "downloads", "playbackSpeed", "statsForNerds", "epg", "multiProfile", "autoPlayNext", "resumeProgress" }
                .ToDictionary(k => k, _ => true),
            bannersEnabled = true, interstitialsEnabled = true, interstitialEveryMin = 10, interstitialSkipSec = 5,
            ads = cat.Ads.Select(x => new { id = x.Id, title = x.Title, body = x.Body, imageUrl = x.ImageUrl, linkUrl = x.LinkUrl, placement = x.Placement, weight = x.Weight }),
        }));

        app.MapPost("/api/ads/event", Locked((r, b) =>
        {
            var id = S(b, "id"); var type = S(b, "type");
            if (cat.Ads.All(x => x.Id != id) || type is not ("impression" or "click")) return Err(400, "bad_request", "Unknown ad or event type.");
            AdCounts[$"{id}:{type}"] = AdCounts.GetValueOrDefault($"{id}:{type}") + 1;
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/legal-notice", () => Results.Json(new { id = cat.LegalNotice.Id, title = cat.LegalNotice.Title, points = cat.LegalNotice.Points, footer = cat.LegalNotice.Footer }));

        // Home lists from the provider's catalogue: best rated first, newest added as featured.
        static double Rate(string s) => double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        static int? Year(string s) => int.TryParse(s.Length > 4 ? s[..4] : s, out var y) ? y : null; // "2021" or "2021-03-14"
        app.MapGet("/api/home-curation", () => Results.Json(new
        {
            topMovies = cat.Movies.OrderByDescending(m => Rate(m.Rating)).Take(5).Select(m => new { title = m.Name, year = Year(m.Year), kind = "movie" }),
            topSeries = cat.Series.OrderByDescending(s => Rate(s.Rating)).Take(5).Select(s => new { title = s.Name, year = Year(s.Released), kind = "tv" }),
            featured = cat.Movies.Select(m => (m.Added, m.Name, m.Year, Kind: "movie")).Concat(cat.Series.Select(s => (s.Added, s.Name, Year: s.Released, Kind: "tv")))
                .OrderByDescending(x => x.Added).Take(4).Select(x => new { title = x.Name, year = Year(x.Year), kind = x.Kind }),
        }));

        app.MapGet("/api/tmdb/details", (string? kind, string? title, int? season) =>
        {
            var s = cat.Series.FirstOrDefault(x => string.Equals(x.Name, title?.Trim(), StringComparison.OrdinalIgnoreCase));
            var se = s?.Seasons.FirstOrDefault(x => x.Number == (season ?? 1));
            if (kind != "tv" || s == null || se == null) return Err(404, "not_found", "No details for that title.");
            return Results.Json(new { details = new { name = s.Name, season = se.Number,
                episodes = se.Episodes.Select((e, i) => new { episode = i + 1, name = e.Title, still = $"/stills/{s.Id}-s{se.Number}e{i + 1}.jpg" }) } });
        });

        app.MapPost("/api/logs", Locked((r, b) =>
        {
            if (b.ValueKind != JsonValueKind.Object || !b.TryGetProperty("logs", out var logs) || logs.ValueKind != JsonValueKind.Array || logs.GetArrayLength() == 0)
                return Err(400, "bad_request", "No logs in the report.");
            Logs.Add(b);
            return Results.Json(new { ok = true, received = logs.GetArrayLength() });
        }));

        var u = cat.Update;
        var installer = $"EvveTec-{u.Latest}-setup.exe";
        var bytes = new byte[u.Size];
        Provider.Fill(bytes, BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(installer))), 0);
        app.MapGet("/api/app-update", (HttpRequest r, string? platform, string? version) =>
            platform != "windows" ? Err(404, "unknown_platform", "No builds for that platform.") : Results.Json(new
            {
                latest = u.Latest, url = $"{r.Scheme}://{r.Host}/downloads/{installer}", notes = u.Notes,
                required = Version.TryParse(version, out var v) && Version.TryParse(u.Minimum, out var min) && v < min,
            }));
        app.MapGet("/downloads/{file}", (string file) =>
            file == installer ? Results.Bytes(bytes, "application/octet-stream", file) : Results.NotFound());

        // Test hooks for MainWindow's flow checks; they act on the most recently signed-in account.
        app.MapGet("/_test/state", Locked((r, b) =>
        {
            var a = lastSignedIn is { } e ? Accounts.GetValueOrDefault(e) : null;
            var profiles = a?.Profiles ?? new();
            return Results.Json(new
            {
                email = a?.Email,
                profiles = profiles.Select(ProfileJson),
                favs = profiles.ToDictionary(p => p.Id, p => Favs[p.Id].Select(f => new { contentKind = f.ContentKind, contentId = f.ContentId, contentTitle = f.ContentTitle })),
                progress = profiles.ToDictionary(p => p.Id, p => Prog[p.Id].Select(ProgressJson)),
                paid = a?.Paid ?? false, expired = a?.Expired ?? false,
                adEvents = AdCounts, reports = Logs.Count,
            });
        }));
        app.MapPost("/_test/seed", Locked((r, b) =>
        {
            if (lastSignedIn is not { } email || Accounts.GetValueOrDefault(email) is not { } a) return Err(409, "no_account", "Nobody has signed in yet.");
            if (S(b, "name") is { Length: > 0 } name) return Results.Json(new { profile = ProfileJson(AddProfile(a, name, B(b, "isKids"), S(b, "avatar"), null)) });
            var pname = S(b, "profile") ?? "Me";
            var p = a.Profiles.FirstOrDefault(x => string.Equals(x.Name, pname, StringComparison.OrdinalIgnoreCase)) ?? AddProfile(a, pname, false, null, null);
            if (b.TryGetProperty("favs", out var favs) && favs.ValueKind == JsonValueKind.Array)
                foreach (var f in favs.EnumerateArray())
                {
                    Favs[p.Id].RemoveAll(x => x.ContentKind == S(f, "type") && x.ContentId == S(f, "id"));
                    Favs[p.Id].Add(new Fav(S(f, "type") ?? "movie", S(f, "id") ?? "", S(f, "name")));
                }
            if (b.TryGetProperty("resume", out var resume) && resume.ValueKind == JsonValueKind.Array)
                foreach (var e in resume.EnumerateArray())
                    UpsertProgress(p.Id, new Progress(S(e, "contentType") ?? "movie", S(e, "contentId") ?? "", S(e, "name"), S(e, "parentId"),
                        L(e, "position") ?? 0, L(e, "duration"), B(e, "completed"),
                        DateTimeOffset.TryParse(S(e, "updatedAt"), out var at) ? at : DateTimeOffset.UtcNow));
            return Results.Json(new { ok = true, profile = ProfileJson(p) });
        }));
        // Marks only the account; no licence endpoint looks at these flags.
        app.MapGet("/_test/expire", Locked((r, b) => Mark(a => a.Expired = true)));
        app.MapGet("/_test/pay", Locked((r, b) => Mark(a => { a.Paid = true; a.Expired = false; })));
        static IResult Mark(Action<Acct> f)
        {
            if (lastSignedIn is { } e && Accounts.GetValueOrDefault(e) is { } a) f(a);
            return Results.Json(new { ok = true });
        }
    }
}
