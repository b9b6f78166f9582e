/*
 * Runs playback through LibVLC behind the same player chrome, either as the chosen engine or when
 * the Windows engine fails. Small engine-neutral helpers (position, playing state, seek, pause,
 * rate, mute) check whether a VLC player exists and route to it or to the Windows MediaPlayer, so
 * the rest of the view never branches itself. StartVlc clears both engines and builds a VideoView,
 * then creates the LibVLC objects only once that view reports it is initialized. Hook forwards VLC
 * events to the UI thread. VlcTeardown nulls the fields at once and disposes the native objects on
 * background tasks.
 */
using Windows.Media.Playback;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvveTec.Core;

namespace EvveTec.Ui;

// ---------------------------------------------------------------------------
// VLC engine — used when the settings ask for it, or as a fallback for streams
// the Windows engine can't play. Same chrome and progress saving, VLC underneath.
// ---------------------------------------------------------------------------
public sealed partial class PlayerView
{
    /// <summary>
    /// Process-wide: LibVLCSharp's core is initialized once, however many player views are opened.
    /// </summary>
    static bool vlcCoreReady;
    LibVLC? libvlc;
    LibVLCSharp.Shared.MediaPlayer? vlc;
    LibVLCSharp.Platforms.Windows.VideoView? vlcView;
    bool vlcOpened;
    Media? vlcMedia;
    /// <summary>
    /// VLC counts as the active engine exactly while a VLC player object exists; VlcTeardown clears
    /// it to hand control back to the Windows side.
    /// </summary>
    bool Vlc => vlc != null;

    /// <summary>
    /// Negative VLC times are clamped to 0; with neither engine present the position is 0.
    /// </summary>
    long PosMs() => Vlc ? Math.Max(0, vlc!.Time) : (player is { } p ? (long)p.PlaybackSession.Position.TotalMilliseconds : 0);
    bool IsPlayingNow() => Vlc ? vlc!.IsPlaying : player?.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;
    bool HasPlayer => Vlc || player != null;

    void SeekMs(long ms)
    {
        if (Vlc) { vlc!.Time = ms; } else if (player != null) { player.PlaybackSession.Position = TimeSpan.FromMilliseconds(ms); }
    }

    void PausePlayback()
    {
        if (Vlc) { vlc!.SetPause(true); } else { player?.Pause(); }
    }

    void ResumePlayback()
    {
        if (Vlc) { vlc!.Play(); } else { player?.Play(); }
    }

    /// <summary>
    /// The rate is stored first so a later engine start can reapply it: Start sets it on each new
    /// Windows player, and the first VLC Playing event applies it when it differs from 1.
    /// </summary>
    void SetRate(double r)
    {
        rate = r;
        if (Vlc) { vlc!.SetRate((float)r); }
        else if (player != null) { player.PlaybackSession.PlaybackRate = r; }
    }

    void ToggleMute()
    {
        if (Vlc) { vlc!.Mute = !vlc.Mute; volGlyph.Glyph = vlc.Mute ? "\uE74F" : "\uE767"; }
        else if (player != null) { player.IsMuted = !player.IsMuted; volGlyph.Glyph = player.IsMuted ? "\uE74F" : "\uE767"; }
    }

    /// <summary>
    /// Acts only while VLC is the engine; the constructor's own handler covers the Windows player.
    /// The 0–100 slider value goes straight to VLC's integer volume, and raising it above 0 lifts
    /// mute.
    /// </summary>
    void InitVlcHooks()
    {
        volume.ValueChanged += (_, e) =>
        {
            if (!Vlc) { return; }
            vlc!.Volume = (int)e.NewValue;
            if (vlc.Mute && e.NewValue > 0) { vlc.Mute = false; volGlyph.Glyph = "\uE767"; }
        };
    }

    /// <summary>
    /// Any engine setting other than "windows" allows the fallback, while only "vlc" makes VLC the
    /// first choice.
    /// </summary>
    bool WantsVlcFirst => S.PlayerEngine == "vlc";
    bool AllowVlcFallback => S.PlayerEngine != "windows";

