/*
 * Declares enumerations for playlist sources, content and download kinds, download and check
 * states, video quality choices, connection methods and a set of named features.
 */
namespace EvveTec.Core;

public enum PlaylistType { Xtream, M3uUrl, M3uLocal }
public enum ContentKind { Live, Movie, Series, Episode }
public enum DownloadKind { Movie, Episode }
public enum DownloadStatus { Downloading, Paused, Completed, Failed }
public enum VideoQuality { Auto, P360, P480, P720, P1080, Best }
public enum CheckState { Pending, Running, Done, Failed }
public enum ConnectMethod { Xtream, M3u, Paste }

/// <summary>
/// Members get implicit values counting up from zero in the order listed, so inserting or
/// reordering names changes the number each one maps to.
/// </summary>
public enum Feature
{
    Search, BufferSettings, Downloads, PlaybackSpeed, StatsForNerds,
    Epg, MultiProfile, AutoPlayNext, ResumeProgress,
}
