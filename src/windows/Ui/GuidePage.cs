/*
 * Shows the active provider's live channels in a virtualised list, each row with a horizontal
 * strip of coming programmes. OnShown checks the Epg feature, and then LoadAsync fetches the
 * channels once: from Xtream when credentials exist, otherwise from the M3U playlist. It filters
 * out adult and hidden channels, and Render builds the page. Guide data is fetched lazily: a row
 * coming into view calls Request, which queues its channel id once, and Pump keeps at most three
 * FetchNowNext calls running. Each result fills the row's strip on the UI thread. The generation
 * counter ties every async result to the load that started it, so results from an earlier provider
 * are dropped. Clicking a channel or any programme opens the player on that channel.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls;
using EvveTec.Core;

namespace EvveTec.Ui;

/// <summary>The TV guide: every live channel of the active provider with its coming programmes.
/// A programme plays its channel. Locked on the free tier.</summary>
public sealed class GuidePage : Grid
{
    /// <summary>
    /// Replaced on each load, never changed in place. Fill looks channels up in this list.
    /// </summary>
    List<Channel> channels = new();
    bool loading, initialised;
    string? err;

    /// <summary>
    /// The now/next data fetched so far, per channel id. It survives re-renders and is cleared only
    /// by LoadAsync.
    /// </summary>
    readonly Dictionary<string, NowNext> guide = new();
    /// <summary>
    /// Strips of the rows currently shown. ElementClearing removes an entry, so a late result does
    /// not draw into a recycled element.
    /// </summary>
    readonly Dictionary<string, StackPanel> strips = new();
    /// <summary>
    /// Ids already queued or fetched in this load. Rows scrolling in and out again do not repeat a
    /// request.
    /// </summary>
    readonly HashSet<string> wanted = new();
    readonly Queue<string> queue = new();
    /// <summary>
    /// inflight counts running fetches, capped at 3 by Pump. generation goes up on each load and
    /// marks stale results.
    /// </summary>
    int inflight, generation;

    /// <summary>
    /// The same repeater is reused across renders and moved into each new root panel.
    /// </summary>
    readonly ItemsRepeater list = new() { Layout = new StackLayout { Spacing = 6 } };
    readonly ScrollViewer main = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    public GuidePage()
    {
        Background = Theme.Brush(Theme.P.Bg);
        // The factory builds a row for each Channel item and an empty Grid for anything else.
        list.ItemTemplate = new RowFactory(o => o is Channel c ? BuildRow(c) : new Grid());
        // Guide data is asked for as rows come into view, a few requests at a time.
        list.ElementPrepared += (_, e) => { if (e.Element is FrameworkElement { Tag: Channel ch }) Request(ch.Id); };
        // Dropping the strip means Fill only ever targets rows that are currently shown.
        list.ElementClearing += (_, e) => { if (e.Element is FrameworkElement { Tag: Channel ch }) strips.Remove(ch.Id); };
        Children.Add(main);
        // The event may come from another thread, so the work is queued onto the UI thread.
        // Resetting initialised makes the next OnShown reload. The reload happens at once only
        // while the page is in the visual tree.
        AppState.PlaylistChanged += () => DispatcherQueue?.TryEnqueue(() => { initialised = false; if (Parent != null) OnShown(); });
        // The first render comes before any load, so the page shows the "add a provider" state or
        // an empty list until OnShown.
        Render();
    }

    public void OnShown()
    {
        // The feature is checked on every show. The locked view replaces the content but keeps the
        // loaded data.
        if (!Tier.Guard(Feature.Epg)) { RenderLocked(); return; }
        // Already loaded: this re-renders from the cached channels and guide without fetching
        // again.
        if (initialised) { Render(); return; }
        // The load runs without being awaited. Its own catch and finally handle errors and the
        // final render.
        initialised = true; _ = LoadAsync();
    }

    async Task LoadAsync()
    {
        // The playlist and credentials are read once, so a change during the awaits below does not
        // mix two providers. The new generation makes any earlier load and pending guide fetches
        // stale.
        var pl = AppState.ActivePlaylist; var creds = AppState.Creds; int gen = ++generation;
        // loading is true only when there is a playlist, so Render shows the spinner only in that
        // case. Without a playlist it shows the "add a provider" prompt.
        guide.Clear(); wanted.Clear(); queue.Clear(); channels = new(); err = null; loading = pl != null; Render();
        if (pl == null) return;
        try
        {
            // Xtream credentials give the channel list through the API. Otherwise the playlist's
            // M3U text is downloaded and parsed.
            var all = creds != null ? await Xtream.FetchStreams(creds) : Providers.ParseM3U(await Providers.FetchM3UText(pl));
            // hidden holds keys in the form "live:{id}", which are checked in the filter below.
            bool hide = Adult.ShouldHide(); var hidden = AppState.HiddenKeys(); var adultCats = new HashSet<string>();
            if (hide && creds != null)
            {
                var cats = await Xtream.FetchCategories(creds);
                // The adult categories are the ones that Adult.Filter, called with true, does not
                // return. Only Xtream providers have categories, so M3U channels are filtered by
                // name alone.
                adultCats = cats.Except(Adult.Filter(cats, c => c.Name, true)).Select(c => c.Id).ToHashSet();
            }
            // A newer load started while this one awaited, so its results are dropped and that
            // load renders instead.
            if (gen != generation) return;
            // Channels are matched on their name plus group title. A channel with no category is
            // checked against "", which no category id set here can contain.
            channels = Adult.Filter(all, c => c.Name + " " + c.GroupTitle, hide)
                .Where(c => !adultCats.Contains(c.CategoryId ?? "") && !hidden.Contains("live:" + c.Id)).ToList();
        }
        catch (Exception e) { if (gen == generation) err = Providers.Describe(e); }
        finally { if (gen == generation) { loading = false; Render(); } }
    }

    /// <summary>
    /// Without Xtream credentials nothing is fetched, and the row keeps "This provider sends no
    /// guide." If Add returns false the id was already requested, so nothing is queued.
    /// </summary>
    void Request(string id) { if (AppState.Creds != null && wanted.Add(id)) { queue.Enqueue(id); Pump(); } }
    void Pump()
    {
        // The generation is read now, so a reload before a fetch returns makes its result stale.
        var creds = AppState.Creds; if (creds == null) return;
        int gen = generation;
        // At most three requests run at a time. Each finished one calls Pump again to start the
        // next id in the queue.
        while (inflight < 3 && queue.Count > 0)
        {
            var id = queue.Dequeue(); inflight++;
            _ = Task.Run(async () =>
            {
                // A failed fetch stores a default NowNext, so the row leaves "Loading guide…" and
                // the id is not retried in this load.
                NowNext nn; try { nn = await Epg.FetchNowNext(creds, id, 8); } catch { nn = new(); }
                DispatcherQueue.TryEnqueue(() =>
                {
                    // The count goes down even for stale results, so a reload does not lose slots.
                    inflight--;
                    // The result is stored, and drawn only if its row is still shown. A row shown
                    // later picks it up through Fill in BuildRow.
                    if (gen == generation) { guide[id] = nn; if (strips.TryGetValue(id, out var strip)) Fill(strip, id); }
                    Pump();
                });
            });
        }
    }

    /// <summary>
    /// Xtream providers get the API stream URL. M3U channels use their direct URL, or the id itself
    /// when there is none.
    /// </summary>
    void Play(Channel ch) => Nav.OpenPlayer(new PlayTarget { Kind = ContentKind.Live, Id = ch.Id, Name = ch.Name, Logo = ch.Logo,
        Url = AppState.Creds is { } c ? Xtream.StreamUrl(c, ch) : (ch.DirectUrl ?? ch.Id) });

    // ---- render ----
    UIElement BuildRow(Channel ch)
    {
        var p = Theme.P;
        // Tag holds the channel, so the ElementPrepared and ElementClearing handlers can find its
        // id.
        var row = new Grid { Tag = ch, ColumnSpacing = 14, Padding = new(12, 10, 12, 10), CornerRadius = new(12), Background = Theme.Brush(p.Surface1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var name = Ui.Text(ch.Name, 13, "extra", null, 0, 2); name.MaxWidth = 170; name.VerticalAlignment = VerticalAlignment.Center;
        var head = new Tap(Ui.HStack(10, Ui.Poster(ch.Logo, 40, 40, 8, ch.Name), name)).Named("Play " + ch.Name);
        head.Click += () => Play(ch);
        row.Children.Add(head);
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The strip is registered before it is filled, so a fetch that returns later can find it.
        // Filling at once shows cached data or the placeholder.
        strips[ch.Id] = strip; Fill(strip, ch.Id);
        var scroll = Ui.HScroll(strip); Grid.SetColumn(scroll, 1); row.Children.Add(scroll);
        return row;
    }

    void Fill(StackPanel strip, string id)
    {
        // Clearing first makes Fill safe to call again as data arrives.
        var p = Theme.P; strip.Children.Clear();
        // A recycled row may still point to a channel that is not in the current list. Its strip
        // is then left empty.
        var ch = channels.FirstOrDefault(c => c.Id == id); if (ch == null) return;
        if (!guide.TryGetValue(id, out var nn))
        {
            strip.Children.Add(Ui.Text(AppState.Creds == null ? "This provider sends no guide." : "Loading guide…", 12, "regular", p.TextTertiary));
            return;
        }
        // Only programmes that have not ended are kept. Example: at 20:30, 19:00–20:00 is dropped
        // and 20:00–21:00 stays.
        var shows = nn.All.Where(ev => ev.End > Util.NowMs()).ToList();
        if (shows.Count == 0) strip.Children.Add(Ui.Text("No guide data", 12, "regular", p.TextTertiary));
        foreach (var ev in shows)
        {
            // A programme that has started and not ended gets the accent colour on its time label
            // and its border.
            bool now = ev.Start <= Util.NowMs();
            var cell = new Tap(Ui.VStack(3, Ui.Text($"{Epg.FmtTime(ev.Start)} – {Epg.FmtTime(ev.End)}", 10, "extra", now ? p.Accent : p.TextTertiary, 0.06),
                Ui.Text(ev.Title, 12, "semi", null, 0, 1)))
            { Width = 200, Padding = new(12, 8, 12, 8), CornerRadius = new(10), BorderBrush = Theme.Brush(now ? p.Accent : p.Border), BorderThickness = new(1) };
            // Each cell plays its channel live, not the programme itself.
            cell.Named(ev.Title).Click += () => Play(ch);
            strip.Children.Add(cell);
        }
    }

    /// <summary>
    /// Rebuilds the whole page from the current state. Only the repeater is kept from one render to
    /// the next.
    /// </summary>
    void Render()
    {
        var p = Theme.P;
        var root = new StackPanel { Padding = new(Metrics.Pad), Spacing = 14 };
        root.Children.Add(Ui.Title("Guide"));
        (list.Parent as Panel)?.Children.Remove(list);
        if (AppState.ActivePlaylist == null)
        {
            root.Children.Add(Ui.Body("Add a provider to see its TV guide."));
            var add = Ui.PrimaryButton("ADD A PROVIDER", "add", Nav.AddProvider); add.HorizontalAlignment = HorizontalAlignment.Left;
            root.Children.Add(add);
        }
        else if (loading) root.Children.Add(new ProgressRing { IsActive = true, Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Left });
        else if (err != null) root.Children.Add(Ui.Text(err, 13, "regular", p.Danger));
        else if (channels.Count == 0) root.Children.Add(Ui.Body("No channels from this provider."));
        else
        {
            root.Children.Add(Ui.Kicker($"{channels.Count} CHANNELS"));
            // Setting null first makes the repeater rebuild every row even when channels is the
            // same list, which fires ElementPrepared again. The cleared strips are then registered
            // again by BuildRow, and wanted keeps requested ids from being fetched twice.
            strips.Clear(); list.ItemsSource = null; list.ItemsSource = channels; root.Children.Add(list);
        }
        main.Content = root;
    }

    void RenderLocked()
    {
        // Only the content is replaced. The loaded channels and guide stay for when the feature is
        // unlocked.
        var up = Ui.PrimaryButton("UPGRADE", "lock", Tier.RequestUpgrade); up.HorizontalAlignment = HorizontalAlignment.Left;
        main.Content = new StackPanel { Padding = new(Metrics.Pad), Spacing = 14,
            Children = { Ui.Title("Guide"), Ui.Body("The TV guide is part of EvveTec Premium. Upgrade to see what's on every channel."), up } };
    }
}
