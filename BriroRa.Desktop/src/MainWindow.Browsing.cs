namespace BriroRa.Desktop;

using System.Globalization;
using BriroRa.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Text.Json;

public sealed partial class MainWindow
{
	Control MediaFacts(CatalogItem item)
	{
		var row = new Grid { ColumnDefinitions = new("*,Auto"), MinHeight = 22 };
		var meta = Ui.Row(6, Ui.Text(item.Kind == MediaKind.Series ? L.T("Serie", "Series") : item.Kind == MediaKind.Live ? "Live TV" : L.T("Film", "Movie"), 12, Ui.TextSecondary));
		if (item.Is4K) meta.Children.Add(CardStyle.Tag("4K", 10));
		var languages = ItemLanguages(item);
		foreach (var tag in languages.Take(2)) meta.Children.Add(Ui.LanguageBadge(tag));
		if (languages.Length > 2) meta.Children.Add(Ui.Text("+" + (languages.Length - 2), 10, Ui.TextSecondary, FontWeight.SemiBold));
		row.Children.Add(meta);
		// A cached detail rating wins only when it normalizes to something non-empty; otherwise
		// the catalogue item's own rating is used, so a blank detail never hides a known score.
		var rating = Ratings.Normalize(_details.TryGetValue(item.Key, out var details) && Ratings.Normalize(details.Rating).Length > 0 ? details.Rating : item.Rating);
		if (rating.Length > 0 && item.Kind != MediaKind.Live)
		{
			var score = Ui.RatingScore(rating, true);
			Grid.SetColumn(score, 1);
			row.Children.Add(score);
		}
		return row;
	}

	// Language tags come from the title, or else from the category name.
	string[] ItemLanguages(CatalogItem item) =>
		TextTools.LanguageTags(item.Name) is { Length: > 0 } tags ? tags : TextTools.LanguageTags(CategoryName(item));

	string CategoryName(CatalogItem item) => item.CategoryName.Length > 0 ? item.CategoryName
		: _categories.GetValueOrDefault(item.Kind)?.FirstOrDefault(category => category.Id == item.CategoryId)?.Name ?? "";

	static TextBlock CardTitle(string text) => Ui.Text(text, 13, Ui.TextPrimary, FontWeight.Medium);
	double CardTitleExtra(CatalogItem item)
	{
		var name = item.DisplayName;
		// Titles of 16 characters or fewer are assumed to fit, so the text measurement is skipped
		// for them.
		if (name.Length <= 16) return 0;
		// Metrics are created on first use and then reused for every card.
		_cardTitles ??= new CardTitleMetrics(FontFamily, 13, FontWeight.Medium, CardTitleWidth, CardTitleHeight);
		return _cardTitles.Extra(name);
	}

