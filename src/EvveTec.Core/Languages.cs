using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveTec.Core;

public static class Languages
{
    /// <summary>
    /// "" is the no-preference choice.
    /// </summary>
    public static readonly (string Code, string Label)[] Choices =
    {
        ("", "NONE"),
        ("en", "EN"), ("ja", "JA"), ("es", "ES"), ("fr", "FR"),
        ("de", "DE"), ("ar", "AR"), ("ru", "RU"),
    };

    /// <summary>Normalise a VLC track description (or a filename tag) to an ISO-639-1
    /// code. VLC gives descriptions in eng/en/"English"/ger/jpn... any of
    /// which must collapse to one key or the saved preference never matches the next
    /// episode. Returns "" when nothing usable can be derived.</summary>
    static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eng"] = "en", ["jpn"] = "ja", ["spa"] = "es", ["fra"] = "fr", ["fre"] = "fr",
        ["deu"] = "de", ["ger"] = "de", ["ara"] = "ar", ["rus"] = "ru",
        ["english"] = "en", ["japanese"] = "ja", ["spanish"] = "es", ["french"] = "fr",
        ["german"] = "de", ["arabic"] = "ar", ["russian"] = "ru",
    };
    /// <summary>
    /// Bare two-letter codes are accepted only for the languages offered in Choices.
    /// </summary>
    static readonly string[] KnownTwo = { "en", "ja", "es", "fr", "de", "ar", "ru" };

    public static string Norm(string lang)
    {
        var raw = (lang ?? "").Trim();
        if (raw.Length == 0) return "";
        // Whole-string match first: "English" or "ger" map directly.
        if (Codes.TryGetValue(raw, out var hit)) return hit;
        // "en-US" / "eng_0" → try the prefix before any separator.
        var head = raw.Split('-', '_')[0];
        if (Codes.TryGetValue(head, out hit)) return hit;
        // Lower-cased so "EN" is accepted; an unknown name such as "Italian" gives "".
        head = head.ToLowerInvariant();
        return KnownTwo.Contains(head) ? head : "";
    }

    /// Recover a language from an upstream LABEL alone. Live IPTV audio tracks often
    /// carry an opaque VLC id (eng / jpn / spa / fra / deu / ger / ara / rus), so the
    /// raw label must be read directly. Only full language names are searched for
    /// inside the label, so "fra" never matches inside "france"; otherwise the whole
    /// label is normalised.
    public static string FromLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return "";
        // "Audio 1 - English" yields "en" here. Three-letter keys are skipped, so short ids count
        // only as the whole label.
        foreach (var kv in Codes)
            if (kv.Key.Length > 3 && label.Contains(kv.Key, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        return Norm(label);
    }

    /// <summary>
    /// Loaded once; every Remember rewrites the whole file.
    /// </summary>
    static Dictionary<string, Pref> prefs = Store.Load("track-prefs.json", new Dictionary<string, Pref>());

    public static Pref? Get(string key) => prefs.TryGetValue(key, out var p) ? p : null;

    /// Remember a chosen audio/sub track, keyed by the title AND by its series, so the
    /// next episode of a show picks its Japanese audio automatically.
    public static void Remember(string titleKey, string seriesKey, string? audio = null, string? sub = null)
    {
        foreach (var k in new[] { titleKey, seriesKey })
        {
            if (string.IsNullOrEmpty(k)) continue;
            // A null audio or sub leaves the saved value untouched.
            var p = prefs.TryGetValue(k, out var e) ? e : prefs[k] = new Pref();
            if (audio != null) p.Audio = audio;
            if (sub != null) p.Sub = sub;
        }
        // Each call can add two keys, so the file is cut back to 400 entries.
        if (prefs.Count > 400)
            prefs = prefs.Skip(prefs.Count - 400).ToDictionary(kv => kv.Key, kv => kv.Value);
        Store.Save("track-prefs.json", prefs);
    }

    public sealed class Pref { public string? Audio { get; set; } public string? Sub { get; set; } }
}
