/*
 * Builds the documents page of the main window and keeps it in step with a background folder
 * watch. Per-tab state such as items, selection, error and scroll offset lives in a workspace
 * looked up from the current tab name, so the forwarding properties always read and write the
 * active tab's copy. DocumentsView rebuilds the whole element tree on each Render, choosing an
 * empty state, a single card, a file browser or a scroll list by tab and item count. It also
 * registers footer refresh callbacks so save and skip state can be updated without a rebuild. The
 * watch's events marshal back to the dispatcher and either re-render or refresh the open prompt;
 * capability loading starts lazily from the first view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MetaClean.Core;
using MetaClean.Licensing;

namespace MetaClean.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a before/after card only for edit fields whose Id is a key in ModifiedValues. When
    /// ModifiedValues is null the null-conditional yields false, so no cards are built and the
    /// heading reads "0 details updated".
    /// </summary>
    private FrameworkElement DocumentEditedDetails(DocumentCleanResult result)
    {
        var stack = Stack(16);
        var fields = (result.Before.EditFields ?? []).Where(f => result.ModifiedValues?.ContainsKey(f.Id) ?? false).ToArray();
        stack.Children.Add(Text($"{fields.Length} {(fields.Length == 1 ? "detail updated" : "details updated")}", 18, FontWeights.SemiBold));
        foreach (var field in fields)
        {
            var card = Stack(10);
            var heading = new DockPanel();
            var source = Text(field.Source, 12, null, Muted);
            source.Margin = new(16, 0, 0, 0);
            source.VerticalAlignment = VerticalAlignment.Center;
            // The source is docked right and added before the label, so the label, as the last
            // child, fills the remaining width under DockPanel's default last-child fill.
            DockPanel.SetDock(source, Dock.Right);
            heading.Children.Add(source);
            var label = Text(field.Label, 16, FontWeights.SemiBold);
            label.Margin = new(0);
            heading.Children.Add(label);
            card.Children.Add(heading);
            var grid = new Grid();
            // Places a titled value in the given grid column. A null or empty value is shown as
            // "Not set" rather than a blank line.
            void Value(int column, string title, string value)
            {
                var item = Stack(5);
                item.Children.Add(Text(title, 12, null, Muted));
                item.Children.Add(Text(string.IsNullOrEmpty(value) ? "Not set" : value, 15, null, null, true));
                Grid.SetColumn(item, column);
                grid.Children.Add(item);
            }
            // Two equal star columns flank an auto-width arrow column, so the before and saved
            // values get the same width whatever their length.
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var arrow = Text("→", 20, null, Muted);
            arrow.Margin = new(16, 22, 16, 0);
            Grid.SetColumn(arrow, 1);
            grid.Children.Add(arrow);
            Value(0, "Before", field.Value);
            // The filter above kept only fields whose Id is a key in ModifiedValues, so this
            // lookup finds a key for every field rendered here.
            Value(2, "Saved value", result.ModifiedValues![field.Id]);
            card.Children.Add(grid);
            stack.Children.Add(new Border { Child = card, Background = Theme.SurfaceAlt, CornerRadius = new(12), Padding = new(16) });
        }
        return stack;
    }

    /// <summary>
    /// Evaluated on every access, so changing _documentTab immediately redirects all the properties
    /// below to that tab's workspace.
    /// </summary>
    private DocumentWorkspace CurrentDocumentWorkspace => _documentWorkspaces.For(_documentTab);
    private string? _documentSelectedPath
    {
        get => CurrentDocumentWorkspace.SelectedPath;
        set => CurrentDocumentWorkspace.SelectedPath = value;
    }
    private List<DocumentItem> _documentItems => CurrentDocumentWorkspace.Items;
    private string? _documentError
    {
        get => CurrentDocumentWorkspace.Error;
        set => CurrentDocumentWorkspace.Error = value;
    }
    private double _documentScrollOffset
    {
        get => CurrentDocumentWorkspace.ScrollOffset;
        set => CurrentDocumentWorkspace.ScrollOffset = value;
    }

    private void InitializeDocuments()
    {
        // The destination is passed as a callback rather than a value, so a later change to the
        // save location preference is seen by the watch.
        _documentWatch = new(_documentService, ct => _license.RequireActiveAsync(ct), null, null, null, () => SaveLocationPreferences.Current.Destination);
        // Handlers post to the dispatcher with BeginInvoke, so they touch UI state on the UI
        // thread and bail out once the window is closing.
        _documentWatch.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            if (_closing)
            {
                return;
            }
            var pending = _documentWatch.Pending.Length;
            // A full Render happens only when the documents page is visible or the sidebar's
            // pending count changed; other events leave the tree alone.
            var sidebarChanged = pending != _documentSidebarPendingCount;
            _documentSidebarPendingCount = pending;
            if (_documentsVisible || sidebarChanged)
            {
                Render();
            }
            // An open prompt is refreshed only while it is idle, not while it is saving or after
            // it has completed.
            if (_documentPrompt is not null && !_documentPromptWorking && !_documentPromptCompleted)
            {
                RenderDocumentPrompt();
            }
        });
        _documentWatch.FindingAdded += item => Dispatcher.BeginInvoke(() =>
        {
            if (_closing || !Active)
            {
                return;
            }
            // Seeds the choice for this path with the watch's current defaults, replacing any
            // earlier choice stored under the same path.
            _documentPromptChoices[item.Path] = _documentWatch.Defaults;
            // Never replace a focused prompt. New findings normally coalesce into
            // one batch; an already visible prompt is updated in place.
            if (_documentPrompt is null)
            {
                ShowDocumentPrompt();
            }
            else if (!_documentPromptWorking && !_documentPromptCompleted)
            {
                RenderDocumentPrompt();
            }
        });
        // Started after both handlers are attached, so events raised from the start are not
        // missed.
        _documentWatch.Start();
    }

    private async Task LoadDocumentCapabilitiesAsync()
    {
        // The loading flag blocks overlapping calls. Attempted stays true after a failure, so
        // DocumentsView does not retry on its own; only the Retry button calls this again.
        if (_documentCapabilitiesLoading)
        {
            return;
        }
        _documentCapabilitiesLoading = true;
        _documentCapabilitiesAttempted = true;
        _documentCapabilitiesError = null;
        try
        {
            _documentCapabilities = await _documentService.CapabilitiesAsync(_documentLifetime.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _documentCapabilitiesError = ex.Message;
        }
        finally
        {
            _documentCapabilitiesLoading = false;
        }
        // Renders after both success and failure, so either the capabilities or the warning
        // callout appear.
        if (!_closing && _documentsVisible) Render();
    }

    private FrameworkElement DocumentsView()
    {
        // Both lists refer to elements of the previous tree and are refilled during this build.
        _documentSaveUpdates.Clear();
        _documentGroupExpanders.Clear();
        // Copies the old scroller's offset before the tree is replaced; with no scroller the
        // stored offset is kept.
        _documentScrollOffset = _documentScroll?.VerticalOffset ?? _documentScrollOffset;
        // Fire-and-forget first load; the method renders again itself when it finishes.
        if (_documentCapabilities is null && !_documentCapabilitiesLoading && !_documentCapabilitiesAttempted)
            _ = LoadDocumentCapabilitiesAsync();
        if (_documentTab == "Batch folder" && _documentItems.Count > 0)
        {
            return DocumentBatchWorkspace();
        }
        var outer = new Grid { Margin = new(28), MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Stretch };
        if (_documentTab is "Single document" or "Batch folder" && _documentItems.Count > 0)
        {
            outer.VerticalAlignment = VerticalAlignment.Center;
        }
        if (_documentTab == "Watch folders")
        {
            outer.MaxWidth = 920;
            outer.VerticalAlignment = VerticalAlignment.Center;
        }
        outer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        outer.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var header = Stack(0);
        // && binds tighter than ||: the header shows on the batch tab with items or while busy, or
        // on any tab while busy with no items yet.
        if (_documentTab == "Batch folder" && (_documentItems.Count > 0 || _documentBusy) || _documentBusy && _documentItems.Count == 0)
        {
            var choose = Button(_documentTab == "Batch folder" ? "Choose Folder…" : "Choose Document…", async () => await ChooseDocumentAsync(_documentTab == "Batch folder"), Active && !_documentBusy && !_documentPromptWorking);
            Button? stop = _documentBusy ? Button("Cancel", () => _documentCancellation?.Cancel(), true) : null;
            header.Children.Add(PageHeader(_documentItems.Count > 0 ? DocumentCount(_documentItems.Count, "document", "documents") : "Checking documents…", "Choose the details to remove. Originals stay unchanged.", stop, choose));
        }
        if (_documentCapabilitiesError is not null)
        {
            var retry = Button("Retry", async () => await LoadDocumentCapabilitiesAsync(), !_documentCapabilitiesLoading);
            var notice = Callout(Tone.Warning, "Document tools didn’t start", _documentCapabilitiesError, retry);
            notice.Margin = new(0, header.Children.Count > 0 ? 14 : 0, 0, 0);
            header.Children.Add(notice);
        }
        header.Margin = new(0, 0, 0, 18);
        if (header.Children.Count > 0) outer.Children.Add(header);

        var body = Stack(14);
        if (_documentTab == "Watch folders")
        {
            body.Children.Add(DocumentWatchView());
        }
        else
        {
            if (_documentItems.Count > 0)
            {
                var label = Text("Processing documents…", 13, null, Muted);
                label.Height = 20;
                label.Visibility = _documentBusy ? Visibility.Visible : Visibility.Collapsed;
                body.Children.Add(label);
            }
            // With two or more items the cards are not put in the body; the file browser below
            // shows the selected one instead.
            if (_documentItems.Count <= 1)
            {
                foreach (var item in _documentItems)
                {
                    body.Children.Add(DocumentItemCard(item));
                }
            }
        }
        if (_documentError is not null)
        {
            body.Children.Insert(0, Text(_documentError, 13, null, Orange, true));
        }
        // Empty state: the header is moved into the welcome card and the method returns early,
        // with no footer and no workspace surface wrapper.
        if (_documentTab != "Watch folders" && _documentItems.Count == 0 && !_documentBusy)
        {
            var start = Button(_documentTab == "Batch folder" ? "Choose Folder…" : "Choose Document…", async () => await ChooseDocumentAsync(_documentTab == "Batch folder"), Active && !_documentPromptWorking, true);
            start.MinHeight = 44;
            start.FontSize = 14;
            start.Padding = new(22, 10, 22, 10);
            var content = (StackPanel)EmptyState(_documentTab == "Batch folder" ? "Documents · Batch folder" : "Documents", Tone.Accent, _documentTab == "Batch folder" ? "Clean a folder of documents" : "See what your document carries",
                _documentTab == "Batch folder" ? "MetaShredder checks every subfolder for supported documents. Pick what to remove, then save verified copies." : "Inspect hidden author, company, software and AI details — then remove them, or edit the text properties, in a new copy.",
                "PDF  ·  Word  ·  Excel  ·  PowerPoint  ·  OpenDocument", start);
            if (_documentError is not null)
            {
                var warn = Callout(Tone.Warning, "Something went wrong", _documentError);
                warn.Margin = new(0, 18, 0, 0);
                content.Children.Add(warn);
            }
            if (header.Children.Count > 0)
            {
                outer.Children.Remove(header);
                header.Margin = new(0, 0, 0, 18);
                content.Children.Insert(0, header);
            }
            else outer.Children.Remove(header);
            // The welcome card spans all three rows so it sits in the middle of the grid.
            var welcome = WelcomeCard(content); Grid.SetRowSpan(welcome, 3); outer.Children.Add(welcome);
            return outer;
        }
        if (_documentTab != "Watch folders" && _documentItems.Count > 1)
        {
            // Falls back to the first item when the stored path no longer matches, and stores that
            // path so later renders keep the same selection.
            var selectedItem = _documentItems.FirstOrDefault(i => i.Path == _documentSelectedPath) ?? _documentItems[0];
            _documentSelectedPath = selectedItem.Path;
            // Status per item is checked in order: verified result (modified vs clean copy),
            // skipped, error, otherwise the count of selected details.
            var browser = DocumentFileBrowser(_documentItems.Select(i => (i.Path, i.Result?.Passed == true ? i.Result.IsEdit ? "Modified copy verified" : "Clean copy verified" : i.Skipped ? "Skipped" : i.Error is not null ? "Needs attention" : DocumentCount(i.Selection.For(i.Report).Length, "detail selected", "details selected"))), selectedItem.Path, path =>
            {
                // Clearing _documentScroll stops the next DocumentsView from copying the previous
                // file's offset into the newly selected one.
                _documentSelectedPath = path;
                _documentScrollOffset = 0;
                _documentScroll = null;
                Render();
            }, DocumentItemCard(selectedItem, true), 620);
            Grid.SetRow(browser, 1); outer.Children.Add(browser);
        }
        else if (_documentTab == "Single document" && _documentItems.Count == 1)
        {
            // OfType<Border> skips the error text inserted at index 0 and takes the item card,
            // which is moved out of the body into row 1.
            var documentCard = body.Children.OfType<Border>().First();
            body.Children.Remove(documentCard);
            Grid.SetRow(documentCard, 1); outer.Children.Add(documentCard);
        }
        else
        {
            _documentScroll = Scroller(body, Pad(0));
            var scroll = _documentScroll;
            Grid.SetRow(scroll, 1); outer.Children.Add(scroll);
            // Restored at Loaded priority so the offset is applied after layout has given the
            // scroller its extent.
            Dispatcher.BeginInvoke(() => scroll.ScrollToVerticalOffset(_documentScrollOffset), DispatcherPriority.Loaded);
        }
        // The footer appears only while at least one item is still pending.
        if (_documentTab != "Watch folders" && _documentItems.Any(i => i.Pending))
        {
            var footer = Stack(0);
            footer.Margin = new(0, 18, 0, 0);
            footer.Children.Add(new Border { Height = 1, Background = Theme.Divider, Margin = new(-32, 0, -32, 16) });
            // Created disabled; the refresh callback below enables it once a savable item exists.
            var save = Button("Save clean copy", async () => await CleanDocumentItemsAsync(_documentItems.Where(i => i.CanSave).ToArray()), false, true);
            save.MinHeight = 44; save.FontSize = 14; save.Padding = new(22, 10, 22, 10);
            var skip = Button(_documentItems.Count == 1 ? "Skip" : "Skip remaining", () => SkipDocumentItems(_documentItems.Where(i => i.Pending).Select(i => i.Path).ToArray()), !_documentBusy && !_documentPromptWorking);
            skip.MinHeight = 44;
            var count = Text("", 13, FontWeights.Medium, Theme.InkSecondary);
            count.VerticalAlignment = VerticalAlignment.Center;
            var actions = new Grid();
            actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            actions.Children.Add(ActionRow(save, skip, ActivityInline(_documentBusy, "Working…")));
            count.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(count, 1);
            actions.Children.Add(count);
            footer.Children.Add(actions);
            var hint = SaveLocationHint();
            hint.Margin = new(0, 12, 0, 0);
            footer.Children.Add(hint);
            // Registered so save, skip and the count can be refreshed without a full Render; it is
            // run once right away to set the initial state.
            _documentSaveUpdates.Add(() =>
            {
                var pending = _documentItems.Where(i => i.Pending).ToArray();
                var clean = pending.Where(i => i.CanSave).ToArray();
                var problems = pending.Count(i => i.Error is not null);
                skip.IsEnabled = !_documentBusy && !_documentPromptWorking;
                save.IsEnabled = clean.Length > 0;
                // For example, three savable pending items and one with an error give
                // DocumentCount(3) followed by " ready · " and the singular "needs attention"
                // wording for 1.
                count.Text = problems == 0 ? DocumentCount(clean.Length) : DocumentCount(clean.Length) + " ready · " + DocumentCount(problems, "needs attention", "need attention");
            });
            _documentSaveUpdates.Last()();
            Grid.SetRow(footer, 2); outer.Children.Add(footer);
        }
        // The margin is zeroed here because the surface wrapper below carries the 28-unit margin
        // instead.
        outer.Margin = new(0);
        var surface = (FrameworkElement)WorkspaceSurface(outer, 968);
        surface.Margin = new(28);
        return surface;
    }
}
