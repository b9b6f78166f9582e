/*
 * Shows a full-screen overlay whose single inner grid switches between a profile list and an
 * add/edit wizard. The list shows one card per profile. EDIT and USE go through a PIN prompt when
 * the profile has a PIN, and there are shortcuts to the guide and to a one-off URL player in a
 * modal. The wizard copies a profile's values, or defaults, into the page's draft fields. Each
 * control writes back into those fields, and clicking an avatar or provider redraws the whole
 * wizard from them. Saving checks the input, then adds or updates the profile, saves all profiles
 * and returns to the list.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using EvveTec.Core;
using W = Windows.UI;

namespace EvveTec.Ui;

/// The profiles overlay: list, add, edit (name/avatar/playlist/kids/PIN) and delete — with
/// PIN gates and seat limits — plus "stream a URL".
public sealed class ProfilesPage : Grid
{
    /// <summary>
    /// Callback from the host that dismisses the overlay; it is called after switching profile and
    /// before leaving for the guide, a provider form or the player.
    /// </summary>
    private readonly Action close;
    /// <summary>
    /// The only child of the page; each view clears and refills it, so drawing one view removes the
    /// other, including the list's close button.
    /// </summary>
    private readonly Grid content = new();
    /// <summary>
    /// Profile open in the wizard; null means SAVE creates a new profile and no delete button is
    /// shown.
    /// </summary>
    private Profile? editing;
    private bool wizard;
    /// <summary>
    /// Draft values live in fields rather than in the controls, so redrawing the wizard after an
    /// avatar or provider click keeps the typed name and PIN.
    /// </summary>
    private string name = "", avatar = Theme.AvatarColors[0], pin = "";
    private bool isKids;
    /// <summary>
    /// May stay null when the profile has none and no playlist is active; then no provider row is
    /// selected and the list card reads "NO PROVIDER".
    /// </summary>
    private string? playlistId;

    public ProfilesPage(Action close)
    {
        this.close = close;
        Background = Theme.Brush(Theme.P.Bg);
        Children.Add(content);
        // The overlay always opens on the list view.
        RenderList();
    }

    // ── List ───────────────────────────────────────────────────────────────
    private void RenderList()
    {
        wizard = false;
        content.Children.Clear();
        var p = Theme.P;
        var col = new StackPanel { Spacing = 14, Width = 560, HorizontalAlignment = HorizontalAlignment.Center };
        col.Children.Add(Ui.Text("EVVETEC", 11, "extra", p.Accent, 0.14, 0, TextAlignment.Left));
        col.Children.Add(Ui.Text("Who's watching?", 34, "extra", null, -0.03, 0, TextAlignment.Left));

        foreach (var prof in AppState.Profiles)
        {
            // The active profile is matched by Id, not by reference.
            var active = AppState.ActiveProfile?.Id == prof.Id;
            // Four columns: avatar, a stretching name and details column, EDIT, then either USE or
            // the ACTIVE badge.
            var row = new Grid { Padding = new Thickness(16, 14, 16, 14), ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Avatar
            var avatarEl = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 48, Height = 48, CornerRadius = new CornerRadius(24),
                Background = Theme.Brush(prof.Avatar ?? p.Accent),
                Child = Ui.Also(Ui.Text(string.IsNullOrEmpty(prof.Name) ? "?" : prof.Name[..1].ToUpperInvariant(), 20, "extra", "#ffffff", 0, 1, TextAlignment.Center),
                               tb => { tb.HorizontalAlignment = HorizontalAlignment.Center; tb.VerticalAlignment = VerticalAlignment.Center; })
            };
            // The avatar circle shows the name's first character in upper case, or "?" for an
            // empty name, on the profile colour or the accent colour when none is set.
            row.Children.Add(avatarEl);

            // Name + meta
            var pl = AppState.Playlists.FirstOrDefault(x => x.Id == prof.PlaylistId);
            // For example, a kids profile on a playlist named "Home" with a PIN reads "KIDS · HOME
            // · PIN"; an unmatched playlist id reads "NO PROVIDER".
            var info = Ui.VStack(3,
                Ui.Text(prof.Name, 15, "extra", null, -0.01, 1, TextAlignment.Left),
                Ui.Text((prof.IsKids ? "KIDS" : "ADULT") + " · " + (pl?.Name ?? "No provider").ToUpperInvariant() +
                        (string.IsNullOrEmpty(prof.Pin) ? "" : " · PIN"), 9, "extra", p.TextSecondary, 0.08, 1, TextAlignment.Left));
            info.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            // EDIT goes through Edit, so a PIN-protected profile asks for its PIN before the
            // wizard opens.
            var edit = Ui.OutlineButton("EDIT", onClick: () => Edit(prof));
            edit.Padding = new Thickness(14, 8, 14, 8);
            edit.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(edit, 2);
            row.Children.Add(edit);

            // The current profile gets a badge instead of USE, so it can't be switched to again.
            if (!active)
            {
                var use = Ui.PrimaryButton("USE", onClick: () => Use(prof));
                use.Padding = new Thickness(18, 8, 18, 8);
                use.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(use, 3);
                row.Children.Add(use);
            }
            else
            {
                var badge = Ui.Text("ACTIVE", 9, "extra", p.Live, 0.1, 0, TextAlignment.Left);
                badge.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(badge, 3);
                row.Children.Add(badge);
            }

            // The active card is highlighted with the soft accent fill and an accent border.
            col.Children.Add(Ui.Card(row, active ? p.AccentSoft : p.Surface1, 18, active ? p.Accent : p.Border));
        }

        var add = Ui.OutlineButton("+ ADD PROFILE", onClick: () =>
        {
            // The first profile can always be added; once one exists, each further profile needs
            // Tier.Guard to allow multiple profiles, or the click does nothing.
            if (AppState.Profiles.Count >= 1 && !Tier.Guard(Feature.MultiProfile)) return;
            OpenWizard(null);
        });
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        add.Height = 50;
        col.Children.Add(add);
        col.Children.Add(Ui.Also(Ui.Text("WITHOUT SWITCHING", 9, "extra", p.TextTertiary, 0.12, 0, TextAlignment.Left),
                                tb => tb.Margin = new Thickness(0, 14, 0, 0)));
        // Goes to the guide without changing the active profile, closing the overlay first.
        var tv = Ui.OutlineButton("TV GUIDE", "calendar", () => { close(); Nav.GoTab(Tab.Guide); });
        var url = Ui.OutlineButton("STREAM A URL", "play", StreamUrl);
        col.Children.Add(Ui.HStack(10, tv, url));

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Grid { Padding = new Thickness(24, 50, 24, 50),
                Children = { col } } };
        content.Children.Add(scroll);
        var closeButton = Ui.OutlineButton("CLOSE", "close", close);
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        closeButton.VerticalAlignment = VerticalAlignment.Top;
        closeButton.Margin = new Thickness(24);
        content.Children.Add(closeButton);
    }

    private void Use(Profile p)
    {
        // The entry must match the stored PIN exactly; only on a match is the profile switched and
        // the overlay closed.
        if (!string.IsNullOrEmpty(p.Pin)) Pin.Prompt("ENTER PROFILE PIN", e => e == p.Pin, () => { AppState.SwitchProfile(p.Id); close(); });
        else { AppState.SwitchProfile(p.Id); close(); }
    }

    private void Edit(Profile p)
    {
        // Same PIN gate as Use, but a match opens the wizard filled with this profile.
        if (!string.IsNullOrEmpty(p.Pin)) Pin.Prompt("ENTER PROFILE PIN", e => e == p.Pin, () => OpenWizard(p));
        else OpenWizard(p);
    }

    private void StreamUrl()
    {
        var url = Field.Text("Stream URL", "https://…/stream.m3u8");
        var play = Ui.PrimaryButton("PLAY", "play", () =>
        {
            var u = url.Text.Trim();
            // Only an absolute URI passes; a relative entry such as "stream.m3u8" shows the toast
            // and leaves the modal open.
            if (!Uri.TryCreate(u, UriKind.Absolute, out _)) { Nav.ShowToast("Enter a full http(s):// stream address"); return; }
            // Both the modal and the overlay close before the player opens.
            Modal.Close(); close();
            // The target is a live item with the fixed id "adhoc", titled by the URL's host;
            // nothing is added to the playlists or profiles.
            Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Live, Id = "adhoc", Name = new Uri(u).Host, Url = u });
        });
        play.HorizontalAlignment = HorizontalAlignment.Stretch;
        Modal.Show(Ui.VStack(14, Ui.Title("Stream a URL", 22), Ui.Body("Plays a single stream. Nothing is saved."), url, play), 440);
    }

    // ── Add / edit wizard ──────────────────────────────────────────────────
    private void OpenWizard(Profile? p)
    {
        // A new profile's colour cycles by profile count, for example 3 existing profiles and 5
        // colours give index 3, and 5 profiles wrap back to index 0.
        editing = p; name = p?.Name ?? ""; avatar = p?.Avatar ?? Theme.AvatarColors[AppState.Profiles.Count % Theme.AvatarColors.Length];
        // A new profile starts on the active playlist, or on none if there is no active playlist.
        isKids = p?.IsKids ?? false; pin = p?.Pin ?? ""; playlistId = p?.PlaylistId ?? AppState.ActivePlaylist?.Id;
        RenderWizard();
    }

    /// <summary>
    /// Rebuilds every control from the draft fields, so any click that changes a selection simply
    /// calls this again.
    /// </summary>
    private void RenderWizard()
    {
        wizard = true;
        content.Children.Clear();
        var p = Theme.P;
        var col = new StackPanel { Spacing = 14, Width = 480, HorizontalAlignment = HorizontalAlignment.Center };
        col.Children.Add(Ui.Text(editing == null ? "New profile" : "Edit profile", 26, "extra", null, -0.03, 0, TextAlignment.Left));
        var nameF = Field.Text("Profile name", "Living room", name);
        // Keeps the name field in step with each keystroke so a redraw doesn't lose it.
        nameF.TextChanged += (_, _) => name = nameF.Text;
        col.Children.Add(Field.Labeled("PROFILE NAME", nameF));

        // Avatars
        var avatars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        foreach (var c in Theme.AvatarColors)
        {
            // The selected swatch gets a check icon and a primary-text border; the others keep a
            // transparent 2px border so every swatch stays the same size.
            var sel = avatar == c;
            var swatch = new Tap(sel ? Ui.Icon("check", 14, "#ffffff") : null, 0.82) { Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = Theme.Brush(c), BorderBrush = Theme.Brush(sel ? p.TextPrimary : "transparent"), BorderThickness = new Thickness(2) }.Named("Avatar colour");
            swatch.Click += () => { avatar = c; RenderWizard(); };
            avatars.Children.Add(swatch);
        }
        col.Children.Add(Field.Labeled("AVATAR COLOUR", avatars));

        // Playlist
        var lists = new StackPanel { Spacing = 8 };
        foreach (var pl in AppState.Playlists)
        {
            // The id is copied to a local so each row's click handler keeps its own playlist.
            var id = pl.Id; var sel = playlistId == id;
            var row = new Tap(Ui.HStack(10, Ui.Icon(sel ? "check" : "tv", 14, sel ? p.Accent : p.TextSecondary),
                Ui.Text(pl.Name, 13, "bold", sel ? p.Accent : null, 0, 1, TextAlignment.Left)), 0.82)
            { BorderBrush = Theme.Brush(sel ? p.Accent : p.Border), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 11, 14, 11) }.Named(pl.Name);
            row.Click += () => { playlistId = id; RenderWizard(); };
            lists.Children.Add(row);
        }
        // Closes the overlay without saving the draft profile.
        var addList = Ui.OutlineButton("ADD A PROVIDER", "add", () => { close(); Nav.AddProvider(); });
        addList.HorizontalAlignment = HorizontalAlignment.Left;
        lists.Children.Add(addList);
        col.Children.Add(Field.Labeled("PROVIDER", lists));

        // The toggle writes isKids directly; no redraw is needed.
        col.Children.Add(Rows.Toggle("Kids profile", "Locks this profile to family-safe categories.", isKids, v => isKids = v, true));
        var pinF = Field.Password("Profile PIN", "Optional 4-digit PIN");
        pinF.Password = pin;
        pinF.PasswordChanged += (_, _) => pin = pinF.Password;
        col.Children.Add(Field.Labeled("PROFILE PIN", pinF));
        // The error line stays collapsed until a SAVE check fails.
        var err = Ui.Text("", 12, "semi", p.Danger, 0, 0, TextAlignment.Left);
        err.Visibility = Visibility.Collapsed;
        col.Children.Add(err);

        var save = Ui.PrimaryButton("SAVE", onClick: () =>
        {
            // Checks run in order: a blank or whitespace-only name is reported first, then the
            // PIN.
            if (string.IsNullOrWhiteSpace(name)) { err.Text = "Give this profile a name."; err.Visibility = Visibility.Visible; return; }
            // An empty PIN is allowed; otherwise it must be exactly 4 digits, so "123" or "12a4"
            // is rejected; char.IsDigit also accepts non-ASCII decimal digits.
            if (pin.Length > 0 && (pin.Length != 4 || !pin.All(char.IsDigit))) { err.Text = "A profile PIN must be exactly 4 digits."; err.Visibility = Visibility.Visible; return; }
            if (editing == null)
            {
                // The name is saved trimmed, so "  Den " becomes "Den".
                var profile = new Profile { Name = name.Trim(), Avatar = avatar, IsKids = isKids, Pin = Util.Nz(pin), PlaylistId = playlistId };
                AppState.Profiles.Add(profile);
                // Only newly created profiles are reported to Sync here; edits are changed in
                // place.
                Sync.ProfileCreated(profile);
            }
            else { editing.Name = name.Trim(); editing.Avatar = avatar; editing.IsKids = isKids; editing.Pin = Util.Nz(pin); editing.PlaylistId = playlistId; }
            // Both paths save all profiles and then go back to the list.
            AppState.SaveProfiles();
            RenderList();
        });
        save.HorizontalAlignment = HorizontalAlignment.Stretch;
        col.Children.Add(save);
        var cancel = Ui.OutlineButton("CANCEL", onClick: RenderList);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        col.Children.Add(cancel);
        if (editing != null)
        {
            var del = Ui.OutlineButton("DELETE PROFILE", onClick: () =>
            {
                // The last remaining profile can't be deleted.
                if (AppState.Profiles.Count <= 1) Modal.Message("Can't remove", "At least one profile must remain.");
                else
                {
                    // The profile is captured here so the later confirm callback deletes this
                    // profile, whatever editing holds by then.
                    var target = editing!;
                    // Depending on the delete-lock setting, a PIN may be asked for before the
                    // confirm dialog; the message says removal also reaches the account when the
                    // profile has a RemoteId.
                    Pin.Require(AppState.Settings.ProfileDeletePinLock, () =>
                        Modal.Confirm("Delete profile", $"Delete “{target.Name}”? Its favourites and watch progress are removed" +
                            (target.RemoteId != null ? ", here and from your account." : " from this PC."),
                            "DELETE", () => { AppState.RemoveProfile(target); RenderList(); }, danger: true), "ENTER PIN TO CONTINUE");
                }
            });
            del.HorizontalAlignment = HorizontalAlignment.Stretch;
            del.BorderBrush = Theme.Brush("rgba(236,48,19,0.5)");
            col.Children.Add(del);
        }
        // Same scrolling, padded layout as the list view.
        content.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Grid { Padding = new Thickness(24, 50, 24, 50), Children = { col } } });
    }
}
