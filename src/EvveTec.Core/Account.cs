/*
 * Keeps the optional account sign-in and talks to the sync server over HTTP. The token is stored
 * DPAPI-wrapped in a local data file, unwrapped on first read and then cached in memory. Login,
 * Signup and the phone pairing flow (StartPairing, then WaitForPairing) all finish in Save, which
 * persists the token and raises Changed. Every network call goes through Request, which builds the
 * URL from SyncUrl and never throws; on an expired or revoked token it signs out and raises
 * SignedOutByServer. The sync methods read Token first and return null, or do nothing, when signed
 * out.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvveTec.Core;

/// <summary>The optional EvveTec account, and the phone-pairing sign-in.</summary>
public static class Account
{
    /// <summary>
    /// Fallback that SyncUrl returns whenever the setting is empty or does not use an accepted
    /// scheme.
    /// </summary>
    public const string DefaultSyncUrl = "https://www.mediaplayer.example";

    /// <summary>
    /// Raised by Save and SignOut only after the fields and the file have been updated, so handlers
    /// read the new state.
    /// </summary>
    public static event Action? Changed;
    /// <summary>Fires when the server reports the saved sign-in is gone (expired or revoked).</summary>
    public static event Action? SignedOutByServer;

    /// <summary>The signed-in account's email, or null when signed out.</summary>
    public static string? Email => data is null ? null : Util.Nz(data.Email);

    /// <summary>
    /// Goes through Token, so the first read may unwrap the stored token; a token that fails to
    /// unwrap counts as not linked.
    /// </summary>
    public static bool IsLinked => Token is not null;

    /// <summary>The sync host from Settings (or the default), without its scheme.</summary>
    public static string Host => SyncUrl().Replace("https://", "").Replace("http://", "");

    public static string SyncUrl()
    {
        var u = Util.Nz(AppState.Settings.LicenseServerUrl)?.Trim().TrimEnd('/');
        // Read on every call. Plain http is allowed only when this variable is exactly "1", and
        // only for a loopback address matched with case-sensitive ordinal comparison.
        var allowHttp = Environment.GetEnvironmentVariable("EVVETEC_ALLOW_HTTP_ACCOUNT") == "1";
        if (u is null || !(u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || (allowHttp && u.StartsWith("http://127.0.0.1", StringComparison.Ordinal))))
            return DefaultSyncUrl;
        return u;
    }

    private const string DataFile = "account.json";

    // The saved sign-in, wrapped with DPAPI (CurrentUser), so it decrypts only under
    // this Windows user.
    private static AccountData? data = Store.Load<AccountData>(DataFile);
    /// <summary>
    /// Plaintext copy of the token, set by the getter or by Save and cleared by SignOut, so DPAPI
    /// is called at most once per sign-in.
    /// </summary>
    private static string? cachedToken;

    public static string? Token
    {
        get
        {
            // A cached value wins even if the data file has changed on disk since it was read.
            if (cachedToken is not null) return cachedToken;
            if (data?.ProtectedToken is null) return null;
            try
            {
                // Uses the same null entropy and CurrentUser scope as Save; any other combination
                // would fail to unwrap.
                var bytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(data.ProtectedToken), null, DataProtectionScope.CurrentUser);
                // On bad base64 or a failed unwrap the catch returns null without caching
                // anything, so the next read tries again.
                return cachedToken = Encoding.UTF8.GetString(bytes);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Capped at 60 characters. A machine named PC1 gives "PC1 (Windows)", which is 13 characters
    /// and stays whole.
    /// </summary>
    private static string DeviceName =>
        (Environment.MachineName + " (Windows)")[..Math.Min(60, (Environment.MachineName + " (Windows)").Length)];

    /// <summary>
    /// The order matters: wrap the token, replace data, set the cache and persist, then notify, so
    /// any listener sees the new email and token.
    /// </summary>
    private static void Save(string token, string email)
    {
        var wrapped = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        data = new AccountData { Email = email, ProtectedToken = wrapped };
        cachedToken = token;
        Store.Save(DataFile, data);
        Changed?.Invoke();
    }

    /// <summary>Clears the local sign-in only; the server's other devices are untouched.</summary>
    public static void SignOut()
    {
        // Writes null to the data file, so the next launch also loads no sign-in.
        data = null;
        cachedToken = null;
        Store.Save<AccountData?>(DataFile, null);
        Changed?.Invoke();
    }

    /// <summary>
    /// Ok means a 2xx status. Status 0 marks a request that got no HTTP response at all, such as a
    /// timeout or a network error.
    /// </summary>
    private record Reply(bool Ok, JsonElement Json, int Status);

    /// <summary>
    /// Never throws for send or read failures. Failures come back as a Reply with an empty JSON
    /// object, so callers only have to check fields. The timeout covers both sending and reading
    /// the body.
    /// </summary>
    private static async Task<Reply> Request(HttpMethod method, string path,
        string? token = null, object? body = null, Dictionary<string, string>? query = null,
        int timeoutMs = 12_000, Dictionary<string, string>? headers = null)
    {
        var url = SyncUrl() + path;
        // Keys and values are escaped. For example, a query of c = "AB CD" appends "?c=AB%20CD".
        if (query is { Count: > 0 }) url += "?" + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        using var req = new HttpRequestMessage(method, url);
        // The token header is added only when a token is passed, which sign-in and pairing calls
        // never do.
        if (token is not null) req.Headers.TryAddWithoutValidation("x-device-token", token);
        if (headers is not null) foreach (var (k, v) in headers) req.Headers.TryAddWithoutValidation(k, v);
        if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var res = await Xtream.Http.SendAsync(req, cts.Token);
            var raw = await res.Content.ReadAsStringAsync(cts.Token);
            JsonElement json;
            // A body that is not JSON becomes an empty object, so every field lookup on it simply
            // finds nothing.
            try { json = JsonDocument.Parse(raw).RootElement.Clone(); }
            catch { json = JsonDocument.Parse("{}").RootElement.Clone(); }
            // Auto sign-out needs a 401, a token on the request and one of the two codes. A 401
            // from a login attempt therefore never clears the saved sign-in.
            var code = Util.Str(json, "code");
            // The server says our sign-in is gone: drop it and tell the app.
            if (res.StatusCode == HttpStatusCode.Unauthorized && token is not null && (code == "token_expired" || code == "token_revoked")) { SignOut(); SignedOutByServer?.Invoke(); }
            return new Reply(res.IsSuccessStatusCode, json, (int)res.StatusCode);
        }
        catch { return new Reply(false, JsonDocument.Parse("{}").RootElement.Clone(), 0); }
    }

    /// <summary>
    /// Succeeds only when the reply is 2xx and carries both token and accountEmail; the TOTP code
    /// is sent trimmed and only if given.
    /// </summary>
    public static async Task<AuthResult> Login(string email, string password, string? totp = null)
    {
        var body = new Dictionary<string, object?> { ["email"] = email, ["password"] = password,
            ["deviceId"] = License.DeviceId, ["deviceName"] = DeviceName, ["platform"] = "windows" };
        if (Util.Nz(totp) is { } code) body["totp"] = code.Trim();
        var r = await Request(HttpMethod.Post, "/api/pair/login", body: body);
        var token = Util.Str(r.Json, "token"); var accountEmail = Util.Str(r.Json, "accountEmail");
        if (!r.Ok || token is null || accountEmail is null)
        {
            // Flags TotpRequired so the caller can ask for a code and retry. The error text may be
            // null here, because this path has no fallback message.
            if (Util.Str(r.Json, "code") == "totp_required")
                return new AuthResult(false, Util.Str(r.Json, "error"), TotpRequired: true);
            return new AuthResult(false, Util.Str(r.Json, "error") ?? "Couldn't sign in. Check your connection.");
        }
        Save(token, accountEmail);
        return new AuthResult(true);
    }

    /// <summary>Create a EvveTec account and sign this device in, with an optional referral code.</summary>
    public static async Task<AuthResult> Signup(string email, string password, string? referralCode, bool ageConfirmed)
    {
        // Same device fields as Login. ageConfirmed is sent only when it is true, and the field is
        // left out otherwise.
        var body = new Dictionary<string, object?> { ["email"] = email, ["password"] = password,
            ["deviceId"] = License.DeviceId, ["deviceName"] = DeviceName, ["platform"] = "windows" };
        if (Util.Nz(referralCode) is { } rc) body["referralCode"] = rc.Trim();
        if (ageConfirmed) body["ageConfirmed"] = true;
        var r = await Request(HttpMethod.Post, "/api/pair/signup", body: body);
        var token = Util.Str(r.Json, "token"); var accountEmail = Util.Str(r.Json, "accountEmail");
        if (!r.Ok || token is null || accountEmail is null)
        {
            // The server's age_required code gets its own fallback message; every other failure
            // uses the generic one.
            if (Util.Str(r.Json, "code") == "age_required")
                return new AuthResult(false,
                    Util.Str(r.Json, "error") ?? "Please confirm you are at least 16 years old to create an account.");
            return new AuthResult(false,
                Util.Str(r.Json, "error") ?? "Couldn't create your account. Check your connection.");
        }
        Save(token, accountEmail);
        return new AuthResult(true);
    }

    /// <summary>
    /// A one-time pairing. Code is shown to the user, and Secret proves to the wait endpoint that
    /// this device started the pairing. Code is put into LinkUrl without escaping, so it relies on
    /// the pairing alphabet.
    /// </summary>
    public sealed class Pairing
    {
        public string Code { get; init; } = "";
        public string Secret { get; init; } = "";
        public string LinkUrl(bool ageOk) => Account.SyncUrl() + "/link?c=" + Code + (ageOk ? "&age=1" : "");
        /// <summary>
        /// Splits a six-character code for reading, so K7PQ2M shows as K7P-Q2M; a code of any other
        /// length is shown unchanged.
        /// </summary>
        public string DisplayCode => Code.Length == 6 ? Code[..3] + "-" + Code[3..] : Code;
    }

    // Short code alphabet that skips easily-confused characters (no O/0, I/1).
    private const string PairAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Each character is drawn on its own with a cryptographic uniform index. Six characters from
    /// the 32-letter pairing alphabet give 32^6 = 1,073,741,824 possible codes.
    /// </summary>
    private static string RandomString(string alphabet, int len)
    {
        var chars = new char[len];
        for (var i = 0; i < len; i++) chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        return new string(chars);
    }

    /// <summary>
    /// Registers the code and secret with the server, and returns null on any failure, including a
    /// code the server rejects.
    /// </summary>
    public static async Task<Pairing?> StartPairing()
    {
        var p = new Pairing { Code = RandomString(PairAlphabet, 6), Secret = RandomString("abcdefghijklmnopqrstuvwxyz0123456789", 32) };
        var r = await Request(HttpMethod.Post, "/api/pair/start", body: new { code = p.Code, platform = "windows", deviceId = License.DeviceId, deviceName = DeviceName, secret = p.Secret });
        return r.Ok ? p : null;
    }

    /// <summary>
    /// Long-polls for up to ten minutes, and each poll may wait 40 seconds. A 404 or 410 ends the
    /// wait, and a network failure waits 3 seconds before retrying. Any other non-success status
    /// polls again at once. ct is checked between polls but is not passed to Request, so a poll
    /// already in flight runs until it ends.
    /// </summary>
    public static async Task<bool> WaitForPairing(Pairing p, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            var r = await Request(HttpMethod.Get, "/api/pair/wait",
                query: new() { ["c"] = p.Code }, timeoutMs: 40_000,
                headers: new() { ["x-pair-secret"] = p.Secret });
            var token = Util.Str(r.Json, "token"); var email = Util.Str(r.Json, "accountEmail");
            if (r.Ok && token is not null && email is not null) { Save(token, email); return true; }
            if (r.Status == 404 || r.Status == 410) return false;
            // Cancelling during this delay makes Task.Delay throw, which ends the wait with false.
            if (r.Status == 0) { try { await Task.Delay(3000, ct); } catch { return false; } }
        }
        return false;
    }

    /// <summary>
    /// Needs both a 2xx status and an ok field reading "true". Only then is the local sign-in
    /// cleared; any failure keeps it.
    /// </summary>
    public static async Task<DeleteResult> DeleteAccount(string password)
    {
        var token = Token;
        if (token is null) return new DeleteResult(false, "You're not signed in.");
        var r = await Request(HttpMethod.Delete, "/api/sync/account", token, new { confirm = true, password }, timeoutMs: 30_000);
        if (!r.Ok || Util.Str(r.Json, "ok") != "true")
            return new DeleteResult(false, Util.Str(r.Json, "error") ?? "Couldn't delete your account. Check your connection and try again.");
        SignOut();
        return new DeleteResult(true);
    }

    // MARK: Sync (account-gated; the token comes from Account.Token)

    /// <summary>The signed-in user's referral info, or null.</summary>
    public static async Task<ReferralInfo?> FetchReferral()
    {
        // Missing or non-numeric counters read as 0, and only code is required for a result.
        var token = Token; if (token is null) return null;
        var r = await Request(HttpMethod.Get, "/api/sync/referral", token);
        int I(string k) => int.TryParse(Util.Str(r.Json, k), out var n) ? n : 0;
        var code = Util.Str(r.Json, "code");
        if (!r.Ok || Util.Str(r.Json, "ok") != "true" || code is null) return null;
        return new ReferralInfo
        {
            Code = code, ShareUrl = Util.Str(r.Json, "shareUrl") ?? "",
            DaysPerFriend = I("daysPerFriend"), MaxPerWindow = I("maxPerWindow"), WindowDays = I("windowDays"),
            UsedInWindow = I("usedInWindow"), RemainingInWindow = I("remainingInWindow"),
            NextSlotAt = Util.Str(r.Json, "nextSlotAt"),
            FriendsPending = I("friendsPending"), DaysEarned = I("daysEarned"),
        };
    }

    public sealed record RemoteProfile(string Id, string Name, string? Avatar, bool IsKids, bool HasPin);
    public sealed record RemoteFavorite(string Kind, string Id, string? Title);
    public sealed record RemoteProgress(string Kind, string Id, string? Title, string? ParentId,
        long PositionSeconds, long? DurationSeconds, bool Completed, long UpdatedAtMs);

    /// <summary>
    /// Returns null when id or name is missing. isKids and hasPin are true only when their text is
    /// exactly "true".
    /// </summary>
    private static RemoteProfile? ParseProfile(JsonElement p)
    {
        var id = Util.Str(p, "id"); var name = Util.Str(p, "name");
        return id is not null && name is not null
            ? new RemoteProfile(id, name, Util.Nz(Util.Str(p, "avatar")), Util.Str(p, "isKids") == "true", Util.Str(p, "hasPin") == "true")
            : null;
    }
    // Every named array as a sequence (empty when it's not an array).
    private static IEnumerable<JsonElement> Items(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    /// <summary>
    /// Tells a missing array, which callers report as a failure with null, apart from an empty one,
    /// which gives an empty list.
    /// </summary>
    private static bool HasItems(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array;

    /// <summary>The account's household profiles, or null on a network/shape failure.</summary>
    public static async Task<List<RemoteProfile>?> FetchProfiles()
    {
        var token = Token; if (token is null) return null;
        var r = await Request(HttpMethod.Get, "/api/sync/profiles", token);
        if (!r.Ok || !HasItems(r.Json, "profiles")) return null;
        // Profiles without id or name are dropped, and the null-forgiving operator is sound
        // because of the filter.
        return Items(r.Json, "profiles").Select(ParseProfile).Where(p => p is not null).ToList()!;
    }

    public static async Task<RemoteProfile?> CreateProfile(string name, string? avatar, bool isKids, string? pin)
    {
        var token = Token; if (token is null) return null;
        var body = new Dictionary<string, object?> { ["name"] = name, ["isKids"] = isKids };
        if (Util.Nz(avatar) is { } av) body["avatar"] = av;
        if (Util.Nz(pin) is { } px) body["pin"] = px;
        var r = await Request(HttpMethod.Post, "/api/sync/profiles", token, body);
        // Null when the request fails or the reply lacks a valid profile.
        return r.Ok && r.Json.TryGetProperty("profile", out var p) ? ParseProfile(p) : null;
    }

    /// <summary>
    /// The reply is ignored, so the caller cannot tell success from failure; a signed-out call
    /// sends nothing.
    /// </summary>
    public static async Task DeleteProfile(string remoteId)
    {
        var token = Token; if (token is null) return;
        await Request(HttpMethod.Delete, "/api/sync/profiles", token, query: new() { ["id"] = remoteId });
    }

    /// <summary>
    /// Entries without contentKind or contentId are dropped; an empty title becomes null.
    /// </summary>
    public static async Task<List<RemoteFavorite>?> FetchFavorites(string remoteProfileId)
    {
        var token = Token; if (token is null) return null;
        var r = await Request(HttpMethod.Get, "/api/sync/favorites", token, query: new() { ["profileId"] = remoteProfileId });
        if (!r.Ok || !HasItems(r.Json, "favorites")) return null;
        return Items(r.Json, "favorites")
            .Where(f => Util.Str(f, "contentKind") is not null && Util.Str(f, "contentId") is not null)
            .Select(f => new RemoteFavorite(Util.Str(f, "contentKind")!, Util.Str(f, "contentId")!, Util.Nz(Util.Str(f, "contentTitle")))).ToList();
    }

    /// <summary>
    /// The reply is ignored, and the title is sent only when it is not empty.
    /// </summary>
    public static async Task UpsertFavorite(string remoteProfileId, string kind, string id, string? title)
    {
        var token = Token; if (token is null) return;
        var body = new Dictionary<string, object?> { ["profileId"] = remoteProfileId, ["contentKind"] = kind, ["contentId"] = id };
        if (Util.Nz(title) is { } t) body["contentTitle"] = t;
        await Request(HttpMethod.Post, "/api/sync/favorites", token, body);
    }

    public static async Task DeleteFavorite(string remoteProfileId, string kind, string id)
    {
        var token = Token; if (token is null) return;
        await Request(HttpMethod.Delete, "/api/sync/favorites", token,
            query: new() { ["profileId"] = remoteProfileId, ["contentKind"] = kind, ["contentId"] = id });
    }

    /// <summary>
    /// Drops any entry missing kind, id, position or updatedAt, or whose numbers or date fail to
    /// parse. Position is truncated, so 125.9 becomes 125 seconds, and a duration of 0 or less
    /// becomes null.
    /// </summary>
    public static async Task<List<RemoteProgress>?> FetchProgress(string remoteProfileId)
    {
        var token = Token; if (token is null) return null;
        var r = await Request(HttpMethod.Get, "/api/sync/watch-progress", token, query: new() { ["profileId"] = remoteProfileId });
        if (!r.Ok || !HasItems(r.Json, "entries")) return null;
        var list = new List<RemoteProgress>();
        foreach (var e in Items(r.Json, "entries"))
        {
            var kind = Util.Str(e, "contentKind"); var id = Util.Str(e, "contentId");
            var pos = Util.Str(e, "positionSeconds"); var at = Util.Str(e, "updatedAt");
            if (kind is null || id is null || pos is null || at is null) continue;
            if (!double.TryParse(pos, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var position)) continue;
            if (!DateTimeOffset.TryParse(at, out var when)) continue;
            long? duration = null;
            if (double.TryParse(Util.Str(e, "durationSeconds"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0) duration = (long)d;
            // updatedAt is turned into Unix milliseconds for comparison with local timestamps.
            list.Add(new RemoteProgress(kind, id, Util.Nz(Util.Str(e, "contentTitle")), Util.Nz(Util.Str(e, "contentParentId")),
                (long)position, duration, Util.Str(e, "completed") == "true", when.ToUnixTimeMilliseconds()));
        }
        return list;
    }

    public static async Task UpsertProgress(string remoteProfileId, string kind, string id, string? title,
        string? parentId, long positionSeconds, long? durationSeconds, bool completed)
    {
        var token = Token; if (token is null) return;
        var body = new Dictionary<string, object?> { ["profileId"] = remoteProfileId, ["contentKind"] = kind,
            ["contentId"] = id, ["positionSeconds"] = positionSeconds, ["completed"] = completed };
        if (Util.Nz(title) is { } t) body["contentTitle"] = t;
        if (Util.Nz(parentId) is { } pid) body["contentParentId"] = pid;
        // Duration is sent only when it is positive, matching how FetchProgress reads it back.
        if (durationSeconds is { } du && du > 0) body["durationSeconds"] = durationSeconds;
        await Request(HttpMethod.Post, "/api/sync/watch-progress", token, body);
    }

    /// <summary>Lets the server know this signed-in device is still around, by reusing
    /// the existing profiles GET as a lightweight heartbeat.</summary>
    public static async Task Touch()
    {
        // The profiles reply is ignored; the request is sent only for its side effect on the
        // server, and an expired token still triggers the sign-out in Request.
        var token = Token; if (token is null) return;
        await Request(HttpMethod.Get, "/api/sync/profiles", token);
    }
}
