/*
 * Builds the account area of a modal as a panel that discards and rebuilds all its children from
 * private fields on every Render. When Account.IsLinked is true it shows the signed-in view, with
 * a referral card, sign-out and a typed deletion confirmation. Otherwise it shows either the email
 * and password form or, while a pairing is pending, the browser pairing view. Async requests set
 * the shared busy flag and dim their button, then either close the modal or show an error.
 * Account.Changed re-renders the panel on the UI thread, and unloading detaches that handler and
 * cancels any pairing wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using EvveTec.Core;
using Account = EvveTec.Core.Account;

namespace EvveTec.Ui;

/// <summary>
/// Sign in / sign up / manage the account. Google and Apple sign-in go through
/// the website: pairing code → browser → wait for the site approval → land logged in.
/// </summary>
public sealed class AccountPanel : StackPanel
{
    /// <summary>
    /// Invoked only after a successful email or browser sign-in, right after the modal closes;
    /// sign-out and deletion never call it.
    /// </summary>
    private readonly Action? onDone;
    /// <summary>
    /// True shows the signup form; the toggle button flips it and also clears the two-factor prompt
    /// and any error.
    /// </summary>
    private bool createMode;   // else: sign in
    /// <summary>
    /// Set when a login reports that two-factor is required; the code field only appears in sign-in
    /// mode, and editing the email clears this flag.
    /// </summary>
    private bool needTotp;
    /// <summary>
    /// Shared by the sign-in, signup and delete submits, so repeated clicks are dropped while any
    /// request is in flight.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Kept across renders so the checkbox keeps its state; it is also passed to Signup and into
    /// the pairing link URL.
    /// </summary>
    private bool ageOk;
    /// <summary>
    /// Read by the next Render; null hides the error line.
    /// </summary>
    private string? error;
    /// <summary>
    /// Render recreates the text boxes, so the typed email and invite code are kept here and
    /// restored into the new boxes.
    /// </summary>
    private string email = "";
    private string inviteCode = "";

    /// <summary>
    /// Non-null while waiting for browser approval; SignedOut then shows PairingView instead of the
    /// form.
    /// </summary>
    private Account.Pairing? pairing;
    /// <summary>
    /// One source per browser attempt; the previous one is cancelled before it is replaced.
    /// </summary>
    private CancellationTokenSource? pairCts;

    public AccountPanel(bool startWithSignup = false, Action? onDone = null)
    {
        Spacing = 14;
        createMode = startWithSignup;
        this.onDone = onDone;
        // A sign-in from ANY source (this panel's own pair code, the sign-in
        // nudge's browser link, or the header Sign-in button) lands here as the
        // linked view — never reopen to a stale sign-in form.
        Account.Changed += OnAccountChanged;
        // Detaching on unload stops Account.Changed from calling back into a closed panel, and
        // cancelling stops a pending pairing wait.
        Unloaded += (_, _) =>
        {
            Account.Changed -= OnAccountChanged;
            pairCts?.Cancel();
        };
        Render();
    }

    /// <summary>
    /// Account.Changed may be raised off the UI thread, so the work is queued on the dispatcher.
    /// Clearing the referral cache makes the new account's referral load, and any open delete
    /// confirmation is dropped.
    /// </summary>
    private void OnAccountChanged() => DispatcherQueue?.TryEnqueue(() =>
    {
        referral = null;
        referralLoaded = false;
        confirmingDelete = false;
        Render();
    });

    // ---- render ----

    private void Render()
    {
        // Controls captured by closures from an earlier render, such as err or go, belong to the
        // discarded tree after this.
        Children.Clear();
        var P = Theme.P;
        Children.Add(Ui.Kicker("ACCOUNT", P.Accent));

        if (Account.IsLinked) { SignedIn(); return; }
        SignedOut();
    }

    /// <summary>
    /// Limits the referral fetch to once per account change, even though SignedIn runs on every
    /// Render.
    /// </summary>
    private bool referralLoaded;

    // Account deletion: disclosure + typed re-auth.
    private bool confirmingDelete;

    private ReferralInfo? referral;

    private void SignedIn()
    {
        var P = Theme.P;
        Children.Add(Ui.Title("Signed in"));
        Children.Add(Ui.Body($"This PC is linked to {Account.Email}. Subscriptions bought on the website with this account unlock EvveTec here by themselves."));
        if (!referralLoaded)
        {
            referralLoaded = true;
            // Fetched in the background and applied on the UI thread. It re-renders only if still
            // linked and not confirming a delete, so a password being typed there is not wiped. A
            // null result shows no card.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var info = await Account.FetchReferral();
                DispatcherQueue?.TryEnqueue(() =>
                {
                    referral = info;
                    if (Account.IsLinked && !confirmingDelete) Render();
                });
            });
        }
        if (referral is { } r)
        {
            Children.Add(Ui.Kicker("TELL A FRIEND", P.TextTertiary));
            Children.Add(Ui.Body(
                $"Give a friend your code. When they join, you get {r.DaysPerFriend} extra days - up to {r.MaxPerWindow} friends every {r.WindowDays} days."));
            var code = Ui.Text(r.Code, 24, "extra", null, 0.12, 0, Microsoft.UI.Xaml.TextAlignment.Left);
            Children.Add(Ui.Card(code, P.Surface2, 14, P.Border,
                new Microsoft.UI.Xaml.Thickness(18, 14, 18, 14)));
            // Example: UsedInWindow 2, MaxPerWindow 3, DaysEarned 1, FriendsPending 1 gives "2 of
            // 3 used this period · 1 day earned · 1 waiting to verify".
            var note = $"{r.UsedInWindow} of {r.MaxPerWindow} used this period · {r.DaysEarned} day{(r.DaysEarned == 1 ? "" : "s")} earned";
            if (r.FriendsPending > 0) note += $" · {r.FriendsPending} waiting to verify";
            // The next-slot date is added only when the window is full and NextSlotAt parses; a
            // parse failure just omits it.
            if (r.RemainingInWindow == 0 && DateTime.TryParse(r.NextSlotAt, out var next))
                note += $" · next slot {next:d MMM}";
            Children.Add(Ui.Text(note, 11, "regular", P.TextTertiary, 0));
            var copy = Ui.PrimaryButton(
                "COPY INVITE MESSAGE",
                icon: null,
                onClick: () =>
                {
                    var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    data.SetText($"Join me on Zalvonor Player. Use my invite code {r.Code} when you sign up and I get {r.DaysPerFriend} extra days of Zalvonor once you join: {r.ShareUrl}");
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
                    Nav.ShowToast("Invite message copied");
                });
            copy.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
            Children.Add(copy);
        }

        // The confirmation replaces the sign-out, delete and done buttons, while the referral card
        // above still renders.
        if (confirmingDelete)
        {
            DeleteConfirm();
            return;
        }

        var signOut = Ui.OutlineButton("SIGN OUT OF THIS PC", icon: null, onClick: () =>
        {
            Account.SignOut();
            Nav.ShowToast("Signed out");
        });
        signOut.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(signOut);

        var del = Ui.OutlineButton("DELETE MY ACCOUNT", icon: null, onClick: () =>
        {
            confirmingDelete = true;
            error = null;
            Render();
        });
        del.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        del.BorderBrush = Theme.Brush("rgba(236,48,19,0.5)");
        Children.Add(del);

        var done = Ui.OutlineButton("DONE", icon: null, onClick: Modal.Close);
        done.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(done);
    }

    private void DeleteConfirm()
    {
        var P = Theme.P;
        Children.Add(Ui.Kicker("DELETE YOUR ACCOUNT?", P.Accent));
        Children.Add(Ui.Body("This permanently deletes your account, its linked devices, profiles, favourites and watch progress, and cancels any subscription you bought on our website. Any time left on your plan is lost. This can't be undone. Your IPTV provider logins stay on this PC."));
        // The password box's content is passed to DeleteAccount as is, including an empty string.
        var pw = Field.Password("Account password", "Leave empty if you signed in with Google or Apple");
        Children.Add(Field.Labeled("ACCOUNT PASSWORD", pw));
        var err = Ui.Text(error ?? "", 12, "semi", P.Accent, 0, 0, Microsoft.UI.Xaml.TextAlignment.Left);
        err.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        Children.Add(err);

        var go = Ui.PrimaryButton("DELETE FOREVER");
        go.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        // A failure updates the error text in place without Render, so the typed password survives
        // for a retry.
        go.Click += async () =>
        {
            if (busy) return;
            busy = true; go.Opacity = 0.5;
            var r = await Account.DeleteAccount(pw.Password);
            busy = false; go.Opacity = 1;
            if (r.Ok)
            {
                Modal.Close();
                Nav.ShowToast("Your account was deleted");
            }
            else
            {
                error = r.Error;
                err.Text = error ?? "";
                err.Visibility = Visibility.Visible;
            }
        };
        Children.Add(go);

        var cancel = Ui.OutlineButton("CANCEL", icon: null, onClick: () =>
        {
            confirmingDelete = false;
            error = null;
            Render();
        });
        cancel.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(cancel);
    }

    private void SignedOut()
    {
        var P = Theme.P;
        if (pairing != null)
        {
            PairingView();
            return;
        }

        Children.Add(Ui.Title(createMode ? "Create your account" : "Sign in"));
        Children.Add(Ui.Body(createMode
            ? "One free account keeps your profiles, favourites and watch progress in sync, and is what you subscribe with on the website."
            : "Sign in to sync your profiles, favourites and watch progress, and to use a plan bought on the website."));

        // Editing the email drops a pending two-factor prompt, since the code belonged to the
        // previous attempt; the re-render restores the email from the field.
        var mail = Field.Text("Email", "you@example.com", email);
        mail.TextChanged += (_, _) =>
        {
            email = mail.Text;
            if (needTotp) { needTotp = false; Render(); }
        };
        Children.Add(Field.Labeled("EMAIL", mail));

        var pw = Field.Password("Password", createMode ? "At least 8 characters" : "Password");
        Children.Add(Field.Labeled("PASSWORD", pw));

        TextBox? totp = null;
        if (needTotp && !createMode)
        {
            totp = Field.Text("Two-factor code", "123456");
            Children.Add(Field.Labeled("TWO-FACTOR CODE", totp));
            Children.Add(Ui.Body("Open your authenticator app and enter the 6-digit code (or a backup code)."));
        }

        TextBox? invite = null;
        CheckBox? age = null;
        if (createMode)
        {
            invite = Field.Text("Invite code", "Optional", inviteCode);
            Children.Add(Field.Labeled("INVITE CODE (OPTIONAL)", invite));
            age = new CheckBox { Content = "I am at least 16 years old", IsChecked = ageOk, Foreground = Theme.Brush(P.TextPrimary) };
            Children.Add(age);
        }

        var err = Ui.Text(error ?? "", 12, "semi", P.Accent, 0, 0, Microsoft.UI.Xaml.TextAlignment.Left);
        err.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        Children.Add(err);

        var go = Ui.PrimaryButton(createMode ? "CREATE ACCOUNT" : "SIGN IN");
        go.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        // Shows the message in place without re-rendering and also stores it, so a later Render
        // keeps showing it.
        void Fail(string m) { error = m; err.Text = m; err.Visibility = Visibility.Visible; }

        // Declared async void so it can serve both as the click handler and the Enter-key handler.
        // Validation happens before busy is set, so a rejected form never dims the button.
        async void Submit()
        {
            if (busy) return;
            ageOk = age?.IsChecked == true;
            inviteCode = invite?.Text ?? "";
            email = mail.Text.Trim();
            // The email must contain '@' and be at least 4 characters after trimming; for example
            // "a@b" (3 characters) fails.
            if (!email.Contains('@') || email.Length < 4) { Fail("Enter a valid email address."); return; }
            // Signup needs at least 8 password characters; login only needs a non-empty password.
            if (pw.Password.Length < (createMode ? 8 : 1)) { Fail(createMode ? "Use a password of at least 8 characters." : "Enter your password."); return; }
            if (createMode && !ageOk) { Fail("Please confirm you are at least 16 years old to create an account."); return; }
            busy = true; go.Opacity = 0.5; err.Visibility = Visibility.Collapsed;
            var r = createMode
                ? await Account.Signup(email, pw.Password, inviteCode, ageOk)
                : await Account.Login(email, pw.Password, totp?.Text);
            busy = false; go.Opacity = 1;
            // If two-factor is required, the form re-renders with the code field and the server's
            // message; any other failure falls back to a generic message when Error is null.
            if (r.Ok) { Modal.Close(); onDone?.Invoke(); Nav.ShowToast("Signed in"); }
            else if (r.TotpRequired) { needTotp = true; error = r.Error; Render(); }
            else Fail(r.Error ?? "Something went wrong. Try again.");
        }

        go.Click += Submit;
        // Pressing Enter in the password box submits the same way as the button.
        pw.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Submit(); };
        Children.Add(go);

        // Google + Apple happen on the website: we hand the pair code to the
        // browser and let the website do the sign in, then link this PC with
        // the same pair flow.
        var web = Ui.OutlineButton("CONTINUE WITH GOOGLE OR APPLE", icon: "globe", onClick: async () =>
        {
            // In signup mode the age box must be ticked before contacting the server, because its
            // value goes into the link URL.
            if (createMode && age?.IsChecked != true) { Fail("Please confirm you are at least 16 years old to create an account."); return; }
            ageOk = age?.IsChecked == true;
            var p = await Account.StartPairing();
            if (p == null) { Fail("Couldn't reach the account server. Check your connection."); return; }
            pairing = p; error = null;
            // Cancelling the earlier wait first means only the latest attempt can act; the older
            // wait returns at the cancellation check below.
            pairCts?.Cancel();
            pairCts = new CancellationTokenSource();
            var url = p.LinkUrl(ageOk);
            // The launch is not awaited; Render then shows PairingView with the code as a fallback
            // if the browser did not open.
            _ = Launcher.LaunchUriAsync(new Uri(url));
            Render();
            var token = pairCts.Token;
            var ok = await Account.WaitForPairing(p, token);
            // After cancellation (the Cancel button, unload or a newer attempt), the result is
            // ignored so it cannot close the modal or change state.
            if (token.IsCancellationRequested) return;
            // A false result is treated as expiry: pairing is cleared and the form returns with a
            // message.
            DispatcherQueue?.TryEnqueue(() =>
            {
                if (ok)
                {
                    Modal.Close();
                    onDone?.Invoke();
                    Nav.ShowToast("Signed in");
                }
                else
                {
                    pairing = null;
                    error = "The link expired. Try again.";
                    Render();
                }
            });
        });
        web.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(web);

        var flip = Ui.OutlineButton(createMode ? "I ALREADY HAVE AN ACCOUNT" : "CREATE A NEW ACCOUNT", icon: null,
            onClick: () => { createMode = !createMode; needTotp = false; error = null; Render(); });
        flip.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(flip);

        var notNow = Ui.OutlineButton("NOT NOW", icon: null, onClick: Modal.Close);
        notNow.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(notNow);
    }

    private void PairingView()
    {
        var P = Theme.P;
        // Only reached from SignedOut when pairing is non-null.
        var p = pairing!;
        Children.Add(Ui.Title("Finish in your browser"));
        Children.Add(Ui.Body($"We opened {Account.Host}/link. Sign in with Google or Apple there to link this PC. If it didn't open, go to that page and enter this code:"));
        var codeT = Ui.Text(p.DisplayCode, 30, "extra", null, 0.16, 0, Microsoft.UI.Xaml.TextAlignment.Left);
        Children.Add(Ui.Card(codeT, P.Surface2, 14, P.Border,
            new Microsoft.UI.Xaml.Thickness(18, 14, 18, 14)));
        Children.Add(Ui.Text("Waiting for you to approve…", 12, "semi", P.TextSecondary, 0, 0, Microsoft.UI.Xaml.TextAlignment.Left));
        // Reopens the same pairing URL with the current ageOk and does not restart the wait.
        var open = Ui.OutlineButton("OPEN THE PAGE AGAIN", icon: "globe", onClick: () => Launcher.LaunchUriAsync(new Uri(p.LinkUrl(ageOk))));
        open.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(open);
        var cancel = Ui.OutlineButton("CANCEL", icon: null, onClick: () =>
        {
            // Stops the wait, so the pending browser handler returns without acting, then
            // re-renders the sign-in form.
            pairCts?.Cancel();
            pairing = null;
            error = null;
            Render();
        });
        cancel.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        Children.Add(cancel);
    }
}
