/*
 * Rewrites movie and series stream URLs so the server is asked for a chosen height and, for
 * downloads, a speed cap. VodPath gates every rewrite: the URL must contain /movie/ or /series/
 * followed by three more path segments. Download rewrites also need download=1 in the query.
 * AddParams appends only parameters not already present, so applying a rewrite twice leaves the
 * URL unchanged.
 */
using System.Text.RegularExpressions;

namespace EvveTec.Core;

/// <summary>
/// Download/stream quality and speed limiting — applied server-side where the
/// provider supports it. Only movie/series URLs qualify.
/// </summary>
public static class Quality
{
    public static readonly (VideoQuality v, string l)[] Options =
    {
        (VideoQuality.Auto, "AUTO"), (VideoQuality.P360, "360P"), (VideoQuality.P480, "480P"),
        (VideoQuality.P720, "720P"), (VideoQuality.P1080, "1080P"), (VideoQuality.Best, "BEST"),
    };

    public static readonly (int k, string l)[] SpeedLimits =
    {
        (0, "NO LIMIT"), (512, "0.5 MB/S"), (1024, "1 MB/S"), (2048, "2 MB/S"), (5120, "5 MB/S"), (10240, "10 MB/S"),
    };

    public static string Label(VideoQuality q) => Options.First(o => o.v == q).l;

    /// <summary>
    /// An unlisted value gets the default tuple, whose label is null, so 3000, for example, becomes
    /// "3000 KB/S".
    /// </summary>
    public static string SpeedLabel(int kbps) => SpeedLimits.FirstOrDefault(o => o.k == kbps).l ?? $"{kbps} KB/S";

    /// <summary>
    /// Auto maps to empty, and the callers below never send a quality parameter for Auto.
    /// </summary>
    private static string Param(VideoQuality q) => q switch
    {
        VideoQuality.P360 => "360",
        VideoQuality.P480 => "480",
        VideoQuality.P720 => "720",
        VideoQuality.P1080 => "1080",
        VideoQuality.Best => "best",
        _ => "",
    };

    /// Appends query params the URL doesn't already carry.
    private static string AddParams(string url, Dictionary<string, string> p)
    {
        // A key counts as present only when preceded by ? or &. For example,
        // "/movie/u/p/5.mp4?download=1" with quality 720 becomes
        // "/movie/u/p/5.mp4?download=1&quality=720".
        var missing = p.Where(kv => !Regex.IsMatch(url, "[?&]" + kv.Key + "=")).ToList();
        if (missing.Count == 0) return url;
        var join = missing.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value));
        return url + (url.Contains('?') ? "&" : "?") + String.Join("&", join.ToArray());
    }

    private static readonly Regex VodPath = new(@"/(movie|series)/[^/?#]+/[^/?#]+/[^/?#]+");

    /// Playback: ask the server for the chosen height instead of the default.
    public static string WithPlaybackQuality(string url, VideoQuality q)
    {
        if (String.IsNullOrEmpty(url) || q == VideoQuality.Auto || !VodPath.IsMatch(url)) return url;
        return AddParams(url, new Dictionary<string, string> { ["quality"] = Param(q) });
    }

    /// Download: quality + server-side speed throttle.
    public static string WithDownloadParams(string url, VideoQuality q, int limitKBps)
    {
        if (String.IsNullOrEmpty(url) || !VodPath.IsMatch(url) || !Regex.IsMatch(url, "[?&]download=1"))
            return url;
        var p = new Dictionary<string, string>();
        if (q != VideoQuality.Auto) p["quality"] = Param(q);
        if (limitKBps > 0) p["limit"] = limitKBps.ToString();
        return AddParams(url, p);
    }

    /// The Xtream downloadinfo URL for a pick, or null if unsupported.
    public static string? DownloadInfoUrl(string url, VideoQuality q)
    {
        if (!VodPath.IsMatch(url) || !Regex.IsMatch(url, "[?&]download=1")) return null;
        // Drops the query and inserts /downloadinfo before the kind, so
        // "/movie/u/p/5.mkv?download=1" becomes "/downloadinfo/movie/u/p/5.mkv".
        var path = Regex.Replace(url.Split('?')[0], @"/(movie|series)/", "/downloadinfo/$1/");
        return q == VideoQuality.Auto ? path : path + "?quality=" + Uri.EscapeDataString(Param(q));
    }
}
