/*
 * Builds and shows a modal action sheet for one poster item. It has a header with the item's art,
 * name and content type, then one tappable row per action, then a full-width cancel button.
 * Present reads the item's favourite and hidden state from AppState when it opens, and that state
 * decides each row's label and what the row does. Pressing a row closes the modal, then runs the
 * action. The favourite and hide actions then call onChanged so the caller can refresh.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using EvveTec.Core;

namespace EvveTec.Ui;

/// <summary>
/// One branded action panel for any tile or channel: favourite/remove, hide/unhide,
/// and (for VOD) jump to the title's detail. Built for touch as much as the
/// remote — every row is a real button.
/// </summary>
public sealed record MenuAction(string Label, Action OnPress, string? Hint = null, bool Accent = false);

public static class ItemMenu
{
    /// <summary>
    /// The "GO TO TITLE" row appears only for non-live items and only when onOpen is supplied.
    /// </summary>
    public static void Present(PosterItem item, Action? onChanged = null, Action? onOpen = null)
    {
        var key = AppState.KeyOf(item.Kind, item.Id);
        var fav = AppState.IsFavorite(item.Kind, item.Id);
        // Hidden status is a key match against the Hidden list, so an item counts as hidden only
        // if its kind and id produce the same key.
        var hid = AppState.Hidden.Any(h => h.Key == key);
        var live = item.Kind == ContentKind.Live;

        var actions = new List<MenuAction>
        {
            new(fav ? "REMOVE FROM FAVOURITES" : "ADD TO FAVOURITES", () => {
                // The entry stores the tile's name, logo, parent and URL along with the key.
                AppState.ToggleFavorite(new FavoriteEntry { Key = key, Kind = item.Kind, Id = item.Id,
                    Name = item.Name, Logo = item.Logo, ParentId = item.ParentId, Url = item.Url });
                onChanged?.Invoke();
            }, fav ? "SAVED" : null),
            new(hid ? "UNHIDE" : (live ? "HIDE THIS CHANNEL" : "HIDE FROM THIS ROW"), () => {
                // The label and the branch both use hid as read when the sheet opened, so a stale
                // sheet still acts on that earlier state.
                if (hid) AppState.UnhideItem(key);
                else AppState.HideItem(new HiddenEntry { Key = key, Kind = item.Kind, Id = item.Id, Name = item.Name });
                onChanged?.Invoke();
            }),
        };
        // Accent is true here, so this row is drawn in the theme's accent colour.
        if (!live && onOpen != null) actions.Add(new("GO TO TITLE", onOpen, null, true));

        // ── Composition: a small poster header (art left, title + type right), a hairline,
        //    then the action rows. All inside one modal that fits the content. ──
        var kindLabel = item.Kind switch
        {
            ContentKind.Live => "CHANNEL",
            ContentKind.Movie => "MOVIE",
            ContentKind.Series => "SERIES",
            _ => "EPISODE",
        };

        // Channels are wide 16:9 tiles; VOD is a 2:3 portrait poster.
        int headW = live ? 56 : 42, headH = live ? 40 : 60;

        var head = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 0, 0, 14) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        // The poster header measures 56×40 for a channel and 42×60 for VOD, with corner radius 10.
        head.Children.Add(Ui.Poster(item.Logo, headW, headH, 10, item.Name));
        var headText = Ui.VStack(4, new[] {
            Ui.Text(item.Name, 15, "extra", null, -0.01, 2),
            Ui.Text(kindLabel, 9, "extra", Theme.P.TextSecondary, 0.10),
        });
        Grid.SetColumn(headText, 1);
        head.Children.Add(headText);

        var sp = new StackPanel { Spacing = 0 };
        sp.Children.Add(head);
        sp.Children.Add(Ui.Rule(Theme.P.BorderStrong, 2));

        foreach (var a in actions)
        {
            var row = new Grid { Padding = new Thickness(0, 15, 0, 15) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Ui.Text(a.Label, 13, "extra", a.Accent ? Theme.P.Accent : Theme.P.TextPrimary, 0.03));
            // Only the favourite row can have a hint ("SAVED"), and only when the item is already
            // a favourite.
            if (a.Hint != null)
            {
                var hint = Ui.Text(a.Hint, 10, "semi", Theme.P.TextTertiary, 0.06);
                Grid.SetColumn(hint, 1);
                row.Children.Add(hint);
            }
            var tap = new Tap(row, 0.82);
            var act = a.OnPress;
            // The sheet is closed before the action runs.
            tap.Click += () => { Modal.Close(); act(); };
            tap.Named(a.Label);
            sp.Children.Add(tap);
            // A hairline rule follows each row, including the last one, before the cancel button.
            sp.Children.Add(Ui.Rule(null, 1));
        }
        var cancel = Ui.OutlineButton("CANCEL", null, Modal.Close);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        cancel.Margin = new Thickness(0, 16, 0, 0);
        sp.Children.Add(cancel);

        Modal.Show(sp, width: 400);
    }
}