	Control MediaCard(CatalogItem item, bool history = false, string listId = null, bool showCategory = false)
	{
		var cover = new Grid { Height = 231, Width = CardTitleWidth, ClipToBounds = true, Background = Ui.Surface };
		if (item.Kind == MediaKind.Live) cover.Children.Add(ChannelLogo(item, 122, 122, 12));
		else
		{
			var placeholder = Ui.Text(item.DisplayName, 17, Ui.TextSecondary, FontWeight.SemiBold);
			placeholder.Margin = new(14);
			placeholder.VerticalAlignment = VerticalAlignment.Center;
			cover.Children.Add(placeholder);
			cover.Children.Add(MediaPreview(item, item.Poster, 320, Stretch.UniformToFill));
		}
		if (item.Kind == MediaKind.Movie && _downloads?.LocalFile(item.Key) is not null)
		{
			var badge = new Border
			{
				Name = "OfflineBadge",
				Width = 26,
				Height = 26,
				CornerRadius = new(13),
				Background = new SolidColorBrush(CardStyle.ColorOf(Ui.Canvas), .8),
				Child = Ui.Icon("check", Ui.TextPrimary, 13),
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new(8)
			};
			ToolTip.SetTip(badge, L.T("Offline verfügbar", "Available offline"));
			cover.Children.Add(badge);
		}
		var facts = MediaFacts(item);
		var titleText = CardTitle(item.DisplayName);
		titleText.MinHeight = CardTitleHeight;
		var body = Ui.Stack(8, Ui.Poster(cover, 8), facts, titleText);
		body.Width = CardTitleWidth;
		if (showCategory)
		{
			var category = TextTools.CleanTitle(CategoryName(item));
			if (category?.Length > 0)
			{
				var categoryText = Ui.Text(category, 11, Ui.TextSecondary);
				categoryText.Name = "CardCategory";
				categoryText.MaxLines = 1;
				categoryText.TextTrimming = TextTrimming.CharacterEllipsis;
				categoryText.Margin = new(0, -4, 0, 0);
				body.Children.Add(categoryText);
			}
		}
		var rail = CardStyle.ProgressRail(0, 3);
		rail.Margin = new(8, 0, 8, 8);
		rail.VerticalAlignment = VerticalAlignment.Bottom;
		Control actions = null;
		cover.Children.Add(rail);
		var watched = Ui.Text("", 11, Ui.TextSecondary);
		body.Children.Add(watched);
		void Refresh()
		{
			var progress = ResumeProgress(item);
			// The rail width is the card width scaled by watch progress, rounded to whole pixels;
			// a fraction of .5 on a 154 wide card gives 77.
			rail.Width = Math.Round(CardTitleWidth * (progress?.Fraction ?? 0));
			// Outside history the caption shows only while the text is visible, which keeps hidden
			// cards from holding stale text.
			watched.Text = progress is not null && (history || watched.IsVisible) ? L.T($"Noch {MinutesLeft(progress)} Min.", $"{MinutesLeft(progress)} min left") : "";
		}
		Refresh();
		// The Tag holds the refresh action so RefreshWatchState can update this card without
		// rebuilding it.
		var open = new Button { Content = body, VerticalAlignment = VerticalAlignment.Top, Tag = new System.Action(Refresh) };
		open.Classes.Add("card");
		AutomationProperties.SetName(open, item.DisplayName + L.T(" – Details anzeigen", " – View details"));
		open.Click += (_, _) => Run(async () =>
		{
			// A movie already downloaded skips the detail page and plays at once.
			if (item.Kind == MediaKind.Movie && _downloads?.LocalFile(item.Key) is not null)
			{
				await PlayItemAsync(item);
				return;
			}
			await ShowDetailsAsync(item, open);
		});
		var tile = new Grid { Classes = { "media-tile" } };
		tile.Children.Add(open);
		CardActionBuilders.Add(tile, () =>
		{
			// Hover actions are built once, only for live cards outside history.
			if (item.Kind != MediaKind.Live || history || actions is not null) return;
			actions = FocusActions(tile, item, CardTitleWidth, 231);
			tile.Children.Add(actions);
		});
		tile.PropertyChanged += (_, change) =>
		{
			// Actions are created lazily the first time the tile becomes visible, which keeps
			// large grids cheap to build.
			if (change.Property == IsVisibleProperty && (bool)change.NewValue! && actions is null)
			{
				CardActionBuilders.TryGetValue(tile, out var builder);
				builder?.Invoke();
			}
		};
		AttachMediaMenu(tile, item, history, listId, null);
		AttachCardPreview(tile, cover, item);
		return tile;
	}

