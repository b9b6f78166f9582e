using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvveTec.Core {
  // Problem reporting: a one-tap "send" that files the diagnostic log + the user's note
  // with the EvveTec API under a short reference code the user reads back to support —
  // the same reference goes in the report's error message and details, so support can
  // match a report to its log.

  public static class Support
  {
    /// <summary>Scrub anything that identifies the user or their subscription from a line
    /// before it's shipped anywhere — stream URLs carry the Xtream username AND password
    /// right in the path, so only the host survives. Every line is also length-capped.
    /// The on-device player.log keeps its full URLs — only what LEAVES the device goes
    /// through here.</summary>
    public static string Redact(string line)
    {
      var r = Regex.Replace(line, @"(://[^/\s]+/)[^\s]+", "$1***", RegexOptions.IgnoreCase);
      // Catches credentials written as query-style pairs outside a URL path. The value stops at &,
      // whitespace or a double quote.
      r = Regex.Replace(r, @"(username=|password=|user=|pass=)[^&\s""]+", "$1***", RegexOptions.IgnoreCase);
      // The cap is applied after redaction, so cutting a line can never bring back a credential
      // that was already masked.
      return r.Length > 200 ? r[..200] : r;
    }

    /// <summary>Tail of player.log, one element per line — a missing or unreadable file
    /// yields an empty list. Each line is redacted before it leaves the device.</summary>
    public static List<string> RecentLog(int lines = 40)
    {
      try {
        var path = System.IO.Path.Combine(Store.Root, "player.log");
        if (!System.IO.File.Exists(path)) return new List<string>();
        // FileShare.ReadWrite lets the read go ahead while another handle has the log open for
        // writing. Store's lock is not taken here.
        using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
          System.IO.FileShare.ReadWrite);
        using var sr = new System.IO.StreamReader(fs);
        var txt = sr.ReadToEnd();
        // The split uses "\n" because that is the terminator Store.Log writes. RemoveEmptyEntries
        // drops the empty piece after the final newline.
        return txt.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(lines).Select(Redact).ToList();
      } catch { return new List<string>(); }
    }

    /// <summary>Send a problem report (user note + recent log) to the API and return the
    /// short reference code, or null if it didn't go through (offline / server down).</summary>
    public static async Task<string?> SendProblemReport(string note)
    {
      var rnd = new Random();
      var refCode = "NC-" + new string(System.Linq.Enumerable.Range(0, 6)
        .Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789"[rnd.Next("ABCDEFGHJKLMNPQRSTUVWXYZ0123456789".Length)]).ToArray());
      try
      {
        var baseUrl = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? "https://api.service.example").TrimEnd('/');
        var payload = new
        {
          device_uid = License.DeviceId, platform = "windows", app_version = Updater.Current.ToString(3),
          logs = new[] { new
          {
            // The reference appears in both the message and the details, so either field can be
            // searched to find the report.
            @event = "error", error_message = $"User problem report {refCode}",
            details = new { reference = refCode, note = note.Trim().Length > 1500 ? note.Trim()[..1500] : note.Trim(), log = RecentLog() },
            occurred_at_ms = Util.NowMs()
          } }
        };
        // If 15 seconds pass, the cancellation throws and the method returns null, the same as
        // when offline.
        using var cts = new System.Threading.CancellationTokenSource(15000);
        using var c = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
        using var resp = await Xtream.Http.PostAsync(baseUrl + "/api/logs", c, cts.Token);
        // A non-success status also returns null, so the caller cannot tell a server rejection
        // from a network failure.
        return resp.IsSuccessStatusCode ? refCode : null;
      }
      catch { return null; }
    }
  }
}
