using System.Text.Json;
using System.Web;

namespace EvveTec.Core;

/// <summary>
/// Syncs favorites and watch progress with the evvetec account, per profile.
///
/// Everything stays offline-first: the local JSON files remain the source of
/// truth for instant UI, and the server copy is a backup and a cross-device
/// mirror. Every method here is fire-and-forget from the app's point of view —
/// a failed sync is logged and retried on the next pull instead of interrupting
/// playback or the UI.
/// </summary>
public static class Sync
{
    /// <summary>The remote id of the profile that is currently active, if linked.</summary>
    private static string? ActiveRemoteId =>
        Account.IsLinked ? AppState.ActiveProfile?.RemoteId : null;

    /// <summary>
    /// The server receives lowercase kind names. TryKind parses case-insensitively, and Pull drops
    /// any server kind that fails to parse.
    /// </summary>
    private static string KindOf(ContentKind k) => k.ToString().ToLowerInvariant();
    private static bool TryKind(string s, out ContentKind kind) =>
        Enum.TryParse(s, ignoreCase: true, out kind);

    /// <summary>Best-effort playback URL for a synced item, so it replays on the other device.</summary>
    private static string UrlFor(ContentKind kind, string id)
    {
        var c = AppState.Creds;
        // With no credentials, the URL is empty. For favorites, Pull turns this into null through
        // Util.Nz; resume points keep it as "".
        if (c == null) return "";
        return kind switch
        {
            ContentKind.Live => Xtream.StreamUrl(c, new Channel { Id = id }),
            ContentKind.Movie => Xtream.MovieUrl(c, new Movie { Id = id }).Item1,
            ContentKind.Episode => Xtream.EpisodeUrl(c, new Episode { Id = id }).Item1,
            _ => ""
        };
    }

    /// <summary>
    /// Called right after linking: align the server's profiles with the local
    /// ones by name so the seeded "Kids"/"Teen" profiles pair up instead of
    /// creating duplicates, then do a first sync.
    /// </summary>
    public static async Task AfterLink()
    {
        try
        {
            var remote = await Account.FetchProfiles();
            // A null result means the fetch failed. Local profiles and their RemoteIds are left
            // unchanged.
            if (remote == null) return; // offline — stay unlinked
            var local = AppState.Profiles.ToList();
            // Forget pairs the server no longer has.
            foreach (var p in local.Where(p => p.RemoteId != null && remote.All(r => r.Id != p.RemoteId)))
                p.RemoteId = null;
            var playlistId = AppState.ActivePlaylist?.Id;
            var next = new List<Profile>();
            foreach (var r in remote)
            {
                // First, a profile already paired with this remote id; then one
                // by name that no other linked remote claimed.
                var match = local.FirstOrDefault(p => p.RemoteId == r.Id)
                         ?? local.FirstOrDefault(p => p.RemoteId == null
                            && string.Equals(p.Name, r.Name, StringComparison.OrdinalIgnoreCase)
                            && next.All(n => n != p));
                // A name match is allowed only for a profile that is unpaired and not already in
                // next. This means two remotes with the same name never claim one local profile;
                // the second remote gets a new local profile instead.
                if (match != null) { match.RemoteId = r.Id; next.Add(match); }
                else
                    next.Add(new Profile
                    {
                        Name = r.Name, Avatar = r.Avatar, IsKids = r.IsKids, RemoteId = r.Id,
                        PlaylistId = playlistId
                    });
            }
            // Local-only profiles (created while offline) go up as new remotes.
            next.AddRange(local.Where(p => next.All(n => n != p)));
            // Profiles are replaced before the uploads below, so each new RemoteId is saved into
            // the current list by SaveProfilesQuiet.
            AppState.SetProfiles(next);
            foreach (var p in next.Where(p => p.RemoteId == null))
                await Upload(p);
            // force skips the 10-minute throttle, so the first sync after linking always runs.
            await Pull(force: true);
        }
        catch (Exception ex) { Store.Log("sync after link failed: " + ex.Message); }
    }

