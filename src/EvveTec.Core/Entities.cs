/*
 * Plain data types shared across the app: user settings, the providers and profiles a user adds,
 * per-title records for favourites, resume points, history and hidden titles, catalogue items as
 * the provider lists them, and the targets handed to detail, player and person views. Every class
 * is a mutable bag of auto-properties with defaults, so a freshly built object, or one read from
 * JSON that lacks some fields, still holds usable values. Playlist and Profile make their own GUID
 * ids, while catalogue ids stay the provider's strings. Favourites, resume points, history and
 * hidden entries share the Key, Kind, Id and Name fields.
 */
namespace EvveTec.Core;

/// <summary>Everything the user can set, saved as settings.json.</summary>
public sealed class Settings
{
    // Appearance
    public string Theme { get; set; } = "dark";
    public string Accent { get; set; } = "";
    public double FontScale { get; set; } = 1.0;
    public bool BoldText { get; set; }
    public bool ExtraLineSpacing { get; set; }
    public bool ReduceTransparency { get; set; }
    // Playback
    public bool AutoResume { get; set; } = true;
    /// <summary>
    /// 30_000 ms is 30 seconds. Only the default is set here, and any long value is accepted.
    /// </summary>
    public long ResumeThresholdMs { get; set; } = 30_000;
    public bool AutoPlayNext { get; set; } = true;
    public double PlaybackSpeed { get; set; } = 1.0;
    public VideoQuality VideoQuality { get; set; } = VideoQuality.Auto;
    public bool StatsForNerds { get; set; }
    public string PreferredAudioLang { get; set; } = "";
    public string PreferredSubLang { get; set; } = "";
    /// <summary>
    /// PlayerEngine, DefaultAspectRatio, AutoUpdateInterval and similar options are free strings,
    /// not enums, so whatever text settings.json holds is kept as it is.
    /// </summary>
    public string PlayerEngine { get; set; } = "auto";
    public int SeekIntervalSec { get; set; } = 10;
    public string DefaultAspectRatio { get; set; } = "contain";
    public bool ConfirmBeforeExitPlayer { get; set; }
    public string AutoUpdateInterval { get; set; } = "daily";
    // Downloads
    public VideoQuality DownloadQuality { get; set; } = VideoQuality.Auto;
    public int DownloadSpeedLimitKBps { get; set; }
    public string? DownloadFolder { get; set; }
    // Parental
    public string? ParentalPin { get; set; }
    public bool HideAdult { get; set; }
    public string MaxAgeRating { get; set; } = "off";
    public bool BlockUnratedTitles { get; set; }
    public bool KidsPinLock { get; set; }
    public bool ParentalSettingsLocked { get; set; }
    public bool PlaylistsPinLock { get; set; }
    public bool DownloadsPinLock { get; set; }
    public bool AdvancedPinLock { get; set; }
    public bool ProfileDeletePinLock { get; set; }
    /// <summary>
    /// Minutes. Parental.BlockedReason treats 0 or less as no limit. Otherwise it blocks once
    /// today's watched seconds reach this value times 60, so 45 blocks at 2700 seconds.
    /// </summary>
    public int KidsDailyLimitMin { get; set; }
    /// <summary>
    /// Parental reads this as two 12-hour times joined by a hyphen, such as "9pm-7am". "off", or
    /// anything it cannot parse, means no bedtime.
    /// </summary>
    public string KidsBedtime { get; set; } = "off";
    // Licence, account and services
    public string? LicenseKey { get; set; }
    public string? LicenseServerUrl { get; set; }
    public bool FreeTierChosen { get; set; }
    public string? LegalNoticeSeen { get; set; }
    public string? UpdateDismissedVersion { get; set; }
    public string? TmdbApiKey { get; set; }
    /// <summary>
    /// Each TMDB and OMDb key has a plain value and a Default twin, and this class treats them as
    /// independent nullable strings.
    /// </summary>
    public string? TmdbApiKeyDefault { get; set; }
    public string? OmdbApiKeyDefault { get; set; }
    public string? OmdbApiKey { get; set; }
    public bool AnalyticsEnabled { get; set; } = true;
}

