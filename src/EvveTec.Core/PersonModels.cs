namespace EvveTec.Core;

/// <summary>One cast/crew member of a loaded title.</summary>
public sealed record CastMember(
    int Id,
    string Name,
    string Character,
    string? ProfilePath);

/// <summary>Hydrated person detail.</summary>
public sealed record PersonDetails(
    int Id,
    string Name,
    string Biography,
    string? ProfilePath,
    string? Birthday,
    string? PlaceOfBirth,
    string? Department);

/// <summary>A filmography entry.</summary>
public sealed record CreditItem(
    int Id,
    string Title,
    string? PosterPath,
    string? Character,
    string? Year,
    double Popularity);

/// <summary>Filmography split into movies, series and known-for.</summary>
public sealed record PersonCredits(
    List<CreditItem> Movies,
    List<CreditItem> Series,
    List<CreditItem> KnownFor);
