using System.Text.Json.Serialization;

namespace EvveTec.Core {
  // EvveTec.Core/AppState.cs
  // Central app state — single source of truth, persisted to disk.

  public static class AppState
  {
    public static Settings Settings { get; private set; } = Store.Load<Settings>("settings.json", new Settings());
    public static List<Playlist> Playlists { get; private set; } = Store.Load<List<Playlist>>("playlists.json", new());
    public static List<Profile> Profiles { get; private set; } = Store.Load<List<Profile>>("profiles.json", new());
    public static string? ActiveProfileId { get; private set; } = Store.Load<string?>("active-profile.json", null);

    public static List<HistoryEntry> History { get; private set; } = Store.Load<List<HistoryEntry>>("history.json", new());
    // Per-profile data lives in a file scoped by the profile that's active when it's loaded;
    // switching profiles reloads these.
    /// <summary>Per-profile data files. A profile's ID is its filename suffix; profiles
    /// created before that change still use the old unsuffiixed name.</summary>
    static string DataFile(string baseName, string? profileId) =>
      profileId is null ? $"{baseName}.json" : $"{baseName}-{profileId}.json";

    /// <summary>The active profile's id, or null with no profiles yet.</summary>
    static string? DataProfileId()
    {
      if (Profiles.Count == 0) return null;
      var match = Profiles.FirstOrDefault(p => p.Id == ActiveProfileId);
      return (match ?? Profiles[0]).Id;
    }

    static T LoadProfileData<T>(string baseName, Func<T> empty) where T : class
    {
      var pid = DataProfileId();
      // A profile with no data file yet still inherits the old unsuffiixed one (the pre-
      // profiles location) — otherwise an existing Watchlist silently vanishes when
      // profiles are introduced (the "my list didn't carry over" bug).
      var file = DataFile(baseName, pid);
      if (pid is not null && !System.IO.File.Exists(System.IO.Path.Combine(Store.Root, file)))
      {
        if (Profiles[0].Id != pid) return empty();            // only the first/primary profile inherits the old data
        return Store.Load<T>(DataFile(baseName, null), empty());
      }
      return Store.Load<T>(file, empty());
    }
    static void SaveFavorites() => Store.Save(DataFile("favorites", DataProfileId()), Favorites);
    static void SaveResumePoints() => Store.Save(DataFile("resume", DataProfileId()), Resume);
    static void ReloadProfileData()
    {
      Favorites = LoadProfileData<List<FavoriteEntry>>("favorites", () => new List<FavoriteEntry>());
      Resume = LoadProfileData<Dictionary<string, ResumePoint>>("resume", () => new Dictionary<string, ResumePoint>());
    }
    public static List<FavoriteEntry> Favorites { get; private set; } = LoadProfileData<List<FavoriteEntry>>("favorites", () => new());
    public static Dictionary<string, ResumePoint> Resume { get; private set; } = LoadProfileData<Dictionary<string, ResumePoint>>("resume", () => new());
    public static List<HiddenEntry> Hidden { get; private set; } = Store.Load<List<HiddenEntry>>("hidden.json", new());
    public static List<string> SearchHistory { get; private set; } = Store.Load<List<string>>("search-history.json", new());

    // MARK: Search history

    public static void AddSearchTerm(string term)
    {
      term = term.Trim();
      if (term.Length == 0) return;
      SearchHistory.RemoveAll(t => t.Equals(term, StringComparison.OrdinalIgnoreCase));
      SearchHistory.Insert(0, term);
      if (SearchHistory.Count > 12) SearchHistory.RemoveRange(12, SearchHistory.Count - 12);
      Store.Save("search-history.json", SearchHistory);
    }

    public static void ClearSearchHistory()
    {
      SearchHistory.Clear();
      Store.Save("search-history.json", SearchHistory);
    }

    // MARK: Watch time (local Stats — never synced)

    public sealed class WatchStats
    {
      public double TotalSeconds { get; set; }
      public int Sessions { get; set; }
      public HashSet<string> Titles { get; set; } = new();
    }

    public static WatchStats Stats { get; private set; } = Store.Load<WatchStats>("stats.json", new());

    public static void AddWatchSeconds(double seconds, string titleKey)
    {
      Stats.TotalSeconds += seconds;
      Stats.Titles.Add(titleKey);
      Store.Save("stats.json", Stats);
    }

    public static void AddSession()
    {
      Stats.Sessions++;
      Store.Save("stats.json", Stats);
    }

    public static void ResetStats()
    {
      Stats = new WatchStats();
      Store.Save("stats.json", Stats);
    }

