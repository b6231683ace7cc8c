/*
 * Keeps one viewer profile in memory as a ProfileData object and persists it as an indented JSON
 * file, covering favorites, channel lists, media lists, watch progress, recent items, track
 * preferences and an adult-content PIN. Most mutating methods take _libraryLock, change Data in
 * place, call SaveAsync, and on a failed save restore a snapshot taken beforehand and rethrow, so
 * memory and disk stay in step. Removal methods return records such as ListEntryRemoval,
 * HistoryRemoval or ChannelListRemoval that the matching Restore methods accept later as an undo.
 * PIN methods serialize on _pinLock instead, and SaveAsync serializes every file write on
 * _writeLock.
 */
using System.Text.Json;

namespace BriroRa.Core;

public sealed class ProfileStore
{
    /// <summary>
    /// Reserved id that Entries maps to Data.Favorites instead of to a ChannelList, so favorites
    /// share the channel-list move, remove and restore code.
    /// </summary>
    public const string FavoritesListId = "favorites";
    public const int ChannelListNameLimit = 40;
    /// <summary>
    /// Serializes read-modify-save sequences on the favorites, lists, history and recent-channel
    /// data, so one operation's snapshot and rollback cannot interleave with another's changes.
    /// </summary>
    private readonly SemaphoreSlim _libraryLock = new(1, 1);
    public const int RecentLiveCategoryLimit = 6;
    private readonly string _path;
    /// <summary>
    /// Held only inside SaveAsync; all writes share one temp file path, so two overlapping saves
    /// must not write it at once.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Returns only live entries of the list, one per key, in list order; an unknown list id yields
    /// an empty array rather than null.
    /// </summary>
    public IReadOnlyList<CatalogItem> ChannelsOf(string listId) =>
        (Entries(listId) ?? [])
            .Where(i => i.Kind == MediaKind.Live)
            .DistinctBy(i => i.Key)
            .ToArray();

