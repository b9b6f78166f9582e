using System.Diagnostics;

namespace EvveTec.Core;

/// <summary>In-app updates: asks the EvveTec server for the newest Windows build and installs it.</summary>
public static class Updater
{
    /// <summary>
    /// The fallback 1.0.0 applies only when the assembly carries no version; this value is what
    /// gets compared with the server's offer.
    /// </summary>
    public static Version Current { get; } = typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>
    /// An empty setting falls back to the default server. The trailing slash is trimmed so
    /// "/api/..." here and the "/" prefix test in CanInstallInApp don't double it.
    /// </summary>
    static string BaseUrl() => (Util.Nz(AppState.Settings.LicenseServerUrl) ?? License.DefaultServerUrl).TrimEnd('/');

    /// <summary>The newer version the server offers, or null when this one is current (or the server can't be reached).</summary>
    public static async Task<UpdateInfo?> Check()
    {
        // Any failure (network, timeout, non-success status, non-JSON reply) is logged and
        // reported as "no update", so a check never throws to the caller.
        try
        {
            var j = await Xtream.Get($"{BaseUrl()}/api/app-update?platform=windows&version={Current.ToString(3)}", 10000);
            if (!Version.TryParse(Util.Str(j, "latest"), out var latest) || latest <= Current) return null;
            return new UpdateInfo
            {
                Latest = latest.ToString(), Url = Util.Str(j, "url") ?? "", Notes = Util.Nz(Util.Str(j, "notes")),
                Required = Util.Str(j, "required") == "true",
            };
        }
        catch (Exception e) { Store.Log("update check failed: " + e.Message); return null; }
    }

    /// <summary>Only a Windows installer (.exe / .msi) served by the EvveTec server itself can be run from the app;
    /// anything else opens in the browser.</summary>
    public static bool CanInstallInApp(UpdateInfo u) =>
        OperatingSystem.IsWindows() && u.Url.StartsWith(BaseUrl() + "/", StringComparison.OrdinalIgnoreCase)
        && Uri.TryCreate(u.Url, UriKind.Absolute, out var uri)
        && (uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));

    /// <summary>Downloads the installer into %TEMP%\EvveTec-update with progress (0..1), then starts it
    /// and closes the app so it can replace the files.</summary>
    public static async Task DownloadAndInstall(UpdateInfo u, IProgress<double>? progress, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "EvveTec-update");
        Directory.CreateDirectory(dir);
        // The saved file keeps the URL path's last segment, so its extension decides below whether
        // msiexec runs it or it starts directly.
        var file = Path.Combine(dir, Path.GetFileName(new Uri(u.Url).AbsolutePath));
        // Headers-only completion streams the body, so progress is reported while copying instead
        // of after the whole download is buffered.
        using (var res = await Xtream.Http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!res.IsSuccessStatusCode) throw new Exception($"The download failed (HTTP {(int)res.StatusCode}).");
            // Without a Content-Length no partial progress is reported, only the final 1.
            var total = res.Content.Headers.ContentLength ?? -1;
            // File.Create overwrites an installer left from an earlier attempt.
            await using var outp = File.Create(file);
            await using var inp = await res.Content.ReadAsStreamAsync(ct);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await inp.ReadAsync(buf, ct)) > 0)
            {
                await outp.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress?.Report((double)done / total);
            }
        }
        // Both streams are disposed by now, so the installer isn't started against a file still
        // held open.
        progress?.Report(1);
        Store.Log($"update {u.Latest}: starting installer");
        var psi = file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("msiexec", $"/i \"{file}\" /passive") { UseShellExecute = true }
            : new ProcessStartInfo(file, "/SILENT") { UseShellExecute = true };
        Process.Start(psi);
        // The app exits right after launching the installer so the installer can replace its
        // files.
        Environment.Exit(0);
    }
}
