/*
 * Sends files that arrive from the shell, the open dialog or drag and drop to the right view, and
 * builds the settings page. Shell requests are pooled and released by a short debounce timer once
 * CanChooseMedia allows it. OpenFilesAsync then removes duplicates and routes one folder to the
 * batch scanner, one text file to the text view, one supported document to the document flow, or
 * any other file to the inspection session; several paths are split between documents and a batch
 * file scan. Closing is steered by the _explicitQuit, _sessionEnding and _closing flags, which
 * decide between minimizing, asking the close coordinator and system shutdown cleanup.
 */
using System.IO;
using System.Media;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using MetaClean.Core;
using MetaClean.Licensing;
using System.ComponentModel;
using System.Windows.Threading;
using System.Diagnostics;

namespace MetaClean.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Entry point for paths handed over from outside the window. It always brings the window
    /// forward, even for an empty list, and queues paths instead of opening them at once, so
    /// several quick requests end up in one batch.
    /// </summary>
    public void ReceiveFiles(IReadOnlyList<string> paths)
    {
        // Once shutdown has begun, new requests are dropped without showing the window.
        if (_closing)
        {
            return;
        }

        ShowMainWindow();
        if (paths.Count == 0)
        {
            return;
        }

        // The age limit used by the timer is measured from the first path of the current pool, not
        // from the latest one.
        if (_incomingFiles.Count == 0)
        {
            _incomingSince = DateTimeOffset.UtcNow;
        }

        _incomingFiles.AddRange(paths);
        // Stop then Start restarts the 450 ms countdown on each call, so the pool opens only after
        // requests have been quiet for that long.
        _incomingTimer ??= CreateIncomingTimer();
        _incomingTimer.Stop();
        _incomingTimer.Start();
    }

    /// <summary>
    /// The timer keeps ticking while the window is busy, so queued paths wait until CanChooseMedia
    /// turns true rather than being lost or opened over a running job.
    /// </summary>
    private DispatcherTimer CreateIncomingTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        timer.Tick += async (_, _) =>
        {
            // Keep the remembered shell request for a short life instead of waiting forever.
            if (_closing || DateTimeOffset.UtcNow - _incomingSince > TimeSpan.FromMinutes(10))
            {
                timer.Stop();
                _incomingFiles.Clear();
                return;
            }
            // The timer is left running here, so the check repeats every 450 ms.
            if (!CanChooseMedia)
            {
                return;
            }

            // Stopping the timer and clearing the pool before the await lets paths that arrive
            // during OpenFilesAsync start a fresh pool with a new age.
            timer.Stop();
            var paths = _incomingFiles.ToArray();
            _incomingFiles.Clear();
            await OpenFilesAsync(paths);
        };
        return timer;
    }

    /// <summary>
    /// Builds the settings view from scratch on each call, so every label, pill and checkbox shows
    /// the state at the moment Render or ShowSettings calls it.
    /// </summary>
    private FrameworkElement SettingsContent()
    {
        var panel = Stack(0);
        panel.Margin = new Thickness(28, 26, 28, 26);
        panel.MaxWidth = 640;
        panel.Children.Add(Text("Settings", 28, FontWeights.Bold, null, false));

        // Changing the save location redraws the main view and then reopens settings, so the page
        // reflects the new choice.
        var saveSection = SectionCard(SaveLocationOptions(() =>
        {
            Render();
            ShowSettings();
        }), 22);
        saveSection.Margin = new Thickness(0, 20, 0, 0);
        panel.Children.Add(saveSection);

        var licenseStack = Stack(0);
        // The pill falls through four states: no license state yet gives "Checking…", a trial
        // gives "Trial", an active license gives "Active", and anything else gives "Needs
        // attention" in the warning tone.
        var tone = Active ? Tone.Success : Tone.Warning;
        licenseStack.Children.Add(SectionHeader(
            "License",
            null,
            Pill(_licenseState is null ? "Checking…"
                : _licenseState.IsTrial ? "Trial"
                : Active ? "Active" : "Needs attention",
                _licenseState is null ? Tone.Neutral : tone)));
        var rows = new List<(string Label, string? Value)>
        {
            ("Status", _licenseState?.DisplayMessage ?? "Checking authorization…")
        };
        // The expiry row is only added when a date exists, and its label depends on whether it
        // marks the end of a trial or the next check.
        if (_licenseState?.ExpiresAt is { } expiresAt)
        {
            rows.Add((_licenseState.IsTrial ? "Trial ends" : "Next authorization check", expiresAt.LocalDateTime.ToString("g")));
        }
        if (_licenseState?.LicenseId is { } licenseId)
        {
            rows.Add(("License ID", licenseId.ToString()));
        }
        var licenseRows = KeyValueTable(rows, 170);
        licenseRows.Margin = new Thickness(0, 14, 0, 0);
        licenseStack.Children.Add(licenseRows);

        // The button is disabled while a license check is already running, which keeps two checks
        // from overlapping.
        var checkNow = Button("Check Now", async () => await VerifyLicenseAsync(), !_licenseWorking);
        checkNow.HorizontalAlignment = HorizontalAlignment.Left;
        checkNow.Margin = new Thickness(0, 16, 0, 0);
        licenseStack.Children.Add(checkNow);
        var license = SectionCard(licenseStack, 22);
        license.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(license);

        if (UpdatesAvailable)
        {
            var updatesSection = SectionCard(UpdatesCard(), 22);
            updatesSection.Margin = new Thickness(0, 14, 0, 0);
            panel.Children.Add(updatesSection);
        }
        // The whole right-click section is omitted when ExplorerMenu does not offer a switch.
        if (ExplorerMenu.OffersSwitch)
        {
            var shellStack = Stack(0);
            shellStack.Children.Add(SectionHeader(
                "Right-click menu",
                "Send photos, videos and documents to RentaDor straight from File Explorer."));
            var shellCheck = new CheckBox
            {
                Content = "Show “Clean with RentaDor” when you right-click files",
                IsChecked = ExplorerMenu.IsEnabled,
                FontSize = 14,
                Margin = new Thickness(0, 14, 0, 0)
            };
            // Both events share one handler, which reads the box's current IsChecked value.
            shellCheck.Checked += (_, _) => ApplyShellMenu(shellCheck);
            shellCheck.Unchecked += (_, _) => ApplyShellMenu(shellCheck);
            shellStack.Children.Add(shellCheck);
            // Windows 11 puts ordinary commands behind "Show more options". Say that
            // now rather than after a person has searched the first menu twice.
            var location = ExplorerMenu.IsInstalledCopy && ExplorerMenu.IsWindows11 && !ExplorerMenu.IsOnFirstMenu
                ? " On this PC it is under “Show more options”."
                : "";
            var shellNote = Text(
                "Select one or several files, right-click, and choose it." + location,
                13,
                null,
                Theme.InkSecondary,
                true);
            shellNote.Margin = new Thickness(0, 8, 0, 0);
            shellStack.Children.Add(shellNote);
            var shellSection = SectionCard(shellStack, 22);
            shellSection.Margin = new Thickness(0, 14, 0, 0);
            panel.Children.Add(shellSection);
        }

        var hdrStack = Stack(0);
        hdrStack.Children.Add(SectionHeader("HDR photos from iPhones"));
        var standardForm = new CheckBox
        {
            Content = "Describe HDR in the standard format, without Apple’s label",
            IsChecked = HdrPreferences.Current.StandardForm,
            FontSize = 14,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // As with the shell menu, one handler serves both states and reads the box itself.
        standardForm.Checked += (_, _) => ApplyHdrForm(standardForm);
        standardForm.Unchecked += (_, _) => ApplyHdrForm(standardForm);
        hdrStack.Children.Add(standardForm);
        // The explanation reflects the saved preference at build time, not the box's live state,
        // so it changes only when the page is rebuilt.
        var hdrNote = Text(
            HdrPreferences.Current.StandardForm
                ? "For iPhones before the 15 Pro, a clean copy no longer shows that an Apple camera took it. Its HDR highlights are within a few percent of the original’s and appear on iOS 18, macOS 15 and later; older systems show the photo without the extra brightness. The picture itself is never changed."
                : "Off (recommended). A clean copy keeps its HDR highlights exactly as they were, on every system. The file still shows that an Apple camera took it, but nothing about which device or whose. The picture itself is never changed.",
            13,
            null,
            Theme.InkSecondary,
            true);
        hdrNote.Margin = new Thickness(0, 8, 0, 0);
        hdrStack.Children.Add(hdrNote);
        var hdrSection = SectionCard(hdrStack, 22);
        hdrSection.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(hdrSection);

        var toolStack = Stack(0);
        toolStack.Children.Add(SectionHeader(
            "Local tools",
            "Bundled with RentaDor. Each remains under its own license."));
        var rows2 = new List<UIElement>();
        foreach (var name in new[] { "exiftool", "c2patool", "ffmpeg", "ffprobe" })
        {
            // ToolPath returns null when a tool cannot be found, which gives the warning pill and
            // an empty tooltip.
            var location = ToolPath(name);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var toolName = Text(name, 14, FontWeights.SemiBold, null, false);
            toolName.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            toolName.ToolTip = location;
            toolName.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(toolName);
            var state = Pill(location is null ? "Not found" : "Available",
                location is null ? Tone.Warning : Tone.Success);
            Grid.SetColumn(state, 1);
            row.Children.Add(state);
            rows2.Add(row);
        }
        var toolTable = ListCard(rows2, new Thickness(16, 10, 16, 10), rule: false);
        toolTable.Margin = new Thickness(0, 14, 0, 0);
        toolStack.Children.Add(toolTable);
        var tools = SectionCard(toolStack, 22);
        tools.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(tools);

        var privacy = Stack(0);
        privacy.Children.Add(SectionHeader("Privacy"));
        var privacyText = Text("Your files are processed on this PC and never uploaded. RentaDor contacts its service only to start a trial, check your license and look for updates, and never sends information about your files. Checking a file’s AI label never goes online.", 14, null, Theme.InkSecondary, true);
        privacyText.Margin = new Thickness(0, 8, 0, 0);
        privacy.Children.Add(privacyText);
        var privacySection = SectionCard(privacy, 22);
        privacySection.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(privacySection);
        var done = Button("Done", DismissSettings, true, true);
        done.MinHeight = 42;
        done.Padding = new Thickness(26, 8, 26, 8);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = new Border
        {
            Child = done,
            Padding = new Thickness(28, 12, 28, 16),
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(0, 1, 0, 0)
        };

        var host = new DockPanel();
        // The footer must be added before the scroller: the DockPanel fills its remaining space
        // with the last child by default, so the scroller takes the height above the docked
        // footer.
        DockPanel.SetDock(footer, Dock.Bottom);
        host.Children.Add(footer);

        var scroll = Scroller(panel, Pad(0));
        scroll.HorizontalContentAlignment = HorizontalAlignment.Center;
        host.Children.Add(scroll);
        return host;
    }

    /// <summary>
    /// A new locator is created on each lookup, so nothing is cached between settings rebuilds.
    /// </summary>
    private static string? ToolPath(string name) => new ToolLocator().TryLocate(name);

    /// <summary>
    /// Shared gate for every way of opening media. An inspection in progress does not block a new
    /// choice, while saving or other session work, a busy batch, document processing and an open
    /// document prompt all do.
    /// </summary>
    private bool CanChooseMedia =>
        Active
        && _session is not null
        && (!_session.Busy || _session.Phase == SessionPhase.Inspecting)
        && _batch?.Busy != true
        && !_documentBusy
        && !_documentPromptWorking;

    private async Task ChooseFileAsync()
    {
        if (!CanChooseMedia)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Choose media to inspect",
            Filter = "Photos and videos|" + MediaFormats.DialogPattern + "|All files|*.*",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            await OpenFilesAsync(dialog.FileNames);
        }
    }

    /// <summary>
    /// Blank entries are dropped and duplicates are compared without regard to case, so "Photo.JPG"
    /// and "photo.jpg" count as one path. A lone path is routed by kind, checked in the order
    /// folder, text file, supported document, other media.
    /// </summary>
    private async Task OpenFilesAsync(IReadOnlyList<string> paths)
    {
        // Local helper that sets which view is visible; the documents and watch views are always
        // hidden by it.
        void ShowViews(bool text, bool batch)
        {
            _textVisible = text;
            _documentsVisible = _watchVisible = false;
            _batchVisible = batch;
        }

        if (!CanChooseMedia)
        {
            return;
        }

        var unique = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (unique.Length == 0)
        {
            return;
        }

        // Resets the count of documents opened next to a batch, and is set again only when a mixed
        // selection goes to the batch view.
        _documentsAlongside = 0;
        if (unique.Length == 1)
        {
            var path = unique[0];
            if (Directory.Exists(path))
            {
                // Without a batch controller a dropped folder has nowhere to go and is ignored.
                if (_batch is null)
                {
                    return;
                }
                // Paging and animation are reset before the view is shown, so a new scan starts on
                // its first page.
                _batchSuccessAnimate = false;
                _batchPage = 0;
                _batchOffset = 0;
                ShowViews(false, true);
                Render();
                await Safe(() => _batch.ScanAsync(path));
            }
            else if (IsTextFile(path))
            {
                ShowViews(true, false);
                Render();
                LoadTextFile(path);
            }
            else if (DocumentService.Supported(path))
            {
                await OpenDocumentsAsync(new[] { path });
            }
            else
            {
                // Clears the flag so the inspection view does not offer a way back to a batch that
                // this file did not come from.
                _openedFromBatch = false;
                ShowViews(false, false);
                await Safe(() => _session!.OpenAsync(path));
            }
            return;
        }

        // For several paths, supported documents go to the document flow first and every other
        // path to a batch file scan.
        var documents = unique.Where(DocumentService.Supported).Take(1000).ToArray();
        var others = unique.Where(path => !DocumentService.Supported(path)).ToArray();
        if (documents.Length != 0)
        {
            await OpenDocumentsAsync(documents);
        }
        // The batch scan is skipped when there is nothing left for it, no batch controller, or
        // shutdown started during the document step.
        if (others.Length == 0 || _batch is null || _closing)
        {
            return;
        }

        // Stores how many documents were handled next to the batch.
        _documentsAlongside = documents.Length;
        _batchSuccessAnimate = false;
        _batchPage = 0;
        _batchOffset = 0;
        ShowViews(false, true);
        Render();
        await Safe(() => _batch.ScanFilesAsync(others));
    }

    /// <summary>
    /// Opens one file of a batch in the inspection view and marks it as opened from the batch,
    /// which lets WithBackToBatch offer a way back.
    /// </summary>
    private async Task OpenFromBatchAsync(BatchFile file)
    {
        if (!CanChooseMedia || _session is null)
        {
            return;
        }

        _openedFromBatch = true;
        _textVisible = _documentsVisible = _watchVisible = _batchVisible = false;
        await Safe(() => _session.OpenAsync(file.SourcePath));
    }

    private void BackToBatch()
    {
        // Same rule as CanChooseMedia: going back is allowed while idle or inspecting, but not
        // during other session work.
        if (_session?.Busy == true && _session.Phase != SessionPhase.Inspecting)
        {
            return;
        }

        _openedFromBatch = false;
        _textVisible = _documentsVisible = _watchVisible = false;
        _batchVisible = true;
        Render();
    }

    /// <summary>
    /// Puts a back link above the content; the link text depends on whether the batch came from
    /// chosen files or from a folder.
    /// </summary>
    private FrameworkElement WithBackToBatch(FrameworkElement content)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var back = Link(
            _batch?.SelectedFiles is not null ? "‹  Back to selected files" : "‹  Back to batch folder",
            BackToBatch,
            _session?.Busy != true || _session.Phase == SessionPhase.Inspecting);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.Margin = new Thickness(28, 18, 28, 0);
        back.FontSize = 13;
        grid.Children.Add(back);
        Grid.SetRow(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    private async Task ExportReportAsync()
    {
        if (_session?.Result is null)
        {
            return;
        }

        // The report name comes from the source file, so a source "C:\x\photo.heic" gives
        // "photo-report.json"; without a source path the base name "metaclean" is used.
        var fileName = Path.GetFileNameWithoutExtension(_session.SourcePath ?? "metaclean") + "-report.json";
        var dialog = new SaveFileDialog
        {
            Title = "Export technical report",
            FileName = fileName,
            Filter = "JSON report|*.json",
            AddExtension = true,
            OverwritePrompt = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            await Safe(() => _session.ExportReportAsync(dialog.FileName));
        }
    }

    private void OpenPurchasePage()
    {
        try
        {
            // UseShellExecute is needed for a URL to be opened by the default browser rather than
            // started as a program.
            Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure to start the browser is reported with the exception message instead of
            // being thrown.
            MessageBox.Show(
                this,
                "Couldn’t open your browser. Visit https://shop.example/buy to buy a license.\n\n" + ex.Message,
                "RentaDor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Missing files are ignored, so Explorer is only asked to select a file that exists at this
    /// moment.
    /// </summary>
    private void Reveal(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // The value -1 grants foreground rights to any process, which lets the Explorer window
        // come to the front.
        AllowSetForegroundWindow(-1);
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Setting Topmost briefly and then clearing it raises the window above the others without
    /// leaving it pinned on top.
    /// </summary>
    private static void BringToFront(Window window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Topmost = true;
        window.Activate();
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// Same raising steps as BringToFront, but a minimized main window returns to its last visible
    /// state, which may be maximized, not to Normal.
    /// </summary>
    private void ShowMainWindow()
    {
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = _lastVisibleState;
        }
        Topmost = true;
        Activate();
        Topmost = false;
        Focus();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Dragging only checks the license, the saving phase and the data format; the stricter
        // busy checks run on drop.
        e.Effects = Active && _session?.Phase != SessionPhase.Saving && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // A drop is ignored while the session is busy in any phase, which is stricter than
        // CanChooseMedia, whose check OpenFilesAsync then repeats.
        if (!Active || _session is null || _session.Busy || _batch?.Busy == true || _documentBusy || _documentPromptWorking)
        {
            return;
        }
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            await OpenFilesAsync(paths);
        }
    }

    /// <summary>
    /// Closing the window without an explicit quit only minimizes it. A system session end always
    /// lets the close through.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_sessionEnding)
        {
            e.Cancel = false;
            return;
        }
        if (!_explicitQuit)
        {
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            return;
        }
        // The close coordinator decides whether to hold an explicit quit; if it does, _closing is
        // set and the license timer stops, so ReceiveFiles, the incoming timer and QuitApplication
        // stop acting.
        e.Cancel = _closeCoordinator.ShouldCancelClose();
        if (e.Cancel)
        {
            _closing = true;
            _licenseTimer.Stop();
        }
    }

    /// <summary>
    /// The quit is queued on the dispatcher, and _explicitQuit is set before Close so OnClosing
    /// does not turn it into a minimize.
    /// </summary>
    private void QuitApplication()
    {
        Dispatcher.BeginInvoke(
            () =>
            {
                if (_closing)
                {
                    return;
                }
                _explicitQuit = true;
                _watchPrompt?.Close();
                _documentPrompt?.Close();
                Close();
            });
    }

    /// <summary>
    /// Sets every shutdown flag at once, so OnClosing lets the close through and queued shell
    /// requests are dropped.
    /// </summary>
    private async void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        _sessionEnding = true;
        _explicitQuit = true;
        _closing = true;
        _licenseTimer.Stop();
        _watchPrompt?.Close();
        try
        {
            // Documents, watch, batch and session are stopped in parallel, each only if present.
            var closings = new List<Task>(4);
            closings.Add(StopDocumentsAsync());
            if (_watch is not null)
            {
                closings.Add(_watch.StopAsync());
            }
            if (_batch is not null)
            {
                closings.Add(_batch.CloseAsync());
            }
            if (_session is not null)
            {
                closings.Add(_session.CloseAsync());
            }

            // Waiting is capped at two seconds; the timeout, like any failure in the stops, lands
            // in the catch and is only traced.
            await Task.WhenAll(closings).WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            Trace.TraceError($"MetaClean session-ending cleanup: {ex}");
        }
    }

    /// <summary>
    /// Builds a collapsible section whose open state survives re-rendering, keyed by its title in
    /// _expanded, so two sections with the same title share one state.
    /// </summary>
    private Expander Disclosure(string title, UIElement content)
    {
        var header = Text(title, 14, FontWeights.SemiBold, null, true);
        header.Margin = new Thickness(0);
        if (content is FrameworkElement element)
        {
            // Content tagged "findings-tree" gets no left or top margin; any other content is
            // indented by 28 on the left and 7 on top.
            element.Margin = new Thickness(
                Equals(element.Tag, "findings-tree") ? 0 : 28,
                Equals(element.Tag, "findings-tree") ? 0 : 7,
                10,
                10);
        }

        var result = new Expander
        {
            Header = header,
            Content = content,
            Template = DocumentFindingsTemplate,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Theme.SurfaceAlt,
            Margin = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsExpanded = _expanded.GetValueOrDefault(title)
        };
        // Every expand or collapse is written back to _expanded, which the next rebuild reads for
        // IsExpanded.
        result.Expanded += (_, _) => _expanded[title] = true;
        result.Collapsed += (_, _) => _expanded[title] = false;
        return result;
    }
}
