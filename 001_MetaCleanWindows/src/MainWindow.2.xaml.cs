using System.Collections;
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
    private void UpdateWatchTray()
    {
        // Any state other than explicitly enabled, including no watch object at all, removes the
        // tray icon.
        if (_watch?.Enabled != true)
        {
            DisposeWatchTray();
            return;
        }

        // The tray and its menu are built once and reused, so repeated calls only refresh the
        // pause item's text.
        if (_watchTray is null)
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            _pauseItem = new System.Windows.Forms.ToolStripMenuItem();
            // The pause item reads the current Paused value at click time, so one item toggles in
            // both directions.
            _pauseItem.Click += (_, _) => { if (_watch is not null) Safe(() => _watch.SetPausedAsync(!_watch.Paused)); };
            menu.Items.Add(_pauseItem);
            menu.Items.Add("Review Pending", null, (_, _) => ReviewWatch());
            menu.Items.Add("Quit MetaShredder", null, (_, _) => QuitApplication());
            _watchTray = new()
            {
                Icon = new(Path.Combine(AppContext.BaseDirectory, "AppIcon.ico")),
                Text = "MetaShredder watching folders",
                ContextMenuStrip = menu,
                Visible = true
            };
            _watchTray.DoubleClick += (_, _) => ReviewWatch();
            _watchTray.BalloonTipClicked += (_, _) => ReviewWatch();
        }

        if (_pauseItem is not null)
            _pauseItem.Text = _watch.Paused ? "Resume Watching" : "Pause Watching";
    }

    private void DisposeWatchTray()
    {
        if (_watchTray is null) return;
        // The icon is hidden before Dispose so it does not linger in the notification area. The
        // menu is read first because it is disposed separately after the icon.
        _watchTray.Visible = false;
        var menu = _watchTray.ContextMenuStrip;
        _watchTray.Dispose();
        menu?.Dispose();
        _watchTray = null;
        _pauseItem = null;
    }

    /// <summary>
    /// Tray events are raised from Windows Forms, so showing the page is posted to the WPF
    /// dispatcher rather than run inline.
    /// </summary>
    private void ReviewWatch() => Dispatcher.BeginInvoke(ShowWatchPage);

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
            // Adding a folder also turns watching on, so the first folder added takes effect
            // without a second step.
            await _watch.SetEnabledAsync(true);
        });
    }

    /// <summary>
    /// Decisions are allowed only while watching is on and not paused, and while neither a
    /// single-document session nor a batch is busy.
    /// </summary>
    private bool CanDecideWatch =>
        !_closing && Active && _watch?.Enabled == true && !_watch.Paused &&
        _session?.Busy != true && _batch?.Busy != true;

    private async Task ApplyWatchDecisionAsync(WatchFinding[] displayed, bool clean, bool fromPrompt = false)
    {
        // Re-entry is refused while a batch is in progress; a second click during the awaits below
        // would otherwise start a parallel pass over the same findings.
        if (_watch is null || !CanDecideWatch || _watchPromptWorking) return;
        // The snapshot of pending findings is held only while the loop runs and is cleared in the
        // finally block, so nothing outside this method sees a stale copy after an error or early
        // exit.
        _watchProcessingSnapshot = _watch.Pending.ToArray();
        _watchPromptWorking = true;
        _watchActionError = null;
        _watchPromptProgressMessage = null;
        _watchPageCompletion = null;
        if (fromPrompt) RenderWatchPrompt();
        var failures = new List<string>();
        var verified = 0;
        var stale = 0;
        var interrupted = false;
        try
        {
            foreach (var finding in displayed)
            {
                // The guard is rechecked before every file because watching can be paused or
                // disabled, or another session can turn busy, between awaits. The rest of the
                // batch then counts as interrupted rather than failed.
                if (!CanDecideWatch)
                {
                    interrupted = true;
                    break;
                }

                // A finding that has left the pending list since the list was shown (already
                // cleaned, skipped or replaced by a newer change) is counted as stale and not
                // acted on.
                if (WatchPromptSelection.Current([finding], _watch.Pending).Length == 0)
                {
                    stale++;
                    continue;
                }

                try
                {
                    if (clean)
                    {
                        var cleaned = await _watch.CleanAsync(finding.Path, default, finding);
                        // A clean copy counts as verified only when a path comes back and that
                        // file exists on disk; anything else is treated as stale, not as a
                        // failure.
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
                    interrupted = true;
                    break;
                }
                catch (Exception error)
                {
                    failures.Add($"{Path.GetFileName(finding.Path)}: {error.Message}");
                }
            }
        }
        finally
        {
            _watchProcessingSnapshot = null;
            _watchPromptWorking = false;
            // Built in finally so the prompt and page always get a result, even when an exception
            // escapes. For example, 5 displayed with 3 verified, 1 failure and 1 stale gives a
            // completion that is not fully verified.
            var completion = new CleanCompletion(displayed.Length, verified, failures.Count, stale, interrupted);
            // Only the first three failure messages are joined, which keeps the text short; the
            // count still covers all of them.
            _watchActionError = failures.Count > 0
                ? $"{failures.Count} file(s) could not be {(clean ? "cleaned" : "skipped")}: {string.Join("; ", failures.Take(3))}"
                : clean && !completion.FullyVerified ? "Some selected files changed or could not be finished. Review pending before retrying." : null;
            if (clean)
            {
                if (fromPrompt && _watchPrompt is not null)
                {
                    // The visible prompt list is narrowed to findings still pending. An empty
                    // result means the prompt shows the completion state; otherwise it reports
                    // progress and keeps the remaining cards.
                    _watchPromptVisible = WatchPromptSelection.Current(_watchPromptVisible, _watch.Pending);
                    if (_watchPromptVisible.Length == 0)
                    {
                        _watchPromptCompletion = completion;
                        // The success animation plays only when every displayed file was verified.
                        _watchPromptAnimate = completion.FullyVerified;
                    }
                    else
                        _watchPromptProgressMessage = $"{verified} clean {(verified == 1 ? "copy" : "copies")} saved. {_watchPromptVisible.Length} still need review.";
                    RenderWatchPrompt();
                }
                else if (completion.FullyVerified)
                {
                    _watchPageCompletion = completion;
                    _watchPageAnimate = true;
                }
                if (completion.FullyVerified) PlayCleanChime();
            }
            else if (fromPrompt && _watchPrompt is not null)
            {
                _watchPromptVisible = WatchPromptSelection.Current(_watchPromptVisible, _watch.Pending);
                if (_watchPromptVisible.Length == 0)
                {
                    // The flag is raised around Close so the prompt's closing handling can tell an
                    // action-driven close from one started by the user.
                    _watchPromptClosingForAction = true;
                    _watchPrompt.Close();
                    _watchPromptClosingForAction = false;
                }
                else
                    RenderWatchPrompt();
            }
            // Restarting the timer gives queued prompts a fresh full interval, so they appear only
            // after this batch has settled.
            if (_watchPromptQueued.Count > 0) { _watchPromptTimer.Stop(); _watchPromptTimer.Start(); }
            // A full render happens only while the window is open and not closing.
            if (!_closing && IsVisible) Render();
        }
    }

    private FrameworkElement WatchFindingCard(WatchFinding finding, bool perFileActions)
    {
        // Only one card is expanded at a time; it is the one whose path matches the expansion
        // state.
        var expanded = _watchExpansion.ExpandedPath == finding.Path;
        // A null reason list is treated as empty, so the count pill reads "0 things found".
        var reasons = finding.DetectionReasons ?? [];
        var card = Stack(0, System.Windows.HorizontalAlignment.Stretch);
        var disclosure = new Grid();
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
        var folder = Text(Path.GetDirectoryName(finding.Path) ?? finding.Path, 12, null, Theme.InkTertiary); folder.TextTrimming = TextTrimming.CharacterEllipsis;
        name.Children.Add(folder);
        Grid.SetColumn(name, 2);
        disclosure.Children.Add(name);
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
        System.Windows.Automation.AutomationProperties.SetName(header, Path.GetFileName(finding.Path) + (expanded ? ", collapse details" : ", expand details"));
        // Headers are disabled while a decision batch runs so the card layout cannot change
        // underneath it.
        header.IsEnabled = !_watchPromptWorking;
        // The prompt is re-rendered only when Toggle reports that the expansion actually changed.
        header.Click += (_, _) => { if (_watchExpansion.Toggle(finding.Path)) RenderWatchPrompt(); };
        card.Children.Add(header);
        if (expanded)
        {
            var details = Stack(0, System.Windows.HorizontalAlignment.Stretch);
            // When per-file actions are off, the reason chips are left out and only the inspect
            // action is offered, with a smaller top gap.
            details.Margin = new(22, perFileActions ? 14 : 10, 0, 0);
            if (perFileActions)
            {
                details.Children.Add(Overline("Found in this file"));
                var chips = new System.Windows.Controls.WrapPanel { Margin = new(0, 6, 0, 0) };
                foreach (var reason in reasons)
                {
                    var chip = Pill(FriendlyReason(reason), Tone.Danger);
                    chip.ToolTip = reason;
                    chip.Margin = new(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                details.Children.Add(chips);
            }
            var actions = new List<UIElement>();
            if (perFileActions)
            {
                actions.Add(Button("Save clean copy", () => ApplyWatchDecisionAsync([finding], true), CanDecideWatch && !_watchPromptWorking, true));
                actions.Add(Button("Skip", () => ApplyWatchDecisionAsync([finding], false), CanDecideWatch && !_watchPromptWorking));
            }
            actions.Add(Button("Inspect in MetaShredder", () =>
            {
                // Only the watch page is made visible, and the finding is focused there before the
                // window is shown and rendered.
                _textVisible = false; _documentsVisible = false; _batchVisible = false; _watchVisible = true; _watchExpansion.Focus(finding.Path);
                ShowMainWindow(); Render();
                return Task.CompletedTask;
            }, Active && !_watchPromptWorking && _session?.Busy != true && _batch?.Busy != true));
            var finding_actions = ActionRow(actions.ToArray()); finding_actions.Margin = new(0, 6, 0, 0); details.Children.Add(finding_actions);
            card.Children.Add(details);
        }
        return new System.Windows.Controls.Border
        {
            Child = card,
            Padding = new(14, 12, 14, 12),
            Background = expanded ? Theme.Surface : Theme.SurfaceAlt,
            BorderBrush = expanded ? Theme.BorderStrong : Theme.Border,
            BorderThickness = new(1), CornerRadius = new(14)
        };
    }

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
        // The switch is rebuilt on every render with its state baked in; the change callback
        // receives the new checked value.
        t.Checked += async (_, _) => await change(true);
        t.Unchecked += async (_, _) => await change(false);
        return t;
    }

    private FrameworkElement WatchPage(WatchPageModel m)
    {
        var stack = Stack();
        stack.Children.Add(PageHeader("Watch folders", m.Subtitle,
            WatchSwitch(m.IsOn, m.CanToggle, m.ToggleName, m.Toggle)));
        if (m.Pending > 0)
        {
            var pending = WatchReviewEntry(m.Pending, m.PendingTitle, m.PendingDetail, m.OpenPending, m.CanOpenPending);
            pending.Margin = new(0, 22, 0, 0);
            stack.Children.Add(pending);
        }
        if (m.Completion is not null)
        {
            // The completion card sits closer when it follows the pending entry, and uses the
            // larger section gap when it is first.
            m.Completion.Margin = new(0, m.Pending > 0 ? 10 : 22, 0, 0);
            stack.Children.Add(m.Completion);
        }

        string state;
        Tone tone;
        string settingsText;
        // The checks run in priority order: inactive first, then loading, off, paused and finally
        // watching, so the first matching state wins.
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

        // The add button is emphasised only when no folders are being watched yet.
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
                // A folder with a reported problem keeps its row and shows the problem under its
                // path instead of being hidden.
                if (problem is not null)
                    labels.Children.Add(Text(problem, 12, null, Theme.Warning, wrap: true));
                Grid.SetColumn(labels, 1);
                row.Children.Add(labels);
                var remove = Button("Remove", () => m.Remove(path), m.CanRemove);
                remove.MinHeight = 32;
                remove.Padding = new(12, 4, 12, 4);
                remove.Margin = new(12, 0, 0, 0);
                remove.ToolTip = "Stop watching this folder. Your folder and files are unchanged.";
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
        foreach (var problem in m.Problems)
        {
            var notice = Callout(Tone.Warning, problem);
            notice.Margin = new(0, 12, 0, 0);
            stack.Children.Add(notice);
        }
        var foot = Row();
        foot.Margin = new(0, 24, 0, 0);
        foot.Children.Add(SidebarIcon("eye", 14, Theme.InkTertiary));
        foot.Children.Add(Text(m.IsOn
            ? "Watching keeps running in the tray when you close this window. Use Quit MetaShredder to stop it."
            : "Watching runs only while MetaShredder is open; it never starts with Windows.",
            12, null, Theme.InkTertiary, wrap: true));
        stack.Children.Add(foot);
        return stack;
    }
}
