/*
 * Builds the trial-ended screen as a centred column that is rebuilt from scratch on every Render
 * call, with content that depends on whether an account is linked. Account.Changed triggers a
 * re-render through the dispatcher queue; the handler is added in the constructor and removed on
 * Unloaded. Two fields, note and checking, carry state from one render to the next. The check
 * button sets checking, clears note and renders, then awaits license validation and claiming
 * before it stores the outcome and renders again. The continue-free button appears in both
 * branches and calls the action supplied by the caller.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvveTec.Core;

namespace EvveTec.Ui;

/// <summary>
/// Shown when the free trial ends: EvveTec reverts to the free tier. "Continue free" lets the
/// user browse free content from the start page; subscribing turns Premium back on.
/// </summary>
public sealed class TrialEndedPage : Grid
{
    private const string PayUrl = "https://portal.example/account";

    private readonly Grid content = new();
    private readonly Action continueFree;

    /// <summary>The check result shown under the buttons.</summary>
    private string? note;
    /// <summary>
    /// True only while a subscription check is running. It switches the button label to CHECKING
    /// and blocks a second check from starting.
    /// </summary>
    private bool checking;

    public TrialEndedPage(Action continueFree)
    {
        this.continueFree = continueFree;
        Background = Theme.Brush(Theme.P.Bg);
        Children.Add(content);

        // Account changes while this screen is up re-render it.
        Account.Changed += OnChanged;
        Unloaded += delegate { Account.Changed -= OnChanged; };

        Render();
    }

    /// <summary>
    /// Render is queued on this element's dispatcher instead of being called directly. If
    /// DispatcherQueue is null, the change is not rendered.
    /// </summary>
    private void OnChanged() => DispatcherQueue?.TryEnqueue(Render);

    public void Render()
    {
        // Everything is recreated from the current field and account values, so no control from an
        // earlier render stays on screen.
        content.Children.Clear();
        var p = Theme.P;

        var col = new StackPanel { Spacing = 16, Width = 470, HorizontalAlignment = HorizontalAlignment.Center };
        col.Children.Add(Ui.Kicker("FREE TRIAL ENDED", p.Accent));

        if (Account.IsLinked)
        {
            // Signed in already: subscribing on the website with this account turns Premium back on.
            col.Children.Add(Ui.Title("Subscribe to keep Premium"));
            col.Children.Add(Ui.Body(
                $"You're signed in as {Account.Email}. Pick a plan on the website with this same " +
                "account. Your trial is already locked to it, so EvveTec switches back on by itself " +
                "as soon as the payment goes through."));

            var web = Ui.PrimaryButton("SUBSCRIBE ON WEBSITE", "globe", () => Windows.System.Launcher.LaunchUriAsync(new Uri(PayUrl)));
            web.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(web);

            var check = Ui.OutlineButton(checking ? "CHECKING…" : "I'VE SUBSCRIBED - CHECK NOW",
                onTap: async () =>
                {
                    // Ignores taps while a check is running, because the button is rebuilt and
                    // stays tappable.
                    if (checking) return;
                    // Renders before awaiting so the CHECKING label appears and any old note is
                    // cleared while the check runs.
                    checking = true; note = null; Render();
                    await License.Validate();
                    await LicenseSync.ClaimIfNeeded();
                    var licensed = License.Current;
                    // Cleared before the final Render so the button label returns to its normal
                    // text.
                    checking = false;
                    // A non-null result that's still not valid means "subscription not found yet".
                    if (licensed == null) note = "Couldn't reach the server. Check your connection and try again.";
                    else if (!License.IsValid(licensed)) note = "No active subscription found for this account yet. If you just paid, wait a few seconds and try again.";
                    Render();
                });
            check.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(check);

            col.Children.Add(Ui.Text(PayUrl.Replace("https://", ""), 11, "regular", p.TextTertiary, align: TextAlignment.Center));
        }
        else
        {
            col.Children.Add(Ui.Title("Create an account to continue"));
            col.Children.Add(Ui.Body(
                "Your free month is over. Make a free account and your trial is locked to it, then " +
                "subscribe on the website to turn Premium back on. The account also keeps your " +
                "profiles, favourites and watch progress in sync."));

            var create = Ui.PrimaryButton("CREATE ACCOUNT", onTap: () => Modal.Show(new AccountPanel(startWithSignup: true)));
            create.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(create);

            var signIn = Ui.OutlineButton("I ALREADY HAVE AN ACCOUNT", onTap: () => Modal.Show(new AccountPanel(startWithSignup: false)));
            signIn.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(signIn);
        }

        // A note from the latest check takes priority. When note is null, such as after a
        // successful check, a linked account still shows LicenseSync.LastError if one is set.
        var why = note ?? (Account.IsLinked ? LicenseSync.LastError : null);
        if (why != null)
        {
            col.Children.Add(Ui.Text(why, 12, "semi", p.Accent, align: TextAlignment.Center));
        }

        var free = Ui.OutlineButton("CONTINUE FREE (WITH ADS)", onTap: continueFree);
        free.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The extra top margin separates the free option from the account actions above it.
        free.Margin = new Thickness(0, 14, 0, 0);
        col.Children.Add(free);

        content.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Grid { Padding = new Thickness(24, 80, 24, 60), Children = { col } },
        });
    }
}
