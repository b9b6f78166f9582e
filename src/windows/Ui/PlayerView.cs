/*
 * Builds the full-screen player around a MediaPlayerElement: top and bottom chrome, overlays for
 * skip, stats, errors and kids-mode blocks, plus keyboard, pointer and wheel input. Loaded calls
 * Start, which picks the resume position, prefers a downloaded copy and warms remote streams, then
 * starts either the Windows MediaPlayer or VLC. Engine events come back through Ui_, which drops
 * them once the view is closed. A 5 s save timer drives progress saving, stats, the no-picture
 * check that hands a stream to VLC, and the watch-time and parental counters. Close asks
 * navigation to remove the view, and Unloaded runs Teardown to stop the timers and dispose both
 * engines.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;

namespace EvveTec.Ui;

/// <summary>
/// The fullscreen player: MediaPlayerElement + custom chrome. Auto-hiding top / bottom
/// bars, spacebar / seek keys, a next-episode button in the final 25 s, 5 s save ticks for
/// resume and watch progress, and a Stats-for-nerds overlay.
/// </summary>
public sealed partial class PlayerView : Grid
{
    readonly PlayTarget target;
    readonly Settings S = AppState.Settings;
    readonly MediaPlayerElement video = new()
    {
        AreTransportControlsEnabled = false,
        Stretch = Stretch.Uniform,
    };

    /// <summary>
    /// The player currently attached to the element; it is null before Start or after
    /// TearDownPlayer, which is how the helpers tell that the Windows engine is absent.
    /// </summary>
    MediaPlayer? player => video.MediaPlayer;
    /// <summary>
    /// The playback item built from the source; its audio and timed-metadata track lists feed the
    /// menus and the language preferences.
    /// </summary>
    MediaPlaybackItem? item;

    readonly Grid chrome = new();
    readonly TextBlock title;
    readonly TextBlock subtitle;
    readonly TextBlock timeLeft;
    readonly TextBlock timeRight;
    readonly TextBlock errorText;
    readonly TextBlock statsText;
    /// <summary>
    /// The slider works in thousandths of the duration rather than in milliseconds, so its range
    /// stays fixed whatever the title's length.
    /// </summary>
    readonly Slider seek = new() { Minimum = 0, Maximum = 1000, StepFrequency = 1, Height = 32 };
    readonly Grid errorBox = new() { Visibility = Visibility.Collapsed };
    readonly Grid blockedBox = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock blockedTitle;
    readonly TextBlock blockedBody;
    /// <summary>
    /// Makes sure a retry or version switch through Start counts only one session per view.
    /// </summary>
    bool sessionCounted;
    readonly ProgressRing spinner = new()
    {
        IsActive = true,
        Width = 56,
        Height = 56,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
    readonly Border statsBox;
    readonly FontIcon playGlyph;
    readonly FontIcon volGlyph;
    readonly Slider volume = new() { Minimum = 0, Maximum = 100, Value = 100, Width = 90, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The chrome hides 3.2 s after the last activity, but only while playback is running and the
    /// user isn't scrubbing.
    /// </summary>
    readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromSeconds(3.2) };
    /// <summary>
    /// Also the unit of watch-time and parental accounting: each tick while playing adds 5 seconds.
    /// </summary>
    readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    bool controlsVisible = true;
    bool scrubbing;
    bool ended;
    bool failed;
    /// <summary>
    /// Set only by Teardown; Ui_, the sleep timer, the language retry and Start after its warm-up
    /// await all check it.
    /// </summary>
    bool closed;
    /// <summary>
    /// 0 means unknown: slider seeks are ignored and SeekBy does not clamp to the end until a
    /// length arrives.
    /// </summary>
    long durationMs;
    /// <summary>
    /// Starts at -1, so the first save at or after 1 s is never mistaken for a repeat of the
    /// previous one.
    /// </summary>
    long lastSavedMs = -1;
    /// <summary>
    /// Position to seek to once the engine opens; 0 means start from the beginning.
    /// </summary>
    long startMs;
    string currentUrl = "";

    static readonly string[] aspectModes = { "contain", "cover", "stretch" };
    int aspectIdx;
    double rate = 1;
    List<PlaybackVersion> versions = new();
    PlaybackVersion? activeVersion;
    bool usingLocal;
    /// <summary>
    /// Consecutive save ticks counted by CheckNoPicture for its two fallback rules; each counter
    /// resets when its condition stops holding.
    /// </summary>
    int noPictureTicks;
    int idleTicks;

    public PlayerView(PlayTarget target)
    {
        this.target = target;
        Background = Theme.Brush("#000000");
        var c = Theme.P;

        // An unknown default aspect makes IndexOf return -1, which Math.Max turns into 0, the
        // contain mode.
        aspectIdx = Math.Max(0, Array.IndexOf(aspectModes, S.DefaultAspectRatio));
        ApplyAspect();
        // A missing or non-positive speed becomes 1, and the result is kept between 0.25 and 4;
        // e.g. 6 becomes 4.
        rate = Math.Clamp(S.PlaybackSpeed <= 0 ? 1 : S.PlaybackSpeed, 0.25, 4);

        // The video element is the first child, so everything added later draws above it.
        Children.Add(video);

        // ---- top bar: back, title, favourite
        title = Ui.Text(target.Name, 18, "extra", "#f3f2f2", kerning: -0.02, maxLines: 1);
        subtitle = Ui.Text(SubtitleText(), 11, "semi", "rgba(243,242,242,0.6)", kerning: 0.06, maxLines: 1);
        var back = Ui.RoundButton(Ui.Icon("back", 15, "#f3f2f2"), "Back", 42, AskClose);
        var top = new Grid
        {
            Background = Gradient(180, "rgba(0,0,0,0.75)", "rgba(0,0,0,0)"),
            Padding = new Thickness(24, 18, 24, 40),
            VerticalAlignment = VerticalAlignment.Top,
            ColumnSpacing = 16,
        };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(back);
        var titleBox = Ui.VStack(2, title, subtitle);
        titleBox.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(titleBox, 1);
        top.Children.Add(titleBox);

        if (target.Kind != ContentKind.Live)
        {
            // Live channels get no favourite button; the heart's filled state reflects the stored
            // favourite and is rebuilt after each toggle.
            var favBtn = Ui.RoundButton(Ui.Icon("heart", 15, "#f3f2f2", AppState.IsFavorite(target.Kind, target.Id)), "Favourite", 42);
            favBtn.Click += () =>
            {
                AppState.ToggleFavorite(new FavoriteEntry
                {
                    Key = AppState.KeyOf(target.Kind, target.Id),
                    Kind = target.Kind,
                    Id = target.Id,
                    Name = target.Name,
                    Logo = target.Logo,
                    ParentId = target.ParentId,
                    Url = target.Url,
                });
                favBtn.Child = Ui.Icon("heart", 15, "#f3f2f2", AppState.IsFavorite(target.Kind, target.Id));
            };
            Grid.SetColumn(favBtn, 2);
            top.Children.Add(favBtn);
        }

        chrome.Children.Add(top);

        // ---- bottom bar: scrubber, transport, volume, menus
        timeLeft = Ui.Text("0:00", 12, "semi", "#f3f2f2", kerning: 0.04);
        // Live streams show a LIVE label in the accent colour instead of a duration, and they have
        // no seek bar.
        timeRight = Ui.Text(target.Kind == ContentKind.Live ? "LIVE" : "0:00", 12, "semi",
            target.Kind == ContentKind.Live ? c.Accent : "#f3f2f2", kerning: 0.04);
        seek.Foreground = Theme.Brush(c.Accent);
        seek.Visibility = target.Kind == ContentKind.Live ? Visibility.Collapsed : Visibility.Visible;
        // Registered with handledEventsToo set because the Slider handles pointer events itself,
        // so ordinary handlers would not fire. Pressing starts scrubbing, and releasing or losing
        // capture seeks once.
        seek.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => scrubbing = true), true);
        seek.AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => { scrubbing = false; SeekToSlider(); }), true);
        seek.AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => { if (scrubbing) { scrubbing = false; SeekToSlider(); } }), true);
        // While scrubbing, the left clock previews the target time; e.g. a value of 250 on a
        // one-hour title shows 15:00.
        seek.ValueChanged += (_, _) =>
        {
            if (scrubbing)
            {
                timeLeft.Text = Util.FmtClock((long)(seek.Value / 1000.0 * durationMs));
            }
        };

        playGlyph = Ui.Icon("pause", 22, "#f3f2f2");
        var playBtn = new Tap(playGlyph, 0.82)
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
            Background = Theme.Brush(c.Accent),
        }.Named("Play or pause");
        playGlyph.Foreground = Theme.Brush(c.AccentText);
        playBtn.Click += TogglePlay;

        var transport = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Skip buttons flank play/pause except on live channels.
        if (target.Kind != ContentKind.Live) { transport.Children.Add(Skip(-1)); }
        transport.Children.Add(playBtn);
        if (target.Kind != ContentKind.Live) { transport.Children.Add(Skip(1)); }
        if (target.Next != null)
        {
            var next = Ui.RoundButton(Ui.Icon("next", 15), "Next episode", 42, PlayNext);
            transport.Children.Add(next);
        }

        volGlyph = Ui.Icon("volume", 16);
        // Wires the VLC side of the volume slider; the Windows side is the handler further down.
        InitVlcHooks();
        var mute = new Tap(volGlyph, 0.82) { Width = 38, Height = 38, CornerRadius = new CornerRadius(19) }.Named("Mute");
        // Two click handlers are attached: the first toggles VLC when it is the engine, and the
        // second toggles the Windows player when one is attached.
        mute.Click += () => { if (Vlc) ToggleMute(); };
        mute.Click += () =>
        {
            if (player != null)
            {
                player.IsMuted = !player.IsMuted;
                volGlyph.Glyph = player.IsMuted ? "\uE74F" : "\uE767";
            }
        };
        volume.Foreground = Theme.Brush(c.Accent);
        volume.ValueChanged += (_, e) =>
        {
            if (player != null)
            {
                // The 0–100 slider maps to the Windows player's 0.0–1.0 volume; raising it above 0
                // clears mute.
                player.Volume = e.NewValue / 100.0;
                if (player.IsMuted && e.NewValue > 0) { player.IsMuted = false; volGlyph.Glyph = "\uE767"; }
            }
        };
        transport.Children.Add(mute);
        transport.Children.Add(volume);

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        right.Children.Add(PillMenu("AUDIO", "audio", ShowAudioMenu));
        right.Children.Add(PillMenu("SUBS", "captions", ShowSubsMenu));
        right.Children.Add(PillMenu("SPEED", "speed", ShowSpeedMenu));
        right.Children.Add(SleepPill());
        right.Children.Add(PillMenu("ASPECT", "fullscreen", CycleAspect));
        var fs = Ui.RoundButton(Ui.Icon("fullscreen", 15), "Toggle full screen", 42, ToggleFullscreen);
        right.Children.Add(fs);

        var bottom = new Grid
        {
            Background = Gradient(0, "rgba(0,0,0,0.85)", "rgba(0,0,0,0)"),
            Padding = new Thickness(24, 40, 24, 22),
            VerticalAlignment = VerticalAlignment.Bottom,
            RowSpacing = 8,
        };
        bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var times = new Grid { ColumnSpacing = 12 };
        times.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        times.ColumnDefinitions.Add(new ColumnDefinition());
        times.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        timeLeft.VerticalAlignment = VerticalAlignment.Center;
        timeRight.VerticalAlignment = VerticalAlignment.Center;
        times.Children.Add(timeLeft);
        Grid.SetColumn(seek, 1);
        times.Children.Add(seek);
        Grid.SetColumn(timeRight, 2);
        times.Children.Add(timeRight);
        bottom.Children.Add(times);

        var row = new Grid();
        row.Children.Add(transport);
        row.Children.Add(right);
        Grid.SetRow(row, 1);
        bottom.Children.Add(row);
        chrome.Children.Add(bottom);

        Children.Add(chrome);

        // The order of the remaining children sets their stacking: skip button, stats, spinner,
        // error panel, then the kids block panel on top of everything.
        Children.Add(BuildSkipOverlay());

        // ---- stats overlay (hidden unless the setting enables it)
        statsText = Ui.Text("", 10, "semi", "#9eff9e");
        statsText.FontFamily = new FontFamily("Consolas");
        statsBox = new Border
        {
            Background = Theme.Brush("rgba(0,0,0,0.65)"),
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(24, 90, 0, 0),
            Child = statsText,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        Children.Add(statsBox);

        Children.Add(spinner);

        // ---- error panel
        errorText = Ui.Text("", 13, "regular", "rgba(243,242,242,0.8)", alignment: TextAlignment.Center);
        errorBox.HorizontalAlignment = HorizontalAlignment.Center;
        errorBox.VerticalAlignment = VerticalAlignment.Center;
        // TRY AGAIN reruns the whole Start sequence, including the resume decision and the engine
        // choice.
        var retry = Ui.PrimaryButton("TRY AGAIN", "refresh", () => _ = Start());
        var backBtn = Ui.OutlineButton("BACK", "back", Close);
        errorBox.Children.Add(new StackPanel
        {
            Spacing = 14,
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                Ui.Text("PLAYBACK FAILED", 12, "extra", c.Accent, kerning: 0.14, alignment: TextAlignment.Center),
                errorText,
                Ui.HStack(10, retry, backBtn),
            },
        });
        Children.Add(errorBox);

        // ---- kids-mode block panel (hides chrome and shows why)
        blockedTitle = Ui.Text("", 24, "extra", "#f3f2f2", kerning: -0.02, alignment: TextAlignment.Center);
        blockedBody = Ui.Text("", 13, "regular", "rgba(243,242,242,0.75)", alignment: TextAlignment.Center);
        blockedBox.Background = Theme.Brush("rgba(0,0,0,0.92)");
        blockedBox.Children.Add(new StackPanel
        {
            Spacing = 14,
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                blockedTitle,
                blockedBody,
                Ui.PrimaryButton("GO BACK", "back", Close).Also(b => b.HorizontalAlignment = HorizontalAlignment.Center),
            },
        });
        Children.Add(blockedBox);

        // ---- interaction
        PointerMoved += (_, _) => ShowControls();
        Tapped += (_, e) =>
        {
            // Taps and double taps on the video toggle play and full screen, but not when they
            // land on a chrome control.
            if (e.OriginalSource is FrameworkElement fe && IsInChrome(fe)) { return; }
            TogglePlay();
        };
        DoubleTapped += (_, e) =>
        {
            if (e.OriginalSource is FrameworkElement fe && IsInChrome(fe)) { return; }
            ToggleFullscreen();
        };
        IsTabStop = true;
        KeyDown += OnKey;
        // Each wheel notch moves the volume by 5 in its direction, kept within 0–100; the slider's
        // ValueChanged handlers then apply it to whichever engine is active.
        PointerWheelChanged += (_, e) =>
        {
            var delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
            volume.Value = Math.Clamp(volume.Value + Math.Sign(delta) * 5, 0, 100);
        };

        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            if (IsPlayingNow() && !scrubbing) { SetControls(false); }
        };

        // Progress, stats, logging and the VLC handover check run on every tick. Watch time and
        // parental time are added only while something is playing, and from there the kids block
        // can stop playback.
        saveTimer.Tick += (_, _) =>
        {
            SaveProgress(false);
            UpdateStats();
            if (FormatTest) { FormatTestLog(); }
            CheckNoPicture();
            if (!IsPlayingNow()) { return; }
            AppState.AddWatchSeconds(saveTimer.Interval.TotalSeconds, AppState.KeyOf(target.Kind, target.Id));
            if (AppState.ActiveProfile?.IsKids == true)
            {
                Parental.AddSeconds(saveTimer.Interval.TotalSeconds);
                CheckKidsBlock();
            }
        };

        // Focus lets the key handler receive input; Start is not awaited.
        Loaded += (_, _) =>
        {
            Focus(FocusState.Programmatic);
            _ = Start();
        };
        // Teardown runs when the view leaves the tree, not in Close.
        Unloaded += (_, _) => Teardown();
    }

    /// <summary>
    /// A value of 180 runs the gradient from the first colour at the top down to the second; any
    /// other value runs it from the bottom up. The two bars use these two cases.
    /// </summary>
    static LinearGradientBrush Gradient(double angleOrDir, string from, string to)
    {
        var g = new LinearGradientBrush
        {
            StartPoint = new(0, angleOrDir == 180 ? 0 : 1),
            EndPoint = new(0, angleOrDir == 180 ? 1 : 0),
        };
        g.GradientStops.Add(new GradientStop { Color = Theme.Parse(from), Offset = 0 });
        g.GradientStops.Add(new GradientStop { Color = Theme.Parse(to), Offset = 1 });
        return g;
    }

    /// <summary>True when the pointer went down on a chrome control, so the tap should do
    /// its normal thing rather than toggle playback.</summary>
    bool IsInChrome(FrameworkElement fe)
    {
        // Walks up the visual tree from the element that was hit. A Tap, Slider or Button means a
        // control was hit; reaching the chrome grid or the tree root without one means the tap was
        // on empty bar space or on the video.
        DependencyObject? d = fe;
        while (d != null)
        {
            if (d is Tap or Slider or Button) { return true; }
            if (ReferenceEquals(d, chrome)) { return false; }
            d = VisualTreeHelper.GetParent(d);
        }
        return false;
    }

    string SubtitleText()
    {
        if (target.Kind == ContentKind.Episode && target.SeasonNumber != null)
        {
            // Episodes with a season show e.g. "S2 · E5", with "?" for a missing episode number.
            return $"S{target.SeasonNumber} · E{target.EpisodeNumber?.ToString() ?? "?"}";
        }
        return target.Kind == ContentKind.Live ? "LIVE" : target.Kind == ContentKind.Movie ? "MOVIE" : "";
    }

    Tap Skip(int dir)
    {
        // Seek steps are at least 5 s whatever the setting, the same minimum the keyboard uses.
        int sec = Math.Max(5, S.SeekIntervalSec);
        var btn = Ui.RoundButton(Ui.Icon(dir < 0 ? "rewind" : "forward", 16), dir < 0 ? $"Back {sec} seconds" : $"Forward {sec} seconds", 42);
        btn.Click += () => SeekBy(dir * sec * 1000);
        return btn;
    }

    Tap PillMenu(string label, string icon, Action onClick)
    {
        var pill = new Tap(Ui.HStack(7,
                Ui.Icon(icon, 13),
                Ui.Text(label, 10, "extra", "#f3f2f2", kerning: 0.1)),
            0.82)
        {
            BorderBrush = Theme.Brush("rgba(243,242,242,0.3)"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(13, 9, 13, 9),
        }.Named(label);
        pill.Click += onClick;
        return pill;
    }

    /// <summary>Shows the kids-mode block panel when parental limits say so.</summary>
    bool CheckKidsBlock()
    {
        // No reason means playback may continue. Otherwise the heading and body are shown,
        // playback is paused and the chrome hidden. The return value says whether it blocked.
        if (Parental.BlockedReason() is not { } reason) { return false; }
        var (heading, body) = reason;
        blockedTitle.Text = heading;
        blockedBody.Text = body;
        blockedBox.Visibility = Visibility.Visible;
        PausePlayback();
        SetControls(false);
        return true;
    }

    // ---------------------------------- sleep timer ---------------------------------
    static readonly int[] SleepSteps = { 0, 15, 30, 60, 90 };
    /// <summary>
    /// Sentinel for the end-of-title choice; positive values are minutes and 0 is off.
    /// </summary>
    const int SleepEndOfTitle = -1;
    /// <summary>
    /// Current sleep choice: 0, one of the minute steps, or SleepEndOfTitle.
    /// </summary>
    int sleepMin;
    DispatcherTimer? sleepTimer;

    Tap SleepPill()
    {
        var pill = new Tap(Ui.HStack(7,
                new FontIcon
                {
                    Glyph = "\uE708",
                    FontSize = 13,
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    Foreground = Theme.Brush("#f3f2f2"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                Ui.Text("SLEEP", 10, "extra", "#f3f2f2", kerning: 0.1)),
            0.82)
        {
            BorderBrush = Theme.Brush("rgba(243,242,242,0.3)"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(13, 9, 13, 9),
        }.Named("Sleep timer");
        pill.Click += ShowSleepMenu;
        return pill;
    }

    void ShowSleepMenu()
    {
        var actions = new List<MenuAction>();
        foreach (var m in SleepSteps)
        {
            actions.Add(new MenuAction(m == 0 ? "OFF" : $"{m} MINUTES",
                () => SetSleep(m), sleepMin == m ? "ACTIVE" : null));
        }
        // The end-of-title choice is offered only for content that ends, not for live.
        if (target.Kind != ContentKind.Live)
        {
            actions.Add(new MenuAction("END OF THIS TITLE", () => SetSleep(SleepEndOfTitle),
                sleepMin == SleepEndOfTitle ? "ACTIVE" : null));
        }
        PlayerMenu("SLEEP TIMER", actions);
    }

    /// <summary>
    /// Any existing countdown is dropped first, so choosing a new value restarts the timer. Only
    /// positive minutes start a one-shot DispatcherTimer; end-of-title is handled by
    /// SleepAtEndReached instead.
    /// </summary>
    void SetSleep(int minutes)
    {
        sleepMin = minutes;
        sleepTimer?.Stop();
        sleepTimer = null;
        if (minutes > 0)
        {
            sleepTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
            sleepTimer.Tick += (_, _) =>
            {
                sleepTimer?.Stop();
                sleepTimer = null;
                sleepMin = 0;
                // The countdown can outlive the view's teardown, so once the view is closed it
                // stops without acting.
                if (closed) { return; }
                PausePlayback();
                Nav.ShowToast("Sleep timer ended playback");
                Close();
            };
            sleepTimer.Start();
        }
        Nav.ShowToast(minutes == 0 ? "Sleep timer off"
            : minutes == SleepEndOfTitle ? "Playback will stop when this title ends"
            : $"Sleep timer: {minutes} minutes");
    }

    /// <summary>Called when playback ends naturally — fires the end-of-title timer.</summary>
    bool SleepAtEndReached()
    {
        // Acts only on the end-of-title choice and clears it, then saves as completed and closes
        // instead of moving on to the next episode.
        if (sleepMin != SleepEndOfTitle) { return false; }
        sleepMin = 0;
        SaveProgress(true);
        Nav.ShowToast("Sleep timer ended playback");
        Close();
        return true;
    }

    // ------------------------------- intro / ending skip --------------------------
    Tap skipBtn = null!;
    TextBlock skipLabel = null!;
    (double start, double end) introMark;
    (double start, double end) outroMark;
    /// <summary>
    /// Markers are fetched at most once per view, after the duration is known.
    /// </summary>
    bool markersRequested;
    /// <summary>
    /// Tick time of the last next-episode press, used for the 2 s latch in OnSkipPressed.
    /// </summary>
    long lastNextFiredMs;

    /// <summary>
    /// A single button serves three roles (skip intro, next episode and skip ending), and
    /// ExtrasTick picks its label on each position update.
    /// </summary>
    UIElement BuildSkipOverlay()
    {
        skipLabel = Ui.Text("SKIP INTRO", 13, "extra", Theme.P.AccentText, kerning: 0.06);
        skipBtn = new Tap(Ui.HStack(8, skipLabel, Ui.Icon("next", 13, Theme.P.AccentText)), 0.82)
        {
            Background = Theme.Brush(Theme.P.Accent),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(22, 13, 22, 13),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 28, 150),
            Visibility = Visibility.Collapsed,
        }.Named("Skip");
        skipBtn.Click += OnSkipPressed;
        return skipBtn;
    }

    void ExtrasTick(long posMs)
    {
        // Live channels never show the skip button.
        if (target.Kind == ContentKind.Live || skipBtn == null) { return; }
        double dur = durationMs / 1000.0;

        // Request skip markers once, only for anime titles.
        if (!markersRequested && dur > 0 && AppState.Creds is { } creds
            && target.Id.StartsWith("anime-", StringComparison.Ordinal))
        {
            // The flag is set before the fetch so later ticks don't request again; the length sent
            // is the duration rounded to whole seconds.
            markersRequested = true;
            _ = LoadSkipMarkers(creds, (int)Math.Round(dur));
        }

        double pos = posMs / 1000.0;
        // The window opens 1 s before a marker's start and closes 1.5 s before its end.
        bool inIntro = introMark.end > 0 && pos >= introMark.start - 1 && pos < introMark.end - 1.5;
        bool inOutro = outroMark.end > 0 && pos >= outroMark.start - 1 && pos < outroMark.end - 1.5;
        // E.g. an intro marked 30–120 s keeps the button up from 29 s until just before 118.5 s.
        // The next-episode zone needs an episode with a known next title, longer than 90 s, within
        // its last 25 s but more than 0.5 s from the end.
        double remaining = dur - pos;
        bool nextZone = target.Kind == ContentKind.Episode && target.Next != null
                        && dur > 90 && remaining > 0.5 && remaining <= 25;

        // Hidden after a failure or the end. When shown, the intro label wins, then NEXT EPISODE
        // whenever a next title exists, else SKIP ENDING.
        bool show = !failed && !ended && (inIntro || inOutro || nextZone);
        skipBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            skipLabel.Text = inIntro ? "SKIP INTRO"
                : target.Next != null ? "NEXT EPISODE"
                : "SKIP ENDING";
        }
    }

    async Task LoadSkipMarkers(XtreamCreds creds, int lengthSec)
    {
        var marks = await Xtream.FetchSkipMarkers(creds,
            target.Kind == ContentKind.Movie ? ContentKind.Movie : ContentKind.Episode,
            target.Id, lengthSec);
        // A null reply leaves both markers unset.
        if (marks == null) { return; }
        double dur = lengthSec;
        var ((i0, i1), (o0, o1)) = marks.Value;
        // Only trust sane markers.
        bool introOk = i1 > 0 && i0 < dur * 0.4 && i1 - i0 >= 20 && i1 - i0 <= 180;
        // An intro counts only if it ends after 0, starts within the first 40% and lasts 20–180 s.
        // An outro must start at or after 55% of the length and end no more than 5 s past it. E.g.
        // for 1440 s, an intro must start before 576 s and an outro at 792 s or later. Rejected
        // markers become (0, 0), which the window checks treat as absent.
        bool outroOk = o1 > 0 && o0 >= dur * 0.55 && o1 <= dur + 5;
        // Assigned on the UI thread because ExtrasTick reads these fields there.
        Ui_(() =>
        {
            introMark = introOk ? (i0, i1) : (0, 0);
            outroMark = outroOk ? (o0, o1) : (0, 0);
        });
    }

    void OnSkipPressed()
    {
        double pos = PosMs() / 1000.0;
        // Same window as in ExtrasTick; the seek lands 0.5 s past the intro's end.
        if (introMark.end > 0 && pos >= introMark.start - 1 && pos < introMark.end - 1.5)
        {
            SeekMs((long)((introMark.end + 0.5) * 1000));
            skipBtn.Visibility = Visibility.Collapsed;
            return;
        }
        // Outside the intro, a next title takes precedence over the ending marker.
        if (target.Next != null)
        {
            // latch so it only moves once
            if (Environment.TickCount64 - lastNextFiredMs < 2000) { return; }
            lastNextFiredMs = Environment.TickCount64;
            PlayNext();
            return;
        }
        if (outroMark.end > 0)
        {
            SeekMs((long)((outroMark.end + 0.5) * 1000));
            skipBtn.Visibility = Visibility.Collapsed;
        }
    }

    // ----------------------------- audio / subtitle prefs -------------------------
    string TitleKey => AppState.KeyOf(target.Kind, target.Id);

    /// <summary>
    /// Episodes share preferences through their parent; titles without a parent have no series key.
    /// </summary>
    string? SeriesKey => string.IsNullOrEmpty(target.ParentId) ? null : "series:" + target.ParentId;

    bool langApplied;
    int langTries;
    DispatcherTimer? langTimer;

    /// <summary>Applies the remembered audio / subtitle language, retrying every 1.5 s (up
    /// to 8 times) in case the stream takes a moment to report its tracks.</summary>
    void ScheduleLanguagePrefs()
    {
        // Does nothing once an apply has succeeded, or for live channels; a fresh timer replaces
        // any that is running.
        if (langApplied || target.Kind == ContentKind.Live) { return; }
        langTimer?.Stop();
        langTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        langTimer.Tick += (_, _) =>
        {
            // Stops when the view is closed, a previous tick has succeeded, or the eighth attempt
            // has passed; rescheduling does not reset the counter.
            if (closed || langApplied || ++langTries > 8) { langTimer?.Stop(); return; }
            if (TryApplyLanguagePrefs()) { langApplied = true; langTimer?.Stop(); }
        };
        langTimer.Start();
    }

    /// <summary>Returns false until the player has reported tracks, so the retry loop can
    /// come back for the late ones.</summary>
    bool TryApplyLanguagePrefs()
    {
        // A title's own preference wins over its series' preference, and the settings' preferred
        // language is used when neither names an audio language.
        var pref = Languages.Get(TitleKey) ?? (SeriesKey is { } s ? Languages.Get(s) : null);
        string wantAudio = Languages.Norm(pref?.Audio ?? S.PreferredAudioLang);
        // Anime keeps the stream's own subtitle choice unless one was remembered.
        bool anime = target.Id.StartsWith("anime-", StringComparison.Ordinal);
        // A remembered "off" is kept as it is, and any other remembered subtitle is normalized.
        // With nothing remembered, anime gets "" (leave the stream's choice) and everything else
        // gets the settings' language.
        string wantSub = pref?.Sub is { Length: > 0 } ps
            ? (ps == "off" ? "off" : Languages.Norm(ps))
            : anime ? "" : Languages.Norm(S.PreferredSubLang);

        if (Vlc)
        {
            var audio = vlc!.AudioTrackDescription.Where(t => t.Id >= 0).ToList();
            var subs = vlc.SpuDescription.Where(t => t.Id >= 0).ToList();
            // No tracks yet means the stream hasn't reported them, so returning false asks the
            // retry loop to come back.
            if (audio.Count == 0 && subs.Count == 0) { return false; }
            // Audio is switched only when there is a choice; a language with no matching track
            // leaves the current one.
            if (wantAudio.Length > 0 && audio.Count > 1)
            {
                var i = audio.FindIndex(t => Languages.FromLabel(t.Name) == wantAudio);
                if (i >= 0) vlc.SetAudioTrack(audio[i].Id);
            }
            // An id of -1 turns VLC subtitles off.
            if (wantSub == "off") { vlc.SetSpu(-1); }
            else if (wantSub.Length > 0)
            {
                var i = subs.FindIndex(t => Languages.FromLabel(t.Name) == wantSub);
                if (i >= 0) vlc.SetSpu(subs[i].Id);
            }
            return true;
        }

        // Windows engine: there is nothing to do until a playback item exists.
        if (item == null) { return false; }
        // Match either the track's language code or its label.
        var audioTracks = item.AudioTracks;
        var spuTracks = item.TimedMetadataTracks;
        if (audioTracks.Count == 0 && spuTracks.Count == 0) { return false; }
        if (wantAudio.Length > 0 && audioTracks.Count > 1)
        {
            for (int i = 0; i < audioTracks.Count; i++)
            {
                if (Languages.Norm(audioTracks[i].Language) == wantAudio
                    || Languages.FromLabel(audioTracks[i].Label) == wantAudio)
                {
                    item.AudioTracks.SelectedIndex = i;
                    break;
                }
            }
        }
        if (wantSub == "off")
        {
            for (int i = 0; i < spuTracks.Count; i++)
            {
                // Off disables every timed-metadata track, not only the subtitle kinds.
                spuTracks.SetPresentationMode((uint)i, TimedMetadataTrackPresentationMode.Disabled);
            }
        }
        else if (wantSub.Length > 0)
        {
            for (int i = 0; i < spuTracks.Count; i++)
            {
                if (Languages.Norm(spuTracks[i].Language) == wantSub
                    || Languages.FromLabel(spuTracks[i].Label) == wantSub)
                {
                    // The first match is presented and every other track disabled, so at most one
                    // shows.
                    for (int j = 0; j < spuTracks.Count; j++)
                    {
                        spuTracks.SetPresentationMode((uint)j,
                            j == i ? TimedMetadataTrackPresentationMode.PlatformPresented
                                   : TimedMetadataTrackPresentationMode.Disabled);
                    }
                    break;
                }
            }
        }
        return true;
    }

    /// <summary>Remembers the audio language under this title (and its series).</summary>
    void RememberAudio(string lang, string? label = null)
    {
        // The language code is tried first and the label only if the code yields nothing; live
        // channels and names that can't be resolved store nothing.
        string code = Languages.Norm(lang);
        if (code.Length == 0) { code = Languages.FromLabel(label); }
        if (target.Kind == ContentKind.Live || code.Length == 0) { return; }
        Languages.Remember(TitleKey, SeriesKey, audio: code);
    }

    void RememberSubs(string? lang, bool off)
    {
        if (target.Kind == ContentKind.Live) { return; }
        // Off is stored as the literal "off", which TryApplyLanguagePrefs recognizes. Otherwise
        // the language is normalized and, failing that, read from the label.
        string code = off ? "off" : Languages.Norm(lang);
        if (code.Length == 0) { code = off ? "off" : Languages.FromLabel(lang); }
        if (code.Length == 0) { return; }
        Languages.Remember(TitleKey, SeriesKey, sub: code);
    }

    void ExtrasTeardown()
    {
        sleepTimer?.Stop();
        langTimer?.Stop();
    }

    async Task Start()
    {
        // A kids-mode block stops everything before the session is counted or the spinner shown.
        if (CheckKidsBlock())
        {
            spinner.Visibility = Visibility.Collapsed;
            return;
        }
        if (!sessionCounted)
        {
            sessionCounted = true;
            AppState.AddSession();
        }
        failed = false;
        ended = false;
        errorBox.Visibility = Visibility.Collapsed;
        spinner.Visibility = Visibility.Visible;

        var creds = AppState.Creds;

        // Resume decision: explicit startMs wins, otherwise the saved position.
        startMs = target.StartMs;
        var key = AppState.KeyOf(target.Kind, target.Id);
        // A saved position is used only for non-live content with no explicit start. Resume must
        // also be unlocked and auto-resume on, and the point must not be completed and must lie
        // past the threshold.
        if (target.Kind != ContentKind.Live && startMs == 0 && !Tier.IsLocked(Feature.ResumeProgress))
        {
            var r = AppState.GetResume(key);
            if (r != null && !r.Completed && r.PositionMs > S.ResumeThresholdMs && S.AutoResume)
            {
                startMs = r.PositionMs;
            }
        }

        // Prefer a downloaded copy for Movies / Episodes.
        var local = target.Kind is ContentKind.Movie or ContentKind.Episode
            ? Downloads.LocalPath(Downloads.KeyFor(target.Kind == ContentKind.Movie ? DownloadKind.Movie : DownloadKind.Episode, target.Id))
            : null;
        // Recorded for the stats overlay and for a VLC fallback, which must open the copy as a
        // path.
        usingLocal = local != null;

        // Remote streams get the chosen playback quality.
        var url = activeVersion?.Url ?? target.Url;
        // Quality rewriting applies only to remote URLs; the active version's URL replaces the
        // target's when one is chosen.
        if (local == null) { url = Quality.WithPlaybackQuality(url, S.VideoQuality); }
        currentUrl = local ?? url;

        // Warm up remote VOD streams first; the reply may carry the length in seconds.
        if (local == null && creds != null
            && target.Kind is ContentKind.Movie or ContentKind.Episode
            && activeVersion == null)
        {
            // Only remote movies and episodes with no chosen version are warmed. The reply's
            // second item, when positive, is the length in seconds; e.g. 1440 becomes 1,440,000
            // ms.
            var warm = await Xtream.WarmStream(creds, target.Id, 15000);
            if (warm.Item2 is > 0)
            {
                durationMs = warm.Item2.Value * 1000L;
            }
            // The view may have been torn down during the await, so nothing more is started.
            if (closed) { return; }
        }

        // Anime titles can come in several audio versions; fetch them so the AUDIO menu
        // can list them.
        if (versions.Count == 0 && creds != null && target.Kind != ContentKind.Live
            && target.Id.StartsWith("anime-", StringComparison.Ordinal))
        {
            _ = LoadVersions(creds);
        }

        // VLC when the settings ask for it, or when it already runs.
        if (WantsVlcFirst || Vlc) { await StartVlc(local ?? url, local != null); return; }

        // Windows engine path, reached only when VLC isn't wanted first and isn't already running.
        // The previous Windows player is disposed and a new one is wired before its source is set.
        try
        {
            TearDownPlayer();
            var mp = new MediaPlayer
            {
                AutoPlay = true,
                AudioCategory = MediaPlayerAudioCategory.Movie,
                RealTimePlayback = target.Kind == ContentKind.Live,
            };
            mp.Volume = volume.Value / 100.0;
            // Every engine event is marshalled through Ui_, so no handler runs after the view is
            // closed.
            mp.MediaOpened += (_, _) => Ui_(OnOpened);
            mp.MediaFailed += (_, e) => Ui_(() => OnFailed(e.ErrorMessage, e.Error.ToString()));
            mp.MediaEnded += (_, _) => Ui_(OnEnded);
            mp.PlaybackSession.PlaybackStateChanged += (s, _) => Ui_(() => OnState(s.PlaybackState));
            mp.PlaybackSession.PositionChanged += (_, _) => Ui_(OnPosition);
            mp.PlaybackSession.NaturalDurationChanged += (s, _) => Ui_(() =>
            {
                if (s.NaturalDuration.TotalMilliseconds > 0) { durationMs = (long)s.NaturalDuration.TotalMilliseconds; }
            });
            mp.PlaybackSession.BufferingStarted += (_, _) => Ui_(() => spinner.Visibility = Visibility.Visible);
            mp.PlaybackSession.BufferingEnded += (_, _) => Ui_(() => spinner.Visibility = Visibility.Collapsed);

            var source = local != null
                ? MediaSource.CreateFromUri(new Uri(local))
                : MediaSource.CreateFromUri(new Uri(url));
            item = new MediaPlaybackItem(source);
            mp.Source = item;
            video.SetMediaPlayer(mp);
            // The stored rate carries over into each new player, such as after a version switch.
            player!.PlaybackSession.PlaybackRate = rate;
            // Save ticks begin at once; SaveProgress ignores positions under 1 s, so the opening
            // moments aren't saved.
            saveTimer.Start();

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
            OnFailed(ex.Message, "Exception");
        }
    }

    async Task LoadVersions(XtreamCreds creds)
    {
        // Any failure just leaves the version list empty.
        try
        {
            var v = await Xtream.FetchPlaybackVersions(creds,
                target.Kind == ContentKind.Movie ? ContentKind.Movie : ContentKind.Episode,
                target.Id);
            Store.Log($"versions for {target.Id}: " + string.Join(", ", v.Select(x => x.Id + "=" + x.Label)));
            Ui_(() =>
            {
                versions = v;
                // An existing choice, such as one made by SwitchVersion, is kept.
                if (activeVersion == null)
                {
                    // Keep the version the URL already names; otherwise take the first.
                    activeVersion = v.FirstOrDefault(x => target.Url.Contains("lang=" + x.Id, StringComparison.OrdinalIgnoreCase))
                                    ?? v.FirstOrDefault();
                }
                // Switch to the preferred audio language while playback is in its first 5 s.
                var pref = Languages.Get(TitleKey) ?? (SeriesKey is { } s ? Languages.Get(s) : null);
                string wanted = Languages.Norm(pref?.Audio ?? S.PreferredAudioLang);
                var match = wanted.Length > 0
                    ? v.FirstOrDefault(x => Languages.Norm(x.Language) == wanted || Languages.FromLabel(x.Label) == wanted)
                    : null;
                // Switches only within the first 5 s of playback and only to a different version,
                // so later playback is never restarted from here.
                if (match != null && match.Id != activeVersion?.Id && PosMs() < 5000) { SwitchVersion(match); }
            });
        }
        catch { }
    }

    /// <summary>
    /// Drops the action once the view is closed. On the UI thread it runs at once; otherwise it is
    /// queued, and the closed flag is checked again when it runs, since Teardown may happen in
    /// between.
    /// </summary>
    void Ui_(Action a)
    {
        if (closed) { return; }
        if (DispatcherQueue.HasThreadAccess) { a(); }
        else DispatcherQueue.TryEnqueue(() => { if (!closed) { a(); } });
    }

    void OnOpened()
    {
        if (player == null) { return; }
        spinner.Visibility = Visibility.Collapsed;
        var dur = player.PlaybackSession.NaturalDuration;
        // Zero or infinite durations leave durationMs unchanged.
        if (dur.TotalMilliseconds > 0 && !double.IsInfinity(dur.TotalMilliseconds))
        {
            durationMs = (long)dur.TotalMilliseconds;
        }
        if (startMs > 0 && target.Kind != ContentKind.Live)
        {
            player.PlaybackSession.Position = TimeSpan.FromMilliseconds(startMs);
            Nav.ShowToast("Resumed at " + Util.FmtClock(startMs));
        }
        if (item != null)
        {
            item.TimedMetadataTracksChanged += (_, _) => { };
        }
        ScheduleLanguagePrefs();
        ShowControls();
    }

    /// <summary>
    /// Set once VLC has been started for this view and never reset, which limits fallbacks to one.
    /// </summary>
    bool triedVlc;

    /// <summary>Hands over to VLC when the Windows engine hasn't started after three ticks,
    /// or plays on without ever reporting a picture.</summary>
    void CheckNoPicture()
    {
        // Rule one: the Windows player has stayed below 0.5 s for three consecutive save ticks,
        // about 15 s. Rule two, below, also needs that no VLC try has happened yet and that the
        // title isn't live.
        if (!Vlc && player != null && !failed && !triedVlc
            && player.PlaybackSession.Position.TotalSeconds < 0.5)
        {
            if (++idleTicks >= 3) { Store.Log("never started after 15 s: handing over to VLC"); idleTicks = 0; TryVlcFallback(); return; }
        }
        else { idleTicks = 0; }
        if (Vlc || player == null || failed || triedVlc || target.Kind == ContentKind.Live)
        {
            noPictureTicks = 0;
            return;
        }
        var s = player.PlaybackSession;
        // Rule two: past 2 s with no video width and a URL that doesn't end in a common audio
        // extension (optionally followed by a query), the stream is handed over on the first such
        // tick. E.g. ".../clip.mp3?token=x" is treated as audio and kept.
        if (s.Position.TotalSeconds > 2 && s.NaturalVideoWidth == 0
            && !System.Text.RegularExpressions.Regex.IsMatch(
                currentUrl ?? "", @"\.(mp3|aac|m4a|ogg|oga|opus|flac|wav)(\?|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            if (++noPictureTicks >= 1)
            {
                Store.Log("no picture after audio started: handing over to VLC");
                noPictureTicks = 0;
                TryVlcFallback();
            }
        }
        else { noPictureTicks = 0; }
    }

    /// <summary>
    /// Read once per process; when it is "1", each save tick logs the engine state.
    /// </summary>
    static readonly bool FormatTest = Environment.GetEnvironmentVariable("EVVETEC_FORMAT_TEST") == "1";

    void FormatTestLog()
    {
        string video;
        if (Vlc)
        {
            var t = vlc!.Media?.Tracks.FirstOrDefault(x => x.TrackType == LibVLCSharp.Shared.TrackType.Video);
            video = t is { } tr ? $"{tr.Data.Video.Width}x{tr.Data.Video.Height}" : "none";
        }
        else
        {
            video = player != null && player.PlaybackSession.NaturalVideoWidth > 0
                ? $"{player.PlaybackSession.NaturalVideoWidth}x{player.PlaybackSession.NaturalVideoHeight}" : "none";
        }
        Store.Log($"fmt tick engine={(Vlc ? "vlc" : "windows")} playing={IsPlayingNow()} pos={PosMs()} video={video} failed={failed}");
    }

    void OnFailed(string? message, string code)
    {
        // Only the first failure is handled until Start or TryVlcFallback clears the flag.
        if (failed) { return; }
        Store.Log($"fail engine={(Vlc ? "vlc" : "windows")} code={code} msg={message}");
        // Let VLC have a go at anything the Windows engine gives up on.
        if (!Vlc && code != "Exception" && TryVlcFallback()) { return; }
        if (!Vlc && code == "Exception" && TryVlcFallback()) { return; }
        failed = true;
        spinner.Visibility = Visibility.Collapsed;
        // Known Windows error codes get a fixed message; other codes show the engine's message, or
        // a generic one when it is empty.
        errorText.Text = PlayerError(message, code);
        errorBox.Visibility = Visibility.Visible;
        SetControls(true);
    }

    static string PlayerError(string? message, string code) => code switch
    {
        "SourceNotSupported" => "This file's format or codec isn't supported by Windows' built-in player. Try another quality or source.",
        "NetworkError" => "The stream couldn't be reached. Check your connection and that your provider isn't at its connection limit.",
        "DecodingError" => "The video couldn't be decoded on this device.",
        _ => string.IsNullOrWhiteSpace(message) ? "Something went wrong while opening this stream." : message,
    };

    void OnEnded()
    {
        ended = true;
        if (skipBtn != null) { skipBtn.Visibility = Visibility.Collapsed; }
        // An end-of-title sleep choice closes the view instead of saving normally or moving on.
        if (SleepAtEndReached()) { return; }
        SaveProgress(true);
        // Autoplay needs a next title, the setting and an unlocked tier; otherwise the chrome
        // stays up.
        if (target.Next != null && S.AutoPlayNext && !Tier.IsLocked(Feature.AutoPlayNext))
        {
            PlayNext();
        }
        else
        {
            SetControls(true);
        }
    }

    void OnState(MediaPlaybackState st)
    {
        // Paused, stopped and other states keep the chrome visible, while buffering and opening
        // only show the spinner.
        playGlyph.Glyph = st == MediaPlaybackState.Playing ? "\uE769" : "\uE768";
        if (st == MediaPlaybackState.Playing)
        {
            spinner.Visibility = Visibility.Collapsed;
            hideTimer.Stop();
            hideTimer.Start();
        }
        else if (st is MediaPlaybackState.Buffering or MediaPlaybackState.Opening)
        {
            spinner.Visibility = Visibility.Visible;
        }
        else
        {
            SetControls(true);
        }
    }

    void OnPosition()
    {
        if (!HasPlayer || scrubbing) { return; }
        long posMs = PosMs();
        timeLeft.Text = Util.FmtClock(posMs);
        ExtrasTick(posMs);
        // Live streams get the clock but no seek bar or duration.
        if (target.Kind == ContentKind.Live) { return; }

        if (durationMs > 0)
        {
            timeRight.Text = Util.FmtClock(durationMs);
            // Position in thousandths of the duration; e.g. 900,000 ms of 3,600,000 ms gives 250.
            seek.Value = Math.Clamp(posMs * 1000.0 / durationMs, 0, 1000);
        }
    }

    void TogglePlay()
    {
        if (!HasPlayer || failed) { return; }
        // After the end, play restarts from 0 instead of resuming at the last frame.
        if (ended)
        {
            SeekMs(0);
            ended = false;
            ResumePlayback();
            return;
        }
        if (IsPlayingNow()) { PausePlayback(); }
        else { ResumePlayback(); }
        ShowControls();
    }

    void SeekBy(long deltaMs)
    {
        if (!HasPlayer || target.Kind == ContentKind.Live) { return; }
        long ms = PosMs() + deltaMs;
        // Clamped to 0 and, once the length is known, to 500 ms before the end; e.g. +30 s at
        // 59:50 of a 60:00 title lands at 59:59.5.
        ms = Math.Max(0, durationMs > 0 ? Math.Min(ms, durationMs - 500) : ms);
        SeekMs(ms);
        ShowControls();
    }

    void SeekToSlider()
    {
        if (!HasPlayer || durationMs <= 0) { return; }
        // Converts the slider's thousandths back to ms; e.g. 250 on a one-hour title seeks to
        // 900,000 ms. Seeking clears the ended flag, so play then resumes rather than restarts.
        SeekMs((long)(seek.Value / 1000.0 * durationMs));
        ended = false;
    }

    void ShowControls()
    {
        SetControls(true);
        hideTimer.Stop();
        // The hide countdown restarts only while playing, so the chrome stays visible while
        // paused.
        if (IsPlayingNow()) { hideTimer.Start(); }
    }

    void SetControls(bool show)
    {
        // Does nothing when the chrome is already in that state.
        if (controlsVisible == show) { return; }
        controlsVisible = show;
        chrome.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ProtectedCursor = show ? null : Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Arrow);
    }

    void ApplyAspect()
    {
        // On the Windows engine, contain keeps the whole picture, cover fills and crops, and
        // stretch fills and distorts; ApplyVlcAspect mirrors the same choice for VLC.
        video.Stretch = aspectModes[aspectIdx] switch
        {
            "cover" => Stretch.UniformToFill,
            "stretch" => Stretch.Fill,
            _ => Stretch.Uniform,
        };
        ApplyVlcAspect();
    }

    void CycleAspect()
    {
        // Cycles contain → cover → stretch → contain.
        aspectIdx = (aspectIdx + 1) % aspectModes.Length;
        ApplyAspect();
        Nav.ShowToast("Aspect: " + aspectModes[aspectIdx]);
    }

    void ToggleFullscreen()
    {
        var aw = App.MainAppWindow;
        if (aw == null) { return; }
        aw.SetPresenter(aw.Presenter.Kind == AppWindowPresenterKind.FullScreen
            ? AppWindowPresenterKind.Default
            : AppWindowPresenterKind.FullScreen);
    }

    void OnKey(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Space:
            case VirtualKey.K:
                TogglePlay();
                break;
            case VirtualKey.Left:
            case VirtualKey.J:
                // Same minimum 5 s step as the on-screen skip buttons.
                SeekBy(-Math.Max(5, S.SeekIntervalSec) * 1000L);
                break;
            case VirtualKey.Right:
            case VirtualKey.L:
                SeekBy(Math.Max(5, S.SeekIntervalSec) * 1000L);
                break;
            case VirtualKey.Up:
                // Volume changes go through the slider so its handlers apply them to the active
                // engine.
                volume.Value = Math.Min(100, volume.Value + 5);
                break;
            case VirtualKey.Down:
                volume.Value = Math.Max(0, volume.Value - 5);
                break;
            case VirtualKey.F:
                ToggleFullscreen();
                break;
            case VirtualKey.M:
                ToggleMute();
                break;
            case VirtualKey.N:
                if (target.Next != null) { PlayNext(); }
                break;
            case VirtualKey.Escape:
                if (App.MainAppWindow?.Presenter.Kind == AppWindowPresenterKind.FullScreen)
                {
                    ToggleFullscreen();
                }
                else
                {
                    AskClose();
                }
                break;
            default:
                // Unlisted keys are left unhandled so they reach other handlers; handled keys also
                // reveal the chrome.
                return;
        }
        e.Handled = true;
        ShowControls();
    }

    // ----------------------------------------------------------------- menus

    void ShowAudioMenu()
    {
        if (Vlc) { VlcAudioMenu(); return; }
        var actions = new List<MenuAction>();
        // Anime versions are listed first, then the stream's own audio tracks.
        foreach (var v in versions)
        {
            actions.Add(new MenuAction(v.Label.ToUpperInvariant(), () => SwitchVersion(v),
                activeVersion?.Id == v.Id ? "ACTIVE" : null));
        }
        if (item != null)
        {
            var tracks = item.AudioTracks;
            for (int i = 0; i < tracks.Count; i++)
            {
                // The index is copied for the closure so each entry selects its own track.
                int idx = i;
                var t = tracks[i];
                // The label falls back from the track label to its language to a 1-based "Track
                // n".
                string name = string.IsNullOrWhiteSpace(t.Label) ? (string.IsNullOrWhiteSpace(t.Language) ? $"Track {i + 1}" : t.Language) : t.Label;
                actions.Add(new MenuAction(name.ToUpperInvariant(), () =>
                {
                    item.AudioTracks.SelectedIndex = idx;
                    RememberAudio(t.Language, name);
                }, item.AudioTracks.SelectedIndex == i ? "ACTIVE" : null));
            }
        }
        if (actions.Count == 0)
        {
            Nav.ShowToast("No alternative audio for this title");
            return;
        }
        PlayerMenu("AUDIO", actions);
    }

    void ShowSubsMenu()
    {
        if (Vlc) { VlcSubsMenu(); return; }
        var actions = new List<MenuAction>();
        if (item != null)
        {
            var tracks = item.TimedMetadataTracks;
            var subs = new List<int>();
            for (int i = 0; i < tracks.Count; i++)
            {
                // Only subtitle, caption and image-subtitle tracks are offered, keeping their
                // indexes in the full track list.
                if (tracks[i].TimedMetadataKind is TimedMetadataKind.Subtitle or TimedMetadataKind.Caption or TimedMetadataKind.ImageSubtitle) { subs.Add(i); }
            }
            // Off disables every timed-metadata track; no entry in this menu carries an ACTIVE
            // hint.
            actions.Add(new MenuAction("OFF", () =>
            {
                for (int i = 0; i < tracks.Count; i++)
                {
                    item.TimedMetadataTracks.SetPresentationMode((uint)i, TimedMetadataTrackPresentationMode.Disabled);
                }
                RememberSubs(null, off: true);
            }));
            foreach (int idx in subs)
            {
                var t = tracks[idx];
                string name = string.IsNullOrWhiteSpace(t.Label) ? (string.IsNullOrWhiteSpace(t.Language) ? $"Subtitle {idx + 1}" : t.Language) : t.Label;
                actions.Add(new MenuAction(name.ToUpperInvariant(), () =>
                {
                    for (int i = 0; i < tracks.Count; i++)
                    {
                        item.TimedMetadataTracks.SetPresentationMode((uint)i,
                            i == idx ? TimedMetadataTrackPresentationMode.PlatformPresented : TimedMetadataTrackPresentationMode.Disabled);
                    }
                    // The track's language is remembered when it has one, otherwise the displayed
                    // name.
                    RememberSubs(string.IsNullOrWhiteSpace(t.Language) ? name : t.Language, off: false);
                }));
            }
        }
        // With only OFF in the list there is nothing to choose.
        if (actions.Count <= 1)
        {
            Nav.ShowToast("No subtitles available for this title");
            return;
        }
        PlayerMenu("SUBTITLES", actions);
    }

    void ShowSpeedMenu()
    {
        // Tier.Guard decides whether the speed menu may open at all.
        if (!Tier.Guard(Feature.PlaybackSpeed)) { return; }
        var actions = new List<MenuAction>();
        foreach (double r in new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0 })
        {
            actions.Add(new MenuAction(r.ToString("0.##") + "×", () =>
            {
                SetRate(r);
                // The chosen speed is also saved as the default for later playback.
                AppState.UpdateSettings(s => s.PlaybackSpeed = r);
            }, Math.Abs(rate - r) < 0.01 ? "ACTIVE" : null));
        }
        PlayerMenu("SPEED", actions);
    }

    void PlayerMenu(string heading, List<MenuAction> actions)
    {
        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(Ui.Title(heading, 20).Also(t => t.Margin = new Thickness(0, 0, 0, 12)));
        panel.Children.Add(Ui.Rule(Theme.P.BorderStrong, 2));
        foreach (var a in actions)
        {
            var g = new Grid { Padding = new Thickness(0, 14, 0, 14) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Entries with a hint, which is the active one, are drawn in the accent colour.
            g.Children.Add(Ui.Text(a.Label, 13, "extra", a.Hint != null ? Theme.P.Accent : Theme.P.TextPrimary, kerning: 0.03));
            if (a.Hint != null)
            {
                var h = Ui.Text(a.Hint, 10, "semi", Theme.P.Accent, kerning: 0.06);
                Grid.SetColumn(h, 1);
                g.Children.Add(h);
            }
            var t = new Tap(g, 0.82).Named(a.Label);
            var act = a.OnPress;
            // The modal is closed before the chosen action runs.
            t.Click += () => { Modal.Close(); act(); };
            panel.Children.Add(t);
            panel.Children.Add(Ui.Rule(null));
        }
        Modal.Show(panel, 380);
    }

    void SwitchVersion(PlaybackVersion v)
    {
        RememberAudio(v.Language, v.Label);
        activeVersion = v;
        // Start reads target.StartMs synchronously before its first await, so setting it for the
        // call and restoring it right after makes only this restart begin at the current position.
        // activeVersion is set before that, which also makes Start skip the warm-up.
        startMs = PosMs();
        // start the new version at the current position
        var saved = target.StartMs;
        target.StartMs = startMs;
        _ = Start();
        target.StartMs = saved;
    }

    // ----------------------------------------------------------- stats overlay

    void UpdateStats()
    {
        // Hidden when the setting is off, the feature is locked or no engine exists; a failure
        // while building the Windows text also hides it.
        if (!S.StatsForNerds || Tier.IsLocked(Feature.StatsForNerds) || !HasPlayer)
        {
            statsBox.Visibility = Visibility.Collapsed;
            return;
        }
        if (Vlc)
        {
            statsBox.Visibility = Visibility.Visible;
            statsText.Text = VlcStats();
            return;
        }
        try
        {
            StatsWindows();
        }
        catch
        {
            statsBox.Visibility = Visibility.Collapsed;
        }
    }

    void StatsWindows()
    {
        var s = player!.PlaybackSession;
        statsBox.Visibility = Visibility.Visible;
        // Buffer and download progress print as whole percentages, and a remote source shows only
        // its host.
        statsText.Text =
            $"Source     {(usingLocal ? "local file" : new Uri(currentUrl).Host)}\n" +
            $"Resolution {s.NaturalVideoWidth}×{s.NaturalVideoHeight}\n" +
            $"State      {s.PlaybackState}\n" +
            $"Buffer     {s.BufferingProgress:P0}  Download {s.DownloadProgress:P0}\n" +
            $"Rate       {s.PlaybackRate:0.##}×\n" +
            $"Position   {Util.FmtClock((long)s.Position.TotalMilliseconds)} / {Util.FmtClock(durationMs)}";
    }

    // -------------------------------------------------------------- persistence

    void SaveProgress(bool completed)
    {
        // Nothing is saved for live content, when resume is locked, or without an engine.
        if (!HasPlayer || target.Kind == ContentKind.Live || Tier.IsLocked(Feature.ResumeProgress)) { return; }
        long posMs = PosMs();
        // Routine saves skip positions under 1 s and positions within 1 s of the last save, as
        // with a paused player; a completion always saves.
        if (!completed && (posMs < 1000 || Math.Abs(posMs - lastSavedMs) < 1000)) { return; }
        lastSavedMs = posMs;
        // Past 95% counts as completed and stores position 0; e.g. 2,300,000 ms of 2,400,000
        // passes the 2,280,000 threshold.
        bool done = completed || (durationMs > 0 && posMs > durationMs * 0.95);
        AppState.SaveResume(new ResumePoint
        {
            Key = AppState.KeyOf(target.Kind, target.Id),
            Kind = target.Kind,
            Id = target.Id,
            Name = target.Name,
            Logo = target.Logo,
            ParentId = target.ParentId,
            Url = target.Url,
            PositionMs = done ? 0 : posMs,
            DurationMs = durationMs > 0 ? durationMs : null,
            Completed = done,
            SeasonNumber = target.SeasonNumber,
            EpisodeNumber = target.EpisodeNumber,
        });
    }

    // ----------------------------------------------------------------- lifecycle

    void PlayNext()
    {
        if (target.Next == null) { return; }
        // The current title is marked completed before moving on; Close then removes this view and
        // a new player opens for the next target.
        SaveProgress(true);
        var next = target.Next;
        Close();
        Nav.OpenPlayer(next);
    }

    /// <summary>Back and Escape: asks first when the setting says so.</summary>
    void AskClose()
    {
        if (S.ConfirmBeforeExitPlayer) { Modal.Confirm("Stop watching", "Close “" + target.Name + "”?", "EXIT", Close); }
        else { Close(); }
    }

    void Close()
    {
        // closed is set only by Teardown, so this guard stops a Close after the view has unloaded.
        if (closed) { return; }
        SaveProgress(false);
        // Full screen is left before the view goes away.
        if (App.MainAppWindow?.Presenter.Kind == AppWindowPresenterKind.FullScreen)
        {
            ToggleFullscreen();
        }
        Nav.ClosePlayer();
    }

    void TearDownPlayer()
    {
        try
        {
            // The player is detached from the element before its source is cleared and it is
            // disposed; errors are swallowed so teardown carries on.
            var p = video.MediaPlayer;
            if (p != null)
            {
                p.Pause();
                video.SetMediaPlayer(null);
                p.Source = null;
                p.Dispose();
            }
        }
        catch { }
    }
    void Teardown()
    {
        // Set first so any event already queued through Ui_ is dropped while the engines are
        // disposed.
        closed = true;
        hideTimer.Stop();
        saveTimer.Stop();
        ExtrasTeardown();
        // A final save of the position before disposal; its errors are ignored.
        try { SaveProgress(false); } catch { }
        TearDownPlayer();
        VlcTeardown();
    }
}
