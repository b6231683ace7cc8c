/*
 * Tests the settings page and the services behind it: every section is present, each choice takes
 * effect and survives reloading the preferences, a signed release feed is fetched and its
 * installer downloaded, crash reports respect the opt-out, and the panel registers a device and
 * drops acknowledged notices. The constructor points LanguagePreferences at a new temporary
 * folder, and Dispose restores the folder kept in _preferences, so choices made here do not carry
 * into later tests. The class's own Until gives up after 200 polls of 50 ms, about ten seconds.
 */
using System.Text.Json;
using Avalonia.Controls.Primitives;

namespace BriroRa.Tests;

/// <summary>Settings, language, look and playback, updates, crash reports and the panel.</summary>
[Collection("window")]
public sealed class SettingsTests : IDisposable
{
    const string Panel = "https://127.0.0.1:18443/";
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the original folder
    /// before the constructor replaces it, and Dispose can restore it.
    /// </summary>
    readonly string _preferences = LanguagePreferences.StorageDirectory;

    public SettingsTests() => LanguagePreferences.Initialize(Directory.CreateTempSubdirectory().FullName);

    public void Dispose() => LanguagePreferences.Initialize(_preferences);

    static async Task<MainWindow> SettingsOpen()
    {
        var window = StandIns.Window();
        window.Show();
        // A sign-in that an earlier window remembered is restored at the start.
        await window.RestoreCompletion;
        if (WindowStartTests.FindNamed(window, "LoginPage") is not null)
            await window.SignInAsync(StandIns.User, StandIns.Password, CancellationToken.None);
        await window.NavigateAsync("Einstellungen");
        return window;
    }

    /// <summary>
    /// Throws when no control has the name, and fails the assertion when the control is of another
    /// type.
    /// </summary>
    static T Named<T>(ILogical root, string name) where T : Control =>
        Assert.IsAssignableFrom<T>(root.GetLogicalDescendants().OfType<Control>().First(c => c.Name == name));

    static bool Shows(ILogical root, string text) => root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    static async Task Until(Func<bool> done)
    {
        // The condition is checked before each delay, so one that is already true returns at once.
        for (var waited = 0; !done(); waited++)
        {
            Assert.True(waited < 200, "The setting did not take effect.");
            await Task.Delay(50);
        }
    }

    [AvaloniaFact]
    public async Task SettingsPageHoldsEverySectionAndChecksForUpdates()
    {
        var window = await SettingsOpen();
        // Named throws for any missing section, so looking each one up is the whole check.
        foreach (var name in new[] { "SettingsAccount", "NavigationStyle", "NewDesign", "InterfaceLanguage", "ProgramTextSize",
                     "PlaybackBuffer", "SettingsDownloadFolder", "SetAdultPin", "InstalledVersion", "InlineUpdates", "CrashReports" })
            Named<Control>(window, name);
        await window.CheckUpdatesAsync(true);
        // The status text must equal the message a new UnconfiguredUpdateService gives, so the
        // window's check is expected to go through such a service here.
        Assert.Equal((await new UnconfiguredUpdateService().CheckAsync()).Message, Named<TextBlock>(window, "UpdateCheckStatus").Text);
    }

    [AvaloniaFact]
    public async Task EachChoiceTakesEffectAndIsKeptAfterARestart()
    {
        var window = await SettingsOpen();
        // Index 1 switches the interface to German, which the German page titles confirm.
        Named<ComboBox>(window, "InterfaceLanguage").SelectedIndex = 1;
        await Until(() => Shows(window, "Einstellungen") && Shows(window, "Filme"));
        Named<ComboBox>(window, "NavigationStyle").SelectedIndex = 1;
        await Until(() => !NavigationPreferences.Dock);
        Named<ComboBox>(window, "ProgramTextSize").SelectedIndex = 1;
        // Index 1 of the text size enlarges the preview to 18, and the choice is saved in the
        // profile as LargeProgramText.
        await Until(() => Named<TextBlock>(window, "ProgramTextPreview").FontSize == 18);
        Named<ComboBox>(window, "PlaybackBuffer").SelectedIndex = 3;
        // Index 3 of the buffer list stands for 10,000 ms.
        await Until(() => PlaybackPreferences.BufferMs == 10000);
        Named<ToggleButton>(window, "NewDesign").IsChecked = true;
        await Until(() => window.SettingsOverlay is { } overlay && overlay.GetLogicalDescendants().OfType<Control>().Any(c => c.Name == "GlassSettingsPage"));
        // Click is raised directly on the accent button, which lives in the overlay reached
        // through SettingsOverlay.
        Named<Button>(window.SettingsOverlay!, "Accent-teal").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => Accent.Current.Id == "teal");
        window.CloseSettingsOverlay();

