/*
 * Tracks how long a Kids profile has watched today and decides whether it may watch now.
 * AddSeconds adds to one running total saved in kids-watch-time.json and tagged with the local
 * date, so the total starts from zero on a new day. BlockedReason checks the bedtime window from
 * Settings.KidsBedtime first, then the daily limit, and returns null for non-Kids profiles.
 */
using System.Globalization;

namespace EvveTec.Core;

/// <summary>A Kids profile's daily watch limit and bedtime.</summary>
public static class Parental
{
    private const string DataFile = "kids-watch-time.json";

    public sealed class Today
    {
        public string Day { get; set; } = "";
        public double Seconds { get; set; }
    }

    /// <summary>
    /// Loaded once, when the class is first used, and shared by whichever Kids profile is active.
    /// It is not split per profile.
    /// </summary>
    private static Today today = Store.Load(DataFile, new Today());

    private static string DayKey(DateTime now) => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static double WatchedToday(DateTime now) => today.Day == DayKey(now) ? today.Seconds : 0;

    /// <summary>Counts playback time towards a Kids profile's daily limit.</summary>
    public static void AddSeconds(double seconds)
    {
        if (!(AppState.ActiveProfile?.IsKids ?? false) || seconds <= 0) return;
        var now = DateTime.Now;
        // WatchedToday returns 0 when the stored day differs, so the first addition on a new date
        // replaces yesterday's total instead of adding to it.
        today = new Today { Day = DayKey(now), Seconds = WatchedToday(now) + seconds };
        Store.Save(DataFile, today);
    }

    /// <summary>(heading, body) when a Kids profile may not watch now; null otherwise.</summary>
    public static (string, string)? BlockedReason() => BlockedReason(DateTime.Now);

    internal static (string, string)? BlockedReason(DateTime now)
    {
        var s = AppState.Settings;
        if (!(AppState.ActiveProfile?.IsKids ?? false)) return null;
        // With "9pm-7am", from is 21 and to is 7. Because from > to the window wraps midnight, so
        // 23:00 and 06:00 are blocked and 12:00 is not. "1pm-3pm" gives 13 and 15 and blocks only
        // 13:00 to 14:59. Only whole hours are compared.
        if (Bedtime(s.KidsBedtime) is var (from, to) && (from > to ? now.Hour >= from || now.Hour < to : now.Hour >= from && now.Hour < to))
            return ("It's bedtime", $"Watching is paused until {Hour(to)}. See you tomorrow!");
        if (s.KidsDailyLimitMin > 0 && WatchedToday(now) >= s.KidsDailyLimitMin * 60)
            return ("That's all for today", $"This profile has used its {s.KidsDailyLimitMin} minutes of watching for today.");
        return null;
    }

    /// <summary>"9pm-7am" -> (21, 7); null for "off" or anything unreadable.</summary>
    private static (int, int)? Bedtime(string? v)
    {
        var parts = (v ?? "").Split('-');
        if (parts.Length != 2) return null;
        int? H(string p)
        {
            p = p.Trim().ToLowerInvariant();
            var pm = p.EndsWith("pm");
            if (!(pm || p.EndsWith("am")) || !int.TryParse(p[..^2], out var h) || h < 1 || h > 12) return null;
            // h % 12 maps 12 to 0, so "12am" gives 0, "12pm" gives 12, "9pm" gives 21 and "7am"
            // gives 7.
            return h % 12 + (pm ? 12 : 0);
        }
        return H(parts[0]) is { } a && H(parts[1]) is { } b ? (a, b) : null;
    }

    /// <summary>
    /// Converts 24-hour back to 12-hour for the message: 7 gives "7 AM", 0 gives "12 AM", 21 gives
    /// "9 PM".
    /// </summary>
    private static string Hour(int h) => $"{(h % 12 == 0 ? 12 : h % 12)} {(h < 12 ? "AM" : "PM")}";
}
