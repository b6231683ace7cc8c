/*
 * Tests the per-server, per-user profile store on a temp folder: favourites, named lists, channel
 * lists, playback progress and the undo path of each. Many checks open a second store on the same
 * folder to show that a change was written to disk, not only held in memory.
 */
namespace BriroRa.Tests;

public class ProfileStoreTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets an empty folder of its own.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    async Task<ProfileStore> Open()
    {
        var store = new ProfileStore(_dir, "http://tv.example.org:8080/", "anna");
        await store.LoadAsync();
        return store;
    }

    static CatalogItem Movie(string id) => new(id, MediaKind.Movie, "Film " + id, "1", "");
    static CatalogItem Live(string id) => new(id, MediaKind.Live, "Sender " + id, "2", "");
    /// <summary>
    /// The key is passed apart from the item, so series episodes can carry keys of their own.
    /// </summary>
    static PlaybackRequest Play(CatalogItem item, string key, bool seekable = true) =>
        new(item, new Uri("http://tv.example.org/x.mp4"), item.Name, key, seekable);

    [Fact]
    public async Task FavouritesAndListsSurviveARestart()
    {
        var store = await Open();
        // The toggle returns the new state: true when added, false when removed.
        Assert.True(await store.ToggleFavoriteAsync(Movie("1")));
        Assert.True(await store.ToggleFavoriteAsync(Movie("2")));
        Assert.False(await store.ToggleFavoriteAsync(Movie("2")));
        // List names are trimmed and matched ignoring case, so the second create returns the same
        // list instead of a copy.
        var list = await store.CreateListAsync(" Abend ");
        Assert.Same(list, await store.CreateListAsync("ABEND"));
        await store.AddToListAsync(list.Id, Movie("3"));
        // Adding the same item twice keeps a single entry.
        await store.AddToListAsync(list.Id, Movie("3"));
        var reopened = await Open();
        Assert.Equal(["Movie:1"], reopened.Data.Favorites.Select(i => i.Key));
        Assert.Equal("Abend", reopened.Data.Lists.Single().Name);
        Assert.Equal(["Movie:3"], reopened.Data.Lists.Single().Items.Select(i => i.Key));
    }

    [Fact]
    public async Task RemovedListComesBackInItsPlace()
    {
        var store = await Open();
        var later = await store.CreateListAsync("Später ansehen");
        foreach (var name in new[] { "A", "B", "C" }) await store.CreateListAsync(name);
        // Lists are "Später ansehen", A, B, C, so index 2 is B.
        await store.AddToListAsync(store.Data.Lists[2].Id, Movie("1"));
        // This list cannot be removed with undo: null comes back and the list stays.
        Assert.Null(await store.RemoveListWithUndoAsync(later.Id));
        var removed = await store.RemoveListWithUndoAsync(store.Data.Lists[2].Id);
        Assert.Equal(["Später ansehen", "A", "C"], store.Data.Lists.Select(l => l.Name));
        // Restoring puts B back at its old index with its items, and a reopened store sees it.
        await store.RestoreListAsync(removed!);
        Assert.Equal(["Später ansehen", "A", "B", "C"], (await Open()).Data.Lists.Select(l => l.Name));
        Assert.Equal("Movie:1", store.Data.Lists[2].Items.Single().Key);
    }

    [Fact]
    public async Task RemovedFavouriteReturnsBeforeItsNeighbour()
    {
        var store = await Open();
        foreach (var id in new[] { "a", "b", "c" }) await store.ToggleFavoriteAsync(Live(id));
        var removal = await store.RemoveFavoriteAsync(Live("b"));
        await store.RemoveFavoriteAsync(Live("a"));
        // b goes back before its neighbour c, even though a has gone since. Restoring it a second
        // time adds no copy.
        await store.RestoreEntryAsync(removal!);
        await store.RestoreEntryAsync(removal!);
        Assert.Equal(["Live:b", "Live:c"], store.Data.Favorites.Select(i => i.Key));
    }

    [Fact]
    public async Task MissingChannelsAreRemovedWithTheirOriginalPlaces()
    {
        var store = await Open();
        foreach (var id in new[] { "1", "2", "3", "4", "5" }) await store.ToggleFavoriteAsync(Live(id));
        await store.ToggleFavoriteAsync(Movie("9"));
        // Channels not in the kept set are removed, and movies are untouched. Each removal records
        // its original index and the next entry that survives: Live:3 and Live:4 both point at
        // Live:5.
        var removals = await store.RemoveMissingChannelsAsync(ProfileStore.FavoritesListId, new HashSet<string> { "Live:2", "Live:5" });
        Assert.Equal([(0, "Live:2"), (2, "Live:5"), (3, "Live:5")], removals.Select(r => (r.Index, r.NextKey)));
        Assert.Equal(["Live:2", "Live:5", "Movie:9"], store.Data.Favorites.Select(i => i.Key));
        await store.RestoreEntriesAsync(removals);
        // Restoring all removals rebuilds the original order.
        Assert.Equal(["Live:1", "Live:2", "Live:3", "Live:4", "Live:5", "Movie:9"], store.Data.Favorites.Select(i => i.Key));
    }

    [Fact]
    public async Task ChannelMovedWithoutTargetGoesAfterTheLastChannel()
    {
        var store = await Open();
        var list = await store.CreateChannelListAsync("Sport");
        // A channel list refuses anything that is not a live channel.
        Assert.False(await store.AddToChannelListAsync(list.Id, Movie("9")));
        foreach (var id in new[] { "1", "2", "3" }) await store.AddToChannelListAsync(list.Id, Live(id));
        // With no target, Live:1 moves after the last channel (2, 3, 1). Live:3 then moves before
        // Live:2, and repeating that move changes nothing and returns false.
        Assert.True(await store.MoveChannelAsync(list.Id, "Live:1", null));
        Assert.True(await store.MoveChannelAsync(list.Id, "Live:3", "Live:2"));
        Assert.False(await store.MoveChannelAsync(list.Id, "Live:3", "Live:2"));
        Assert.Equal(["Live:3", "Live:2", "Live:1"], (await Open()).ChannelsOf(list.Id).Select(i => i.Key));
        // Channel list names are unique ignoring case, but a repeat throws instead of returning
        // the existing list.
        await Assert.ThrowsAsync<ArgumentException>(() => store.CreateChannelListAsync("sport"));
    }

    [Fact]
    public async Task ProgressResumesUntilNearlyFinished()
    {
        var store = await Open();
        // Live and non-seekable playback store no progress.
        await store.SaveProgressAsync(Play(Live("1"), "Live:1"), 60_000, 100_000, 50);
        await store.SaveProgressAsync(Play(Movie("2"), "Movie:2", seekable: false), 60_000, 100_000, 50);
        Assert.Empty(store.Data.Progress);
        await store.SetContinueWatchingHiddenAsync(Movie("1"), true);
        // Saving progress clears the hidden flag, and the volume of 150 is kept as 100.
        await store.SaveProgressAsync(Play(Movie("1"), "Movie:1"), 60_000, 100_000, 150);
        Assert.Equal((60_000L, false, 100), (store.Resume("Movie:1"), store.IsContinueWatchingHidden(Movie("1")), store.Data.Volume));
        // 95 000 of 100 000 counts as finished, so resume drops to 0, and that is saved.
        await store.SaveProgressAsync(Play(Movie("1"), "Movie:1"), 95_000, 100_000, 50);
        Assert.Equal(0, (await Open()).Resume("Movie:1"));
    }

    [Fact]
    public async Task HistoryRemovalTakesEveryEpisodeAndUndoBringsThemBack()
    {
        var store = await Open();
        var series = new CatalogItem("7", MediaKind.Series, "Dark", "3", "");
        await store.SaveProgressAsync(Play(series, "Series:7:e1"), 10_000, 100_000, 50);
        await store.SaveProgressAsync(Play(series, "Series:7:e2"), 20_000, 100_000, 50);
        await store.SaveProgressAsync(Play(Movie("1"), "Movie:1"), 30_000, 100_000, 50);
        await store.SetContinueWatchingHiddenAsync(series, true);
        // Removing the series takes every episode key under it. Restoring brings them and the
        // hidden flag back.
        var removal = await store.RemoveHistoryWithUndoAsync(series);
        Assert.Equal(["Movie:1"], store.Data.Progress.Keys);
        await store.RestoreHistoryAsync(removal);
        Assert.Equal(["Movie:1", "Series:7:e1", "Series:7:e2"], store.Data.Progress.Keys.Order());
        Assert.True(store.IsContinueWatchingHidden(series));
    }

    [Fact]
    public async Task UndoingAClearKeepsWhatWasWatchedSince()
    {
        var store = await Open();
        await store.SaveProgressAsync(Play(Movie("1"), "Movie:1"), 10_000, 100_000, 50);
        await store.SaveProgressAsync(Play(Movie("2"), "Movie:2"), 20_000, 100_000, 50);
        // The clear is saved at once. A restore doesn't overwrite Movie:1's newer 50 000 but does
        // bring back Movie:2.
        var cleared = await store.ClearHistoryWithUndoAsync();
        Assert.Empty((await Open()).Data.Progress);
        await store.SaveProgressAsync(Play(Movie("1"), "Movie:1"), 50_000, 100_000, 50);
        await store.RestoreClearedHistoryAsync(cleared);
        Assert.Equal((50_000L, 20_000L), (store.Resume("Movie:1"), store.Resume("Movie:2")));
    }
}