/// <summary>One provider the user added: an Xtream login, an M3U URL or a pasted/local M3U.</summary>
public sealed class Playlist
{
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens. The initializer runs on every construction,
    /// so an object read from JSON keeps a new random id only when the JSON has no id; a stored id
    /// replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to the enum's zero member. Nothing here checks that Creds, Url or M3u matches the
    /// chosen type.
    /// </summary>
    public PlaylistType Type { get; set; }
    public XtreamCreds? Creds { get; set; }
    public string? Url { get; set; }
    public string? M3u { get; set; }
}

public sealed class Profile
{
    /// <summary>
    /// Same id scheme as Playlist.Id: a new GUID in "N" format unless a stored value overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Avatar { get; set; }
    public bool IsKids { get; set; }
    public string? Pin { get; set; }
    /// <summary>
    /// Holds a Playlist.Id as a plain string, or null. Nothing here checks that the playlist
    /// exists.
    /// </summary>
    public string? PlaylistId { get; set; }
    /// <summary>The account's twin of this profile, once linked.</summary>
    public string? RemoteId { get; set; }
}

public sealed class FavoriteEntry
{
    public string Key { get; set; } = "";
    public ContentKind Kind { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? Url { get; set; }
    public string? ParentId { get; set; }
    public long AddedAt { get; set; }
}

public sealed class ResumePoint
{
    public string Key { get; set; } = "";
    public ContentKind Kind { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? Url { get; set; }
    public string? ParentId { get; set; }
    /// <summary>
    /// Nullable here, unlike Episode.SeasonNumber, so a resume point can be saved without season or
    /// episode numbers.
    /// </summary>
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public long PositionMs { get; set; }
    /// <summary>
    /// Null when the length is unknown. PositionMs is not nullable and defaults to 0.
    /// </summary>
    public long? DurationMs { get; set; }
    public bool Completed { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class HistoryEntry
{
    public string Key { get; set; } = "";
    public ContentKind Kind { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? ParentId { get; set; }
    public string? Url { get; set; }
    public long WatchedAt { get; set; }
}

public sealed class HiddenEntry
{
    public string Key { get; set; } = "";
    public ContentKind Kind { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long HiddenAt { get; set; }
}

/// <summary>A tile on a rail or grid: a film, a series or a channel.</summary>
public sealed class PosterItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public ContentKind Kind { get; set; }
    /// <summary>
    /// Non-null with an empty default, unlike the nullable DownloadUrl beside it.
    /// </summary>
    public string Url { get; set; } = "";
    public string? DownloadUrl { get; set; }
    public string? ParentId { get; set; }
    public string? ContainerExtension { get; set; }
    public string? Added { get; set; }
    public string? Rating { get; set; }
    public string? Age { get; set; }
    public string? Subtitle { get; set; }
    public string? Badge { get; set; }
}

public sealed class Channel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? EpgChannelId { get; set; }
    public string? GroupTitle { get; set; }
    public string? CategoryId { get; set; }
    public string? DirectUrl { get; set; }
    public string? Added { get; set; }
}

public sealed class Movie
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? CategoryId { get; set; }
    /// <summary>
    /// Holds a list alongside the single CategoryId, and either may be null.
    /// </summary>
    public List<string>? CategoryIds { get; set; }
    public string? Rating { get; set; }
    public string? Age { get; set; }
    public string? Added { get; set; }
    public string? ContainerExtension { get; set; }
    public string? DirectSource { get; set; }
}

public sealed class Series
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? CategoryId { get; set; }
    public List<string>? CategoryIds { get; set; }
    public string? Rating { get; set; }
    public string? Age { get; set; }
    public string? Plot { get; set; }
    public string? Genre { get; set; }
    public string? Cast { get; set; }
    public string? Director { get; set; }
    public string? ReleaseDate { get; set; }
    public string? LastModified { get; set; }
}

public sealed class Episode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A season number is always present (0 by default), while the episode number may be missing.
    /// </summary>
    public int SeasonNumber { get; set; }
    public int? EpisodeNum { get; set; }
    public string? ContainerExtension { get; set; }
    public string? DirectSource { get; set; }
    public string? Plot { get; set; }
    public string? Image { get; set; }
    public int? DurationSecs { get; set; }
}

public sealed class SeriesSeason
{
    public int SeasonNumber { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate or add without a null
    /// check.
    /// </summary>
    public List<Episode> Episodes { get; set; } = new();
}

/// <summary>
/// A positional record, so two categories with the same Id and Name compare equal.
/// </summary>
public sealed record Category(string Id, string Name);

/// <summary>A film's (or series') detail from the provider.</summary>
public sealed class VodInfo
{
    public string? Plot { get; set; }
    public string? Cast { get; set; }
    public string? Director { get; set; }
    public string? Genre { get; set; }
    public string? ReleaseDate { get; set; }
    public string? Rating { get; set; }
    public int? DurationSecs { get; set; }
    public string? ContainerExtension { get; set; }
    public string? DirectSource { get; set; }
    public string? DownloadUrl { get; set; }
}

/// <summary>One programme of a channel's guide; times in Unix ms.</summary>
public sealed class EpgEvent
{
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// Unix milliseconds. Epg.FetchNowNext multiplies the provider's second timestamps by 1000 and
    /// treats End as exclusive when it picks the current programme.
    /// </summary>
    public long Start { get; set; }
    public long End { get; set; }
}

/// <summary>What a channel shows now and next, with its whole short guide.</summary>
public sealed class NowNext
{
    /// <summary>
    /// Null when no listing covers the present moment, for example with an empty guide or a gap
    /// between programmes.
    /// </summary>
    public EpgEvent? Now { get; set; }
    /// <summary>
    /// FetchNowNext fills this with every listing the provider returned, sorted by Start.
    /// </summary>
    public List<EpgEvent> All { get; set; } = new();
}

/// <summary>One of a title's alternative streams (e.g. another audio language).</summary>
public sealed class PlaybackVersion
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Language { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class DetailTarget
{
    public ContentKind Kind { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string? ContainerExtension { get; set; }
    public string? CategoryId { get; set; }
}

public sealed class PlayTarget
{
    public ContentKind Kind { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Logo { get; set; }
    public string? ParentId { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public string? ContainerExtension { get; set; }
    public string? DownloadUrl { get; set; }
    public long StartMs { get; set; }
    /// <summary>
    /// Points to another PlayTarget, so targets can form a chain, and each link may carry its own
    /// Next.
    /// </summary>
    public PlayTarget? Next { get; set; }
}

public sealed class PersonTarget
{
    public int TmdbId { get; set; }
    public string Name { get; set; } = "";
    public string? ProfilePath { get; set; }
}

/// <summary>A newer app version the EvveTec server offers.</summary>
public sealed class UpdateInfo
{
    public string Latest { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Notes { get; set; }
    public bool Required { get; set; }
}

/// <summary>What the user typed on the onboarding form.</summary>
public sealed class ConnectInput
{
    /// <summary>
    /// Every field is nullable, and nothing in this class says which ones must be filled together.
    /// </summary>
    public string? Name { get; set; }
    public string? Host { get; set; }
    public string? User { get; set; }
    public string? Pass { get; set; }
    public string? Url { get; set; }
    public string? Paste { get; set; }
}

/// <summary>A connect failure whose message the user reads.</summary>
public sealed class ConnectError(string message) : Exception(message);

/// <summary>One step shown while connecting.</summary>
public sealed record Check(string Label, CheckState State);
