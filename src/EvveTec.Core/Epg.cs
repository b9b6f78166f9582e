/*
 * Fetches one live stream's short guide through the Xtream player API and turns each listing into
 * an EpgEvent with millisecond times and readable text. The events are sorted by start, and the
 * one whose half-open interval holds the current time becomes Now. FmtTime formats such
 * millisecond times as local hours and minutes.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace EvveTec.Core;

/// <summary>A channel's guide from the provider's EPG (player_api.php get_short_epg).</summary>
public static class Epg
{
    /// <summary>Now, next and the short guide of one live stream.</summary>
    public static async Task<NowNext> FetchNowNext(XtreamCreds c, string streamId, int limit = 6)
    {
        var j = await Xtream.Get(Xtream.Api(c, "get_short_epg", new() { ["stream_id"] = streamId, ["limit"] = limit.ToString(CultureInfo.InvariantCulture) }), 15000);
        var all = new List<EpgEvent>();
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("epg_listings", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var e in list.EnumerateArray())
            {
                // A listing is skipped unless both timestamps parse as whole numbers. Util.Str
                // returns JSON numbers as their raw text, so quoted and unquoted timestamps both
                // work.
                if (!long.TryParse(Util.Str(e, "start_timestamp"), out var start) || !long.TryParse(Util.Str(e, "stop_timestamp"), out var stop)) continue;
                all.Add(new EpgEvent
                {
                    Title = Text(Util.Str(e, "title")) ?? "", Description = Text(Util.Str(e, "description")),
                    Start = start * 1000, End = stop * 1000,
                });
            }
        all = all.OrderBy(e => e.Start).ToList();
        var now = Util.NowMs();
        // The interval is half-open: a programme ending at exactly now no longer counts. When
        // listings overlap, the earliest start wins.
        var cur = all.FirstOrDefault(e => e.Start <= now && now < e.End);
        return new NowNext { Now = cur, All = all };
    }

    /// <summary>Xtream sends titles base64-encoded; plain text passes through.</summary>
    static string? Text(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return s; }
    }

    /// <summary>A guide time in local time, "21:30".</summary>
    public static string FmtTime(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
}
