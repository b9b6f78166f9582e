/*
 * Manages a numeric licence key against a remote licence server. Activation, trial start, account
 * claim, validation and ping all go through Post, which turns every reply or failure into a
 * LicenseResult instead of throwing. Successful results go through Apply, which stamps the time,
 * saves the data to license.json, copies the key and any pushed API keys into settings and raises
 * Changed. Failed validate and ping results then go through Deny, which can mark the stored
 * licence disabled or expired. IsValid and Allowed decide whether the stored licence may be used.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvveTec.Core;

public sealed class LicenseData
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public string? ExpiresAt { get; set; }
    public string? PaymentSource { get; set; }
    public long LastValidatedAt { get; set; }
    /// API keys the server pushes down with the licence.
    public string? OmdbApiKey { get; set; }
    public string? TmdbApiKey { get; set; }
}

public sealed record LicenseResult(bool Ok, LicenseData? Data = null, string? Error = null,
                                   int Status = 0, string? Code = null, bool Switched = false);

public static class License
{
    public const string DefaultServerUrl = "https://licence-server.example";
    /// <summary>
    /// Four groups of four digits joined by hyphens; IsValidKeyFormat trims first, so surrounding
    /// whitespace still passes.
    /// </summary>
    static readonly Regex KeyRe = new(@"^[0-9]{4}-[0-9]{4}-[0-9]{4}-[0-9]{4}$");
    static readonly TimeSpan Grace = TimeSpan.FromHours(24);
    const string DataFile = "license.json";
    const string DeviceFile = "device-id.json";

    /// <summary>
    /// Read once when the class is first used, with null as the fallback when nothing is stored.
    /// </summary>
    public static LicenseData? Current { get; private set; } = Store.Load<LicenseData?>(DataFile, null);
    public static event Action? Changed;

    public static bool IsValidKeyFormat(string key) => KeyRe.IsMatch(key.Trim());
    static string ServerUrl() => (Util.Nz(AppState.Settings.LicenseServerUrl) ?? DefaultServerUrl).TrimEnd('/');

    public static string DeviceId
    {
        get
        {
            var d = Store.Load<string?>(DeviceFile, null);
            if (!string.IsNullOrEmpty(d)) return d!;
            // Built from "windows-", the first eight hex digits of a new GUID and the current
            // milliseconds in hex, then saved so later reads return the same id.
            d = $"windows-{Guid.NewGuid().ToString("N")[..8]}-{Util.NowMs():x}";
            Store.Save(DeviceFile, d);
            return d;
        }
    }

    /// <summary>
    /// Network errors and the 15-second timeout come back with status 0 and a connection message;
    /// any other exception becomes an "Activation failed" result.
    /// </summary>
    static async Task<LicenseResult> Post(string path, object body)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerUrl() + path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"),
            };
            // Device token proves this device is signed in to an account (sent only
            // while one is — never in the Xtream URL).
            if (Account.Token is { } tok) req.Headers.TryAddWithoutValidation("x-device-token", tok);
            using var res = await Xtream.Http.SendAsync(req, cts.Token);
            var text = await res.Content.ReadAsStringAsync(cts.Token);
            // Captured before parsing so a non-JSON body can still be reported with its HTTP code.
            var status = (int)res.StatusCode;

            // The licence server can send a body that isn't JSON (an error page from a
            // proxy, a cold start, a deploy). Parse safely and say what actually happened.
            JsonElement j;
            // Clone keeps the element usable apart from the JsonDocument it was parsed from.
            try { j = JsonDocument.Parse(text).RootElement.Clone(); }
            catch
            {
                return res.IsSuccessStatusCode
                    ? new LicenseResult(false, null, "The licence server sent an unexpected reply.", status)
                    : new LicenseResult(false, null, FriendlyHttp(status), status);
            }

            // Prefers the server's own non-empty error text; the code falls back to the "status"
            // field when "code" is absent, which Deny then reads.
            if (!res.IsSuccessStatusCode)
                return new LicenseResult(false, null, Util.Nz(Util.Str(j, "error")) ?? FriendlyHttp(status), status,
                    Util.Str(j, "code") ?? Util.Str(j, "status"));

            var data = new LicenseData
            {
                Key = Util.Str(j, "key") ?? "",
                Type = Util.Str(j, "type") ?? "",
                Status = Util.Str(j, "status") ?? "",
                ExpiresAt = Util.Str(j, "expiresAt"),
                PaymentSource = Util.Nz(Util.Str(j, "paymentSource")),
                LastValidatedAt = Util.NowMs(),
                OmdbApiKey = Util.Nz(Util.Str(j, "omdbApiKey"))?.Trim(),
                TmdbApiKey = Util.Nz(Util.Str(j, "tmdbApiKey"))?.Trim(),
            };
            // Switched is set only when the "switched" field reads as the string "true".
            return new LicenseResult(true, data, null, status, null, Util.Str(j, "switched") == "true");
        }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException)
        {
            return new LicenseResult(false, null, "Couldn't reach the licence server. Check your internet connection and try again.");
        }
        catch (Exception e)
        {
            return new LicenseResult(false, null, "Activation failed: " + e.Message);
        }
    }

    /// A friendly summary of an HTTP failure — used when the body isn't usable JSON.
    static string FriendlyHttp(int code) => code switch
    {
        400 => "That key isn't valid. Check it and try again.",
        403 or 401 => "This key is disabled or has expired.",
        404 => "That key isn't recognised. Check it and try again.",
        409 => "This key is already in use on another device.",
        429 => "Too many attempts. Please wait a minute and try again.",
        >= 500 => $"The licence server had a problem (HTTP {code}). Please try again shortly.",
        _ => $"The licence server returned an unexpected response (HTTP {code}).",
    };

    /// <summary>
    /// Does nothing for failed results, so a failed call leaves Current and settings as they were.
    /// </summary>
    static void Apply(LicenseResult r)
    {
        if (!r.Ok || r.Data == null) return;
        r.Data.LastValidatedAt = Util.NowMs();
        Current = r.Data;
        Store.Save(DataFile, Current);
        AppState.UpdateSettings(s =>
        {
            s.LicenseKey = r.Data.Key;
            // Keep the fleet-managed API keys fresh whenever the server sends them.
            if (r.Data.TmdbApiKey != null) s.TmdbApiKeyDefault = r.Data.TmdbApiKey;
            if (r.Data.OmdbApiKey != null) s.OmdbApiKeyDefault = r.Data.OmdbApiKey;
        });
        Changed?.Invoke();
    }

    /// <summary>
    /// The format is checked before any network call, so a malformed key never reaches the server.
    /// </summary>
    public static async Task<LicenseResult> Activate(string key)
    {
        key = (key ?? "").Trim();
        if (!IsValidKeyFormat(key))
            return new LicenseResult(false, null, "That doesn't look like a licence key. It's 16 digits in the form 0000-0000-0000-0000.");
        try
        {
            var r = await Post("/api/activate", new { key = key.ToUpperInvariant(), deviceId = DeviceId });
            Apply(r);
            return r;
        }
        catch (Exception e)
        {
            Store.Log("activate threw: " + e);
            return new LicenseResult(false, null, "Activation failed: " + e.Message);
        }
    }

    /// <summary>
    /// Reads the key from settings rather than from Current.
    /// </summary>
    public static async Task<LicenseResult> Validate()
    {
        if (AppState.Settings.LicenseKey is not { } key || !IsValidKeyFormat(key))
            return new LicenseResult(false, null, "No licence key");
        var r = await Post("/api/validate", new { key = key.ToUpperInvariant(), deviceId = DeviceId });
        Apply(r);
        Deny(r);
        return r;
    }

    /// <summary>
    /// Only codes meaning disabled or expired change the status; network and other failures leave
    /// it active, so Allowed can still grant its grace period. Example: code "key_expired" sets
    /// Status to "expired", after which both IsValid and Allowed return false.
    /// </summary>
    static void Deny(LicenseResult r)
    {
        if (r.Ok || Current == null) return;
        var status = r.Code switch { "key_disabled" or "disabled" => "disabled", "key_expired" or "expired" => "expired", _ => null };
        // Skips saving and the Changed event when the status already matches.
        if (status == null || Current.Status == status) return;
        Current.Status = status;
        Store.Save(DataFile, Current);
        Changed?.Invoke();
    }

    public static async Task<LicenseResult> Ping()
    {
        if (AppState.Settings.LicenseKey is not { } key || !IsValidKeyFormat(key))
            return new LicenseResult(false, null, "No licence key");
        var r = await Post("/api/ping", new { key = key.ToUpperInvariant(), deviceId = DeviceId });
        Apply(r);
        Deny(r);
        return r;
    }

    /// Start the device trial, then activate the key the server returns for it.
    ///
    /// The key is written only once it is server-backed — a failure leaves nothing
    /// half-started to strand the user on a key with no licence behind it.
    public static async Task<LicenseResult> StartTrial()
    {
        var r = await Post("/api/trial/device", new { deviceId = DeviceId, platform = "windows" });
        // A success that carries no well-formed key is still reported as a failure, with nothing
        // saved.
        if (!r.Ok || r.Data == null || !IsValidKeyFormat(r.Data.Key))
            return r.Ok
                ? new LicenseResult(false, null, "Couldn't start the free trial.")
                : r with { Error = r.Error ?? "Couldn't start the free trial." };
        // Going through Activate lets Apply save the trial key.
        return await Activate(r.Data.Key);
    }

    public static async Task<LicenseResult> Claim(string? key)
    {
        if (key != null && !IsValidKeyFormat(key)) return new LicenseResult(false, null, "Invalid key format");
        // With no key, only the device id is sent, asking the server for whatever licence the
        // account has.
        var body = key == null ? (object)new { deviceId = DeviceId } : new { key = key.ToUpperInvariant(), deviceId = DeviceId };
        var r = await Post("/api/license/claim", body);
        Apply(r);
        return r;
    }

    public static bool IsTrialEnded(LicenseData? d) => d?.Type == "trial" && !IsValid(d);

    /// <summary>
    /// Clears the in-memory licence, the saved file and the key in settings, then raises Changed.
    /// </summary>
    public static void Deactivate()
    {
        Current = null;
        Store.Save<LicenseData?>(DataFile, null);
        AppState.UpdateSettings(s => s.LicenseKey = null);
        Changed?.Invoke();
    }

    public static bool IsValid(LicenseData? d)
    {
        if (d == null || d.Status != "active") return false;
        // A missing or unparsable ExpiresAt counts as not expired.
        return !(d.ExpiresAt is { } x && DateTime.TryParse(x, out var exp) && exp.ToUniversalTime() <= DateTime.UtcNow);
    }

    public static bool Allowed(LicenseData? d)
    {
        if (d == null) return false;
        if (IsValid(d)) return true;
        // An active licence whose expiry has passed stays allowed for 24 hours after the last
        // successful check; for example, validated two hours ago and expired one hour ago still
        // returns true.
        return d.Status == "active" && DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(d.LastValidatedAt) < Grace;
    }
}
