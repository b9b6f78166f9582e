using System.Text;
using System.Text.RegularExpressions;

namespace EvveTec.Core;

/// <summary>A bare TMDB trending entry: Title (null for TV shows) ·
/// Year (null for TV) · Popularity TMDB's popularity score.</summary>
public sealed record TrendingTitle(string? Title, int? Year, double Popularity);

/// <summary>
/// Provider-title → TMDB-title normalization. Providers publish titles with their own
/// prefixes ("EN - The Matrix") and suffixes ("Kneecap (2024)"), which are stripped here.
/// </summary>
public static class TitleMatch
{
    /// <summary>Split a clean title and trailing release year out of a provider catalog title:
    /// "FR| Beaver (La Castrice) [EN] (2024)" -> ("Beaver", 2024); "Kneecap" ->
    /// ("Kneecap", null); "EN - Stranger Things S4" -> ("Stranger Things", null). All trailing
    /// bracketed groups are removed, then short uppercase/digit prefixes followed by -, | or :,
    /// then a trailing season/episode tag.</summary>
    public static (string Title, int? Year) CleanCatalogTitle(string raw)
    {
        var name = raw.Trim();
        int? year = null;
        // Groups are removed from the end inward, and every group that is exactly 19xx or 20xx
        // overwrites year, so the leftmost one wins. For example, "X (2020) (2024)" gives year
        // 2020.
        while (Regex.Match(name, @"[(\[]([^()\[\]]*)[)\]]\s*$") is { Success: true } m)
        {
            var inner = m.Groups[1].Value.Trim();
            if (Regex.IsMatch(inner, @"^(19|20)\d{2}$")) year = int.Parse(inner);
            name = name[..m.Index].Trim();
        }
        // Prefixes are matched case-sensitively and can repeat, so "EN | FR - X" becomes "X". A
        // title that starts with a short uppercase or digit token also loses it, so "300: Rise"
        // becomes "Rise".
        name = Regex.Replace(name, @"^(?:[A-Z0-9]{1,4}\s*[-|:]\s*)+", "").Trim();
        name = Regex.Replace(name, @"\s+S\d{1,2}(E\d{1,3})?$", "", RegexOptions.IgnoreCase).Trim();
        // If stripping leaves nothing, the untouched raw string is returned.
        return (name.Length > 0 ? name : raw, year);
    }

    /// <summary>Fold a title to the catalog key: lowercase, diacritics stripped
    /// ("Mêlée" == "Melee"), non-alphanumeric runs (·, –, &, punctuation) collapsed to
    /// single spaces.</summary>
    public static string Normalize(string s)
    {
        // FormD splits an accented letter into a base letter plus a combining mark, and the loop
        // drops the mark. Letters outside a–z still become spaces below, so a title with no Latin
        // letters or digits folds to "".
        var folded = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in folded)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return Regex.Replace(sb.ToString(), @"[^a-z0-9]+", " ").Trim();
    }

    /// <summary>Fold a provider catalog title to its TMDB-comparable key (CleanCatalogTitle then
    /// Normalize).</summary>
    public static string CatalogKey(string name) => Normalize(CleanCatalogTitle(name).Title);

    /// <summary>Release year of a provider title: the embedded "(2024)", falling back to a
    /// stream's own YYYY-MM-DD release date. Null when neither speaks.</summary>
    public static int? CatalogYear(string name, string? fallbackDate = null)
    {
        if (CleanCatalogTitle(name).Year is { } y) return y;
        // Only the first four characters of the date are parsed.
        return fallbackDate is not null && Regex.IsMatch(fallbackDate, @"^\d{4}-\d{2}-\d{2}")
            ? int.Parse(fallbackDate[..4]) : null;
    }

    /// <summary>Clean-title index for a catalog (CatalogKey-normalized -> items). Titles with an
    /// empty key are skipped.</summary>
    public static Dictionary<string, List<T>> BuildIndex<T>(IEnumerable<T> items, Func<T, string> nameOf)
    {
        var index = new Dictionary<string, List<T>>();
        foreach (var item in items)
        {
            var key = CatalogKey(nameOf(item));
            if (key.Length == 0) continue;
            if (!index.TryGetValue(key, out var bucket)) index[key] = bucket = [];
            bucket.Add(item);
        }
        return index;
    }

    /// <summary>Match the trending chart against a catalog index (from BuildIndex): exact
    /// normalized title ("Kneecap" hits the catalog's "FR| Kneecap"), year-exact when TMDB
    /// carries one and the catalog provides it, else the title's first not-yet-claimed entry.
    /// Each catalog entry is claimed once - no poster appears twice. Result follows trending
    /// rank order.</summary>
    public static List<T> MatchTrending<T>(IEnumerable<TrendingTitle> trending, Dictionary<string, List<T>> index, Func<T, int?> yearOf) where T : class
    {
        var used = new HashSet<T>();
        var matched = new List<T>();
        foreach (var t in trending)
        {
            // Trending titles are only normalized, not cleaned, while catalog keys went through
            // CleanCatalogTitle.
            if (t.Title is null || !index.TryGetValue(Normalize(t.Title), out var entries)) continue;
            var candidates = entries.Where(c => !used.Contains(c)).ToList();
            if (candidates.Count == 0) continue;
            // Without a TMDB year, or with no catalog entry in that year, the first unclaimed
            // entry in catalog order is taken.
            var pick = t.Year is null ? null
                : candidates.FirstOrDefault(c => yearOf(c) is { } yr && yr == t.Year);
            pick ??= candidates[0];
            used.Add(pick);
            matched.Add(pick);
        }
        return matched;
    }
}