	Control FocusActions(Control tile, CatalogItem item, double width, double height)
	{
		async Task OpenAsync()
		{
			if (item.Kind == MediaKind.Live) await ShowLiveChannelAsync(item);
			else await ShowDetailsAsync(item);
		}
		var play = CardStyle.RoundAction("play", item.Kind == MediaKind.Live ? L.T("Sender einschalten", "Watch channel") : L.T("Abspielen", "Play"), true, 38, () => _ = OpenAsync());
		var add = CardStyle.RoundAction("plus", L.T("In einer Liste speichern", "Save to a list"), false, 32, () => OpenMediaMenu(tile));
		var favorite = CardStyle.RoundAction("heart", "", false, 32, () => Run(() => ToggleFavoriteWithUndoAsync(item)));
		void SyncFavorite()
		{
			var saved = _profile?.IsFavorite(item) == true;
			favorite.Content = Ui.Icon(saved ? "heartFill" : "heart", saved ? Ui.Live : Ui.TextPrimary, 13);
			favorite.Foreground = saved ? Ui.Live : Ui.TextPrimary;
		}
		SyncFavorite();
		favorite.Tag = new System.Action(SyncFavorite);
		var actions = Ui.Row(8, play, add, favorite);
		actions.HorizontalAlignment = HorizontalAlignment.Left;
		actions.VerticalAlignment = VerticalAlignment.Bottom;
		actions.Margin = new(12, 0, 0, 12);
		var overlay = new Border
		{
			Child = actions,
			Width = width,
			Height = 96,
			Margin = new(8, 8 + height - 96, 0, 0),
			CornerRadius = new(0, 0, 8, 8),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Opacity = 0,
			IsHitTestVisible = false,
			Background = CardStyle.Scrim(Ui.Canvas, (0, 0), (179, .5), (242, 1))
		};
		if (Motion.Enabled)
			overlay.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) }];
		void SyncHover()
		{
			overlay.Opacity = tile.IsPointerOver || tile.IsKeyboardFocusWithin ? 1 : 0;
		}
		tile.PropertyChanged += (_, change) =>
		{
			if (change.Property != IsPointerOverProperty && change.Property != IsKeyboardFocusWithinProperty) return;
			SyncHover();
		};
		// With motion on, the first sync waits for a render pass so the opacity transition runs
		// from 0; without motion it is applied at once.
		if (Motion.Enabled)
			Dispatcher.UIThread.Post(SyncHover, DispatcherPriority.Render);
		else
			SyncHover();
		return overlay;
	}

	void RefreshWatchState()
	{
		ScheduleJumpListRefresh();
		if (_shell is null) return;
		// The descendants are copied to an array first because a refresh action may change the
		// tree while it is being walked.
		foreach (var control in _shell.GetLogicalDescendants().OfType<Control>().ToArray())
			if (control.Tag is System.Action refreshState) refreshState();
	}

	Button FavoriteButton(CatalogItem item, bool myList = false)
	{
		var button = new Button();
		button.Classes.Add("glass");
		button.Tag = new System.Action(Refresh);
		Refresh();
		AttachMediaMenu(button, item, false, null, null);
		button.Click += (_, _) => Run(() => ToggleFavoriteWithUndoAsync(item));
		return button;
		void Refresh()
		{
			var favorite = _profile?.IsFavorite(item) == true;
			button.Content = Ui.Icon(favorite ? "heartFill" : "heart", favorite ? Ui.Live : Ui.TextPrimary, 13);
			ToolTip.SetTip(button, favorite ? L.T("Aus Favoriten entfernen", "Remove from favourites") : L.T("Zu Favoriten hinzufügen", "Add to favourites"));
			AutomationProperties.SetName(button, (favorite ? L.T("Aus Favoriten entfernen: ", "Remove from favourites: ") : L.T("Zu Favoriten hinzufügen: ", "Add to favourites: ")) + item.DisplayName);
		}
	}

	async Task ShowCatalogAsync(MediaKind kind, CancellationToken ct)
	{
		EnsureBrowseProfile();
		// Filter and sort state is kept per media kind, so it survives when the user leaves and
		// comes back.
		if (!_catalogBrowseStates.TryGetValue(kind, out var state)) _catalogBrowseStates[kind] = state = new CatalogBrowseState();
		var itemsTask = CatalogAsync(kind, ct);
		var catsTask = CategoriesAsync(kind, ct);
		// Items and categories load concurrently; cancellation is checked again afterwards because
		// WhenAll may complete before the token is observed.
		await Task.WhenAll(itemsTask, catsTask);
		ct.ThrowIfCancellationRequested();
		var catalog = itemsTask.Result;
		var culture = CultureInfo.CurrentCulture;
		// A ready index is reused; otherwise it is built off the UI thread.
		var index = CatalogIndex.Ready(catalog, culture) ?? await Task.Run(() => CatalogIndex.For(catalog, culture), ct);
		ct.ThrowIfCancellationRequested();
		// The leading entry with an empty id stands for all categories and is the fallback
		// selection when the saved category no longer exists.
		var categories = new[] { new Category("", L.T("Alle Kategorien", "All categories"), false) }.Concat(VisibleCategories(catsTask.Result)).ToArray();
		var category = new ComboBox { Name = "CatalogCategory", ItemsSource = categories, SelectedItem = categories.FirstOrDefault(item => item.Id == state.CategoryId) ?? categories[0] };
		category.Width = 240;
		var search = new TextBox { Name = "CatalogSearch", Watermark = L.T("Titel oder Label suchen …", "Search titles or labels …"), Text = state.Search };
		// Duplicate category ids keep the first name, so ToDictionary cannot throw on repeats.
		var lookup = catsTask.Result.GroupBy(c => c.Id).ToDictionary(group => group.Key, group => group.First().Name);
		var keys = catsTask.Result.GroupBy(item => item.Id).ToDictionary(group => group.Key, group => TextTools.FullSearchKey(group.First().Name));
		var languages = new Dictionary<string, string[]>(StringComparer.Ordinal);
		var entries = new List<(CatalogItem, int, string, string[])>(catalog.Count);
		for (var row = 0; row < catalog.Count; row++)
		{
			var item = catalog[row];
			if (!IsVisibleContent(item)) continue;
			if (_details.TryGetValue(item.Key, out var details)) item = item with { Year = details.Year.Length > 0 ? details.Year : item.Year, Rating = Ratings.Normalize(details.Rating).Length > 0 ? details.Rating : item.Rating };
			// Language rows are looked up by the original catalogue row, so the row index is kept
			// in each entry even after hidden items are skipped.
			var tags = index.Languages[row];
			// Items without language tags inherit tags parsed from their category name, and each
			// name is parsed only once through the cache.
			if (tags.Length == 0)
			{
				var name = item.CategoryName.Length > 0 ? item.CategoryName : lookup.GetValueOrDefault(item.CategoryId, "");
				if (!languages.TryGetValue(name, out tags)) languages[name] = tags = TextTools.LanguageTags(name);
			}
			entries.Add((item, row, keys.GetValueOrDefault(item.CategoryId, ""), tags));
		}
		var sortOptions = new[]
		{
			L.T("Neu hinzugefügt", "Recently added"),
			L.T("Titel A–Z", "Title A–Z"),
			L.T("Erscheinungsjahr", "Release year"),
			L.T("Bewertung", "Rating")
		};
		// The sort selection is stored as the index into sortOptions, so the order of that array
		// has to follow the enum.
		var sort = new ComboBox { Name = "CatalogSort", ItemsSource = sortOptions, SelectedIndex = (int)state.Sort };
		sort.Width = 190;
		AutomationProperties.SetName(category, L.T("Kategorie", "Category"));
		AutomationProperties.SetName(sort, L.T("Sortieren nach", "Sort by"));
		var count = Ui.Text("", 13, Ui.TextSecondary);
		var cards = new CatalogCardGrid("Catalog", item => MediaCard(item, false, null, true), state, 392, CardTitleExtra);
		var controls = new WrapPanel { Orientation = Orientation.Horizontal };
		foreach (var control in new Control[] { category, Ui.SearchField(search, 320), sort })
		{
			control.Margin = new(0, 0, 14, 10);
			controls.Children.Add(control);
		}
		var header = Ui.Stack(14, Ui.Text(kind == MediaKind.Movie ? L.T("Filme", "Movies") : L.T("Serien", "Series"), 34, Ui.TextPrimary, FontWeight.Bold), controls, count);
		header.Margin = new(8, 0, 8, 18);
		var content = new Grid { RowDefinitions = new("Auto,*") };
		content.Children.Add(header);
		Grid.SetRow(cards, 1);
		content.Children.Add(cards);
		(string, string, int)? renderedFilter = null;
		void ScheduleCatalogRender(CatalogCardGrid grid, bool force = false)
		{
			// An unchanged category, search and sort keeps the grid and its position as they are.
			var categoryId = (category.SelectedItem as Category)?.Id ?? "";
			var filter = (categoryId, TextTools.SearchKey(search.Text ?? ""), Math.Max(0, sort.SelectedIndex));
			if (!force && renderedFilter == filter) return;
			// Only the first render restores the saved scroll position.
			var restore = renderedFilter is null;
			renderedFilter = filter;
			(state.CategoryId, state.Search, state.Sort) = (categoryId, search.Text ?? "", (CatalogSort)filter.Item3);
			// Every word has to match the title, the category name or a language tag.
			var tokens = TextTools.SearchTokens(state.Search);
			var shown = entries.Where(entry => (categoryId.Length == 0 || entry.Item1.CategoryId == categoryId) &&
				tokens.All(token => index.TitleKeys[entry.Item2].Contains(token, StringComparison.Ordinal) || entry.Item3.Contains(token, StringComparison.Ordinal)
					|| entry.Item4.Contains(token.ToUpperInvariant()))).ToArray();
			var items = index.Sort([.. shown.Select(entry => entry.Item1)], [.. shown.Select(entry => entry.Item2)], state.Sort);
			count.Text = items.Length.ToString("N0", L.Culture) + L.T(" Titel", " titles");
			grid.SetItems(items, L.T("Keine passenden Titel gefunden.", "No matching titles found."), restore);
		}
		category.SelectionChanged += (_, _) => ScheduleCatalogRender(cards);
		sort.SelectionChanged += (_, _) => ScheduleCatalogRender(cards);
		search.PropertyChanged += (_, change) =>
		{
			if (change.Property != IsVisibleProperty) return;
			ScheduleCatalogRender(cards);
		};
		Ui.Debounce(search, content, () => ScheduleCatalogRender(cards));
		// The first render is forced so the grid fills before any input arrives.
		ScheduleCatalogRender(cards, true);
		_body.Content = new Border { Background = Ui.Canvas, Padding = new(40, 28, 40, 0), Child = content };
	}

	// The title page is OpenDetailAsync (MainWindow.DetailPage.cs); the modal detail sheet below is another
	// version's and stays out of the build.
	public Task ShowDetailsAsync(CatalogItem item, Control origin = null) => OpenDetailAsync(item, origin);

