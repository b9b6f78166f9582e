/*
 * Builds the home screen as one scrollable column: an optional featured hero, then Continue
 * Watching, Favourites, the catalogue rails and Recently Watched. Load takes the catalogue rails
 * from a cache or builds them on a worker thread, and a generation counter throws away results
 * from loads that a newer load has overtaken. Render rebuilds the whole panel from the page fields
 * and AppState on every call, and the event handlers queue it on the UI dispatcher. The loading,
 * error and rails fields together decide whether a spinner, an error row with a retry button, or
 * the catalogue rails appear.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvveTec.Core;

namespace EvveTec.Ui;

public sealed class HomePage : Grid
{
	/// <summary>
	/// Render swaps in new Content on every call, so this viewer's offset has to be saved and
	/// restored by hand.
	/// </summary>
	private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	/// <summary>
	/// Null means nothing is loaded yet or the rails were cleared; Render then shows neither the
	/// hero nor any catalogue rail.
	/// </summary>
	private HomeRails? rails;
	private bool loading;
	private string? error;
	/// <summary>
	/// Each Load that has credentials bumps this counter, and only the load whose captured number
	/// still matches may write rails, error or loading. For example, load A takes 1 and load B
	/// takes 2; when A finishes, 1 != 2, so its result and its finally step are ignored.
	/// </summary>
	private int generation;

	public HomePage()
	{
		Children.Add(scroll);
		// TryEnqueue moves Render onto the UI thread; the null-conditional skips the call when the
		// page has no dispatcher queue.
		AppState.WatchDataChanged += () => DispatcherQueue?.TryEnqueue(Render);
		// Clearing rails first lets the spinner show during the reload, because the spinner only
		// appears while rails is null. The non-forced load may still return cached rails at once.
		AppState.PlaylistChanged += () => DispatcherQueue?.TryEnqueue(() => { rails = null; _ = Load(false); });
		Nav.Resized += () => DispatcherQueue?.TryEnqueue(Render);
		Render();
	}

	/// <summary>
	/// Starts a load only when nothing is loaded and no load is running; otherwise it just
	/// re-renders to pick up state that changed while the page was hidden.
	/// </summary>
	public void OnShown() { if (rails == null && !loading) _ = Load(false); else Render(); }
	/// <summary>
	/// A forced load skips the cache and always rebuilds the rails.
	/// </summary>
	public Task Refresh() => Load(true);

	private async Task Load(bool force)
	{
		var creds = AppState.Creds;
		// Without credentials, only Continue Watching, Favourites, Recently Watched and an
		// explanatory note are rendered.
		if (creds == null) { rails = null; Render(); return; }
		// The number is taken before the cache check, so even a cache hit makes any load still in
		// flight stale.
		int gen = ++generation;
		if (!force && Catalog.LoadRailsCache(creds) is { } cached) { rails = cached; loading = false; Render(); return; }
		// Rendering before the await shows the spinner and clears the old error message right
		// away.
		loading = true; error = null; Render();
		try
		{
			// BuildRails runs on the thread pool so the UI stays responsive while the catalogue is
			// built.
			var result = await Task.Run(() => Catalog.BuildRails(creds));
			if (gen == generation) rails = result;
		}
		catch (Exception e) { if (gen == generation) error = Providers.Describe(e); }
		finally { if (gen == generation) { loading = false; Render(); } }
	}

	/// <summary>
	/// Joins the rating, the year and a kind label with '|'; Hero splits the string on that
	/// character. A score of 7.4 from 2021 for a movie gives "★ 7.4|2021|MOVIE". A score of zero or
	/// less, or a missing year, is left out, and any kind other than Series or Movie is labelled
	/// LIVE.
	/// </summary>
	private static string Meta(PosterItem p)
	{
		var parts = new List<string>();
		double r = Catalog.ProviderScore(p.Rating);
		if (r > 0) parts.Add($"★ {r:0.0}");
		string? y = Catalog.Year(p.Added);
		if (y != null) parts.Add(y);
		parts.Add(p.Kind == ContentKind.Series ? "SERIES" : p.Kind == ContentKind.Movie ? "MOVIE" : "LIVE");
		return string.Join("|", parts);
	}

	private void Render()
	{
		var pal = Theme.P;
		// Hidden keys are read once per render and used by every filter below, including the local
		// Visible check.
		var hidden = AppState.HiddenKeys();

		bool Visible(PosterItem i) => !hidden.Contains(AppState.KeyOf(i.Kind, i.Id));

		var stack = new StackPanel { Background = Theme.Brush(pal.Bg) };
		// A 12-pixel spacer takes the hero's place when the rails have no hero.
		if (rails?.Hero is { } hero) stack.Children.Add(Hero(hero));
		else stack.Children.Add(new Border { Height = 12 });

		// The spinner only shows on a first load; during a refresh that already has rails, the old
		// rails stay on screen.
		if (loading && rails == null)
		{
			stack.Children.Add(new StackPanel
			{
				Spacing = 12, Margin = new Thickness(0, 60, 0, 60),
				HorizontalAlignment = HorizontalAlignment.Center,
				Children =
				{
					new ProgressRing { IsActive = true, Width = 40, Height = 40, Foreground = Theme.Brush(pal.Accent) },
					Ui.Text("Loading your library…", 11, "semi", pal.TextTertiary, align: TextAlignment.Center),
				},
			});
		}

		if (error != null)
		{
			stack.Children.Add(Ui.Also(Ui.Text(error, 11, "semi", pal.Danger, align: TextAlignment.Center),
				t => t.Margin = new Thickness(Metrics.Pad, 12, Metrics.Pad, 12)));
			var retry = Ui.OutlineButton("RETRY", "refresh", () => _ = Load(true));
			retry.HorizontalAlignment = HorizontalAlignment.Left;
			retry.Margin = new Thickness(Metrics.Pad, 0, 0, 20);
			stack.Children.Add(retry);
		}

		if (AppState.Creds == null)
		{
			stack.Children.Add(Ui.Also(Ui.Text("Discovery rails (New / Top 20 / Updated) are available for Xtream sign-ins. Continue Watching, Favourites and Recently Watched work for every source.", 12, "regular", pal.TextSecondary, align: TextAlignment.Center),
				t => t.Margin = new Thickness(Metrics.Pad, 12, Metrics.Pad, 20)));
		}

		long threshold = AppState.Settings.ResumeThresholdMs;
		// Keeps unfinished entries that are past the resume threshold and not hidden, newest
		// first. Episodes are grouped by series so only the latest one per series survives, and at
		// most 20 are kept. Episodes of series 42 watched at times 5 and 9 leave only the one from
		// time 9.
		var recent = AppState.Resume.Values
			.Where(r => !r.Completed && r.PositionMs >= threshold && !hidden.Contains(AppState.KeyOf(r.Kind, r.Id)))
			.OrderByDescending(r => r.UpdatedAt)
			.GroupBy(r => r.Kind == ContentKind.Episode && !string.IsNullOrEmpty(r.ParentId) ? "series:" + r.ParentId : r.Key)
			.Select(g => g.First())
			.Take(20).ToList();
		if (recent.Count > 0) stack.Children.Add(ContinueRail(recent));

		// Favourites without a URL are dropped before they are turned into poster items.
		var mixed = AppState.Favorites.Where(f => !string.IsNullOrEmpty(f.Url)).Select(Widgets.FromFavorite).ToList();
		stack.Children.Add(Widgets.PosterRail("FAVOURITES", mixed, false, Render));

		// Catalogue rails need both credentials and loaded rails; hidden items are filtered out of
		// each one.
		if (AppState.Creds != null && rails != null)
		{
			stack.Children.Add(Widgets.AdBanner());
			stack.Children.Add(Widgets.PosterRail("TOP 20 MOVIES", Pretty(rails.TopMovies.Where(Visible)), true, Render));
			stack.Children.Add(Widgets.PosterRail("TOP 20 SERIES", Pretty(rails.TopSeries.Where(Visible)), true, Render));
			stack.Children.Add(Widgets.AdBanner());
			stack.Children.Add(Widgets.PosterRail("NEWLY ADDED MOVIES", Pretty(rails.NewMovies.Where(Visible)), false, Render));
			stack.Children.Add(Widgets.PosterRail("NEWLY ADDED SERIES", Pretty(rails.NewSeries.Where(Visible)), false, Render));
			stack.Children.Add(Widgets.PosterRail("UPDATED SERIES", Pretty(rails.UpdatedSeries.Where(Visible)), false, Render));
			stack.Children.Add(Widgets.PosterRail("NEW CHANNELS", Pretty(rails.NewChannels.Where(Visible)), false, Render));
		}

		// History order is kept, and only the first 24 playable, non-hidden entries are shown.
		var recentlyWatched = AppState.History.Where(h => !string.IsNullOrEmpty(h.Url) && !hidden.Contains(AppState.KeyOf(h.Kind, h.Id))).Take(24)
			.Select(h => new PosterItem { Id = h.Id, Name = h.Name, Logo = h.Logo, Kind = h.Kind, Url = h.Url, ParentId = h.ParentId }).ToList();
		stack.Children.Add(Widgets.PosterRail("RECENTLY WATCHED", recentlyWatched, false, Render));

		stack.Children.Add(new Border { Height = 40 });
		// Replacing Content resets the scroll position, so the old offset is restored in a later
		// dispatcher pass, after the new content exists, with animation turned off.
		double offset = scroll.VerticalOffset;
		scroll.Content = stack;
		if (offset > 0) scroll.DispatcherQueue.TryEnqueue(() => scroll.ChangeView(null, offset, null, true));
	}

	/// <summary>
	/// Copies each item with Subtitle set from Catalog.PosterMeta, so the objects held in rails are
	/// never changed.
	/// </summary>
	private static List<PosterItem> Pretty(IEnumerable<PosterItem> items) => items.Select(i => new PosterItem
	{
		Id = i.Id, Name = i.Name, Logo = i.Logo, Kind = i.Kind, Url = i.Url,
		DownloadUrl = i.DownloadUrl, ParentId = i.ParentId, ContainerExtension = i.ContainerExtension,
		Added = i.Added, Rating = i.Rating, Age = i.Age, Subtitle = Catalog.PosterMeta(i),
	}).ToList();

	private UIElement Hero(PosterItem hero)
	{
		var pal = Theme.P;
		double heroH = Metrics.HeroH;
		// The poster is 56 pixels shorter than the hero, with its height clamped at zero, and is
		// sized 16:9. A HeroH of 416 gives a 360 by 640 poster.
		double posterH = Math.Max(0, heroH - 56), heroW = Math.Round(posterH * 16 / 9);

		var grid = new Grid { Height = heroH, BorderBrush = Theme.Brush(pal.Border), BorderThickness = new Thickness(0, 0, 0, 2) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var text = new Grid { Padding = new Thickness(Metrics.Pad, 26, Metrics.Pad, 30) };
		text.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		text.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		var kicker = Ui.HStack(10, Ui.Pilled(new Border { Background = Theme.Brush(pal.Accent), CornerRadius = new CornerRadius(999),
			Padding = new Thickness(9, 4, 9, 4), Child = Ui.Text("FEATURED", 9, "extra", pal.AccentText, 0.12, align: TextAlignment.Center) }),
			Ui.Text("4K · HDR", 9, "extra",
				pal.TextSecondary, 0.12, align: TextAlignment.Center));
		kicker.VerticalAlignment = VerticalAlignment.Top;
		text.Children.Add(kicker);

		var stack = new StackPanel
		{
			Spacing = 14, MaxWidth = Metrics.HeroTextMaxW, HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Bottom,
		};
		stack.Children.Add(Ui.Text(hero.Name, Metrics.TitleSize * 0.8, "extra", null, -0.03, 3, align: TextAlignment.Center));
		var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		var parts = Meta(hero).Split('|');
		for (int i = 0; i < parts.Length; i++)
		{
			if (i > 0) meta.Children.Add(Ui.Text("·", 12, "semi", pal.TextSecondary, align: TextAlignment.Center));
			// Only a leading rating part is drawn in the accent colour.
			meta.Children.Add(Ui.Text(parts[i], 12, "semi",
				i == 0 && parts[i].StartsWith('★') ? pal.Accent : pal.TextSecondary, 0.04, align: TextAlignment.Center));
		}
		stack.Children.Add(meta);
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
		actions.Children.Add(Ui.PrimaryButton("PLAY", "play", () => PlayHero(hero)));
		actions.Children.Add(Ui.OutlineButton("INFO", "info", () => Widgets.OpenItem(hero)));
		var more = Ui.RoundButton(Ui.Icon("add"), "Menu for " + hero.Name, 46, () => Widgets.ShowMenu(hero, Render));
		actions.Children.Add(more);
		stack.Children.Add(actions);
		Grid.SetRow(stack, 1);
		text.Children.Add(stack);
		grid.Children.Add(text);

		var poster = new Grid { Width = heroW, Height = posterH, Margin = new Thickness(0, 26, Metrics.Pad, 30),
			BorderBrush = Theme.Brush(pal.Border), BorderThickness = new Thickness(1),
			VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(2) };
		poster.Children.Add(Ui.Poster(hero.Logo, heroW, posterH, 0, hero.Name));
		// This overlay darkens the poster's left edge and fades out by 38% of its width; it
		// ignores hit tests so clicks reach the poster.
		poster.Children.Add(new Border
		{
			IsHitTestVisible = false,
			Background = new LinearGradientBrush
			{
				StartPoint = new(0, 0), EndPoint = new(1, 0),
				GradientStops = { new GradientStop { Color = Theme.Parse("rgba(14,13,12,0.55)"), Offset = 0 },
								   new GradientStop { Color = Theme.Parse("rgba(14,13,12,0)"), Offset = 0.38 } },
			},
		});
		Grid.SetColumn(poster, 1);
		grid.Children.Add(poster);
		return grid;
	}

	/// <summary>
	/// Live channels and movies play their own URL directly, and do nothing when it is empty.
	/// Series fetch their details and play the first episode of the first season returned, or open
	/// the info view when there is none. Exceptions are caught here because the method is async
	/// void, and they are shown through the error field.
	/// </summary>
	private async void PlayHero(PosterItem hero)
	{
		if (hero.Kind is ContentKind.Live or ContentKind.Movie)
		{
			if (!string.IsNullOrEmpty(hero.Url))
				Nav.OpenPlayer(new PlayTarget { Kind = hero.Kind, Id = hero.Id, Name = hero.Name, Url = hero.Url, Logo = hero.Logo, DownloadUrl = hero.DownloadUrl, ContainerExtension = hero.ContainerExtension });
			return;
		}
		var creds = AppState.Creds;
		if (creds == null) return;
		try
		{
			var (_, seasons) = await Xtream.FetchSeriesInfo(creds, hero.Id);
			var ep = seasons.FirstOrDefault()?.Episodes.FirstOrDefault();
			if (ep == null) { Widgets.OpenItem(hero); return; }
			var (url, ext, download) = Xtream.EpisodeUrl(creds, ep);
			Nav.OpenPlayer(new PlayTarget
			{
				Kind = ContentKind.Episode, Id = ep.Id, Name = ep.Name, Url = url, Logo = hero.Logo,
				ParentId = hero.Id, SeasonNumber = ep.SeasonNumber, EpisodeNumber = ep.EpisodeNum,
				ContainerExtension = ext, DownloadUrl = download,
			});
		}
		catch (Exception e) { error = Providers.Describe(e); Render(); }
	}

	private UIElement ContinueRail(List<ResumePoint> items)
	{
		var pal = Theme.P;
		double w = Metrics.TileW;
		// Art keeps a 16:9 ratio; a TileW of 240 gives a height of 135.
		double artH = Math.Round(w * 9 / 16);
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = Metrics.Gap,
			Padding = new Thickness(Metrics.Pad, 0, Metrics.Pad, 0),
		};
		foreach (var r in items)
		{
			var art = new Grid { Width = w, Height = artH, CornerRadius = new CornerRadius(14) };
			art.Children.Add(Ui.Poster(r.Logo, w, artH, 14, r.Name));
			art.Children.Add(new Border
			{
				IsHitTestVisible = false,
				Background = new LinearGradientBrush { StartPoint = new(0, 1), EndPoint = new(0, 0.4),
					GradientStops = { new GradientStop { Color = Theme.Parse("rgba(14,13,12,0.6)"), Offset = 0 },
										   new GradientStop { Color = Theme.Parse("rgba(14,13,12,0)"), Offset = 1 } } },
			});
			// Progress is position divided by duration, clamped to 0..1, and 0 when the duration
			// is missing or zero. A 30-minute position in a 120-minute item gives 0.25.
			double pct = r.DurationMs is > 0 ? Math.Clamp((double)r.PositionMs / r.DurationMs.Value, 0, 1) : 0;
			art.Children.Add(new Border
			{
				Height = 3, Width = Math.Max(0, w * pct), Background = Theme.Brush(pal.Accent),
				HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
			});
			art.Children.Add(new Border
			{
				Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
				Background = Theme.Brush("rgba(14,13,12,0.55)"), BorderBrush = Theme.Brush(pal.Border),
				BorderThickness = new Thickness(1), IsHitTestVisible = false,
				HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
				Child = Ui.Icon("play", 13),
			});
			var card = new StackPanel { Width = w, Spacing = 2, Children =
			{
				art,
				Ui.Also(Ui.Text(r.Name, 12, "semi", null, 0, 1, TextAlignment.Center), t => t.Margin = new Thickness(0, 7, 0, 0)),
				Ui.Text(Catalog.FmtLeft(r.PositionMs, r.DurationMs), 10, "semi", pal.TextSecondary, 0.05, 1, TextAlignment.Center),
				} };
			var tile = new Tap(card, 0.88).Named("Resume " + r.Name);
			tile.Click += () =>
			{
				// Entries without a URL ignore a click, but the context menu still works.
				if (string.IsNullOrEmpty(r.Url)) return;
				Nav.OpenPlayer(new PlayTarget { Kind = r.Kind, Id = r.Id, Name = r.Name, Url = r.Url, Logo = r.Logo, ParentId = r.ParentId, SeasonNumber = r.SeasonNumber, EpisodeNumber = r.EpisodeNumber });
			};
			tile.RightClick += () => Widgets.ShowMenu(new PosterItem { Id = r.Id, Name = r.Name, Logo = r.Logo, Kind = r.Kind, Url = r.Url, ParentId = r.ParentId }, Render);
			row.Children.Add(tile);
		}
		// Passes the combined width of three tiles and gaps, plus an item-count label, to the rail
		// shell.
		return Widgets.RailShell("CONTINUE WATCHING", row, (w + Metrics.Gap) * 3, $"{items.Count} ITEMS");
	}
}
