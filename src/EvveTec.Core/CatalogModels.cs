using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvveTec.Core;

/// <summary>Catalog cache envelope: the lists plus the credential key they were built under.</summary>
public sealed class Catalogs
{
    public List<Movie> Movies { get; init; } = new();
    public List<Series> Series { get; init; } = new();
    public List<Channel> Channels { get; init; } = new();
    public string CredsKey { get; init; } = "";
    public DateTime FetchedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>Everything the home rails need in one bundle, hero selection included.</summary>
public sealed class HomeRails
{
    public PosterItem Hero { get; set; }
    public List<PosterItem> TopMovies { get; set; } = new();
    public List<PosterItem> TopSeries { get; set; } = new();
    public List<PosterItem> NewMovies { get; set; } = new();
    public List<PosterItem> NewSeries { get; set; } = new();
    public List<PosterItem> UpdatedSeries { get; set; } = new();
    public List<PosterItem> NewChannels { get; set; } = new();
    public long FetchedAt { get; set; }
    public string CredsKey { get; set; } = "";
}

/// <summary>
/// Adult-content heuristic. Matches a name/title only when a token looks explicitly adult (word boundaries, so it doesn't
/// hit "Essex"/"Expert"/"Sussex"). Name-only. Hiding applies when HideAdult is set or the active profile is a Kids profile.
/// </summary>
public static class Adult
{
    /// <summary>
    /// A word character may not come right before or after the match, so "XXX Gold" matches but
    /// "Sussex" and "Adults" don't. .NET's \w is Unicode-aware, which keeps the Cyrillic stem
    /// whole-word too.
    /// </summary>
    private static readonly Regex Re = new(
        @"\b(adult|adultos|xxx|18\+|porn|porno|erotic|erótica|erotica|взросл\w*|adulto|nackt|sex|hardcore|softcore|nude)(?!\w)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Null or empty names are never adult.
    /// </summary>
    public static bool IsAdultName(string n) => !string.IsNullOrEmpty(n) && Re.IsMatch(n);

    // The single place HideAdult/kids-mode is decided.
    public static bool ShouldHide() => AppState.Settings.HideAdult || (AppState.ActiveProfile?.IsKids ?? false);
    /// <summary>
    /// With hide off, the same list instance is returned, not a copy.
    /// </summary>
    public static List<T> Filter<T>(List<T> items, Func<T, string> name, bool hide) =>
        hide ? items.Where(i => !IsAdultName(name(i))).ToList() : items;
}
