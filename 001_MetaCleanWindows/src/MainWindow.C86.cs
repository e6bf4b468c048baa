/*
 * Builds the license activation view and the modal dialogs around it: activation, settings, save
 * location, and the update card shown inside settings. Activation picks its wording from the
 * current license state and wires the key box to activation and re-checking. With allowsDismiss
 * false it offers Quit instead of Cancel. Each of the three dialogs is owned by the main window
 * and shrunk to the monitor's work area by FitDialogToScreen. Each is also held in a field only
 * while ShowDialog blocks, so other code can redraw or close it. The update card keeps its status
 * line and button panel in fields, which ShowUpdateState refills after each check and ShowSettings
 * clears on close.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MetaClean.Licensing;

namespace MetaClean.Windows;

public partial class MainWindow
{
    // MARK: Layer 5 — License gate + settings (dialogs)

    FrameworkElement Activation(bool allowsDismiss = false, string enteredKey = "")
    {
        var stack = Stack(0);
        // This cap keeps the text column narrower than the card, which is capped at 560 at the end
        // of the method.
        stack.MaxWidth = 460;

        var mark = Brand(64);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(mark);

        // A trial counts as ended when its expiry is now or earlier. A state carrying exactly this
        // saved-authorization message also counts as ended. Because && binds before ||, the
        // message test applies to any license kind, not just trials.
        var ended = _licenseState?.IsTrial == true && _licenseState.ExpiresAt <= DateTimeOffset.UtcNow
                    || _licenseState?.DisplayMessage == "The saved license authorization is invalid or expired.";
        // Ended is tested first in every ternary below, so a state that is both ended and
        // continuing shows the ended wording.
        bool continuing = _licenseState?.IsTrial == true && Active;
        // The same three-way order (ended, continuing trial, first welcome) drives the kicker,
        // title and subtitle so they always agree.
        var kicker = Overline(ended ? "Your free trial has ended" : continuing ? "Your trial is active" : "Welcome to MetaShredder");
        kicker.Foreground = ended ? Theme.Danger : Theme.AccentText;
        kicker.HorizontalAlignment = HorizontalAlignment.Center;
        kicker.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(kicker);

        var title = Text(ended ? "Keep every file clean, forever" : continuing ? "Make MetaShredder yours" : "Activate MetaShredder",
            28, FontWeights.Bold, null, align: TextAlignment.Center);
        title.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(title);

        var sub = Text(ended
            ? "Your photos, videos and documents still carry hidden details. Unlock MetaShredder to keep removing them."
            : continuing
                ? "Enjoying it? Unlock MetaShredder for good whenever you’re ready."
                : "Enter your license key to inspect and clean files. A first launch needs the licensing service to start the three-day trial.",
            15, color: Theme.InkSecondary, align: TextAlignment.Center);
        sub.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(sub);

        var offer = OfferCard();
        offer.Margin = new Thickness(0, 22, 0, 0);
        stack.Children.Add(offer);

        // The two star columns split the leftover width equally around the auto-sized label, so a
        // hairline stretches on each side of the text.
        var divider = new Grid { Margin = new Thickness(0, 24, 0, 16) };
        divider.ColumnDefinitions.Add(new ColumnDefinition());
        divider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        divider.ColumnDefinitions.Add(new ColumnDefinition());
        var line1 = Hairline();
        line1.VerticalAlignment = VerticalAlignment.Center;
        divider.Children.Add(line1);
        var or = Overline("Already have a key?");
        or.Margin = new Thickness(12, 0, 12, 0);
        Grid.SetColumn(or, 1);
        divider.Children.Add(or);
        var line2 = Hairline();
        line2.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(line2, 2);
        divider.Children.Add(line2);
        stack.Children.Add(divider);

        var key = new PasswordBox { FontFamily = new FontFamily("Cascadia Mono, Consolas") };
        AutomationProperties.SetName(key, "License key");
        // Stored so other members of the class can reach the box. enteredKey prefills it, for
        // example when the view is rebuilt with a key already typed.
        _activationKey = key;
        key.Password = enteredKey;
        // The hint shares the box's grid cell and sits on top of it as a placeholder.
        // IsHitTestVisible false lets clicks pass through to the box.
        var keyHost = new Grid();
        keyHost.Children.Add(key);
        var hint = Text("MC-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX", 13, null, Theme.InkTertiary, false);
        hint.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        hint.Margin = new Thickness(14, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.IsHitTestVisible = false;
        keyHost.Children.Add(hint);
        stack.Children.Add(keyHost);
        // An activation error takes precedence. Otherwise the service's own message appears only
        // for a state that is neither active nor ended, because the ended case already explains
        // itself above.
        if (_licenseError is not null)
        {
            var error = Callout(Tone.Warning, "That didn’t work", _licenseError);
            error.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(error);
        }
        else if (_licenseState is not null && !Active && !ended)
        {
            var message = Text(_licenseState.DisplayMessage, 13, color: Theme.InkSecondary);
            message.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(message);
        }

        // Activate starts enabled only when no license call is running and the key has a
        // non-whitespace character. The PasswordChanged handler below keeps this in step as the
        // user types.
        var activate = Button("Activate", async () => await ActivateAsync(key.Password), enabled: !_licenseWorking && !string.IsNullOrWhiteSpace(key.Password));
        activate.MinHeight = 42; activate.Padding = new Thickness(22, 8, 22, 8);
        var refresh = Button("Check Again", async () => await RefreshLicenseAsync(true), enabled: !_licenseWorking);
        refresh.MinHeight = 42;
        // The resulting order is Cancel (dialog only), Check Again, Activate, then a progress
        // indicator while a license call is running.
        var actions = new List<UIElement>();
        if (allowsDismiss)
        {
            var cancel = Button("Cancel", () => _activationDialog?.Close());
            cancel.MinHeight = 42;
            actions.Add(cancel);
        }

        actions.Add(refresh);
        actions.Add(activate);
        if (_licenseWorking) actions.Add(ActivityInline());

        var row = ActionRow(actions.ToArray());
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(row);

        // This must be set here because Password was assigned before the PasswordChanged handler
        // was attached, so that handler never sees the prefilled key.
        hint.Visibility = key.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        key.PasswordChanged += (_, _) =>
        {
            hint.Visibility = key.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            activate.IsEnabled = !_licenseWorking && !string.IsNullOrWhiteSpace(key.Password);
        };
        key.KeyDown += (_, e) =>
        {
            // Enter follows the button's enabled state, so it obeys the same busy and whitespace
            // rules. Marking it handled stops the key from travelling further.
            if (e.Key == Key.Enter && activate.IsEnabled) { e.Handled = true; _ = ActivateAsync(key.Password); }
        };
        // Focus waits for Loaded because an element that is not yet in the visual tree cannot take
        // keyboard focus.
        key.Loaded += (_, _) => key.Focus();

        var fine = Row(8);
        fine.HorizontalAlignment = HorizontalAlignment.Center;
        fine.Margin = new Thickness(0, 22, 0, 0);
        fine.Children.Add(SidebarIcon("lock", 13, Theme.Success));
        fine.Children.Add(Text("Files never leave this PC. Activation sends only your key and a random install ID.",
            12, color: Theme.InkTertiary));
        stack.Children.Add(fine);

        // When the view cannot be dismissed there is no Cancel button, so Quit is the only way out
        // besides activating.
        if (!allowsDismiss)
        {
            var quit = InlineLink("Quit MetaShredder", QuitApplication);
            quit.HorizontalAlignment = HorizontalAlignment.Center;
            quit.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(quit);
        }

        // The card is centered inside a vertical-only ScrollViewer, so a short window scrolls
        // instead of clipping the key box and buttons.
        var card = Floating(stack, new Thickness(40, 34, 40, 30));
        card.MaxWidth = 560;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(24);
        var scroll = new ScrollViewer
        {
            Content = card,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Theme.Canvas
        };
        NormalizeWheel(scroll);
        return scroll;
    }

    // A single offer panel — the title supplies the word "Activate", so this carries the
    // price and its justification. One calm gradient surface holds it together.
    Border OfferCard()
    {
        var panel = Stack();

        var priceRow = Row(6);
        priceRow.HorizontalAlignment = HorizontalAlignment.Center;
        var amount = Text("$5", 44, FontWeights.Black, Theme.AccentGradient, false, TextAlignment.Left);
        amount.FontSize = 44;
        priceRow.Children.Add(amount);
        var frequency = Text("one-time", 15, FontWeights.SemiBold, Theme.InkSecondary, false);
        // Bottom alignment plus a 9-unit bottom margin seats the small label low beside the
        // 44-point amount rather than at its top.
        frequency.VerticalAlignment = VerticalAlignment.Bottom;
        frequency.Margin = new Thickness(0, 0, 0, 9);
        priceRow.Children.Add(frequency);
        panel.Children.Add(priceRow);

        var guarantee = Row(8);
        guarantee.HorizontalAlignment = HorizontalAlignment.Center;
        // The icon is an outline only: transparent fill, rounded stroke, scaled uniformly into a
        // 16 by 16 box.
        var coffeeIcon = new Path
        {
            Data = Geometry.Parse("M3,7 L15,7 L14,15 C13.6,17.2 12,18 10,18 L8,18 C6,18 4.4,17.2 4,15 Z M15,9 L16.5,9 C18.4,9 18.4,13 16.5,13 L14.6,13 M7,1.5 C6,3 8,4 7,5.5 M11,1.5 C10,3 12,4 11,5.5"),
            Fill = Brushes.Transparent,
            Stroke = Theme.Orange,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        guarantee.Children.Add(coffeeIcon);
        guarantee.Children.Add(Text("Less than a cup of coffee. No subscription, ever.", 13,
            FontWeights.Medium, Theme.Ink, false));
        panel.Children.Add(guarantee);

        var ticks = Stack(7);
        ticks.Margin = new Thickness(0, 16, 0, 0);
        foreach (var item in new[] { "Clean unlimited photos, videos and documents",
                                     "Batch folders and automatic watch folders",
                                     "Everything stays on your computer" })
        {
            // The fixed 26-wide first column holds the check mark. Wrapped feature text therefore
            // stays indented past the mark instead of flowing under it.
            var tickRow = new Grid();
            tickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            tickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var mark = StatusMark(true, 16);
            mark.Margin = new Thickness(0, 1, 0, 0);
            tickRow.Children.Add(mark);
            var text = Text(item, 13, color: Theme.Ink);
            Grid.SetColumn(text, 1);
            tickRow.Children.Add(text);
            ticks.Children.Add(tickRow);
        }
        panel.Children.Add(ticks);
        var unlock = Button("Make it yours · $5", () => OpenPurchasePage(), primary: true);
        unlock.FontSize = 15;
        unlock.MinHeight = 48;
        unlock.HorizontalAlignment = HorizontalAlignment.Stretch;
        unlock.Margin = new Thickness(0, 18, 0, 0);
        panel.Children.Add(unlock);
        var checkout = Text("Secure checkout. Your key arrives by email in moments.",
            12, color: Theme.InkTertiary, align: TextAlignment.Center);
        checkout.HorizontalAlignment = HorizontalAlignment.Center;
        checkout.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(checkout);
        return new Border
        {
            Child = panel,
            Padding = new Thickness(22),
            CornerRadius = new CornerRadius(18),
            Background = Theme.Gradient("#F0FAFB", "#F7F5FF"),
            BorderBrush = Theme.AccentSoftBorder,
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// ShowDialog blocks until the window closes. _activationDialog is set only for that span, so
    /// the Cancel button's Close reaches this window and nothing is held afterwards.
    /// </summary>
    void ShowActivationDialog()
    {
        var dialog = new Window
        {
            Owner = this,
            Title = "License MetaShredder",
            Width = 600,
            Height = 720,
            MinWidth = 480,
            MinHeight = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Theme.Canvas,
            Content = Activation(allowsDismiss: true)
        };
        FitDialogToScreen(dialog);
        _activationDialog = dialog;
        dialog.ShowDialog();
        _activationDialog = null;
    }

    Rect DialogWorkArea()
    {
        // Once the window has a handle, the work area of the monitor holding it is used, in device
        // pixels. Its corners are mapped into device-independent units; at 150% scaling, for
        // example, a 1920-wide area becomes 1280. Before a handle exists, the primary work area is
        // used.
        if (new System.Windows.Interop.WindowInteropHelper(this).Handle is var handle && handle != nint.Zero)
        {
            var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            var transformToDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            return new Rect(transformToDevice.Transform(new Point(area.Left, area.Top)),
                transformToDevice.Transform(new Point(area.Right, area.Bottom)));
        }
        return SystemParameters.WorkArea;
    }

    // Dialogs own their dimensions. A too-small monitor can then never place the
    // activation key or its confirmation outside the visible work area.
    void FitDialogToScreen(Window dialog)
    {
        var available = DialogWorkArea();
        // The limit is the work area less 32, but never below 300 by 280. For example, a 680-high
        // work area gives maxHeight 648, so the settings dialog's 840 height becomes 648 while its
        // MinHeight of 500 stays.
        var maxWidth = Math.Max(300, available.Width - 32);
        var maxHeight = Math.Max(280, available.Height - 32);
        // Minimums are lowered first so they can never exceed the new maximums.
        dialog.MinWidth = Math.Min(dialog.MinWidth, maxWidth);
        dialog.MinHeight = Math.Min(dialog.MinHeight, maxHeight);
        dialog.MaxWidth = maxWidth;
        dialog.MaxHeight = maxHeight;
        // NaN means the size is automatic, and those sizes are left to layout.
        if (!double.IsNaN(dialog.Width)) dialog.Width = Math.Min(dialog.Width, maxWidth);
        if (!double.IsNaN(dialog.Height)) dialog.Height = Math.Min(dialog.Height, maxHeight);
        // Manual placement replaces CenterOwner, and centering waits for Loaded because
        // ActualWidth and ActualHeight are only known after layout. For example, a 1280-wide area
        // starting at 0 with a 600-wide dialog gives Left 340.
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Loaded += (_, _) =>
        {
            dialog.Left = available.Left + (available.Width - dialog.ActualWidth) / 2;
            dialog.Top = available.Top + (available.Height - dialog.ActualHeight) / 2;
        };
    }

    // MARK: Settings

    void ShowSettings()
    {
        // Already open (a choice inside it asked for a redraw): refresh it rather than stack a second one.
        if (_settingsDialog is not null)
        {
            _settingsDialog.Content = SettingsContent();
            return;
        }
        var dialog = new Window
        {
            Owner = this,
            Title = "MetaShredder Settings",
            Width = 680,
            Height = 840,
            MinWidth = 480,
            MinHeight = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Theme.Canvas,
            Content = SettingsContent()
        };
        FitDialogToScreen(dialog);
        _settingsDialog = dialog;
        dialog.ShowDialog();
        // ShowDialog has returned, so the window is closed and the field is released before the
        // update widgets are dropped.
        _settingsDialog = null;
        // the update card's widgets are discarded with the dialog — don't keep dead references.
        _updateActions = null; _updateLastChecked = null;
    }

    // MARK: Settings pieces

    void DismissSettings() => _settingsDialog?.Close();

    /// <summary>The save-location choice: a Clean folder beside each original, or one folder chosen once.</summary>
    FrameworkElement SaveLocationOptions(Action refresh)
    {
        // Preferences are read once. The choice object receives them together with the refresh
        // callback, so its click handlers can save a change and ask for a redraw.
        var preferences = SaveLocationPreferences.Current;
        var destination = preferences.Destination;
        var choice = new SaveLocationChoice { Preferences = preferences, Refresh = refresh, Host = this };
        var stack = Stack(0);
        stack.Children.Add(SectionHeader("Where copies are saved",
            "Originals are never changed. Every copy is checked after it is saved."));
        var beside = new RadioButton
        {
            Content = "In a “Clean” folder beside each original",
            IsChecked = !destination.IsCustom,
            FontSize = 14,
            Margin = new Thickness(0, 14, 0, 0)
        };
        beside.Click += choice.BesideOriginal_Click;
        stack.Children.Add(beside);
        // The label names the known folder whenever there is one, even while the beside-original
        // option is selected.
        var custom = new RadioButton
        {
            Content = destination.Folder is { } folder ? "In " + folder : "In a folder I choose",
            IsChecked = destination.IsCustom,
            FontSize = 14,
            Margin = new Thickness(0, 8, 0, 0)
        };
        custom.Click += choice.SourceFolder_Click;
        stack.Children.Add(custom);
        var pick = Button(destination.Folder is null ? "Choose Folder…" : "Choose Another Folder…", choice.ChooseFolder);
        pick.HorizontalAlignment = HorizontalAlignment.Left;
        pick.Margin = new Thickness(26, 10, 0, 0);
        stack.Children.Add(pick);
        // The warning appears only when a custom destination is selected but no folder has been
        // chosen yet.
        if (destination.IsCustom && destination.Folder is null)
        {
            var missing = Callout(Tone.Warning, "Choose a folder", "Copies can’t be saved until a folder is chosen.");
            missing.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(missing);
        }
        return stack;
    }

    /// <summary>One line under a save button: where the copy will go, with a way to change it.</summary>
    FrameworkElement SaveLocationHint()
    {
        var destination = SaveLocationPreferences.Current.Destination;
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The custom branch shows the preferences' Summary instead of the raw folder.
        var text = Text(destination.IsCustom
                ? "Copies are saved to " + SaveLocationPreferences.Current.Summary + ".  "
                : "Copies are saved in a “Clean” folder beside each original.  ",
            12, null, Theme.InkTertiary);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        row.Children.Add(InlineLink("Change…", ShowSaveLocationDialog));
        return row;
    }

    void ShowSaveLocationDialog()
    {
        var dialog = new Window
        {
            Owner = this,
            Title = "Where copies are saved",
            Width = 620,
            Height = 460,
            MinWidth = 420,
            MinHeight = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Theme.Canvas
        };
        // The page renders into the dialog before it is fitted to the screen and shown.
        new SaveLocationPage { Host = this, Dialog = dialog }.Render();
        FitDialogToScreen(dialog);
        _saveLocationDialog = dialog;
        dialog.ShowDialog();
        _saveLocationDialog = null;
        // Every hint names the place, so the page is redrawn with the new one.
        Render();
    }

    void ApplyHdrForm(CheckBox box)
    {
        // Only I/O and access failures are caught and reported. Any other exception propagates out
        // of the click.
        try
        {
            HdrPreferences.Current.Set(box.IsChecked == true);
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            // The message box is owned by Settings while it is open, so it appears above that
            // dialog rather than behind it.
            MessageBox.Show(_settingsDialog ?? this, "Could not save this setting: " + error.Message, "MetaShredder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The note under the box describes the setting in force, so Settings is redrawn after the event.
        Dispatcher.BeginInvoke(() => { if (_settingsDialog is not null) _settingsDialog.Content = SettingsContent(); });
    }

    void ApplyShellMenu(CheckBox box)
    {
        try
        {
            // Setting this property can also throw SecurityException, which is why that exception
            // is caught here and not in ApplyHdrForm.
            ExplorerMenu.IsEnabled = box.IsChecked == true;
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            MessageBox.Show(_settingsDialog ?? this, "Could not change the right-click menu: " + error.Message, "MetaShredder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // As in ApplyHdrForm, Settings is rebuilt after the click handler returns, and the rebuild
        // is skipped if Settings has closed in the meantime.
        Dispatcher.BeginInvoke(() => { if (_settingsDialog is not null) _settingsDialog.Content = SettingsContent(); });
    }

    // MARK: Updates

    /// <summary>A packaged copy is updated by its package; only the other copies look for updates.</summary>
    bool UpdatesAvailable => !AppInstall.IsPackaged;

    /// <summary>
    /// Holds the answer from the last successful check. A failed check leaves the previous offer in
    /// place, and ShowUpdateState shows the error line ahead of it.
    /// </summary>
    UpdateOffer? _updateOffer;
    /// <summary>
    /// Cleared at the start of each check. It is set when the fetch fails or when saving update
    /// settings fails.
    /// </summary>
    string? _updateError;

    /// <summary>
    /// The status line and button panel go into fields so ShowUpdateState can refill them after a
    /// background check without rebuilding Settings.
    /// </summary>
    FrameworkElement UpdatesCard()
    {
        var preferences = UpdatePreferences.Current;
        var stack = Stack(0);
        stack.Children.Add(SectionHeader("Updates", $"This is version {AppInstall.Version}."));
        var automatic = new CheckBox
        {
            Content = "Look for updates automatically",
            IsChecked = preferences.Settings.AutomaticChecks,
            FontSize = 14,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // `with` copies the stored settings and changes only AutomaticChecks, so LastChecked and
        // SkippedVersion survive.
        automatic.Click += (_, _) => SaveUpdatePreferences(preferences.Settings with { AutomaticChecks = automatic.IsChecked == true });
        stack.Children.Add(automatic);
        _updateLastChecked = Text("", 13, null, Theme.InkSecondary, true);
        _updateLastChecked.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(_updateLastChecked);
        _updateActions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(_updateActions);
        ShowUpdateState();
        return stack;
    }

    /// <summary>Fills the update card's line and actions from the last answer, if the card is open.</summary>
    void ShowUpdateState()
    {
        // Does nothing when the card is not open, which is the case whenever Settings is closed.
        if (_updateLastChecked is null || _updateActions is null) return;
        var settings = UpdatePreferences.Current.Settings;
        // An offer whose version matches the skipped version is treated as no offer at all.
        var offer = _updateOffer is { } found && found.Version != settings.SkippedVersion ? found : null;
        // Precedence is error, then available offer, then the time of the last successful check,
        // then never checked.
        _updateLastChecked.Text = _updateError is not null ? "Couldn’t check for updates: " + _updateError
            : offer is not null ? $"Version {offer.Version} is available."
            : settings.LastChecked is { } checkedAt ? "Up to date. Last checked " + checkedAt.LocalDateTime.ToString("g") + "."
            : "Not checked yet.";
        // The panel is cleared so repeated calls do not pile up buttons. Check Now is always added
        // last.
        _updateActions.Children.Clear();
        if (offer is not null)
        {
            var download = Button("Download Update", () => OpenUpdate(offer), true, true);
            download.Margin = new Thickness(0, 0, 10, 0);
            _updateActions.Children.Add(download);
            var skip = Button("Skip This Version", () =>
            {
                // Saving the skipped version and redrawing right away hides the offer through the
                // SkippedVersion test above.
                SaveUpdatePreferences(UpdatePreferences.Current.Settings with { SkippedVersion = offer.Version });
                ShowUpdateState();
            });
            skip.Margin = new Thickness(0, 0, 10, 0);
            _updateActions.Children.Add(skip);
        }
        _updateActions.Children.Add(Button("Check Now", () => CheckForUpdatesAsync(), true));
    }

    void SaveUpdatePreferences(UpdateSettings settings)
    {
        // A failure is recorded in _updateError rather than shown in a box, so it appears on the
        // card's line the next time ShowUpdateState runs.
        try { UpdatePreferences.Current.Set(settings); }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            _updateError = "Could not save the update settings: " + error.Message;
        }
    }

    /// <summary>The automatic check: at most once a day, and only when the user has left it on.</summary>
    async Task CheckForUpdatesAutomaticallyAsync()
    {
        var settings = UpdatePreferences.Current.Settings;
        if (!UpdatesAvailable || !settings.AutomaticChecks) return;
        // A missing LastChecked lets the check run. Otherwise a check 20 hours ago returns early
        // and one 25 hours ago proceeds.
        if (settings.LastChecked is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromDays(1)) return;
        await CheckForUpdatesAsync();
    }

    /// <summary>Asks the licensing service whether a newer version exists and shows the answer.</summary>
    async Task CheckForUpdatesAsync()
    {
        // The error is cleared first so a success replaces an old failure message.
        _updateError = null;
        try
        {
            // The update service address comes from the license configuration, and the request
            // cannot be cancelled.
            _updateOffer = await UpdateCheck.FetchAsync(new HttpUpdateTransport(), LicenseConfiguration.Load().BaseUrl,
                AppInstall.Version, CancellationToken.None);
            // LastChecked is recorded only after a successful fetch, so a failed check is retried
            // by the next automatic pass.
            SaveUpdatePreferences(UpdatePreferences.Current.Settings with { LastChecked = DateTimeOffset.UtcNow });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _updateError = error.Message;
        }
        ShowUpdateState();
        // The main view is redrawn only while the window is not closing and Active holds.
        if (!_closing && Active) Render();
    }

    void OpenUpdate(UpdateOffer offer)
    {
        try
        {
            // UseShellExecute makes the system open the address with its default handler, which is
            // normally the browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(offer.Url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            // The message includes the address so the user can open it by hand.
            MessageBox.Show(_settingsDialog ?? this, "Couldn’t open your browser. Download the update from " + offer.Url + "\n\n" + error.Message,
                "MetaShredder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