    /// <summary>Create the remote twin of a local profile and remember its id.</summary>
    private static async Task Upload(Profile p)
    {
        var rp = await Account.CreateProfile(p.Name, p.Avatar, p.IsKids, p.Pin);
        // If the create fails, RemoteId stays null, and the profile goes up again as local-only on
        // the next AfterLink.
        if (rp == null) return;
        p.RemoteId = rp.Id;
        AppState.SaveProfilesQuiet();
    }

    /// <summary>A profile was created locally — mirror it if linked.</summary>
    public static void ProfileCreated(Profile p)
    {
        // The RemoteId check stops a profile that is already paired from getting a second remote
        // twin.
        if (!Account.IsLinked || p.RemoteId != null) return;
        _ = Task.Run(async () => { try { await Upload(p); } catch { } });
    }

    /// <summary>A profile was deleted locally — delete its remote twin too.</summary>
    public static void ProfileRemoved(string? remoteId)
    {
        if (!Account.IsLinked || remoteId == null) return;
        _ = Task.Run(async () => { try { await Account.DeleteProfile(remoteId); } catch { } });
    }

    /// <summary>Switching profiles means a different data set — refresh it.</summary>
    public static void ProfileSwitched() => _ = Task.Run(() => Pull(force: true));

    // --------------------------------------------------------- favorites -----

    /// <summary>
    /// Pull favorites and progress from the server and merge them into the local
    /// stores. Throttled so navigation doesn't hammer the server; playback
    /// progress is throttled separately on the writing side.
    /// </summary>
    private static DateTime lastPull = DateTime.MinValue;
    private static int pulling;
    private static bool pullAgain;

