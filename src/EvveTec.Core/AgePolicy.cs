using System;
using System.Collections.Generic;

namespace EvveTec.Core;

public static class AgePolicy
{
    /// <summary>
    /// TV ratings share the movie levels, so one comparison covers both: TV-14 (2) under a PG limit
    /// (1) is blocked.
    /// </summary>
    private static readonly Dictionary<string, int> Levels = new()
    {
        // US movies (MPAA rankings), then the TV ladders. Different systems, but the numeric
        // comparison is what we want: G ≤ PG ≤ PG-13 ≤ R ≤ NC-17.
        ["G"] = 0, ["TV-Y"] = 0, ["TV-G"] = 0,
        ["PG"] = 1, ["TV-PG"] = 1, ["TV-Y7"] = 1,
        ["PG-13"] = 2, ["TV-14"] = 2,
        ["R"] = 3, ["TV-MA"] = 3,
        ["NC-17"] = 4,
    };

    // Human labels for the settings picker.
    public static readonly (string Value, string Label)[] Options =
    {
        ("off", "NO LIMIT"),
        ("G", "G"), ("PG", "PG"), ("PG-13", "PG-13"), ("R", "R"),
    };

    /// <summary>
    /// Canonical form of a rating string, or null when we can't map it to a level. "UNRATED",
    /// "NOT RATED", "N/R", "UR", "NR" all mean the rating wasn't provided — same as blank.
    /// </summary>
    public static string Normalize(string raw)
    {
        // Exact lookup after trimming and upper-casing: " pg-13 " becomes "PG-13". A null input
        // reads as blank.
        var u = (raw ?? "").Trim().ToUpperInvariant();
        return Levels.ContainsKey(u) ? u : null;
    }

    /// <summary>Ordinal for <paramref name="age"/>, or -1 for an unknown/unrecognized rating.</summary>
    public static int Level(string age)
    {
        var n = Normalize(age);
        return n == null ? -1 : Levels[n];
    }

    /// <summary>
    /// The limit actually in force, as a rating string. An explicit MaxAgeRating setting wins.
    /// Otherwise it's driven by the active profile, resolved on every call:
    ///   • a Kids profile → "PG";
    ///   • else no limit.
    /// "off" when nothing applies.
    /// </summary>
    public static string EffectiveLimit()
    {
        var s = AppState.Settings;
        // The setting must match a key exactly, so "pg" is ignored and the profile rule applies.
        // An explicit setting wins even over a Kids profile, looser or not.
        if (!string.IsNullOrEmpty(s.MaxAgeRating) && s.MaxAgeRating != "off" && Levels.ContainsKey(s.MaxAgeRating))
            return s.MaxAgeRating;
        return (AppState.ActiveProfile?.IsKids ?? false) ? "PG" : "off";
    }

    /// <summary>True when any age control is in force.</summary>
    public static bool Active => EffectiveLimit() != "off" || AppState.Settings.BlockUnratedTitles;

    /// <summary>True when a rating of <paramref name="age"/> exceeds the effective limit, or is unrated while the unrated block is on.</summary>
    public static bool Blocked(string age)
    {
        if (!Active) return false;
        var lv = Level(age);
        // An unrecognised rating is blocked only by the unrated switch, never by the level limit.
        if (lv < 0) return AppState.Settings.BlockUnratedTitles;
        var lim = EffectiveLimit();
        return lim != "off" && lv > Levels[lim];
    }

    /// <summary>
    /// Everything that changes WHICH titles are blocked, as one comparable string.
    /// </summary>
    public static string Signature => $"a{EffectiveLimit()}u{(AppState.Settings.BlockUnratedTitles ? 1 : 0)}";
}
