/*
 * Builds the settings screen and rebuilds the app around any change that needs it. ShowSettings
 * collects the account card and every setting group as tagged cards through a SettingsPageScope
 * helper. In the new design those cards go into a glass overlay; in the classic design they are
 * stacked on a scrolling page in the main body. Each control's handler saves its preference and,
 * where a save can fail, puts the old value back and shows a notice. Changes to language,
 * navigation style or design rebuild the shell and then call ShowSettings again, through
 * RestartShellForDockAsync or RelocalizeNavigation.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using LibVLCSharp.Avalonia;
using BriroRa.Core;
using Process = System.Diagnostics.Process;
using Avalonia.Controls.Templates;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every call builds all controls fresh from the current preferences, so handlers that rebuild
    /// the shell can simply call this method again and get a page that matches the new state. Cards
    /// are collected first and only attached at the end, once the design decides where they go.
    /// </summary>
    private void ShowSettings()
    {
        // Small pill used for both the account expiry and the parental-control state: an 8-pixel
        // dot in the given colour next to the text.
        Control Status(string text, IBrush color) =>
            new Border
            {
                Background = Ui.SurfaceRaised,
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(11, 5),
                Child = Ui.Row(8,
                    new Ellipse
                    {
                        Width = 8, Height = 8, Fill = color,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    Ui.Text(text, 13, Ui.TextPrimary, FontWeight.Medium)),
            };
        // The design is read once here to choose the layout, but the design switch's handler
        // compares against the live preference, because this captured value is stale after a
        // rebuild.
        var newDesign = NavigationPreferences.NewDesign;
        // The new design needs the backdrop captured before the overlay opens. The classic design
        // closes any leftover overlay and treats settings as an ordinary page with the route
        // "Einstellungen", which RestartShellForDockAsync later checks.
        if (newDesign)
            CaptureSettingsBackdrop();
        else
        {
            CloseSettingsOverlay();
            NextPage();
            _route = "Einstellungen";
            UpdateNavigation();
        }
        // The account and profile are read once per build, and the profile is the instance the
        // text-size and PIN handlers below work on.
        var accountInfo = _xc.Account;
        var profile = _profile;
        // Cards in insertion order with their tab tag ("account", "general", "playback",
        // "protection"). The classic layout ignores the tags and uses only the order.
        var sections = new List<(string Tag, Control Card)>();
        // The page's rows and sections are built by its helper, which also holds the page's
        // actions (PIN, website, renewal).
        var settings = new SettingsPageScope { window = this, newDesign = newDesign, sections = sections, profile = profile! };
        // Row and group builders forward to the scope helper so the code below reads as a flat
        // list of rows and groups.
        Control Settings(string title, string description, Control action, Control? below, string? icon) =>
            settings.SettingRow(title, description, action, below, icon);
        void SettingsGroup(string tab, string title, params Control[] rows) => settings.AddSection(tab, title, rows);
        // Container for the classic page. The heading goes in first, so in the classic layout it
        // sits above the account card and all sections.
        var stack = Ui.Stack(34);
        stack.Name = "SettingsPage";
        stack.MaxWidth = 980;
        stack.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        stack.Margin = new Thickness(48, 30, 48, 56);
        stack.Children.Add(Ui.Stack(8,
            Ui.Text(L.T("Einstellungen", "Settings"), 34, Ui.TextPrimary, FontWeight.Bold),
            Ui.Text(L.T("Dein Programm. So, wie es zu dir passt.", "Your viewing experience, your way."), 15, Ui.TextSecondary)));

        // ActionButton receives the async sign-out method itself, not its result, so the method
        // runs only when the button is clicked.
        var signOut = ActionButton(L.T("Abmelden", "Sign out"), null, "glass", SignOutAsync);
        // A single timestamp is shared by the expiry badge and the Renewable check, so both judge
        // the account at the same instant.
        var now = DateTimeOffset.UtcNow;
        // Expiry badge: a date at or before now shows as expired (red), a date less than or equal
        // to 7 days ahead shows as expiring (warn), a later date shows as active (good), and a
        // missing date shows as idle. For example, an expiry 3 days ahead gives "Expires on" with
        // the warn colour; an expiry equal to now counts as expired because the test is <=.
        var status = accountInfo.Expires is { } en
            ? (en <= now
                ? Status(L.T("Abgelaufen am ", "Expired on ") + en.ToLocalTime().ToString("d", L.Culture), Quiet.Bad)
                : en - now <= TimeSpan.FromDays(7)
                    ? Status(L.T("Läuft ab am ", "Expires on ") + en.ToLocalTime().ToString("d", L.Culture), Quiet.Warn)
                    : Status(L.T("Aktiv bis ", "Active until ") + en.ToLocalTime().ToString("d", L.Culture), Quiet.Good))
            : Status(L.T("Kein Ablaufdatum übermittelt", "No expiry date supplied"), Quiet.Idle);
        // The badge shows only the short date, so the tooltip adds the full date and time in the
        // same culture.
        if (accountInfo.Expires is { } detailed)
            ToolTip.SetTip(status, detailed.ToLocalTime().ToString("f", L.Culture));
        // Initials are the first two letters or digits of the username, upper-cased and skipping
        // punctuation. For example, "a.b-42" gives "AB". A username with no letters or digits
        // gives an empty string, and the fallback text below is used instead.
        var initials = new string(accountInfo.Username.Where(char.IsLetterOrDigit).Take(2).ToArray()).ToUpper(L.Culture);
        var avatar = new Border
        {
            Width = 60, Height = 60, CornerRadius = new CornerRadius(30),
            Background = AvatarFill,
            Child = Ui.Text(initials.Length > 0 ? initials : "6", 22, Ui.TextPrimary, FontWeight.Bold),
        };
        // Centres the initials inside the round 60×60 avatar.
        avatar.Child!.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;

        var account = Ui.Stack(8,
            Ui.Text(accountInfo.Username, 20, Ui.TextPrimary, FontWeight.SemiBold),
            status,
            Ui.Text(L.T("Deine Listen und dein Verlauf bleiben beim Abmelden erhalten.", "Your lists and viewing history are kept when you sign out."), 12, Ui.TextSecondary));
        account.VerticalAlignment = VerticalAlignment.Center;
        status.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // Three columns: the avatar and the actions take only the width they need, and the name
        // and status fill the space between them.
        var profileGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 20 };
        profileGrid.Children.Add(avatar);
        Grid.SetColumn(account, 1);
        profileGrid.Children.Add(account);
        Control accountActions = signOut;
        // The renew button is added only when Renewable says so, and it sits before the sign-out
        // button in one row. Otherwise sign-out stands alone in the third column.
        if (Renewable(now))
        {
            var renew = Ui.Button(L.T("Jetzt verlängern", "Renew now"), "chevron-right", "primary",
                settings.OpenDashboard);
            renew.Name = "SettingsRenewAccess";
            accountActions = Ui.Row(8, renew, signOut);
        }
        accountActions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(accountActions, 2);
        profileGrid.Children.Add(accountActions);
        var accountCard = new Border
        {
            Name = "SettingsAccount",
            Child = profileGrid,
            Padding = new Thickness(24, 22), CornerRadius = new CornerRadius(16),
            Background = Ui.Surface,
        };
        // In the new design the account card is the first section added, so it leads the overlay.
        // In the classic design it goes straight into the stack, above the sections appended at
        // the end.
        if (newDesign)
        {
            GlassCard(accountCard);
            sections.Add(("account", accountCard));
        }
        else
            stack.Children.Add(accountCard);

        // Index 0 is automatic, 1 is German and 2 is English. Any other stored preference is shown
        // as automatic.
        var language = new ComboBox
        {
            Name = "InterfaceLanguage", Width = 252,
            ItemsSource = new[]
            {
                new Category("auto", L.T("Systemsprache", "System language"), false),
                new Category("de", "Deutsch", false),
                new Category("en", "English", false),
            },
            SelectedIndex = LanguagePreferences.Preference switch { "de" => 1, "en" => 2, _ => 0 },
        };
        AutomationProperties.SetName(language, L.T("Sprache der App", "App language"));
        // Handlers are attached after SelectedIndex is set, so building the page does not trigger
        // them. The equality check also ignores re-selecting the current value.
        language.SelectionChanged += async (_, _) =>
        {
            var next = language.SelectedIndex switch { 1 => "de", 2 => "en", _ => "auto" };
            var previous = LanguagePreferences.Preference;
            if (next == previous)
                return;
            // The order matters: the new language is stored first, then cached data in the old
            // language is dropped, then the catalogue is reloaded and the UI is rebuilt, so each
            // step works with the new setting.
            try
            {
                await LanguagePreferences.SetAsync(next);
                // The whole catalogue, every snapshot and the cached responses were
                // fetched for the previous language; keep that cache out of memory in
                // case of a revert, but leave the files in place for a fast switch
                // back rather than forcing another 100-000 row catalogue download.
                await _xc.ClearRequestCacheAsync();
                // Cached pages and catalogues hold text in the old language. They are cleared so
                // the shell and this page are rebuilt with the new strings.
                ClearHomeCache();
                // A new catalogue session is begun before the background load starts, so the load
                // belongs to the new-language session.
                BeginCatalogSession();
                StartBackgroundCatalogLoad();
                // This rebuilds the shell and then this page. The current controls, including this
                // combo box, are discarded and replaced with ones that read the new language.
                RelocalizeNavigation();
                ShowSettings();
            }
            catch (Exception ex)
            {
                // Only the stored preference is set back. Any cache clearing that already ran
                // before the failure stays done.
                await LanguagePreferences.SetAsync(previous);
                Notify(L.T("Die Sprache konnte nicht gespeichert werden: ", "The language could not be saved: ") + ex.Message);
            }
        };

        // Index 0 is the floating dock and 1 is the classic bar. This row is only placed in the
        // classic layout.
        var navigation = new ComboBox
        {
            Name = "NavigationStyle", Width = 252,
            ItemsSource = new[]
            {
                new Category("dock", L.T("Schwebendes Dock", "Floating dock"), false),
                new Category("bar", L.T("Klassische Leiste", "Classic bar"), false),
            },
            SelectedIndex = NavigationPreferences.Dock ? 0 : 1,
        };
        AutomationProperties.SetName(navigation, L.T("Darstellung der Navigation", "Navigation style"));
        // Same pattern as the language handler: do nothing on an unchanged value, save, rebuild
        // the shell, and restore the old value if either the save or the rebuild throws.
        navigation.SelectionChanged += async (_, _) =>
        {
            var old = NavigationPreferences.Dock;
            var next = navigation.SelectedIndex == 0;
            if (next == old)
                return;
            try
            {
                await NavigationPreferences.SetAsync(next);
                await RestartShellForDockAsync(next);
            }
            catch (Exception ex)
            {
                await NavigationPreferences.SetAsync(old);
                Notify(L.T("Die Darstellung konnte nicht gespeichert werden: ", "The navigation style could not be saved: ") + ex.Message);
            }
        };

        // The 252-pixel minimum width matches the width of the combo boxes, so the action controls
        // line up in one column.
        var refreshChannels = ActionButton(L.T("Senderliste aktualisieren", "Refresh channel list"), "refresh", "glass", RefreshCatalogAsync);
        refreshChannels.Name = "SettingsRefreshChannels";
        refreshChannels.MinWidth = 252;
        // The handler compares against the live preference rather than the captured newDesign,
        // which would be out of date after an earlier switch and rebuild.
        var newDesignSwitch = SettingSwitch("NewDesign",
            L.T("Neues Design", "New design"), newDesign,
            async next =>
            {
                if (next == NavigationPreferences.NewDesign)
                    return;
                var previous = NavigationPreferences.NewDesign;
                try
                {
                    await NavigationPreferences.SetNewDesignAsync(next);
                    // The previous layout's cached home page is no longer reachable once the view
                    // is rebuilt; drop it so it renders again in the new layout.
                    ClearHomeCache();
                    // Turning the new design off closes the overlay this page may be shown in.
                    if (!next)
                        CloseSettingsOverlay();
                    // Once the shell restarts, this method's controls are gone; the restart
                    // reopens settings in the new layout, so the user ends up where they flipped
                    // the switch.
                    await RestartShellForDockAsync(next);
                }
                catch (Exception ex)
                {
                    // Restores the stored design flag. The home cache has already been cleared by
                    // this point and simply rebuilds on its next use.
                    await NavigationPreferences.SetNewDesignAsync(previous);
                    Notify(L.T("Die Darstellung konnte nicht gespeichert werden: ", "The new design could not be saved: ") + ex.Message);
                }
            });
        // These rows are built once and placed into different groups depending on the design
        // below.
        var newDesignSetting = Settings(L.T("Neues Design", "New design"),
            L.T("Seitenleiste links, Glas-Look und deine Akzentfarbe. Ausgeschaltet zeigt die App wieder das klassische Design mit der Navigation oben.", "A sidebar on the left, a glass look and your accent colour. Switched off, the app returns to the classic design with the navigation at the top."),
            newDesignSwitch, null, "sparkle");
        var languageSetting = Settings(L.T("Sprache", "Language"), L.T("Automatisch: Deutsch bei deutscher PC-Sprache, sonst Englisch.", "Automatic: German on German PCs, English on all others."), language, null, "globe");
        var connectionSetting = Settings(L.T("Verbindung zum Anbieter", "Provider connection"), L.T("Standard: HTTPS. Ist ein Server gestört oder gesperrt, wechselt die App automatisch zu einem anderen Server und erst zuletzt zu HTTP. HTTP überträgt Zugangsdaten und Inhalte unverschlüsselt.", "Default: HTTPS. If a server is disrupted or blocked, the app switches to another server automatically and only then to HTTP. HTTP sends credentials and content unencrypted."), ConnectionSelector(), null, "link");
        var freshnessSetting = Settings(L.T("Sender & Mediathek", "Channels & library"), L.T("Sender, Filme, Serien und TV-Programm neu laden. Deine Listen bleiben erhalten.", "Reload channels, movies, series and the TV guide. Your lists are kept."), refreshChannels, CatalogFreshness(), "refresh");

        // Only the new design has an accent colour row and splits the general settings into two
        // groups. Only the classic design shows the navigation-style row.
        if (newDesign)
        {
            var accentSetting = Settings(L.T("Akzentfarbe", "Accent colour"), L.T("Farbe für Leuchten, Auswahl und Schalter im neuen Design.", "The colour of glows, selections and switches in the new design."), AccentPicker(), null, "palette");
            SettingsGroup("general", L.T("Design und Sprache", "Design and language"), newDesignSetting, accentSetting, languageSetting);
            SettingsGroup("general", L.T("Verbindung", "Connection"), connectionSetting, freshnessSetting);
        }
        else
            SettingsGroup("general", L.T("Allgemein", "General"),
                Settings(L.T("Navigation", "Navigation"), L.T("Schwebendes Dock über dem Bild oder die klassische Leiste am oberen Rand.", "A floating dock above the artwork or the classic bar along the top."), navigation, null, null),
                newDesignSetting,
                languageSetting,
                connectionSetting,
                freshnessSetting);
        // Index 0 is standard and 1 is larger, matching the profile's LargeProgramText flag.
        var textSizes = new[]
        {
            new Category("standard", L.T("Standard", "Standard"), false),
            new Category("large", L.T("Größer", "Larger"), false),
        };
        var textSize = new ComboBox
        {
            Name = "ProgramTextSize", Width = 252,
            ItemsSource = textSizes,
            SelectedIndex = profile.Data.LargeProgramText ? 1 : 0,
        };
        AutomationProperties.SetName(textSize, L.T("Schriftgröße für Sender und Programm", "Channel and programme text size"));
        // The preview uses the same 18-point and 14-point sizes that the handler sets, so it
        // matches the stored choice from the first build.
        var textPreview = Ui.Text(L.T("20:15  Dein Abendprogramm", "20:15  Your evening programme"), profile.Data.LargeProgramText ? 18 : 14, Ui.TextPrimary, FontWeight.Medium);
        textPreview.Name = "ProgramTextPreview";
        var preview = new Border
        {
            Child = textPreview,
            Background = Ui.SurfaceRaised,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
        };
        preview.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // Set while the catch block resets SelectedIndex, so the handler ignores the selection
        // change caused by its own rollback.
        var changingTextSize = false;
        textSize.SelectionChanged += async (_, _) =>
        {
            if (changingTextSize)
                return;
            var previous = profile.Data.LargeProgramText;
            var requested = textSize.SelectedIndex == 1;
            if (requested == previous)
                return;
            try
            {
                // The profile flag is changed before saving, because SaveAsync writes the profile
                // data. On failure the flag, the combo box and the preview are all put back to the
                // previous value.
                profile.Data.LargeProgramText = requested;
                await profile.SaveAsync();
                // The channel list and guide read the size when they are next built.
                textPreview.FontSize = requested ? 18 : 14;
            }
            catch (Exception ex)
            {
                profile.Data.LargeProgramText = previous;
                changingTextSize = true;
                textSize.SelectedIndex = previous ? 1 : 0;
                changingTextSize = false;
                textPreview.FontSize = previous ? 18 : 14;
                Notify(L.T("Die Schriftgröße konnte nicht gespeichert werden: ", "The text size could not be saved: ") + ex.Message);
            }
        };

        // Text size is stored in the profile, unlike the buffer, language and design settings,
        // which are held in the separate preference stores used elsewhere in this method.
        SettingsGroup("general", L.T("Darstellung", "Appearance"), Settings(L.T("Sender & Programminfos", "Channels & programme information"), L.T("Größere Schrift in der Senderliste und im TV-Programm. Deine Auswahl wird für dieses Konto gespeichert.", "Larger text in the channel list and TV guide. Your choice is saved for this account."), textSize, preview, "tv"));

        // The buffer row gets its control from BufferSelector.
        SettingsGroup("playback", L.T("Wiedergabe", "Playback"),
            Settings(L.T("Puffer", "Buffer"),
                L.T("Ein größerer Puffer überbrückt kurze Verbindungsaussetzer. Sender und Filme starten dafür etwas später. Gilt ab dem nächsten Start eines Streams auf diesem PC.", "A larger buffer bridges short connection drops; channels and films take a little longer to start. Applies from the next stream you start on this PC."), BufferSelector(), null, "play"));

        // The folder and its free space are read once when the page is built. The free-space text
        // is appended only when FreeSpace returns a non-empty string.
        var downloadFolder = DownloadSettings.Folder;
        var freeSpace = FreeSpace(downloadFolder);
        var folderText = Ui.Text(downloadFolder + (freeSpace is { Length: > 0 } ? "  ·  " + freeSpace : ""), 12, Ui.TextSecondary);
        folderText.Name = "SettingsDownloadFolder";
        // The folder is opened with shell execution so the system file browser handles the path.
        // Awaiting the completed task only makes the lambda fit the async action that ActionButton
        // expects.
        var openFolder = ActionButton(L.T("Öffnen", "Open"), "folder", "glass", async () =>
        {
            try
            {
                _ = Process.Start(new System.Diagnostics.ProcessStartInfo(downloadFolder) { UseShellExecute = true });
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Notify(ex.Message);
            }
        });
        var changeFolder = ActionButton(L.T("Ändern …", "Change …"), null, "glass", ChangeDownloadFolderAsync);
        changeFolder.Name = "SettingsChangeDownloadFolder";
        // Switches to the downloads page the same way the classic layout opens settings: a new
        // page, a route, a navigation update, then the page content.
        var openDownloads = ActionButton(L.T("Downloads öffnen", "Open downloads"), "download", "glass",
            async () =>
            {
                NextPage();
                _route = "Downloads";
                UpdateNavigation();
                ShowDownloads();
            });
        openDownloads.MinWidth = 252;
        openDownloads.Name = "SettingsOpenDownloads";
        SettingsGroup("playback", L.T("Downloads", "Downloads"),
            Settings(L.T("Speicherort", "Location"), L.T("Filme und Episoden werden hier als Originaldatei gespeichert – mit allen Tonspuren.", "Movies and episodes are saved here as the original file – with every audio track."), Ui.Row(8, openFolder, changeFolder), folderText, "folder"),
            Settings(L.T("Downloads verwalten", "Manage downloads"), L.T("Warteschlange, Fortschritt und offline verfügbare Titel. Es wird immer nur eine Verbindung genutzt.", "Queue, progress and titles available offline. Only one connection is ever used."), openDownloads, null, "download"));

        // With no PIN the status is idle. With a PIN it is good while content is unlocked and warn
        // while it is locked. The state is read once, so the page reflects it as of this build.
        var hasPin = profile.HasAdultPin;
        var unlocked = profile.AdultContentUnlocked;
        Control protectionStatus = !hasPin
            ? Status(L.T("Ohne PIN frei zugänglich", "Open without a PIN"), Quiet.Idle)
            : unlocked
                ? Status(L.T("Freigegeben bis zum Neustart", "Unlocked until restart"), Quiet.Good)
                : Status(L.T("Gesperrt bis zur PIN-Eingabe", "Locked until PIN entry"), Quiet.Warn);
        var protectionChildren = new List<Control>
        {
            Settings(L.T("18+-Inhalte", "18+ content"),
                profile.HasAdultPin
                    ? L.T("Vorschaubilder sind zensiert und die Wiedergabe gesperrt, bis du deine PIN eingibst. Danach ist alles bis zum Beenden der App freigegeben.", "Artwork is censored and playback locked until you enter your PIN. Everything then stays unlocked until you close the app.")
                    : L.T("Alle Titel, Kategorien und Vorschaubilder sind sichtbar. Mit einer PIN werden 18+-Inhalte zensiert, bis du sie einmal pro App-Start eingibst.", "All titles, categories and artwork are visible. A PIN censors 18+ content until you enter it once per app start."),
                protectionStatus,
                null,
                "shield"),
        };
        // Without a PIN only the set-up row is offered. With a PIN the page shows a lock or unlock
        // toggle chosen by the current state, plus change and remove actions.
        if (!hasPin)
        {
            var createPin = ActionButton(L.T("Adult-PIN festlegen", "Set adult PIN"), "lock", "primary", settings.SetUpPinAsync);
            createPin.Name = "SetAdultPin";
            createPin.MinWidth = 252;
            protectionChildren.Add(Settings(L.T("Optionale Adult-PIN", "Optional adult PIN"), L.T("Lege eine PIN mit 4 bis 8 Ziffern fest, um 18+-Inhalte vor anderen Personen an diesem PC zu schützen.", "Set a PIN with 4 to 8 digits to protect 18+ content from other people using this PC."), createPin, null, "lock"));
        }
        else
        {
            // The label, style and action depend on the unlocked state read at build time: a glass
            // "Lock now" button or a primary "Unlock with PIN" button.
            var toggle = unlocked
                ? ActionButton(L.T("Jetzt sperren", "Lock now"), "lock", "glass", settings.LockAdultContentAsync)
                : ActionButton(L.T("Mit PIN freigeben", "Unlock with PIN"), "lock", "primary", settings.UnlockWithPinAsync);
            toggle.Name = "ToggleAdultAccess";
            toggle.MinWidth = 252;
            protectionChildren.Add(Settings(L.T("Freigabe verwalten", "Manage access"), L.T("Beim Abmelden oder Beenden der App werden die Inhalte wieder gesperrt.", "Content locks again when you sign out or close the app."), toggle, null, unlocked ? "unlock" : "lock"));
            var change = ActionButton(L.T("PIN ändern", "Change PIN"), null, "glass", settings.ChangePinAsync);
            var remove = ActionButton(L.T("PIN entfernen", "Remove PIN"), null, "nav", settings.RemovePinAsync);
            protectionChildren.Add(Settings(L.T("Deine PIN", "Your PIN"), L.T("Zum Ändern oder Entfernen wird die aktuelle PIN benötigt.", "Your current PIN is required to change or remove it."), Ui.Row(6, remove, change), null, "edit"));
        }
        var detectionNote = Ui.Text(L.T("Die Erkennung basiert auf Alterskennzeichnungen und Kategorien deines Anbieters.", "Detection uses the age labels and categories supplied by your provider."), 12, Ui.TextSecondary);
        // The note's margin follows the same rule as the update settings below: 20 pixels to the
        // sides in the new design and 24 in the classic one.
        detectionNote.Margin = newDesign ? new Thickness(20, 14) : new Thickness(24, 14);
        protectionChildren.Add(detectionNote);
        SettingsGroup("protection", L.T("Jugendschutz", "Parental controls"), protectionChildren.ToArray());

        var siteButton = Ui.Button(L.T("Webseite öffnen", "Open website"), null, "glass", settings.OpenWebsite);
        siteButton.MinWidth = 252;
        var updateSettings = UpdateSettings();
        updateSettings.Margin = new Thickness(24, 18);
        var installedVersion = Ui.Text($"v{AppVersion}", 15, Ui.TextPrimary, FontWeight.SemiBold);
        installedVersion.Name = "InstalledVersion";
        // Index 0 means send automatically and 1 means off, mapped from the management
        // preferences.
        var crashReports = new ComboBox
        {
            Name = "CrashReports", Width = 252,
            SelectedIndex = _managementPrefs.SendCrashReports ? 0 : 1,
            ItemsSource = new[]
            {
                new Category("send", L.T("Ja, automatisch", "Yes, automatically"), false),
                new Category("off", L.T("Nein", "No"), false),
            },
        };
        AutomationProperties.SetName(crashReports, L.T("Absturzberichte senden", "Send crash reports"));
        // Unlike the other handlers, nothing here is rolled back if saving the preference throws.
        crashReports.SelectionChanged += async (_, _) =>
        {
            var selected = crashReports.SelectedIndex == 0;
            if (selected == _managementPrefs.SendCrashReports)
                return;
            _managementPrefs.SendCrashReports = selected;
            await SaveManagementPreferencesAsync();
            // SendPendingCrashReportsIfAllowed runs after the save, so it sees the new crash-report preference.
            SendPendingCrashReportsIfAllowed();
        };

        // The new design uses tighter margins than the classic 24×18 set earlier.
        if (newDesign)
            updateSettings.Margin = new Thickness(20, 16);
        // The "account" tag groups version, updates, crash reports and the website row with the
        // account card.
        SettingsGroup("account", L.T("Updates & Service", "Updates & service"), Settings(L.T("Installierte Version", "Installed version"), L.T("Diese Version von RALDEZA PLAY läuft gerade.", "The version of RALDEZA PLAY you’re running."), installedVersion, null, "info"), updateSettings, Settings(L.T("Absturzberichte senden", "Send crash reports"), L.T("Stürzt die App ab, gehen ihre Fehlerprotokolle an RALDEZA, damit wir den Fehler beheben können: ohne Zugangsdaten, Adressen und Titel. Nach 14 Tagen werden sie gelöscht.", "If the app crashes, its error logs go to RALDEZA so we can fix the problem: without credentials, addresses or titles. They are deleted after 14 days."), crashReports, null, "warning"), Settings("RALDEZA.cc", L.T("Unsere Webseite, Angebote und Hilfe.", "Our website, offers and help."), siteButton, null, "globe"));

        // A collapsible section holds the shortcut list and app and attribution details.
        var legalExpander = new Expander
        {
            Header = L.T("Tastatur & App-Informationen", "Keyboard & app information"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        legalExpander.Content = Ui.Stack(18,
            ShortcutList(),
            Ui.Text("RALDEZA PLAY · " +
                (OperatingSystem.IsMacOS()
                    ? L.T("IPTV-Player für Mac", "IPTV player for Mac")
                    : L.T("IPTV-Player für Windows", "IPTV player for Windows")) + " · " +
                AppVersion, 13, Ui.TextSecondary),
            Ui.TmdbLogo(),
            Ui.Text("This product uses the TMDB API but is not endorsed or certified by TMDB.", 12, Ui.TextSecondary),
            Ui.Button(L.T("The Movie Database öffnen", "Open The Movie Database"), null, "nav",
                settings.OpenTmdbWebsite));
        {
            // Setting these keys in the expander's own resources overrides the theme brushes for
            // this control, removing its header and content backgrounds and borders. The hover
            // state gets its own brush below.
            string[] keys = ["ExpanderHeaderBackground", "ExpanderHeaderBackgroundPressed",
                "ExpanderContentBackground", "ExpanderHeaderBorderBrush",
                "ExpanderHeaderBorderBrushPointerOver", "ExpanderHeaderBorderBrushPressed",
                "ExpanderContentBorderBrush"];
            for (var i = 0; i < keys.Length; i++)
                legalExpander.Resources[keys[i]] = Brushes.Transparent;
        }
        legalExpander.Resources["ExpanderHeaderBackgroundPointerOver"] = Quiet.Hover;
        legalExpander.Resources["ExpanderHeaderPadding"] = new Thickness(14, 0, 14, 0);
        legalExpander.Margin = new Thickness(10, 8);
        legalExpander.FontSize = 15;
        legalExpander.FontWeight = FontWeight.SemiBold;
        ((Control)legalExpander.Content).Margin = new Thickness(4, 0, 4, 8);
        SettingsGroup("account", L.T("Info", "About"), legalExpander);
        // The new design passes all tagged sections to GlassSettings and shows them as an overlay,
        // then returns, so the classic stack is not put into the body.
        if (newDesign)
        {
            ShowSettingsOverlay(GlassSettings(sections));
            return;
        }
        // In the classic layout the cards are appended in the order they were added and the tags
        // are ignored.
        foreach (var (_, card) in sections)
            stack.Children.Add(card);
        // The classic page replaces whatever the body showed before, inside a scroll container.
        _body.Content = Ui.Scroll(stack);
    }

    /// <summary>
    /// Rebuilds the shell for the stored navigation style and design, then reopens settings. The
    /// new design shows settings as an overlay, so a settings page underneath moves to the start
    /// route first.
    /// </summary>
    private async Task RestartShellForDockAsync(bool next)
    {
        // The shell is rebuilt first. In the new design, settings opens as an overlay, so a
        // settings route underneath is first moved to "Start", and then the settings view is
        // reopened in the new layout.
        ShowShell();
        if (NavigationPreferences.NewDesign && _route == "Einstellungen")
            await NavigateAsync("Start");
        ShowSettings();
    }

    /// <summary>
    /// Rebuilds the navigation in the current language and refetches the trends, whose titles
    /// come in that language, in the background.
    /// </summary>
    private void RelocalizeNavigation()
    {
        // The trends refetch starts in the background before the shell rebuild, so the rebuild
        // does not wait for it.
        ObserveBackground(EnsureTrendsAsync());
        ShowShell();
    }
}
