/*
 * Builds and drives small helper objects nested in MainWindow: a results view that lists saved
 * cleaned copies with expandable details, a preset selector that forwards choices to a file
 * session, a save-location page with its choice handlers, and per-finding actions for the watch
 * prompt. The results view is rebuilt whole from the copies list on each Render, while the scroll
 * offset, the single expanded path and the celebrate flag are kept in fields across rebuilds.
 * Save-location choices store the preference first and then run a refresh callback. Watch-finding
 * actions hand their work to host methods and redraw the watch prompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using MetaClean.Core;

namespace MetaClean.Windows;

public partial class MainWindow : Window
{
    private sealed partial class ep
    {
        /// <summary>
        /// Replaces the document prompt's entire content with controls built from the current
        /// copies list. Dismissing a row calls this method again, so any state that must survive a
        /// rebuild lives in fields (expandedPath, celebrate, resultScroll) rather than in the
        /// controls.
        /// </summary>
        internal void Render()
        {
            if (axg._documentPrompt is null) return;
            // An empty list closes the prompt instead of showing an empty view, so dismissing the
            // last copy ends the prompt.
            if (copies.Count == 0) { axg._documentPrompt.Close(); return; }
            // Reads the offset from the previous scroll viewer before it is replaced, so a rebuild
            // after a dismiss keeps the reader's position. On the first render there is no viewer
            // yet and the offset is 0.
            double offset = resultScroll?.VerticalOffset ?? 0;
            var root = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } } };
            var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 18) };
            // With a single copy, that row's own Dismiss button is enough, so the bulk button
            // appears only for two or more copies.
            if (copies.Count > 1)
            {
                // Closes the prompt window; it does not remove entries from copies.
                var clear = DocumentButton("Dismiss all completed", () => axg._documentPrompt?.Close(), true, false);
                clear.Margin = new Thickness(16, 0, 0, 0);
                clear.VerticalAlignment = VerticalAlignment.Center;
                clear.ToolTip = "Dismiss these results. Your saved copies stay in their folders.";
                DockPanel.SetDock(clear, Dock.Right);
                header.Children.Add(clear);
            }
            axg._documentPrompt.Background = Theme.Canvas;
            var summary = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
            var heroCheck = HeroCheck(60, celebrate, true, null);
            heroCheck.Margin = new Thickness(-12, -12, 6, -12);
            summary.Children.Add(heroCheck);
            // celebrate is used once. It is reset after the first render, so later rebuilds pass
            // false to HeroCheck.
            celebrate = false;
            var resultType = Stack(3, HorizontalAlignment.Stretch);
            resultType.VerticalAlignment = VerticalAlignment.Center;
            // For example, one copy gives "All clean here!" and three copies give "3 documents
            // saved".
            resultType.Children.Add(GradientHeadline(copies.Count == 1 ? "All clean here!" : $"{copies.Count} documents saved", 26, Theme.SuccessGradient));
            resultType.Children.Add(Text("Copies saved and verified; originals unchanged. Expand a file for details.", 13, null, Theme.InkSecondary, true));
            Grid.SetColumn(resultType, 1);
            summary.Children.Add(resultType);
            header.Children.Add(summary);
            root.Children.Add(header);
            var body = Stack(10, HorizontalAlignment.Stretch);
            // Collects every row's details panel, chevron and toggle so that a toggle click can
            // update all rows in place without a full Render.
            var disclosures = new List<(string Path, FrameworkElement Details, TextBlock Chevron, Button Button)>();
            foreach (var copy in copies)
            {
                var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } }, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } } };
                var toggleContent = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(24) }, new ColumnDefinition { Width = new GridLength(32) }, new ColumnDefinition() } };
                // expandedPath holds one value compared against SourcePath, so at most one row is
                // expanded at a time.
                var chevron = Text(expandedPath == copy.SourcePath ? "⌄" : "›", 19, color: Muted);
                chevron.VerticalAlignment = VerticalAlignment.Center;
                toggleContent.Children.Add(chevron);
                var status = StatusMark(true, 22); status.VerticalAlignment = VerticalAlignment.Center; status.HorizontalAlignment = HorizontalAlignment.Left; Grid.SetColumn(status, 1); toggleContent.Children.Add(status);
                var copyText = Stack(4, HorizontalAlignment.Stretch);
                var copyName = Text(Path.GetFileName(copy.SourcePath), 14, FontWeights.SemiBold);
                copyName.TextTrimming = TextTrimming.CharacterEllipsis;
                copyName.ToolTip = copy.SourcePath;
                copyText.Children.Add(copyName);
                // Edits count the entries in ModifiedValues, or 0 when it is null; removals count
                // RemovedIds. For example, a removal with 3 ids shows DocumentCount(3, "detail",
                // "details") followed by "removed".
                copyText.Children.Add(Text($"{DocumentCount(copy.Result.IsEdit ? copy.Result.ModifiedValues?.Count ?? 0 : copy.Result.RemovedIds.Length, "detail", "details")} {(copy.Result.IsEdit ? "updated" : "removed")}", 12, color: Muted));
                Grid.SetColumn(copyText, 2); toggleContent.Children.Add(copyText);
                var toggle = new Button { Content = toggleContent, Template = CompletedDocumentToggleTemplate, Background = System.Windows.Media.Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0), Margin = new Thickness(0, 0, 14, 0) };
                toggle.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "NavigationKeyboardFocusVisualStyle");
                AutomationProperties.SetName(toggle, $"{Path.GetFileName(copy.SourcePath)}{(expandedPath == copy.SourcePath ? ", collapse saved details" : ", expand saved details")}");
                grid.Children.Add(toggle);
                // Removes the row's copy and then rebuilds the whole view; removing the last copy
                // closes the prompt through the empty-list check above.
                var dismiss = DocumentButton("Dismiss", () => { copies.Remove(copy); Render(); }, true, false);
                dismiss.Margin = new Thickness(0); Grid.SetColumn(dismiss, 1); grid.Children.Add(dismiss);
                AutomationProperties.SetName(dismiss, $"Dismiss {Path.GetFileName(copy.SourcePath)}");
                var detailsWithButton = Stack(16, HorizontalAlignment.Stretch);
                detailsWithButton.Margin = new Thickness(0, 16, 0, 0);
                detailsWithButton.Visibility = expandedPath == copy.SourcePath ? Visibility.Visible : Visibility.Collapsed;
                detailsWithButton.Children.Add(new Border { Height = 1, Background = Theme.Border });
                var location = new DockPanel { LastChildFill = true };
                // The third argument is File.Exists on the saved path, checked once when the view
                // is built, so the button's state does not follow later file changes.
                var show = DocumentButton("Show in Explorer", () => axg.Reveal(copy.SavedPath), File.Exists(copy.SavedPath), false);
                show.Margin = new Thickness(14, 0, 0, 0);
                DockPanel.SetDock(show, Dock.Right);
                location.Children.Add(show);
                var locationText = Stack(4, HorizontalAlignment.Stretch);
                var fileName = Text($"Saved as {Path.GetFileName(copy.SavedPath)}", 13, FontWeights.Medium);
                fileName.TextTrimming = TextTrimming.CharacterEllipsis;
                fileName.ToolTip = copy.SavedPath;
                locationText.Children.Add(fileName);
                // GetDirectoryName returns null for a root path; an empty string is shown in that
                // case.
                var folder = Text(Path.GetDirectoryName(copy.SavedPath) ?? "", 12, color: Muted);
                folder.TextTrimming = TextTrimming.CharacterEllipsis;
                folder.ToolTip = copy.SavedPath;
                locationText.Children.Add(folder);
                location.Children.Add(locationText);
                detailsWithButton.Children.Add(location);
                detailsWithButton.Children.Add(copy.Result.IsEdit ? axg.DocumentEditedDetails(copy.Result) : axg.DocumentRemovedDetails(copy.Result));
                Grid.SetRow(detailsWithButton, 1);
                Grid.SetColumnSpan(detailsWithButton, 2);
                grid.Children.Add(detailsWithButton);
                disclosures.Add((copy.SourcePath, detailsWithButton, chevron, toggle));
                // Toggling does not call Render. Clicking the expanded row sets expandedPath to
                // null, which collapses every row; clicking another row moves the expansion there.
                // The loop then syncs visibility, chevron glyph and accessible name for all rows.
                toggle.Click += (_, _) =>
                {
                    expandedPath = expandedPath == copy.SourcePath ? null : copy.SourcePath;
                    foreach (var item in disclosures)
                    {
                        bool selected = item.Path == expandedPath;
                        item.Details.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                        item.Chevron.Text = selected ? "⌄" : "›";
                        AutomationProperties.SetName(item.Button, $"{Path.GetFileName(item.Path)}{(selected ? ", collapse saved details" : ", expand saved details")}");
                    }
                };
                // The background is chosen from expandedPath at build time only; the toggle
                // handler does not change it.
                body.Children.Add(new Border { Child = grid, Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(14), Background = expandedPath == copy.SourcePath ? Theme.Surface : Theme.SurfaceAlt, BorderBrush = Theme.Border, BorderThickness = new Thickness(1) });
            }
            // Stored in a field so the next Render can read its offset before this viewer is
            // replaced.
            resultScroll = Scroller(body, new Thickness(2));
            Grid.SetRow(resultScroll, 1);
            root.Children.Add(resultScroll);
            var frame = DocumentPromptSurface(root, false);
            axg._documentPrompt.Content = frame;
            var scroll = resultScroll;
            // Restoring runs at Loaded priority because the new viewer has no layout yet; an
            // offset set now would be clamped to 0. The local scroll variable pins this viewer
            // even if resultScroll is reassigned first.
            axg.Dispatcher.BeginInvoke(() => scroll.ScrollToVerticalOffset(offset), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Holds the controls and session behind the preset section. All four fields must be assigned
    /// before any handler runs.
    /// </summary>
    private sealed class PresetCleanState
    {
        public ComboBox Combo = null!;
        public FileSession Session = null!;
        public StackPanel Body = null!;
        public MainWindow Host = null!;

        internal void OnPresetChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and that case is ignored. The index is
            // cast directly to CleaningPreset, so the combo items must follow the enum's order.
            if (Combo.SelectedIndex >= 0) Session.SelectPreset((CleaningPreset)Combo.SelectedIndex);
        }

        /// <summary>
        /// Appends each warning below the existing body content with a 10-pixel top gap.
        /// </summary>
        internal void AddWarning(string text) { var warning = Callout(Tone.Warning, text); warning.Margin = new Thickness(0, 10, 0, 0); Body.Children.Add(warning); }

        internal void Cancel() => Session.Cancel();

        /// <summary>
        /// Runs the session's clean through Host.Safe rather than awaiting it directly.
        /// </summary>
        internal async Task CleanAsync() => await Host.Safe(Session.CleanAsync);
    }

    private sealed class SaveLocationPage
    {
        public MainWindow Host = null!;
        public Window Dialog = null!;

        /// <summary>
        /// Passes itself into SaveLocationOptions, which lets the options rebuild this page after a
        /// change. Each call replaces the dialog's content entirely.
        /// </summary>
        internal void Render()
        {
            var body = Stack(0, HorizontalAlignment.Stretch);
            body.Children.Add(Host.SaveLocationOptions(Render));
            var done = Button("Done", () => Dialog.Close(), true, true);
            done.MinHeight = 42; done.Padding = new Thickness(26, 8, 26, 8); done.HorizontalAlignment = HorizontalAlignment.Right; done.Margin = new Thickness(0, 22, 0, 0); body.Children.Add(done);
            Dialog.Content = PageScroller(WorkspaceSurface(body, 560), new Thickness(24));
        }

        internal void Close() => Dialog.Close();
    }

    private sealed class SaveLocationChoice
    {
        public SaveLocationPreferences Preferences = null!;
        public Action Refresh = null!;
        public MainWindow Host = null!;

        /// <summary>
        /// If Set throws, Refresh is skipped and a warning is shown, so the view keeps showing the
        /// previous choice.
        /// </summary>
        internal void Apply(CopyDestination destination)
        {
            try { Preferences.Set(destination); Refresh(); }
            catch (Exception error) { MessageBox.Show(Host._saveLocationDialog ?? Host._settingsDialog ?? Host, "Could not save this location: " + error.Message, "MetaShredder", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        internal void ChooseFolder()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog();
            dialog.Title = "Choose where to save copies";
            dialog.Multiselect = false;
            // Starts the picker in the stored folder when one is set.
            if (Preferences.Destination.Folder is {} folder) dialog.InitialDirectory = folder;
            // ShowDialog returns a nullable bool; only true applies the choice, so cancelling
            // leaves preferences unchanged.
            if (dialog.ShowDialog(Host._saveLocationDialog ?? Host._settingsDialog ?? Host) == true) Apply(new CopyDestination(dialog.FolderName, false));
        }

        /// <summary>
        /// Stores no folder and false for the second flag.
        /// </summary>
        internal void BesideOriginal_Click(object sender, RoutedEventArgs e) => Apply(new CopyDestination(null, false));

        /// <summary>
        /// Keeps the stored folder but sets the second flag to true, unlike the other two choices.
        /// </summary>
        internal void SourceFolder_Click(object sender, RoutedEventArgs e) => Apply(new CopyDestination(Preferences.Destination.Folder, true));
    }

    private sealed partial class fm
    {
        public MainWindow Host = null!;
        public WatchFinding Finding = null!;

        /// <summary>
        /// Flips this finding's expansion by path, then redraws the whole watch prompt to reflect
        /// it.
        /// </summary>
        internal void Toggle_Click(object sender, RoutedEventArgs e) { Host._watchExpansion.Toggle(Finding.Path); Host.RenderWatchPrompt(); }

        /// <summary>
        /// Applies the decision to this single finding; the second argument true marks it as clean,
        /// where KeepAsync passes false.
        /// </summary>
        internal async Task CleanAsync() => await Host.ApplyWatchDecisionAsync(new[] { Finding }, true, true);

        internal async Task KeepAsync() => await Host.ApplyWatchDecisionAsync(new[] { Finding }, false, true);

        internal async Task OpenAsync()
        {
            // Does nothing unless a session exists, the host is active, a watch exists, and the
            // finding is still pending according to WatchPromptSelection.Current. A finding
            // handled elsewhere therefore cannot be opened.
            if (Host._session is null || !Host.Active || Host._watch is null || WatchPromptSelection.Current([Finding], Host._watch.Pending).Length == 0) return;
            // Hides all four panels and renders before the main window is shown.
            Host._textVisible = false; Host._documentsVisible = false; Host._watchVisible = false; Host._batchVisible = false; Host.Render();
            // The flag is true only while Close runs, so the prompt's closing logic can tell this
            // close came from an action; it is reset right after.
            Host.ShowMainWindow(); Host._watchPromptClosingForAction = true; Host._watchPrompt?.Close(); Host._watchPromptClosingForAction = false;
            await Host.Safe(OpenFinding);
        }

        /// <summary>
        /// Dereferences _session without a check and relies on OpenAsync having confirmed it is not
        /// null.
        /// </summary>
        internal Task OpenFinding() => Host._session.OpenAsync(Finding.Path);
    }
}
