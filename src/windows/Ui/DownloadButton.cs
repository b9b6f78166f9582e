using Microsoft.UI.Xaml;
using EvveTec.Core;

namespace EvveTec.Ui;

/// <summary>
/// A Tap that shows the live download state for one item (Download / progress ring / Paused /
/// Downloaded / Failed) and re-renders on Downloads.Changed. `entry` is supplied by the caller
/// so the item's current state is read on every refresh.
/// Set <paramref name="box"/> for a standalone round action button; 0 keeps the compact
/// bare-icon button.
/// </summary>
public sealed class DownloadButton : Tap
{
    /// <summary>
    /// Called on every refresh and every press, so the state shown and the state handed to onPress
    /// are current.
    /// </summary>
    private readonly Func<DownloadEntry> entry;
    private readonly string idleLabel;
    private readonly double iconSize, ringSize;
    private readonly Action<DownloadEntry> onPress;

    public DownloadButton(Func<DownloadEntry> entry, Action<DownloadEntry> onPress, string idleLabel,
                          double iconSize, double ringSize, double box = 0)
    {
        this.entry = entry;
        this.onPress = onPress;
        this.idleLabel = idleLabel;
        this.iconSize = iconSize;
        this.ringSize = ringSize;
        if (box > 0)
        {
            Width = box;
            Height = box;
            // Fully round: equal sides and a corner radius of half a side make a circle.
            CornerRadius = new CornerRadius(box / 2);
            BorderBrush = Theme.Brush(Theme.P.BorderStrong);
            BorderThickness = new Thickness(1);
        }
        else Padding = new Thickness(4);
        // The entry is read at press time, not taken from the last refresh.
        Click += () => this.onPress(this.entry());
        // Subscribed only while loaded so the static event doesn't keep unloaded buttons alive.
        // The Refresh here catches changes missed while unloaded.
        Loaded += delegate { Downloads.Changed += OnChanged; Refresh(); };
        Unloaded += delegate { Downloads.Changed -= OnChanged; };
        // Draws the initial glyph before the button is in the tree.
        Refresh();
    }

    /// <summary>
    /// Downloads.Changed may be raised off the UI thread; the refresh is moved onto this button's
    /// queue.
    /// </summary>
    private void OnChanged() => DispatcherQueue?.TryEnqueue(Refresh);

    private void Refresh()
    {
        var e = entry();
        Child = Ui.DownloadGlyph(e, iconSize, ringSize);
        // Name the button while it's a button: the icon's meaning depends on whether an entry
        // exists and what state it's in (a bare down-arrow reads like "scroll to the bottom").
        Named(Ui.DownloadLabel(e, idleLabel));
    }
}

/// <summary>
/// The things a Download button can do with an existing entry, shared by the places that show
/// a download button.
/// </summary>
public static class DownloadActions
{
    /// <summary>
    /// Existing → toggle its pause state (retry when failed, a “saved” notice when already on the
    /// drive). None yet → start `make()` — a builder, so only the item you actually press for
    /// is built.
    /// </summary>
    public static void Toggle(DownloadEntry? existing, Func<DownloadEntry> make)
    {
        if (existing == null)
        {
            // The block applies only to starting new downloads, and make() is not called when
            // blocked. Existing entries can still be paused, resumed or retried.
            if (Tier.DownloadBlocked()) return;
            Downloads.Start(make());
            return;
        }
        // Any status not listed here does nothing.
        switch (existing.Status)
        {
            case DownloadStatus.Failed: Downloads.Retry(existing.Key); break;
            case DownloadStatus.Downloading: Downloads.Pause(existing.Key); break;
            case DownloadStatus.Paused: Downloads.Resume(existing.Key); break;
            case DownloadStatus.Completed: Nav.ShowToast("Downloaded - manage downloads from Settings → Downloads."); break;
        }
    }
}