    public static void ResetAll()
    {
      Settings = new Settings();
      Favorites.Clear();
      History.Clear();
      Resume.Clear();
      Hidden.Clear();
      SearchHistory.Clear();
      Store.Save("settings.json", Settings);
      SaveFavorites();
      Store.Save("history.json", History);
      SaveResumePoints();
      Store.Save("hidden.json", Hidden);
      Store.Save("search-history.json", SearchHistory);
      ResetStats();
      SettingsChanged?.Invoke();
      WatchDataChanged?.Invoke();
    }

    public static event Action? SettingsChanged;
    public static event Action? PlaylistChanged;
    public static event Action? WatchDataChanged;

    public static Profile? ActiveProfile =>
      Profiles.FirstOrDefault(p => p.Id == ActiveProfileId) ?? Profiles.FirstOrDefault();

    public static Playlist? ActivePlaylist
    {
      get
      {
        var pid = ActiveProfile?.PlaylistId;
        return Playlists.FirstOrDefault(p => p.Id == pid) ?? Playlists.FirstOrDefault();
      }
    }

    public static XtreamCreds? Creds => ActivePlaylist?.Creds;

    public static void UpdateSettings(Action<Settings> change)
    {
      change(Settings);
      Store.Save("settings.json", Settings);
      SettingsChanged?.Invoke();
    }

    public static Playlist AddPlaylist(Playlist p)
    {
      Playlists.Add(p);
      Store.Save("playlists.json", Playlists);
      if (Profiles.Count == 0)
      {
        var me = new Profile { Name = "Me", PlaylistId = p.Id };
        Profiles.Add(me);
        ActiveProfileId = me.Id;
        Store.Save("profiles.json", Profiles);
        Store.Save("active-profile.json", ActiveProfileId);
        EvveTec.Core.Sync.ProfileCreated(me);
      }
      else
      {
        // A profile that never chose a playlist gets this one rather than silently staying
        // on the previously-active playlist — the "next playlist is out of sync" bug.
        var current = ActiveProfile;
        if (current is not null && current.PlaylistId is null)
        {
          current.PlaylistId = p.Id;
          Store.Save("profiles.json", Profiles);
        }
      }
      PlaylistChanged?.Invoke();
      return p;
    }

    public static void RemovePlaylist(string id)
    {
      Playlists.RemoveAll(p => p.Id == id);
      // Profiles left pointing at a now-gone playlist shouldn't carry that orphan id (it
      // made "is this the active playlist?" checks treat an empty list as always current
      // — the "next playlist is out of sync" bug): reassign them to a remaining playlist,
      // or null if there are none left.
      foreach (var profile in Profiles.Where(pr => pr.PlaylistId == id))
        profile.PlaylistId = Playlists.FirstOrDefault()?.Id;
      Store.Save("playlists.json", Playlists);
      Store.Save("profiles.json", Profiles);
      PlaylistChanged?.Invoke();
    }

    public static void SaveProfiles()
    {
      Store.Save("profiles.json", Profiles);
      PlaylistChanged?.Invoke();          // tells every page the roster changed
    }

    /// <summary>Persist profile changes without the playlist-changed event — for the per-
    /// page profile switcher, which already reloads itself and doesn't need the full-page
    /// refresh that event triggers (don't want a screen jump while the host is drilled
    /// inside a category).</summary>
    public static void SaveProfilesQuiet() => Store.Save("profiles.json", Profiles);

    /// <summary>Replace the whole roster from the Profiles page.</summary>
    public static void SetProfiles(List<Profile> next)
    {
      var prevActive = ActiveProfile?.Id;
      Profiles = next;
      if (ActiveProfileId is null || Profiles.All(p => p.Id != ActiveProfileId))
        ActiveProfileId = Profiles.FirstOrDefault()?.Id;
      Store.Save("active-profile.json", ActiveProfileId);
      if (prevActive != ActiveProfile?.Id) ReloadProfileData();
      SaveProfiles();
      if (prevActive != ActiveProfile?.Id) WatchDataChanged?.Invoke();
    }

    /// <summary>Remove a profile, cascading its per-profile data (Watchlist, Continue
    /// watching) so it doesn't sit orphaned on disk, and reassigning the active profile
    /// if that was the one being removed.</summary>
    public static void RemoveProfile(Profile p)
    {
      var wasActive = ActiveProfile?.Id == p.Id;
      Profiles.Remove(p);

      foreach (var baseName in new[] { "favorites", "resume" })
      {
        try { System.IO.File.Delete(System.IO.Path.Combine(Store.Root, DataFile(baseName, p.Id))); }
        catch { /* best effort */ }
      }

      if (wasActive)
      {
        ActiveProfileId = Profiles.FirstOrDefault()?.Id;
        Store.Save("active-profile.json", ActiveProfileId);
        ReloadProfileData();
      }

      EvveTec.Core.Sync.ProfileRemoved(p.RemoteId);
      SaveProfiles();
      if (wasActive) WatchDataChanged?.Invoke();
    }