    public static async Task Pull(bool force = false)
    {
        var rid = ActiveRemoteId;
        if (rid == null) return;
        // Unforced pulls run at most once every 10 minutes.
        if (!force && DateTime.UtcNow - lastPull < TimeSpan.FromMinutes(10)) return;
        // Only one pull runs at a time. A forced request that arrives during a pull sets
        // pullAgain, so exactly one more pull runs afterwards. An unforced request in that window
        // is dropped.
        if (Interlocked.Exchange(ref pulling, 1) == 1) { if (force) pullAgain = true; return; }
        try
        {
            // lastPull is stamped before the fetch, so a pull that fails still counts toward the
            // 10-minute throttle.
            lastPull = DateTime.UtcNow;
            var favs = await Account.FetchFavorites(rid);
            // The profile may have switched during the await. Results are merged only if the same
            // remote profile is still active.
            if (favs != null && ActiveRemoteId == rid)
            {
                var items = favs
                    .Where(f => TryKind(f.Kind, out _))
                    .Select(f =>
                    {
                        TryKind(f.Kind, out var kind);
                        return new FavoriteEntry
                        {
                            Key = AppState.KeyOf(kind, f.Id), Kind = kind, Id = f.Id,
                            Name = f.Title ?? f.Id, Url = Util.Nz(UrlFor(kind, f.Id))
                        };
                    })
                    .ToList();
                AppState.MergeFavorites(items);
                // Push up anything set on this device that the server lacks.
                var remoteKeys = favs.Select(f => f.Kind.ToLowerInvariant() + ":" + f.Id).ToHashSet();
                // This runs after MergeFavorites, so entries that just came from the server are
                // already in remoteKeys and are not pushed back. ToList takes a snapshot because
                // the loop awaits.
                foreach (var e in AppState.Favorites.ToList())
                    if (!remoteKeys.Contains(e.Key))
                        await Account.UpsertFavorite(rid, KindOf(e.Kind), e.Id, e.Name);
            }

            // Progress is fetched even when the favorites fetch returned null.
            var prog = await Account.FetchProgress(rid);
            if (prog != null && ActiveRemoteId == rid)
            {
                var points = prog
                    .Where(e => TryKind(e.Kind, out _))
                    .Select(e =>
                    {
                        TryKind(e.Kind, out var kind);
                        // Server values are whole seconds; 90 becomes 90000 ms.
                        return new ResumePoint
                        {
                            Key = AppState.KeyOf(kind, e.Id), Kind = kind, Id = e.Id,
                            Name = e.Title ?? e.Id, ParentId = e.ParentId, Url = UrlFor(kind, e.Id),
                            PositionMs = e.PositionSeconds * 1000,
                            DurationMs = e.DurationSeconds is { } d ? d * 1000 : null,
                            Completed = e.Completed, UpdatedAt = e.UpdatedAtMs
                        };
                    })
                    .ToList();
                AppState.MergeResume(points);
                // Push up local points that are newer than (or missing from) the server.
                var remoteTimes = prog.ToDictionary(
                    e => e.Kind.ToLowerInvariant() + ":" + e.Id, e => e.UpdatedAtMs, StringComparer.Ordinal);
                foreach (var p in AppState.Resume.Values.ToList())
                {
                    if (p.Kind == ContentKind.Live) continue;
                    // A local point is pushed when the server lacks it or holds an older time.
                    // Equal timestamps are not pushed.
                    if (!remoteTimes.TryGetValue(p.Key, out var t) || t < p.UpdatedAt)
                        await Account.UpsertProgress(rid, KindOf(p.Kind), p.Id, p.Name, p.ParentId,
                            p.PositionMs / 1000, p.DurationMs / 1000, p.Completed);
                }
            }
        }
        catch (Exception ex) { Store.Log("sync pull failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref pulling, 0); if (pullAgain) { pullAgain = false; _ = Pull(force: true); } }
    }

    /// <summary>Mirror one favorite toggle to the active profile.</summary>
    public static void FavoriteChanged(FavoriteEntry e, bool added)
    {
        // The profile id and entry fields are copied before Task.Run, so the upload targets the
        // profile that was active when the toggle happened.
        var rid = ActiveRemoteId;
        if (rid == null) return;
        var kind = KindOf(e.Kind);
        var id = e.Id;
        var name = e.Name;
        _ = Task.Run(async () =>
        {
            try
            {
                if (added) await Account.UpsertFavorite(rid, kind, id, name);
                else await Account.DeleteFavorite(rid, kind, id);
            }
            catch { }
        });
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<(string Profile, string Key), ResumePoint> Dirty = new();
    private static System.Threading.Timer? flushTimer;

    /// <summary>
    /// Queue a playback position to go up. Debounced: positions arrive every few
    /// seconds during playback, but the server only needs one write per window.
    /// </summary>
    public static void ResumeSaved(ResumePoint p)
    {
        var rid = ActiveRemoteId;
        if (rid == null || p.Kind == ContentKind.Live) return;
        lock (Gate)
        {
            // A copy is stored so later changes to p don't alter the queued value. The key is
            // (profile, item), so only the latest position per item per profile is sent.
            Dirty[(rid, p.Key)] = new ResumePoint
            {
                Key = p.Key, Kind = p.Kind, Id = p.Id, Name = p.Name, ParentId = p.ParentId,
                PositionMs = p.PositionMs, DurationMs = p.DurationMs, Completed = p.Completed,
                UpdatedAt = p.UpdatedAt
            };
            // The timer is armed only when none is pending. It fires once, 20 seconds after the
            // first queued position, and later positions do not push it back.
            flushTimer ??= new System.Threading.Timer(
                _ => _ = FlushResume(), null, TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Write every queued position now (called at video-close and on exit).</summary>
    public static async Task FlushResume()
    {
        List<((string Profile, string Key) K, ResumePoint V)> batch;
        lock (Gate)
        {
            // The queue is snapshotted and cleared under the lock, and the uploads run outside it,
            // so new positions can queue during the awaits. Clearing the timer lets the next
            // ResumeSaved arm a new one.
            batch = Dirty.Select(kv => (kv.Key, kv.Value)).ToList();
            Dirty.Clear();
            flushTimer?.Dispose();
            flushTimer = null;
        }
        foreach (var (k, p) in batch)
        {
            try
            {
                // Each point goes to the profile it was queued under, even if another profile is
                // now active. A failed write is dropped and not requeued.
                await Account.UpsertProgress(k.Profile, KindOf(p.Kind), p.Id, p.Name, p.ParentId,
                    p.PositionMs / 1000, p.DurationMs / 1000, p.Completed);
            }
            catch { }
        }
    }
}