        // Initializing again from the same folder acts as a restart. The tuple then shows that
        // each choice came back from storage.
        LanguagePreferences.Initialize(LanguagePreferences.StorageDirectory);
        Assert.Equal(("de", true, false, "teal", 10000), (LanguagePreferences.Preference, NavigationPreferences.NewDesign, NavigationPreferences.Dock, NavigationPreferences.AccentId, PlaybackPreferences.BufferMs));
        // The text size is read from the profile under LocalApplicationData, where the window
        // saved it.
        var profile = new ProfileStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALDEZA PLAY", "profiles-v1"), StandIns.Provider, StandIns.User);
        await profile.LoadAsync();
        Assert.True(profile.Data.LargeProgramText);
    }

    [Fact]
    public async Task SignedFeedFromThePanelIsVerifiedAndItsInstallerDownloaded()
    {
        // Walks up the parent folders until the solution file is found, to reach the trust
        // settings kept under it.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BriroRa.sln"))) root = Path.GetDirectoryName(root)!;
        var trust = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Path.Combine(root, "stubs", ".cache", "update-trust.json")))!;
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var updates = new SignedUpdateService(trust.PanelUrl, trust.UpdatePublicKey, MainWindow.AppVersion, Path.Combine(folder, "release-feed.json"));
        var release = (await updates.CheckAsync()).Feed?.Release;
        Assert.NotNull(release);
        // The downloaded installer's length must equal the size declared in the signed feed.
        var installer = await UpdateDownload.DownloadAsync(release, Path.Combine(folder, "updates"));
        Assert.Equal(release.Size, new FileInfo(installer).Length);
    }

    [Fact]
    public async Task ACrashRecordedInOneRunIsSentAtTheNextStartUnlessTurnedOff()
    {
        var before = Diagnostics.Folder;
        // Diagnostics.Folder is static, so the old value is kept and put back in the finally
        // block.
        var logs = Diagnostics.Folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var preferences = Path.Combine(logs, "management.json");
            // Each call builds a new CrashReports as a fresh start would, reading the send
            // preference from the file through the delegate rather than taking a fixed value.
            CrashReports NextStart() => new(logs, Panel, MainWindow.AppVersion, () => ManagementPreferences.Load(preferences).SendCrashReports);
            Diagnostics.Record("fatal", new InvalidOperationException("first run"));
            // A crash recorded while sending is on is sent at the next start.
            Assert.Equal(CrashReports.Outcome.Sent, await NextStart().SendAsync(CancellationToken.None));
            // Turning sending off before the second crash makes the next start report Disabled
            // instead.
            new ManagementPreferences { SendCrashReports = false }.Save(preferences);
            Diagnostics.Record("fatal", new InvalidOperationException("second run"));
            Assert.Equal(CrashReports.Outcome.Disabled, await NextStart().SendAsync(CancellationToken.None));
        }
        finally { Diagnostics.Folder = before; }
    }

    [Fact]
    public async Task PanelRegistersTheDeviceAndAnAcknowledgedNoticeDoesNotComeBack()
    {
        using var panel = new PanelClient(Panel);
        var device = await panel.RegisterAsync(StandIns.User, MainWindow.AppVersion, CancellationToken.None);
        // The first heartbeat must carry at least one message, because Messages[0] throws
        // otherwise.
        var notice = (await panel.HeartbeatAsync(device.Token, MainWindow.AppVersion, false, CancellationToken.None)).Messages[0];
        await panel.AcknowledgeAsync(device.Token, notice.Id, CancellationToken.None);
        Assert.DoesNotContain((await panel.HeartbeatAsync(device.Token, MainWindow.AppVersion, false, CancellationToken.None)).Messages, n => n.Id == notice.Id);
        // The device is forgotten at the end so it does not stay registered with the panel.
        await panel.ForgetAsync(device.Token, CancellationToken.None);
    }
}
