/*
 * Drives the main window as a newly signed-in user through personal lists, channel lists, watch
 * history and the adult PIN, then reads the saved profile back from disk to check what was stored.
 * SignedIn points the per-user data folder at a new temporary directory before the window is
 * created, and Store builds its ProfileStore under that same folder, so it sees what the window
 * wrote. Menus are reached through MenuEntry or RightClickEntry, and both hand off to OpenedEntry
 * to walk a path of headers. Saved polls the stored profile because writes can land after the UI
 * has already changed.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;

namespace BriroRa.Tests;

/// <summary>The library as a signed-in user: personal lists, channel lists, history and the adult PIN.</summary>
[Collection("window")]
public class LibraryTests
{
    /// <summary>
    /// Temporary data root of the current test. SignedIn sets it and Store reads it, so Store only
    /// finds the right profile after SignedIn has run.
    /// </summary>
    string _data = "";

    async Task<MainWindow> SignedIn(Func<ProfileStore, Task>? seed = null)
    {
        // Each test starts as a new user, in a data folder of its own.
        _data = Directory.CreateTempSubdirectory("raldeza-tests").FullName;
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME. Store rebuilds the same
        // folder from _data, so the window and Store share one profiles folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // The seed runs before the window is created and signed in, so seeded data such as history
        // is already in the profile the window loads.
        if (seed is not null) { var store = await Store(); await seed(store); }
        var window = StandIns.Window();
        window.Show();
        await window.SignInAsync(StandIns.User, StandIns.Password, CancellationToken.None);
        return window;
    }

    /// <summary>The signed-in user's profile as it is saved.</summary>
    async Task<ProfileStore> Store()
    {
        // Every call loads a new copy from disk, so it reflects only what has been saved, not what
        // the window holds in memory.
        var store = new ProfileStore(Path.Combine(_data, "RALDEZA PLAY", "profiles-v1"), StandIns.Provider, StandIns.User);
        await store.LoadAsync();
        return store;
    }

    /// <summary>
    /// First throws when no button shows the text, which fails the test at the lookup.
    /// </summary>
    static Button Labelled(ILogical root, string text) => All<Button>(root).First(b => Shows(b, text));
    /// <summary>
    /// Single requires exactly one owned window. With no dialog open, or with two, the lookup
    /// throws.
    /// </summary>
    static Window Dialog(MainWindow window) => window.OwnedWindows.Single();

    /// <summary>Waits until the saved profile shows <paramref name="done"/>.</summary>
    async Task Saved(Func<ProfileStore, bool> done)
    {
        // Polls up to 100 times, 50 ms apart (about five seconds), reloading the profile each
        // time. The closing Assert reloads once more, so a timeout ends in a failed assertion
        // instead of passing quietly.
        for (var i = 0; i < 100 && !done(await Store()); i++) await Task.Delay(50);
        Assert.True(done(await Store()));
    }


    /// <summary>Opens a control's menu from the keyboard (Shift+F10) and runs the entry at <paramref name="path"/>.</summary>
    static Task MenuEntry(Control target, params string[] path)
    {
        // The key event is raised directly on target, so it reaches the target's own handlers
        // whatever has focus.
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F10, KeyModifiers = KeyModifiers.Shift });
        return OpenedEntry(target, path);
    }

    /// <summary>Opens a control's menu with a right-button press and release over it in the window, as a user does.</summary>
    static Task RightClickEntry(Window window, Control target, params string[] path)
    {
        // Takes the centre of target in window coordinates, because the headless mouse input is
        // given relative to the window. The ! assumes target lies inside that window.
        var middle = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Right);
        window.MouseUp(middle, MouseButton.Right);
        return OpenedEntry(target, path);
    }

    /// <summary>Runs the entry at <paramref name="path"/> in the open menu of <paramref name="target"/>.</summary>
    static async Task OpenedEntry(Control target, params string[] path)
    {
        // Waits for the menu to report open, since opening can finish after the input event has
        // returned.
        await Until(() => target.ContextMenu!.IsOpen);
        IEnumerable<MenuItem> items = target.ContextMenu!.Items.OfType<MenuItem>();
        MenuItem? item = null;
        foreach (var header in path)
        {
            // Each header is searched only among the previous entry's children. The search waits
            // until the header appears, and the assignment inside the lambda keeps the match. For
            // example, the path "Add to a list", "Filmabend" first finds the top entry and then
            // Filmabend beneath it.
            await Until(() => (item = items.FirstOrDefault(m => m.Header as string == header)) != null);
            items = item!.Items.OfType<MenuItem>();
        }
        // Only the last entry of the path is clicked. An empty path leaves item null, and the call
        // fails here.
        Click(item!);
        // Closes the menu afterwards so it does not stay open for the next lookup on the same
        // control.
        target.ContextMenu.Close();
    }

    /// <summary>
    /// Only controls that carry a context menu count, so the card itself is returned rather than a
    /// text inside it. Last takes the final such match in All's order.
    /// </summary>
    static Control Card(ILogical root, string title) => All<Control>(root).Last(c => c.ContextMenu != null && Shows(c, title));

    static Task Undo(MainWindow window)
    {
        // The undo button belongs to the notice shown after a delete. The fixed 100 ms pause gives
        // the restore time to begin before callers start polling.
        Click(Named<Button>(window, "NoticeUndo"));
        return Task.Delay(100);
    }

    [AvaloniaFact]
    public async Task PersonalListIsMadeFilledEmptiedDeletedAndRestored()
    {
        var window = await SignedIn();
        await window.NavigateAsync("Meine Listen");
        Click(Labelled(window, "New list"));
        await Until(() => window.OwnedWindows.Count == 1);
        // Submitting with no name must keep the dialog open and show the validation message.
        Click(Labelled(Dialog(window), "Create list"));
        await Until(() => Shows(Dialog(window), "Give your list a name."));
        All<TextBox>(Dialog(window)).Single().Text = "Filmabend";
        Click(Labelled(Dialog(window), "Create list"));
        // The dialog closing and the new name appearing together show that the second submit
        // created the list.
        await Until(() => window.OwnedWindows.Count == 0 && Shows(window, "Filmabend"));

        await window.NavigateAsync("Filme");
        await Until(() => Shows(window, "Neon Skyline"));
        await MenuEntry(Card(window, "Neon Skyline"), "Add to a list", "Filmabend");
        // Watch later is a built-in list, so it needs no creating. The final assertion shows it is
        // stored as "Später ansehen".
        await MenuEntry(Card(window, "Winter Signal"), "Add to Watch later");
        await window.NavigateAsync("Meine Listen");
        await Until(() => Shows(window, "Neon Skyline") && Shows(window, "Winter Signal"));
        await MenuEntry(Card(window, "Neon Skyline"), "Remove from this list");
        await Until(() => !Shows(window, "Neon Skyline"));

        // The list row is the only control whose menu offers Delete list. Single on the next line
        // then requires that menu to hold exactly one entry.
        var row = All<Control>(window).First(c => c.ContextMenu?.Items.OfType<MenuItem>().Any(m => m.Header as string == "Delete list") == true);
        Click(row.ContextMenu!.Items.OfType<MenuItem>().Single());
        await Until(() => !Shows(window, "Filmabend"));
        await Undo(window);
        await Until(() => Shows(window, "Filmabend"));
        // After undo, the deleted list is back in the saved profile, ahead of the built-in list.
        Assert.Equal(["Filmabend", "Später ansehen"], (await Store()).Data.Lists.Select(l => l.Name));
    }

    [AvaloniaFact]
    public async Task ChannelListIsMadeRenamedFilledReorderedDeletedAndRestored()
    {
        var window = await SignedIn();
        await window.NavigateAsync("Live TV");
        await Until(() => Shows(window, "DE: Sport Arena"));
        Click(Named<ToggleButton>(window, "LiveFilterFavorites"));
        // The new-list button is awaited only after the favourites filter is on, because the test
        // expects it to appear under that filter.
        await Until(() => All<Control>(window).Any(c => c.Name == "LiveListNew"));
        Click(Named<Button>(window, "LiveListNew"));
        await Until(() => window.OwnedWindows.Count == 1);
        Named<TextBox>(Dialog(window), "ChannelListName").Text = "Sport";
        Click(Named<Button>(Dialog(window), "ChannelListSave"));
        await Until(() => window.OwnedWindows.Count == 0);

        Click(Named<ToggleButton>(window, "LiveFilterAll"));
        foreach (var channel in new[] { "DE: Sport Arena", "DE: Motor TV" })
        {
            await Until(() => Shows(window, channel));
            // The card is searched inside LiveChannelList, so a card elsewhere that shows the same
            // channel name is not picked.
            await RightClickEntry(window, Card(Named<ListBox>(window, "LiveChannelList"), channel), "Add to channel list", "Sport");
        }
        // Single requires exactly one channel list, the one just made. Its Id names the chip used
        // below.
        var list = (await Store()).Data.ChannelLists.Single();
        // Each right-click started its channel. The headless platform hosts no native video, so it never closes a
        // player's floating controls as a real window does; they are closed with the player here.
        await Until(() => window.ActivePlayer is { IsActivelyPlaying: true, PlaybackTitle: "DE: Motor TV" });
        await window.ActivePlayer!.ClosePlaybackAsync();
        // ToArray copies the owned windows first, because closing one removes it from the
        // collection being walked.
        foreach (var controls in window.OwnedWindows.ToArray()) controls.Close();
        Click(Named<ToggleButton>(window, "LiveFilterFavorites"));
        // The chip's name is "LiveList_" followed by the list's Id.
        var chip = All<Control>(window).First(c => c.Name == "LiveList_" + list.Id);
        Click(chip);
        await Until(() => Shows(Named<ListBox>(window, "LiveChannelList"), "DE: Motor TV"));
        await MenuEntry(Card(Named<ListBox>(window, "LiveChannelList"), "DE: Motor TV"), "Move to top");
        // Move to top is checked in the saved channel order, polled because the write can lag
        // behind the UI.
        await Saved(store => store.ChannelsOf(list.Id).First().Name == "DE: Motor TV");

        Click(chip.ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header as string == "Rename …"));
        await Until(() => window.OwnedWindows.Count == 1);
        Named<TextBox>(Dialog(window), "ChannelListName").Text = "Motorsport";
        Click(Named<Button>(Dialog(window), "ChannelListSave"));
        await Until(() => window.OwnedWindows.Count == 0 && Shows(window, "Motorsport"));
        chip = All<Control>(window).First(c => c.Name == "LiveList_" + list.Id);
        Click(chip.ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header as string == "Delete list"));
        await Until(() => !Shows(window, "Motorsport"));
        await Undo(window);
        await Until(() => Shows(window, "Motorsport"));
        // Motor TV still comes first, which shows that the move survived the rename, the delete
        // and the undo.
        Assert.Equal(["DE: Motor TV", "DE: Sport Arena"], (await Store()).Data.ChannelLists.Single().Channels.Select(c => c.Name));
    }

    [AvaloniaFact]
    public async Task HistoryForgetsOneOrAllWithUndoAndHidesFromContinueWatching()
    {
        // Only id, kind and name are set. The later hidden check passes an empty name, so the test
        // expects that lookup to match the item without relying on its name.
        static CatalogItem Movie(string id, string name) => new(id, MediaKind.Movie, name, "", "");
        var window = await SignedIn(async store =>
        {
            // Both movies get saved progress before sign-in, which is what puts them in history.
            foreach (var movie in new[] { Movie("202", "Neon Skyline"), Movie("203", "Last Train to Bremen") })
                await store.SaveProgressAsync(new(movie, new Uri("http://127.0.0.1/x.mp4"), movie.Name, movie.Key, true), 10_000, 100_000, 50);
        });
        await window.NavigateAsync("Verlauf");
        await Until(() => Shows(window, "Neon Skyline") && Shows(window, "Last Train to Bremen"));
        await MenuEntry(Card(window, "Neon Skyline"), "Delete history and progress");
        await Until(() => !Shows(window, "Neon Skyline"));
        await Undo(window);
        await Until(() => Shows(window, "Neon Skyline"));

        await MenuEntry(Card(window, "Last Train to Bremen"), "Hide from Continue watching");
        // Hiding from Continue watching has no visible effect on this page, so the saved profile
        // is polled instead.
        await Saved(store => store.IsContinueWatchingHidden(Movie("203", "")));

        Click(Named<Button>(window, "ClearHistory"));
        await Until(() => window.OwnedWindows.Count == 1);
        // Clearing all history first asks for confirmation in a dialog.
        Click(Named<Button>(Dialog(window), "ConfirmClearHistory"));
        await Until(() => !Shows(window, "Neon Skyline") && !Shows(window, "Last Train to Bremen"));
        await Undo(window);
        await Until(() => Shows(window, "Neon Skyline") && Shows(window, "Last Train to Bremen"));
        // Undoing the clear restores both progress entries, so the count is 2 rather than 0.
        Assert.Equal(2, (await Store()).Data.Progress.Count);
    }

    [AvaloniaFact]
    public async Task AdultPinGuardsTheAdultCategoryAndLocksOutAfterWrongPins()
    {
        var window = await SignedIn();
        // Pin opens Settings and the named dialog every time. Submit only refills and submits the
        // dialog that is already open, which is used when a dialog stays up after an error.
        async Task Pin(string button, params (string Box, string Pin)[] boxes)
        {
            await window.NavigateAsync("Einstellungen");
            Click(Labelled(window, button));
            await Until(() => window.OwnedWindows.Count == 1);
            await Submit(boxes);
        }
        async Task Submit(params (string Box, string Pin)[] boxes)
        {
            foreach (var (box, pin) in boxes) Named<TextBox>(Dialog(window), box).Text = pin;
            Click(Named<Button>(Dialog(window), "SubmitAdultPin"));
            // A short pause after each submit lets validation or closing begin before the next
            // check.
            await Task.Delay(50);
        }
        // A two-digit PIN is outside 4 to 8 digits, so it is rejected and the dialog stays open
        // for the retry that follows.
        await Pin("Set adult PIN", ("NewAdultPin", "12"), ("ConfirmAdultPin", "12"));
        await Until(() => Shows(Dialog(window), "Your PIN must contain 4 to 8 digits."));
        await Submit(("NewAdultPin", "1234"), ("ConfirmAdultPin", "1234"));
        await Until(() => window.OwnedWindows.Count == 0);
        await Pin("Unlock with PIN", ("CurrentAdultPin", "1234"));
        await Until(() => window.OwnedWindows.Count == 0);
        await Until(() => Shows(window, "Unlocked until restart"));
        Click(Labelled(window, "Lock now"));
        await Until(() => Shows(window, "Locked until PIN entry"));
        await Pin("Change PIN", ("CurrentAdultPin", "1234"), ("NewAdultPin", "5678"), ("ConfirmAdultPin", "5678"));
        await Until(() => window.OwnedWindows.Count == 0);
        await Pin("Remove PIN", ("CurrentAdultPin", "5678"));
        // Removing the PIN shows nothing to wait for, so the saved profile is polled until it
        // holds no PIN.
        await Saved(store => store.Data.AdultPin is null);
        // A PIN is set again so that the adult title below is guarded.
        await Pin("Set adult PIN", ("NewAdultPin", "1234"), ("ConfirmAdultPin", "1234"));
        await Until(() => window.OwnedWindows.Count == 0);

        await window.NavigateAsync("Filme");
        await Until(() => Shows(window, "Midnight Lounge"));
        // Playing this title opens the PIN dialog instead of starting playback.
        await MenuEntry(Card(window, "Midnight Lounge"), "Play");
        await Until(() => window.OwnedWindows.Count == 1);
        // Each wrong PIN must be counted in the saved profile before the next one is entered, so
        // FailedAttempts runs 1 to 5 in step with the loop. After the fifth, the dialog shows the
        // 30-second lockout.
        for (var failed = 1; failed <= 5; failed++)
        {
            await Submit(("CurrentAdultPin", "9999"));
            await Saved(store => store.Data.AdultPin!.FailedAttempts == failed);
        }
        await Until(() => Shows(Dialog(window), "Too many attempts. Try again in 30 seconds."));
        // Closes the lockout dialog so no owned window is left open.
        Dialog(window).Close();
    }
}
