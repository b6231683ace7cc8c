/*
 * Loads title details through a shared cache, opens links, tracks navigation and the app version,
 * and runs the update and privacy side of the main window. InitializeManagement sets up the update
 * service, panel client and management timer. StartManagementAsync runs once: it starts the timer,
 * schedules a delayed first update check and can restore a saved session. CheckUpdatesAsync stores
 * the latest status or error in fields. RenderUpdateSettings and the update window then redraw
 * from those fields. UpdateLayout and VersionStep build the controls shown inside the update
 * window.
 */
namespace BriroRa.Desktop;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;
using System.Net.Http;

public sealed partial class MainWindow : Window {
	/// <summary>
	/// Serves cached details when present; otherwise every caller for the same key awaits one
	/// shared load task. Cancelling ct only abandons this caller's wait, not the shared load.
	/// </summary>
	private async Task<TitleDetails> DetailsAsync(CatalogItem item, CancellationToken ct) {
		if (_details.TryGetValue(item.Key, out var cached)) return cached;
		if (!_detailLoads.TryGetValue(item.Key, out var load)) {
			// The task is stored before any await, so a second call arriving meanwhile finds it
			// and does not start another load.
			ObserveBackground(_detailLoads[item.Key] = load = LoadDetailsAsync(item));
			ForgetDetailsLoadAsync(item.Key, load);
		}
		try {
			return await load.WaitAsync(ct);
		} finally {
			// Removes the entry only if it is still this same completed task, so a newer load
			// stored for the key is left alone. After a failed load, the entry is gone and the
			// next call starts a fresh load.
			if (load.IsCompleted && _detailLoads.GetValueOrDefault(item.Key) == load)
				_detailLoads.Remove(item.Key);
		}
	}
	void OpenUrl(string url) {
		// Only absolute https URLs are opened; anything else is ignored without a message.
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https") return;
		// Shell execution hands the URL to the system's default handler; any failure becomes a
		// localized notice instead of an exception.
		try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { Notify(L.T("Der Browser konnte nicht geöffnet werden.", "Unable to open your browser.")); }
	}
	/// <summary>
	/// While the settings overlay is open, the settings entry is marked active whatever _route
	/// holds.
	/// </summary>
	void UpdateNavigation() { foreach (var pair in _navigation) pair.Value.Classes.Set("active", pair.Key == (_settingsOverlay is not null ? "Einstellungen" : _route)); _dockIndicator?.Invoke(); }
	static internal string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.1.10";
	string ManagementPreferencesPath => System.IO.Path.Combine(_profileDirectory, "management.json");
	/// <summary>
	/// Without an update public key, _updates and _panel are not assigned here.
	/// StartManagementAsync then skips the timer and update checks, which keeps the _updates!
	/// access in CheckUpdatesAsync reachable only when it was set.
	/// </summary>
	void InitializeManagement() {
		ReleaseTrust.Apply(_config);
		_managementPrefs = ManagementPreferences.Load(ManagementPreferencesPath);
		if (!string.IsNullOrWhiteSpace(_config.UpdatePublicKey)) {
			// Signed per-platform feeds on Windows and macOS; other platforms use the website updater.
			_updates = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? new SignedUpdateService(_config.PanelUrl, _config.UpdatePublicKey, AppVersion, System.IO.Path.Combine(_profileDirectory, "release-feed.json")) : new WebsiteUpdateService(AppVersion);
			_panel = new PanelClient(_config.PanelUrl);
		}
		// Only hooks the handler; the timer first ticks after StartManagementAsync starts it.
		_managementTimer.Tick += (_, _) => Run(ManagementTickAsync);
	}
	/// <summary>
	/// Writes the privacy choices off the UI thread; a failed write is only recorded, and the
	/// choice in memory stays for this session.
	/// </summary>
	async Task SaveManagementPreferencesAsync() {
		try { await Task.Run(() => _managementPrefs.Save(ManagementPreferencesPath)); }
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Diagnostics.Record("crash-reports-save", ex); }
	}
	/// <summary>
	/// The crash sender reads the saved choice when it runs; once reports are allowed again, the
	/// ones still waiting are sent now instead of at the next start.
	/// </summary>
	void SendPendingCrashReportsIfAllowed() {
		if (_managementPrefs.SendCrashReports) ObserveBackground(CrashReports.SendPending());
	}

	async Task StartManagementAsync() {
		// The flag is set before the first await, so a repeated call returns at once even while
		// the first call is still running.
		if (_managementStarted) return;
		_managementStarted = true;
		if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) {
			var updates = System.IO.Path.Combine(_profileDirectory, "updates");
			// Stale installer cleanup runs in the background, so startup does not wait on file
			// I/O.
			ObserveBackground(Task.Run(() => UpdateDownload.RemoveStaleInstallers(updates, AppVersion)));
		}
		if (_panel is not null) {
			// Stamping the check time now keeps the first ticks from also checking; the delayed
			// check below does the first one.
			_lastUpdateCheck = DateTimeOffset.UtcNow;
			_managementTimer.Start();
			// The delay is cancelled through _managementCts, and the check is skipped if shutdown
			// began during the wait.
			Run(async () => { await Task.Delay(UpdateStartDelay, _managementCts.Token); if (!_shuttingDown) await CheckUpdatesAsync(false); });
		}
		if (_rememberSession && _sessionStore.Exists) await RestoreSessionAsync();
	}
	async Task ManagementTickAsync() {
		if (_shuttingDown) return;
		// With the last check at 10:00, a tick at 10:04 only sends presence, while a tick at 10:05
		// also checks. Failed checks also stamp the time, so errors are retried at most every five
		// minutes.
		if (DateTimeOffset.UtcNow - _lastUpdateCheck >= TimeSpan.FromMinutes(5)) await CheckUpdatesAsync(false);
		await SendPresenceAsync();
	}
	internal async Task CheckUpdatesAsync(bool showResult) {
		// A zero timeout makes an overlapping call return immediately instead of queueing behind
		// the running check.
		if (!await _updateGate.WaitAsync(0)) return;
		// Rendering here shows the progress line and disables the check button before the request
		// starts.
		_checkingUpdates = true; _updateError = null; RenderUpdateSettings();
		try {
			try {
				_updateStatus = await _updates!.CheckAsync(_managementCts.Token);
				_lastUpdateCheck = DateTimeOffset.UtcNow;
				var release = _updateStatus.Feed?.Release;
				// The window opens for any required update. For an optional one it opens only on
				// automatic checks, and only if that version was not dismissed. A manual check
				// that finds an optional update instead shows the inline install button.
				if (release is not null && (_updateStatus.Required || (!showResult && _updateStatus.Available && _dismissedUpdateVersion != release.Version))) {
					ShowUpdateWindow();
					RenderUpdateWindow(null);
				}
				else if (_updateWindow is not null) RenderUpdateWindow(null);
				RefreshAnnouncements();
			} catch (ServiceException ex) {
				// The message replaces the status text in the settings, shown in the error colour.
				_updateError = ex.Message; _lastUpdateCheck = DateTimeOffset.UtcNow;
				if (_updateWindow is not null) RenderUpdateWindow(ex.Message);
			}
		} finally { _checkingUpdates = false; RenderUpdateSettings(); _updateGate.Release(); }
	}
	Control UpdateSettings() {
		// Creates the host once; each RenderUpdateSettings call replaces its child with freshly
		// built controls.
		_updateSettings = new() { Name = "InlineUpdates", Margin = new Thickness(0, 6) };
		RenderUpdateSettings();
		return _updateSettings;
	}

	void RenderUpdateSettings() {
		if (_updateSettings is null) return;
		var status = _updateStatus; var release = status?.Feed?.Release;
		// Text priority: checking, then error, then available version, then up to date, then the
		// status message. Without a message it falls back to "Installed version: " plus
		// AppVersion.
		var text = _checkingUpdates ? L.T("Updates werden gesucht …", "Checking for updates …") : _updateError ?? (status?.Available == true ? L.T("Version ", "Version ") + release!.Version + L.T(" ist verfügbar.", " is available.") : status?.Configured == true ? L.T("Du bist auf dem neuesten Stand.", "You’re up to date.") : status?.Message ?? L.T("Installierte Version: ", "Installed version: ") + AppVersion);
		var statusText = Ui.Text(text, 13, _updateError is null ? Ui.TextSecondary : Quiet.Error);
		statusText.Name = "UpdateCheckStatus";
		// A polite live region lets screen readers announce the status text when it changes.
		AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
		var details = Ui.Stack(8, Ui.Text(L.T("Updates", "Updates"), 15, Ui.TextPrimary, FontWeight.SemiBold), statusText);
		if (status?.FromCache == true) details.Children.Add(Ui.Text(status.Message, 12, Ui.TextSecondary));
		if (status?.Available == true) {
			// Release notes from the signed release.
			if (!string.IsNullOrWhiteSpace(release?.Notes)) details.Children.Add(Ui.Text(release.Notes, 13, Ui.TextSecondary));
		}
		// Indeterminate progress line while the request runs.
		if (_checkingUpdates) details.Children.Add(new ProgressBar {
			IsIndeterminate = true, Height = 2,
			Foreground = Ui.ProgressFill, Background = Ui.ProgressTrack
		});
		var check = ActionButton(L.T("Nach Updates suchen", "Check for updates"), "refresh", "glass", () => CheckUpdatesAsync(true));
		check.Name = "CheckUpdates";
		check.IsEnabled = !_checkingUpdates;
		check.MinWidth = 252;
		var actions = Ui.Stack(10, check);
		// The install button captures this release object, so it installs the version shown even
		// if a later check changes _updateStatus.
		if (!_checkingUpdates && status?.Available == true && release is not null) {
			var installUpdate = ActionButton(L.T("Herunterladen & installieren", "Download & install"), null, "primary", async () => { ShowUpdateWindow(); await InstallUpdateAsync(release, true); });
			installUpdate.Name = "InstallUpdateInline"; actions.Children.Add(installUpdate);
		}
		details.Margin = new Thickness(0, 0, 36, 0);
		var trailing = new Grid { ColumnDefinitions = new("*,Auto") };
		trailing.Children.Add(details); Grid.SetColumn(actions, 1); trailing.Children.Add(actions);
		_updateSettings.Child = trailing;
	}
	void ShowUpdateWindow() {
		// Do not open a modal and then disable the only close button while a startup/update check is still in flight.
		if (_checkingUpdates && _updateStatus is null && _updateError is null) return;
		// Keeps to one update window at a time, and none during shutdown or while the main window
		// is hidden.
		if (_updateWindow is not null || _shuttingDown || !IsVisible) return;
		_updateWindowCanClose = false;
		_updatePanel = new Border();
		// Do not allow background playback to continue underneath a required update.
		var required = _updateStatus?.Required ?? false;
		var window = GlassWindow("UpdateWindow", L.T("RALDEZA PLAY aktualisieren", "Update RALDEZA PLAY"), 640, 620, _updatePanel, required ? () => { } : null, !required);
		// Closing is refused while a download runs or the update is required, unless
		// _updateWindowCanClose was set or the app is shutting down.
		window.Closing += (_, e) => { if ((_downloadingUpdate || (_updateStatus?.Required ?? false)) && !_updateWindowCanClose && !_shuttingDown) e.Cancel = true; };
		// Clearing both fields lets a later check open a new window.
		window.Closed += (_, _) => { _updateWindow = null; _updatePanel = null; };
		_updateWindow = window;
		// Playback is closed so it cannot keep running underneath a required update.
		if ((_updateStatus?.Required ?? false) && _player is { } playingPlayer) Run(playingPlayer.ClosePlaybackAsync);
		var checkingSpinner = new PlaybackSpinner { HorizontalAlignment = HorizontalAlignment.Left };
		// Shows a checking state with a spinner until the window is rendered again with the real
		// status.
		_updatePanel.Child = UpdateLayout("", Ui.TextSecondary, L.T("Update-Informationen werden geprüft …", "Checking update information …"), L.T("Einen Moment – die signierten Versionsdaten werden überprüft.", "One moment – the signed release data is being verified."), checkingSpinner, []);
		// The modal task is not awaited, so this method returns while the window stays open.
		_ = this.ShowModalAsync<object>(window);
	}
	static Control UpdateLayout(string eyebrow, IBrush eyebrowColor, string title, string text, Control? details, IReadOnlyList<Control?> actions, Control? footnote = null) {
		// Three rows: a fixed header, scrolling content, and an optional action bar.
		var headerHeight = NavigationPreferences.NewDesign ? 104 : 156;
		var headerGrid = new Grid { Height = headerHeight };
		if (NavigationPreferences.NewDesign) {
			headerGrid.Children.Add(new Border { IsHitTestVisible = false, Background = Accent.Radial(Accent.Main, 0.34, 0.50, 0, 0.60, 1.20) });
		} else {
			headerGrid.Children.Add(new Border {
				IsHitTestVisible = false,
				Background = new RadialGradientBrush {
					Center = new RelativePoint(0.5, 0.0, RelativeUnit.Relative),
					GradientOrigin = new RelativePoint(0.5, 0.0, RelativeUnit.Relative),
					RadiusX = new RelativeScalar(0.55, RelativeUnit.Relative),
					RadiusY = new RelativeScalar(1.10, RelativeUnit.Relative),
					GradientStops = {
						new GradientStop(Color.Parse("#337FB2FF"), 0.0),
						new GradientStop(Color.Parse("#105B8FD6"), 0.55),
						new GradientStop(Color.Parse("#005B8FD6"), 1.0)
					}
				}
			});
		}
		var brandButton = Ui.Brand(NavigationPreferences.NewDesign ? 28 : 34);
		brandButton.HorizontalAlignment = HorizontalAlignment.Center;
		brandButton.VerticalAlignment = VerticalAlignment.Center;
		brandButton.Margin = new Thickness(0, NavigationPreferences.NewDesign ? 14 : 8, 0, 0);
		if (NavigationPreferences.NewDesign) brandButton.Effect = new DropShadowEffect { Color = Accent.Main, BlurRadius = 26, OffsetX = 0, OffsetY = 0, Opacity = 0.45 };
		headerGrid.Children.Add(brandButton);

		var content = Ui.Stack(14);
		content.Margin = new Thickness(36, 4, 36, 20);
		if (eyebrow.Length > 0 && NavigationPreferences.NewDesign) {
			// A nearly grey eyebrow colour is swapped for the accent colour. For example, R138
			// G143 B150 has a channel spread of 12, below 24, so Accent.Light is used.
			Color accentColor = eyebrowColor is ISolidColorBrush { Color: { } c } && Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) < 24 ? Accent.Light : ((ISolidColorBrush)eyebrowColor).Color;
			var pillLabel = Ui.Text(eyebrow.ToUpper(L.Culture), 11, new SolidColorBrush(accentColor), FontWeight.Bold);
			pillLabel.LetterSpacing = 1.4;
			var pillDot = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(accentColor), VerticalAlignment = VerticalAlignment.Center };
			content.Children.Add(new Border {
				Child = Ui.Row(8, [pillDot, pillLabel]), HorizontalAlignment = HorizontalAlignment.Left,
				CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 5, 12, 5),
				Background = new SolidColorBrush(Accent.With(accentColor, .14)),
				BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Accent.With(accentColor, .40))
			});
		} else if (eyebrow.Length > 0) {
			var tagLabel = Ui.Text(eyebrow.ToUpper(L.Culture), 12, eyebrowColor, FontWeight.Bold);
			tagLabel.LetterSpacing = 1.6;
			content.Children.Add(tagLabel);
		}
		content.Children.Add(Ui.Text(title, 28, Ui.TextPrimary, FontWeight.Bold));
		if (text.Length > 0) {
			var message = Ui.Text(text, 15, Ui.TextSecondary);
			message.LineHeight = 23;
			content.Children.Add(message);
		}
		if (details is not null) {
			details.Margin = new Thickness(0, 6, 0, 0);
			content.Children.Add(details);
		}
		var contentGrid = new Grid { RowDefinitions = new("Auto,*,Auto") };
		contentGrid.Children.Add(headerGrid);
		var contentScroll = Ui.Scroll(content);
		Grid.SetRow(contentScroll, 1);
		contentGrid.Children.Add(contentScroll);
		if (NavigationPreferences.NewDesign) {
			// The mask fades out the last tenth of the scroll area.
			contentScroll.OpacityMask = Ui.Gradient(false, (Colors.Black, 0.0), (Colors.Black, 0.90), (Colors.Transparent, 1.0));
		}
		if (actions.Count > 0 || footnote is not null) {
			// Only Button controls get the rounded shape. MinHeight rises to 46 but is never
			// lowered.
			foreach (var btn in actions.Concat(footnote is null ? [] : [footnote]).OfType<Button>()) {
				btn.CornerRadius = new CornerRadius(24);
				btn.MinHeight = Math.Max(btn.MinHeight, 46);
			}
			// Actions sit in the left column and the footnote in the right; the star column
			// between them pushes them apart.
			var actionBar = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
			actionBar.Children.Add(Ui.Row(10, actions.ToArray()));
			if (footnote is not null) {
				footnote.VerticalAlignment = VerticalAlignment.Center;
				Grid.SetColumn(footnote, 2);
				actionBar.Children.Add(footnote);
		}
			var barBorder = new Border { Child = actionBar, Padding = new Thickness(36, 18, 36, 24), BorderBrush = Ui.Hairline, BorderThickness = new Thickness(0, 1, 0, 0) };
			if (NavigationPreferences.NewDesign) {
				barBorder.BorderBrush = Ui.Gradient(true, (Color.Parse("#00FFFFFF"), 0.0), (Accent.With(Accent.Main, .45), 0.5), (Color.Parse("#00FFFFFF"), 1.0));
				barBorder.Padding = new Thickness(36, 16, 36, 26);
			}
			Grid.SetRow(barBorder, 2);
			contentGrid.Children.Add(barBorder);
		}
		return contentGrid;
	}
	static Control VersionStep(string installed, string? next) {
		Border Chip(string text, IBrush background, IBrush foreground) =>
			new() { Child = Ui.Text(text, 13, foreground, FontWeight.SemiBold), CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5), Background = background };
		// Children are the installed chip, then the chevron and the new-version chip only when
		// next is given.
		var step = Ui.Row(10,
			Chip(L.T("Installiert ", "Installed ") + installed, Ui.GlassFill, Ui.TextSecondary));
		if (next is not null) {
			step.Children.Add(Ui.Icon("chevron-right", Ui.TextSecondary, 14));
			step.Children.Add(Chip("Version " + next, Ui.Action, Ui.OnAction));
		}
		if (NavigationPreferences.NewDesign) {
			// A glassy "Installed" chip beside an accent-filled, glowing chip for the new version.
			if (step.Children[0] is Border oldChip) {
				oldChip.BorderThickness = new Thickness(1); oldChip.BorderBrush = Brush.Parse("#1FFFFFFF"); oldChip.Background = Brush.Parse("#0FFFFFFF");
				// Index 2 is the new-version chip; the count check skips styling when no next
				// version was passed.
				if (step.Children.Count > 2 && step.Children[2] is Border newChip && newChip.Child is TextBlock newChipText) {
					newChip.Background = Accent.Fill(1); newChip.BoxShadow = Accent.Glow(0.45);
					newChipText.Foreground = Brushes.White;
		}
	}
		}
		return step;
	}
}
