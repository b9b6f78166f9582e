/*
 * Hosts the whole app UI in one window: a shell of top navigation over a tab page, a grid of
 * satellite layers above it, then a modal host and a toast host on top, all children of Root.
 * Static sources such as Nav, Modal, Tier, AppState, License and Account raise requests, and each
 * handler queues its work on the UI dispatcher before it opens or closes pages, layers, dialogs or
 * toasts. Startup validates the licence, syncs and updates the trial-ended gate, then shows a
 * legal notice and an update check in turn. When an environment variable names a folder, the
 * window instead runs a list of scripted steps, saves a PNG of each and exits. Rebuild drops the
 * cached pages and every open layer, and only a change in appearance settings triggers it after
 * launch.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;
using EvveTec.Ui;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.System;

namespace EvveTec;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// These four grids are made once and reparented by Rebuild, so they stay readonly while shell
    /// is replaced on each rebuild; pageHost holds the tab page, layers stacks sheets over it, and
    /// modalHost and toastHost sit above both.
    /// </summary>
    readonly Grid pageHost, layers, toastHost, modalHost;
    /// <summary>
    /// Caches one page per tab, so switching back to a tab reuses the same instance and keeps its
    /// state until Rebuild clears the cache.
    /// </summary>
    readonly Dictionary<Tab, UIElement> pages = new();
    Tab tab = Tab.Home;
    Grid shell = new();
    /// <summary>
    /// Each field is the slot for at most one layer of its kind; AddLayer fills or replaces it and
    /// RemoveLayer sets it back to null, so null means that layer is closed.
    /// </summary>
    UIElement? detailLayer, playerLayer, profilesLayer, onboardingLayer, personLayer, trialGateLayer;
    /// <summary>
    /// Records the target of the open detail layer; set by OpenDetail and reset to null by
    /// CloseDetail.
    /// </summary>
    DetailTarget? currentDetail;
    /// <summary>
    /// Once the user dismisses the trial-ended page, this stays true for the rest of the session,
    /// so later UpdateTrialGate calls do not raise the gate again.
    /// </summary>
    bool trialGateSkipped;
    /// <summary>
    /// Lets a new toast cancel the hide timer of the one before it, so the newer message is not
    /// cleared early.
    /// </summary>
    CancellationTokenSource? toastCts;

    public MainWindow()
    {
        // The hosts are built before InitializeComponent and the handlers below, because Rebuild
        // and the queued handlers use them.
        pageHost = new Grid();
        layers = new Grid();
        toastHost = new Grid { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 40) };
        modalHost = new Grid { Visibility = Visibility.Collapsed };

        InitializeComponent();
        Title = "EvveTec";
        // Sets the first window size to 1440 by 900 pixels before the first layout.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1440, 900));
        // A missing or unreadable icon file is ignored and the window keeps its default icon.
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "icon.ico")); } catch { }
        SystemBackdrop = new MicaBackdrop();

        // Publishes the root size to Nav so other views can read it; ShowModal uses
        // Nav.WindowHeight to cap the dialog height.
        Root.SizeChanged += (_, e) => { Nav.WindowWidth = e.NewSize.Width; Nav.WindowHeight = e.NewSize.Height; Nav.RaiseResized(); };
        // Every handler from here on is queued with TryEnqueue because the events can fire on any
        // thread, while the XAML elements they change may only be touched on the UI thread.
        Nav.TabRequested += t => DispatcherQueue.TryEnqueue(() => GoTab(t));
        Nav.DetailRequested += d => DispatcherQueue.TryEnqueue(() => OpenDetail(d));
        Nav.DetailClosed += () => DispatcherQueue.TryEnqueue(CloseDetail);
        Nav.PlayRequested += p => DispatcherQueue.TryEnqueue(() => OpenPlayer(p));
        Nav.PlayClosed += () => DispatcherQueue.TryEnqueue(ClosePlayer);
        // A new person request replaces the person page already open instead of stacking a second
        // one.
        Nav.PersonRequested += p => DispatcherQueue.TryEnqueue(() => AddLayer(ref personLayer, Layer(new PersonPage(p))));
        Nav.PersonClosed += () => DispatcherQueue.TryEnqueue(() => RemoveLayer(ref personLayer));
        Nav.ProfilesRequested += () => DispatcherQueue.TryEnqueue(OpenProfiles);
        Nav.AddProviderRequested += () => DispatcherQueue.TryEnqueue(() => OpenOnboarding());
        Nav.UpgradeRequested += () => DispatcherQueue.TryEnqueue(ShowUpgrade);
        Nav.Toast += m => DispatcherQueue.TryEnqueue(() => Toast(m));
        Tier.UpgradeRequested += () => DispatcherQueue.TryEnqueue(ShowUpgrade);
        Modal.ShowRequested += (c, w) => DispatcherQueue.TryEnqueue(() => ShowModal(c, w));
        Modal.CloseRequested += () => DispatcherQueue.TryEnqueue(CloseModal);

        // Only a change in appearance rebuilds the window; other settings changes leave the open layers alone.
        var lastAppearance = AppearanceKey();
        // Comparing the appearance key means, for example, that a theme switch from dark to light
        // rebuilds the window, while a change to any setting outside the key leaves the key equal
        // and returns at once.
        AppState.SettingsChanged += () => DispatcherQueue.TryEnqueue(() =>
        {
            var key = AppearanceKey();
            if (key == lastAppearance) return;
            lastAppearance = key;
            Rebuild();
        });
        // The catalogue cache is dropped before the chrome refresh, so a removed playlist also
        // reopens first-run onboarding when none remain.
        AppState.PlaylistChanged += () => DispatcherQueue.TryEnqueue(() => { Catalog.Invalidate(); RefreshChrome(); });
        License.Changed += () => DispatcherQueue.TryEnqueue(RefreshChrome);
        Tier.Changed += () => DispatcherQueue.TryEnqueue(RefreshChrome);
        // Only the chrome refresh is queued; the licence claim runs on the thread that raised the
        // event, and the post-link sync runs on the thread pool only while an account is linked.
        Account.Changed += () =>
        {
            DispatcherQueue.TryEnqueue(RefreshChrome);
            LicenseSync.ClaimIfNeeded();
            if (Account.IsLinked) _ = System.Threading.Tasks.Task.Run(Sync.AfterLink);
        };
        Account.SignedOutByServer += () => DispatcherQueue.TryEnqueue(() => Toast("You were signed out. Sign in again to keep syncing."));
        // Each time the window gains focus, the licence recheck, the sign-in touch and a
        // non-forced sync pull start without being awaited; losing focus does nothing.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) return;
            _ = LicenseSync.RecheckIfEnded();
            _ = LicenseSync.TouchSignIn();
            _ = System.Threading.Tasks.Task.Run(() => Sync.Pull(false));
        };
        // On close, pending resume positions get up to 3000 ms to flush; Wait blocks the closing
        // thread for that long at most.
        Closed += (_, _) => Sync.FlushResume().Wait(3000);
        // The dispatcher timer ticks every 30 seconds on the UI thread, so a licence paid for
        // elsewhere unlocks without a restart or a refocus.
        var ticker = DispatcherQueue.CreateTimer();
        ticker.Interval = TimeSpan.FromSeconds(30);
        ticker.Tick += (_, _) => LicenseSync.RecheckIfEnded();
        ticker.Start();

        // Keyboard shortcuts + back button.
        Root.KeyboardAccelerators.Add(Accel(VirtualKey.K, VirtualKeyModifiers.Control, () => GoTab(Tab.Search)));
        Root.KeyboardAccelerators.Add(Accel(VirtualKey.F5, VirtualKeyModifiers.None, RefreshCurrent));
        Root.KeyboardAccelerators.Add(Accel(VirtualKey.Left, VirtualKeyModifiers.Menu, BackOut));
        // Escape closes an open dialog first; with no dialog it backs out, except while the player
        // layer is open, where it does nothing here.
        Root.KeyboardAccelerators.Add(Accel(VirtualKey.Escape, VirtualKeyModifiers.None, () =>
        { if (modalHost.Visibility == Visibility.Visible) CloseModal(); else if (playerLayer is null) BackOut(); }));

        // Builds the first UI before licence state has loaded; LicenseStartup queues a second gate
        // check once validation ends.
        Rebuild();
        _ = Startup();
        // A non-empty EVVETEC_SNAPSHOT value starts the scripted capture run alongside Startup,
        // which returns early in that mode.
        var snap = Environment.GetEnvironmentVariable("EVVETEC_SNAPSHOT");
        if (!string.IsNullOrEmpty(snap)) _ = Snapshots(snap);
    }

    /// <summary>
    /// For each comma-separated step in EVVETEC_SNAPSHOT_TABS (default Home) it performs one
    /// action, waits, then saves Root as the step name with ':' turned into '_', so "detail:series"
    /// becomes "detail_series.png"; after the last step the process exits.
    /// </summary>
    async Task Snapshots(string dir)
    {
        Directory.CreateDirectory(dir);
        await Task.Delay(2500); // let startup + validation finish first
        var tabNames = (Environment.GetEnvironmentVariable("EVVETEC_SNAPSHOT_TABS") ?? "Home").Split(',');
        foreach (var name in tabNames)
        {
            // Tab names are tried first and parse case-insensitively, so "guide" closes any detail
            // and opens the Guide tab; a name that matches no rule does nothing but is still
            // captured.
            if (Enum.TryParse<Tab>(name, true, out var t)) { CloseDetail(); GoTab(t); }
            else if (name.StartsWith("detail:", StringComparison.OrdinalIgnoreCase))
            {
                // Steps that fetch content assert that playlist credentials exist.
                var creds = AppState.Creds!;
                // "detail:series" opens the first of up to five series; any other detail suffix
                // opens the first of up to five movies.
                if (name.EndsWith("series", StringComparison.OrdinalIgnoreCase))
                {
                    var s = (await Xtream.FetchSeries(creds, limit: 5)).First();
                    OpenDetail(new DetailTarget { Kind = ContentKind.Series, Id = s.Id, Name = s.Name, Logo = s.Logo });
                }
                else
                {
                    var m = (await Xtream.FetchVodStreams(creds, limit: 5)).First();
                    OpenDetail(new DetailTarget { Kind = ContentKind.Movie, Id = m.Id, Name = m.Name, Logo = m.Logo, ContainerExtension = m.ContainerExtension });
                }
            }
            else if (name.Equals("activate:test", StringComparison.OrdinalIgnoreCase))
            {
                // The key comes from EVVETEC_TEST_KEY, or an empty string when unset, and the
                // outcome only reaches the log.
                var r = await License.Activate(Environment.GetEnvironmentVariable("EVVETEC_TEST_KEY") ?? "");
                Store.Log($"activate test: ok={r.Ok} error={r.Error}");
            }
            else if (name.StartsWith("nav:account", StringComparison.OrdinalIgnoreCase))
                Modal.Show(new AccountPanel(name.EndsWith("signup", StringComparison.OrdinalIgnoreCase)), 440);
            else if (name.Equals("test:licflow", StringComparison.OrdinalIgnoreCase))
                await LicenseFlowTest();
            else if (name.Equals("test:sync", StringComparison.OrdinalIgnoreCase))
                await SyncFlowTest();
            else if (name.Equals("nav:profiles", StringComparison.OrdinalIgnoreCase))
                OpenProfiles();
            else if (name.Equals("nav:addprovider", StringComparison.OrdinalIgnoreCase))
                OpenOnboarding();
            else if (name.Equals("nav:upgrade", StringComparison.OrdinalIgnoreCase))
                ShowUpgrade();
            else if (name.Equals("play:url", StringComparison.OrdinalIgnoreCase))
            {
                // Plays the file or URL named by the environment.
                var file = Environment.GetEnvironmentVariable("EVVETEC_TEST_URL") ?? "";
                // Any EVVETEC_TEST_KIND other than exactly "movie", including an unset value,
                // plays the target as live.
                var live = (Environment.GetEnvironmentVariable("EVVETEC_TEST_KIND") ?? "live") != "movie";
                // The id gets the first eight hex digits of a new Guid after "testurl-", so each
                // run plays under an id of its own.
                Nav.OpenPlayer(new PlayTarget { Kind = live ? ContentKind.Live : ContentKind.Movie, Id = "testurl-" + Guid.NewGuid().ToString("N")[..8], Name = "Test file", Url = file });
            }
            else if (name.StartsWith("play:", StringComparison.OrdinalIgnoreCase))
            {
                var creds = AppState.Creds!;
                var movies = await Xtream.FetchVodStreams(creds, limit: 20);
                // Plays the movie whose Id matches EVVETEC_TEST_MOVIE; when that is unset or not
                // among the first 20 fetched, the first movie plays.
                var m = movies.FirstOrDefault(x => x.Id == Environment.GetEnvironmentVariable("EVVETEC_TEST_MOVIE")) ?? movies.First();
                // MovieUrl returns the playback URL, the container extension and a separate
                // download URL.
                var (url, ext, dl) = Xtream.MovieUrl(creds, m);
                Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Movie, Id = m.Id, Name = m.Name, Url = url, Logo = m.Logo, ContainerExtension = ext, DownloadUrl = dl });
            }
            else if (name.StartsWith("download:", StringComparison.OrdinalIgnoreCase))
            {
                var creds = AppState.Creds!;
                var movies = await Xtream.FetchVodStreams(creds, limit: 20);
                var pick = Environment.GetEnvironmentVariable("EVVETEC_TEST_MOVIE");
                var m = movies.FirstOrDefault(x => x.Id == pick) ?? movies.First();
                var (url, ext, dl) = Xtream.MovieUrl(creds, m);
                // The entry downloads from Util.Nz(dl) when that is non-null and falls back to the
                // playback URL otherwise; the step awaits Downloads.Start before the wait below.
                await Downloads.Start(new DownloadEntry { Kind = DownloadKind.Movie, Id = m.Id, Name = m.Name, Logo = m.Logo, ContainerExtension = ext, Url = Util.Nz(dl) ?? url });
            }
            // Waits EVVETEC_SNAPSHOT_WAIT milliseconds, or 3500 when that variable is missing or
            // not an integer.
            await Task.Delay(int.TryParse(Environment.GetEnvironmentVariable("EVVETEC_SNAPSHOT_WAIT"), out var w) ? w : 3500);
            GC.Collect(); GC.WaitForPendingFinalizers();
            await Save(System.IO.Path.Combine(dir, name.Replace(':', '_') + ".png"));
        }
        // Exits with code 0 whatever happened, so step results reach only the log and the saved
        // images.
        Environment.Exit(0);
    }

    // End-to-end test of the licence + account flow against the local mock server - trial gate, 2FA, payment.
    // Runs only under EVVETEC_SNAPSHOT, same as the other flow tests.
    async Task LicenseFlowTest()
    {
        var http = new System.Net.Http.HttpClient();
        // The base URL comes from EVVETEC_TEST_SERVER with a local default, and a trailing slash
        // is trimmed so paths like "/_test/expire" join without a double slash.
        var mock = (Environment.GetEnvironmentVariable("EVVETEC_TEST_SERVER") ?? "http://127.0.0.1:8123").TrimEnd('/');
        var bad = 0;
        // R logs a PASS or FAIL line per check and counts failures without stopping, so one failed
        // check does not hide the ones after it.
        void R(string what, bool ok) { if (!ok) bad++; Store.Log("licflow " + (ok ? "PASS" : "FAIL") + ": " + what); }
        // E calls a server control path; a failed request throws, which ends the run and leaves
        // the finally block to dispose the client.
        async Task E(string p) => await http.GetStringAsync(mock + p);

        try
        {
            var t = await License.StartTrial();
            // Passes only when the call succeeds and the licence is a trial, active and allowed
            // all at once.
            R("free trial starts and activates", t.Ok && License.Current?.Type == "trial" && License.Current.Status == "active" && License.Allowed(License.Current));
            // A second trial on the same PC is refused.
            var t2 = await License.StartTrial();
            R("a second trial on the same PC is refused with a message", !t2.Ok && !string.IsNullOrEmpty(t2.Error));

            // The server-side switch expires the trial, and Validate reloads the licence so
            // IsTrialEnded sees the new state.
            await E("/_test/expire");
            await License.Validate();
            R("expired trial -> trial-ended gate condition", License.IsTrialEnded(License.Current));

            // Login: 2FA asked, wrong code refused, then success + token stored.
            var bad2 = await Account.Login("tester+2fa@example.com", "pw-correct-1", null);
            // The first login without a code must fail and ask for one; the next must fail without
            // asking again, and the third with the right code must link the account under that
            // email.
            R("login asks for the 2FA code", !bad2.Ok && bad2.TotpRequired);
            var wrong = await Account.Login("tester+2fa@example.com", "pw-correct-1", "000000");
            R("a wrong 2FA code is refused", !wrong.Ok && !wrong.TotpRequired);
            var ok = await Account.Login("tester+2fa@example.com", "pw-correct-1", "123456");
            R("login with 2FA succeeds and stores the token", ok.Ok && Account.IsLinked && Account.Email == "tester+2fa@example.com");
            // The last argument false leaves the age confirmation unticked, and the check expects
            // the signup to be refused.
            var under = await Account.Signup("kid@example.com", "longenough1", null, false);
            R("signup without the 16+ box is refused", !under.Ok);

            // Claim + payment.
            var data = License.Current;
            await LicenseSync.ClaimIfNeeded();
            R("trial key is locked to the account (claim)", License.Current?.Key == data?.Key && License.IsTrialEnded(License.Current));
            await LicenseSync.RecheckIfEnded();
            R("no payment yet -> still ended after a recheck", License.IsTrialEnded(License.Current));

            // Simulates payment on the server, then one recheck must leave the licence allowed and
            // no longer ended.
            await E("/_test/pay");
            await LicenseSync.RecheckIfEnded();
            R("after paying on the website the app unlocks by itself", License.Allowed(License.Current) && !License.IsTrialEnded(License.Current));

            // Referrals
            var r = await Account.FetchReferral();
            R("referral card loads", r != null && r.Code?.Length > 0);

            // Signing out at the end leaves the app unlinked for any step that follows.
            Account.SignOut();
            R("sign out clears the link", !Account.IsLinked);
            Store.Log($"licflow DONE failures={bad}");
        }
        finally { http.Dispose(); }
    }

    /// <summary>
    /// Runs the profile sync flow against the test server: it checks that local data pre-dating
    /// profiles was adopted, signs in and checks the upload, seeds remote content and a second
    /// profile, pulls, then checks removal, progress flush, profile isolation and deletion; fixed
    /// delays give background pushes time to reach the server before each state read.
    /// </summary>
    async Task SyncFlowTest()
    {
        var http = new System.Net.Http.HttpClient();
        var mock = (Environment.GetEnvironmentVariable("EVVETEC_TEST_SERVER") ?? "http://127.0.0.1:8123").TrimEnd('/');
        var bad = 0;
        void R(string what, bool ok) { if (!ok) bad++; Store.Log("sync " + (ok ? "PASS" : "FAIL") + ": " + what); }
        // Clone copies the root element so it stays valid independently of the parsed document.
        async Task<System.Text.Json.JsonElement> State() =>
            System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(mock + "/_test/state")).RootElement.Clone();
        // Seed posts an anonymous object as JSON; the response status is not checked.
        async Task Seed(object o) => await http.PostAsync(mock + "/_test/seed",
            new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(o), System.Text.Encoding.UTF8, "application/json"));

        try
        {
            // Migration: the default profile adopted the pre-profiles global data.
            var me = AppState.Profiles.FirstOrDefault();
            R("migration: the first profile adopted the old global favourites and resume",
                AppState.Favorites.Any(f => f.Key == "movie:100") && AppState.Resume.ContainsKey("movie:100"));

            // 1. Sign in -> this device's content lands on the account.
            var login = await Account.Login("sync@example.com", "pw-correct-1", null);
            R("sign in", login.Ok);
            // Sign-in uploads in the background, so the check waits 2.5 seconds before reading
            // server state.
            await Task.Delay(2500);
            var s1 = await State();
            var rid = me?.RemoteId;
            // The upload gives the local profile a RemoteId, and the server's profiles array must
            // hold an entry with that id.
            R("sign-in uploaded the local profile (RemoteId set)", rid != null && HasId(s1.GetProperty("profiles"), "id", rid));
            R("sign-in uploaded the local favourite", rid != null && s1.GetProperty("favs").TryGetProperty(rid, out var sf)
                && HasId(sf, "contentId", "100"));
            // The server stores progress in whole seconds, so the local five-second resume point
            // must appear as positionSeconds "5".
            R("sign-in uploaded the local watch progress (5 s)", rid != null
                && s1.GetProperty("progress").TryGetProperty(rid, out var sp)
                && sp.EnumerateArray().Any(e => Util.Str(e, "contentId") == "100" && Util.Str(e, "positionSeconds") == "5"));

            // 2. Content from another device comes down, episodes with their parent series.
            await Seed(new
            {
                profile = "Me",
                favs = new[] { new { type = "series", id = "7", name = "Other Show" } },
                resume = new[] { new { contentType = "episode", contentId = "55", name = "Ep 55", parentId = "7", position = 120, duration = 1400, completed = false, updatedAt = DateTime.UtcNow.AddMinutes(5).ToString("o") } }
            });
            // Seeds a kids profile that this device never created, which AfterLink must adopt with
            // a RemoteId.
            await Seed(new { name = "Kids", isKids = true });
            await Sync.AfterLink();
            R("the other device's favourite arrived", AppState.Favorites.Any(f => f.Key == "series:7" && f.Name == "Other Show"));
            R("the other device's progress arrived, parent kept", AppState.Resume.TryGetValue("episode:55", out var rp)
                && rp.PositionMs == 120000 && rp.ParentId == "7" && rp.Url.Contains("/series/"));
            // A profile on the account that this device never made is ADOPTED rather than treated as stale.
            var kids = AppState.Profiles.FirstOrDefault(p => p.Name == "Kids");
            R("a profile that exists only on the account was adopted", kids is { RemoteId: not null, IsKids: true });

            // 3. Local removal -> server, then progress is flushed on demand, then a separate Kids profile.
            AppState.ToggleFavorite(new FavoriteEntry { Key = "movie:100", Kind = ContentKind.Movie, Id = "100", Name = "Local Movie" });
            await Task.Delay(1500);
            R("removing a favourite removes it on the account", rid != null
                && !HasId((await State()).GetProperty("favs").GetProperty(rid), "contentId", "100"));

            // A 9000 ms resume point must reach the server as 9 seconds once FlushResume
            // completes.
            AppState.SaveResume(new ResumePoint { Key = "movie:100", Kind = ContentKind.Movie, Id = "100", Name = "Local Movie", Url = "", PositionMs = 9_000 });
            await Sync.FlushResume();
            R("progress is pushed (9 s)", rid != null && (await State()).GetProperty("progress").GetProperty(rid)
                .EnumerateArray().Any(e => Util.Str(e, "contentId") == "100" && Util.Str(e, "positionSeconds") == "9"));

            // After the switch, the kids profile must start with no favourites and without the
            // other profile's resume point.
            AppState.SwitchProfile(kids!.Id);
            await Task.Delay(1500);
            R("each profile has its own favourites (Kids starts empty, no contamination)",
                AppState.Favorites.Count == 0 && !AppState.Resume.ContainsKey("movie:100"));
            AppState.ToggleFavorite(new FavoriteEntry { Key = "movie:200", Kind = ContentKind.Movie, Id = "200", Name = "Kids Movie" });
            await Task.Delay(1500);
            var s4 = await State();
            // The new favourite must appear under the kids profile's RemoteId and not under the
            // first profile's.
            R("a Kids favourite lands on the Kids account profile only",
                s4.GetProperty("favs").TryGetProperty(kids.RemoteId!, out var kf) && HasId(kf, "contentId", "200")
                && !HasId(s4.GetProperty("favs").GetProperty(rid!), "contentId", "200"));

            // Switching back must bring back the seeded series favourite and none of the kids
            // favourites.
            AppState.SwitchProfile(me!.Id);
            await Task.Delay(1500);
            R("switching back restores Me's favourites", AppState.Favorites.Any(f => f.Key == "series:7")
                && AppState.Favorites.All(f => f.Key != "movie:200"));

            // The RemoteId is kept before removal so the check can look it up on the server
            // afterwards.
            var kidsRid = kids.RemoteId;
            AppState.RemoveProfile(kids);
            await Task.Delay(1500);
            var s5 = await State();
            R("deleting a profile deletes it on the account", !HasId(s5.GetProperty("profiles"), "id", kidsRid!));

            Account.SignOut();
            Store.Log($"sync DONE failures={bad}");
        }
        finally { http.Dispose(); }

        // Whether a JSON array holds an object whose idProp equals id.
        static bool HasId(System.Text.Json.JsonElement arr, string idProp, string id)
            => arr.ValueKind == System.Text.Json.JsonValueKind.Array && arr.EnumerateArray().Any(e => Util.Str(e, idProp) == id);
    }

    /// <summary>
    /// Renders Root to a bitmap, encodes it as a BGRA8 premultiplied PNG at 96 DPI in memory, reads
    /// the whole stream back into a byte array and writes it to path, replacing any existing file.
    /// </summary>
    async Task Save(string path)
    {
        var rtb = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await rtb.RenderAsync(Root);
        var pixels = await rtb.GetPixelsAsync();
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
        // Rewinds after encoding; without it the read would start at the end of the stream and
        // return no bytes.
        stream.Seek(0);
        var bytes = new byte[stream.Size];
        await stream.ReadAsync(bytes.AsBuffer(), (uint)stream.Size, Windows.Storage.Streams.InputStreamOptions.None);
        await File.WriteAllBytesAsync(path, bytes);
    }

    /// <summary>
    /// Marks each shortcut handled before running it, so the key press does not also reach the
    /// focused control.
    /// </summary>
    static KeyboardAccelerator Accel(VirtualKey key, VirtualKeyModifiers mod, Action run)
    {
        var a = new KeyboardAccelerator { Key = key, Modifiers = mod };
        a.Invoked += (_, e) => { e.Handled = true; run(); };
        return a;
    }

    // The settings that actually change how the chrome draws - a DNS refresh or speed sample must not count.
    static string AppearanceKey() { var s = AppState.Settings; return $"{s.Theme}|{s.Accent}|{s.FontScale}|{s.BoldText}|{s.ExtraLineSpacing}|{s.ReduceTransparency}"; }

    /// <summary>
    /// Runs launch work in order: tier and licence first, then a launch link, the legal notice, and
    /// last the update check, so the update dialog never opens while the legal notice is still
    /// waiting.
    /// </summary>
    async Task Startup()
    {
        Tier.Refresh();
        LicenseStartup();
        // Scripted capture runs stop here and skip launch links, dialogs and update checks.
        if (Environment.GetEnvironmentVariable("EVVETEC_SNAPSHOT") is not null) return;
        HandleLaunchLink();
        // Let the window render before any dialog is shown.
        await Task.Delay(2500);
        // Self-cleaning for any versions downloaded before cleanup existed
        try { Directory.Delete(Path.Combine(Path.GetTempPath(), "EvveTec-update"), true); } catch { }
        // Awaited so the update dialog below waits until the legal notice is acknowledged or times
        // out.
        await ShowLegalNoticeIfDue();
        var update = await Updater.Check();
        Store.Log($"update check: current={Updater.Current} found={(update is null ? "none" : update.Latest)} inApp={update is not null && Updater.CanInstallInApp(update)}");
        // Stops when there is no update, or when an optional update matches the version the user
        // dismissed with LATER; a required update is shown even if dismissed.
        if (update is null || (!update.Required && AppState.Settings.UpdateDismissedVersion == update.Latest)) return;
        // An unattended update run (EVVETEC_AUTOUPDATE=1) installs without showing the dialog.
        if (Environment.GetEnvironmentVariable("EVVETEC_AUTOUPDATE") == "1" && Updater.CanInstallInApp(update))
            await Updater.DownloadAndInstall(update, null, default);
        else
            DispatcherQueue.TryEnqueue(() => ShowUpdate(update));
    }

    /// <summary>
    /// Validates only when a licence key is stored; any exception is logged and the gate check
    /// below still runs because it sits after the catch.
    /// </summary>
    async Task LicenseStartup()
    {
        try
        {
            if (!string.IsNullOrEmpty(AppState.Settings.LicenseKey))
            { await License.Validate(); License.Ping(); }
            await LicenseSync.ClaimIfNeeded(); // a trial key the server has not seen yet goes up first
            await LicenseSync.TouchSignIn();
            await Sync.Pull(true);             // watch progress from other devices shows up on the home rows
        }
        catch (Exception ex) { Store.Log("licence startup failed: " + ex.Message); }
        // Queued to the UI thread because the awaits above may resume on another thread.
        DispatcherQueue.TryEnqueue(UpdateTrialGate);
    }

    /// <summary>
    /// The gate is up when the trial has ended and the user has not skipped it; it is added only if
    /// absent and removed only if present, so repeated calls do not stack pages.
    /// </summary>
    void UpdateTrialGate()
    {
        var gate = License.IsTrialEnded(License.Current) && !trialGateSkipped;
        if (gate && trialGateLayer is null)
        {
            ClosePlayer(); // stop playback before the paywall goes up
            // Skipping sets the session flag before removing the layer, so the next RefreshChrome
            // keeps the gate down.
            AddLayer(ref trialGateLayer, Layer(new TrialEndedPage(() => { trialGateSkipped = true; RemoveLayer(ref trialGateLayer); })));
        }
        else if (!gate && trialGateLayer is not null)
        {
            RemoveLayer(ref trialGateLayer);
            // Shows a toast only when the gate lifts because the licence is allowed, not when it
            // lifts for any other reason.
            if (License.Allowed(License.Current)) Toast("EvveTec Premium is active");
        }
    }

    // One-time, non-blocking legal notice. A new install is marked as having seen the current notice.
    async Task ShowLegalNoticeIfDue()
    {
        // A setting that was never written counts as an empty id, which sorts before any notice
        // id.
        var seen = AppState.Settings.LegalNoticeSeen ?? "";
        // Ids are compared ordinally; a fresh install with an older seen id is marked as having
        // seen the current notice, so it is only shown notices newer than that.
        if (string.CompareOrdinal(seen, LegalNotice.CurrentId) < 0 && !LegalNotice.IsExistingInstall())
        {
            AppState.UpdateSettings(s => s.LegalNoticeSeen = LegalNotice.CurrentId);
            seen = LegalNotice.CurrentId;
        }
        // An empty or garbled response means "say nothing", not "mark it seen".
        var notice = await LegalNotice.Fetch();
        // Shows the notice only when its id sorts strictly after the seen id.
        if (notice is null || string.CompareOrdinal(notice.Id, seen) <= 0) return;

        // Completes when GOT IT is clicked, which releases the wait at the end.
        var done = new TaskCompletionSource();
        DispatcherQueue.TryEnqueue(() =>
        {
            var p = Theme.P;
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Ui.Ui.Kicker("LEGAL UPDATE", p.Accent));
            panel.Children.Add(Ui.Ui.Title(notice.Title, 22));
            foreach (var point in notice.Points)
                panel.Children.Add(Ui.Ui.Body("•  " + point));
            if (notice.Footer.Length > 0) panel.Children.Add(Ui.Ui.Body(notice.Footer));
            var ok = Ui.Ui.PrimaryButton("GOT IT");
            ok.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Records this notice id as seen, closes the dialog and releases the waiting launch
            // sequence.
            ok.Click += () =>
            {
                AppState.UpdateSettings(s => s.LegalNoticeSeen = notice.Id);
                Modal.Close();
                done.TrySetResult();
            };
            panel.Children.Add(ok);
            // Terms and privacy open in the default browser and leave the dialog open.
            var terms = Ui.Ui.OutlineButton("TERMS OF SERVICE",
                onClick: () => _ = Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.player.example/terms.dc.html")));
            var privacy = Ui.Ui.OutlineButton("PRIVACY POLICY",
                onClick: () => _ = Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.player.example/privacy.dc.html")));
            terms.HorizontalAlignment = privacy.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(terms);
            panel.Children.Add(privacy);
            Modal.Show(panel, 480);
        });
        // Never blocks launch forever - a modal left untouched (e.g. the window closed over it) still clears.
        await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(2)));
    }

    // A zalvonor://play?u=&n=&k= link plays an http(s) URL; no playlist or sign-in required.
    void HandleLaunchLink()
    {
        try
        {
            // Skips the executable path and takes the first argument using the custom scheme,
            // compared case-insensitively.
            var arg = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => a.StartsWith("zalvonor://", StringComparison.OrdinalIgnoreCase));
            // Only a link whose host is "play" goes further; any other link is ignored.
            if (arg is null || !Uri.TryCreate(arg, UriKind.Absolute, out var uri) || !uri.Host.Equals("play", StringComparison.OrdinalIgnoreCase)) return;
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var target = query["u"];
            // The u parameter must be an absolute http or https URL, otherwise nothing plays.
            if (string.IsNullOrWhiteSpace(target) || !Uri.TryCreate(target, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
            // k=movie plays as a movie; any other or missing k plays as live.
            var movie = string.Equals(query["k"], "movie", StringComparison.OrdinalIgnoreCase);
            // A blank n falls back to the target's host name as the title.
            var name = string.IsNullOrWhiteSpace(query["n"]) ? u.Host : query["n"]!;
            DispatcherQueue.TryEnqueue(() => Nav.OpenPlayer(new PlayTarget { Kind = movie ? ContentKind.Movie : ContentKind.Live, Id = "link-" + Guid.NewGuid().ToString("N")[..8], Name = name, Url = u.ToString() }));
        }
        catch (Exception ex) { Store.Log("launch link failed: " + ex.Message); }
    }

    /// <summary>
    /// Unlike Startup, a manual check ignores the dismissed version and shows any available update;
    /// with none it toasts the running version as major.minor.build.
    /// </summary>
    public async Task CheckForUpdatesNow()
    {
        var update = await Updater.Check();
        DispatcherQueue.TryEnqueue(() =>
        {
            if (update is null)
            {
                Toast($"EvveTec {Updater.Current.Major}.{Updater.Current.Minor}.{Updater.Current.Build} is up to date");
                return;
            }
            ShowUpdate(update);
        });
    }

    void ShowUpdate(UpdateInfo u)
    {
        var p = Theme.P;
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Ui.Ui.Kicker(u.Required ? "UPDATE REQUIRED" : "UPDATE AVAILABLE", p.Accent));
        panel.Children.Add(Ui.Ui.Title("EvveTec " + u.Latest, 24));
        panel.Children.Add(Ui.Ui.Body(u.Notes ?? (u.Required ? "This version is no longer supported. Please update to keep watching." : "A newer version of EvveTec is ready to download.")));
        // In-app updates install in place with a progress bar; otherwise the button only opens the
        // update page in the browser.
        var inApp = Updater.CanInstallInApp(u);
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Foreground = Theme.Brush(p.Accent) };
        var msg = Ui.Ui.Text("", 12, "semi", p.Danger);
        msg.Visibility = Visibility.Collapsed;
        var get = Ui.Ui.PrimaryButton(inApp ? "UPDATE NOW" : "DOWNLOAD UPDATE", "download");
        get.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Blocks repeat clicks while a download runs; it is reset only when the install throws, so
        // the user can retry.
        bool busy = false;
        get.Click += async () =>
        {
            // Opens u.Url only when it parses as an absolute URI; the dialog stays open either
            // way.
            if (!inApp) { if (Uri.TryCreate(u.Url, UriKind.Absolute, out var page)) _ = Windows.System.Launcher.LaunchUriAsync(page); return; }
            if (busy) return; busy = true;
            get.Opacity = 0.5; bar.Visibility = Visibility.Visible; msg.Visibility = Visibility.Collapsed;
            // Progress values feed the bar, whose range runs from 0 to 1.
            try { await Updater.DownloadAndInstall(u, new System.Progress<double>(v => bar.Value = v), default); }
            catch (Exception ex)
            {
                busy = false; get.Opacity = 1; bar.Visibility = Visibility.Collapsed;
                msg.Text = "Update failed: " + ex.Message + " Your current version still works - try again later.";
                msg.Visibility = Visibility.Visible;
            }
        };
        panel.Children.Add(get);
        panel.Children.Add(bar);
        panel.Children.Add(msg);
        // Only optional updates offer LATER, which records the version so Startup stops offering
        // it.
        if (!u.Required)
        {
            var later = Ui.Ui.OutlineButton("LATER", onClick: () =>
            {
                AppState.UpdateSettings(s => s.UpdateDismissedVersion = u.Latest);
                Modal.Close();
            });
            later.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(later);
        }
        Modal.Show(panel, 440);
    }

    // ---------------------------------------------------------------- pages / layers
    void Rebuild()
    {
        // Reads the current palette once for the background; the requested theme is light only for
        // the exact setting "light", any other value gives dark.
        var p = Theme.P;
        pages.Clear();
        // All layer slots are reset because the layers grid is cleared below, so any open detail,
        // player, profiles, person, onboarding or gate layer closes.
        detailLayer = playerLayer = profilesLayer = onboardingLayer = personLayer = trialGateLayer = null;
        Root.Children.Clear();
        Root.Background = Theme.Brush(p.Bg);
        Root.RequestedTheme = AppState.Settings.Theme == "light" ? ElementTheme.Light : ElementTheme.Dark;

        // Detaches pageHost from the old shell before adding it to the new one, since an element
        // can have only one parent.
        shell?.Children.Remove(pageHost);
        shell = new Grid();
        // Row 0 sizes to the top navigation and row 1 gives the page host the rest of the height.
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        shell.Children.Add(new TopNav(tab));
        Grid.SetRow(pageHost, 1);
        pageHost.Children.Clear();
        shell.Children.Add(pageHost);

        layers.Children.Clear();
        // Child order sets the stacking: shell, then layers, then the modal host, then the toast
        // host on top.
        Root.Children.Add(shell);
        Root.Children.Add(layers);
        modalHost.Children.Clear();
        modalHost.Visibility = Visibility.Collapsed;
        Root.Children.Add(modalHost);
        toastHost.Children.Clear();
        Root.Children.Add(toastHost);
        ShowTab(tab);
        // With no playlists, first-run onboarding opens over the rebuilt window.
        if (AppState.Playlists.Count == 0) OpenOnboarding(true);
        // Restores the trial gate, whose layer was dropped with the others.
        UpdateTrialGate();
    }

    void RefreshChrome()
    {
        // Replaces only the top navigation at index 0 so it reflects new licence, tier or account
        // state, leaving pages and layers as they are.
        if (shell is not null && shell.Children.Count > 0 && shell.Children[0] is TopNav)
            shell.Children[0] = new TopNav(tab);
        // Reopens first-run onboarding when no playlists remain and none is open.
        if (AppState.Playlists.Count == 0 && onboardingLayer is null) OpenOnboarding(true);
        UpdateTrialGate();
    }

    UIElement PageFor(Tab t)
    {
        if (pages.TryGetValue(t, out var existing)) return existing;
        // Any tab without its own case gets the settings page.
        UIElement page = t switch
        {
            Tab.Home => new HomePage(),
            Tab.Library => new LibraryPage(),
            Tab.Live => new LivePage(),
            Tab.Guide => new GuidePage(),
            Tab.Search => new SearchPage(),
            _ => new SettingsPage(),
        };
        return pages[t] = page;
    }

    /// <summary>
    /// OnShown runs on every show, including when a cached page is reused, and the top navigation
    /// is rebuilt to mark the new tab.
    /// </summary>
    void ShowTab(Tab t)
    {
        tab = t;
        var page = PageFor(t);
        pageHost.Children.Clear();
        pageHost.Children.Add(page);
        if (shell is not null && shell.Children.Count > 0) shell.Children[0] = new TopNav(t);
        switch (page)
        {
            case HomePage h: h.OnShown(); break;
            case LibraryPage l: l.OnShown(); break;
            case LivePage l: l.OnShown(); break;
            case GuidePage g: g.OnShown(); break;
            case SearchPage s: s.OnShown(); break;
            case SettingsPage s: s.OnShown(); break;
        }
    }

    void GoTab(Tab t)
    {
        // Guide and Search are behind tier guards; when a guard refuses, the current tab and
        // layers stay as they are.
        if (t == Tab.Guide && !Tier.Guard(Feature.Epg)) return;
        if (t == Tab.Search && !Tier.Guard(Feature.Search)) return;
        // Closes the detail and profiles layers so the new tab is visible, but leaves the player,
        // person, onboarding and gate layers open.
        CloseDetail();
        CloseProfiles();
        ShowTab(t);
    }

    void RefreshCurrent()
    {
        // Only Home, Library and Live can refresh; F5 on other pages does nothing.
        switch (PageFor(tab)) { case HomePage h: h.Refresh(); break; case LibraryPage l: l.Refresh(); break; case LivePage l: l.Refresh(); break; }
    }

    void BackOut()
    {
        // Closes one layer per call, top priority first, and does nothing while the player is
        // open; with a person over a detail, the first press closes the person and the second the
        // detail.
        if (playerLayer is not null) return;
        if (personLayer is not null) RemoveLayer(ref personLayer);
        else if (profilesLayer is not null) CloseProfiles();
        else if (detailLayer is not null) CloseDetail();
        else if (tab != Tab.Home) ShowTab(Tab.Home);
    }

    // Satellite layers live OUTSIDE the page host, so the page the user is on never loses its place or its
    // scroll position when a detail/person/player sheet closes.
    void AddLayer(ref UIElement? slot, UIElement content)
    {
        // Replacing removes the previous element of the same kind, and the new one is added last
        // so it draws above layers of other kinds.
        if (slot is not null) layers.Children.Remove(slot);
        slot = content;
        layers.Children.Add(content);
    }

    void RemoveLayer(ref UIElement? slot)
    {
        // Calling it on a closed slot does nothing.
        if (slot is null) return;
        layers.Children.Remove(slot);
        slot = null;
    }

    Grid Layer(UIElement content, string? bg = null)
    {
        // The opaque background, the theme background unless bg is given, hides whatever lies
        // beneath the layer.
        var g = new Grid { Background = Theme.Brush(bg ?? Theme.P.Bg) };
        g.Children.Add(content);
        return g;
    }

    // A detail page uses the theme it was opened with; a theme change rebuilds the window and closes it.
    void OpenDetail(DetailTarget d) { currentDetail = d; AddLayer(ref detailLayer, Layer(new DetailPage(d))); }
    /// <summary>
    /// Clears the stored target together with the layer so the two never disagree.
    /// </summary>
    void CloseDetail() { RemoveLayer(ref detailLayer); currentDetail = null; }

    void OpenPlayer(PlayTarget p)
    {
        // A free-tier interstitial may play before anything that isn't live; the player opens once it ends.
        var ad = p.Kind == ContentKind.Live ? null : Tier.TakeInterstitial();
        // An ad, when one is taken, goes into the player slot first with its impression tracked;
        // its end callback fills the same slot with the player, so ClosePlayer removes whichever
        // is showing.
        if (ad is not null)
        {
            Tier.TrackAd(ad.Id, "impression");
            AddLayer(ref playerLayer, Layer(new InterstitialView(ad, () => AddLayer(ref playerLayer, Layer(new PlayerView(p), "#000000"))), "#000000"));
            return;
        }
        // Live content and turns with no ad open the player at once on a black background.
        AddLayer(ref playerLayer, Layer(new PlayerView(p), "#000000"));
    }

    /// <summary>
    /// Also used before the trial gate goes up, so the gate never opens over running playback.
    /// </summary>
    void ClosePlayer() => RemoveLayer(ref playerLayer);

    void OpenProfiles()
    {
        // The profiles page receives CloseProfiles as its own close callback.
        AddLayer(ref profilesLayer, Layer(new ProfilesPage(CloseProfiles)));
    }
    void CloseProfiles() => RemoveLayer(ref profilesLayer);

    void OpenOnboarding(bool first = false)
    {
        // Prevents a second onboarding layer; on completion it removes itself, refreshes the
        // chrome, which reopens it if there are still no playlists, and goes to Home.
        if (onboardingLayer is not null) return;
        AddLayer(ref onboardingLayer, Layer(new OnboardingPage(first, () => { RemoveLayer(ref onboardingLayer); RefreshChrome(); ShowTab(Tab.Home); })));
    }

    // ---------------------------------------------------------------- modal
    void ShowModal(UIElement content, double width)
    {
        var p = Theme.P;
        // Only one dialog shows at a time; new content replaces whatever the host held.
        modalHost.Children.Clear();
        modalHost.Background = Theme.Brush("rgba(0,0,0,0.62)");
        // The card's max height is the larger of 300 and the window height minus 80, so a
        // 900-pixel window gives 820 and a 350-pixel one gives 300, and taller content scrolls.
        var bg = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = width,
            MaxHeight = Math.Max(300, Nav.WindowHeight - 80),
            Background = Theme.Brush(p.Surface1),
            CornerRadius = new CornerRadius(22),
            BorderBrush = Theme.Brush(p.Border),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // A transparent tap area fills the host behind the card and closes the dialog on click; it
        // is added first so the card draws above it.
        var scrim = new Ui.Tap(null, 0.82) { Background = Theme.Brush("transparent") };
        scrim.Click += CloseModal;
        modalHost.Children.Add(scrim);
        modalHost.Children.Add(bg);
        modalHost.Visibility = Visibility.Visible;
    }

    void CloseModal()
    {
        // Hides the host first, then drops its content so the next dialog starts empty.
        modalHost.Visibility = Visibility.Collapsed;
        modalHost.Children.Clear();
    }

    void Toast(string message)
    {
        var p = Theme.P;
        // Only one toast shows at a time; a new message replaces the current chip.
        toastHost.Children.Clear();
        var chip = Ui.Ui.Pilled(new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Theme.Brush("rgba(30,28,26,0.96)"),
            BorderBrush = Theme.Brush(p.BorderStrong),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(20, 12, 20, 12),
            Child = Ui.Ui.Text(message, 12, "semi", "#f3f2f2", 0.03, 2, TextAlignment.Left)
        });
        toastHost.Children.Add(chip);
        // Cancels the previous hide timer, so a toast shown at 0 s and another at 2 s are cleared
        // once, at 5.2 s.
        toastCts?.Cancel();
        var cts = toastCts = new CancellationTokenSource();
        // The continuation runs off the UI thread, so the clear is queued to the dispatcher; a
        // cancelled timer skips it.
        _ = Task.Delay(3200, cts.Token).ContinueWith(t => { if (!t.IsCanceled) DispatcherQueue.TryEnqueue(() => toastHost.Children.Clear()); });
    }

    void ShowUpgrade()
    {
        // The upgrade panel reaches ShowModal through Modal.Show and the dispatcher queue, after
        // any open dialog has been closed here.
        if (modalHost.Visibility == Visibility.Visible) CloseModal();
        Modal.Show(new UpgradePanel(), 460);
    }
}