    public ChannelList? ChannelList(string listId) =>
        Data.ChannelLists.FirstOrDefault(l => l.Id == listId);
    /// <summary>
    /// Returns the mutable backing list itself, so callers that change it change Data directly;
    /// null means the id names neither favorites nor an existing channel list.
    /// </summary>
    List<CatalogItem>? Entries(string listId) =>
        listId == FavoritesListId ? Data.Favorites : ChannelList(listId)?.Channels;
    /// <summary>
    /// Refills the same list object rather than assigning a new one, because the list is reached
    /// through Data or a ChannelList and other references to it must see the rollback.
    /// </summary>
    static void Replace(List<CatalogItem> target, List<CatalogItem> content)
    {
        target.Clear();
        target.AddRange(content);
    }
    /// <summary>
    /// Moves the entry with key before the entry with beforeKey and returns false when nothing
    /// changed or the key is absent.
    /// </summary>
    public async Task<bool> MoveChannelAsync(string listId, string key, string? beforeKey)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var items = Entries(listId);
            if (items is null || key == beforeKey) return false;
            var previous = items.ToList();
            var from = items.FindIndex(i => i.Key == key);
            if (from < 0) return false;
            var item = items[from];
            items.RemoveAll(i => i.Key == key);
            // When beforeKey is null or not found, the item goes right after the last live entry.
            // Example: [Live A, Live B, Movie M] moving A with a null beforeKey removes A to get
            // [B, M], finds the last live entry at 0, and inserts at 1, giving [B, A, M].
            var target = beforeKey is null ? -1 : items.FindIndex(i => i.Key == beforeKey);
            if (target < 0) target = items.FindLastIndex(i => i.Kind == MediaKind.Live) + 1;
            items.Insert(target, item);
            // Compares with the pre-move copy so that moving an item to the place it already held
            // skips the save and reports false.
            if (items.SequenceEqual(previous)) return false;
            try { await SaveAsync(); }
            catch { Replace(items, previous); throw; }
            return true;
        }
        finally { _libraryLock.Release(); }
    }
    public Task<ListEntryRemoval?> RemoveFavoriteAsync(CatalogItem item) =>
        RemoveEntryAsync(FavoritesListId, item.Key);
    public Task<ListEntryRemoval?> RemoveFromChannelListAsync(string listId, string key) =>
        RemoveEntryAsync(listId, key);
    /// <summary>
    /// Removes every entry with the key and returns what is needed to put it back, or null when the
    /// list or key is missing.
    /// </summary>
    private async Task<ListEntryRemoval?> RemoveEntryAsync(string listId, string key)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var items = Entries(listId);
            if (items is null) return null;
            var index = items.FindIndex(i => i.Key == key);
            if (index < 0) return null;
            var previous = items.ToList();
            // NextKey is the first following entry with a different key, so duplicates of the
            // removed key, which RemoveAll also drops, are never used as the anchor for restoring.
            var removal = new ListEntryRemoval(listId, items[index], index,
                items.Skip(index + 1).FirstOrDefault(i => i.Key != key)?.Key);
            items.RemoveAll(i => i.Key == key);
            try { await SaveAsync(); }
            catch { Replace(items, previous); throw; }
            return removal;
        }
        finally { _libraryLock.Release(); }
    }
    /// <summary>
    /// Reinserts removed entries, skipping any whose list is gone or that already contain the key,
    /// and saves once for the whole batch.
    /// </summary>
    public async Task RestoreEntriesAsync(IReadOnlyCollection<ListEntryRemoval> removals)
    {
        await _libraryLock.WaitAsync();
        // Holds one snapshot per list, taken the first time that list is changed, so a failed save
        // rolls each touched list back to its state before this call.
        var snapshots = new Dictionary<string, List<CatalogItem>>();
        try
        {
            foreach (var removal in removals)
            {
                var items = Entries(removal.ListId);
                if (items is null || items.Any(i => i.Key == removal.Item.Key))
                    continue;
                if (!snapshots.ContainsKey(removal.ListId))
                    snapshots[removal.ListId] = [.. items];
                // Restores in front of the recorded next entry if it still exists; otherwise it
                // falls back to the original index clamped to the current length, so a shrunk list
                // still gets a valid position.
                var index = removal.NextKey is null ? -1 : items.FindIndex(i => i.Key == removal.NextKey);
                items.Insert(index >= 0 ? index : Math.Clamp(removal.Index, 0, items.Count), removal.Item);
            }
            // Skips the save when every removal was skipped.
            if (snapshots.Count > 0) await SaveAsync();
        }
        catch
        {
            foreach (var (listId, content) in snapshots)
            {
                var items = Entries(listId);
                if (items is not null) Replace(items, content);
            }
            throw;
        }
        finally { _libraryLock.Release(); }
    }
    public Task RestoreEntryAsync(ListEntryRemoval removal) =>
        RestoreEntriesAsync([removal]);
    /// <summary>
    /// Drops live entries whose keys are not in available, keeps non-live entries, and returns one
    /// removal record per dropped entry.
    /// </summary>
    public async Task<IReadOnlyList<ListEntryRemoval>> RemoveMissingChannelsAsync(
        string listId, IReadOnlySet<string> available)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var items = Entries(listId);
            if (items is null) return [];
            var previous = items.ToList();
            var removals = new List<ListEntryRemoval>();
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item.Kind != MediaKind.Live || available.Contains(item.Key)) continue;
                var nextKey = items.Skip(i + 1)
                    .FirstOrDefault(x => x.Kind != MediaKind.Live || available.Contains(x.Key))?.Key;
                // i + removals.Count converts the shrinking loop index back to the entry's
                // position in the original list. Example: [A, B, C] with B and C missing records B
                // at 1, then after B is removed C sits at i = 1 with one prior removal, so it is
                // recorded at 2.
                removals.Add(new ListEntryRemoval(listId, item, i + removals.Count, nextKey));
                // Steps i back after removing so the entry that slides into this slot is examined
                // next.
                items.RemoveAt(i--);
            }
            if (removals.Count == 0) return [];
            try { await SaveAsync(); }
            catch { Replace(items, previous); throw; }
            return removals;
        }
        finally { _libraryLock.Release(); }
    }
    /// <summary>
    /// Replaces stale live entries, whose keys are no longer among channels, with the channel that
    /// has the same display name, and returns the number replaced.
    /// </summary>
    public async Task<int> RelinkChannelsAsync(IReadOnlyCollection<CatalogItem> channels)
    {
        if (channels.Count == 0) return 0;
        var keys = channels.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        // Only names that occur once in channels, compared case-insensitively, are usable, so an
        // ambiguous name leaves the stale entry as it is.
        var byName = channels.GroupBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        await _libraryLock.WaitAsync();
        var snapshots = new List<(List<CatalogItem> Items, List<CatalogItem> Previous)>();
        try
        {
            var relinked = 0;
            // Walks favorites first and then each channel list, all with the same rules.
            foreach (var items in Data.ChannelLists.Select(l => l.Channels).Prepend(Data.Favorites))
            {
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item.Kind != MediaKind.Live || keys.Contains(item.Key)
                        || !byName.TryGetValue(item.DisplayName, out var replacement)
                        || items.Any(x => x.Key == replacement.Key)) continue;
                    // Snapshots are matched by list reference, so each list is copied once, before
                    // its first change.
                    if (!snapshots.Any(s => s.Items == items))
                        snapshots.Add((items, items.ToList()));
                    items[i] = replacement;
                    relinked++;
                }
            }
            if (relinked > 0) await SaveAsync();
            return relinked;
        }
        catch
        {
            foreach (var (items, previous) in snapshots) Replace(items, previous);
            throw;
        }
        finally { _libraryLock.Release(); }
    }
    /// <summary>
    /// Trims and validates a channel-list name, throwing ArgumentException when it is outside 1 to
    /// 40 characters, matches the favorites name returned by Localization.T, or matches another
    /// list's name case-insensitively; except is the id of the list being renamed, so it may keep
    /// its own name.
    /// </summary>
    string ChannelListName(string name, string? except)
    {
        name = name.Trim();
        if (name.Length is < 1 or > ChannelListNameLimit)
            throw new ArgumentException(Localization.T($"Bitte einen Namen mit 1 bis {ChannelListNameLimit} Zeichen eingeben.",
                $"Enter a name with 1 to {ChannelListNameLimit} characters."));
        if (string.Equals(name, Localization.T("Favoriten", "Favorites"), StringComparison.CurrentCultureIgnoreCase)
            || Data.ChannelLists.Any(l => l.Id != except
                && string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new ArgumentException(Localization.T("Eine Senderliste mit diesem Namen gibt es schon.",
                "A channel list with this name already exists."));
        return name;
    }
    public async Task<ChannelList> CreateChannelListAsync(string name)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var list = new ChannelList { Name = ChannelListName(name, null) };
            Data.ChannelLists.Add(list);
            try { await SaveAsync(); }
            catch { Data.ChannelLists.Remove(list); throw; }
            return list;
        }
        finally { _libraryLock.Release(); }
    }

    public async Task RenameChannelListAsync(string listId, string name)
    {
        await _libraryLock.WaitAsync();
        try
        {
            if (ChannelList(listId) is not { } list) return;
            var previous = list.Name;
            // The name is assigned only after validation succeeds, so a rejected name leaves the
            // list unchanged.
            list.Name = ChannelListName(name, listId);
            // An unchanged name, for example the same text with surrounding spaces, returns
            // without saving.
            if (list.Name == previous) return;
            try { await SaveAsync(); }
            catch { list.Name = previous; throw; }
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Accepts only live items and refuses a key that the list already holds.
    /// </summary>
    public async Task<bool> AddToChannelListAsync(string listId, CatalogItem channel)
    {
        if (channel.Kind != MediaKind.Live) return false;
        await _libraryLock.WaitAsync();
        try
        {
            if (ChannelList(listId) is not { } list
                || list.Channels.Any(c => c.Key == channel.Key)) return false;
            list.Channels.Add(channel);
            try { await SaveAsync(); }
            catch { list.Channels.Remove(channel); throw; }
            return true;
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Returns the removed list's id, name, a copy of its channels and its former index for
    /// RestoreChannelListAsync, or null for an unknown id.
    /// </summary>
    public async Task<ChannelListRemoval?> RemoveChannelListAsync(string listId)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var index = Data.ChannelLists.FindIndex(l => l.Id == listId);
            if (index < 0) return null;
            var list = Data.ChannelLists[index];
            Data.ChannelLists.RemoveAt(index);
            try { await SaveAsync(); }
            catch { Data.ChannelLists.Insert(index, list); throw; }
            return new ChannelListRemoval(list.Id, list.Name,
                list.Channels.ToArray(), index);
        }
        finally { _libraryLock.Release(); }
    }

    public async Task RestoreChannelListAsync(ChannelListRemoval removed)
    {
        await _libraryLock.WaitAsync();
        try
        {
            // A list that still has the same id, or failing that the same name, takes the restored
            // channels instead of a second list being created.
            var existing = ChannelList(removed.Id) ?? Data.ChannelLists
                .FirstOrDefault(l => string.Equals(l.Name, removed.Name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null)
            {
                var previous = existing.Channels.ToList();
                // Existing channels come first and the restored ones are appended, with only the
                // first entry of each key kept.
                Replace(existing.Channels, existing.Channels.Concat(removed.Channels).DistinctBy(c => c.Key).ToList());
                try { await SaveAsync(); }
                catch { Replace(existing.Channels, previous); throw; }
                return;
            }
            var restored = new ChannelList { Id = removed.Id, Name = removed.Name, Channels = removed.Channels.ToList() };
            Data.ChannelLists.Insert(Math.Clamp(removed.Index, 0, Data.ChannelLists.Count), restored);
            try { await SaveAsync(); }
            catch { Data.ChannelLists.Remove(restored); throw; }
        }
        finally { _libraryLock.Release(); }
    }

    public bool IsContinueWatchingHidden(CatalogItem item) =>
        Data.HiddenContinueWatching.Contains(item.Key);

    /// <summary>
    /// previous records only whether this key was hidden, so a failed save adds or removes just
    /// that key again.
    /// </summary>
    public async Task SetContinueWatchingHiddenAsync(CatalogItem item, bool hidden)
    {
        await _libraryLock.WaitAsync();
        var previous = Data.HiddenContinueWatching.Contains(item.Key);
        try
        {
            if (hidden) Data.HiddenContinueWatching.Add(item.Key);
            else Data.HiddenContinueWatching.Remove(item.Key);
            await SaveAsync();
        }
        catch
        {
            if (previous) Data.HiddenContinueWatching.Add(item.Key);
            else Data.HiddenContinueWatching.Remove(item.Key);
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Removes every progress entry whose item has this key, which can be several progress keys for
    /// one item, and unhides the item.
    /// </summary>
    public async Task<HistoryRemoval> RemoveHistoryWithUndoAsync(CatalogItem item)
    {
        await _libraryLock.WaitAsync();
        // The record is built before anything is removed and carries the matching entries and the
        // hidden flag for RestoreHistoryAsync.
        var removed = new HistoryRemoval(item.Key,
            Data.Progress.Where(p => p.Value.Item.Key == item.Key)
                .ToDictionary(p => p.Key, p => p.Value),
            Data.HiddenContinueWatching.Contains(item.Key));
        try
        {
            foreach (var key in removed.Entries.Keys) Data.Progress.Remove(key);
            Data.HiddenContinueWatching.Remove(item.Key);
            await SaveAsync();
            return removed;
        }
        catch
        {
            foreach (var entry in removed.Entries) Data.Progress.TryAdd(entry.Key, entry.Value);
            if (removed.WasHidden) Data.HiddenContinueWatching.Add(item.Key);
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Puts back a HistoryRemoval without overwriting progress written since the removal.
    /// </summary>
    public async Task RestoreHistoryAsync(HistoryRemoval removal)
    {
        await _libraryLock.WaitAsync();
        var added = new List<string>();
        var previousHidden = Data.HiddenContinueWatching.Contains(removal.ItemKey);
        try
        {
            // TryAdd leaves an existing progress key untouched, and only the keys actually added
            // are remembered for rollback.
            foreach (var entry in removal.Entries)
                if (entry.Value.Item.Key == removal.ItemKey && Data.Progress.TryAdd(entry.Key, entry.Value))
                    added.Add(entry.Key);
            // The hidden flag is restored only when every entry went back in; if newer progress
            // has taken a key, the item stays visible.
            if (added.Count == removal.Entries.Count && removal.WasHidden)
                Data.HiddenContinueWatching.Add(removal.ItemKey);
            await SaveAsync();
        }
        catch
        {
            // An added key is removed again only while it still holds the value this call put
            // there.
            foreach (var key in added)
                if (Data.Progress.GetValueOrDefault(key) == removal.Entries[key]) Data.Progress.Remove(key);
            if (!previousHidden) Data.HiddenContinueWatching.Remove(removal.ItemKey);
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Copies all progress and hidden keys into a HistoryClear before clearing both, so the caller
    /// can undo the clear.
    /// </summary>
    public async Task<HistoryClear> ClearHistoryWithUndoAsync()
    {
        await _libraryLock.WaitAsync();
        var cleared = new HistoryClear(new Dictionary<string, WatchProgress>(Data.Progress),
            Data.HiddenContinueWatching.ToArray());
        try
        {
            Data.Progress.Clear();
            Data.HiddenContinueWatching.Clear();
            await SaveAsync();
            return cleared;
        }
        catch
        {
            foreach (var entry in cleared.Entries) Data.Progress.TryAdd(entry.Key, entry.Value);
            Data.HiddenContinueWatching.UnionWith(cleared.Hidden);
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    public async Task RestoreClearedHistoryAsync(HistoryClear cleared)
    {
        await _libraryLock.WaitAsync();
        var added = new List<string>();
        var hidden = new List<string>();
        try
        {
            // As in RestoreHistoryAsync, progress recorded after the clear wins over the cleared
            // entry for the same key.
            foreach (var entry in cleared.Entries)
                if (Data.Progress.TryAdd(entry.Key, entry.Value)) added.Add(entry.Key);
            foreach (var key in cleared.Hidden)
                if (Data.HiddenContinueWatching.Add(key)) hidden.Add(key);
            await SaveAsync();
        }
        catch
        {
            foreach (var key in added)
                if (Data.Progress.GetValueOrDefault(key) == cleared.Entries[key]) Data.Progress.Remove(key);
            foreach (var key in hidden) Data.HiddenContinueWatching.Remove(key);
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Returns the cleared keys so they can be passed to RestoreRecentLiveChannelsAsync.
    /// </summary>
    public async Task<IReadOnlyList<string>> ClearRecentLiveChannelsAsync()
    {
        await _libraryLock.WaitAsync();
        var previous = Data.RecentLiveChannelKeys.ToList();
        try
        {
            Data.RecentLiveChannelKeys = [];
            await SaveAsync();
            return previous;
        }
        catch
        {
            Data.RecentLiveChannelKeys = previous;
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    public async Task RestoreRecentLiveChannelsAsync(IReadOnlyList<string> keys)
    {
        await _libraryLock.WaitAsync();
        var previous = Data.RecentLiveChannelKeys.ToList();
        try
        {
            // Current keys stay in front and restored keys follow, duplicates removed and the list
            // capped at 50. Example: current [X] and keys [A, X, B] give [X, A, B].
            Data.RecentLiveChannelKeys = previous.Concat(keys)
                .Distinct(StringComparer.Ordinal).Take(50).ToList();
            await SaveAsync();
        }
        catch
        {
            Data.RecentLiveChannelKeys = previous;
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    public bool IsPinnedLiveCategory(string id) => Data.PinnedLiveCategories.Contains(id);

    /// <summary>
    /// Returns the new pinned state; an empty id is ignored and returns false.
    /// </summary>
    public async Task<bool> TogglePinnedLiveCategoryAsync(string id)
    {
        if (id.Length == 0) return false;
        var previous = Data.PinnedLiveCategories.ToList();
        var pinned = !previous.Contains(id);
        // Builds a new list instead of changing the old one, so the rollback can put the earlier
        // list object back.
        Data.PinnedLiveCategories = pinned
            ? [.. previous, id]
            : previous.Where(p => p != id).ToList();
        try
        {
            await SaveAsync();
            return pinned;
        }
        catch
        {
            Data.PinnedLiveCategories = previous;
            throw;
        }
    }

    /// <summary>
    /// Moves id to the front of the recent categories, capped at RecentLiveCategoryLimit. Example:
    /// with six entries [b, c, d, e, f, g], recording h keeps five of the others and gives [h, b,
    /// c, d, e, f].
    /// </summary>
    public async Task RecordLiveCategoryAsync(string id)
    {
        if (id.Length == 0 || Data.RecentLiveCategories.FirstOrDefault() == id) return;
        var previous = Data.RecentLiveCategories;
        Data.RecentLiveCategories =
            [id, .. previous.Where(r => r != id).Take(RecentLiveCategoryLimit - 1)];
        try { await SaveAsync(); }
        catch { Data.RecentLiveCategories = previous; throw; }
    }

    public async Task SetLiveSidebarWidthAsync(double width)
    {
        var previous = Data.LiveSidebarWidth;
        // Changes smaller than half a unit are ignored and not saved.
        if (Math.Abs(previous - width) < .5) return;
        Data.LiveSidebarWidth = width;
        try { await SaveAsync(); }
        catch { Data.LiveSidebarWidth = previous; throw; }
    }

    /// <summary>
    /// Moves the channel key to the front of the recent list, keeps at most 50 keys, and makes it
    /// the last watched channel.
    /// </summary>
    public async Task RecordLiveChannelAsync(CatalogItem item)
    {
        if (item.Kind != MediaKind.Live) return;
        await _libraryLock.WaitAsync();
        var previous = Data.RecentLiveChannelKeys.ToList();
        var last = Data.LastLiveChannelKey;
        try
        {
            Data.RecentLiveChannelKeys.RemoveAll(k => k == item.Key);
            Data.RecentLiveChannelKeys.Insert(0, item.Key);
            if (Data.RecentLiveChannelKeys.Count > 50)
                Data.RecentLiveChannelKeys.RemoveRange(50, Data.RecentLiveChannelKeys.Count - 50);
            Data.LastLiveChannelKey = item.Key;
            await SaveAsync();
        }
        catch
        {
            Data.RecentLiveChannelKeys = previous;
            Data.LastLiveChannelKey = last;
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Terms shorter than two characters after trimming are not recorded.
    /// </summary>
    public async Task RecordSearchAsync(string term)
    {
        term = term.Trim();
        if (term.Length < 2) return;
        var previous = Data.RecentSearches;
        // The new term goes first and replaces any case-insensitive match, leaving at most eight
        // terms.
        Data.RecentSearches = [term,
            .. previous.Where(t => !string.Equals(t, term, StringComparison.CurrentCultureIgnoreCase)).Take(7)];
        // Repeating the current first term in the same casing produces an identical list, so
        // nothing is saved.
        if (previous.SequenceEqual(Data.RecentSearches)) return;
        try { await SaveAsync(); }
        catch { Data.RecentSearches = previous; throw; }
    }

    public async Task ClearRecentSearchesAsync(string? term = null)
    {
        var previous = Data.RecentSearches;
        // With a term, only exact matches are removed, compared case-sensitively, unlike the
        // case-insensitive matching in RecordSearchAsync.
        Data.RecentSearches = term is null ? [] : [.. previous.Where(t => t != term)];
        try { await SaveAsync(); }
        catch { Data.RecentSearches = previous; throw; }
    }

    /// <summary>
    /// The entry under the empty key is the general preference; a series entry overrides it field
    /// by field wherever its value is non-empty. Live items get an empty pair.
    /// </summary>
    public TrackPreference PreferredTracks(CatalogItem item)
    {
        if (item.Kind == MediaKind.Live) return new TrackPreference("", "");
        var general = Data.TrackPreferences.GetValueOrDefault("") ?? new TrackPreference("", "");
        if (item.Kind != MediaKind.Series || Data.TrackPreferences.GetValueOrDefault(item.Key) is not { } series)
            return general;
        return new TrackPreference(series.Audio.Length > 0 ? series.Audio : general.Audio,
            series.Subtitle.Length > 0 ? series.Subtitle : general.Subtitle);
    }

    /// <summary>
    /// Stores the chosen audio and subtitle tracks; an empty argument leaves the stored value for
    /// that field as it is.
    /// </summary>
    public async Task RememberTracksAsync(CatalogItem item, string audio, string subtitle)
    {
        if (item.Kind == MediaKind.Live) return;
        await _libraryLock.WaitAsync();
        var previous = new Dictionary<string, TrackPreference>(Data.TrackPreferences);
        try
        {
            // With onlyEmpty, a field is filled only if it has no value yet; the entry is written
            // only if something changed.
            void Set(string key, bool onlyEmpty)
            {
                var current = Data.TrackPreferences.GetValueOrDefault(key) ?? new TrackPreference("", "");
                var updated = current with
                {
                    Audio = audio is { Length: > 0 } && (!onlyEmpty || current.Audio.Length == 0) ? audio : current.Audio,
                    Subtitle = subtitle is { Length: > 0 } && (!onlyEmpty || current.Subtitle.Length == 0) ? subtitle : current.Subtitle
                };
                if (updated != current) Data.TrackPreferences[key] = updated;
            }
            // For a series the series entry is set, and the general entry only gets fields it
            // still lacks; other items set the general entry directly.
            if (item.Kind == MediaKind.Series)
            {
                Set(item.Key, false);
                Set("", true);
            }
            else Set("", false);
            await SaveAsync();
        }
        catch
        {
            Data.TrackPreferences = previous;
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    public async Task SetLargeProgramTextAsync(bool enabled)
    {
        var previous = Data.LargeProgramText;
        Data.LargeProgramText = enabled;
        try { await SaveAsync(); }
        catch { Data.LargeProgramText = previous; throw; }
    }

    /// <summary>
    /// Returns the removed list with its items and index, or null for an unknown id.
    /// </summary>
    public async Task<ListRemoval?> RemoveListWithUndoAsync(string listId)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var index = Data.Lists.FindIndex(l => l.Id == listId);
            if (index < 0) return null;
            var list = Data.Lists[index];
            // The list with this fixed name, compared case-insensitively, is never removed.
            if (string.Equals(list.Name, "Später ansehen", StringComparison.CurrentCultureIgnoreCase))
                return null;
            var removed = new ListRemoval(list.Id, list.Name, list.Items.ToArray(), index);
            Data.Lists.RemoveAt(index);
            try { await SaveAsync(); }
            catch
            {
                Data.Lists.Insert(index, list);
                throw;
            }
            return removed;
        }
        finally { _libraryLock.Release(); }
    }

    public async Task RestoreListAsync(ListRemoval removed)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var existing = Data.Lists.FirstOrDefault(l => l.Id == removed.Id)
                ?? Data.Lists.FirstOrDefault(l => string.Equals(l.Name, removed.Name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null)
            {
                var previous = existing.Items;
                // Assigns a new merged list, so the rollback can put back the previous list object
                // unchanged.
                existing.Items = existing.Items.Concat(removed.Items).DistinctBy(i => i.Key).ToList();
                try { await SaveAsync(); }
                catch
                {
                    existing.Items = previous;
                    throw;
                }
                return;
            }
            var restored = new MediaList { Id = removed.Id, Name = removed.Name, Items = removed.Items.ToList() };
            Data.Lists.Insert(Math.Clamp(removed.Index, 0, Data.Lists.Count), restored);
            try { await SaveAsync(); }
            catch
            {
                Data.Lists.Remove(restored);
                throw;
            }
        }
        finally { _libraryLock.Release(); }
    }
    public ProfileData Data { get; private set; } = new();
    public bool AdultContentUnlocked { get; private set; }
    public bool HasAdultPin => Data.AdultPin is not null;
    /// <summary>
    /// Accessible when no PIN exists or the PIN was entered since the last lock.
    /// </summary>
    public bool AdultContentAccessible => !HasAdultPin || AdultContentUnlocked;
    /// <summary>
    /// Time left in the PIN lockout, or zero when no lockout is set or it has expired.
    /// </summary>
    public TimeSpan AdultPinRetryAfter =>
        Data.AdultPin?.LockedUntil is { } lockedUntil && lockedUntil > DateTimeOffset.UtcNow
            ? lockedUntil - DateTimeOffset.UtcNow
            : TimeSpan.Zero;
    private readonly SemaphoreSlim _pinLock = new(1, 1);
    private readonly object _adultAccessLock = new();
    /// <summary>
    /// Incremented by each LockAdultContent, so an unlock whose verification started before a lock
    /// does not take effect.
    /// </summary>
    private long _adultAccessGeneration;
    private readonly string _hash;

    /// <summary>One profile file per provider and username in the directory, beside its companion files.</summary>
    public ProfileStore(string directory, string server, string username)
    {
        // Creates the directory if needed so later saves can write into it.
        Directory.CreateDirectory(directory);
        _hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(server.TrimEnd('/') + "\n" + username)))[..24];
        _path = Path.Combine(directory, $"profile-{_hash}.json");
    }
    /// <summary>
    /// Builds a path with the same hash in the same directory under another prefix, tying related
    /// files to this profile.
    /// </summary>
    public string CompanionPath(string prefix) =>
        Path.Combine(Path.GetDirectoryName(_path)!, $"{prefix}-{_hash}.json");

    /// <summary>
    /// Relocks adult content, reads the file, and fills any missing collections so the other
    /// methods can use them without null checks.
    /// </summary>
    public async Task LoadAsync()
    {
        LockAdultContent();
        // Without a file, Data keeps its current value and the normalization below is skipped.
        if (!File.Exists(_path))
            return;
        try
        {
            var text = await File.ReadAllTextAsync(_path);
            Data = JsonSerializer.Deserialize<ProfileData>(text) ?? new ProfileData();
        }
        catch (JsonException)
        {
            // Unparseable JSON is copied beside the file, overwriting any earlier copy, and the
            // profile starts empty; other read errors propagate.
            File.Copy(_path, _path + ".corrupt", true);
            Data = new ProfileData();
        }
        Data.Favorites ??= [];
        Data.Progress ??= [];
        Data.Lists ??= [];
        Data.HiddenContinueWatching ??= [];
        // Only keys starting with "Live:" are kept, duplicates removed and at most 50, matching
        // the cap used when channels are recorded.
        Data.RecentLiveChannelKeys = (Data.RecentLiveChannelKeys ?? [])
            .Where(k => k is not null && k.StartsWith("Live:", StringComparison.Ordinal))
            .Distinct().Take(50).ToList();
        Data.LastLiveChannelKey ??= "";
        Data.PinnedLiveCategories = (Data.PinnedLiveCategories ?? [])
            .Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        Data.RecentLiveCategories = (Data.RecentLiveCategories ?? [])
            .Where(id => !string.IsNullOrEmpty(id)).Distinct().Take(RecentLiveCategoryLimit).ToList();
        foreach (var list in Data.Lists)
            list.Items ??= [];
        Data.ChannelLists ??= [];
        foreach (var list in Data.ChannelLists)
            list.Channels ??= [];
        Data.TrackPreferences ??= [];
    }

    public bool IsFavorite(CatalogItem item) => Data.Favorites.Any(i => i.Key == item.Key);

    /// <summary>
    /// Returns true when the item is a favorite after the call.
    /// </summary>
    public async Task<bool> ToggleFavoriteAsync(CatalogItem item)
    {
        await _libraryLock.WaitAsync();
        var previous = Data.Favorites.ToList();
        try
        {
            var exists = IsFavorite(item);
            if (exists)
                Data.Favorites.RemoveAll(i => i.Key == item.Key);
            else
                Data.Favorites.Add(item);
            await SaveAsync();
            return !exists;
        }
        catch
        {
            Data.Favorites = previous;
            throw;
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Stores the volume clamped to 0 to 100 and saves even when no progress is recorded.
    /// </summary>
    public async Task SaveProgressAsync(PlaybackRequest request, long position, long duration, int volume)
    {
        await _libraryLock.WaitAsync();
        try
        {
            Data.Volume = Math.Clamp(volume, 0, 100);
            // Progress is kept only for non-live, seekable playback with a positive position and
            // duration; recording it makes the item visible again in continue watching.
            if (request.Item.Kind != MediaKind.Live && request.Seekable && position > 0 && duration > 0)
            {
                Data.Progress[request.ProgressKey] = new WatchProgress(
                    request.Item, request.Title, position, duration,
                    DateTimeOffset.UtcNow, request.Episode);
                Data.HiddenContinueWatching.Remove(request.Item.Key);
            }
            await SaveAsync();
        }
        finally { _libraryLock.Release(); }
    }

    /// <summary>
    /// Returns 0 when there is no progress for the key or it is finished.
    /// </summary>
    public long Resume(string key) =>
        Data.Progress.TryGetValue(key, out var progress) && !progress.Finished
        ? progress.PositionMs : 0;

    /// <summary>
    /// Names must be 1 to 60 characters after trimming; the length is checked before the lock is
    /// taken.
    /// </summary>
    public async Task<MediaList> CreateListAsync(string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 60)
            throw new ArgumentException(Localization.T("Bitte einen Namen mit 1 bis 60 Zeichen eingeben.",
                "Enter a name with 1 to 60 characters."));
        await _libraryLock.WaitAsync();
        try
        {
            var existing = Data.Lists.FirstOrDefault(l =>
                string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase));
            // A case-insensitive name match returns the existing list instead of failing.
            if (existing is not null) return existing;
            var list = new MediaList { Name = name };
            Data.Lists.Add(list);
            try { await SaveAsync(); }
            catch
            {
                Data.Lists.Remove(list);
                throw;
            }
            return list;
        }
        finally { _libraryLock.Release(); }
    }

    public async Task AddToListAsync(string listId, CatalogItem item)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var list = Data.Lists.FirstOrDefault(l => l.Id == listId);
            if (list is null || list.Items.Any(i => i.Key == item.Key)) return;
            list.Items.Add(item);
            try { await SaveAsync(); }
            catch
            {
                list.Items.Remove(item);
                throw;
            }
        }
        finally { _libraryLock.Release(); }
    }

    public async Task RemoveFromListAsync(string listId, CatalogItem item)
    {
        await _libraryLock.WaitAsync();
        try
        {
            var list = Data.Lists.FirstOrDefault(l => l.Id == listId);
            if (list is null) return;
            var previous = list.Items.ToList();
            list.Items.RemoveAll(i => i.Key == item.Key);
            try { await SaveAsync(); }
            catch
            {
                list.Items = previous;
                throw;
            }
        }
        finally { _libraryLock.Release(); }
    }

    public async Task RemoveHistoryAsync(CatalogItem item) => await RemoveHistoryWithUndoAsync(item);

    /// <summary>
    /// Taking _adultAccessLock makes the increment and the flag change a single step for
    /// UnlockAdultContentAsync.
    /// </summary>
    public void LockAdultContent()
    {
        lock (_adultAccessLock)
        {
            _adultAccessGeneration++;
            AdultContentUnlocked = false;
        }
    }

    /// <summary>
    /// The generation is read before verification and compared afterwards; if a lock happened
    /// meanwhile, a correct PIN still returns false and leaves content locked.
    /// </summary>
    public async Task<bool> UnlockAdultContentAsync(string pin)
    {
        long generation;
        lock (_adultAccessLock)
            generation = _adultAccessGeneration;
        await _pinLock.WaitAsync();
        try
        {
            var ok = await VerifyAdultPinAsync(pin);
            lock (_adultAccessLock)
                return AdultContentUnlocked = ok && generation == _adultAccessGeneration;
        }
        finally { _pinLock.Release(); }
    }

    /// <summary>
    /// Changing an existing PIN requires the current one, and that check counts toward the
    /// failed-attempt lockout.
    /// </summary>
    public async Task SetAdultPinAsync(string pin, string? currentPin = null)
    {
        if (!AdultPin.IsValid(pin))
            throw new ArgumentException(Localization.T("Die PIN muss aus 4 bis 8 Ziffern bestehen.",
                "Your PIN must contain 4 to 8 digits."));
        await _pinLock.WaitAsync();
        try
        {
            if (HasAdultPin && !await VerifyAdultPinAsync(currentPin ?? ""))
                throw new ArgumentException(PinFailureMessage());
            var old = Data.AdultPin;
            // PIN creation runs through Task.Run, off the calling thread.
            Data.AdultPin = await Task.Run(() => AdultPin.Create(pin));
            try { await SaveAsync(); }
            catch
            {
                Data.AdultPin = old;
                throw;
            }
            // Locks content after the change, so the new PIN has to be entered to unlock again.
            LockAdultContent();
        }
        finally { _pinLock.Release(); }
    }

    public async Task RemoveAdultPinAsync(string currentPin)
    {
        await _pinLock.WaitAsync();
        try
        {
            if (!await VerifyAdultPinAsync(currentPin))
                throw new ArgumentException(PinFailureMessage());
            var old = Data.AdultPin;
            Data.AdultPin = null;
            try { await SaveAsync(); }
            catch
            {
                Data.AdultPin = old;
                throw;
            }
            LockAdultContent();
        }
        finally { _pinLock.Release(); }
    }

    public string PinFailureMessage() => AdultPinRetryAfter > TimeSpan.Zero
        ? Localization.T($"Zu viele Versuche. In {Math.Ceiling(AdultPinRetryAfter.TotalSeconds)} Sekunden erneut versuchen.",
            $"Too many attempts. Try again in {Math.Ceiling(AdultPinRetryAfter.TotalSeconds)} seconds.")
        : Localization.T("Die PIN ist nicht richtig. Bitte erneut versuchen.",
            "That PIN is incorrect. Please try again.");

    /// <summary>
    /// Checks a PIN and stores the updated attempt counter; callers hold _pinLock so counts are not
    /// lost between concurrent checks.
    /// </summary>
    private async Task<bool> VerifyAdultPinAsync(string pin)
    {
        // With no PIN, or during a lockout, returns false without verifying and without counting
        // an attempt.
        if (Data.AdultPin is not { } credential || AdultPinRetryAfter > TimeSpan.Zero)
            return false;
        var ok = await Task.Run(() => AdultPin.Verify(pin, credential));
        // A success resets the counter and a failure adds one. Example: after four failures a
        // fifth wrong PIN sets LockedUntil 30 seconds ahead; once that expires the count is still
        // five, so the next wrong PIN locks again at once.
        var failed = ok ? 0 : credential.FailedAttempts + 1;
        Data.AdultPin = credential with
        {
            FailedAttempts = failed,
            LockedUntil = ok || failed < 5
                ? null
                : DateTimeOffset.UtcNow.AddSeconds(30)
        };
        // If saving the counter fails, the old credential is restored and content is locked before
        // rethrowing.
        try { await SaveAsync(); }
        catch
        {
            Data.AdultPin = credential;
            LockAdultContent();
            throw;
        }
        return ok;
    }

    /// <summary>
    /// Serializes all of Data and writes it to a temp file first, then moves it over the profile,
    /// so the profile file is replaced in one step rather than left half-written.
    /// </summary>
    public async Task SaveAsync()
    {
        await _writeLock.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true });
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, json);
            // Overwrite is true because the profile file normally exists already.
            File.Move(temp, _path, true);
        }
        finally { _writeLock.Release(); }
    }
}
