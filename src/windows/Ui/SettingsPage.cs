/*
 * Builds the settings screen as a two-column grid: a scrollable sidebar that lists the entries of
 * Groups, and a detail pane that RenderDetail rebuilds from scratch for whichever Pane is current.
 * Most controls write through Set and then re-render, so the rows are rebuilt from the stored
 * settings. Download, licence, account and playlist events are queued onto the UI dispatcher and
 * refresh only the sidebar or panes they affect. Four panes can sit behind the parental PIN, and
 * their unlocked flags last until OnShown clears them. The Advanced pane can also export the JSON
 * files under Store.Root as one backup document and import them again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;
using System.Text.Json;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace EvveTec.Ui;

/// <summary>Settings: a grouped sidebar and a detail pane. Kids profiles are walled off behind a PIN.</summary>
public sealed class SettingsPage : Grid
{
    /// <summary>
    /// Identifies the detail panes. The order here does not matter for display, because the sidebar
    /// order comes from Groups and the pane titles come from PaneTitle.
    /// </summary>
    enum Pane { Account, Playback, Audio, Access, Parental, Playlists, Downloads, Appearance, Notify, Network, Advanced, Support }

    /// <summary>
    /// Drives the sidebar, one row per entry, in this order. The hint is the grey second line under
    /// each title. The Playlists and Downloads hints are empty here because BuildSide swaps in live
    /// text from PlaylistHint and downloadsHint.
    /// </summary>
    static readonly (Pane pane, string title, string hint)[] Groups =
    [
        (Pane.Account, "Account & plan", "Sign in, subscription, invite a friend"),
        (Pane.Playback, "Playback", "Speed, seek, aspect ratio, buffer"),
        (Pane.Audio, "Audio & subtitles", "Language, size, delay"),
        (Pane.Access, "Accessibility", "Text size, bold text, contrast, controls, subtitles"),
        (Pane.Parental, "Parental controls", "PIN, adult filter, PIN locks, limits, bedtime"),
        (Pane.Playlists, "Playlists & accounts", ""),
        (Pane.Downloads, "Downloads", ""),
        (Pane.Appearance, "Appearance", "Theme, accent colour, text size"),
        (Pane.Notify, "Notifications & reminders", "EPG reminders"),
        (Pane.Network, "Network & diagnostics", "Refresh interval, relay, connections"),
        (Pane.Advanced, "Advanced", "Watch stats, backup and restore"),
        (Pane.Support, "About & support", "Report a problem, legal"),
    ];

    /// <summary>
    /// Lists the eleven fixed store files that backup and restore move. WithProfileFiles adds any
    /// per-profile names among its input that match ^(favorites|resume)-\w+\.json$. For example,
    /// "favorites-3f2a.json" is added, while "favorites.json" (already fixed) and "resume-a.b.json"
    /// (a dot in the id) are not. Backup and Restore both pass through it, so a restore accepts
    /// exactly the names a backup could have written.
    /// </summary>
    static readonly string[] BackupFiles =
    [
        "settings.json", "playlists.json", "profiles.json", "active-profile.json", "history.json", "favorites.json",
        "resume.json", "hidden.json", "search-history.json", "stats.json", "track-prefs.json",
    ];

    /// <summary>BackupFiles and, among <paramref name="names"/>, each profile's favourites and progress (favorites-&lt;id&gt;.json, resume-&lt;id&gt;.json).</summary>
    static IEnumerable<string> WithProfileFiles(IEnumerable<string> names) =>
        BackupFiles.Concat(names.Where(n => System.Text.RegularExpressions.Regex.IsMatch(n, @"^(favorites|resume)-\w+\.json$")));

    /// <summary>
    /// Records whether the PIN was entered for each gated pane during this visit. Gated reads these
    /// flags, and OnShown clears all four, so leaving Settings and coming back asks for the PIN
    /// again.
    /// </summary>
    bool downloadsUnlocked, advancedUnlocked, playlistsUnlocked, parentalUnlocked;

    /// <summary>
    /// Holds the pane shown on the right and highlighted in the sidebar. It starts at Playback
    /// unless the environment variable in the constructor names another pane.
    /// </summary>
    Pane pane = Pane.Playback;
    /// <summary>
    /// Holds the sidebar's content. BuildSide clears and refills it every time rather than updating
    /// rows in place.
    /// </summary>
    readonly StackPanel side = new();
    /// <summary>
    /// Hosts the detail pane. Its Content is replaced on each RenderDetail, and its VerticalOffset
    /// is what preserveScroll saves and restores.
    /// </summary>
    readonly ScrollViewer detail = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>
    /// Creates the two columns, subscribes to the app-wide change events, and draws the sidebar and
    /// first pane once. Every handler goes through DispatcherQueue?.TryEnqueue, so the UI work runs
    /// on this element's thread wherever the event is raised. Nothing runs if the page has no
    /// dispatcher.
    /// </summary>
    public SettingsPage()
    {
        // Sets the sidebar width to the shared sidebar metric plus 90 pixels. FitSide reapplies
        // the same formula when the window resizes.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Metrics.SideW + 90) });
        ColumnDefinitions.Add(new ColumnDefinition());
        // The second column has no width, so it takes the remaining space for the detail pane.
        Background = Theme.Brush(Theme.P.Bg);

        // Lets an environment variable pick the opening pane by its enum name, ignoring case
        // ("network" selects Pane.Network). A missing or unrecognised value leaves the default
        // Playback.
        if (Enum.TryParse<Pane>(Environment.GetEnvironmentVariable("EVVETEC_SETTINGS_PANE"),
                ignoreCase: true, out var initial))
        {
            pane = initial;
        }

        // Wraps the sidebar in its own ScrollViewer with a right-hand border, so a long group list
        // scrolls independently of the detail pane.
        var sideHost = new ScrollViewer
        {
            Content = side,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Theme.Brush(Theme.P.Surface1),
            BorderBrush = Theme.Brush(Theme.P.Border),
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
        Children.Add(sideHost);
        // Places the detail pane in column 1. The sidebar host keeps the default column 0.
        Grid.SetColumn(detail, 1);
        Children.Add(detail);

        // OnDownloadsChanged decides for itself whether the pane or the sidebar needs redrawing.
        Downloads.Changed += () => DispatcherQueue?.TryEnqueue(OnDownloadsChanged);
        // Reacts to licence changes. The Account and Playlists panes both show the plan, so only
        // they are re-rendered. The sidebar is always rebuilt because the upgrade card depends on
        // Tier.IsFree.
        License.Changed += () => DispatcherQueue?.TryEnqueue(() =>
        {
            // Re-renders only the two panes that show licence information.
            if (pane is Pane.Account or Pane.Playlists)
            {
                RenderDetail();
            }

            // Rebuilds the sidebar whichever pane is open, because the upgrade card follows the
            // licence tier.
            BuildSide();
        });
        // Signing in (or out) decides what the Account pane shows.
        Account.Changed += () => DispatcherQueue?.TryEnqueue(() =>
        {
            // Re-renders only when the Account pane is open, because the other panes do not show
            // sign-in state.
            if (pane == Pane.Account)
            {
                RenderDetail();
            }
        });
        // Reacts to playlist changes. The sidebar shows the active playlist name and the
        // account-count hint, so it is always rebuilt. The Playlists and Network panes list
        // providers, so only they are re-rendered.
        AppState.PlaylistChanged += () => DispatcherQueue?.TryEnqueue(() =>
        {
            BuildSide();
            if (pane is Pane.Playlists or Pane.Network)
            {
                RenderDetail();
            }
        });
        // Only the column width depends on the window size, so a resize does not rebuild any
        // content.
        Nav.Resized += () => DispatcherQueue?.TryEnqueue(FitSide);

        // Draws the sidebar before the detail pane. Both read the same pane field, so the
        // highlighted row matches the pane shown.
        BuildSide();
        RenderDetail();
    }

    /// <summary>
    /// Runs each time Settings is shown. It clears every PIN unlock from the last visit and redraws
    /// both halves, so the profile, tier and settings shown are current.
    /// </summary>
    public void OnShown()
    {
        // Clears all four gated-pane flags at once. The next RenderDetail of a locked pane shows
        // the PIN prompt again.
        downloadsUnlocked = advancedUnlocked = playlistsUnlocked = parentalUnlocked = false;
        BuildSide();
        RenderDetail();
    }

    /// <summary>
    /// Stores the sidebar hint for Downloads, such as "3 downloaded · 1.2 GB", or an empty string
    /// when nothing has finished. BuildSide reads it, and OnDownloadsChanged writes it.
    /// </summary>
    string downloadsHint = "";
    /// <summary>
    /// Remembers the counts seen at the last sidebar rebuild. Starting at -1 means the first
    /// download event always rebuilds the sidebar.
    /// </summary>
    int lastDownloadCount = -1, lastDoneCount = -1;

    /// <summary>
    /// Settings can be open while downloads are made elsewhere, so the Downloads pane and
    /// the sidebar hint follow along.
    /// </summary>
    void OnDownloadsChanged()
    {
        // Counts only entries whose status is Completed. In-progress, paused and failed downloads
        // do not make the hint appear.
        var done = Downloads.All().Count(e => e.Status == DownloadStatus.Completed);
        var total = Downloads.All().Count;
        // Refreshes the hint string on every event. It only reaches the screen the next time
        // BuildSide runs.
        downloadsHint = done > 0 ? $"{done} downloaded · {Util.FmtBytes(Downloads.TotalStorageUsed())}" : "";

        // Redraws the Downloads pane on every event while it is open, so progress percentages and
        // statuses stay current.
        if (pane == Pane.Downloads)
        {
            // Keep its scroll position: the pane re-grows as rows arrive.
            RenderDetail(preserveScroll: true);
        }

        // The sidebar is only rebuilt when the number of downloads, or of finished ones, changes.
        if (total != lastDownloadCount || done != lastDoneCount)
        {
            // Stores the new counts before rebuilding, so repeated progress events with unchanged
            // totals skip the sidebar.
            lastDownloadCount = total;
            lastDoneCount = done;
            BuildSide();
        }
    }

    /// <summary>
    /// Rebuilds the whole sidebar from current state: the profile card, an upgrade card on the free
    /// tier, one row per Groups entry with the current pane highlighted, and a version line.
    /// </summary>
    void BuildSide()
    {
        var p = Theme.P;
        side.Children.Clear();
        side.Padding = new Thickness(0, 0, 0, 20);

        // The active profile may be null. Every use below falls back to placeholder text, a "?"
        // initial or the accent colour.
        var prof = AppState.ActiveProfile;
        var box = new Grid { Padding = new Thickness(18, 20, 18, 16), ColumnSpacing = 12 };
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        box.ColumnDefinitions.Add(new ColumnDefinition());
        box.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = Theme.Brush(prof?.Avatar ?? p.Accent),
            Child = Ui.Text(string.IsNullOrEmpty(prof?.Name) ? "?" : prof!.Name[..1].ToUpperInvariant(),
                16, "extra", p.AccentText, 0, 1, TextAlignment.Center).Also(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; })
        });
        var who = Ui.VStack(2,
            Ui.Text(prof?.Name ?? "No profile", 15, "extra", null, -0.01, 1),
            Ui.Text((prof?.IsKids == true ? "KIDS" : "ADULT") + " · " + (AppState.ActivePlaylist?.Name ?? "No provider").ToUpperInvariant(),
                9, "extra", p.TextSecondary, 0.08, 1));
        who.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(who, 1);
        box.Children.Add(who);
        // Makes the whole profile card a tap target that opens the profile switcher.
        var switcher = new Tap(box, pressed: 0.82).Named("Switch profile");
        switcher.Click += Nav.OpenProfiles;
        side.Children.Add(switcher);
        side.Children.Add(Ui.Rule());

        // Shows the upgrade card only while the app is on the free tier. A licence change rebuilds
        // the sidebar through License.Changed.
        if (Tier.IsFree)
        {
            var plan = new Tap(Ui.VStack(3,
                    Ui.Text("UPGRADE TO PREMIUM", 11, "extra", p.AccentText, 0.1),
                    Ui.Text("Unlock downloads, search and the TV guide", 11, "semi", p.AccentText)),
                pressed: 0.82)
            {
                Background = Theme.Brush(p.Accent),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(14, 14, 14, 4),
                Padding = new Thickness(16, 12, 16, 12),
            }.Named("Upgrade to Premium");
            plan.Click += Nav.Upgrade;
            side.Children.Add(plan);
        }

        side.Children.Add(Ui.Text("SETTINGS", 10, "extra", p.TextTertiary, 0.13).Also(t => t.Margin = new Thickness(18, 18, 18, 8)));
        foreach (var (item, title, hint) in Groups)
        {
            // Picks the row's second line. Playlists and Downloads are computed live, and every
            // other pane uses the static hint from Groups. An empty result leaves the row with a
            // title only.
            var sub = item switch
            {
                Pane.Playlists => PlaylistHint(),
                Pane.Downloads => downloadsHint,
                _ => hint,
            };
            // Marks the current pane's row with a soft accent background and accent-coloured
            // title, hint and chevron.
            var here = pane == item;
            var row = new Grid { Padding = new Thickness(18, 11, 14, 11), Background = here ? Theme.Brush(p.AccentSoft) : null };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var stack = Ui.VStack(2, Ui.Text(title, 13, "bold", here ? p.Accent : p.TextPrimary, 0, 1));
            if (!string.IsNullOrEmpty(sub))
            {
                stack.Children.Add(Ui.Text(sub, 10, "semi", here ? p.Accent : p.TextTertiary, 0.04, 1));
            }
            row.Children.Add(stack);
            var chev = Ui.Icon("chevronRight", 11, here ? p.Accent : p.TextTertiary, false);
            Grid.SetColumn(chev, 1);
            row.Children.Add(chev);
            var tap = new Tap(row, pressed: 0.82).Named(title);
            tap.Click += () =>
            {
                // Tapping a row changes pane, rebuilds the sidebar to move the highlight, then
                // renders the new pane. A gated pane shows its PIN prompt if it is locked.
                pane = item;
                BuildSide();
                RenderDetail();
            };
            side.Children.Add(tap);
        }

        // Reads the version from this assembly. Only Major.Minor.Build is shown, and a null
        // version leaves the three parts empty.
        var version = typeof(SettingsPage).Assembly.GetName().Version;
        side.Children.Add(Ui.Text($"EvveTec for Windows {version?.Major}.{version?.Minor}.{version?.Build}", 10, "semi", p.TextTertiary, 0.06).Also(t => t.Margin = new Thickness(18, 24, 18, 0)));
    }

    void FitSide()
    {
        // Uses the same width formula as the constructor, so the sidebar tracks the current value
        // of the shared metric.
        ColumnDefinitions[0].Width = new GridLength(Metrics.SideW + 90);
    }


    /// <summary>
    /// Summarises connected playlists for the sidebar. For example, one Xtream and one M3U playlist
    /// give "2 accounts · Xtream, M3U". Distinct keeps each kind once, in first-seen order, and any
    /// type other than Xtream is shown as M3U.
    /// </summary>
    static string PlaylistHint()
    {
        var lists = AppState.Playlists;
        // With no playlists, the hint reads "Nothing connected" instead of a zero count.
        if (lists.Count == 0)
        {
            return "Nothing connected";
        }
        var kinds = lists.Select(p => p.Type == PlaylistType.Xtream ? "Xtream" : "M3U").Distinct();
        return $"{lists.Count} {(lists.Count == 1 ? "account" : "accounts")} · {string.Join(", ", kinds)}";
    }

    /// <summary>
    /// Maps each pane to its heading in the detail pane. The default arm covers Support and any
    /// value without a named arm.
    /// </summary>
    static string PaneTitle(Pane p) => p switch
    {
        Pane.Account => "Account & plan",
        Pane.Playback => "Playback",
        Pane.Audio => "Audio & subtitles",
        Pane.Access => "Accessibility",
        Pane.Parental => "Parental controls",
        Pane.Playlists => "Playlists & accounts",
        Pane.Downloads => "Downloads",
        Pane.Appearance => "Appearance",
        Pane.Notify => "Notifications & reminders",
        Pane.Network => "Network & diagnostics",
        Pane.Advanced => "Advanced",
        _ => "About & support",
    };

    /// <summary>Replaces the detail pane; the sidebar is left as it is.</summary>
    void RenderDetail(bool preserveScroll = false)
    {
        // Captures the scroll offset before the content is replaced. A fresh render without
        // preserveScroll starts at the top.
        var offset = preserveScroll ? detail.VerticalOffset : 0;

        // Collects every row of the new pane in this panel. MaxWidth keeps rows from stretching
        // across very wide windows.
        var s = new StackPanel { Padding = new Thickness(Metrics.Pad, 22, Metrics.Pad, 40), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        s.Children.Add(Ui.Title(PaneTitle(pane), 24).Also(t => t.Margin = new Thickness(0, 0, 0, 6)));

        switch (pane)
        {
            case Pane.Account: AccountPane(s); break;
            case Pane.Playback: PlaybackPane(s); break;
            case Pane.Audio: AudioPane(s); break;
            case Pane.Access: AccessPane(s); break;
            // Parental, Playlists, Downloads and Advanced go through Gated with their own lock
            // setting and unlock flag. The other panes always render directly.
            case Pane.Parental: Gated(s, AppState.Settings.ParentalSettingsLocked, ref parentalUnlocked, () => parentalUnlocked = true, ParentalPane); break;
            case Pane.Playlists: Gated(s, AppState.Settings.PlaylistsPinLock, ref playlistsUnlocked, () => playlistsUnlocked = true, PlaylistsPane); break;
            case Pane.Downloads: Gated(s, AppState.Settings.DownloadsPinLock, ref downloadsUnlocked, () => downloadsUnlocked = true, DownloadsPane); break;
            case Pane.Appearance: AppearancePane(s); break;
            case Pane.Notify: NotifyPane(s); break;
            case Pane.Network: NetworkPane(s); break;
            case Pane.Advanced: Gated(s, AppState.Settings.AdvancedPinLock, ref advancedUnlocked, () => advancedUnlocked = true, AdvancedPane); break;
            case Pane.Support: SupportPane(s); break;
        }

        // Replaces the whole detail pane in one assignment, so rows from the previous pane never
        // remain.
        detail.Content = s;
        // Restores the scroll only when something was scrolled. An offset of 0 already matches the
        // top of a new page.
        if (preserveScroll && offset > 0)
        {
            // Restoring after layout keeps the list where the user left it.
            DispatcherQueue.TryEnqueue(() => detail.ChangeView(null, offset, null, disableAnimation: true));
        }
    }

    /// <summary>
    /// Renders body directly when the lock is off, no PIN is set, or the pane was already unlocked
    /// this visit. Otherwise it shows an ENTER PIN button. A lock flag with an empty PIN never
    /// blocks. The unlock action is passed separately because C# lambdas cannot capture a ref
    /// parameter, so the callback sets the field through it and then re-renders.
    /// </summary>
    void Gated(StackPanel s, bool lockOn, ref bool unlocked, Action unlock, Action<StackPanel> body)
    {
        if (!lockOn || string.IsNullOrEmpty(AppState.Settings.ParentalPin) || unlocked)
        {
            body(s);
            return;
        }
        s.Children.Add(Ui.Body("This area is protected by your PIN."));
        // The callback runs only if Pin.Require invokes it. It then sets the flag and re-renders,
        // and the second pass through Gated draws the real pane.
        var enter = Ui.PrimaryButton("ENTER PIN", "lock", () => Pin.Require(true, () =>
        {
            unlock();
            RenderDetail();
        }, "ENTER PIN TO CONTINUE"));
        enter.HorizontalAlignment = HorizontalAlignment.Left;
        enter.Margin = new Thickness(0, 14, 0, 0);
        s.Children.Add(enter);
    }

    // ── Shared bits ───────────────────────────────────────────────────────

    static Settings S => AppState.Settings;
    /// <summary>
    /// Every setting change in this page goes through AppState.UpdateSettings. S always reads
    /// AppState.Settings freshly, so reads made after Set see the new value.
    /// </summary>
    static void Set(Action<Settings> f) => AppState.UpdateSettings(f);

    /// <summary>
    /// Builds the compact outline buttons used on download cards. With danger set, the border turns
    /// a translucent red.
    /// </summary>
    internal static Tap DlButton(string label, string? icon, Action onClick, bool danger = false)
    {
        var b = Ui.OutlineButton(label, icon, onClick, false);
        b.Padding = new Thickness(13, 8, 13, 8);
        if (danger)
        {
            b.BorderBrush = Theme.Brush("rgba(236,48,19,0.4)");
        }
        return b;
    }

    // ── Panes ─────────────────────────────────────────────────────────────

    void AccountPane(StackPanel s)
    {
        // Shows sign-in state first, then the plan. The rows offered depend on Account.IsLinked: a
        // linked account can manage or sign out, and an unlinked one can sign in or register.
        s.Children.Add(Rows.Group("ZALVONOR ACCOUNT"));
        if (Account.IsLinked)
        {
            s.Children.Add(Rows.Value("Signed in",
                $"{Account.Email} - a plan bought on the website with this account unlocks EvveTec here.", "LINKED"));
            s.Children.Add(Rows.Action("Manage account", "Invite a friend, sign out or delete your account.", "OPEN",
                () => Modal.Show(new AccountPanel(), 440)));
        }
        else
        {
            s.Children.Add(Rows.Value("Not signed in",
                "An account syncs your profiles, favourites and progress, and is what you subscribe with on the website.", "—"));
            s.Children.Add(Rows.Action("Sign in", "Email and password, or Google / Apple through the website.", "SIGN IN",
                () => Modal.Show(new AccountPanel(), 440)));
            // AccountPanel(true) opens the same panel as the sign-in rows, with the flag that the
            // create-account row passes.
            s.Children.Add(Rows.Action("Create an account", "Free. You must be 16 or older.", "CREATE",
                () => Modal.Show(new AccountPanel(true), 440)));
        }

        s.Children.Add(Rows.Group("PLAN"));
        var lic = License.Current;
        // Resolves the plan badge in this order: no licence gives FREE, an ended trial gives TRIAL
        // ENDED, and an allowed licence gives FREE TRIAL when its type is "trial" or PREMIUM
        // otherwise. Any other licence shows its own status uppercased.
        var status = lic == null ? "FREE" : License.IsTrialEnded(lic) ? "TRIAL ENDED" : License.Allowed(lic) ? (lic.Type == "trial" ? "FREE TRIAL" : "PREMIUM") : lic.Status.ToUpperInvariant();
        s.Children.Add(Rows.Value("EvveTec Premium",
            lic == null ? "Unlock downloads, search, the guide and no ads."
            : DateTime.TryParse(lic.ExpiresAt, out var d) ? (License.IsValid(lic) ? "Active until " + d.ToString("d MMM yyyy") : "Ended " + d.ToString("d MMM yyyy")) : "Licence key on this device", status));
        // The subscribe and activate rows appear only when there is no licence or the licence does
        // not allow use.
        if (lic == null || !License.Allowed(lic))
        {
            s.Children.Add(Rows.Action("Subscribe on the website", "Pick a plan with your account; EvveTec unlocks by itself once it's paid.", "OPEN",
                () => _ = Launcher.LaunchUriAsync(new Uri("https://zalvonorplayer.com/account"))));
            s.Children.Add(Rows.Action("Activate a licence key", "Enter your 16-digit key.", "ACTIVATE", Nav.Upgrade));
        }
        s.Children.Add(Rows.Action("Check plan now", "Re-validates with the licence server.", "CHECK", async () =>
        {
            // Runs ClaimIfNeeded before validating, so a plan bought with the linked account can
            // be picked up in the same check. The toast shows the server's error text when there
            // is one.
            await LicenseSync.ClaimIfNeeded();
            var r = await License.Validate();
            Nav.ShowToast(r.Ok ? "Plan is up to date" : (r.Error ?? "Could not check your plan"));
        }));
    }

    /// <summary>
    /// Playback options. Each Choice handler saves and then re-renders with the scroll kept, so the
    /// row is rebuilt showing the stored selection.
    /// </summary>
    void PlaybackPane(StackPanel s)
    {
        s.Children.Add(Rows.Choice("Aspect ratio", "Applies to what is playing now and to every new stream.", new[] { ("contain", "FIT"), ("cover", "FILL"), ("stretch", "STRETCH") }, S.DefaultAspectRatio,
            v => { Set(x => x.DefaultAspectRatio = v); RenderDetail(preserveScroll: true); }));
        s.Children.Add(Rows.Choice("Player engine", "Auto uses Windows' built-in player and switches to VLC for streams it can't open (some MKV, HEVC, AC3 or live TS). VLC always uses VLC. Applies the next time a title starts.", new[] { ("auto", "AUTO"), ("windows", "WINDOWS"), ("vlc", "VLC") }, S.PlayerEngine,
            v => { Set(x => x.PlayerEngine = v); RenderDetail(preserveScroll: true); }));
        s.Children.Add(Rows.Choice("Video quality", "Caps the picture quality for streams from this server. Lower is smoother on a slow connection; Auto is 720p. Applies the next time a title starts. Other providers ignore it.", Quality.Options.Select(o => (o.v, o.l)), S.VideoQuality,
            v => { Set(x => x.VideoQuality = v); RenderDetail(preserveScroll: true); }));
        // Formats speeds as "0.0#×": 0.75 becomes "0.75×", 1 becomes "1.0×" and 2 becomes "2.0×".
        // When Tier.Guard refuses, the new speed is neither saved nor re-rendered.
        s.Children.Add(Rows.Choice("Playback speed", "Live channels always play at 1.0×.", new[] { 0.5d, 0.75, 1.0, 1.25, 1.5, 2.0 }.Select(x => (x, $"{x:0.0#}×")),
            S.PlaybackSpeed, v => { if (Tier.Guard(Feature.PlaybackSpeed)) { Set(x => x.PlaybackSpeed = v); RenderDetail(preserveScroll: true); } }));
        s.Children.Add(Rows.Choice("Seek interval", "How far the skip buttons and arrow keys jump.", new[] { 5, 10, 15, 30, 60 }.Select(x => (x, $"{x}S")),
            S.SeekIntervalSec, v => { Set(x => x.SeekIntervalSec = v); RenderDetail(preserveScroll: true); }));
        s.Children.Add(Rows.Toggle("Resume where you left off", "Starts a title at its saved position.", S.AutoResume, v => Set(x => x.AutoResume = v)));
        // Only switching on is tier-guarded. A refused switch re-renders so the toggle shows the
        // stored off state again, and switching off is always saved.
        s.Children.Add(Rows.Toggle("Autoplay next episode", "Starts the next episode as soon as one finishes.", S.AutoPlayNext,
            v => { if (v && !Tier.Guard(Feature.AutoPlayNext)) { RenderDetail(preserveScroll: true); return; } Set(x => x.AutoPlayNext = v); }));
        s.Children.Add(Rows.Toggle("Stats for nerds", "Shows resolution, buffer and playback state over the video.", S.StatsForNerds,
            v => { if (v && !Tier.Guard(Feature.StatsForNerds)) { RenderDetail(preserveScroll: true); return; } Set(x => x.StatsForNerds = v); }));
        // The value is stored in milliseconds, from 0 to 120000 in steps of 5000, and labelled in
        // whole seconds. For example, 45000 is shown as "45 s" and cast to long when saved.
        s.Children.Add(Rows.Slider("Resume threshold", "How far in a title has to be before it appears in Continue Watching.", 0, 120000, 5000,
            S.ResumeThresholdMs, v => $"{v / 1000:0} s", v => Set(x => x.ResumeThresholdMs = (long)v)));
    }

    void AudioPane(StackPanel s)
    {
        s.Children.Add(Rows.Group("AUDIO"));
        // Both language rows use the same Languages.Choices list. The explanatory text spells out
        // the codes shown on the buttons.
        s.Children.Add(Rows.Choice("Preferred audio language",
            "EN English · JA Japanese · ES Spanish · FR French · DE German · AR Arabic · RU Russian. Picked automatically when a title offers that language. A choice you make inside the player for a title or series wins.",
            Languages.Choices, S.PreferredAudioLang, v => { Set(x => x.PreferredAudioLang = v); RenderDetail(preserveScroll: true); }));
        s.Children.Add(Rows.Group("SUBTITLES"));
        s.Children.Add(Rows.Choice("Preferred subtitle language", "Turned on automatically when a title offers that language. Anime keeps its built-in subtitles.",
            Languages.Choices, S.PreferredSubLang, v => { Set(x => x.PreferredSubLang = v); RenderDetail(preserveScroll: true); }));
        // Subtitle appearance has no setting of its own. The row opens the Windows caption
        // settings page through its ms-settings URI.
        s.Children.Add(Rows.Value("Subtitle style", "Subtitles follow the Windows caption style (Settings → Accessibility → Captions).",
            "SYSTEM", () => _ = Launcher.LaunchUriAsync(new Uri("ms-settings:easeofaccess-closedcaptioning"))));
    }

    void AccessPane(StackPanel s)
    {
        s.Children.Add(Rows.Group("DISPLAY"));
        // Selects the text-size option whose scale is nearest the stored FontScale. For example,
        // with options at 1.0 and 1.15 and a stored 1.05, the 1.0 key is chosen. On a tie, OrderBy
        // keeps list order, so the earlier option wins. Picking an option stores that option's
        // exact scale.
        s.Children.Add(Rows.Choice("Text size", null, Theme.TextSizes.Select(o => (o.key, o.label)),
            Theme.TextSizes.OrderBy(o => Math.Abs(o.scale - S.FontScale)).First().key,
            k => Set(x => x.FontScale = Theme.TextSizes.First(o => o.key == k).scale)));
        s.Children.Add(Rows.Toggle("Bold text", "Increases font weight across the app for better readability.", S.BoldText, v => Set(x => x.BoldText = v)));
        s.Children.Add(Rows.Toggle("Reduce transparency", "Makes sheets and overlays fully opaque instead of see-through.", S.ReduceTransparency, v => Set(x => x.ReduceTransparency = v)));
        s.Children.Add(Rows.Toggle("Increase line spacing", "Adds extra breathing room between lines of text app-wide.", S.ExtraLineSpacing, v => Set(x => x.ExtraLineSpacing = v)));
        s.Children.Add(Rows.Group("PLAYER"));
        s.Children.Add(Rows.Toggle("Confirm before exiting player", "Asks before closing playback with Escape or Back.", S.ConfirmBeforeExitPlayer, v => Set(x => x.ConfirmBeforeExitPlayer = v)));
    }

    /// <summary>
    /// Theme, accent colour and a second copy of the text-size control. This copy writes the same
    /// FontScale setting as the Accessibility pane.
    /// </summary>
    void AppearancePane(StackPanel s)
    {
        s.Children.Add(Rows.Group("THEME"));
        s.Children.Add(Rows.Choice("Theme", null, Theme.Themes.Select(t => (t.Value, t.Label)), S.Theme, v => Set(x => x.Theme = v)));
        s.Children.Add(Rows.Group("ACCENT COLOUR"));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 0, 0, 10) };
        // Draws one round swatch per accent. The one matching S.Accent gets a check icon and a
        // border in the primary text colour, and the others have a transparent border so all keep
        // the same size.
        foreach (var (key, hex, label, _) in Theme.Accents)
        {
            var chosen = S.Accent == key;
            var swatch = new Tap(chosen ? Ui.Icon("check", 14, "#ffffff", false) : null, pressed: 0.82)
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(22),
                Background = Theme.Brush(hex),
                BorderBrush = Theme.Brush(chosen ? Theme.P.TextPrimary : "transparent"),
                BorderThickness = new Thickness(2),
            }.Named(label);
            swatch.Click += () => Set(x => x.Accent = key);
            row.Children.Add(swatch);
        }
        s.Children.Add(Rows.CardOf(row));
        s.Children.Add(Rows.Group("TEXT SIZE"));
        s.Children.Add(Rows.Choice("Text size", null, Theme.TextSizes.Select(o => (o.key, o.label)),
            Theme.TextSizes.OrderBy(o => Math.Abs(o.scale - S.FontScale)).First().key,
            k => Set(x => x.FontScale = Theme.TextSizes.First(o => o.key == k).scale)));
    }

    void NotifyPane(StackPanel s)
    {
        s.Children.Add(Rows.Group("SCHEDULED"));
        // Shows a fixed row that points to the TV guide as the place where reminders are set.
        s.Children.Add(Rows.Value("No reminders set", "Open a programme in the TV guide and choose Remind me.", "—"));
    }

    void NetworkPane(StackPanel s)
    {
        var active = AppState.ActivePlaylist;
        s.Children.Add(Rows.Group("CATALOGUE"));
        // Stores the interval as one of four keys: hourly, daily, weekly or manual.
        s.Children.Add(Rows.Choice("Refresh interval", "How often channel and VOD lists are re-fetched.", new[] { ("hourly", "HOURLY"), ("daily", "DAILY"), ("weekly", "WEEKLY"), ("manual", "MANUAL") }, S.AutoUpdateInterval, v => { Set(x => x.AutoUpdateInterval = v); RenderDetail(preserveScroll: true); }));
        s.Children.Add(Rows.Action("Refresh now", "Clears the cached catalogue and rails.", "REFRESH", () =>
        {
            // Clears the catalogue cache and overwrites home-rails.json with null, so the rails
            // are rebuilt instead of read from disk.
            Catalog.Invalidate();
            Store.Save<HomeRails>("home-rails.json", null!);
            Nav.ShowToast("Catalogue cache cleared");
        }));

        s.Children.Add(Rows.Group("CONNECTION"));
        // Shows the Xtream host when credentials exist, otherwise the playlist URL, otherwise a
        // fallback text. The badge reads SET or NONE depending only on whether a playlist is
        // active.
        s.Children.Add(Rows.Value("Provider", active?.Creds?.Host ?? active?.Url ?? "No provider connected", active != null ? "SET" : "NONE"));
        // Jumps to the Advanced pane by setting the pane and redrawing both halves. RenderDetail
        // still routes Advanced through Gated, so its PIN lock applies.
        s.Children.Add(Rows.Value("Diagnostics", "Latency, subscription and connection counts.", "OPEN", () => { pane = Pane.Advanced; BuildSide(); RenderDetail(); }));
    }

    void ParentalPane(StackPanel s)
    {
        // Read once per render. Every label and enabled state below depends on it, which is why
        // each PIN change ends with RenderDetail.
        var pinSet = !string.IsNullOrEmpty(S.ParentalPin);

        s.Children.Add(Rows.Group("PIN"));
        s.Children.Add(Rows.Action(pinSet ? "Change PIN" : "Set a PIN", "A 4-digit PIN protects Kids mode and the locks below.", pinSet ? "CHANGE" : "SET PIN", PinFlow));
        if (pinSet)
        {
            // Removing the PIN needs the current PIN, checked against S.ParentalPin. It then
            // clears the PIN and all six lock flags together, so no lock stays on without a PIN to
            // open it.
            s.Children.Add(Rows.Action("Remove PIN", "Turns off every PIN lock.", "REMOVE", () => Pin.Prompt("ENTER CURRENT PIN", p => p == S.ParentalPin, () =>
            {
                Set(x => { x.ParentalPin = null; x.KidsPinLock = x.ParentalSettingsLocked = x.PlaylistsPinLock = x.DownloadsPinLock = x.AdvancedPinLock = x.ProfileDeletePinLock = false; });
                RenderDetail();
            }), danger: true));
        }

        s.Children.Add(Rows.Group("CONTENT"));
        s.Children.Add(Rows.Toggle("Hide adult categories", "Filters adult-tagged titles out of every screen.", S.HideAdult, v => Set(x => x.HideAdult = v)));
        // Saving the profiles as well as the settings follows a rating change. Re-rendering keeps
        // the scroll so the selected rating is shown.
        s.Children.Add(Rows.Choice("Maximum rating", "Hides titles rated above this on every screen. Movies use G · PG · PG-13 · R and TV shows are matched to the same scale. A Kids profile is held to PG at minimum.",
            Core.AgePolicy.Options, S.MaxAgeRating, v => { Set(x => x.MaxAgeRating = v); AppState.SaveProfiles(); RenderDetail(preserveScroll: true); }));
        s.Children.Add(Rows.Toggle("Block unrated titles", "Also hides titles with no known rating (all anime, and anything the server could not look up) while a limit is on.",
            S.BlockUnratedTitles, v => { Set(x => x.BlockUnratedTitles = v); AppState.SaveProfiles(); }));
        var prof = AppState.ActiveProfile;
        // The toggle is disabled when no profile is active, and the null check inside covers that
        // case too.
        s.Children.Add(Rows.Toggle("Kids profile", "Limits this profile to a family-safe catalogue and applies the daily limit and bedtime.", prof?.IsKids ?? false, v =>
        {
            if (prof == null) { return; }
            // Asks for the PIN only when turning Kids off while the Kids lock is on and a PIN
            // exists. Turning Kids on never asks.
            if (!v && S.KidsPinLock && pinSet)
            {
                Pin.Require(true, () => Switch(), "ENTER PIN TO CONTINUE");
                return;
            }
            Switch();
            // Switch is a local function, so both paths share one place that saves the profile and
            // redraws both halves. The sidebar shows the KIDS or ADULT label.
            void Switch() { prof.IsKids = v; AppState.SaveProfiles(); RenderDetail(); BuildSide(); }
        }, enabled: prof != null));

        s.Children.Add(Rows.Group("LOCKS"));
        // Adds one lock toggle. Without a PIN it is disabled, shows off whatever is stored, and
        // its hint gets " (set a PIN first)".
        void Lock(string label, string hint, bool value, Action<Settings, bool> @set)
        {
            s.Children.Add(Rows.Toggle(label, hint + (pinSet ? "" : " (set a PIN first)"), pinSet && value, v => Set(x => @set(x, v)), enabled: pinSet));
        }
        Lock("Lock Kids profile behind PIN", "Requires the PIN above to turn Kids profile off.", S.KidsPinLock, (x, v) => x.KidsPinLock = v);
        Lock("Require PIN for these settings", "Asks for the PIN every time Parental controls is opened.", S.ParentalSettingsLocked, (x, v) => x.ParentalSettingsLocked = v);
        Lock("Require PIN for playlists & accounts", "Asks for the PIN before adding, removing or editing a provider.", S.PlaylistsPinLock, (x, v) => x.PlaylistsPinLock = v);
        Lock("Require PIN for downloads", "Asks for the PIN before opening the Downloads pane.", S.DownloadsPinLock, (x, v) => x.DownloadsPinLock = v);
        Lock("Require PIN for advanced settings", "Asks for the PIN before opening backup, restore or watch stats.", S.AdvancedPinLock, (x, v) => x.AdvancedPinLock = v);
        Lock("Require PIN to delete a profile", "Asks for the PIN before a profile is actually removed.", S.ProfileDeletePinLock, (x, v) => x.ProfileDeletePinLock = v);

        s.Children.Add(Rows.Group("KIDS LIMITS"));
        // Stores the daily limit in minutes, with 0 meaning off. For example, "1H" stores 60.
        s.Children.Add(Rows.Choice("Daily watch limit", "How much the Kids profile can watch each day, across every title.", new[] { (0, "OFF"), (30, "30M"), (60, "1H"), (120, "2H"), (180, "3H") }, S.KidsDailyLimitMin,
            v => { Set(x => x.KidsDailyLimitMin = v); RenderDetail(preserveScroll: true); }));
        // Stores bedtime as a range key such as "9pm-7am", or "off". The buttons show the short
        // form.
        s.Children.Add(Rows.Choice("Bedtime", "Pauses Kids profile playback during this window every day.", new[] { ("off", "OFF"), ("9pm-7am", "9P–7A"), ("8pm-8am", "8P–8A"), ("10pm-6am", "10P–6A") }, S.KidsBedtime,
            v => { Set(x => x.KidsBedtime = v); RenderDetail(preserveScroll: true); }));
    }

    /// <summary>
    /// Opens a modal to set or replace the PIN. It checks the new PIN in two steps: exactly four
    /// digit characters first, then that both fields match. Each failure shows its own message and
    /// leaves the modal open. On success the PIN is saved, the modal closes, and the pane
    /// re-renders so the Change and Remove rows appear.
    /// </summary>
    void PinFlow()
    {
        var next = Field.Password("New PIN", "4 digits");
        var again = Field.Password("Confirm PIN", "Repeat PIN");
        var err = Ui.Text("", 12, "semi", Theme.P.Accent, 0, 0, TextAlignment.Left);
        err.Visibility = Visibility.Collapsed;
        var save = Ui.PrimaryButton("SAVE PIN");
        save.HorizontalAlignment = HorizontalAlignment.Stretch;
        save.Click += () =>
        {
            // Any input other than four digits stops here, including an empty field.
            if (next.Password.Length != 4 || !next.Password.All(char.IsDigit))
            {
                err.Text = "The PIN must be exactly 4 digits.";
                err.Visibility = Visibility.Visible;
                return;
            }
            if (next.Password != again.Password)
            {
                err.Text = "The PINs don't match.";
                err.Visibility = Visibility.Visible;
                return;
            }
            Set(x => x.ParentalPin = next.Password);
            Modal.Close();
            RenderDetail();
        };
        Modal.Show(Ui.VStack(14, Ui.Title("Set a PIN", 22), next, again, err, save, Ui.OutlineButton("CANCEL", onClick: Modal.Close)), 380);
    }

    /// <summary>
    /// Lists every playlist as a card. The active one is tagged ACTIVE, and the others offer USE
    /// THIS, which points the active profile at them. Each card also has a REMOVE button behind a
    /// confirmation. Below the list is a licence section.
    /// </summary>
    void PlaylistsPane(StackPanel s)
    {
        var p = Theme.P;
        s.Children.Add(Rows.Group("ACCOUNTS"));
        if (AppState.Playlists.Count == 0)
        {
            s.Children.Add(Rows.Value("Nothing connected", "Add an Xtream, M3U or pasted playlist.", "—"));
        }
        foreach (var pl in AppState.Playlists)
        {
            // Compares the playlist with AppState.ActivePlaylist by Id. With no active playlist,
            // nothing is tagged ACTIVE.
            var current = AppState.ActivePlaylist?.Id == pl.Id;
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = Ui.VStack(3,
                Ui.Text(pl.Name, 14, "bold", null, 0, 1),
                Ui.Text((pl.Type == PlaylistType.Xtream ? "XTREAM" : "M3U") + " · " + (pl.Creds?.Host ?? pl.Url ?? "pasted"), 10, "semi", p.TextTertiary, 0.06, 1));
            row.Children.Add(left);
            if (current)
            {
                var tag = Ui.Text("ACTIVE", 9, "extra", p.Live, 0.1);
                tag.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(tag, 1);
                row.Children.Add(tag);
            }
            else
            {
                var use = Ui.OutlineButton("USE THIS", onClick: () =>
                {
                    var prof = AppState.ActiveProfile;
                    // Changes only the active profile's playlist and saves it. Nothing happens
                    // when no profile is active.
                    if (prof != null) { prof.PlaylistId = pl.Id; AppState.SaveProfiles(); }
                });
                use.Padding = new Thickness(14, 8, 14, 8);
                Grid.SetColumn(use, 1);
                row.Children.Add(use);
            }
            var remove = Ui.OutlineButton("REMOVE", onClick: () => Modal.Confirm("Remove account", "Remove “" + pl.Name + "” from this device?", "REMOVE", () =>
            {
                // Runs only after the confirmation dialog accepts. The pane is then redrawn
                // without the removed card.
                AppState.RemovePlaylist(pl.Id);
                RenderDetail();
            }, true));
            remove.Padding = new Thickness(14, 8, 14, 8);
            remove.BorderBrush = Theme.Brush("rgba(236,48,19,0.5)");
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            s.Children.Add(Rows.CardOf(row));
        }
        var add = Ui.PrimaryButton("ADD ACCOUNT", "add", Nav.AddProvider);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 6, 0, 0);
        s.Children.Add(add);
        s.Children.Add(Rows.Group("LICENCE"));
        var lic = License.Current;
        // Uses a shorter status mapping than AccountPane: FREE, PREMIUM when allowed, or the
        // licence status uppercased.
        var status = lic == null ? "FREE" : License.Allowed(lic) ? "PREMIUM" : lic.Status.ToUpperInvariant();
        // Shows a parseable ExpiresAt as "d MMM yyyy". Otherwise the raw string is shown as it
        // stands, and a licence with no expiry reads "Licence key on this device".
        s.Children.Add(Rows.Value("EvveTec Premium", lic?.ExpiresAt != null ? "Active until " + (DateTime.TryParse(lic.ExpiresAt, out var d) ? d.ToString("d MMM yyyy") : lic.ExpiresAt) : lic != null ? "Licence key on this device" : "Unlock downloads, search, the guide and no ads.", status));
        // With no licence, only the activate row is added and the method returns, so the check and
        // remove rows need a licence.
        if (lic == null)
        {
            s.Children.Add(Rows.Action("Activate a licence key", "Enter your 16-digit key.", "ACTIVATE", Nav.Upgrade));
            return;
        }
        s.Children.Add(Rows.Action("Check licence now", "Re-validates with the licence server.", "CHECK", async () =>
        {
            var r = await License.Validate();
            Nav.ShowToast(r.Ok ? "Licence is valid" : (r.Error ?? "Could not validate"));
        }));
        s.Children.Add(Rows.Action("Remove licence from this device", null, "REMOVE",
            () => Modal.Confirm("Remove licence", "Premium features will lock until you activate a key again.", "REMOVE", License.Deactivate, true), danger: true));
    }

    /// <summary>
    /// Shows storage used, the save location, quality and speed settings, and bulk pause or resume
    /// buttons. Below them is one card per download, or an empty-state card. The entries list is
    /// read once per render.
    /// </summary>
    void DownloadsPane(StackPanel s)
    {
        var p = Theme.P;
        var entries = Downloads.All();

        var storage = new StackPanel { Spacing = 4 };
        storage.Children.Add(Ui.Text("SPACE USED", 9, "extra", p.TextSecondary, 0.13));
        storage.Children.Add(Ui.Text(Util.FmtBytes(Downloads.TotalStorageUsed()), 20, "extra"));
        var open = Ui.OutlineButton("OPEN FOLDER", "folder", () =>
        {
            // Creates the downloads folder first, so Explorer is given a folder that exists.
            // CreateDirectory does nothing when the folder is already there.
            Directory.CreateDirectory(Downloads.DownloadsFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + Downloads.DownloadsFolder + "\"") { UseShellExecute = true });
        });
        open.Padding = new Thickness(14, 8, 14, 8);
        open.HorizontalAlignment = HorizontalAlignment.Left;
        storage.Children.Add(open);
        s.Children.Add(Rows.CardOf(storage));
        s.Children.Add(Rows.Action("Save location", Downloads.DownloadsFolder + "\nNew downloads go here; existing ones stay where they are.", "CHANGE", () => _ = PickDownloadFolder()));
        s.Children.Add(Rows.Choice("Download quality", "Lower quality means a smaller file and less to send over a slow connection. Auto is 720p. Applies to downloads you start (or resume) from now on.",
            Quality.Options.Select(o => (o.v, o.l)), S.DownloadQuality,
            v => { Set(x => x.DownloadQuality = v); RenderDetail(preserveScroll: true); }));
        s.Children.Add(Rows.Choice("Speed limit", "Caps how fast a download may transfer so it doesn't use your whole connection. Pause and resume a running download to apply a new limit.",
            Quality.SpeedLimits.Select(o => (o.k, o.l)), S.DownloadSpeedLimitKBps,
            v => { Set(x => x.DownloadSpeedLimitKBps = v); RenderDetail(preserveScroll: true); }));

        // The PAUSE ALL and RESUME ALL bar appears only while at least one download is running or
        // paused.
        if (entries.Any(e => e.Status is DownloadStatus.Downloading or DownloadStatus.Paused))
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
            bar.Children.Add(Ui.OutlineButton("PAUSE ALL", onClick: () =>
            {
                // Filters the entries captured when the pane was built, not a fresh list, so the
                // statuses checked are those of that render.
                foreach (var e in entries.Where(e => e.Status == DownloadStatus.Downloading))
                {
                    Downloads.Pause(e.Key);
                }
            }).Also(b => b.Padding = new Thickness(14, 8, 14, 8)));
            bar.Children.Add(Ui.OutlineButton("RESUME ALL", onClick: () =>
            {
                foreach (var e in entries.Where(e => e.Status == DownloadStatus.Paused))
                {
                    Downloads.Resume(e.Key);
                }
            }).Also(b => b.Padding = new Thickness(14, 8, 14, 8)));
            s.Children.Add(bar);
        }

        foreach (var e in entries)
        {
            s.Children.Add(DownloadCard(e));
        }
        // Comes after the loop, so with no entries the empty-state card is the only thing below
        // the settings rows.
        if (entries.Count == 0)
        {
            s.Children.Add(Ui.Card(Ui.VStack(6,
                Ui.Text("Nothing downloaded yet", 13, "extra"),
                Ui.Text("Click the download icon on a movie or episode to save it for offline playback.", 11, "semi", p.TextSecondary)),
                null, 16, p.Border, new Thickness(16, 20, 16, 20)));
        }
        s.Children.Add(Ui.Text("Downloads keep running while EvveTec is open and are saved as normal video files you can also play in any other app.", 10, "semi", p.TextTertiary).Also(t => t.Margin = new Thickness(0, 10, 0, 0)));
    }

    /// <summary>
    /// Opens a folder picker and stores the chosen path as DownloadFolder. Cancelling returns null
    /// and changes nothing. Any exception from the picker or the save is shown in a message.
    /// </summary>
    async Task PickDownloadFolder()
    {
        try
        {
            // FolderPicker is given a "*" file filter and is tied to the main window's handle. A
            // WinUI desktop app must do this before showing a picker.
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary, FileTypeFilter = { "*" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowRef));
            var folder = await picker.PickSingleFolderAsync();
            if (folder == null)
            {
                return;
            }
            Set(x => x.DownloadFolder = folder.Path);
            Nav.ShowToast("Downloads will be saved to " + folder.Path);
            RenderDetail(preserveScroll: true);
        }
        catch (Exception e)
        {
            Modal.Message("Couldn't change folder", e.Message, "OK");
        }
    }

    /// <summary>
    /// Builds one download card with three parts: a header (name and status), a meta line, and a
    /// progress bar while the download is active. Below them are buttons for the current status.
    /// Completed downloads get DELETE, and every other status gets CANCEL.
    /// </summary>
    UIElement DownloadCard(DownloadEntry e)
    {
        var p = Theme.P;
        var key = e.Key;
        var prog = e.Progress;
        var body = new StackPanel { Spacing = 6 };
        var head = new Grid { ColumnSpacing = 9 };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Ui.Text(e.Name, 13, "extra", null, -0.01, 1));
        // For a running download, shows a whole percentage when progress is known, so 0.374
        // becomes "37%". Before that it shows the bytes written, or "STARTING" when nothing has
        // arrived yet. Completed is green, failed uses the accent colour, and the rest are
        // secondary.
        var status = Ui.Text(e.Status switch
        {
            DownloadStatus.Downloading => prog > 0 ? $"{Math.Round(prog * 100)}%" : e.BytesWritten > 0 ? Util.FmtBytes(e.BytesWritten) : "STARTING",
            DownloadStatus.Failed => "FAILED",
            DownloadStatus.Paused => "PAUSED",
            _ => "COMPLETED",
        }, 10, "extra", e.Status == DownloadStatus.Completed ? p.Live : e.Status == DownloadStatus.Failed ? p.Accent : p.TextSecondary, 0.06);
        Grid.SetColumn(status, 1);
        head.Children.Add(status);
        body.Children.Add(head);

        // Builds episode labels such as "S2E5 · EPISODE". A season without an episode gives "S2 ·
        // EPISODE", and a missing season drops the prefix entirely, episode number included. Other
        // kinds read "MOVIE".
        var meta = e.Kind == DownloadKind.Episode
            ? string.Join(" · ", new[] { e.SeasonNumber is { } s ? $"S{e.SeasonNumber}" + (e.EpisodeNumber is { } ep ? $"E{e.EpisodeNumber}" : "") : null, "EPISODE" }.Where(x => x != null))
            : "MOVIE";
        // Adds the error text for failed downloads and the on-disk size for completed files that
        // still exist.
        if (e.Status == DownloadStatus.Failed && !string.IsNullOrEmpty(e.Error)) { meta += " · " + e.Error; }
        if (e.Status == DownloadStatus.Completed && e.FilePath != null && File.Exists(e.FilePath))
        {
            meta += " · " + Util.FmtBytes(new FileInfo(e.FilePath).Length);
        }
        body.Children.Add(Ui.Text(meta, 11, "semi", p.TextTertiary, 0, 1));

        if (e.Status is DownloadStatus.Downloading or DownloadStatus.Paused)
        {
            var bar = new Grid { Height = 4, CornerRadius = new CornerRadius(2), Background = Theme.Brush(p.Border), Margin = new Thickness(0, 6, 0, 0) };
            // The progress value runs from 0 to 1, the same scale as the percentage in the header.
            bar.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = prog, Height = 4, Foreground = Theme.Brush(p.Accent), Background = Theme.Brush("transparent"), Padding = new Thickness(0) });
            body.Children.Add(bar);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        switch (e.Status)
        {
            case DownloadStatus.Downloading:
                actions.Children.Add(DlButton("PAUSE", "pause", () => Downloads.Pause(key)));
                break;
            case DownloadStatus.Paused:
                actions.Children.Add(DlButton("RESUME", "download", () => Downloads.Resume(key)));
                break;
            case DownloadStatus.Failed:
                actions.Children.Add(DlButton("RETRY", "download", () => Downloads.Retry(key)));
                break;
            case DownloadStatus.Completed:
                actions.Children.Add(DlButton("PLAY", "play", () => PlayDownload(e)));
                actions.Children.Add(DlButton("SHOW IN FOLDER", "folder", () =>
                {
                    if (e.FilePath != null && File.Exists(e.FilePath))
                    {
                        // Opens Explorer with /select, which highlights the file in its folder. A
                        // missing file does nothing.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + e.FilePath + "\"") { UseShellExecute = true });
                    }
                }));
                break;
        }
        if (e.Status == DownloadStatus.Completed)
        {
            actions.Children.Add(DlButton("DELETE", null, () => Modal.Confirm("Remove download", "Delete “" + e.Name + "” from this PC? You can download it again later.", "DELETE", () => Downloads.Delete(key), true), danger: true));
        }
        else
        {
            actions.Children.Add(DlButton("CANCEL", null, () => Modal.Confirm("Cancel download", "Stop downloading “" + e.Name + "”?", "STOP", () => Downloads.Cancel(key), true), danger: true));
        }
        body.Children.Add(actions);
        return Rows.CardOf(body);
    }

    /// <summary>
    /// Refuses with a toast when the downloaded file is gone. Otherwise it opens the player with
    /// the entry's metadata. Movie maps to ContentKind.Movie, and every other kind to Episode.
    /// </summary>
    static void PlayDownload(DownloadEntry e)
    {
        if (e.FilePath == null || !File.Exists(e.FilePath))
        {
            Nav.ShowToast("The file is missing from disk");
            return;
        }
        Nav.OpenPlayer(new PlayTarget
        {
            Kind = e.Kind == DownloadKind.Movie ? ContentKind.Movie : ContentKind.Episode,
            Id = e.Id,
            Name = e.Name,
            Url = e.Url,
            Logo = e.Logo,
            ParentId = e.ParentId,
            SeasonNumber = e.SeasonNumber,
            EpisodeNumber = e.EpisodeNumber,
            ContainerExtension = e.ContainerExtension,
        });
    }

    /// <summary>
    /// Watch stats, provider diagnostics, metadata keys, privacy, updates, hidden titles, and data
    /// actions (backup, restore and resets). The diagnostics card starts as "Checking…" and fills
    /// in when LoadDiagnostics finishes.
    /// </summary>
    void AdvancedPane(StackPanel s)
    {
        var p = Theme.P;
        s.Children.Add(Rows.Group("WATCH STATS"));
        var st = AppState.Stats;
        var tiles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Builds four tiles: total time through FmtDuration, streams started, unique titles and
        // favourites count.
        foreach (var (v, l) in new[] { (FmtDuration(st.TotalSeconds), "TOTAL WATCHED"), (st.Sessions.ToString(), "STREAMS STARTED"), (st.Titles.Count.ToString(), "UNIQUE TITLES"), (AppState.Favorites.Count.ToString(), "FAVOURITES") })
        {
            tiles.Children.Add(Ui.Card(Ui.VStack(3, Ui.Text(v, 21, "extra", null, -0.02, 1), Ui.Text(l, 9, "extra", p.TextTertiary, 0.11)), p.Surface1, 16, null, new Thickness(18, 14, 24, 14)));
        }
        s.Children.Add(Ui.HScroll(tiles));
        s.Children.Add(Rows.Group("PROVIDER"));
        var diag = new StackPanel { Spacing = 8 };
        var diagText = Ui.Text("Checking…", 12, "semi", p.TextSecondary);
        diag.Children.Add(diagText);
        s.Children.Add(Rows.CardOf(diag));
        // Not awaited, so the rest of the pane renders at once while the provider request runs.
        _ = LoadDiagnostics(diagText);

        s.Children.Add(Rows.Group("METADATA KEYS"));
        s.Children.Add(Rows.TextInput("TMDb API key", "Optional. Adds cast and artwork. EvveTec Premium supplies its own.", S.TmdbApiKey, "TMDb v3 key", v => Set(x => x.TmdbApiKey = v)));
        s.Children.Add(Rows.TextInput("OMDb API key", "Optional. Adds IMDb and Rotten Tomatoes ratings.", S.OmdbApiKey, "OMDb key", v => Set(x => x.OmdbApiKey = v)));

        s.Children.Add(Rows.Group("PRIVACY"));
        s.Children.Add(Rows.Toggle("Diagnostics and usage data", "Anonymous crash and usage data that helps us fix playback problems.", S.AnalyticsEnabled, v => Set(x => x.AnalyticsEnabled = v)));

        s.Children.Add(Rows.Group("UPDATES"));
        s.Children.Add(Rows.Action("Check for updates", $"You have {Updater.Current.Major}.{Updater.Current.Minor}." +
            $"{Updater.Current.Build}. Updating keeps your settings, accounts and downloads - there's no need to uninstall.",
            "CHECK NOW", () => App.MainWindowRef?.CheckForUpdatesNow()));
        s.Children.Add(Rows.Group("HIDDEN TITLES"));
        if (AppState.Hidden.Count == 0)
        {
            s.Children.Add(Rows.Value("Nothing hidden",
                "Right-click a title and choose Hide to keep it out of every list. Hidden titles show up here so you can put them back.", "—"));
        }
        // Lists the most recently hidden titles first, capped at 60 rows. SHOW AGAIN unhides one
        // and re-renders with the scroll kept.
        foreach (var h in AppState.Hidden.OrderByDescending(x => x.HiddenAt).Take(60).ToList())
        {
            var key = h.Key;
            s.Children.Add(Rows.Action(h.Name, h.Kind.ToString().ToUpperInvariant(),
                "SHOW AGAIN", () => { AppState.UnhideItem(key); RenderDetail(preserveScroll: true); }));
        }

        s.Children.Add(Rows.Group("DATA"));
        s.Children.Add(Rows.Action("Back up settings", "Saves your settings, accounts, favourites and progress to a file.", "BACK UP", () => _ = Backup()));
        s.Children.Add(Rows.Action("Restore from backup", "Replaces this device's data with a backup file. EvveTec restarts to apply it.", "RESTORE", () => _ = Restore()));
        s.Children.Add(Rows.Action("Clear watch history", null, "CLEAR", () => Modal.Confirm("Clear watch history", "This removes Recently Watched and Continue Watching.", "CLEAR", () =>
        {
            AppState.ClearHistory();
            // Iterates a copy of the keys, so the loop does not enumerate Resume.Keys while
            // entries are being cleared.
            foreach (var key in AppState.Resume.Keys.ToList())
            {
                AppState.ClearResume(key);
            }
        }, true), danger: true));
        s.Children.Add(Rows.Action("Reset watch stats", null, "RESET", () => { AppState.ResetStats(); RenderDetail(preserveScroll: true); }, true));
        // The confirmation dialog sits in front of the full reset. After it, the pane is redrawn
        // from the reset settings.
        s.Children.Add(Rows.Action("Reset everything", "Restores default settings and clears favourites, history and progress. Accounts are kept.", "RESET", () =>
            Modal.Confirm("Reset everything", "This cannot be undone.", "RESET", () => { AppState.ResetAll(); RenderDetail(); }, true), danger: true));
    }

    /// <summary>Fills the provider card with latency, status, connections and expiry from the
    /// provider's account information.</summary>
    async Task LoadDiagnostics(TextBlock target)
    {
        // Diagnostics need Xtream credentials. Without them the card says so and no request is
        // made.
        if (AppState.Creds is not { } creds)
        {
            target.Text = "No Xtream provider connected.";
            return;
        }
        try
        {
            // The stopwatch wraps the whole awaited fetch, so the latency includes the response
            // and its handling, not just the network round trip.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var userInfo = await Xtream.FetchUserInfo(creds, 10000);
            sw.Stop();
            // Any result that is not a JsonElement, including null, is reported as missing account
            // information.
            if (userInfo is not JsonElement info)
            {
                target.Text = "The provider didn't return account information.";
                return;
            }

            // Reads exp_date as Unix seconds and shows it as a local date. A missing or
            // non-numeric value reads "No expiry".
            var expiry = long.TryParse(Util.Str(info, "exp_date"), out var exp)
                ? DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime.ToString("d MMM yyyy")
                : "No expiry";
            // Missing status and max_cons show "—", and missing active_cons shows "0".
            target.Text = $"Provider: {creds.Host}\n" +
                          $"Latency: {sw.ElapsedMilliseconds} ms\n" +
                          $"Status: {Util.Str(info, "status") ?? "—"}\n" +
                          $"Connections: {Util.Str(info, "active_cons") ?? "0"} / {Util.Str(info, "max_cons") ?? "—"}\n" +
                          $"Subscription expires: {expiry}";
        }
        catch (Exception ex)
        {
            // Any failure, such as a timeout or a bad response, is turned into readable text by
            // Providers.Describe rather than thrown.
            target.Text = Providers.Describe(ex);
        }
    }

    /// <summary>
    /// Formats seconds as hours and minutes, with whole hours truncated. For example, 5400 gives
    /// "1h 30m", 600 gives "10m", and anything under a minute gives "0m".
    /// </summary>
    static string FmtDuration(double secs)
    {
        var t = TimeSpan.FromSeconds(secs);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m" : $"{t.Minutes}m";
    }

    /// <summary>
    /// Shows the version (Major.Minor.Build, as in the sidebar), a problem-report entry, and links
    /// that open help and legal pages in the default browser.
    /// </summary>
    void SupportPane(StackPanel s)
    {
        var ver = typeof(SettingsPage).Assembly.GetName().Version;
        s.Children.Add(Rows.Group("ABOUT"));
        s.Children.Add(Rows.Value("EvveTec for Windows", "A video player only. It provides no channels, movies or series; everything comes from a service you connect yourself.", $"{ver?.Major}.{ver?.Minor}.{ver?.Build}"));
        s.Children.Add(Rows.Group("HELP"));
        s.Children.Add(Rows.Action("Report a problem", "Tell us what went wrong. Nothing is sent until you press Send, and the next screen shows exactly what is included.", "REPORT", ReportProblem));
        s.Children.Add(Rows.Action("Help & support", "Opens zalvonorplayer.com/support.dc.html.", "OPEN", () => _ = Launcher.LaunchUriAsync(new Uri("https://www.zalvonorplayer.com/support.dc.html"))));
        s.Children.Add(Rows.Group("LEGAL"));
        s.Children.Add(Rows.Action("Terms of Service", null, "OPEN", () => _ = Launcher.LaunchUriAsync(new Uri("https://www.zalvonorplayer.com/terms.dc.html"))));
        s.Children.Add(Rows.Action("Privacy Policy", "EvveTec for Windows sends no usage analytics or diagnostic logs.", "OPEN", () => _ = Launcher.LaunchUriAsync(new Uri("https://www.zalvonorplayer.com/privacy.dc.html"))));
    }

    /// <summary>
    /// Shows the report form. Sending requires at least five characters after trimming. The busy
    /// flag ignores further clicks while the upload is awaited, and the button is dimmed meanwhile.
    /// A null reference means the send failed, and the form stays open with an error. Otherwise the
    /// modal is replaced by a thank-you message that shows the reference.
    /// </summary>
    void ReportProblem()
    {
        var note = Field.Text("What went wrong?", "Describe the problem (for example the title and what you saw)", "", true);
        note.MinHeight = 110;
        var status = Ui.Text("", 12, "semi", Theme.P.Accent, 0, 0, TextAlignment.Left);
        status.Visibility = Visibility.Collapsed;
        var send = Ui.PrimaryButton("SEND");
        send.HorizontalAlignment = HorizontalAlignment.Stretch;
        var busy = false;
        send.Click += async () =>
        {
            if (busy)
            {
                return;
            }
            if (note.Text.Trim().Length < 5)
            {
                status.Text = "Please write a few words about the problem.";
                status.Visibility = Visibility.Visible;
                return;
            }
            busy = true;
            send.Opacity = 0.5;
            var reference = await Support.SendProblemReport(note.Text);
            // Clears the busy state before checking the result, so a failed send can be retried
            // from the same form.
            busy = false;
            send.Opacity = 1;
            if (reference == null)
            {
                status.Text = "Couldn't send the report. Check your connection and try again.";
                status.Visibility = Visibility.Visible;
                return;
            }
            Modal.Close();
            Modal.Message("Thank you", "Your report was sent. If you contact support, quote this reference: " + reference, "OK");
        };
        Modal.Show(Ui.VStack(12,
            Ui.Title("Report a problem", 22),
            Ui.Body("Pressing Send uploads the note you write, a random ID for this install, the app version and the last 40 lines of the app's activity log (with any username or password removed from stream addresses)." +
                " The log can include the titles you were playing." +
                " Please do not put passwords or other private details in your note. Reports are kept for 12 months and used only to fix the problem."),
            note,
            status,
            send,
            Ui.OutlineButton("CANCEL", onClick: Modal.Close)), 520);
    }

    /// <summary>
    /// Asks for a save location, then reads every eligible file in Store.Root. Each is parsed as
    /// JSON and cloned so the document can be disposed. The result is written as one indented
    /// object keyed by file name. Fixed names that are missing on disk are skipped. A file that
    /// fails to parse aborts the whole backup with a message.
    /// </summary>
    async Task Backup()
    {
        try
        {
            var picker = new FileSavePicker { SuggestedFileName = $"EvveTec-backup-{DateTime.Now:yyyyMMdd}" };
            picker.FileTypeChoices.Add("EvveTec backup", new List<string> { ".json" });
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowRef));
            var file = await picker.PickSaveFileAsync();
            if (file == null)
            {
                return;
            }
            var files = new Dictionary<string, JsonElement>();
            // Feeds the real file names in Store.Root through WithProfileFiles, so per-profile
            // files present on disk are included alongside the fixed list.
            foreach (var name in WithProfileFiles(Directory.GetFiles(Store.Root).Select(f => Path.GetFileName(f))))
            {
                var path = Path.Combine(Store.Root, name);
                if (File.Exists(path))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    files[name] = doc.RootElement.Clone();
                }
            }
            await File.WriteAllTextAsync(file.Path, JsonSerializer.Serialize(files, new JsonSerializerOptions { WriteIndented = true }));
            Nav.ShowToast("Backup saved");
        }
        catch (Exception e)
        {
            Modal.Message("Backup failed", e.Message, "OK");
        }
    }

    /// <summary>
    /// Reads a backup object and writes each accepted property back to Store.Root as its raw JSON
    /// text. Names outside WithProfileFiles are ignored. It then reports the count and exits the
    /// process after 1.2 seconds, so the restored files are read on the next launch. Files written
    /// before a failure stay on disk, and the error is shown in a message.
    /// </summary>
    async Task Restore()
    {
        try
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".json" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowRef));
            var file = await picker.PickSingleFileAsync();
            if (file == null)
            {
                return;
            }
            var json = await File.ReadAllTextAsync(file.Path);
            using var doc = JsonDocument.Parse(json);
            var restored = 0;
            // Offers the fixed names plus any matching per-profile names from the backup. Fixed
            // names absent from the backup are skipped by TryGetProperty, and a root that is not
            // an object throws into the catch.
            foreach (var name in WithProfileFiles(doc.RootElement.EnumerateObject().Select(p => p.Name)))
            {
                if (!doc.RootElement.TryGetProperty(name, out var val))
                {
                    continue;
                }
                File.WriteAllText(Path.Combine(Store.Root, name), val.GetRawText());
                restored++;
            }
            // The message names the number of files written, and the process then closes.
            Modal.Message("Restore complete", $"Restored {restored} items. EvveTec will now close — open it again to finish.", "CLOSE EVVETEC");
            await Task.Delay(1200);
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            Modal.Message("Restore failed", e.Message, "OK");
        }
    }
}
