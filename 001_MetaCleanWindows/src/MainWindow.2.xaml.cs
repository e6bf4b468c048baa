/*
 * Drives the watch-folder side of the main window: a tray icon that exists while watching is on, a
 * Watch folders page, and a separate prompt window where pending findings are cleaned or skipped.
 * Changes from the watch service arrive in WatchChanged, which updates the tray, trims an open
 * prompt to what is still pending, and re-renders. New findings are collected by QueueWatchPrompt,
 * and ShowQueuedWatchPrompt passes them to OpenWatchPrompt, which merges them into the prompt's
 * list and rebuilds it through RenderWatchPrompt. Buttons on the page and in the prompt call
 * ApplyWatchDecisionAsync. It sets _watchPromptWorking while it runs and leaves a completion, an
 * error or a progress message for the next render to show. These flags, together with
 * _watchPromptVisible and _watchPromptCompletion, are shared state read by every render path.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using MetaClean.Core;

namespace MetaClean.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// The tray exists only while watching is enabled. It is built once, on the first call that
    /// finds it missing, and later calls only refresh the pause item's label.
    /// </summary>
    private void UpdateWatchTray()
    {
        // The "!= true" comparison also treats a null _watch as disabled, so the tray is removed
        // when there is no service.
        if (_watch?.Enabled != true)
        {
            DisposeWatchTray();
            return;
        }

        if (_watchTray is null)
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            _pauseItem = new System.Windows.Forms.ToolStripMenuItem();
            // Paused is read when the item is clicked, not when the menu is built, so the item
            // always flips whatever state is current at that moment.
            _pauseItem.Click += (_, _) => { if (_watch is not null) Safe(() => _watch.SetPausedAsync(!_watch.Paused)); };
            menu.Items.Add(_pauseItem);
            menu.Items.Add("Review Pending", null, (_, _) => ReviewWatch());
            menu.Items.Add("Quit MetaShredder", null, (_, _) => QuitApplication());
            // The icon is loaded from AppIcon.ico in the application's base directory, and Visible
            // = true shows it as soon as it is created.
            _watchTray = new()
            {
                Icon = new(Path.Combine(AppContext.BaseDirectory, "AppIcon.ico")),
                Text = "MetaShredder watching folders",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Double-clicking the icon and clicking its balloon both lead to the same review path
            // as the menu item.
            _watchTray.DoubleClick += (_, _) => ReviewWatch();
            _watchTray.BalloonTipClicked += (_, _) => ReviewWatch();
        }

        // This runs on every call, not only at creation, so the label follows pause changes made
        // from the page or the menu.
        if (_pauseItem is not null)
            _pauseItem.Text = _watch.Paused ? "Resume Watching" : "Pause Watching";
    }

    /// <summary>
    /// Calling this with no tray does nothing, so it can run each time watching is found off.
    /// </summary>
    private void DisposeWatchTray()
    {
        if (_watchTray is null) return;
        // The icon is hidden before Dispose so it does not linger in the notification area. The
        // menu and the icon image are read first because they are disposed separately after it.
        _watchTray.Visible = false;
        var menu = _watchTray.ContextMenuStrip;
        var image = _watchTray.Icon;
        _watchTray.Dispose();
        menu?.Dispose();
        image?.Dispose();
        // Clearing both fields lets UpdateWatchTray build a fresh tray and menu the next time
        // watching turns on.
        _watchTray = null;
        _pauseItem = null;
    }

    /// <summary>
    /// BeginInvoke queues the page switch on the window's dispatcher instead of running it inside
    /// the tray menu, double-click or balloon handler.
    /// </summary>
    private void ReviewWatch() => Dispatcher.BeginInvoke(ShowWatchPage);

    /// <summary>
    /// Exactly one of the four page flags is set. Render runs before ShowMainWindow, so the window
    /// appears with the watch page already built.
    /// </summary>
    private void ShowWatchPage()
    {
        if (_closing) return;
        _textVisible = false;
        _documentsVisible = false;
        _watchVisible = true;
        _batchVisible = false;
        Render();
        ShowMainWindow();
    }

    /// <summary>
    /// If the dialog is cancelled, nothing changes. Otherwise the folder is added first and
    /// watching is then turned on, so adding the first folder also starts watching.
    /// </summary>
    private async Task AddWatchFolderAsync()
    {
        if (!Active || _watch is null) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder to watch",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        await Safe(async () =>
        {
            await _watch.AddRootAsync(dialog.FolderName);
            await _watch.SetEnabledAsync(true);
        });
    }

    /// <summary>
    /// Decisions need an active, enabled and unpaused watch with no session or batch work running.
    /// For example, pausing from the tray makes this false, which disables the decision buttons and
    /// stops a running decision loop before its next file.
    /// </summary>
    private bool CanDecideWatch =>
        !_closing && Active && _watch?.Enabled == true && !_watch.Paused &&
        _session?.Busy != true && _batch?.Busy != true;

    /// <summary>
    /// Cleans or skips each displayed finding in turn and tallies the results into a
    /// CleanCompletion. The finally block then decides what the prompt or the page shows next.
    /// fromPrompt chooses between the prompt branch and the page branch.
    /// </summary>
    private async Task ApplyWatchDecisionAsync(WatchFinding[] displayed, bool clean, bool fromPrompt = false)
    {
        // The _watchPromptWorking check stops a second decision from starting while one is still
        // running.
        if (_watch is null || !CanDecideWatch || _watchPromptWorking) return;
        // A copy of the pending list is held for the length of the run and cleared in the finally
        // block.
        _watchProcessingSnapshot = _watch.Pending.ToArray();
        _watchPromptWorking = true;
        _watchActionError = null;
        _watchPromptProgressMessage = null;
        _watchPageCompletion = null;
        // Re-rendering now shows the prompt in its working state, because the buttons and the
        // activity indicator read _watchPromptWorking.
        if (fromPrompt) RenderWatchPrompt();
        var failures = new List<string>();
        var verified = 0;
        var stale = 0;
        var interrupted = false;
        try
        {
            foreach (var finding in displayed)
            {
                // This is checked before every file. If watching is paused or turned off partway
                // through, the remaining files are left untouched and the run is marked
                // interrupted.
                if (!CanDecideWatch)
                {
                    interrupted = true;
                    break;
                }

                // A finding that is no longer pending, for example because it was decided
                // elsewhere, counts as stale and is not sent to the service.
                if (WatchPromptSelection.Current([finding], _watch.Pending).Length == 0)
                {
                    stale++;
                    continue;
                }

                try
                {
                    if (clean)
                    {
                        // A clean counts as verified only when CleanAsync returns a path that
                        // exists on disk. A null result or a missing file counts as stale instead.
                        var cleaned = await _watch.CleanAsync(finding.Path, default, finding);
                        if (cleaned is not null && File.Exists(cleaned)) verified++;
                        else stale++;
                    }
                    else
                    {
                        await _watch.SkipIfCurrentAsync(finding);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole run. Any other exception is recorded for that
                    // file, and the loop moves on to the next one.
                    interrupted = true;
                    break;
                }
                catch (Exception error)
                {
                    // Each failure is kept as "filename: message" for the summary that is built
                    // below.
                    failures.Add($"{Path.GetFileName(finding.Path)}: {error.Message}");
                }
            }
        }
        finally
        {
            // Both flags are cleared in the finally block, so the prompt never stays in its
            // working state after an exception.
            _watchProcessingSnapshot = null;
            _watchPromptWorking = false;
            // The completion is built for both actions, but only the clean branch uses it.
            var completion = new CleanCompletion(displayed.Length, verified, failures.Count, stale, interrupted);
            // Only the first three failures are named. With 5 failures during a clean, the text
            // reads "5 file(s) could not be cleaned: " followed by three entries joined with "; ".
            // If nothing failed but a clean is not fully verified, a retry warning is shown
            // instead.
            _watchActionError = failures.Count > 0
                ? $"{failures.Count} file(s) could not be {(clean ? "cleaned" : "skipped")}: {string.Join("; ", failures.Take(3))}"
                : clean && !completion.FullyVerified ? "Some selected files changed or could not be finished. Review pending before retrying." : null;
            if (clean)
            {
                // After a clean from the prompt, the prompt is trimmed to what is still pending.
                // If nothing remains, it switches to the completion view. Otherwise it shows
                // progress, for example "1 clean copy saved. 2 still need review."
                if (fromPrompt && _watchPrompt is not null)
                {
                    _watchPromptVisible = WatchPromptSelection.Current(_watchPromptVisible, _watch.Pending);
                    if (_watchPromptVisible.Length == 0)
                    {
                        _watchPromptCompletion = completion;
                        _watchPromptAnimate = completion.FullyVerified;
                    }
                    else
                        _watchPromptProgressMessage = $"{verified} clean {(verified == 1 ? "copy" : "copies")} saved. {_watchPromptVisible.Length} still need review.";
                    RenderWatchPrompt();
                }
                else if (completion.FullyVerified)
                {
                    // On the page path the banner appears only for a fully verified run.
                    // WatchModel turns it into the success banner, and the next decision clears
                    // it.
                    _watchPageCompletion = completion;
                    _watchPageAnimate = true;
                }
                // The chime plays only when every file was verified, on either path.
                if (completion.FullyVerified) PlayCleanChime();
            }
            else if (fromPrompt && _watchPrompt is not null)
            {
                // Skipping has no completion screen. When the skips empty the prompt it closes,
                // and the surrounding flag lets the Closing handler allow it.
                _watchPromptVisible = WatchPromptSelection.Current(_watchPromptVisible, _watch.Pending);
                if (_watchPromptVisible.Length == 0)
                {
                    _watchPromptClosingForAction = true;
                    _watchPrompt.Close();
                    _watchPromptClosingForAction = false;
                }
                else
                    RenderWatchPrompt();
            }
            // Findings queued while this run was working were held back. Restarting the timer
            // gives them another turn now that the run has settled.
            if (_watchPromptQueued.Count > 0) { _watchPromptTimer.Stop(); _watchPromptTimer.Start(); }
            // The main window is only rebuilt when it is open and the app is not closing.
            if (!_closing && IsVisible) Render();
        }
    }

    /// <summary>
    /// Builds one finding as a clickable header that expands into details. perFileActions is true
    /// when the prompt holds more than one finding. It adds the list of reasons and per-file Save
    /// and Skip buttons, which the single-finding footer otherwise provides.
    /// </summary>
    private FrameworkElement WatchFindingCard(WatchFinding finding, bool perFileActions)
    {
        // Expansion is tracked as a single path, so at most one card is open at a time.
        var expanded = _watchExpansion.ExpandedPath == finding.Path;
        var reasons = finding.DetectionReasons ?? [];
        var card = Stack(0, System.Windows.HorizontalAlignment.Stretch);
        var disclosure = new Grid();
        // The 22-unit first column holds the triangle. The details panel's left margin of 22 lines
        // its content up under the file glyph.
        disclosure.ColumnDefinitions.Add(new() { Width = new(22) });
        disclosure.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        disclosure.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        disclosure.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Slate half-triangle. At rest every operation is hidden, so this one
        // element is the complete affordance — and the rotation carries its
        // state, not just its activation.
        var bar = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M2,1 L6,5 L2,9"),
            Width = 8, Height = 10, Stretch = System.Windows.Media.Stretch.Uniform,
            Stroke = Theme.InkTertiary, StrokeThickness = 1.6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            RenderTransformOrigin = new(0.5, 0.5),
            RenderTransform = new RotateTransform(expanded ? 90 : 0)
        };
        disclosure.Children.Add(bar);
        var glyph = FileGlyph(finding.Path, 36);
        glyph.Margin = new(0, 0, 12, 0);
        Grid.SetColumn(glyph, 1);
        disclosure.Children.Add(glyph);
        var name = Stack(1, System.Windows.HorizontalAlignment.Stretch);
        name.VerticalAlignment = VerticalAlignment.Center;
        var file = Text(Path.GetFileName(finding.Path), 14, System.Windows.FontWeights.SemiBold);
        file.TextTrimming = TextTrimming.CharacterEllipsis;
        name.Children.Add(file);
        // GetDirectoryName returns null for a root path, and the full path is shown instead.
        var folder = Text(Path.GetDirectoryName(finding.Path) ?? finding.Path, 12, null, Theme.InkTertiary); folder.TextTrimming = TextTrimming.CharacterEllipsis;
        name.Children.Add(folder);
        Grid.SetColumn(name, 2);
        disclosure.Children.Add(name);
        // For example, three reasons read "3 things found" and one reads "1 thing found".
        var count = Pill(reasons.Count == 1 ? "1 thing found" : $"{reasons.Count} things found", Tone.Danger);
        count.Margin = new(12, 0, 0, 0);
        Grid.SetColumn(count, 3);
        disclosure.Children.Add(count);
        var header = new System.Windows.Controls.Button
        {
            Content = disclosure, Template = CompletedDocumentToggleTemplate,
            Background = System.Windows.Media.Brushes.Transparent, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new(0), ToolTip = finding.Path, Cursor = System.Windows.Input.Cursors.Hand
        };
        header.SetResourceReference(FocusVisualStyleProperty, "NavigationKeyboardFocusVisualStyle");
        // The automation name says what clicking will do next, so it changes with the expanded
        // state.
        System.Windows.Automation.AutomationProperties.SetName(header, Path.GetFileName(finding.Path) + (expanded ? ", collapse details" : ", expand details"));
        // The header is disabled while a decision runs, so expansion cannot change mid-run.
        header.IsEnabled = !_watchPromptWorking;
        // The prompt is rebuilt only when Toggle reports a change, and the rebuild redraws the
        // triangle's rotation.
        header.Click += (_, _) => { if (_watchExpansion.Toggle(finding.Path)) RenderWatchPrompt(); };
        card.Children.Add(header);
        if (expanded)
        {
            var details = Stack(0, System.Windows.HorizontalAlignment.Stretch);
            details.Margin = new(22, perFileActions ? 14 : 10, 0, 0);
            if (perFileActions)
            {
                details.Children.Add(Overline("Found in this file"));
                var chips = new System.Windows.Controls.WrapPanel { Margin = new(0, 6, 0, 0) };
                foreach (var reason in reasons)
                {
                    var chip = Pill(FriendlyReason(reason), Tone.Danger);
                    // The chip shows the friendly text, and its tooltip keeps the raw reason
                    // string.
                    chip.ToolTip = reason;
                    chip.Margin = new(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                details.Children.Add(chips);
            }
            var actions = new List<UIElement>();
            if (perFileActions)
            {
                // These calls leave fromPrompt false, so a fully verified clean sets the page
                // banner rather than the prompt's completion view.
                actions.Add(Button("Save clean copy", () => ApplyWatchDecisionAsync([finding], true), CanDecideWatch && !_watchPromptWorking, true));
                actions.Add(Button("Skip", () => ApplyWatchDecisionAsync([finding], false), CanDecideWatch && !_watchPromptWorking));
            }
            actions.Add(Button("Inspect in MetaShredder", () =>
            {
                // Switches the main window to the watch page and records this path as the focused
                // one before showing it.
                _textVisible = false; _documentsVisible = false; _batchVisible = false; _watchVisible = true; _watchExpansion.Focus(finding.Path);
                ShowMainWindow(); Render();
                return Task.CompletedTask;
            }, Active && !_watchPromptWorking && _session?.Busy != true && _batch?.Busy != true));
            var finding_actions = ActionRow(actions.ToArray()); finding_actions.Margin = new(0, 6, 0, 0); details.Children.Add(finding_actions);
            card.Children.Add(details);
        }
        // An expanded card gets the brighter surface and the stronger border.
        return new System.Windows.Controls.Border
        {
            Child = card,
            Padding = new(14, 12, 14, 12),
            Background = expanded ? Theme.Surface : Theme.SurfaceAlt,
            BorderBrush = expanded ? Theme.BorderStrong : Theme.Border,
            BorderThickness = new(1), CornerRadius = new(14)
        };
    }

    /// <summary>
    /// Builds an On/Off switch whose look is fixed from isOn at build time, since the page rebuilds
    /// it on each render. Toggling passes the new state to change.
    /// </summary>
    private static ToggleButton WatchSwitch(bool isOn, bool canChange, string accessibilityName, Func<bool, Task> change)
    {
        var t = new ToggleButton
        {
            Template = WatchSwitchTemplate,
            FocusVisualStyle = (Style)System.Windows.Application.Current.FindResource("NavigationKeyboardFocusVisualStyle"),
            Background = isOn ? Theme.Accent : Theme.BorderStrong,
            Foreground = isOn ? Theme.AccentText : Theme.InkSecondary,
            MinHeight = 40, Content = isOn ? "On" : "Off", IsChecked = isOn, Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = canChange, ToolTip = accessibilityName
        };
        System.Windows.Automation.AutomationProperties.SetName(t, accessibilityName);
        // The handlers are attached after IsChecked is set in the initializer, so building the
        // switch does not call change.
        t.Checked += async (_, _) => await change(true);
        t.Unchecked += async (_, _) => await change(false);
        return t;
    }

    /// <summary>
    /// Lays out the page from a prepared model, top to bottom: header with switch, pending entry,
    /// completion banner, status card, folders, detection setting, problems and footer note.
    /// </summary>
    private FrameworkElement WatchPage(WatchPageModel m)
    {
        var stack = Stack();
        stack.Children.Add(PageHeader("Watch folders", m.Subtitle,
            WatchSwitch(m.IsOn, m.CanToggle, m.ToggleName, m.Toggle)));
        // The review entry appears only when something is pending.
        if (m.Pending > 0)
        {
            var pending = WatchReviewEntry(m.Pending, m.PendingTitle, m.PendingDetail, m.OpenPending, m.CanOpenPending);
            pending.Margin = new(0, 22, 0, 0);
            stack.Children.Add(pending);
        }
        if (m.Completion is not null)
        {
            // The banner sits closer, at 10, when it follows the pending entry, and at 22 when it
            // comes straight after the header.
            m.Completion.Margin = new(0, m.Pending > 0 ? 10 : 22, 0, 0);
            stack.Children.Add(m.Completion);
        }

        string state;
        Tone tone;
        string settingsText;
        // The first matching case wins, in this order: inactive, loading, off, paused, watching.
        // For example, a paused watch in an inactive app shows "Inactive".
        if (!Active)
        {
            state = "Inactive"; tone = Tone.Warning;
            settingsText = "Activate MetaShredder to resume watching.";
        }
        else if (!m.Ready)
        {
            state = "Loading"; tone = Tone.Neutral;
            settingsText = "Loading watch settings…";
        }
        else if (!m.IsOn)
        {
            state = "Off"; tone = Tone.Neutral;
            settingsText = m.Roots.Count == 0
                ? "Add a folder, then turn watching on."
                : "Turn watching on to check new files as they arrive.";
        }
        else if (m.Paused)
        {
            state = "Paused"; tone = Tone.Warning;
            settingsText = "New files are not being checked until you resume.";
        }
        else
        {
            state = "Watching"; tone = Tone.Success;
            settingsText = "New and changed files are checked after they finish saving.";
        }

        var settings = new Grid();
        settings.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        settings.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        settings.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var statusPill = Pill(state, tone);
        statusPill.Margin = new(0, 0, 12, 0);
        settings.Children.Add(statusPill);
        var text = Text(settingsText, 13, null, Theme.InkSecondary, wrap: true);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        settings.Children.Add(text);
        // The Pause/Resume button appears only while watching is on.
        if (m.IsOn)
        {
            var pauseButton = Button(m.Paused ? "Resume" : "Pause", m.TogglePause, m.CanPause);
            pauseButton.Margin = new(12, 0, 0, 0);
            Grid.SetColumn(pauseButton, 2);
            settings.Children.Add(pauseButton);
        }
        var settingsCard = InsetCard(settings, 14);
        settingsCard.Margin = new(0, 18, 0, 0);
        stack.Children.Add(settingsCard);

        var add = Button("Add Folder…", m.Add, m.CanAdd, m.Roots.Count == 0);
        var foldersHeading = SectionHeader("Watched folders", "Every subfolder is included. Files already there are left alone.", add);
        foldersHeading.Margin = new(0, 28, 0, 12);
        stack.Children.Add(foldersHeading);
        if (m.Roots.Count == 0)
        {
            stack.Children.Add(InsetCard(Text(m.EmptyHint, 13, null, Theme.InkSecondary,
                align: TextAlignment.Center, wrap: true), 22));
        }
        else
        {
            var rows = new List<UIElement>();
            // Each root carries a path and an optional problem string, which is shown in warning
            // colour under the path.
            foreach (var (path, problem) in m.Roots)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new() { Width = new(30) });
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var icon = SidebarIcon("folder", 16, Theme.InkSecondary);
                icon.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(icon);
                var labels = Stack(2);
                labels.VerticalAlignment = VerticalAlignment.Center;
                var folder = Text(path, 14, System.Windows.FontWeights.Medium);
                folder.TextTrimming = TextTrimming.CharacterEllipsis;
                folder.ToolTip = path;
                labels.Children.Add(folder);
                if (problem is not null)
                    labels.Children.Add(Text(problem, 12, null, Theme.Warning, wrap: true));
                Grid.SetColumn(labels, 1);
                row.Children.Add(labels);
                // Each row's lambda captures its own path, so Remove acts on that row's folder
                // only.
                var remove = Button("Remove", () => m.Remove(path), m.CanRemove);
                remove.MinHeight = 32;
                remove.Padding = new(12, 4, 12, 4);
                remove.Margin = new(12, 0, 0, 0);
                remove.ToolTip = "Stop watching this folder. Your folder and files are unchanged.";
                // The help text reuses the tooltip string, and the name includes the path, so
                // screen readers can tell the Remove buttons apart.
                System.Windows.Automation.AutomationProperties.SetHelpText(remove, remove.ToolTip as string);
                System.Windows.Automation.AutomationProperties.SetName(remove, "Remove " + path);
                Grid.SetColumn(remove, 2);
                row.Children.Add(remove);
                rows.Add(row);
            }
            stack.Children.Add(ListCard(rows, new(16, 10, 12, 10)));
        }

        var triggerHeading = SectionHeader(m.TriggerTitle, m.TriggerDetail, m.TriggerControl);
        triggerHeading.Margin = new(0, 28, 0, 0);
        stack.Children.Add(triggerHeading);
        // Each problem string, the service status or the last action error, becomes its own
        // warning callout.
        foreach (var problem in m.Problems)
        {
            var notice = Callout(Tone.Warning, problem);
            notice.Margin = new(0, 12, 0, 0);
            stack.Children.Add(notice);
        }
        var foot = Row();
        foot.Margin = new(0, 24, 0, 0);
        foot.Children.Add(SidebarIcon("eye", 14, Theme.InkTertiary));
        // The note explains what closing the window does in the current state: with watching on,
        // the tray keeps it running.
        foot.Children.Add(Text(m.IsOn
            ? "Watching keeps running in the tray when you close this window. Use Quit MetaShredder to stop it."
            : "Watching runs only while MetaShredder is open; it never starts with Windows.",
            12, null, Theme.InkTertiary, wrap: true));
        stack.Children.Add(foot);
        return stack;
    }

    /// <summary>What the watch page shows and the actions it offers, gathered from the watch service.</summary>
    private sealed class WatchPageModel
    {
        /// <summary>
        /// Every property has a non-null default, so a partly filled model still renders without
        /// null checks. The action delegates default to completed no-ops.
        /// </summary>
        public string Subtitle { get; init; } = "";
        public bool IsOn { get; init; }
        public bool CanToggle { get; init; }
        public string ToggleName { get; init; } = "";
        public Func<bool, Task> Toggle { get; init; } = _ => Task.CompletedTask;
        public int Pending { get; init; }
        public string PendingTitle { get; init; } = "";
        public string PendingDetail { get; init; } = "";
        public Func<Task> OpenPending { get; init; } = () => Task.CompletedTask;
        public bool CanOpenPending { get; init; }
        /// <summary>
        /// A ready-built element. WatchPage only sets its Margin before adding it.
        /// </summary>
        public FrameworkElement? Completion { get; init; }
        public bool Ready { get; init; }
        public bool Paused { get; init; }
        public IReadOnlyList<WatchRoot> Roots { get; init; } = [];
        public Func<Task> TogglePause { get; init; } = () => Task.CompletedTask;
        public bool CanPause { get; init; }
        public Func<Task> Add { get; init; } = () => Task.CompletedTask;
        public bool CanAdd { get; init; }
        public string EmptyHint { get; init; } = "";
        public Func<string, Task> Remove { get; init; } = _ => Task.CompletedTask;
        public bool CanRemove { get; init; }
        public string TriggerTitle { get; init; } = "";
        public string? TriggerDetail { get; init; }
        public UIElement? TriggerControl { get; init; }
        public IEnumerable<string> Problems { get; init; } = [];
    }

    /// <summary>
    /// The pending count at the last WatchChanged. It lets a change in count re-render the sidebar
    /// while the watch page is hidden.
    /// </summary>
    private int _watchSidebarPendingCount;

    /// <summary>
    /// Requires _watch to be set. The page banner is consumed here, and its animation flag is
    /// cleared so it animates on the first render only.
    /// </summary>
    private WatchPageModel WatchModel()
    {
        var watch = _watch!;
        var pending = watch.Pending.Count;
        FrameworkElement? completion = null;
        if (_watchPageCompletion is { } done)
        {
            completion = CleanSuccessBanner(done.VerifiedExports, _watchPageAnimate, null,
                $"{done.VerifiedExports} clean {(done.VerifiedExports == 1 ? "copy" : "copies")} saved");
            // The banner itself stays until the next decision clears _watchPageCompletion. Only
            // the animation is one-shot.
            _watchPageAnimate = false;
        }
        // CanToggle allows turning watching off at any time, but turning it on needs at least one
        // folder. With Enabled false and no roots, the switch is disabled. OfType<string> drops
        // null entries, so a null status with an error set gives one callout.
        return new WatchPageModel
        {
            Subtitle = "New photos and videos in these folders are checked as they arrive. You decide what happens to each.",
            IsOn = watch.Enabled,
            CanToggle = Active && _watchReady && (watch.Enabled || watch.Roots.Count > 0),
            ToggleName = "Watch folders",
            Toggle = on => Safe(() => watch.SetEnabledAsync(on)),
            Pending = pending,
            PendingTitle = pending == 1 ? "1 file needs review" : $"{pending} files need review",
            PendingDetail = "Found in your watched folders. Nothing changes until you decide.",
            OpenPending = () => { OpenWatchPrompt(watch.Pending); return Task.CompletedTask; },
            CanOpenPending = CanDecideWatch && !_watchPromptWorking,
            Completion = completion,
            Ready = _watchReady,
            Paused = watch.Paused,
            Roots = watch.Roots,
            TogglePause = () => Safe(() => watch.SetPausedAsync(!watch.Paused)),
            CanPause = Active && !_watchPromptWorking,
            Add = AddWatchFolderAsync,
            CanAdd = Active && _watchReady,
            EmptyHint = "No folders yet. Add one, and photos and videos saved there from now on are checked.",
            Remove = path => Safe(() => watch.RemoveRootAsync(path)),
            CanRemove = _watchReady && !_watchPromptWorking,
            TriggerTitle = "What counts as a finding",
            TriggerDetail = watch.UsesCustomDetection
                ? "Only the kinds of detail you chose."
                : "Private details: personal details such as the author and owner.",
            TriggerControl = WatchDetectionControl(watch),
            Problems = new[] { watch.Status, _watchActionError }.OfType<string>()
        };
    }

    /// <summary>
    /// Checkbox order follows this array.
    /// </summary>
    private static readonly (WatchDetectionGroup Group, string Label)[] DetectionChoices =
    [
        (WatchDetectionGroup.Credentials, "Content Credentials & AI labels"),
        (WatchDetectionGroup.Location, "Location"),
        (WatchDetectionGroup.Privacy, "Personal details"),
        (WatchDetectionGroup.Device, "Camera & device"),
        (WatchDetectionGroup.Timestamps, "Dates & times"),
        (WatchDetectionGroup.Editing, "Editing history"),
        (WatchDetectionGroup.Descriptive, "Descriptions"),
        (WatchDetectionGroup.Custom, "Other metadata")
    ];

    /// <summary>The detection setting: the private-details default, or the kinds the user ticks.</summary>
    private FrameworkElement WatchDetectionControl(WatchFolderService watch)
    {
        // Renders a mode combo box and, in custom mode only, one checkbox per detection group.
        var panel = Stack(8, System.Windows.HorizontalAlignment.Right);
        var custom = watch.UsesCustomDetection;
        var mode = new ComboBox
        {
            ItemsSource = new[] { "Private details", "Kinds I choose" },
            SelectedIndex = custom ? 1 : 0,
            MinWidth = 190,
            MinHeight = 38,
            IsEnabled = Active && _watchReady,
            Style = (Style)WpfApplication.Current.FindResource("PresetComboBoxStyle")
        };
        System.Windows.Automation.AutomationProperties.SetName(mode, "What counts as a finding");
        // Switching mode passes the current custom groups unchanged, so the ticked set is kept
        // across a change of mode.
        mode.SelectionChanged += async (_, _) =>
            await Safe(() => watch.SetDetectionAsync(mode.SelectedIndex == 1, watch.CustomDetectionGroups));
        panel.Children.Add(mode);
        if (custom)
        {
            // All the checkbox handlers share this one set. Each click updates it and sends the
            // whole set. For example, with Location and Device ticked, unticking Device sends
            // {Location}.
            var chosen = watch.CustomDetectionGroups.ToHashSet();
            var kinds = new WrapPanel { MaxWidth = 380 };
            foreach (var (group, label) in DetectionChoices)
            {
                // The checkboxes follow the combo box's enabled state.
                var box = new CheckBox { Content = label, IsChecked = chosen.Contains(group), FontSize = 13, Margin = new(0, 0, 14, 6), IsEnabled = mode.IsEnabled };
                box.Click += async (_, _) =>
                {
                    if (box.IsChecked == true) chosen.Add(group); else chosen.Remove(group);
                    await Safe(() => watch.SetDetectionAsync(true, chosen));
                };
                kinds.Children.Add(box);
            }
            panel.Children.Add(kinds);
        }
        return panel;
    }

    /// <summary>Follows the watch service: the tray, an open prompt, and the page or its sidebar count.</summary>
    private void WatchChanged()
    {
        // Ignored while closing or with no service. The tray is updated first so it follows an
        // enable or pause change.
        if (_closing || _watch is null) return;
        UpdateWatchTray();
        // An open prompt that is not deciding follows the pending list, so files decided elsewhere leave it.
        if (_watchPrompt is not null && !_watchPromptWorking && _watchPromptCompletion is null)
        {
            _watchPromptVisible = WatchPromptSelection.Current(_watchPromptVisible, _watch.Pending);
            if (_watchPromptVisible.Length == 0)
            {
                _watchPromptClosingForAction = true;
                _watchPrompt.Close();
                _watchPromptClosingForAction = false;
            }
            else RenderWatchPrompt();
        }
        // The window re-renders when the watch page is showing or the pending count moved. For
        // example, with the page hidden and the count staying at 2, nothing is rebuilt.
        var pending = _watch.Pending.Count;
        var countChanged = pending != _watchSidebarPendingCount;
        _watchSidebarPendingCount = pending;
        if (_watchVisible || countChanged) Render();
    }

    /// <summary>A finding waits a moment, so files saved together arrive in one prompt.</summary>
    private void QueueWatchPrompt(WatchFinding finding)
    {
        // Findings are dropped while the app is closing or inactive. Each accepted one restarts
        // the timer's wait.
        if (_closing || !Active) return;
        _watchPromptQueued.Add(finding);
        _watchPromptTimer.Stop();
        _watchPromptTimer.Start();
        // The balloon, shown for 4000 ms, appears only when the window is hidden or minimized.
        // With no tray, nothing is shown.
        if (!IsVisible || WindowState == WindowState.Minimized)
            _watchTray?.ShowBalloonTip(4000, "MetaShredder", "A new file in a watched folder needs review.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// The timer is stopped first so it does not fire again while the queue is handled.
    /// </summary>
    private void ShowQueuedWatchPrompt()
    {
        _watchPromptTimer.Stop();
        // A decision in progress keeps its list; the new findings join once it has settled.
        if (_watchPromptWorking)
        {
            // While a decision runs, the queue is left intact and the timer is restarted, so these
            // findings are tried again later.
            _watchPromptTimer.Start();
            return;
        }
        // The queue is copied and emptied before opening, so findings that arrive afterwards form
        // the next batch.
        var queued = _watchPromptQueued.ToArray();
        _watchPromptQueued.Clear();
        OpenWatchPrompt(queued);
    }

    /// <summary>Shows the findings still pending in the prompt window, opening it when needed.</summary>
    private void OpenWatchPrompt(IEnumerable<WatchFinding> findings)
    {
        // Merges new findings into those already shown, keeps only the ones still pending, and
        // opens the prompt if anything remains.
        if (_watch is null || _closing || !Active) return;
        // A prompt that shows a finished decision starts over with the new findings.
        var shown = _watchPromptCompletion is null ? _watchPromptVisible : [];
        // When a completion view is showing, its old list is dropped, so only the new findings are
        // considered.
        _watchPromptVisible = WatchPromptSelection.Current(shown.Concat(findings), _watch.Pending);
        // If nothing is still pending, no window is opened and an existing prompt is left as it
        // was.
        if (_watchPromptVisible.Length == 0) return;
        // Clearing the completion switches an open prompt back from the completion view to the
        // list view.
        _watchPromptCompletion = null;
        _watchPromptProgressMessage = null;
        if (_watchPrompt is null)
        {
            // The prompt window is created lazily, and its event handlers are attached only once,
            // here.
            _watchPrompt = CreateDocumentPromptWindow("MetaShredder · New files found");
            // Closing waits for a running decision, unless the app is closing or an action closes it.
            _watchPrompt.Closing += (_, e) =>
                e.Cancel = _watchPromptWorking && !_closing && !_explicitQuit && !_watchPromptClosingForAction;
            // Clearing every prompt field on close means the next OpenWatchPrompt starts from an
            // empty list with nothing expanded.
            _watchPrompt.Closed += (_, _) =>
            {
                _watchPrompt = null;
                _watchPromptVisible = [];
                _watchPromptCompletion = null;
                _watchPromptProgressMessage = null;
                _watchExpansion.Reset();
            };
            RenderWatchPrompt();
            // Only a newly created prompt is brought to the front. An existing one is just
            // re-rendered.
            BringToFront(_watchPrompt);
        }
        else
        {
            RenderWatchPrompt();
        }
    }

    /// <summary>
    /// Rebuilds the whole prompt content on each call, in three rows: header, scrolling list and
    /// action footer. The completion view uses only the middle row.
    /// </summary>
    private void RenderWatchPrompt()
    {
        if (_watchPrompt is null) return;
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        // A completion replaces the list with a success panel and returns early.
        if (_watchPromptCompletion is { } done)
        {
            var finished = Stack(10, System.Windows.HorizontalAlignment.Center);
            finished.VerticalAlignment = VerticalAlignment.Center;
            var check = HeroCheck(72, _watchPromptAnimate);
            check.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            finished.Children.Add(check);
            // The animation flag is consumed, so only the first render after completion animates
            // the check.
            _watchPromptAnimate = false;
            var headline = GradientHeadline("All clean here!", 26, Theme.SuccessGradient);
            headline.TextAlignment = TextAlignment.Center;
            finished.Children.Add(headline);
            finished.Children.Add(Text($"{done.VerifiedExports} clean {(done.VerifiedExports == 1 ? "copy" : "copies")} saved and verified. The originals are unchanged.",
                14, null, Theme.InkSecondary, true, TextAlignment.Center));
            var close = Button("Done", () => _watchPrompt?.Close(), true, true);
            close.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            close.Margin = new(0, 12, 0, 0);
            finished.Children.Add(close);
            Grid.SetRow(finished, 1);
            root.Children.Add(finished);
            _watchPrompt.Content = DocumentPromptSurface(root, false);
            return;
        }

        // Expansion state is brought in line with the visible paths before any card reads it.
        _watchExpansion.Synchronize(_watchPromptVisible.Select(finding => finding.Path));
        var count = _watchPromptVisible.Length;
        var header = Stack(4);
        header.Margin = new(0, 0, 0, 16);
        header.Children.Add(Overline("Watch folders"));
        header.Children.Add(Text(count == 1 ? "A new file carries hidden details" : $"{count} new files carry hidden details", 22, System.Windows.FontWeights.Bold, null, true));
        header.Children.Add(Text("Save a clean copy beside the original, or skip it. The original is never changed.", 13, null, Theme.InkSecondary, true));
        if (_watchPromptProgressMessage is not null)
        {
            var progress = Callout(Tone.Success, _watchPromptProgressMessage);
            progress.Margin = new(0, 10, 0, 0);
            header.Children.Add(progress);
        }
        if (_watchActionError is not null)
        {
            var error = Callout(Tone.Warning, _watchActionError);
            error.Margin = new(0, 10, 0, 0);
            header.Children.Add(error);
        }
        root.Children.Add(header);

        var list = Stack(8, System.Windows.HorizontalAlignment.Stretch);
        foreach (var finding in _watchPromptVisible)
            list.Children.Add(WatchFindingCard(finding, perFileActions: count > 1));
        var scroll = Scroller(list, new Thickness(0, 0, 4, 0));
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        UIElement[] actions;
        // With one finding, the footer holds its Save, Skip and Open actions along with a details
        // link.
        if (count == 1)
        {
            var single = new fm { Host = this, Finding = _watchPromptVisible[0] };
            // The link text depends on whether any card is expanded.
            var details = Link(_watchExpansion.ExpandedPath is null ? "Show details" : "Hide details", () => single.Toggle_Click(this, new RoutedEventArgs()));
            actions =
            [
                Button("Save clean copy", single.CleanAsync, CanDecideWatch && !_watchPromptWorking, true),
                Button("Skip", single.KeepAsync, CanDecideWatch && !_watchPromptWorking),
                Button("Open in MetaShredder", single.OpenAsync, CanChooseMedia && !_watchPromptWorking),
                details,
                ActivityInline(_watchPromptWorking, "Saving…")
            ];
        }
        else
        {
            // The list is captured at render time, so the bulk buttons act on exactly the findings
            // that were displayed.
            var shown = _watchPromptVisible;
            actions =
            [
                Button($"Save {count} clean copies", () => ApplyWatchDecisionAsync(shown, true, true), CanDecideWatch && !_watchPromptWorking, true),
                Button("Skip all", () => ApplyWatchDecisionAsync(shown, false, true), CanDecideWatch && !_watchPromptWorking),
                ActivityInline(_watchPromptWorking, "Saving clean copies…")
            ];
        }
        var footer = ActionRow(actions);
        footer.Margin = new(0, 16, 0, 0);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        // The surface receives the working flag along with the content.
        _watchPrompt.Content = DocumentPromptSurface(root, _watchPromptWorking);
    }

    /// <summary>The watch page's call to review what is waiting.</summary>
    private static FrameworkElement WatchReviewEntry(int pending, string title, string detail, Func<Task> open, bool canOpen)
    {
        // Three columns: a count pill, the title and detail, and the Review button.
        var row = new Grid();
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var count = Pill(pending.ToString(), Tone.Danger);
        count.Margin = new(0, 0, 14, 0);
        row.Children.Add(count);
        var text = Stack(2);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(Text(title, 15, System.Windows.FontWeights.SemiBold, null, true));
        text.Children.Add(Text(detail, 13, null, Theme.InkSecondary, true));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        var review = Button("Review…", open, canOpen, true);
        review.Margin = new(14, 0, 0, 0);
        Grid.SetColumn(review, 2);
        row.Children.Add(review);
        return new Border
        {
            Child = row,
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new(1),
            CornerRadius = new(16),
            Padding = new(18, 14, 18, 14)
        };
    }

    /// <summary>The chip text for a detection reason; unknown reasons show as they are.</summary>
    private static string FriendlyReason(string reason) => reason switch
    {
        "Content Credentials" => "Content Credentials (C2PA)",
        "AI label" => "AI-generated label",
        "Location" => "Location (GPS)",
        _ => reason
    };

    /// <summary>The short sound that marks verified copies.</summary>
    private static void PlayCleanChime() => System.Media.SystemSounds.Asterisk.Play();
}
