/*
 * Maps the user's theme, accent and transparency settings to a palette of CSS-style color strings,
 * and turns those strings into XAML colors and brushes. Theme.P builds a Palette from
 * AppState.Settings and reuses it until the theme, accent or ReduceTransparency value changes.
 * Views read color strings from that palette and pass them to Brush. Brush parses each distinct
 * string once with Parse and keeps the brush for reuse. The Accents, Themes and TextSizes tables
 * list the choices and display labels for each setting.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;
using Windows.UI;

namespace EvveTec.Ui;

/// <summary>Resolved palette for the current theme + high-contrast mode.</summary>
public sealed class Palette
{
    /// <summary>
    /// All colors are kept as strings in #rrggbb or rgba(...) form. A field left at "" goes through
    /// Parse to Colors.Transparent, because it matches neither the hex nor the rgb branch.
    /// </summary>
    public string Bg = "", Panel = "", Surface1 = "", Surface2 = "", Surface3 = "", Surface4 = "";
    public string TextPrimary = "", TextSecondary = "", TextTertiary = "", TextChip = "", TextTab = "";
    public string Accent = "", Accent2 = "", AccentSoft = "", AccentText = "";
    public string Live = "", Warn = "", Danger = "";
    public string Border = "", BorderStrong = "", Overlay = "";
}

public static class Theme
{
    // Accent catalog: value, light hex, label, dark hex.
    public static readonly (string Value, string Light, string Label, string Dark)[] Accents =
    {
        ("red",   "#ec3013", "Red",   "#dd2b0f"),
        ("blue",  "#0a84ff", "Blue",  "#409cff"),
        ("green", "#30d158", "Green", "#5ee07e"),
        ("amber", "#ff9f0a", "Amber", "#ffbf4d"),
    };

    public static readonly (string Value, string Label)[] Themes =
    {
        ("dark", "DARK"), ("light", "LIGHT"), ("high-contrast", "CONTRAST"),
    };

    /// <summary>
    /// The scale is a multiplier, so large at 1.14 turns a 12 size into 13.68.
    /// </summary>
    public static readonly (string key, string label, double scale)[] TextSizes =
    {
        ("small", "SMALL", 0.86), ("default", "DEFAULT", 1.0), ("large", "LARGE", 1.14), ("xl", "XL", 1.36),
    };

    /// <summary>
    /// cached and cacheKey hold the last built palette and the settings key it was built from. The
    /// brushes cache is keyed by the exact color string and is never cleared.
    /// </summary>
    private static Palette? cached;
    private static string cacheKey = "";
    private static readonly Dictionary<string, SolidColorBrush> brushes = new();

    // Generic avatar tones: red, warm graphite, graphite, brown, deep green.
    // Spread across the warmth axis, not hue — deep blue/purple/slate read cold on a warm UI.
    public static readonly string[] AvatarColors = { "#ec3013", "#605d5d", "#2d2b2b", "#8a5a2b", "#31564a" };

    /// <summary>Resolved palette — recomputed when settings change.</summary>
    public static Palette P
    {
        get
        {
            var s = AppState.Settings;
            // Only these three settings take part in the key, so changing any other setting reuses
            // the cached palette.
            var key = $"{s.Theme}|{s.Accent}|{s.ReduceTransparency}";
            if (cached != null && key == cacheKey) return cached;
            cacheKey = key;
            return cached = Build(s);
        }
    }

    /// <summary>
    /// On an unknown name, FirstOrDefault returns a default tuple whose Light is null, so the ??
    /// fallback applies. A value starting with '#' is treated as a custom hex and passed through
    /// unchanged.
    /// </summary>
    private static string AccentHex(string a) => a.StartsWith('#') ? a : Accents.FirstOrDefault(x => x.Value == a).Light ?? "#ff3b30";
    private static string AccentHex2(string a) => a.StartsWith('#') ? a : Accents.FirstOrDefault(x => x.Value == a).Dark ?? "#ff5e55";

    private static string AccentTextFor(string hex)
    {
        // Picks black or white text from the perceived luminance of the accent. For #ff9f0a the
        // sum is (76.2 + 93.3 + 1.1) / 255 ≈ 0.67, which is above 0.6, so the text is black. For
        // #ec3013 the result is ≈ 0.40, so the text is white. Hex shorter than six digits falls
        // back to white.
        var h = hex.TrimStart('#');
        if (h.Length < 6) return "#ffffff";
        var r = Convert.ToInt32(h.Substring(0, 2), 16); var g = Convert.ToInt32(h.Substring(2, 2), 16); var b = Convert.ToInt32(h.Substring(4, 2), 16);
        var lum = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        return lum > 0.6 ? "#000000" : "#ffffff";
    }

    private static Palette Build(Settings s)
    {
        var accent = AccentHex(s.Accent);
        var h = accent.TrimStart('#');
        // Builds a 14% tint of the accent, so #0a84ff becomes rgba(10,132,255,0.14). A hex too
        // short to split instead gets "20" appended as an alpha suffix.
        string soft = h.Length >= 6 ? $"rgba({Convert.ToInt32(h.Substring(0, 2), 16)},{Convert.ToInt32(h.Substring(2, 2), 16)},{Convert.ToInt32(h.Substring(4, 2), 16)},0.14)" : accent + "20";

        Palette p;
        switch (s.Theme)
        {
            case "light":
                p = new Palette { Bg = "#f4f4f7", Panel = "#ffffff", Surface1 = "#ffffff", Surface2 = "#f0f0f5", Surface3 = "#e3e3eb", Surface4 = "#d5d5e0", TextPrimary = "#111118", TextSecondary = "#4e4e60", TextTertiary = "#7a7a8f", TextChip = "#5a5a6d", TextTab = "#8a8a9c", Live = "#248a3d", Warn = "#c77500", Danger = "#d93b30", Border = "#d5d5e3", BorderStrong = "#c2c2d1", Overlay = "rgba(0,0,0,0.45)", Accent = accent, Accent2 = AccentHex2(s.Accent), AccentSoft = soft, AccentText = AccentTextFor(accent) };
                break;
            // High contrast ignores the chosen accent and uses fixed accent, soft and text values.
            case "high-contrast":
                p = new Palette { Bg = "#000000", Panel = "#000000", Surface1 = "#000000", Surface2 = "#0a0a0a", Surface3 = "#111111", Surface4 = "#1a1a1a", TextPrimary = "#ffffff", TextSecondary = "#f0f0f0", TextTertiary = "#cccccc", TextChip = "#f0f0f0", TextTab = "#cccccc", Live = "#30d158", Warn = "#ff9f0a", Danger = "#ff453a", Border = "#ffffff", BorderStrong = "#ffffff", Overlay = "rgba(0,0,0,0.9)", Accent = "#ffd400", Accent2 = "#ffea60", AccentSoft = "rgba(255,212,0,0.18)", AccentText = "#000000" };
                break;
            default:
                p = new Palette { Bg = "#0e0d0c", Panel = "#191716", Surface1 = "#191716", Surface2 = "#232120", Surface3 = "#2c2926", Surface4 = "#363330", TextPrimary = "#f3f2f2", TextSecondary = "rgba(243,242,242,0.52)", TextTertiary = "rgba(243,242,242,0.34)", TextChip = "rgba(243,242,242,0.60)", TextTab = "rgba(243,242,242,0.42)", Live = "#30d158", Warn = "#ff9f0a", Danger = "#ff453a", Border = "rgba(243,242,242,0.14)", BorderStrong = "rgba(243,242,242,0.30)", Overlay = "rgba(14,13,12,0.85)", Accent = accent, Accent2 = AccentHex2(s.Accent), AccentSoft = soft, AccentText = AccentTextFor(accent) };
                break;
        }
        // Runs after the palette is built, so it applies in every theme.
        if (s.ReduceTransparency) p.Overlay = Solidify(p.Overlay);
        return p;
    }

    /// <summary>rgba(r,g,b,a) → the same color fully opaque.</summary>
    private static string Solidify(string rgba)
    {
        // Keeps r, g and b and forces alpha to 1, so rgba(0,0,0,0.45) becomes rgba(0,0,0,1).
        // Strings without parentheses, or with fewer than three parts, come back unchanged.
        var open = rgba.IndexOf('('); var close = rgba.IndexOf(')');
        if (open < 0 || close < 0) return rgba;
        var parts = rgba[(open + 1)..close].Split(',');
        if (parts.Length < 3) return rgba;
        return $"rgba({parts[0].Trim()},{parts[1].Trim()},{parts[2].Trim()},1)";
    }

    /// <summary>CSS color string (#rrggbb / #rrggbbaa / rgba(...)) → Color.</summary>
    public static Color Parse(string css)
    {
        css = css.Trim();
        if (css.StartsWith('#'))
        {
            var h = css[1..];
            // Three-digit shorthand is doubled per character, so "abc" becomes "aabbcc" before the
            // channels are read.
            if (h.Length == 3) h = string.Concat(h.Select(ch => $"{ch}{ch}"));
            var r = Convert.ToByte(h[0..2], 16); var g = Convert.ToByte(h[2..4], 16); var b = Convert.ToByte(h[4..6], 16);
            var a = h.Length >= 8 ? Convert.ToByte(h[6..8], 16) : (byte)255;
            return Color.FromArgb(a, r, g, b);
        }
        if (css.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            var open = css.IndexOf('('); var close = css.IndexOf(')');
            var nums = css[(open + 1)..close].Split(',').Select(x => x.Trim()).ToArray();
            var r = byte.Parse(nums[0]); var g = byte.Parse(nums[1]); var b = byte.Parse(nums[2]);
            // Alpha is a 0–1 fraction read with the invariant culture and scaled to a byte, so
            // 0.45 gives round(114.75) = 115.
            byte a = nums.Length > 3 ? (byte)Math.Round(double.Parse(nums[3], System.Globalization.CultureInfo.InvariantCulture) * 255) : (byte)255;
            return Color.FromArgb(a, r, g, b);
        }
        // Any other string, such as "transparent", ends here.
        return Colors.Transparent;
    }

    /// <summary>
    /// Every element asking for the same string gets the same brush instance.
    /// </summary>
    public static SolidColorBrush Brush(string css) => brushes.TryGetValue(css, out var b) ? b : brushes[css] = new SolidColorBrush(Parse(css));
}
