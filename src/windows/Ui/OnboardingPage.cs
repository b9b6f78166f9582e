/*
 * Runs a step-driven onboarding flow inside one Grid: the step field picks which builder fills a
 * centred column, and Render rebuilds the whole visual tree on every change. Go switches step,
 * clears error and re-renders, while the form values live in fields so they survive each rebuild.
 * Activation, trial or account sign-in lead to Ok, and the free tier leads to Diagnostics. Login's
 * Connect validates, shows Testing while provider checks stream in, then moves to Added or back to
 * Login. The caller's done callback leaves the flow.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;
using Windows.System;

namespace EvveTec.Ui;

/// <summary>
/// First-run and Add-source flow: activate → diagnostics → sign in → test → done.
/// </summary>
public sealed class OnboardingPage : Grid
{
    /// <summary>
    /// first separates a first run from adding another source, and done is invoked by every exit
    /// button; content is attached once here, and Render only swaps its children.
    /// </summary>
    public OnboardingPage(bool first, Action done)
    {
        this.first = first;
        this.done = done;
        Background = Theme.Brush(Theme.P.Bg);
        Children.Add(content);
        // Start at activation on first run unless already licensed or on the free tier.
        step = first && !License.Allowed(License.Current) && !AppState.Settings.FreeTierChosen ? Step.Code : Step.Login;
        Render();
    }

    /// <summary>
    /// Sole child of the page; Render clears and refills it, so other elements added to the page's
    /// Children would sit outside the rebuild.
    /// </summary>
    private readonly Grid content = new();
    private readonly bool first;
    private readonly Action done;

    /// <summary>
    /// Placeholder only; the constructor always overwrites it with Code or Login.
    /// </summary>
    private Step step = Step.Code;
    private ConnectMethod method = ConnectMethod.Xtream;
    /// <summary>
    /// Each Render creates fresh input controls seeded from these values, and change handlers write
    /// back, so switching method chips or re-rendering keeps what was typed.
    /// </summary>
    private string name = "", host = "", user = "", pass = "", m3uUrl = "", pasteText = "";
    /// <summary>
    /// Replaced as a whole by Connect and its progress callback, never edited in place.
    /// </summary>
    private List<Check> checks = new();
    /// <summary>
    /// Only LoginStep shows it; validation in Connect sets it and calls Render directly, since Go
    /// would clear it.
    /// </summary>
    private string? error;
    private Playlist? added;
    private List<(string, string)> stats = new();

    private enum Step
    { Code, Ok, Diagnostics, Login, Testing, Added }

    /// <summary>
    /// Clears error on every step change, so a message set before calling Go is not shown.
    /// </summary>
    private void Go(Step s)
    {
        step = s;
        error = null;
        Render();
    }

    /// <summary>
    /// Everything is rebuilt from fields, so text held only in a control, such as the licence key
    /// box, is lost on the next render.
    /// </summary>
    private void Render()
    {
        content.Children.Clear();
        var pal = Theme.P;

        var col = new StackPanel { Spacing = 18, Width = 460, HorizontalAlignment = HorizontalAlignment.Center };
        col.Children.Add(Ui.HStack(9,
            Ui.Text("EVVETEC", 19, "extra", null, -0.02, 0, TextAlignment.Center),
            new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Theme.Brush(pal.Accent), VerticalAlignment = VerticalAlignment.Center }));

        switch (step)
        {
            case Step.Code: CodeStep(col); break;
            case Step.Ok: OkStep(col); break;
            case Step.Diagnostics: DiagnosticsStep(col); break;
            case Step.Login: LoginStep(col); break;
            case Step.Testing: TestingStep(col); break;
            case Step.Added: AddedStep(col); break;
        }

        var scroll = new ScrollViewer
        {
            Content = new Grid { Padding = new Thickness(24, 60, 24, 60), Children = { col } },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        content.Children.Add(scroll);

        // Close — only allowed once a playlist exists (or we're adding a source).
        if (!first || step == Step.Login && AppState.Playlists.Count > 0)
        {
            // && binds tighter than ||, so the button shows on any non-first run, or on a first
            // run only at Login once a playlist exists; it calls done directly.
            var close = Ui.RoundButton(Ui.Icon("close", 14), "Close", 40, done);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Top;
            close.Margin = new Thickness(24);
            content.Children.Add(close);
        }
    }

    private static StackPanel Block(params UIElement[] c) => Ui.VStack(14, c);

    private void CodeStep(StackPanel p)
    {
        p.Children.Add(Ui.Text("Activate this device", 29, "extra", null, -0.03, 0, TextAlignment.Center));
        p.Children.Add(Ui.Body("Enter your 16-digit licence key to unlock Premium — downloads, search, the TV guide, multiple profiles and no ads."));

        var key = Field.Text("Licence key", "0000-0000-0000-0000");
        key.TextChanging += (s, e) =>
        {
            // Auto-format as the user types: 0000-0000-0000-0000.
            var digits = new string(s.Text.Where(char.IsDigit).Take(16).ToArray());
            // Makes groups of up to four digits: typing "12345" keeps digits "12345", makes
            // (5+3)/4 = 2 groups, "1234" and "5", giving "1234-5"; non-digits are dropped, digits
            // stop at 16, and empty input gives "".
            var formatted = string.Join("-", Enumerable.Range(0, (digits.Length + 3) / 4).Select(i => digits.Substring(i * 4, Math.Min(4, digits.Length - i * 4))));
            // The inequality check stops the reassignment repeating once the text is already
            // formatted, and the caret moves to the end.
            if (formatted != s.Text) { s.Text = formatted; s.SelectionStart = formatted.Length; }
        };
        p.Children.Add(Field.Labeled("LICENCE KEY", key));

        var err = Ui.Text("", 12, "semi", Theme.P.Accent, 0, 0, TextAlignment.Center);
        err.Visibility = Visibility.Collapsed;
        p.Children.Add(err);

        var go = Ui.PrimaryButton("ACTIVATE");
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Shared by Submit and the trial handler so only one activation or trial request runs at a
        // time; the pressed button dims while it waits.
        bool busy = false;
        // Reached from both the button and the Enter key; the key is sent trimmed but still
        // hyphenated.
        async void Submit()
        {
            if (busy) return;
            busy = true;
            go.Opacity = 0.5;
            err.Visibility = Visibility.Collapsed;
            var r = await License.Activate(key.Text.Trim());
            busy = false;
            go.Opacity = 1;
            // On failure the step stays on Code and shows the returned error, or a generic message
            // when none is given.
            if (r.Ok) { Go(Step.Ok); }
            else { err.Text = r.Error ?? "Activation failed. Please try again."; err.Visibility = Visibility.Visible; }
        }
        go.Click += Submit;
        key.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Submit(); };
        p.Children.Add(go);

        p.Children.Add(Ui.Body("No key? Start free right here - it activates automatically."));
        var trial = Ui.PrimaryButton("START FREE TRIAL (1 MONTH)");
        trial.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Same busy guard and error handling as Submit, but starts a trial instead of activating a
        // key.
        trial.Click += async () =>
        {
            if (busy) return;
            busy = true;
            trial.Opacity = 0.5;
            err.Visibility = Visibility.Collapsed;
            var r = await License.StartTrial();
            busy = false;
            trial.Opacity = 1;
            if (r.Ok) Go(Step.Ok);
            else { err.Text = r.Error ?? "Couldn't start the free trial. Try again."; err.Visibility = Visibility.Visible; }
        };
        p.Children.Add(trial);

        var signIn = Ui.OutlineButton("I HAVE AN ACCOUNT - SIGN IN", null, () => Modal.Show(new AccountPanel(false, async () =>
        {
            // After the account panel's callback, polls the licence up to 20 times every 500 ms
            // (about 10 seconds), stopping early once allowed; if it never becomes allowed, the
            // page stays on Code with no message.
            for (var i = 0; i < 20 && !License.Allowed(License.Current); i++)
                await Task.Delay(500);
            if (License.Allowed(License.Current))
                DispatcherQueue?.TryEnqueue(() => Go(Step.Ok));
        }), 440));
        signIn.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(signIn);

        var lost = Ui.OutlineButton("I CAN'T FIND MY KEY", null, () =>
        {
            // To the Lost-key page — no in-app panel.
            var url = (Util.Nz(AppState.Settings.LicenseServerUrl) ?? "https://licensing.example").TrimEnd('/');
            // TrimEnd drops trailing slashes from the server address so the appended path has a
            // single separator.
            Launch(url + "/lost");
        });
        lost.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(lost);

        var free = Ui.OutlineButton("CONTINUE FREE (WITH ADS)", null, () =>
        {
            // Persisting the flag makes the constructor skip the Code step on later first runs.
            AppState.UpdateSettings(s => s.FreeTierChosen = true);
            Go(Step.Diagnostics);
        });
        free.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(free);
    }

    private void OkStep(StackPanel p)
    {
        p.Children.Add(Ui.Text("EvveTec is activated", 29, "extra", null, -0.03, 0, TextAlignment.Center));
        var lic = License.Current;
        // ExpiresAt is a string; when it is absent a no-expiry message is shown instead.
        p.Children.Add(Ui.Body(lic?.ExpiresAt is { } ex ? $"Premium is active until {SafeDate(ex)}." : "Premium is active on this device."));
        // First runs still pass through Diagnostics; adding a source goes straight to Login.
        var next = Ui.PrimaryButton("SIGN IN TO PROVIDER", null, () => Go(first ? Step.Diagnostics : Step.Login));
        next.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(next);
        var later = Ui.OutlineButton("I'LL DO THIS LATER", null, done);
        later.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(later);
    }

    /// <summary>
    /// Parses with the current culture and shows day, short month and year; unparsable text is
    /// shown unchanged.
    /// </summary>
    private static string SafeDate(string s) => DateTime.TryParse(s, out var d) ? d.ToString("d MMM yyyy") : s;

    private void DiagnosticsStep(StackPanel p)
    {
        p.Children.Add(Ui.Text("Diagnostics and usage data", 29, "extra", null, -0.03, 0, TextAlignment.Center));
        p.Children.Add(Ui.Body("Anonymous crash reports and usage counts help us fix playback problems. You can change this any time in Settings."));
        // on only controls the highlighted styling, while analytics is the value saved; either
        // choice saves and moves to Login.
        p.Children.Add(Option("Keep diagnostics on", "Anonymous crash and usage data.", true, true));
        p.Children.Add(Option("Turn diagnostics off", "Nothing is sent from this device.", false, false));
        Tap Option(string t, string sub, bool on, bool analytics)
        {
            var w = new Tap(Ui.VStack(3,
                    Ui.Text(t, 14, "extra", on ? Pal.AccentText : null, 0, 0, TextAlignment.Center),
                    Ui.Text(sub, 11, "regular", on ? Pal.AccentText : Pal.TextSecondary, 0, 0, TextAlignment.Center)), 0.82)
            {
                Background = on ? Theme.Brush(Pal.Accent) : Theme.Brush(Pal.Surface2),
                CornerRadius = new CornerRadius(14),
                BorderBrush = Theme.Brush(on ? Pal.Accent : Pal.Border),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 14, 18, 14)
            }.Named(t);
            w.Click += () => { AppState.UpdateSettings(s => s.AnalyticsEnabled = analytics); Go(Step.Login); };
            return w;
        }
    }
    /// <summary>
    /// Reads Theme.P on every access, so the current palette is used at each render.
    /// </summary>
    private static Palette Pal => Theme.P;

    private void LoginStep(StackPanel p)
    {
        p.Children.Add(Ui.Text("Connect your provider", 29, "extra", null, -0.03, 0, TextAlignment.Center));
        p.Children.Add(Ui.Body("Use the details your IPTV provider gave you."));
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Chips only change method and re-render; values typed for other methods stay in their
        // fields.
        chips.Children.Add(Ui.Chip("XTREAM CODES", method == ConnectMethod.Xtream, () => { method = ConnectMethod.Xtream; Render(); }));
        chips.Children.Add(Ui.Chip("M3U URL", method == ConnectMethod.M3u, () => { method = ConnectMethod.M3u; Render(); }));
        chips.Children.Add(Ui.Chip("PASTE M3U", method == ConnectMethod.Paste, () => { method = ConnectMethod.Paste; Render(); }));
        p.Children.Add(chips);

        var nameF = Field.Text("Name", "My provider (optional)", name);
        nameF.TextChanged += (_, _) => name = nameF.Text;
        p.Children.Add(Field.Labeled("NAME", nameF));

        if (method == ConnectMethod.Xtream)
        {
            var h = Field.Text("Server", "http://provider.example:8080", host);
            h.TextChanged += (_, _) => host = h.Text;
            var u = Field.Text("Username", "username", user);
            u.TextChanged += (_, _) => user = u.Text;
            // The stored password is assigned after creation so it survives re-renders like the
            // text fields.
            var pw = Field.Password("Password", "password");
            pw.Password = pass;
            pw.PasswordChanged += (_, _) => pass = pw.Password;
            p.Children.Add(Field.Labeled("SERVER", h));
            p.Children.Add(Field.Labeled("USERNAME", u));
            p.Children.Add(Field.Labeled("PASSWORD", pw));
        }
        else if (method == ConnectMethod.M3u)
        {
            var u = Field.Text("Playlist URL", "http://…/playlist.m3u", m3uUrl);
            u.TextChanged += (_, _) => m3uUrl = u.Text;
            p.Children.Add(Field.Labeled("PLAYLIST URL", u));
        }
        else
        {
            var t = Field.Text("Playlist text", "#EXTM3U …", pasteText, true);
            t.TextChanged += (_, _) => pasteText = t.Text;
            p.Children.Add(Field.Labeled("PLAYLIST", t));
        }

        if (error != null)
            p.Children.Add(Ui.Text(error, 12, "semi", Theme.P.Danger, 0, 0, TextAlignment.Center));

        var go = Ui.PrimaryButton("CONNECT", null, Connect);
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(go);
        // Skipping is offered only on a first run.
        if (first)
        {
            var skip = Ui.OutlineButton("SKIP FOR NOW", null, done);
            skip.HorizontalAlignment = HorizontalAlignment.Stretch;
            p.Children.Add(skip);
        }
    }

    /// <summary>
    /// Checks only the fields the chosen method needs, yet the input carries every field. checks is
    /// set before Go so the first Testing render already lists them.
    /// </summary>
    private async void Connect()
    {
        if (method == ConnectMethod.Xtream && (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass)))
        { error = "Enter the server, username and password."; Render(); return; }
        if (method == ConnectMethod.M3u && string.IsNullOrWhiteSpace(m3uUrl))
        { error = "Enter the playlist URL."; Render(); return; }
        if (method == ConnectMethod.Paste && string.IsNullOrWhiteSpace(pasteText))
        { error = "Paste the playlist text."; Render(); return; }

        checks = Providers.ChecksFor(method);
        Go(Step.Testing);
        try
        {
            // Progress reports are posted through the DispatcherQueue and re-render only while
            // still on Testing, so a late report can't redraw another step.
            var pl = await Providers.Connect(method, new ConnectInput { Name = name, Host = host, User = user, Pass = pass, Url = m3uUrl, Paste = pasteText },
                c => DispatcherQueue.TryEnqueue(() => { checks = c; if (step == Step.Testing) Render(); }));
            added = pl;
            // Stats load after the playlist is kept, and a failure there is handled by the same
            // catch blocks as a failed connection.
            stats = await Providers.Stats(pl.Creds, pl.Type);
            Go(Step.Added);
        }
        catch (ConnectError ex) { error = ex.Message; Go(Step.Login); }
        catch (Exception ex) { error = Providers.Describe(ex); Go(Step.Login); }
    }

    private void TestingStep(StackPanel p)
    {
        p.Children.Add(Ui.Text("Testing connection", 29, "extra", null, -0.03, 0, TextAlignment.Center));
        foreach (var c in checks)
        {
            // Done, Failed and Running get their own marks; any other state gets a neutral icon,
            // and Pending labels are dimmed.
            UIElement icon = c.State switch
            {
                CheckState.Done => Ui.Icon("check", 14, Pal.Live),
                CheckState.Failed => Ui.Icon("close", 14, Pal.Danger),
                CheckState.Running => new ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = Theme.Brush(Pal.Accent) },
                _ => Ui.Icon("more", 14, Pal.TextTertiary)
            };
            // The fixed 20×20 cell keeps labels aligned whether the row shows an icon or a
            // 16-pixel ring.
            var row = Ui.HStack(12, new Grid { Width = 20, Height = 20, Children = { icon } },
                Ui.Text(c.Label, 14, "semi", c.State == CheckState.Pending ? Pal.TextTertiary : null, 0, 0, TextAlignment.Center));
            p.Children.Add(row);
        }
    }

    private void AddedStep(StackPanel p)
    {
        p.Children.Add(Ui.Text("You're connected", 29, "extra", null, -0.03, 0, TextAlignment.Center));
        // If added is null the interpolation leaves the name empty.
        p.Children.Add(Ui.Body($"{added?.Name} is ready."));
        var statRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Each tuple's first value is shown large and its second as a small caption beneath.
        foreach (var (n, u) in stats)
            statRow.Children.Add(Ui.Card(Ui.VStack(2,
                Ui.Text(n, 21, "extra", null, -0.02, 1, TextAlignment.Center),
                Ui.Text(u, 9, "extra", Pal.TextTertiary, 0.11, 0, TextAlignment.Center)), Pal.Surface1, 14, Pal.Border, new Thickness(14, 12, 14, 12)));
        p.Children.Add(Ui.HScroll(statRow));
        var go = Ui.PrimaryButton("START WATCHING", "play", done);
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(go);
    }

    private static void Launch(string url)
    {
        // URLs that don't parse as absolute are ignored, and the launch task is discarded without
        // awaiting its result.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) _ = Launcher.LaunchUriAsync(uri);
    }
}
