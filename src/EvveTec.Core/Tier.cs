using System.Text;
using System.Text.Json;

namespace EvveTec.Core;

public sealed class TierAd
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Body { get; set; }
    public string? ImageUrl { get; set; }
    public string? LinkUrl { get; set; }
    public string Placement { get; set; } = "banner"; // "banner" | "interstitial"
    public int Weight { get; set; } = 1;
}

public sealed class TierConfig
{
    /// <summary>Per-feature lock flags, keyed by feature name. Missing = locked.</summary>
    public Dictionary<string, bool> Locks { get; set; } = new();
    public bool BannersEnabled { get; set; } = true;
    public bool InterstitialsEnabled { get; set; } = true;
    public int InterstitialEveryMin { get; set; } = 10;
    public int InterstitialSkipSec { get; set; } = 5;
    public List<TierAd> Ads { get; set; } = new();

    public static TierConfig Default() => new()
    {
        Locks = Enum.GetValues<Feature>().ToDictionary(f => Tier.KeyOf(f), _ => true)
    };
}

/// <summary>
/// The free tier's restrictions. A separate product tier from the paid license:
/// when the user holds a valid paid license the whole tier system is bypassed
/// entirely and nothing here applies. When free, every feature is locked by
/// default and the server's published config decides what's actually enforced.
/// </summary>
public static class Tier
{
    public static string KeyOf(Feature f)
    {
        var s = f.ToString();
        // Lower-cases only the first letter to match the server's camelCase keys, e.g. Downloads
        // becomes "downloads".
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    public static TierConfig Config { get; private set; } = Store.Load("tier-config.json", TierConfig.Default());
    private const string CacheFile = "tier-config.json";

    public static event Action? Changed;
    public static event Action? UpgradeRequested;

    public static bool IsFree => !License.Allowed(License.Current);

    /// <summary>
    /// A paid license never locks anything. On the free tier a feature with no entry in Locks
    /// counts as locked.
    /// </summary>
    public static bool IsLocked(Feature f) => IsFree && (!Config.Locks.TryGetValue(KeyOf(f), out var locked) || locked);

    /// <summary>Fires a UI prompt to upgrade. Any view can call this to trigger it.</summary>
    public static void RequestUpgrade() => UpgradeRequested?.Invoke();

    /// <summary>
    /// Whether downloads are locked on the free tier; asks for an upgrade when they are.
    /// </summary>
    public static bool DownloadBlocked()
    {
        if (!IsLocked(Feature.Downloads)) return false;
        RequestUpgrade();
        return true;
    }

    /// <summary>True when the feature may be used; otherwise asks for an upgrade.</summary>
    public static bool Guard(Feature f)
    {
        if (!IsLocked(f)) return true;
        RequestUpgrade();
        return false;
    }

    /// <summary>
    /// Pull the tier config from the server. The server decides which features
    /// are locked and which ads show; the result is cached locally so it
    /// survives offline. Failures keep the current config.
    /// </summary>
    public static async Task Refresh()
    {
        var baseUrl = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? "https://license.example").TrimEnd('/');
        try
        {
            // The six-second limit covers both the request and the body read.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var resp = await Xtream.Http.GetAsync(baseUrl + "/api/tier-config", cts.Token);
            if (!resp.IsSuccessStatusCode) return;
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;

            // Starting from Default means any feature the server leaves out stays locked.
            var cfg = TierConfig.Default();
            if (r.TryGetProperty("locks", out var locks) && locks.ValueKind == JsonValueKind.Object)
                foreach (var prop in locks.EnumerateObject())
                    if (prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        cfg.Locks[prop.Name] = prop.Value.GetBoolean();
            if (r.TryGetProperty("bannersEnabled", out var be) && be.ValueKind is JsonValueKind.True or JsonValueKind.False)
                cfg.BannersEnabled = be.GetBoolean();
            if (r.TryGetProperty("interstitialsEnabled", out var ie) && ie.ValueKind is JsonValueKind.True or JsonValueKind.False)
                cfg.InterstitialsEnabled = ie.GetBoolean();
            // Zero or negative values are ignored, so the ten-minute default is kept.
            if (int.TryParse(Util.Str(r, "interstitialEveryMin"), out var every) && every > 0)
                cfg.InterstitialEveryMin = every;
            if (int.TryParse(Util.Str(r, "interstitialSkipSec"), out var skip))
                cfg.InterstitialSkipSec = skip;
            if (r.TryGetProperty("ads", out var ads) && ads.ValueKind == JsonValueKind.Array)
                foreach (var a in ads.EnumerateArray())
                {
                    var id = Util.Str(a, "id"); var title = Util.Str(a, "title");
                    // Ads without an id or title are dropped, and the rest of the array is still
                    // read.
                    if (id == null || title == null) continue;
                    cfg.Ads.Add(new TierAd
                    {
                        Id = id, Title = title,
                        Body = Util.Nz(Util.Str(a, "body")),
                        ImageUrl = Util.Nz(Util.Str(a, "imageUrl")),
                        LinkUrl = Util.Nz(Util.Str(a, "linkUrl")),
                        Placement = Util.Str(a, "placement") ?? "banner",
                        Weight = int.TryParse(Util.Str(a, "weight"), out var w) ? w : 1
                    });
                }

            // Config is replaced only after the whole response has parsed. An exception earlier
            // leaves the previous config, and nothing is cached or announced.
            Config = cfg;
            Store.Save(CacheFile, cfg);
            Changed?.Invoke();
        }
        catch { }
    }

    private static readonly Random Rng = new();

    /// <summary>Weighted random pick among ads of the wanted placement.</summary>
    public static TierAd? PickAd(string placement, string? excludeId = null)
    {
        var candidates = Config.Ads.Where(a => a.Placement == placement).ToList();
        // The excluded ad is removed only when another ad remains, so a lone ad can repeat instead
        // of leaving an empty slot.
        if (candidates.Count > 1 && excludeId != null) candidates = candidates.Where(a => a.Id != excludeId).ToList();
        // Weights below 1 count as 1, so total is zero only when there are no candidates. With
        // weights 3 and 1 the total is 4: a roll of 2.5 picks the first ad, and a roll of 3.5
        // picks the second.
        var total = candidates.Sum(a => Math.Max(1, a.Weight));
        if (total == 0) return null;
        var roll = Rng.NextDouble() * total;
        foreach (var a in candidates)
        {
            roll -= Math.Max(1, a.Weight);
            if (roll <= 0) return a;
        }
        // This is reached only if floating-point rounding leaves roll just above zero after the
        // last subtraction.
        return candidates[^1];
    }

    private static DateTime lastInterstitial = DateTime.MinValue;

    /// <summary>The small, non-blocking banner ad, or null when not applicable.</summary>
    public static TierAd? BannerAd(string? excludeId = null) =>
        IsFree && Config.BannersEnabled ? PickAd("banner", excludeId) : null;

    /// <summary>
    /// A full-screen interstitial, or null when not applicable or still within
    /// the cooldown since the last one.
    /// </summary>
    public static TierAd? TakeInterstitial()
    {
        if (!IsFree || !Config.InterstitialsEnabled) return null;
        // Because lastInterstitial starts at MinValue, the first call is never held back by the
        // cooldown.
        if (DateTime.UtcNow - lastInterstitial < TimeSpan.FromMinutes(Config.InterstitialEveryMin)) return null;
        var ad = PickAd("interstitial");
        // The cooldown restarts only when an ad was actually returned.
        if (ad != null) lastInterstitial = DateTime.UtcNow;
        return ad;
    }

    /// <summary>Fire-and-forget impression/click ping. Never throws.</summary>
    public static void TrackAd(string id, string type)
    {
        // The URL is read on the calling thread before the background task starts.
        var baseUrl = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? "https://license.example").TrimEnd('/');
        _ = Task.Run(async () =>
        {
            try
            {
                using var body = new StringContent(JsonSerializer.Serialize(new { id, type }), Encoding.UTF8, "application/json");
                await Xtream.Http.PostAsync(baseUrl + "/api/ads/event", body);
            }
            catch { }
        });
    }
}