#if OTHER_VERSION
	public async Task ShowDetailsAsync(CatalogItem item, Control origin = null)
	{
		ClampModal();
		ModalPage modal = null;
		// Details are fetched only for films and series not already present in memory or in the
		// disk cache.
		var needsDetails = item.Kind is MediaKind.Series or MediaKind.Movie &&
			FindDetail(item.Key) is null && MediaDetailCache.Load(item, Profile()) is null;
		var detailsTask = needsDetails ? DetailAsync(item, ModifierKeys == KeyModifiers.Shift) : RunningDetail;
		var page = new StackPanel { Spacing = DETAIL_SPACING, Width = MODAL_WIDTH };
		var progressHeight = 56.0;
		var artwork = new Grid { Width = MODAL_WIDTH, ClipToBounds = true, Background = LocalArtwork(ArtTargets(item, null)[0], HERO_HEIGHT, 680, false) };
		var backdrop = new Grid { };
		var actions = Ui.Row();
		var action = Ui.RoundAction(item.Kind switch { MediaKind.Live => "play", MediaKind.Series => "info", _ => Continuation.PrimaryIcon(Continuation.For(item)) },
			item.Kind == MediaKind.Live ? L.T("Live ansehen", "Watch live") : item.Kind == MediaKind.Series ? L.T("Episoden anzeigen", "Show episodes") : Continuation.PrimaryLabel(Continuation.For(item)), true, 46);
		action.Click += async (_, _) =>
		{
			try { await CloseThen(() => OpenAsync()); }
			catch (InvalidOperationException error) { Notify(error.Message); }
		};
		actions.Children.Add(action);
		if (item.Kind != MediaKind.Live)
		{
			var trailers = new Button { Content = $"▶ {L.T("Trailer", "Trailer")}", Classes = { "pill" }, IsVisible = item.TrailerUrl?.Length > 0 };
			trailers.Click += (_, _) => _ = TryPlayTrailerAsync(item.TrailerUrl);
			actions.Children.Add(trailers);
		}
		var imdb = CardStyle.RoundAction("imdb", L.T("Auf IMDb öffnen", "Open on IMDb"), false, 46, () => _ = OpenImdbAsync(item.Name, ImdbKind(item.Kind)));
		imdb.Width = 98;
		imdb.Height = 46;
		imdb.Padding = new(2);
		imdb.IsVisible = item.Kind != MediaKind.Live;
		actions.Children.Add(imdb);
		var favorite = FavoriteButton(item);
		favorite.Width = 46;
		favorite.Height = 46;
		favorite.Padding = new(10);
		favorite.Background = Brush("#f01c2340");
		favorite.Opacity = .96;
		if (FindDetail(item.Key) is null && item.Kind is MediaKind.Series or MediaKind.Movie)
		{
			var meta = Ui.Text(item.Kind == MediaKind.Live ? "Live TV IPTV" : L.T("Details werden geladen", "Loading details"), 14, Ui.TextSecondary);
			// The meta line is updated only while the modal is still open, since the sheet may be
			// gone before the fetch completes.
			actions.Children.Add(meta); _ = DetailAsync(item).ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (modal is not null && modal.Parent is not null && page.Width > 0) meta.Text = MetaLine(item, FindDetail(item.Key)); }), TaskScheduler.FromCurrentSynchronizationContext());
		}
		else actions.Children.Add(Ui.Text(MetaLine(item, FindDetail(item.Key)), 14, Ui.TextSecondary));
		actions.Children.Add(favorite);
		var add = CardStyle.RoundAction("plus", L.T("In einer Liste speichern", "Save to a list"), false, 46, () => _ = AddToListAsync(item));
		actions.Children.Add(add);
		var details = Ui.Row(6);
		details.IsVisible = false;
		page.Children.Add(Ui.Poster(Ui.Overlay(artwork, backdrop, HERO_HEIGHT, Ui.Surface), CARD_RADIUS));
		var progress = Progress.For(item);
		// A progress bar appears only past 2 percent watched, so a brief accidental start shows
		// nothing.
		if (item.Kind is MediaKind.Movie or MediaKind.Series && progress.Fraction > .02)
		{
			progressHeight = 64;
			artwork.Height = HERO_HEIGHT + progressHeight;
			var bar = CardStyle.ProgressRail(progress.Fraction, 4);
			bar.Classes.Add("seek");
			bar.VerticalAlignment = VerticalAlignment.Bottom;
			bar.Margin = new(32, 0, 32, 16);
			var watchingAt = MediaDetailCache.WatchClock(item.Key, Profile()?.Id);
			var text = Ui.Text(watchingAt > 0 ? string.Format(L.T("Bis {0}", "Until {0}"), watchingAt.ToString("d.M.yyyy")) : Progress.ContinueText(progress), 13, Ui.TextSecondary);
			text.VerticalAlignment = VerticalAlignment.Bottom;
			text.Margin = new(32, 0, 32, 36);
			artwork.Children.Add(bar);
			artwork.Children.Add(text);
		}
		page.Children.Add(TitleHeader(item));
		page.Children.Add(actions);
		page.Children.Add(details);
		if (item.Kind is MediaKind.Movie or MediaKind.Series)
		{
			var draft = TryLoadDraft(item);
			// A saved draft is restored only while the catalogue size is unchanged, since its
			// results would otherwise point at other items.
			var restoredDraft = draft?.Path is not null && draft.CatalogCount == _state.Content.Count;
			if (!restoredDraft) _ = PreserveSearchDraftAsync();
			Task saveDraft = null;
			var restoredTask = restoredDraft ? ShowSearchResultsAsync(item, draft!, page, () => saveDraft = PreserveDetailDraftAsync(item)) : null;
			var similar = restoredTask is null ? Ui.Button(L.T("Ähnliche Titel und Seasons suchen", "Find similar titles and seasons"), () => _ = action.ClickAsync(DispatcherPriority.Loaded), true) : Ui.Button(L.T("Suche läuft …", "Searching …"), () => { }, true);
			if (restoredTask is not null) similar.IsEnabled = false;
			page.Children.Add(similar);
			TrySet(similar, Button.CornerRadiusProperty, new CornerRadius(50));
			if (restoredTask is not null)
			{
				await restoredTask;
				if (saveDraft is not null) await saveDraft;
			}
		}
		else _ = PreserveSearchDraftAsync();
		var scroller = new ScrollViewer { Content = page };
		TrySet(scroller, ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
		TrySet(scroller, ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
		ElevationDepth.Set(scroller, ElevationDepth.Focused);
		void Exhaust(object _, KeyEventArgs e)
		{
			if (!TextTools.IsKeyDown(e.Key, Key.Down)) return;
			var max = scroller.Offset.Y + scroller.Viewport.Height;
			// At the bottom of a scrollable sheet the Down key is swallowed so focus does not
			// leave the dialog; a sheet that does not scroll lets it through.
			if (scroller.Viewport.Height <= 0 || max + 1 < scroller.Extent.Height) return;
			e.Handled = scroller.Extent.Height > scroller.Viewport.Height;
		}
		scroller.AddHandler(KeyDownEvent, Exhaust, RoutingStrategies.Tunnel);
		RequestFocus(detailDialog, action);
		void RevealHero(Task task = null)
		{
			var known = FindDetail(item.Key) ?? MediaDetailCache.Load(item, Profile());
			// The missing-image page is shown only once details are known or pending and there is
			// neither a poster nor hero artwork.
			if ((task is not null || known is not null) && item.Poster.Length == 0 && HeroArtwork(item, known).Length == 0)
				_ = ShowMissingImagePageAsync(item);
			if (Profile() is not null)
				artwork.Background = CachedImage.Image(item.Poster, async uri => { await Media.Preload(uri); return await Media.Decode(uri); }, FilePreview(item)!, HERO_HEIGHT, true, 500);
			_ = CachedImage.Show(backdrop, () => HeroArtwork(item, known), MODAL_WIDTH, HERO_HEIGHT, 960, HoverCancellation(detailDialog));
		}
		RevealHero(detailsTask);
		// Once details arrive the hero is redrawn, but only if the page is still attached.
		detailsTask.ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (page.Parent is null) return; RevealHero(); ApplyItemDecoration(item); }), TaskScheduler.FromCurrentSynchronizationContext());
		modal = new(OverlayRoot, MODAL_WIDTH, 0d, 40, () => HoverCancellation(detailDialog), [scroller]);
		detailDialog = modal.Panel;
		detailDialog.Padding = new(0);
		AttachDetailMenu(detailDialog, item);
		async Task OpenAsync()
		{
			if (item.Kind == MediaKind.Movie)
			{
				await OpenMediaAsync(item, Continuation.WindowStart(Continuation.Preferred(item)), _catalog ?? []);
				return;
			}
				if (item.Kind != MediaKind.Series) return;
				var info = _details.TryGetValue(item.Key, out var diskEpisodes) && diskEpisodes.Kind == MediaKind.Series ? diskEpisodes : await DetailAsync(item, ModifierKeys == KeyModifiers.Shift);
				var allEpisodes = info.Episodes.OrderBy(episode => episode.Season).ThenBy(episode => episode.EpisodeNumber).ToArray();
				// A series with no episode list still opens as season 1, episode 1, so the
				// indexing below never runs on an empty array.
				var episodes = allEpisodes.Length == 0 ? [new EpisodeSelection { Season = 1, EpisodeNumber = 1 }] : allEpisodes;
				var triple = TripleCatalog.ForEpisode(_catalog, info.ParentKey);
				// The window is at least the triple count and at least the transport window for
				// it, but never more than 50.
				var window = Math.Min(Math.Max(triple.Count, MediaTransport.IndexWindowOf(triple.Count)), 50);
				var last = Array.FindLastIndex(episodes, episode => Continuation.Completed(info, new TitleProgress(true, episode.Season, episode.EpisodeNumber, 3, 3, 0, .9, info.Episodes.Count, 0d, 1d), episode.Season, episode.EpisodeNumber));
				// Resume at the episode after the last completed one; when none is completed or
				// the last episode is completed, start over at index 0. With 10 episodes and the
				// fifth (index 4) completed, startAt is 5.
				var startAt = Math.Clamp(last < 0 || last + 1 >= episodes.Length ? 0 : last + 1, 0, episodes.Length - 1);
				// The opening index centres a window on startAt and is clamped to the range the
				// transport window allows, never below zero. For example startAt 5 and window 4
				// give 3, provided the upper bound permits it.
				var openingIndex = Math.Clamp(startAt - window / 2, 0, Math.Max(0, Math.Min(MediaTransport.IndexWindowOf(episodes.Length), 50) - window));
				var route = episodes[openingIndex];
				SeriesContext context = null;
				foreach (var id in info.EpisodeIds)
				{
					// The context is built once from the first episode id and then shared by every
					// episode's flyout.
					context ??= new(id, item.Key, route.Season, route.EpisodeNumber);
					flyouts[id] = [MediaFlyout(context, episodes.Length)];
				}
				var continuation = LastOpened(item.Key);
				var progress = new List<EpisodeProgress>();
				if (continuation?.Kind == MediaKind.Series && continuation.Url == item.Key)
				{
					var preferred = Continuation.Preferred(item);
					foreach (var id in info.EpisodeIds)
					{
						var stats = MediaDetailCache.PlaybackProgress(id, Profile());
						// Per-episode progress prefers stored playback stats; position falls back
						// to the last-opened position only for the episode it names and only when
						// it is still the preferred continuation. For a completed resume episode
						// with no stored length, the length is guessed as the larger of position +
						// 30 and twice the position, so a position of 40 yields 80 and one of 10
						// yields 40.
						progress.Add(new(id, stats.Length > 0 ? stats[0] : continuation.Index == id && preferred == continuation ? continuation.PositionSeconds : 0, stats.Length > 1 ? stats[1] : 0, preferred == continuation && continuation.Index == id && Continuation.EpisodeCompleted(item, info, new(true, route.Season, route.EpisodeNumber, 3, 3, continuation.PositionSeconds, .9, info.Episodes.Count, 0, 1), route.Season, route.EpisodeNumber) ? stats.Length > 2 && stats[2] > 0 ? stats[2] : Math.Max(continuation.PositionSeconds + 30, continuation.PositionSeconds * 2) : 0));
					}
				}
				var drafts = FilterWatchDrafts(await _draftWatching.Load(Profile()),
					item, Array.Empty<string>(), info.Episodes, info.EpisodeIds, serverDefault: false);
				WatchResumePrompt.WatchPrompt? prompt = null;
				var onlyUrl = item.ContainerExtension.Length > 0 && _cache.MediaUri(item.StreamUrl, _httpRequestHeaders, _httpFromWeb) is not null;
				// Play directly only when the stream is already cached and there is neither a
				// draft nor a last-opened entry to offer as a resume choice.
				var directStream = onlyUrl && drafts.Item2.Length == 0 && continuation is null;
				// Reached only when info.EpisodeIds is empty, because the loop above otherwise
				// assigns the context.
				if (context is null)
					throw new InvalidOperationException(L.T("Die Serie enthält keine Episoden.", "The series contains no episodes."));
				if (onlyUrl || drafts.Item2.Length > 0 || (continuation?.Kind == MediaKind.Series && continuation.Url == item.Key))
					prompt = new(item, await _draftWatching.Load(Profile()), info, info.Episodes.ToArray(), await MediaLibraryPath(item, false), _catalog.Where(candidate => candidate.Kind == MediaKind.Series).ToArray());
				await OpenMediaAsync(item, directStream ? startAt : WatchResumePrompt.Effective(prompt, startAt),
					ModifierKeys == KeyModifiers.Shift ? null : _catalog, source: ExplicitMovieSource(context, item) ?? WatchResumePrompt.Original(prompt), context: context,
					progress: [.. progress], drafts: [.. drafts.Item2]);
		}
		async Task CloseThen(Func<Task> next)
		{
			SaveSearchDraft();
			modal?.Close();
			// Focus returns to the origin card before the next step runs, so closing the sheet
			// leaves keyboard focus on the card.
			if (origin?.IsVisible == true && origin is not null) origin.Focus(NavigationMethod.Tab);
			await next();
		}
		void Dismissed(RoutedEventArgs e)
		{
			// Marked handled so the same key press does not also reach the page below.
			e.Handled = true;
			modal.Close();
			FocusExistingOrOpening(origin);
			if (item.Kind is MediaKind.Movie or MediaKind.Series) _ = PreserveSearchDraftAsync();
			_ = detailsTask.ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (detailDialog is not null) RetainArtwork(detailDialog, item); }), TaskScheduler.FromCurrentSynchronizationContext());
		}
		AddPageKeyHandler((sender, e) =>
		{
			if (modal.Handle(sender, e))
			{
				Dismissed(e);
				return;
			}
			if (e.Handled) return;
			if (!ActionToggled(e, ActionFocus.Detail, detailDialog)) return;
			details.IsVisible = !details.IsVisible;
			e.Handled = true;
		});
		modal.Open();
	}
#endif

	async Task<TitleDetails> HeroReadyAsync(Func<TitleDetails> known, Task<TitleDetails> full, Task<TmdbInfo> tmdb)
	{
		var pending = new List<Task> { full, tmdb };
		// Waits on the detail and TMDb tasks one at a time until hero artwork exists or both have
		// finished; a faulted task is only removed from the list and is not rethrown here.
		while (HeroArtwork(known().Item, known()).Length == 0 && pending.Count > 0)
		{
			var done = await Task.WhenAny(pending);
			pending.Remove(done);
		}
		return known();
	}

	static void Reveal(Control control)
	{
		// With motion off the control stays fully opaque and no transition is added.
		if (!Motion.Enabled) return;
		control.Opacity = 0;
		control.Transitions =
		[
			new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(320), Easing = new SplineEasing(0.22, 1, 0.36, 1) }
		];
		// The opacity is set to 1 after a render so the transition starts from 0.
		Dispatcher.UIThread.Post(() => control.Opacity = 1, DispatcherPriority.Render);
	}
}
