/*
 * Connects the app to a playlist source and turns failures into plain-language explanations.
 * Connect takes one of three paths (pasted M3U text, an M3U URL, or Xtream credentials) and walks
 * the check list from ChecksFor, reporting each state change through the optional callback. Any
 * failure is wrapped in a ConnectError whose text comes from Describe or a fixed message.
 * FetchM3UText supplies the text that ParseM3U turns into channels, and its "HTTP nnn" exceptions
 * are worded to match Describe's status-code pattern. Stats gathers account details for the
 * playlist manager and keeps fetch errors from escaping.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvveTec.Core;

/// <summary>
/// Turns a raw provider error into a short, friendly explanation — so a dead or
/// blocked server reads as "provider problem" instead of a raw socket error.
/// </summary>
public static class Providers
{
    /// <summary>
    /// Rules are tried in order and the first match wins: a message already mentioning a blocked
    /// provider passes through unchanged, then cancellations and timeouts, then an "HTTP nnn"
    /// status, then network failures, and finally a generic fallback. For example, "HTTP 503"
    /// yields the server-error text and "HTTP 404" the unexpected-response text. A message
    /// containing both "HTTP 401" and "timed out" gets the timeout text, because that rule runs
    /// first.
    /// </summary>
    public static string Describe(Exception e)
    {
        var msg = e.Message ?? "";
        if (Regex.IsMatch(msg, "provider blocked", RegexOptions.IgnoreCase)) return msg;
        if (e is OperationCanceledException || e is TimeoutException ||
            Regex.IsMatch(msg, @"abort|timed? ?out|canceled", RegexOptions.IgnoreCase))
            return "Your provider didn't respond in time. Their server may be down or overloaded — try again in a moment.";
        var m = Regex.Match(msg, @"HTTP (\d{3})");
        if (m.Success)
        {
            // The pattern captures exactly three digits, so the parse cannot fail.
            var code = int.Parse(m.Groups[1].Value);
            if (code == 401 || code == 403)
                return "Your provider rejected these credentials. They may have expired or been suspended — contact your provider to confirm your subscription is active.";
            if (code >= 500) return $"Your provider's server returned an error (HTTP {code}). This is on their end, not the app — try again later or contact your provider.";
            return $"Your provider returned an unexpected response (HTTP {code}). Double-check your host/credentials, or contact your provider.";
        }
        if (e is HttpRequestException || Regex.IsMatch(msg, "network|connect|resolve|no such host", RegexOptions.IgnoreCase))
            return "Couldn't reach your provider's server. Check that it's online — this usually means the provider is down, not the app.";
        return "Couldn't reach your provider right now. This is usually on their end — try again shortly or contact your provider.";
    }

    /// Parses an M3U playlist into channels.
    public static List<Channel> ParseM3U(string text)
    {
        var channels = new List<Channel>();
        // The last group-title seen sticks, so every later entry without its own group-title
        // inherits it until another one appears.
        string curGroup = "";
        Channel? pending = null;
        foreach (var rawLine in text.Split('\n'))
        {
            var l = rawLine.Trim();
            if (l.Length == 0 || l.StartsWith("#EXTM3U")) continue;
            if (l.StartsWith("#EXTINF"))
            {
                // Everything after the first colon is the attribute block, and the display name is
                // whatever follows the first comma. For example, `#EXTINF:-1 tvg-id="a",News`
                // gives meta `-1 tvg-id="a"` and name "News". A second #EXTINF before any URL
                // replaces the pending entry, so the earlier one is dropped.
                var attrs = l[(l.IndexOf(':') + 1)..];
                int comma = attrs.IndexOf(',');
                string name = comma >= 0 ? attrs[(comma + 1)..].Trim() : "";
                string meta = comma >= 0 ? attrs[..comma] : attrs;
                var g = Attr(meta, "group-title");
                if (g.Length > 0) curGroup = g;
                pending = new Channel
                {
                    Name = name.Length > 0 ? name : "Untitled",
                    Logo = Util.Nz(Attr(meta, "tvg-logo")),
                    EpgChannelId = Util.Nz(Attr(meta, "tvg-id")),
                    GroupTitle = Util.Nz(curGroup),
                };
            }
            else if (!l.StartsWith('#') && pending != null)
            {
                // The first non-comment line after an #EXTINF is the stream URL and doubles as the
                // channel Id. Clearing pending means extra URL lines, and URLs with no preceding
                // #EXTINF, are skipped.
                pending.Id = l;
                pending.DirectUrl = l;
                channels.Add(pending);
                pending = null;
            }
        }
        return channels;
    }

    /// Parses `key="value"` pairs out of an #EXTINF attribute block.
    private static string Attr(string attrs, string key)
    {
        // The key goes into the pattern as-is and matching ignores case; a missing attribute
        // yields an empty string.
        var m = Regex.Match(attrs, key + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>
    /// Local playlists return their stored text without any network call. Any other type, or a URL
    /// playlist with no URL, returns an empty string.
    /// </summary>
    public static async Task<string> FetchM3UText(Playlist p, int timeoutMs = 20000)
    {
        if (p.Type == PlaylistType.M3uLocal) return p.M3u ?? "";
        if (p.Type != PlaylistType.M3uUrl || string.IsNullOrEmpty(p.Url)) return "";
        // One token bounds both the request and the body read, so the timeout covers the whole
        // download.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var res = await Xtream.Http.GetAsync(p.Url!, cts.Token);
        // This "HTTP nnn" wording is what Describe's status-code pattern extracts.
        if (!res.IsSuccessStatusCode) throw new Exception($"HTTP {(int)res.StatusCode}");
        return await res.Content.ReadAsStringAsync(cts.Token);
    }

    /// Human-readable sequence of checks shown while connecting.
    public static List<Check> ChecksFor(ConnectMethod m) => m switch
    {
        ConnectMethod.M3u => new() { new("Reaching server", CheckState.Pending), new("Loading channels", CheckState.Pending) },
        ConnectMethod.Paste => new() { new("Reading playlist", CheckState.Pending) },
        _ => new() { new("Reaching server", CheckState.Pending), new("Authenticating", CheckState.Pending), new("Loading channels and VOD…", CheckState.Pending) },
    };

    /// <summary>
    /// A string the Uri constructor rejects, such as one without a scheme, falls back to the
    /// generic label.
    /// </summary>
    private static string HostLabel(string host)
    {
        try { return new Uri(host).Host; }
        catch { return "Provider"; }
    }

    /// Connects using the given method, reporting progress after each check.
    public static async Task<Playlist> Connect(ConnectMethod method, ConnectInput input,
        Action<List<Check>>? onProgress = null)
    {
        var checks = ChecksFor(method);
        // Each update swaps in a record copy with the new state and hands listeners a fresh list,
        // so a snapshot a callback kept earlier never changes under it.
        void Set(int i, CheckState s) { checks[i] = checks[i] with { State = s }; onProgress?.Invoke(checks.ToList()); }

        if (method == ConnectMethod.Paste)
        {
            var paste = (input.Paste ?? "").Trim();
            Set(0, CheckState.Running);
            // The marker may appear anywhere in the trimmed text, not only at its start.
            if (!paste.Contains("#EXTM3U"))
            {
                Set(0, CheckState.Failed);
                throw new ConnectError("That doesn't look like an M3U playlist — it has to start with #EXTM3U.");
            }
            Set(0, CheckState.Done);
            return AppState.AddPlaylist(new Playlist
            {
                Type = PlaylistType.M3uLocal,
                M3u = paste,
                Name = Util.Nz(input.Name)?.Trim() ?? "Pasted playlist",
            });
        }

        // Only the fetch result is checked here. The downloaded text is not kept, the playlist
        // stores just the URL, and the second check goes straight from Pending to Done or Failed.
        if (method == ConnectMethod.M3u)
        {
            var url = (input.Url ?? "").Trim();
            Set(0, CheckState.Running);
            string text;
            try { text = await FetchM3UText(new Playlist { Type = PlaylistType.M3uUrl, Url = url }, 20000); }
            catch (Exception e) { Set(0, CheckState.Failed); throw new ConnectError(Describe(e)); }
            Set(0, CheckState.Done);
            if (!text.Contains("#EXTM3U"))
            {
                Set(1, CheckState.Failed);
                throw new ConnectError("That link didn't return an M3U playlist — it has to start with #EXTM3U.");
            }
            Set(1, CheckState.Done);
            return AppState.AddPlaylist(new Playlist
            {
                Type = PlaylistType.M3uUrl,
                Url = url,
                Name = Util.Nz(input.Name)?.Trim() ?? "M3U playlist",
            });
        }

        // Xtream
        var creds = new XtreamCreds
        {
            Host = Xtream.NormalizeHost((input.Host ?? "").Trim()),
            User = (input.User ?? "").Trim(),
            Pass = (input.Pass ?? "").Trim(),
        };
        Set(0, CheckState.Running);
        JsonElement? info;
        try { info = await Xtream.FetchUserInfo(creds, 15000); }
        catch (Exception e) { Set(0, CheckState.Failed); throw new ConnectError(Describe(e)); }
        Set(0, CheckState.Done);
        Set(1, CheckState.Running);
        // Authentication passes only when the user info's auth field reads exactly "1"; a null
        // response fails the same way.
        if (info is null || Util.Str((JsonElement)info, "auth") != "1")
        {
            Set(1, CheckState.Failed);
            throw new ConnectError("Your provider rejected these credentials. Check the server, username and password, or confirm the subscription is active.");
        }
        Set(1, CheckState.Done);
        Set(2, CheckState.Running);
        // The categories are fetched only to prove the catalog loads, and the result is discarded.
        try { await Xtream.FetchCategories(creds, 20000); }
        catch (Exception e) { Set(2, CheckState.Failed); throw new ConnectError(Describe(e)); }
        Set(2, CheckState.Done);
        // Reached only after all three checks pass, just before the new playlist is registered.
        Catalog.Invalidate();
        return AppState.AddPlaylist(new Playlist
        {
            Type = PlaylistType.Xtream,
            Creds = creds,
            Name = Util.Nz(input.Name)?.Trim() ?? HostLabel(creds.Host),
        });
    }

    /// Plan / expiry / source summary shown in the playlist manager.
    public static async Task<List<(string Value, string Label)>> Stats(XtreamCreds? creds, PlaylistType type)
    {
        // When there are no credentials, or the user-info fetch throws or returns null, the list
        // holds only the SOURCE entry. Otherwise STATUS, EXPIRES and CONNECTIONS come first.
        var stats = new List<(string, string)>();
        if (creds != null)
        {
            try
            {
                var info = await Xtream.FetchUserInfo(creds, 10000);
                if (info != null)
                {
                    var ui = info.Value;
                    stats.Add((Util.Str(ui, "status") ?? "Active", "STATUS"));
                    // exp_date is read as Unix seconds and shown in local time as day and short
                    // month; a missing or non-numeric value shows "None".
                    stats.Add((long.TryParse(Util.Str(ui, "exp_date"), out var e)
                            ? DateTimeOffset.FromUnixTimeSeconds(e).LocalDateTime.ToString("d MMM")
                            : "None", "EXPIRES"));
                    // Shown as active/max: for example, active_cons 1 and max_cons 2 give "1/2". A
                    // missing active count becomes 0, and a missing max shows a dash.
                    stats.Add((Util.Str(ui, "max_cons") != null
                            ? $"{Util.Str(ui, "active_cons") ?? "0"}/{Util.Str(ui, "max_cons")}"
                            : "—", "CONNECTIONS"));
                }
            }
            catch { /* stats are best-effort */ }
        }
        stats.Add((type == PlaylistType.Xtream ? "XTREAM" : "M3U", "SOURCE"));
        return stats;
    }
}
