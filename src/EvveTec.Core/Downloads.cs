/*
 * Keeps the list of offline downloads and runs each transfer. Entries live in one in-memory list
 * guarded by Gate; every state change is saved to downloads.json and announced through Changed.
 * Start, Resume and Retry hand an entry to Run, which registers a CancellationTokenSource under
 * the entry's key, streams the body into a ".part" file and renames it when the transfer
 * completes. Pause and Remove cancel that token through Stop and set the state themselves, and
 * Run's finally block unregisters its own token and deletes the files if the entry was removed
 * meanwhile.
 */
using System.Text.Json.Serialization;

namespace EvveTec.Core;

/// <summary>One offline download record.</summary>
public sealed class DownloadEntry {
    /// <summary>
    /// Filled by Start from KeyFor when empty; it is the lookup key in both the entry list and the
    /// running-transfer map.
    /// </summary>
    public string Key { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DownloadKind Kind { get; set; }
    public string Url { get; set; } = "";
    public string? Logo { get; set; }
    public string? ParentId { get; set; }
    public string? ContainerExtension { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public DownloadStatus Status { get; set; }
    public long BytesWritten { get; set; }
    /// <summary>
    /// -1 means the total is unknown; Run sets it from the response headers and, on completion, to
    /// the bytes actually written.
    /// </summary>
    public long TotalBytes { get; set; } = -1;
    public long EstimatedBytes { get; set; }
    public string? FilePath { get; set; }
    public string? Error { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }

    [JsonIgnore]
    public double Progress {
        get {
            if (Status == DownloadStatus.Completed) return 1;
            if (TotalBytes > 0) return Math.Min(1.0, (double)BytesWritten / TotalBytes);
            if (EstimatedBytes > 0) return Math.Min(0.99, (double)BytesWritten / EstimatedBytes);
            return 0;
        }
    }
}

/// <summary>
/// Offline downloads: streams a film or episode to disk with progress, pauses and resumes with an
/// HTTP Range request, and keeps the list in downloads.json.
/// </summary>
public static class Downloads {
    private const string DataFile = "downloads.json";
    private static readonly object Gate = new();
    /// <summary>
    /// Loaded once, the first time the class is used.
    /// </summary>
    private static readonly List<DownloadEntry> entries = Load();
    /// <summary>
    /// Maps an entry key to the token of its active Run, so only one transfer per key can be
    /// cancelled; always accessed under Gate.
    /// </summary>
    private static readonly Dictionary<string, CancellationTokenSource> running = new();

    public static event Action? Changed;

    /// <summary>Where new downloads go: the folder chosen in Settings, else Downloads under the data folder.</summary>
    public static string DownloadsFolder => Util.Nz(AppState.Settings.DownloadFolder) ?? Path.Combine(Store.Root, "Downloads");

    // A transfer that was running when the app closed comes back paused.
    private static List<DownloadEntry> Load() {
        var list = Store.Load(DataFile, new List<DownloadEntry>());
        foreach (var e in list.Where(e => e.Status == DownloadStatus.Downloading)) e.Status = DownloadStatus.Paused;
        return list;
    }

    private static void Persist() {
        // Saving under the lock keeps the list from changing mid-serialization; Changed is raised
        // outside the lock.
        lock (Gate) Store.Save(DataFile, entries);
        Changed?.Invoke();
    }

    /// <summary>
    /// The kind's name in lower case, a colon, then the id, so equal ids of different kinds get
    /// different keys.
    /// </summary>
    public static string KeyFor(DownloadKind kind, string id) => $"{kind.ToString().ToLowerInvariant()}:{id}";

    public static List<DownloadEntry> All() {
        // Returns a sorted copy, newest first, so callers can enumerate it without holding Gate.
        lock (Gate) return entries.OrderByDescending(e => e.CreatedAt).ToList();
    }

    public static DownloadEntry? Get(string key) {
        lock (Gate) return entries.FirstOrDefault(e => e.Key == key);
    }

    /// <summary>The file of a finished download, or null when there is none on disk.</summary>
    public static string? LocalPath(string key) =>
        Get(key) is { Status: DownloadStatus.Completed, FilePath: { } f } && File.Exists(f) ? f : null;

    /// <summary>Bytes on disk for every download, finished or partial.</summary>
    public static long TotalStorageUsed() =>
        All().Where(e => e.FilePath != null)
             .Sum(e => File.Exists(e.FilePath) ? new FileInfo(e.FilePath!).Length
                 : File.Exists(e.FilePath + ".part") ? new FileInfo(e.FilePath + ".part").Length : 0);

    /// <summary>Adds a download and runs it; the task ends when it finishes, pauses or fails.</summary>
    public static Task Start(DownloadEntry e) {
        if (e.Key.Length == 0) e.Key = KeyFor(e.Kind, e.Id);
        // Replaces characters that are not allowed in file names, plus both slash kinds, with '_'.
        string Safe(string s) => string.Concat(s.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == '/' || ch == '\\' ? '_' : ch)).Trim();
        var safe = Safe(e.Name);
        var id = Safe(e.Id);
        var ext = Safe(Util.Nz(e.ContainerExtension) ?? Xtream.UrlContainerExtension(e.Url) ?? "mp4");
        // For example, the name "A/B", id "7" and extension "mkv" give "A_B [7].mkv". An empty
        // name falls back to the id alone. The bracketed id keeps two titles with the same name
        // apart.
        e.FilePath = Path.Combine(DownloadsFolder, $"{(safe.Length > 0 ? safe : id)} [{id}].{ext}");
        e.Status = DownloadStatus.Downloading;
        e.CreatedAt = e.UpdatedAt = Util.NowMs();
        lock (Gate) {
            // A same-key entry that is downloading, paused or completed wins, and nothing starts.
            // Only a failed one is replaced.
            if (entries.Any(x => x.Key == e.Key && x.Status != DownloadStatus.Failed)) return Task.CompletedTask;
            entries.RemoveAll(x => x.Key == e.Key);
            entries.Add(e);
        }
        Persist();
        return Run(e);
    }

    public static void Pause(string key) {
        var e = Get(key);
        // The status is set before Stop so that Run's cancellation handler leaves it as Paused.
        if (e is not { Status: DownloadStatus.Downloading }) return;
        e.Status = DownloadStatus.Paused;
        Stop(key);
        Persist();
    }

    public static void Resume(string key) {
        var e = Get(key);
        if (e is not { Status: DownloadStatus.Paused }) return;
        e.Status = DownloadStatus.Downloading;
        Persist();
        // Not awaited; the outcome shows up through Status and Changed.
        _ = Run(e);
    }

    public static void Retry(string key) {
        var e = Get(key);
        if (e is not { Status: DownloadStatus.Failed }) return;
        e.Status = DownloadStatus.Downloading;
        e.Error = null;
        Persist();
        _ = Run(e);
    }

    /// <summary>Stops an unfinished download and drops it with its partial file.</summary>
    public static void Cancel(string key) => Remove(key);

    /// <summary>Removes a download and its file from this PC.</summary>
    public static void Delete(string key) => Remove(key);

    private static void Remove(string key) {
        var e = Get(key);
        if (e == null) return;
        // The entry leaves the list before Stop, so Run's finally sees it as gone and deletes the
        // files again if the transfer wrote after DeleteFiles.
        lock (Gate) entries.Remove(e);
        Stop(key);
        DeleteFiles(e);
        Persist();
    }

    private static void DeleteFiles(DownloadEntry e) {
        if (e.FilePath == null) return;
        try { File.Delete(e.FilePath); } catch { }
        try { File.Delete(e.FilePath + ".part"); } catch { }
    }

    private static void Stop(string key) {
        lock (Gate)
            if (running.Remove(key, out var cts)) cts.Cancel();
    }

    private static async Task Run(DownloadEntry e) {
        var cts = new CancellationTokenSource();
        lock (Gate) {
            // Cancels any earlier transfer for the same key, so two loops never write one part
            // file.
            if (running.Remove(e.Key, out var old)) old.Cancel();
            running[e.Key] = cts;
        }
        var part = e.FilePath + ".part";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            var s = AppState.Settings;
            var url = Quality.WithDownloadParams(e.Url, s.DownloadQuality, s.DownloadSpeedLimitKBps);
            // The size estimate is requested only while none is recorded.
            if (e.EstimatedBytes == 0 && Quality.DownloadInfoUrl(url, s.DownloadQuality) is { } info) {
                try {
                    e.EstimatedBytes = long.TryParse(Util.Str(await Xtream.Get(info, 8000), "size"), out var est) ? est : 0;
                } catch { /* the estimate is optional */ }
            }
            // The part file's length is the resume offset.
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var res = await Xtream.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!res.IsSuccessStatusCode) throw new Exception($"HTTP {(int)res.StatusCode}");
            // Any success other than 206 carries the whole body, so the offset is dropped and the
            // part file is recreated instead of appended to.
            if (res.StatusCode != System.Net.HttpStatusCode.PartialContent) have = 0;   // no Range support: start over
            e.BytesWritten = have;
            // Prefers the total in Content-Range. Otherwise it uses Content-Length plus the bytes
            // already held: 1000 held and a Content-Length of 4000 give 5000. With neither header
            // it is -1.
            e.TotalBytes = res.Content.Headers.ContentRange?.Length ?? (res.Content.Headers.ContentLength is long len ? len + have : -1);
            await using (var outp = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
            await using (var inp = await res.Content.ReadAsStreamAsync(cts.Token)) {
                var buf = new byte[81920];
                long tick = 0;
                int n;
                while ((n = await inp.ReadAsync(buf, cts.Token)) > 0) {
                    await outp.WriteAsync(buf.AsMemory(0, n), cts.Token);
                    e.BytesWritten += n;
                    // Progress is reported at most about every 500 ms rather than once per buffer.
                    if (Environment.TickCount64 - tick > 500) { tick = Environment.TickCount64; e.UpdatedAt = Util.NowMs(); Changed?.Invoke(); }
                }
            }
            // The final name appears only after the whole body has been read, so a file without
            // ".part" is a finished download.
            File.Move(part, e.FilePath!, overwrite: true);
            e.TotalBytes = e.BytesWritten;
            e.Status = DownloadStatus.Completed;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) {
            // Paused or cancelled: the caller set the state.
        }
        catch (Exception ex) {
            Store.Log($"download {e.Key} failed: {ex.Message}");
            e.Status = DownloadStatus.Failed;
            // The message is cut to 80 characters for display.
            e.Error = ex.Message.Length > 80 ? ex.Message[..80] : ex.Message;
        }
        finally {
            bool gone;
            lock (Gate) {
                // Removes the token only if it is still this run's, so a newer Run started for the
                // same key stays registered.
                if (running.TryGetValue(e.Key, out var c) && c == cts) running.Remove(e.Key);
                gone = !entries.Contains(e);
            }
            if (gone) DeleteFiles(e);
            e.UpdatedAt = Util.NowMs();
            Persist();
        }
    }
}
