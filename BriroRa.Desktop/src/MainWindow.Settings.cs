/*
 * Builds the settings overlay: a left-aligned glass panel with a tab bar and section cards, laid
 * over a dimming shade that closes the overlay when pressed. GlassSettings adds every section body
 * to one content stack and keeps the sections in _settingsSections and the tab buttons in
 * _settingsButtons. SelectSettingsTab then sets the "selected" class and section visibility from
 * _settingsTab. Styles for tabs, glass buttons and combo boxes are registered on _settingsRoot, so
 * they reach only controls inside the overlay. AccentPicker saves a palette choice and then calls
 * ShowShell and ShowSettings, and SettingSwitch wraps a ToggleButton whose async callback is not
 * started again while a call is still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Input;

namespace BriroRa.Desktop;

/// <summary>
/// APP-EINSTELLUNGEN als Liquid-Glass-Seitenblatt: schwebende Panel-Karte,
/// Reiter-Kapsel oben, Abschnitte als Glas-Karten.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Takes section bodies that are already built and adds them as they are. The root, panel,
    /// shade and edge are also stored in fields that LayoutEdge and SelectSettingsTab read, so
    /// those fields describe the overlay built most recently.
    /// </summary>
    private Control GlassSettings(IReadOnlyList<(string Title, Control Body)> sections)
    {
        // SelectSettingsTab compares these ids with each section's Title. A section therefore
        // shows only when its title equals one of these ids: a section titled "playback" appears
        // under the second tab, and a section with any other title is never shown.
        var tabs = new (string Id, string Label, string Glyph)[]
        {
            ("general", L.T("Allgemein", "General"), "settings"),
            ("playback", L.T("Wiedergabe & Downloads", "Playback & downloads"), "play"),
            ("protection", L.T("Jugendschutz", "Parental controls"), "shield"),
            ("account", L.T("Konto & Info", "Account & about"), "user")
        };
        // A stored tab id that is not among the four falls back to "general". Without this, no
        // button would be marked and every section would stay hidden.
        if (!tabs.Any(tab => tab.Id == _settingsTab))
        {
            _settingsTab = "general";
        }

        var heading = Ui.Text(L.T("APP-EINSTELLUNGEN", "APP SETTINGS"), 13,
            Ui.TextSecondary, FontWeight.SemiBold);
        heading.LetterSpacing = 1.8;
        var tabBar = new WrapPanel
        {
            Name = "SettingsTabs",
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8
        };

        // All bodies go in at once and switching tabs only flips IsVisible, so the section
        // controls and their state survive tab changes.
        var content = new StackPanel { Name = "SettingsTabContent", Spacing = ModalRadius };
        _settingsSections = sections;
        foreach (var (title, body) in sections)
        {
            content.Children.Add(body);
        }
        // Reset on each build, so SelectSettingsTab only touches buttons from this build.
        _settingsButtons = [];
        foreach (var (id, label, glyph) in tabs)
        {
            var face = new TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            var button = new Button
            {
                Name = "SettingsTab-" + id, Content = face, Height = 44, MinHeight = 44,
                Padding = new Thickness(20, 0), CornerRadius = new CornerRadius(12)
            };
            button.Classes.Add("settings-tab");
            AutomationProperties.SetName(button, label);
            // A click on the current tab does nothing. Otherwise the id is stored before the view
            // updates, so the next call to GlassSettings opens on the same tab.
            button.Click += (_, _) =>
            {
                if (id == _settingsTab)
                {
                    return;
                }
                _settingsTab = id;
                SelectSettingsTab(id);
            };
            _settingsButtons.Add((id, button));
            tabBar.Children.Add(button);
        }

        // One-pixel divider whose gradient runs from half-opaque accent through faint white to
        // fully transparent.
        var divider = new Border
        {
            Height = 1,
            Background = Ui.Gradient(true, (Accent.With(Accent.Main, 0.5), 0), (Color.Parse("#1AFFFFFF"), 0.35), (Color.Parse("#00FFFFFF"), 1))
        };
        var column = Ui.Stack(26, heading, tabBar, divider, content);
        // The column is left-aligned and capped at 860 pixels wide, so it does not stretch across
        // wide windows.
        column.Margin = new Thickness(HeaderSolidOffset, 44, HeaderSolidOffset, 56);
        column.MaxWidth = 860;
        column.HorizontalAlignment = HorizontalAlignment.Left;

        // Glas-Schichten: Hintergrund, Matte, Akzentschein, Glanz und Lichtkante am rechten Rand.
        Control page = new Grid
        {
            Name = "SettingsGlass",
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = true,
            Children =
            {
                SettingsBackdrop(),
                new Border { Background = Ui.Gradient(true, ("#CC0C0C10", 0), ("#B30C0C10", 0.7), ("#990C0C10", 1)) },
                new Border
                {
                    IsHitTestVisible = false,
                    Background = Accent.Radial(Accent.Main, 0.28, 0.0, 0.0, 0.9, 0.5)
                },
                new Border
                {
                    IsHitTestVisible = false,
                    Background = Ui.Gradient(false, ("#0FFFFFFF", 0), ("#00FFFFFF", 0.35))
                },
                new Border
                {
                    IsHitTestVisible = false,
                    BorderThickness = new Thickness(0, 0, 1, 0),
                    BorderBrush = Ui.Gradient(false,
                        (Color.Parse("#40FFFFFF"), 0), (Color.Parse("#14FFFFFF"), 0.5), (Accent.With(Accent.Main, 0.4), 1))
                },
                Ui.Scroll(column)
            }
        };

        // As the first, unaligned child of the root grid, the shade fills the whole overlay.
        // Presses on the panel land on the panel, which is drawn above it, and only presses
        // outside the panel reach SettingsShadePressed.
        _settingsShade = new Border
        {
            Name = "SettingsShade",
            Background = Ui.Gradient(true, ("#8C000000", 0), ("#4D000000", 0.55), ("#33000000", 1))
        };
        _settingsShade.PointerPressed += SettingsShadePressed;

        // Not hit-testable, so presses pass through to the shade beneath. Its width is set in
        // LayoutEdge, and its shadow is offset 18 pixels to the right with a 60-pixel blur.
        _settingsEdge = new Border
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse("#01000000"),
            BoxShadow = BoxShadows.Parse("18 0 60 0 #A6000000")
        };

        // Child order sets the drawing order: shade at the bottom, shadow edge above it, panel on
        // top.
        _settingsRoot = new Grid { Name = "GlassSettingsPage", ClipToBounds = true, Children = { _settingsShade, _settingsEdge, page } };
        // Each size change of the root copies the panel's current width onto the edge.
        _settingsRoot.SizeChanged += LayoutEdge;
        _settingsPanel = page;
        // Selector builders shared by the rules below. `selected` adds the "selected" class that
        // SelectSettingsTab sets, so its rules match only the active tab.
        var tab = (Selector s) => s.OfType<Button>().Class("settings-tab");
        var selected = (Selector s) => s.OfType<Button>().Class("settings-tab").Class("selected");

        Accent.Skin(_settingsRoot, tab,
            background: Brush.Parse("#0FFFFFFF"), borderBrush: GlassCardEdge);
        Accent.Skin(_settingsRoot, tab, ":pointerover",
            background: Brush.Parse("#1FFFFFFF"), borderBrush: Brush.Parse("#33FFFFFF"));
        Accent.Skin(_settingsRoot, tab, ":pressed",
            background: Brush.Parse("#0AFFFFFF"), borderBrush: GlassCardEdge);

        // One rim brush is shared by the three selected-state rules.
        var selectedRim = new SolidColorBrush(Accent.With(Accent.Main, 0.9));
        Accent.Skin(_settingsRoot, selected,
            background: Accent.Fill(0.34), borderBrush: selectedRim, boxShadow: Accent.Glow(0.35, 20, 4));
        Accent.Skin(_settingsRoot, selected, ":pointerover",
            background: Accent.Fill(0.44), borderBrush: selectedRim, boxShadow: Accent.Glow(0.5, 24, 4));
        Accent.Skin(_settingsRoot, selected, ":pressed",
            background: Accent.Fill(0.28), borderBrush: selectedRim);

        // Tab text is secondary at rest, primary on hover and white on the selected tab, all
        // semibold.
        Accent.Color(_settingsRoot, tab, TextBlock.ForegroundProperty, Ui.TextSecondary, FontWeight.SemiBold);
        Accent.Color(_settingsRoot, s => tab(s).Class(":pointerover"), TextBlock.ForegroundProperty, Ui.TextPrimary, FontWeight.SemiBold);
        Accent.Color(_settingsRoot, selected, TextBlock.ForegroundProperty, Brushes.White, FontWeight.SemiBold);

        // Any button inside the overlay that carries the "glass" class gets an accent tint that
        // strengthens on hover and fades when pressed.
        var glass = (Selector s) => s.OfType<Button>().Class("glass");
        Accent.Skin(_settingsRoot, glass,
            background: Accent.Tint(0.12), borderBrush: new SolidColorBrush(Accent.With(Accent.Main, 0.5)));
        Accent.Skin(_settingsRoot, glass, ":pointerover",
            background: Accent.Tint(0.24), borderBrush: new SolidColorBrush(Accent.With(Accent.Main, 0.8)),
            boxShadow: Accent.Glow(0.3, 16, 2));
        Accent.Skin(_settingsRoot, glass, ":pressed",
            background: Accent.Tint(0.08), borderBrush: new SolidColorBrush(Accent.With(Accent.Main, 0.5)));

        // Combo boxes get a faint white fill and the glass card rim on the control itself.
        _settingsRoot.Styles.Add(new Style(s => s.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#14FFFFFF")),
                new Setter(TemplatedControl.BorderBrushProperty, GlassCardEdge),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1))
            }
        });
        // The hover look is set on the Border named "Background" inside the combo box template,
        // not on the control's own properties.
        _settingsRoot.Styles.Add(new Style(s => s.OfType<ComboBox>().Class(":pointerover")
            .Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brush.Parse("#1FFFFFFF")),
                new Setter(Border.BorderBrushProperty, new SolidColorBrush(Accent.With(Accent.Main, 0.6)))
            }
        });
        // Run once before returning, so the stored tab is marked and only its sections are visible
        // from the start.
        SelectSettingsTab(_settingsTab);
        return _settingsRoot;
    }

    /// <summary>
    /// Starts empty, so SelectSettingsTab can run before any build without meeting a null list.
    /// </summary>
    private IReadOnlyList<(string Title, Control Body)> _settingsSections = [];

    /// <summary>
    /// Marks the tab's button and shows only the sections that belong to that tab.
    /// </summary>
    private void SelectSettingsTab(string id)
    {
        // Classes.Set adds or removes the class. Because the four ids differ, only the matching
        // button keeps "selected".
        foreach (var (tab, button) in _settingsButtons)
        {
            button.Classes.Set("selected", tab == id);
        }
        // The section's Title is the value compared with the tab id here.
        foreach (var (tab, body) in _settingsSections)
        {
            body.IsVisible = tab == id;
        }
    }

    private void SettingsShadePressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled so the press does not route further up before the overlay closes.
        e.Handled = true;
        CloseSettingsOverlay();
    }

    /// <summary>
    /// The shadow edge takes the panel's width, so its shadow falls just past the panel's right side.
    /// </summary>
    private void LayoutEdge(object? sender, SizeChangedEventArgs e)
    {
        // Skipped while no panel is stored.
        if (_settingsPanel is { } page)
        {
            // The edge sits at the same left origin as the panel, so an equal width puts its right
            // side, and the shadow cast from it, at the panel's right border.
            _settingsEdge.Width = page.Bounds.Width;
        }
    }

    private static Control GlassSection(string title, Control body)
    {
        // The heading is indented 2 pixels. The body is wrapped in a fresh Border, which GlassCard
        // then styles.
        var heading = Ui.Text(title, 14, Ui.TextSecondary, FontWeight.Medium);
        heading.Margin = new Thickness(2, 0, 0, 0);
        return Ui.Stack(12, heading,
            GlassCard(new Border { Child = body }));
    }

    private static Border GlassCard(Border card)
    {
        // Mutates the given border and returns the same instance, so a new border can be passed
        // inline. ClipToBounds keeps content inside the 18-pixel corners. The shadow pairs a drop
        // 14 pixels down with 34 blur and a 1-pixel inset highlight along the top.
        card.Background = GlassCardFill;
        card.BorderBrush = Accent.Rim(1);
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(18);
        card.ClipToBounds = true;
        card.BoxShadow = BoxShadows.Parse("0 14 34 0 #4D000000, inset 0 1 0 0 #1FFFFFFF");
        return card;
    }

    /// <summary>
    /// A 38-pixel rounded tile with a faint accent fill and rim around a 17-pixel icon in the light
    /// accent colour.
    /// </summary>
    private static Border GlassIconTile(string icon) => new()
    {
        Width = 38, Height = 38, CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1),
        Background = Accent.Fill(0.16),
        BorderBrush = new SolidColorBrush(Accent.With(Accent.Main, 0.35)),
        Child = Ui.Icon(icon, Accent.LightBrush, 17)
    };

    /// <summary>
    /// Auswahl der Akzentfarbe: ein Farbfeld je Palette, das gewählte mit weißem Ring und Schein.
    /// </summary>
    private Control AccentPicker()
    {
        var picker = Ui.Row(10);
        picker.Name = "AccentColor";
        foreach (var palette in Accent.All)
        {
            // Decided when the picker is built. The ring and glow follow a new choice only when a
            // new picker is built.
            var chosen = palette.Id == Accent.Current.Id;
            // Diagonal gradient from the palette's light colour through main at 45% to deep. For
            // the chosen swatch, the glow colour is the main colour at 0.8 alpha, written as eight
            // hex digits from ToUInt32 and formatted invariantly so the shadow string parses the
            // same under any culture.
            var swatch = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(palette.Light, 0), new GradientStop(palette.Main, 0.45), new GradientStop(palette.Deep, 1) }
                },
                BoxShadow = chosen ? BoxShadows.Parse(System.FormattableString.Invariant($"0 0 14 0 #{Accent.With(palette.Main, 0.8).ToUInt32():X8}")) : default
            };
            // A 36-pixel ring with a 2-pixel border leaves 32 pixels inside, so the 26-pixel
            // swatch has a 3-pixel gap on each side.
            var ring = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2),
                BorderBrush = chosen ? Brushes.White : Brushes.Transparent,
                Child = swatch
            };
            var button = new Button
            {
                Name = "Accent-" + palette.Id, Content = ring, Padding = new Thickness(0),
                MinHeight = 0, MinWidth = 0, CornerRadius = new CornerRadius(18),
                Background = Brushes.Transparent
            };
            AutomationProperties.SetName(button, L.T("Akzentfarbe ", "Accent colour ") + palette.Name);
            ToolTip.SetTip(button, palette.Name);
            // After the choice is saved, ShowShell and ShowSettings are called, which is how the
            // picker is built again with the new ring.
            button.Click += (_, _) => Run(async () =>
            {
                if (palette.Id == Accent.Current.Id)
                {
                    return; // schon gewählt: nichts zu tun
                }

                await NavigationPreferences.SetAccentAsync(palette.Id);
                ShowShell();
                ShowSettings();
            });
            picker.Children.Add(button);
        }

        // Die Farbfelder ohne eigene Fläche: die Zustände der Knöpfe bleiben transparent.
        Quiet.Look(picker, s => s.OfType<Button>(), Brushes.Transparent, Brushes.Transparent);
        return picker;
    }

    /// <summary>
    /// Kapselschalter: Spur mit weißem Knopf; eingeschaltet in der Akzentfarbe,
    /// das Gleiten nur bei aktivierter Bewegung.
    /// </summary>
    private ToggleButton SettingSwitch(string name, string label, bool on, Func<bool, Task> changed)
    {
        // Der innere Tupfen liegt links mit fester Weite, das Gleiten sitzt in seinem
        // RenderTransform.
        var knob = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Margin = new Thickness(3),
            Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 1 4 0 #66000000")
        };
        // The 46-pixel track has a 1-pixel border, which leaves 44 pixels inside. The knob spans 3
        // to 23 when off, and shifted by 20 it spans 23 to 43 when on.
        var track = new Border { Width = 46, Height = 26, CornerRadius = new CornerRadius(13), Child = knob, BorderThickness = new Thickness(1) };
        var toggle = new ToggleButton
        {
            Name = name, Content = track, IsChecked = on, Padding = new Thickness(0), MinHeight = 0, MinWidth = 0,
            CornerRadius = new CornerRadius(13), Background = Brushes.Transparent
        };
        // These theme resource keys are overridden locally so the toggle's own fill stays
        // transparent in every state, leaving the track to show on and off.
        foreach (var style in new[] { "ToggleButtonBackground", "ToggleButtonBackgroundPointerOver", "ToggleButtonBackgroundPressed",
                     "ToggleButtonBackgroundChecked", "ToggleButtonBackgroundCheckedPointerOver", "ToggleButtonBackgroundCheckedPressed" })
        {
            toggle.Resources[style] = Brushes.Transparent;
        }
        AutomationProperties.SetName(toggle, label);
        // The slide transition is attached only if motion is on when the switch is built, but
        // Paint reads Motion.Enabled again on every call.
        if (Motion.Enabled)
        {
            knob.Transitions =
            [
                new TransformOperationsTransition
                {
                    Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(220),
                    Easing = new SplineEasing(0.32, 0.72, 0, 1)
                }
            ];
        }

        void Paint()
        {
            // A null IsChecked counts as off. Both on cases move the knob by 20; only the case
            // with motion adds the accent rim and glow.
            switch ((toggle.IsChecked ?? false, Motion.Enabled))
            {
                case (true, true):
                    track.Background = Accent.Fill();
                    track.BorderBrush = new SolidColorBrush(Accent.With(Accent.Main, 0.8));
                    track.BoxShadow = Accent.Glow(0.45, 12, 2);
                    knob.RenderTransform = new TranslateTransform(20, 0);
                    break;
                case (true, false):
                    track.Background = Accent.Fill();
                    track.BorderBrush = Accent.Rim(0.8);
                    track.BoxShadow = default;
                    knob.RenderTransform = new TranslateTransform(20, 0);
                    break;
                default:
                    track.Background = Brush.Parse("#33334154");
                    track.BorderBrush = Brush.Parse("#33FFFFFF");
                    track.BoxShadow = default;
                    knob.RenderTransform = new TranslateTransform(0, 0);
                    break;
            }
        }
        // Painted once before any change, so the track matches the initial IsChecked.
        Paint();
        // While a change is still being handled, further toggles only repaint. The running
        // handler then passes the latest state to the callback once its own call finishes.
        var busy = false;
        toggle.IsCheckedChanged += async (_, _) =>
        {
            // A change that arrives during a pending callback only repaints. The running loop
            // below picks up the final state.
            if (busy)
            {
                Paint();
                return;
            }
            busy = true;
            try
            {
                Paint();
                bool sent;
                // Loops until the state sent matches the current state. Example: on→off sends
                // false; if the user turns it back on before that await finishes, the loop sends
                // true. If the user turns it off and on again within the await, the state still
                // differs from what was sent and another call follows.
                do
                {
                    sent = toggle.IsChecked ?? false;
                    await changed(sent);
                } while (sent != (toggle.IsChecked ?? false));
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
            }
            finally
            {
                // Cleared in finally, so an OperationCanceledException that the filter lets
                // through still leaves the switch usable. Other exceptions are swallowed, and the
                // switch keeps its painted state.
                busy = false;
            }
        };
        return toggle;
    }
}
