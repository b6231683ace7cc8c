/*
 * Drives a real MainWindow through browsing as a signed-in user. Each test starts in SignedIn,
 * which points XDG_DATA_HOME at a fresh temporary folder, can seed profile files there and then
 * shows the window and signs in, so no profile state carries over from another test. The tests
 * then navigate, press keys or run a card's title menu through MenuEntry, and wait on a condition
 * with Until rather than a fixed delay. The nested Provider serves a tiny provider API on a
 * loopback port, and a test can rename its one movie while the window runs, which checks that
 * refresh reads the catalogue again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriroRa.Tests;

/// <summary>Browsing as a signed-in user: home, catalogue, details, search, palette, refresh, the title menu and
/// favourites.</summary>
[Collection("window")]
public class BrowsingTests
{
    /// <summary>
    /// make lets a test build its own window, as the refresh test does to point it at a local
    /// Provider. seed gets the profiles-v1 path inside the new data folder and runs before the
    /// window is made, so whatever it writes is already in place when the window is shown and signs
    /// in.
    /// </summary>
    static async Task<MainWindow> SignedIn(Func<MainWindow>? make = null, Func<string, Task>? seed = null)
    {
        // Each test starts as a new user, in a data folder of its own.
        var data = Directory.CreateTempSubdirectory("raldeza-tests").FullName;
        // This sets the variable for the whole process, so it must come before the window is made.
        // Tests in the "window" collection run one at a time under xUnit, so one test's folder
        // can't leak into another.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // The seed path has to match the folder layout the app uses for profiles under the data
        // folder; TitleMenuHidesATitleFromContinueWatching writes its saved progress here.
        if (seed is not null) await seed(Path.Combine(data, "RALDEZA PLAY", "profiles-v1"));
        var window = make is null ? StandIns.Window() : make();
        window.Show();
        await window.SignInAsync(StandIns.User, StandIns.Password, CancellationToken.None);
        return window;
    }

    /// <summary>Opens a card's title menu from the keyboard (Shift+F10) and runs the entry headed <paramref name="entry"/>.</summary>
    static async Task MenuEntry(Control card, string entry)
    {
        // The menu's items may only appear after the menu opens, so the loop below polls until
        // there is an item whose header is exactly the entry text. It sets item as a side effect
        // inside the lambda.
        Press(card, Key.F10, KeyModifiers.Shift);
        MenuItem? item = null;
        await Until(() => (item = card.ContextMenu!.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header as string == entry)) != null);
        Click(item!);
        // The menu is closed after the click so that a second MenuEntry on the same card, as in
        // RemovingAFavouriteCanBeUndone, opens it again from the start.
        card.ContextMenu!.Close();
    }

    /// <summary>
    /// A card is any control that carries a context menu and shows the title. The first match in
    /// logical order wins, so when a title appears in several rows the caller narrows root to the
    /// row it means, as the Continue watching test does.
    /// </summary>
    static Control? Card(ILogical root, string title) =>
        All<Control>(root).FirstOrDefault(c => c.ContextMenu != null && Shows(c, title));

    [AvaloniaFact]
    public async Task HomeShowsTrendsAndRecentlyAddedRows()
    {
        var window = await SignedIn();
        Assert.True(Shows(window, "Trending this week"));
        Assert.True(Shows(window, "Recently added movies"));
        Assert.True(Shows(window, "Recently added series"));
    }

    [AvaloniaFact]
    public async Task MoviesFilterByCategoryAndSortByTitle()
    {
        var window = await SignedIn();
        await window.NavigateAsync("Filme");
        // The catalogue page's controls are built after navigation, so the test waits for the
        // category box before reading it.
        await Until(() => Has(window, "CatalogCategory"));
        var category = Named<ComboBox>(window, "CatalogCategory");
        // Picking the category by name rather than by index keeps the test independent of the
        // order in which the provider lists its categories.
        category.SelectedItem = category.Items.OfType<Category>().First(c => c.Name == "Drama");
        // Casting the enum to an index assumes the sort box lists its items in CatalogSort order.
        Named<ComboBox>(window, "CatalogSort").SelectedIndex = (int)CatalogSort.Title;
        var cards = Named<Canvas>(window, "CatalogCards");
        // The test expects three Drama movies in the StandIns catalogue. Cards sit on a Canvas, so
        // their child order is not their screen order.
        await Until(() => cards.Children.Count == 3);
        // Sorting by top and then by left gives the card at the top left, which is the first one
        // in title order.
        var first = cards.Children.OrderBy(Canvas.GetTop).ThenBy(Canvas.GetLeft).First();
        Assert.True(Shows(first, "Glass Garden"));
        Assert.True(Shows(window, "3 titles"));
    }

    [AvaloniaFact]
    public async Task DetailsFromTheHomeHeroShowTmdbsCastAndTrailer()
    {
        var window = await SignedIn();
        // "More info" on the home hero opens the details. The wait needs both the trailer and a
        // "Cast: " line, which come from the TMDB data.
        Click(All<Button>(window).First(b => Shows(b, "More info")));
        await Until(() => Shows(window, "Trailer") && All<TextBlock>(window).Any(t => t.Text?.StartsWith("Cast: ") == true));
    }

    [AvaloniaFact]
    public async Task PaletteOpensTitlesPagesAndRunsCommands()
    {
        var window = await SignedIn();
        async Task Run(string query, Func<bool> done)
        {
            // Ctrl+K opens the palette as a window owned by the main window. Single() fails if any
            // other owned window, such as a palette left open by the previous run, is still there.
            Press(window, Key.K, KeyModifiers.Control);
            var palette = window.OwnedWindows.Single();
            var results = Named<StackPanel>(palette, "CommandPaletteResults");
            // This is read before the query is typed. If the palette opened empty it is null, and
            // then any first result button satisfies the wait below.
            var opening = results.Children.FirstOrDefault();
            Named<TextBox>(palette, "CommandPaletteInput").Text = query;
            // Until the results are the query's, not the list the palette opened with.
            await Until(() => results.Children.OfType<Button>().FirstOrDefault() is { } first && first != opening);
            // Return runs the selected result. The three runs below cover a title (its series
            // details with episodes), a page (the catalogue) and a command (the channel refresh).
            Press(palette, Key.Return);
            await Until(done);
        }
        await Run("harbor precinct", () => Shows(window, "Episodes") && Shows(window, "Harbor Precinct - S01E01 - Ankunft"));
        await Run("filme", () => Has(window, "CatalogSort"));
        await Run("refresh channel", () => Shows(window, "Channel list refreshed."));
        // Page Up over fewer rows than a page wraps round, as Up does.
        Press(window, Key.K, KeyModifiers.Control);
        var palette = window.OwnedWindows.Single();
        Named<TextBox>(palette, "CommandPaletteInput").Text = "harbor";
        IEnumerable<Button> Rows() => Named<StackPanel>(palette, "CommandPaletteResults").Children.OfType<Button>();
        // "harbor" has to match exactly two rows, so that one page is more than the list holds.
        await Until(() => Rows().Count() == 2);
        Press(palette, Key.Down);
        Press(palette, Key.PageUp);
        // The row selection shows up as the ":selected" pseudo-class on the row's button, and that
        // is what the assertion reads after Down and then Page Up.
        Assert.Contains(":selected", Rows().Last().Classes);
    }

    [AvaloniaFact]
    public async Task HeaderSearchFindsChannelsAndKeepsRecentSearches()
    {
        var window = await SignedIn();
        // Ctrl+F has to put focus in the header search box.
        Press(window, Key.F, KeyModifiers.Control);
        var header = Named<TextBox>(window, "HeaderSearch");
        Assert.True(header.IsFocused);
        header.Text = "sport";
        Press(header, Key.Enter);
        // The result line uses typographic quotes, and the text has to match them exactly.
        await Until(() => Shows(window, "2 results for “sport”") && Shows(window, "DE: Sport Arena"));
        var field = Named<TextBox>(window, "GlobalSearch");
        Press(field, Key.Enter);
        // An empty search shows the start panel: recent searches and the sections to browse.
        field.Text = "";
        // The recent-searches panel is found by its name and has to include the earlier query.
        await Until(() => All<WrapPanel>(window).Any(p => p.Name == "RecentSearches" && Shows(p, "sport")));
        Assert.True(Shows(window, "Browse"));
    }

    [AvaloniaFact]
    public async Task TitleMenuAddsToWatchLaterAndRemovesFromTheList()
    {
        var window = await SignedIn();
        await window.NavigateAsync("Filme");
        // Cards load after navigation, and each page has its own cards, so the card is looked up
        // again on "Meine Listen" instead of reusing the one from "Filme".
        await Until(() => Card(window, "Winter Signal") != null);
        await MenuEntry(Card(window, "Winter Signal")!, "Add to Watch later");
        await Until(() => Shows(window, "Saved to Watch later."));
        await window.NavigateAsync("Meine Listen");
        await Until(() => Card(window, "Winter Signal") != null);
        await MenuEntry(Card(window, "Winter Signal")!, "Remove from this list");
        // A removal shows as the card leaving the list page.
        await Until(() => Card(window, "Winter Signal") == null);
    }

    [AvaloniaFact]
    public async Task TitleMenuHidesATitleFromContinueWatching()
    {
        // The user stopped halfway through a movie.
        var window = await SignedIn(seed: async profiles =>
        {
            // The seed logs in with a real XcClient against StandIns.Provider to get the same
            // catalogue item the window will list, so the saved progress refers to a title the
            // window knows.
            using var provider = new XcClient(StandIns.Provider);
            await provider.LoginAsync(StandIns.User, StandIns.Password);
            var movie = (await provider.CatalogAsync(MediaKind.Movie)).First(m => m.Name == "Glass Garden");
            // ProfileStore writes straight into the seeded profiles folder before the window
            // exists.
            await new ProfileStore(profiles, StandIns.Provider, StandIns.User)
                .SaveProgressAsync(new PlaybackRequest(movie, new Uri(StandIns.Provider), movie.Name, movie.Key, true), 60_000, 120_000, 80);
        });
        // Row is the first control in logical order that both shows the "Continue watching"
        // heading and holds a Glass Garden card inside it.
        Control? Row() => All<Control>(window).FirstOrDefault(c => Shows(c, "Continue watching") && Card(c, "Glass Garden") != null);
        await Until(() => Row() != null);
        await MenuEntry(Card(Row()!, "Glass Garden")!, "Hide from Continue watching");
        await Until(() => Row() == null);
    }

    [AvaloniaFact]
    public async Task RemovingAFavouriteCanBeUndone()
    {
        var window = await SignedIn();
        await window.NavigateAsync("Filme");
        await Until(() => Card(window, "Paper Planets") != null);
        var card = Card(window, "Paper Planets")!;
        // The same card object is used for both entries, because MenuEntry closes the menu after
        // each one.
        await MenuEntry(card, "Add to favorites");
        await MenuEntry(card, "Remove from favorites");
        await Until(() => Shows(window, "“Paper Planets” removed from favorites."));
        // Undo on the notice has to put the favourite back, which the Meine Listen page then
        // shows.
        Click(Named<Button>(window, "NoticeUndo"));
        await window.NavigateAsync("Meine Listen");
        await Until(() => Card(window, "Paper Planets") != null);
    }

    /// <summary>A provider on 127.0.0.1 whose one movie can be renamed between requests.</summary>
    sealed class Provider : IDisposable
    {
        /// <summary>
        /// The listener answers every request on the free loopback port found below.
        /// </summary>
        readonly HttpListener _listener = new();
        public string Server { get; }
        /// <summary>
        /// Every catalogue request reads this field, so a test can change it between two fetches.
        /// </summary>
        public string Movie = "Old Title";

        public Provider()
        {
            // Binding port 0 makes the OS pick a free port. The socket is stopped right away so
            // that HttpListener can take that same port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Server = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            _listener.Prefixes.Add(Server + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                // Dispose closes the listener, which makes the pending GetContextAsync fail and
                // ends this discarded task.
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // With no action the request is the login and gets the user and server info.
                    // The two VOD actions give one category and one movie in it, and any other
                    // action gets an empty JSON array.
                    var body = Encoding.UTF8.GetBytes(context.Request.QueryString["action"] switch
                    {
                        null => """{"user_info":{"username":"demo","auth":1,"status":"Active","exp_date":"1900000000","max_connections":"1"},"server_info":{"timezone":"UTC"}}""",
                        "get_vod_categories" => """[{"category_id":"1","category_name":"Drama"}]""",
                        "get_vod_streams" => $$"""[{"stream_id":1,"name":"{{Movie}}","category_id":"1"}]""",
                        _ => "[]",
                    });
                    await context.Response.OutputStream.WriteAsync(body);
                    // Close sends the response. No content type or status is set, so
                    // HttpListener's default of 200 applies.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [AvaloniaFact]
    public async Task RefreshShowsTheProvidersChangedCatalogue()
    {
        using var provider = new Provider();
        // With no mirrors the window talks only to this local Provider.
        var window = await SignedIn(() => StandIns.Window(new AppConfig { Server = provider.Server, Mirrors = [] }));
        await window.NavigateAsync("Filme");
        await Until(() => Shows(window, "Old Title"));
        provider.Movie = "New Title";
        // Clicking refresh has to fetch the catalogue again; the new name shows only if the window
        // reads it from the provider a second time.
        Click(Named<Button>(window, "RefreshChannels"));
        await Until(() => Shows(window, "Channel list refreshed.") && Shows(window, "New Title"));
    }
}
