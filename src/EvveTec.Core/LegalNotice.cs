/*
 * Fetches the current legal notice from the licence server as JSON and turns it into a
 * LegalNoticeInfo, returning null on a timeout, network error, non-success status, unparsable body
 * or missing id or title. It also reports whether stored playlists or settings show the app has
 * been set up before.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvveTec.Core;

/// One legal notice fetched from the licence server.
public sealed record LegalNoticeInfo(string Id, string Title, IReadOnlyList<string> Points, string Footer);

public static class LegalNotice
{
    public const string CurrentId = "2026-10-12";

    public static async Task<LegalNoticeInfo?> Fetch()
    {
        try
        {
            // Uses the configured server when it is not blank, else the default; trimming the
            // trailing slash keeps the joined path from doubling it.
            var baseUrl = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? License.DefaultServerUrl).TrimEnd('/');
            // One six-second budget covers both the request and reading the body.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var res = await Xtream.Http.GetAsync($"{baseUrl}/api/legal-notice", cts.Token);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cts.Token));
            var j = doc.RootElement;
            var id = Util.Str(j, "id");
            var title = Util.Str(j, "title");
            if (id == null || title == null) return null;

            var points = new List<string>();
            // Non-string and empty entries are dropped, so a missing or malformed array yields an
            // empty list rather than a failure.
            if (j.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array)
                foreach (var p in pts.EnumerateArray())
                    if (p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } s)
                        points.Add(s);

            // A missing footer becomes "", so callers never see null there.
            return new LegalNoticeInfo(id, title, points, Util.Str(j, "footer") ?? "");
        }
        catch
        {
            return null;
        }
    }

    /// True when this isn't a first run — an existing library, a saved key, or a
    /// previous pick means the operator has already been informed earlier.
    public static bool IsExistingInstall()
        => AppState.Playlists.Count > 0
           || !string.IsNullOrEmpty(AppState.Settings.LicenseKey)
           || AppState.Settings.FreeTierChosen;
}