    Task StartVlc(string source, bool isLocal)
    {
        // Set before anything can fail, so TryVlcFallback and CheckNoPicture never hand the same
        // view to VLC twice.
        triedVlc = true;
        Store.Log($"start vlc source={source} local={isLocal}");
        try
        {
            // Both engines are torn down first, so a retry or version switch that lands here never
            // leaves two players running.
            TearDownPlayer();
            VlcTeardown();
            if (!vlcCoreReady)
            {
                LibVLCSharp.Shared.Core.Initialize();
                vlcCoreReady = true;
            }
            vlcView = new LibVLCSharp.Platforms.Windows.VideoView
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            // LibVLC needs the swap-chain options the view only supplies once initialized, so the
            // library, player and media are all created inside this callback; failures here are
            // marshalled to the UI thread.
            vlcView.Initialized += (_, e) =>
            {
                try
                {
                    libvlc = new LibVLC(false, e.SwapChainOptions);
                    vlc = new LibVLCSharp.Shared.MediaPlayer(libvlc);
                    vlcView.MediaPlayer = vlc;
                    vlc.Volume = (int)volume.Value;
                    Hook(vlc);
                    // Local downloads open as file paths and remote streams as URIs; a malformed
                    // remote URL throws into the catch and is reported as VlcInit.
                    vlcMedia = isLocal ? new Media(libvlc, source, FromType.FromPath)
                                       : new Media(libvlc, new Uri(source));
                    // More network caching for live streams.
                    vlcMedia.AddOption(target.Kind == ContentKind.Live
                        ? ":network-caching=3000" : ":network-caching=1500");
                    vlc.Play(vlcMedia);
                    saveTimer.Start();
                    ApplyAspect();
                }
                catch (Exception ex)
                {
                    Ui_(() => OnFailed(ex.Message, "VlcInit"));
                }
            };
            // The VLC surface is placed directly after the hidden Windows element in the child
            // order, so the chrome and overlays added later still draw on top of it.
            video.Visibility = Visibility.Collapsed;
            Children.Insert(Children.IndexOf(video) + 1, vlcView);
            var key = AppState.KeyOf(target.Kind, target.Id);
            // History is recorded as soon as the engine is set up, before VLC confirms playback;
            // live channels are never added.
            if (target.Kind != ContentKind.Live)
            {
                AppState.AddHistory(new HistoryEntry
                {
                    Key = key, Kind = target.Kind, Id = target.Id, Name = target.Name,
                    Logo = target.Logo, ParentId = target.ParentId, Url = target.Url,
                });
            }
        }
        catch (Exception ex)
        {
            OnFailed(ex.Message, "VlcInit");
        }
        // All the work above is synchronous; the Task return only lets Start await this path the
        // same way as the Windows one.
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>VLC reports events on its own threads; everything is marshalled to the UI
    /// thread before touching UI or model state.</summary>
    void Hook(LibVLCSharp.Shared.MediaPlayer p)
    {
        p.Playing += (_, _) => Ui_(() =>
        {
            playGlyph.Glyph = "\uE769";
            spinner.Visibility = Visibility.Collapsed;
            errorBox.Visibility = Visibility.Collapsed;
            hideTimer.Stop();
            hideTimer.Start();
            // vlcOpened makes this block run once per VLC session; later Playing events, such as
            // after a pause, only refresh the glyph, spinner and hide timer.
            if (!vlcOpened)
            {
                vlcOpened = true;
                // A length of 0 or less keeps any duration already learned, such as the one from
                // the warm-up reply.
                if (p.Length > 0) { durationMs = p.Length; }
                if (startMs > 0 && target.Kind != ContentKind.Live)
                {
                    p.Time = startMs;
                    Nav.ShowToast("Resumed at " + Util.FmtClock(startMs));
                }
                if (Math.Abs(rate - 1) > 0.01) { p.SetRate((float)rate); }
                ScheduleLanguagePrefs();
                ShowControls();
            }
        });
        p.Paused += (_, _) => Ui_(() => { playGlyph.Glyph = "\uE768"; SetControls(true); });
        // The spinner shows only while the cache is below 100 and VLC is not already playing, so
        // brief refills during playback stay hidden.
        p.Buffering += (_, e) => Ui_(() => spinner.Visibility = e.Cache < 100 && !p.IsPlaying ? Visibility.Visible : Visibility.Collapsed);
        p.LengthChanged += (_, e) => Ui_(() => { if (e.Length > 0) { durationMs = e.Length; } });
        p.TimeChanged += (_, _) => Ui_(OnPosition);
        p.EndReached += (_, _) => Ui_(OnEnded);
        p.EncounteredError += (_, _) => Ui_(() => OnFailed("This stream couldn't be opened.", "VlcError"));
    }

    /// <summary>Hands the current stream over to VLC, once, when the settings allow it.</summary>
    bool TryVlcFallback()
    {
        // Returns false with no side effects when VLC was already tried, the setting forbids it,
        // or no URL was resolved; callers then show the error themselves.
        if (triedVlc || !AllowVlcFallback || string.IsNullOrEmpty(currentUrl)) { return false; }
        spinner.Visibility = Visibility.Visible;
        errorBox.Visibility = Visibility.Collapsed;
        // Cleared so a later VLC failure can pass OnFailed's guard and show its own error.
        failed = false;
        Nav.ShowToast("Switching to the VLC engine for this stream…");
        _ = StartVlc(currentUrl, usingLocal);
        return true;
    }

    // ---------------------------------------------------------------- menus

    void VlcAudioMenu()
    {
        var actions = new List<MenuAction>();
        foreach (var v in versions)
        {
            actions.Add(new MenuAction(v.Label.ToUpperInvariant(), () => SwitchVersion(v),
                activeVersion?.Id == v.Id ? "ACTIVE" : null));
        }
        // Tracks with negative ids are left out; the ACTIVE hint marks the track whose id matches
        // VLC's current one.
        int active = vlc!.AudioTrack;
        foreach (var t in vlc.AudioTrackDescription.Where(t => t.Id >= 0))
        {
            int id = t.Id;
            string label = t.Name;
            actions.Add(new MenuAction((t.Name ?? $"Track {id}").ToUpperInvariant(), () =>
            {
                vlc.SetAudioTrack(id);
                // Only the label is passed, so the remembered language is derived from the track
                // name.
                RememberAudio(null!, label);
            }, active == id ? "ACTIVE" : null));
        }
        if (actions.Count == 0)
        {
            Nav.ShowToast("No alternative audio for this title");
            return;
        }
        PlayerMenu("AUDIO", actions);
    }

    void VlcSubsMenu()
    {
        // The OFF entry always comes first, which is why a list of one or fewer entries means the
        // stream has no subtitle tracks.
        var actions = new List<MenuAction>
        {
            new("OFF", () => { vlc!.SetSpu(-1); RememberSubs(null, true); }, vlc!.Spu < 0 ? "ACTIVE" : null),
        };
        foreach (var t in vlc.SpuDescription.Where(t => t.Id >= 0))
        {
            int id = t.Id;
            string label = t.Name;
            actions.Add(new MenuAction((t.Name ?? $"Subtitle {id}").ToUpperInvariant(),
                () => { vlc.SetSpu(id); RememberSubs(label, false); },
                vlc.Spu == id ? "ACTIVE" : null));
        }
        if (actions.Count <= 1)
        {
            Nav.ShowToast("No subtitles available for this title");
            return;
        }
        PlayerMenu("SUBTITLES", actions);
    }

    void ApplyVlcAspect()
    {
        if (vlc == null || vlcView == null) { return; }
        // The view's own size as a "W:H" string, e.g. 1280×720 becomes "1280:720"; before layout
        // it stays null. Both properties are reset first, then stretch forces that ratio and cover
        // crops to it, while contain leaves VLC's defaults.
        string native = vlcView.ActualWidth > 0 && vlcView.ActualHeight > 0
            ? $"{(int)vlcView.ActualWidth}:{(int)vlcView.ActualHeight}" : null!;
        vlc.AspectRatio = null!;
        vlc.CropGeometry = null!;
        switch (aspectModes[aspectIdx])
        {
            case "stretch": vlc.AspectRatio = native!; break;
            case "cover": vlc.CropGeometry = native!; break;
        }
    }

    string VlcStats()
    {
        var p = vlc!;
        var track = p.Media?.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video);
        var stats = p.Media?.Statistics;
        // The first video track's width and height, or a dash when none is reported.
        string res = track is { } t ? $"{t.Data.Video.Width}×{t.Data.Video.Height}" : "—";
        // The source line shows only the host of a remote URL; the bitrate figure is VLC's input
        // bitrate multiplied by 8000, and missing statistics print as 0.
        return
            $"Engine     VLC\n" +
            $"Source     {(usingLocal ? "local file" : (Uri.TryCreate(currentUrl, UriKind.Absolute, out var u) ? u.Host : "—"))}\n" +
            $"Resolution {res}\n" +
            $"State      {p.State}\n" +
            $"Bitrate    {(stats?.InputBitrate ?? 0) * 8000:0} kbps  Dropped {stats?.LostPictures ?? 0}\n" +
            $"Rate       {p.Rate:0.##}×\n" +
            $"Position   {Util.FmtClock(PosMs())} / {Util.FmtClock(durationMs)}";
    }

    void VlcTeardown()
    {
        try
        {
            if (vlcView != null) { Children.Remove(vlcView); }
            if (vlc != null)
            {
                // The field is cleared before the background Stop and Dispose, so Vlc reads false
                // at once and no helper reaches a player that is being disposed.
                var p = vlc;
                vlc = null;
                // Stop and dispose off the UI thread.
                System.Threading.Tasks.Task.Run(() => { try { p.Stop(); p.Dispose(); } catch { } });
            }
            // The media is disposed on the calling thread, while the player and library go to
            // background tasks whose exceptions are swallowed.
            vlcMedia?.Dispose();
            vlcMedia = null;
            if (libvlc != null)
            {
                var lv = libvlc;
                libvlc = null;
                System.Threading.Tasks.Task.Run(() => { try { lv.Dispose(); } catch { } });
            }
            vlcView = null;
            // Reset so the next VLC session runs its first-Playing setup again.
            vlcOpened = false;
            // Show the Windows engine's surface again.
            video.Visibility = Visibility.Visible;
        }
        catch { }
    }
}