    public static void SwitchProfile(string id)
    {
      ActiveProfileId = id;
      Store.Save("active-profile.json", id);
      ReloadProfileData();
      PlaylistChanged?.Invoke();
      WatchDataChanged?.Invoke();
      EvveTec.Core.Sync.ProfileSwitched();
    }

    // MARK: Favorites

    public static string KeyOf(ContentKind kind, string id) => $"{kind.ToString().ToLowerInvariant()}:{id}";

    public static bool IsFavorite(ContentKind kind, string id) => Favorites.Any(f => f.Key == KeyOf(kind, id));

    public static void ToggleFavorite(FavoriteEntry e)
    {
      var existing = Favorites.FirstOrDefault(f => f.Key == e.Key);
      if (existing is not null) Favorites.Remove(existing);
      else
      {
        e.AddedAt = Util.NowMs();
        Favorites.Insert(0, e);
      }
      SaveFavorites();
      WatchDataChanged?.Invoke();
      Sync.FavoriteChanged(existing ?? e, existing is null);
    }

    /// <summary>Bulk-add watchlist entries from another device (cross-device sync). Skips any
    /// already in the watchlist. Does not trigger a playlist-changed event.</summary>
    public static void MergeFavorites(IEnumerable<FavoriteEntry> incoming)
    {
      var added = false;
      foreach (var f in incoming)
      {
        if (Favorites.Any(x => x.Key == f.Key)) continue;
        f.AddedAt = f.AddedAt == 0 ? Util.NowMs() : f.AddedAt;
        Favorites.Add(f);
        added = true;
      }
      if (added)
      {
        SaveFavorites();
        WatchDataChanged?.Invoke();
      }
    }

    /// <summary>Bulk-add resume points from another device, keeping the most recent per key.</summary>
    public static void MergeResume(IEnumerable<ResumePoint> incoming)
    {
      var changed = false;
      foreach (var rp in incoming)
      {
        if (!Resume.TryGetValue(rp.Key, out var existing) || existing.UpdatedAt < rp.UpdatedAt)
        {
          Resume[rp.Key] = rp;
          changed = true;
        }
      }
      if (changed)
      {
        SaveResumePoints();
        WatchDataChanged?.Invoke();
      }
    }

    public static void SaveResume(ResumePoint p)
    {
      p.UpdatedAt = Util.NowMs();
      Resume[p.Key] = p;
      if (Resume.Count > 300)
      {
        // Drop the oldest entries.
        var stale = Resume.Values.OrderBy(r => r.UpdatedAt).Take(Resume.Count - 300).Select(r => r.Key).ToList();
        foreach (var k in stale) Resume.Remove(k);
      }
      SaveResumePoints();
      WatchDataChanged?.Invoke();
      Sync.ResumeSaved(p);
    }

    public static ResumePoint? GetResume(string key) => Resume.TryGetValue(key, out var r) ? r : null;

    public static void ClearResume(string key)
    {
      if (Resume.Remove(key))
      {
        SaveResumePoints();
        WatchDataChanged?.Invoke();
      }
    }

    // MARK: History

    public static void AddHistory(HistoryEntry e)
    {
      History.RemoveAll(h => h.Key == e.Key);
      e.WatchedAt = Util.NowMs();
      History.Insert(0, e);
      if (History.Count > 200) History.RemoveRange(200, History.Count - 200);
      Store.Save("history.json", History);
      WatchDataChanged?.Invoke();
    }

    public static void ClearHistory()
    {
      History.Clear();
      Store.Save("history.json", History);
      WatchDataChanged?.Invoke();
    }

    // MARK: Hidden

    public static void HideItem(HiddenEntry e)
    {
      if (Hidden.Any(h => h.Key == e.Key)) return;
      e.HiddenAt = Util.NowMs();
      Hidden.Add(e);
      Store.Save("hidden.json", Hidden);
      WatchDataChanged?.Invoke();
    }

    public static void UnhideItem(string key)
    {
      Hidden.RemoveAll(h => h.Key == key);
      Store.Save("hidden.json", Hidden);
      WatchDataChanged?.Invoke();
    }

    public static HashSet<string> HiddenKeys() => Hidden.Select(h => h.Key).ToHashSet();
  }
}
