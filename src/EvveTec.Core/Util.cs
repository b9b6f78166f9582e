using System.Globalization;
using System.Text.Json;

namespace EvveTec.Core;

/// <summary>Small helpers shared by every Core class.</summary>
public static class Util
{
    /// <summary>The string, or null when it is null, empty or blank.</summary>
    public static string? Nz(this string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>A JSON property as text: strings as they are, numbers as written, booleans as
    /// "true"/"false"; null when missing, null or not a scalar.</summary>
    public static string? Str(JsonElement e, string key)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>"512 B", "3.4 MB", "1.20 GB".</summary>
    public static string FmtBytes(long bytes)
    {
        if (bytes < 1024) return $"{Math.Max(0, bytes)} B";
        double kb = bytes / 1024.0, mb = kb / 1024.0, gb = mb / 1024.0;
        if (gb >= 1) return gb.ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        if (mb >= 1) return mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return kb.ToString("0", CultureInfo.InvariantCulture) + " KB";
    }

    /// <summary>A position as "m:ss", or "h:mm:ss" from an hour on.</summary>
    public static string FmtClock(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}
