/*
 * Holds the main window's state, starts its services and rebuilds the window on each change,
 * drawing the photo and video, hidden-text and batch pages. The constructor builds one media
 * engine, wraps it in SerializedMediaService and gives that same object to the single-file
 * session, the batch and the watch service, together with a licence check and a lazily read save
 * location. Their Changed events arrive on worker threads and are posted to the dispatcher, which
 * calls Render only when the matching page is showing. Render throws away the window's Content and
 * builds it again from the page flags: the licence gate while no licence is active, otherwise the
 * sidebar and one page. Licence requests all go through LicenseCallAsync, and an explicit quit
 * waits for CloseServicesAsync to stop every timer and service.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MetaClean.Core;
using MetaClean.Licensing;

namespace MetaClean.Windows;

/// <summary>The hub: the window's state, the services it starts, the page switch and the licence.</summary>
public partial class MainWindow : Window
{
    // MARK: State

    /// <summary>Where the purchase button sends the browser.</summary>
    private const string PurchaseUrl = "https://shop.example/buy";

    /// <summary>
    /// Win32 call that lets the process with the given id bring its own window to the foreground.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Every licence request goes through this service; LicenseCallAsync keeps its answer in
    /// _licenseState.
    /// </summary>
    private readonly LicenseService _license;
    /// <summary>
    /// Stays null until the first licence answer or stored-state read. Render treats null with no
    /// error as "still checking" and shows the loading screen.
    /// </summary>
    private LicenseState? _licenseState;
    /// <summary>
    /// Set for the length of one licence request. RefreshLicenseAsync and ActivateAsync return at
    /// once while it is set, so two requests never overlap.
    /// </summary>
    private bool _licenseWorking;
    /// <summary>
    /// Cleared when a request starts and filled from the exception message when it fails; the
    /// licence gate shows it.
    /// </summary>
    private string? _licenseError;
    /// <summary>
    /// Fires every 30 minutes and asks for a refresh without forcing it.
    /// </summary>
    private readonly DispatcherTimer _licenseTimer;

    /// <summary>
    /// Assigned in the constructor; MediaPage and BatchPage rely on that when they use the
    /// null-forgiving operator.
    /// </summary>
    private readonly FileSession? _session;
    private readonly BatchSession? _batch;
    private readonly WatchFolderService? _watch;
    private readonly TextCleanerState _text = new();
    /// <summary>
    /// Set once StartWatchAsync has finished, whether or not starting threw.
    /// </summary>
    private bool _watchReady;
    /// <summary>
    /// Saved path of the last clean copy that got the check animation and chime; MediaPage compares
    /// against it so the celebration plays once per copy.
    /// </summary>
    private string? _mediaCelebrated;

    /// <summary>
    /// Render still runs while only _closing is set; it stops drawing only once _explicitQuit is
    /// set as well.
    /// </summary>
    private bool _closing;
    private bool _explicitQuit;
    private bool _sessionEnding;
    private readonly WindowCloseCoordinator _closeCoordinator;

    private readonly List<string> _incomingFiles = [];
    private DateTimeOffset _incomingSince;
    private DispatcherTimer? _incomingTimer;
    /// <summary>
    /// Updated by the StateChanged handler whenever the window is not minimized, so a restore
    /// returns to normal or maximized as the user last saw it.
    /// </summary>
    private WindowState _lastVisibleState = WindowState.Normal;

    private Window? _activationDialog;
    private Window? _settingsDialog;
    private Window? _saveLocationDialog;
    /// <summary>
    /// The password box on the licence gate. Gate redraws read its Password so a partly typed key
    /// survives, and Render clears it once the licence is active.
    /// </summary>
    private PasswordBox? _activationKey;
    private WrapPanel? _updateActions;
    private TextBlock? _updateLastChecked;

    /// <summary>
    /// At most one of these four flags is set at a time (Sidebar's Go sets all four together); when
    /// all are false the photos and videos page shows.
    /// </summary>
    private bool _textVisible;
    private bool _documentsVisible;
    private bool _watchVisible;
    private bool _batchVisible;
    /// <summary>
    /// How many dropped documents went to the Documents page; a non-zero count adds a callout with
    /// a link there on the batch page.
    /// </summary>
    private int _documentsAlongside;
    /// <summary>
    /// Raised by the batch's Changed handler when a run ends with no failed file. BatchPage clears
    /// it after the first draw, so the banner animation and chime play only once.
    /// </summary>
    private bool _batchSuccessAnimate;
    /// <summary>
    /// Zero-based index of the batch list page; BatchPage clamps it to the pages that exist.
    /// </summary>
    private int _batchPage;
    /// <summary>
    /// Vertical scroll position of the batch page, kept across redraws and reset to 0 when the list
    /// page changes.
    /// </summary>
    private double _batchOffset;
    /// <summary>
    /// Batch phase seen at the previous Changed event, so the handler can spot the step from
    /// Cleaning to Complete.
    /// </summary>
    private BatchPhase _batchLastPhase;
    /// <summary>
    /// Set when a file was opened from the batch. The photos page then carries a way back, and
    /// moving to any other page clears it.
    /// </summary>
    private bool _openedFromBatch;
    private readonly Dictionary<string, bool> _expanded = [];

    private bool _documentBusy;
    private bool _documentPromptWorking;
    private bool _documentPromptCompleted;
    private bool _documentPromptClosingForAction;
    private string _documentTab = "Single document";
    private ScrollViewer? _documentScroll;
    private readonly List<Action> _documentSaveUpdates = [];
    private readonly Dictionary<string, Expander> _documentGroupExpanders = [];
    private readonly Dictionary<string, bool> _documentGroupExpansion = [];
    private readonly Dictionary<string, Expander> _documentExpanders = [];
    private readonly Dictionary<string, FrameworkElement> _documentFieldAnchors = [];
    private DocumentCapabilities? _documentCapabilities;
    private string? _documentCapabilitiesError;
    private bool _documentCapabilitiesLoading;
    private bool _documentCapabilitiesAttempted;
    /// <summary>The exposure chip whose group is revealed: the document and the chip's label.</summary>
    private (string Path, string Label)? _documentOpenedExposure;
    /// <summary>A one-exposure copy that could not be saved: the document and where it was meant to go.</summary>
    private (string Path, string FailedCopy)? _documentFailedClone;
    private string? _documentBrowserFocusPath;
    private Window? _documentPrompt;
    private ScrollViewer? _documentPromptFindingsScroll;
    private double _documentPromptScrollOffset;
    private readonly CancellationTokenSource _documentLifetime = new();
    private readonly DocumentService _documentService = new();
    private DocumentWatchService _documentWatch = null!;
    private readonly DocumentWorkspaces _documentWorkspaces = new();
    private readonly HashSet<string> _documentBatchCelebrated = [];
    private CancellationTokenSource? _documentCancellation;
    private int _documentSidebarPendingCount;
    /// <summary>
    /// Case-insensitive keys, so two spellings of the same Windows path share one choice.
    /// </summary>
    private readonly Dictionary<string, DocumentSelection> _documentPromptChoices = new(StringComparer.OrdinalIgnoreCase);

    private System.Windows.Forms.ToolStripMenuItem? _pauseItem;
    private System.Windows.Forms.NotifyIcon? _watchTray;
    private string? _watchActionError;
    private readonly WatchReviewExpansion _watchExpansion = new();
    private bool _watchPageAnimate;
    private bool _watchPromptAnimate;
    private bool _watchPromptClosingForAction;
    private bool _watchPromptWorking;
    private CleanCompletion? _watchPageCompletion;
    private CleanCompletion? _watchPromptCompletion;
    private WatchFinding[]? _watchProcessingSnapshot;
    private Window? _watchPrompt;
    private string? _watchPromptProgressMessage;
    private readonly List<WatchFinding> _watchPromptQueued = [];
    /// <summary>
    /// Holds findings for two seconds so that findings close together appear in one prompt.
    /// </summary>
    private readonly DispatcherTimer _watchPromptTimer;
    private WatchFinding[] _watchPromptVisible = [];

    // MARK: Start

    public MainWindow()
    {
        // Fixed start size and a smaller minimum below which the layout is not allowed to shrink.
        Title = "MetaShredder";
        Width = 1180;
        Height = 820;
        MinWidth = 860;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Canvas;
        FontFamily = Theme.TextFont;
        // Files and folders dropped anywhere on the window reach OnDragOver and OnDrop.
        AllowDrop = true;
        DragOver += OnDragOver;
        Drop += OnDrop;
        Closing += OnClosing;
        // The state to restore from the tray or a hand-off is the last one the user could see.
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) _lastVisibleState = WindowState; };
        // Lets the window react when Windows logs off or shuts down, apart from an ordinary close.
        Application.Current.SessionEnding += OnSessionEnding;

        // Log file under the user's local application data folder, in MetaClean\Logs.
        ToolLog.Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MetaClean", "Logs", "metaclean.log");
        // Reading the preferences puts the saved HDR choice into Core's policy before any clean.
        _ = HdrPreferences.Current;

        // Created before the sessions, because their licence-check delegates capture it.
        _license = LicenseService.CreateDefault();
        var engine = new MediaService();
        // Workspaces left behind by a copy that did not exit cleanly are removed in the background.
        _ = Task.Run(() =>
        {
            // Runs on a thread-pool task whose result is discarded, so start-up does not wait. A
            // failure is only traced and never reaches the window.
            try { engine.CleanupStaleWorkspaces(); }
            catch (Exception error) { Trace.TraceError($"MetaClean workspace cleanup: {error}"); }
        });
        // One engine, one file at a time, whichever page asks.
        var media = new SerializedMediaService(engine);
        // Save location and licence check are delegates, called again for each clean, so a
        // location changed in Settings applies to the next clean without rebuilding the session.
        _session = new FileSession(media, () => _license.RequireActiveAsync(CancellationToken.None),
            () => SaveLocationPreferences.Current.Destination);
        // The batch gets the same serialized service as the single-file session, so batch files
        // and single cleans go through the engine one at a time.
        _batch = new BatchSession(media, () => _license.RequireActiveAsync(CancellationToken.None),
            () => SaveLocationPreferences.Current.Destination);
        // Unlike the sessions, the watch service passes its own cancellation token into the
        // licence check.
        _watch = new WatchFolderService(media, ct => _license.RequireActiveAsync(ct),
            destination: () => SaveLocationPreferences.Current.Destination);
        // The services raise their events on worker threads; the window redraws on its own.
        _session.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // The single-file session drives only the photos page, which shows when none of the
            // four other page flags is set.
            if (!_closing && !_textVisible && !_documentsVisible && !_watchVisible && !_batchVisible) Render();
        });
        _batch.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            if (_closing) return;
            // A run that ends with every file verified earns the success banner once.
            var phase = _batch.Phase;
            // For example, a batch that goes from Cleaning to Complete with 12 files, none Failed,
            // earns the banner. Complete reached from any other phase, or with one failed file,
            // does not.
            if (_batchLastPhase == BatchPhase.Cleaning && phase == BatchPhase.Complete
                && _batch.Files.All(f => f.State != BatchFileState.Failed)) _batchSuccessAnimate = true;
            // Kept on every event, so the next event compares against the newest phase.
            _batchLastPhase = phase;
            if (_batchVisible) Render();
        });
        // Watch events are posted too, because WatchChanged and the prompt touch window elements.
        _watch.Changed += () => Dispatcher.BeginInvoke(WatchChanged);
        _watch.FindingAdded += finding => Dispatcher.BeginInvoke(() => QueueWatchPrompt(finding));
        // The task is discarded; StartWatchAsync catches start-up failures itself and turns them
        // into a page message.
        _ = StartWatchAsync();
        InitializeDocuments();

        // The coordinator receives a way to run work on the dispatcher, the service shutdown to
        // await, the window's Close, and a logger for shutdown errors.
        _closeCoordinator = new WindowCloseCoordinator(
            work => Dispatcher.BeginInvoke(work),
            CloseServicesAsync,
            Close,
            error => Trace.TraceError($"MetaClean close cleanup: {error}"));

        // The lease is renewed a day before it ends; checking twice an hour keeps an ended lease
        // from going unnoticed for long.
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // An async tick handler; a refresh that comes while another licence request is running
        // returns at once.
        _licenseTimer.Tick += async (_, _) => await RefreshLicenseAsync(false);
        _licenseTimer.Start();
        // Findings that arrive close together are gathered into one prompt.
        _watchPromptTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // On each tick, whatever findings have gathered are shown in one prompt.
        _watchPromptTimer.Tick += (_, _) => ShowQueuedWatchPrompt();

        // No licence answer exists yet, so this first draw is the "Checking your license…" screen.
        Render();
        // The licence is refreshed before the automatic update check starts, each awaited in turn.
        Loaded += async (_, _) =>
        {
            await RefreshLicenseAsync(false);
            await CheckForUpdatesAutomaticallyAsync();
        };
    }

    /// <summary>
    /// Errors are turned into _watchActionError rather than thrown, because the caller discards the
    /// task.
    /// </summary>
    private async Task StartWatchAsync()
    {
        if (_watch is null) return;
        try { await _watch.StartAsync(); }
        catch (Exception error) { _watchActionError = "Watching could not start: " + error.Message; }
        // Marked ready even after a failure, so the watch page can show the error in place of a
        // waiting state.
        _watchReady = true;
        WatchChanged();
    }

    // MARK: Licence

    /// <summary>Whether a valid licence or trial is held. Every page opens only while it is.</summary>
    private bool Active => _licenseState?.IsActive == true;

    /// <summary>
    /// Passing force asks for a refresh even when the service considers one unneeded; Verify in
    /// Settings uses that.
    /// </summary>
    private async Task RefreshLicenseAsync(bool force)
    {
        if (_licenseWorking || _closing) return;
        await LicenseCallAsync(ct => _license.RefreshIfNeededAsync(force, ct));
    }

    /// <summary>
    /// The key goes to the service unchanged; a failure ends up in _licenseError through
    /// LicenseCallAsync.
    /// </summary>
    private async Task ActivateAsync(string key)
    {
        if (_licenseWorking || _closing) return;
        await LicenseCallAsync(ct => _license.ActivateAsync(key, ct));
        // The dialog has done its job once the licence is active.
        if (Active) _activationDialog?.Close();
    }

    /// <summary>
    /// Settings also shows the licence, so its content is rebuilt after the forced check.
    /// </summary>
    private async Task VerifyLicenseAsync()
    {
        await RefreshLicenseAsync(true);
        if (_settingsDialog is not null) _settingsDialog.Content = SettingsContent();
    }

    /// <summary>
    /// Runs one licence request with the busy flag shown, keeps the state it returns and, when it
    /// fails, the reason together with the stored state, which the service reads without the network.
    /// </summary>
    private async Task LicenseCallAsync(Func<CancellationToken, Task<LicenseState>> call)
    {
        // Kept so the two redraw decisions below can tell whether the gate opened, closed or
        // stayed as it was.
        var wasActive = Active;
        _licenseWorking = true;
        _licenseError = null;
        // A redraw happens here only when no licence is active, so the gate can show its busy
        // state; an active licence leaves the open page in place.
        LicenseChanged(!wasActive);
        try
        {
            // Not cancellable; a request runs to its end even when the window is closing.
            _licenseState = await call(CancellationToken.None);
        }
        catch (Exception error)
        {
            _licenseError = error.Message;
            // On failure the stored state is read again. If that read also fails, the previous
            // _licenseState stays as it was.
            try { _licenseState = await _license.StatusAsync(CancellationToken.None); }
            catch (Exception) { }
        }
        finally
        {
            // Cleared before the final redraw so the gate drawn there no longer looks busy.
            _licenseWorking = false;
        }
        // An open page is rebuilt only when the gate opens or closes, so a routine renewal leaves it alone.
        LicenseChanged(!Active || !wasActive);
    }

    /// <summary>Redraws whatever shows the licence: the window, the licence dialog and Settings.</summary>
    private void LicenseChanged(bool redraw)
    {
        // Nothing is redrawn while the window is closing.
        if (_closing) return;
        if (redraw) Render();
        // Rebuilt with the key typed so far, so an open licence dialog keeps the user's input
        // across updates.
        if (_activationDialog is not null) _activationDialog.Content = Activation(true, _activationKey?.Password ?? "");
        // An open prompt cannot be acted on without a licence.
        if (!Active && _licenseState is not null)
        {
            _watchPrompt?.Close();
            _documentPrompt?.Close();
        }
    }

    // MARK: Page switch

    /// <summary>Rebuilds the window: the licence gate until a licence is active, else the sidebar and the chosen page.</summary>
    private void Render()
    {
        // Only an explicit quit stops drawing; a close that only hides the window keeps redrawing.
        if (_closing && _explicitQuit) return;
        if (!Active)
        {
            // Until the first answer the stored state is being read; nothing is offered yet.
            Content = _licenseState is null && _licenseError is null
                ? LoadingScreen("Checking your license…")
                : Activation(false, _activationKey?.Password ?? "");
            return;
        }
        // The gate's password box is gone once the full layout replaces it, so the reference is
        // dropped.
        _activationKey = null;

        FrameworkElement page;
        // Checked in this order, so if more than one flag were ever set, the text page would win
        // over the others.
        if (_textVisible) page = TextPage();
        else if (_documentsVisible) page = DocumentsPage();
        else if (_watchVisible) page = PageScroller(WorkspaceSurface(WatchPage(WatchModel()), 860), new Thickness(28));
        else if (_batchVisible) page = BatchPage();
        else page = _openedFromBatch ? WithBackToBatch(MediaPage()) : MediaPage();

        // Column 0 is a fixed 236-pixel sidebar; column 1 takes the rest of the width for the
        // page.
        var layout = new Grid { Background = Theme.Canvas };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(Sidebar());
        Grid.SetColumn(page, 1);
        layout.Children.Add(page);
        Content = layout;
    }

    private static FrameworkElement LoadingScreen(string message)
    {
        var stack = Stack(14, HorizontalAlignment.Center);
        stack.VerticalAlignment = VerticalAlignment.Center;
        var ring = ProgressRing(28, 3);
        ring.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(ring);
        stack.Children.Add(Text(message, 14, FontWeights.Medium, Theme.InkSecondary));
        return new Border { Child = stack, Background = Theme.Canvas };
    }

    /// <summary>
    /// Items docked to the top form the page list, and items docked to the bottom hold the licence,
    /// Settings and quit links.
    /// </summary>
    private FrameworkElement Sidebar()
    {
        var bar = new DockPanel { LastChildFill = false };
        var brand = Row(10);
        brand.Margin = new Thickness(20, 22, 20, 26);
        brand.Children.Add(Brand(30));
        var name = Text("MetaShredder", 17, FontWeights.Bold);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);
        DockPanel.SetDock(brand, Dock.Top);
        bar.Children.Add(brand);

        // The photos item counts as selected when none of the other page flags is set.
        var media = !_textVisible && !_documentsVisible && !_watchVisible && !_batchVisible;
        // Going to any other page clears _openedFromBatch; choosing Photos & videos keeps it, so
        // the way back to the batch stays.
        void Go(bool text, bool documents, bool watch, bool batch)
        {
            _textVisible = text; _documentsVisible = documents; _watchVisible = watch; _batchVisible = batch;
            if (batch || text || documents || watch) _openedFromBatch = false;
            Render();
        }
        // The Batch item is null until the batch has a source; its badge is "…" while the batch is
        // busy, and Documents and Watch folders show their pending counts.
        foreach (var item in new[]
        {
            NavItem("Photos & videos", "photo", media, () => Go(false, false, false, false)),
            _batch?.HasSource == true ? NavItem("Batch", "stack", _batchVisible, () => Go(false, false, false, true), _batch.Busy ? "…" : null) : null,
            NavItem("Documents", "document", _documentsVisible, () => Go(false, true, false, false),
                _documentSidebarPendingCount > 0 ? _documentSidebarPendingCount.ToString() : null),
            NavItem("Hidden characters", "text", _textVisible, () => Go(true, false, false, false)),
            NavItem("Watch folders", "eye", _watchVisible, () => Go(false, false, true, false),
                _watch?.Pending.Count > 0 ? _watch.Pending.Count.ToString() : null)
        })
        {
            // Skips the missing Batch item, leaving no gap in the list.
            if (item is null) continue;
            DockPanel.SetDock(item, Dock.Top);
            bar.Children.Add(item);
        }

        // Shows "New" when an update offer exists and its version differs from the one the user
        // chose to skip.
        var settings = NavItem("Settings", "gear", false, ShowSettings,
            _updateOffer is { } offer && offer.Version != UpdatePreferences.Current.Settings.SkippedVersion ? "New" : null);
        // Closing the window only minimizes it, so quitting has its own place.
        var quit = Link("Quit MetaShredder", QuitApplication);
        quit.HorizontalAlignment = HorizontalAlignment.Left;
        quit.Margin = new Thickness(22, 4, 10, 16);
        quit.Foreground = Theme.InkTertiary;
        DockPanel.SetDock(quit, Dock.Bottom);
        // A DockPanel stacks bottom-docked children upward in the order they are added, so quit
        // sits lowest, then Settings, then the licence item.
        bar.Children.Add(quit);
        DockPanel.SetDock(settings, Dock.Bottom);
        bar.Children.Add(settings);
        var license = NavItem(_licenseState?.IsTrial == true ? "Trial · Buy license" : "License", "key", false, ShowActivationDialog);
        DockPanel.SetDock(license, Dock.Bottom);
        bar.Children.Add(license);
        return new Border
        {
            Child = bar,
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(0, 0, 1, 0)
        };
    }

    /// <summary>
    /// The badge is added first and docked right, so the last child, the title, fills the space
    /// between the icon and the badge.
    /// </summary>
    private static Button NavItem(string title, string icon, bool selected, Action go, string? badge = null)
    {
        var content = new DockPanel { LastChildFill = true };
        if (badge is not null)
        {
            var count = Pill(badge, Tone.Danger);
            DockPanel.SetDock(count, Dock.Right);
            content.Children.Add(count);
        }
        var glyph = SidebarIcon(icon, 16, selected ? Theme.AccentText : Theme.InkSecondary);
        glyph.Margin = new Thickness(0, 0, 12, 0);
        content.Children.Add(glyph);
        content.Children.Add(Text(title, 14, selected ? FontWeights.SemiBold : FontWeights.Medium, selected ? Theme.AccentText : Theme.Ink));
        var item = new Button
        {
            Content = content,
            Template = CompletedDocumentToggleTemplate,
            Background = selected ? Theme.AccentSoft : Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(10, 2, 10, 2),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The keyboard focus outline comes from the resource NavigationKeyboardFocusVisualStyle,
        // looked up when the item is drawn.
        item.SetResourceReference(FocusVisualStyleProperty, "NavigationKeyboardFocusVisualStyle");
        // Screen readers announce the title rather than the icon and text inside.
        System.Windows.Automation.AutomationProperties.SetName(item, title);
        item.Click += (_, _) => go();
        return item;
    }

    /// <summary>
    /// Runs a user action: a refusal of the licence brings the gate back with its reason, any other
    /// failure is shown, and the window is redrawn either way.
    /// </summary>
    private async Task Safe(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (LicenseException error)
        {
            // The reason is kept and the stored state read again, so the Render at the end can
            // show the gate if the licence is no longer active.
            _licenseError = error.Message;
            try { _licenseState = await _license.StatusAsync(CancellationToken.None); }
            catch (Exception) { }
        }
        catch (Exception error)
        {
            // No message box once closing has begun, when the window may be going away.
            if (!_closing)
                MessageBox.Show(this, error.Message, "MetaShredder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Redraws after success and after every caught failure, except while closing.
        if (!_closing) Render();
    }

    // MARK: Close

    /// <summary>What an explicit quit waits for: every service stops and the tray icon goes.</summary>
    private async Task CloseServicesAsync()
    {
        // Timers stop first, so no licence check, prompt or incoming-file tick starts new work
        // during shutdown.
        _licenseTimer.Stop();
        _watchPromptTimer.Stop();
        _incomingTimer?.Stop();
        DisposeWatchTray();
        // The service stops run together; WhenAll waits for all of them and, if one fails,
        // rethrows after every one has finished.
        var closings = new List<Task> { StopDocumentsAsync() };
        if (_watch is not null) closings.Add(_watch.StopAsync());
        if (_batch is not null) closings.Add(_batch.CloseAsync());
        if (_session is not null) closings.Add(_session.CloseAsync());
        await Task.WhenAll(closings);
    }

    // MARK: Photos and videos (the single-file session)

    private static readonly string[] MediaPresets = ["Content Credentials only", "Privacy clean", "All removable metadata", "Custom"];
    /// <summary>
    /// MediaPage maps Inspecting to index 0, Cleaning to 2 and Saving to 3.
    /// </summary>
    private static readonly string[] MediaStages = ["Inspecting", "Preparing the copy", "Cleaning", "Verifying and saving"];

    private FrameworkElement MediaPage()
    {
        var session = _session!;
        var body = Stack(0);
        // No file, or a session that went back to Empty (for example a cancelled inspection),
        // gives the welcome card.
        if (session.SourcePath is null || session.Phase == SessionPhase.Empty)
        {
            var choose = Button("Choose Photos or Videos…", ChooseFileAsync, CanChooseMedia, true);
            choose.MinHeight = 44; choose.FontSize = 14; choose.Padding = new Thickness(22, 10, 22, 10);
            var welcome = WelcomeCard(EmptyState("Photos & videos", Tone.Accent, "See what your photos carry",
                "Location, camera serial numbers, names, editing history and AI labels travel inside your files. Inspect one, then save a verified clean copy.",
                "Drop files or a folder anywhere on this window. Several files or a folder open as a batch.", choose));
            return new Border { Child = welcome, Padding = new Thickness(28) };
        }

        // The identity of the open file, with a way to choose another.
        var identity = new DockPanel { LastChildFill = true };
        var another = Button("Choose Another…", ChooseFileAsync, CanChooseMedia);
        DockPanel.SetDock(another, Dock.Right);
        identity.Children.Add(another);
        var glyph = FileGlyph(session.SourcePath, 44);
        glyph.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(glyph, Dock.Left);
        identity.Children.Add(glyph);
        var names = Stack(2);
        names.VerticalAlignment = VerticalAlignment.Center;
        var fileName = Text(Path.GetFileName(session.SourcePath), 20, FontWeights.Bold);
        fileName.TextTrimming = TextTrimming.CharacterEllipsis;
        fileName.ToolTip = session.SourcePath;
        names.Children.Add(fileName);
        names.Children.Add(Text(Path.GetDirectoryName(session.SourcePath) ?? "", 12, null, Theme.InkTertiary));
        identity.Children.Add(names);
        body.Children.Add(identity);

        // Only busy phases show the stage tracker; Cancel appears during cleaning and saving but
        // not during inspection.
        if (session.Phase is SessionPhase.Inspecting or SessionPhase.Cleaning or SessionPhase.Saving)
        {
            var current = session.Phase switch { SessionPhase.Inspecting => 0, SessionPhase.Cleaning => 2, _ => 3 };
            var progress = Stack(16);
            progress.Children.Add(StageTracker(MediaStages, current));
            if (session.Phase != SessionPhase.Inspecting)
            {
                var cancel = Button("Cancel", session.Cancel);
                cancel.HorizontalAlignment = HorizontalAlignment.Left;
                progress.Children.Add(cancel);
            }
            var card = SectionCard(progress, 22);
            card.Margin = new Thickness(0, 22, 0, 0);
            body.Children.Add(card);
        }
        else if (session.Phase == SessionPhase.Result && session.Verification is { } verification)
        {
            var result = Stack(14);
            var hero = new Grid();
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The check animates, and the chime plays, once per saved copy rather than on every redraw.
            var celebrate = session.SavedPath != _mediaCelebrated;
            _mediaCelebrated = session.SavedPath;
            hero.Children.Add(HeroCheck(64, celebrate, true, PlayCleanChime));
            var summary = Stack(4);
            summary.VerticalAlignment = VerticalAlignment.Center;
            summary.Children.Add(GradientHeadline("All clean here!", 26, Theme.SuccessGradient));
            summary.Children.Add(Text($"Saved as {Path.GetFileName(session.SavedPath)}. The original is unchanged.", 13, null, Theme.InkSecondary, true));
            Grid.SetColumn(summary, 1);
            hero.Children.Add(summary);
            result.Children.Add(hero);
            // Captured in a local so the button opens the path that was shown when the page was
            // built.
            var saved = session.SavedPath;
            result.Children.Add(ActionRow(
                Button("Show in Explorer", () => { if (saved is not null) Reveal(saved); }, saved is not null && File.Exists(saved), true),
                Button("Export Technical Report…", ExportReportAsync, session.Result is not null)));
            result.Children.Add(Disclosure("What was checked", ChecksList(verification.Checks, true)));
            var card = SectionCard(result, 22);
            card.Margin = new Thickness(0, 22, 0, 0);
            body.Children.Add(card);
        }
        else
        {
            if (session.Error is not null)
            {
                // The heading depends on how far the session got. A failure with no inspection
                // means the file was never read; any other error means inspection worked but no
                // copy was saved.
                var failed = Callout(Tone.Warning, session.Phase == SessionPhase.Failed && session.Inspection is null ? "This file could not be inspected" : "No copy was saved", session.Error);
                failed.Margin = new Thickness(0, 18, 0, 0);
                body.Children.Add(failed);
            }
            if (session.Inspection is { } report)
            {
                // Exposures are merged and the highest risk picks the notice: Low gives a neutral
                // callout, anything lower a no-risk notice, and Medium or higher a warning listing
                // the exposures.
                var exposures = Merge(MediaExposures(report));
                var risk = Highest(exposures);
                var warning = risk < RiskLevel.Medium
                    ? risk == RiskLevel.Low
                        ? Callout(Tone.Neutral, "Only minor metadata found", "Dates are present, but nothing that names you or your place.")
                        : SafeNotice("No privacy risks found", "No location, names, device details or Content Credentials were detected.")
                    : PrivacyWarning(risk,
                        exposures.Any(e => e.Level == RiskLevel.High) ? "This file reveals sensitive details" : "This file carries identifying metadata",
                        "Anyone you send it to can read these details. Remove them in a clean copy; the original stays unchanged.",
                        exposures);
                warning.Margin = new Thickness(0, 18, 0, 0);
                body.Children.Add(warning);
                // Each warning from the inspection report gets its own info callout.
                foreach (var note in report.Warnings)
                {
                    var callout = Callout(Tone.Info, note);
                    callout.Margin = new Thickness(0, 10, 0, 0);
                    body.Children.Add(callout);
                }

                var clean = Stack(12);
                // Gathers the session, the window and the card body, so the preset handler and the
                // clean action can update this card.
                var state = new PresetCleanState { Session = session, Host = this, Body = clean };
                var row = new WrapPanel();
                var label = Text("Remove", 14, FontWeights.Medium);
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Margin = new Thickness(0, 0, 12, 0);
                row.Children.Add(label);
                // The items follow CleaningPreset's order, since the index is the preset.
                state.Combo = new ComboBox
                {
                    ItemsSource = MediaPresets,
                    SelectedIndex = (int)session.Preset,
                    MinWidth = 220,
                    MinHeight = 40,
                    IsEnabled = !session.Busy,
                    Style = (Style)Application.Current.FindResource("PresetComboBoxStyle")
                };
                state.Combo.SelectionChanged += state.OnPresetChanged;
                row.Children.Add(state.Combo);
                clean.Children.Add(row);
                // A plan that cannot be built is shown as the reason, as the batch does for its files.
                int plan;
                string planText;
                try
                {
                    plan = session.Options.HasSelections
                        ? CleaningPlanner.Plan(session.SourcePath!, session.Options, report.Metadata).Targets.Count
                        : 0;
                    // With zero targets the text still reads as a removal when Content Credentials
                    // are to be removed, because that clean still does something.
                    planText = plan == 0 && !session.Options.RemoveCredentials
                        ? "Nothing at this level to remove. Choose a stronger level to clean more."
                        : $"{DocumentCount(plan, "detail", "details")} will be removed in a new copy; the picture itself is never changed.";
                }
                catch (Exception error)
                {
                    plan = -1;
                    planText = "This file can’t be cleaned: " + error.Message;
                }
                clean.Children.Add(Text(planText, 13, null, plan < 0 ? Theme.Warning : Theme.InkSecondary, true));
                // An Unknown or InspectionFailed credential status means the credentials cannot be
                // removed, and the card says so.
                if (report.Credentials.Status is CredentialStatus.Unknown or CredentialStatus.InspectionFailed)
                    state.AddWarning("Content Credentials could not be checked, so they can’t be removed from this file.");
                // Enabled only with an active licence, an idle session and a plan that removes
                // something: targets above zero, or zero targets with credentials removal on.
                var go = Button("Save Clean Copy", state.CleanAsync, Active && !session.Busy && (plan > 0 || plan == 0 && session.Options.RemoveCredentials), true);
                go.MinHeight = 44; go.Padding = new Thickness(22, 10, 22, 10);
                var actions = ActionRow(go);
                actions.Margin = new Thickness(0, 6, 0, 0);
                clean.Children.Add(actions);
                var hint = SaveLocationHint();
                clean.Children.Add(hint);
                var card = SectionCard(clean, 22);
                card.Margin = new Thickness(0, 18, 0, 0);
                body.Children.Add(card);

                // Everything found, grouped by category, for the curious.
                var tree = Stack(4);
                tree.Tag = "findings-tree";
                // Groups are sorted by category. Each shows at most 200 entries, but its heading
                // gives the full count.
                foreach (var group in report.Metadata.GroupBy(entry => entry.Category).OrderBy(g => g.Key))
                {
                    var rows = Stack(2);
                    foreach (var entry in group.Take(200))
                    {
                        var line = Text($"{entry.Group}:{entry.Tag}  ·  {entry.DisplayValue}", 12, null, Theme.InkSecondary);
                        line.TextTrimming = TextTrimming.CharacterEllipsis;
                        line.ToolTip = entry.DisplayValue;
                        rows.Children.Add(line);
                    }
                    var found = Disclosure($"{group.Key} · {group.Count()}", rows);
                    tree.Children.Add(found);
                }
                var everything = Disclosure($"Everything found ({report.Metadata.Count})", tree);
                everything.Margin = new Thickness(0, 14, 0, 0);
                body.Children.Add(everything);
            }
        }
        return PageScroller(WorkspaceSurface(body, 860), new Thickness(28));
    }

    // MARK: Hidden characters in text

    private static readonly string[] TextExtensions = [".txt", ".md", ".csv", ".json", ".xml", ".html", ".htm", ".log"];

    /// <summary>
    /// Only the listed extensions, compared without regard to case; a path with no extension never
    /// matches.
    /// </summary>
    private static bool IsTextFile(string path) =>
        TextExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// On a read or permission error the box keeps its previous text and the message says why;
    /// other exceptions propagate to the caller.
    /// </summary>
    private void LoadTextFile(string path)
    {
        try
        {
            _text.Text = File.ReadAllText(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _text.Message = "Couldn’t read that file: " + error.Message;
        }
        Render();
    }

    /// <summary>
    /// Only the findings panel is rebuilt as the user types; the text box stays, so the caret and
    /// focus are kept while typing.
    /// </summary>
    private FrameworkElement TextPage()
    {
        var stack = Stack(0);
        stack.Children.Add(PageHeader("Hidden characters",
            "Paste text to find invisible characters: zero-width marks, tags, direction overrides and look-alike spaces that can carry a hidden message or a watermark."));
        var box = new TextBox
        {
            Text = _text.Text,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 220,
            MaxHeight = 420,
            FontSize = 14,
            Padding = new Thickness(10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 20, 0, 0)
        };
        System.Windows.Automation.AutomationProperties.SetName(box, "Text to check");
        stack.Children.Add(box);

        var findings = Stack(10);
        findings.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(findings);
        // Empties and refills the findings panel from _text; it is called after each edit, toggle,
        // clean or copy.
        void Fill()
        {
            findings.Children.Clear();
            if (_text.Message is not null) findings.Children.Add(Callout(Tone.Info, _text.Message));
            if (_text.JustCleaned > 0)
                findings.Children.Add(SafeNotice("Text cleaned", $"{DocumentCount(_text.JustCleaned, "hidden character", "hidden characters")} removed. Copy the text to use it."));
            if (_text.Scan.IsClean)
            {
                // "No hidden characters" appears only for non-empty text and not straight after a
                // clean, which has its own notice.
                if (_text.Text.Length > 0 && _text.JustCleaned == 0)
                    findings.Children.Add(SafeNotice("No hidden characters", "This text carries nothing invisible."));
            }
            else
            {
                findings.Children.Add(Callout(Tone.Warning, $"{DocumentCount(_text.HiddenTotal, "hidden character", "hidden characters")} found", _text.HiddenTagText));
                var kinds = new WrapPanel();
                // One checkbox per kind of hidden character found, with its count; ticking one
                // changes which kinds are counted in Removing.
                foreach (var (kind, count) in _text.Scan.Counts)
                {
                    var choice = new CheckBox
                    {
                        Content = $"{HiddenCharacterKinds.Title(kind)} ({count})",
                        IsChecked = _text.Chosen.Contains(kind),
                        ToolTip = HiddenCharacterKinds.Explanation(kind),
                        FontSize = 13,
                        Margin = new Thickness(0, 0, 18, 8)
                    };
                    // Toggling refreshes only the findings, so the remove button's count changes
                    // at once.
                    choice.Click += (_, _) => { _text.Toggle(kind); Fill(); };
                    kinds.Children.Add(choice);
                }
                findings.Children.Add(kinds);
            }
            var clean = Button($"Remove {DocumentCount(_text.Removing, "character", "characters")}", () =>
            {
                // The cleaned text is written back into the box, which raises TextChanged and
                // stores the same text into _text again.
                _text.CleanTheBox();
                box.Text = _text.Text;
                Fill();
            }, _text.Removing > 0, true);
            var copy = Button("Copy Text", () =>
            {
                // Clipboard.SetText can throw an ExternalException when the clipboard is held by
                // another process; the message reports it instead.
                try { Clipboard.SetText(_text.Text); _text.Message = "Copied."; }
                catch (System.Runtime.InteropServices.ExternalException error) { _text.Message = "Couldn’t copy: " + error.Message; }
                Fill();
            }, _text.Text.Length > 0);
            findings.Children.Add(ActionRow(clean, copy));
        }
        // Each keystroke copies the box into the state and redraws the findings.
        box.TextChanged += (_, _) => { _text.Text = box.Text; Fill(); };
        Fill();
        return PageScroller(WorkspaceSurface(stack, 860), new Thickness(28));
    }

    // MARK: Batch (several files or a folder)

    private const int BatchPageSize = 200;

    private FrameworkElement BatchPage()
    {
        var batch = _batch!;
        var stack = Stack(0);
        // Names either the count of files chosen one by one, or the root folder scanned, or
        // nothing.
        var source = batch.SelectedFiles is { } picked ? DocumentCount(picked.Count, "selected file", "selected files") : batch.InputRoot ?? "";
        // While scanning the subtitle counts inspected files, while cleaning it counts processed
        // against selected, and otherwise it names the source.
        var subtitle = batch.Phase switch
        {
            BatchPhase.Scanning => $"Inspecting {source}… {DocumentCount(batch.Files.Count, "file", "files")} so far.",
            BatchPhase.Cleaning => $"Saving clean copies… {batch.ProcessedCount} of {batch.SelectedCandidateCount} done.",
            _ => source
        };
        var choose = Button("Choose Files…", ChooseFileAsync, CanChooseMedia);
        var cancel = batch.Busy ? Button("Cancel", batch.Cancel) : null;
        stack.Children.Add(PageHeader("Batch", subtitle, cancel, choose));
        if (_documentsAlongside > 0)
        {
            var alongside = Callout(Tone.Info, $"{DocumentCount(_documentsAlongside)} opened in Documents",
                "Documents are cleaned on the Documents page.", Link("Show", () =>
                {
                    _batchVisible = false; _documentsVisible = true; Render();
                }));
            alongside.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(alongside);
        }
        if (batch.Error is not null)
        {
            var error = Callout(Tone.Warning, "The batch stopped", batch.Error);
            error.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(error);
        }

        var files = batch.VisibleReviewFiles;
        var cleaned = files.Count(f => f.State == BatchFileState.Cleaned);
        // The banner needs results on show and at least one saved copy. The animation and chime
        // come only from the flag set when the run completed, and the flag is cleared here.
        if (batch.ShowingResults && cleaned > 0)
        {
            var banner = CleanSuccessBanner(cleaned, _batchSuccessAnimate && Theme.Animate, null,
                $"{cleaned} clean {(cleaned == 1 ? "copy" : "copies")} saved");
            if (_batchSuccessAnimate) PlayCleanChime();
            _batchSuccessAnimate = false;
            banner.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(banner);
        }
        var stats = StatTiles(
            ("Files", files.Count.ToString(), Tone.Neutral),
            ("To clean", batch.CandidateCount.ToString(), Tone.Accent),
            ("Saved", cleaned.ToString(), Tone.Success),
            ("Problems", files.Count(f => f.State is BatchFileState.Failed or BatchFileState.InspectionFailed).ToString(), Tone.Warning));
        stats.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(stats);

        // The level, the selection and the run.
        var controls = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        var presets = new ComboBox
        {
            ItemsSource = MediaPresets,
            SelectedIndex = (int)batch.Preset,
            MinWidth = 220,
            MinHeight = 40,
            IsEnabled = !batch.Busy,
            Margin = new Thickness(0, 0, 12, 8),
            Style = (Style)Application.Current.FindResource("PresetComboBoxStyle")
        };
        // SelectedIndex is -1 when the selection is cleared, which must not be cast to a preset.
        presets.SelectionChanged += (_, _) => { if (presets.SelectedIndex >= 0) batch.SelectPreset((CleaningPreset)presets.SelectedIndex); };
        controls.Children.Add(presets);
        // The banner flag is cleared before the run; Safe shows any failure and redraws when it
        // ends.
        var run = Button($"Clean {DocumentCount(batch.SelectedCandidateCount, "File", "Files")}",
            async () => { _batchSuccessAnimate = false; await Safe(batch.CleanAsync); },
            Active && !batch.Busy && batch.SelectedCandidateCount > 0, true);
        run.Margin = new Thickness(0, 0, 12, 8);
        controls.Children.Add(run);
        var all = Link("Select all", () => batch.SelectCandidates(true), batch.CanSelectCandidates);
        all.Margin = new Thickness(0, 0, 12, 8);
        controls.Children.Add(all);
        var none = Link("Select none", () => batch.SelectCandidates(false), batch.CanClearSelection);
        none.Margin = new Thickness(0, 0, 12, 8);
        controls.Children.Add(none);
        var report = Link("Export report…", async () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export batch report",
                FileName = "metaclean-batch-report.json",
                Filter = "JSON report|*.json",
                AddExtension = true,
                OverwritePrompt = false
            };
            // The report is written only if a name was chosen; Safe shows any failure.
            if (dialog.ShowDialog(this) == true) await Safe(() => batch.ExportReportAsync(dialog.FileName));
        }, !batch.Busy && files.Count > 0);
        report.Margin = new Thickness(0, 0, 12, 8);
        controls.Children.Add(report);
        stack.Children.Add(controls);
        var hint = SaveLocationHint();
        stack.Children.Add(hint);
        if (batch.ExcludedPreviousOutputCount > 0)
            stack.Children.Add(Text($"{DocumentCount(batch.ExcludedPreviousOutputCount, "earlier clean copy", "earlier clean copies")} left out.", 12, null, Theme.InkTertiary));

        // One page of files at a time keeps very large folders responsive.
        var pages = Math.Max(1, (files.Count + BatchPageSize - 1) / BatchPageSize);
        // Keeps the page index valid after the list shrinks, for example when a new folder has
        // fewer files.
        _batchPage = Math.Clamp(_batchPage, 0, pages - 1);
        var rows = new List<UIElement>();
        // For page 2 (index 1), this skips the first 200 files and takes the next 200 at most.
        foreach (var file in files.Skip(_batchPage * BatchPageSize).Take(BatchPageSize))
            rows.Add(BatchRow(file, batch));
        if (rows.Count > 0)
        {
            var list = ListCard(rows, new Thickness(14, 8, 14, 8));
            list.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(list);
        }
        else if (batch.Phase == BatchPhase.Scanning)
        {
            // An empty list during scanning shows an activity line in place of the list.
            stack.Children.Add(ActivityInline(true, "Looking for photos and videos…"));
        }
        if (pages > 1)
        {
            var pager = Row(12);
            pager.Margin = new Thickness(0, 12, 0, 0);
            // Changing page also resets the scroll offset, so the new page opens at its top.
            pager.Children.Add(Link("‹ Previous", () => { _batchPage--; _batchOffset = 0; Render(); }, _batchPage > 0));
            pager.Children.Add(Text($"Page {_batchPage + 1} of {pages}", 13, null, Theme.InkSecondary));
            pager.Children.Add(Link("Next ›", () => { _batchPage++; _batchOffset = 0; Render(); }, _batchPage < pages - 1));
            stack.Children.Add(pager);
        }

        // A redraw while the batch runs keeps the reader's place in the list; a reset offset (a new
        // folder, another page) starts at the top. The offset is followed only once it is restored,
        // so the new scroller's first layout at the top does not overwrite it.
        var offset = _batchOffset;
        var scroll = PageScroller(WorkspaceSurface(stack, 920), new Thickness(28));
        // Runs at Loaded priority, once layout has given the scroller its height, so the offset
        // can be applied; the handler that tracks it is attached only after that.
        Dispatcher.BeginInvoke(() =>
        {
            scroll.ScrollToVerticalOffset(offset);
            scroll.ScrollChanged += (_, e) => _batchOffset = e.VerticalOffset;
        }, DispatcherPriority.Loaded);
        return scroll;
    }

    /// <summary>
    /// Four columns: a 34-pixel checkbox column, the file icon, a name and detail column that takes
    /// the spare width, and the status pill with actions.
    /// </summary>
    private FrameworkElement BatchRow(BatchFile file, BatchSession batch)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Only files still to clean get a checkbox; other rows leave the first column empty so
        // names line up.
        if (file.State == BatchFileState.Candidate)
        {
            var pick = new CheckBox { IsChecked = file.Selected, IsEnabled = !batch.Busy, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetName(pick, "Clean " + file.RelativePath);
            // The whole window is redrawn, so the run button's count and the select links follow
            // the new selection.
            pick.Click += (_, _) => { file.Selected = pick.IsChecked == true; Render(); };
            row.Children.Add(pick);
        }
        var glyph = FileGlyph(file.SourcePath, 30);
        glyph.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(glyph, 1);
        row.Children.Add(glyph);
        var text = Stack(1);
        text.VerticalAlignment = VerticalAlignment.Center;
        var name = Text(file.RelativePath, 13, FontWeights.SemiBold);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.ToolTip = file.SourcePath;
        text.Children.Add(name);
        // Cleaned rows name the saved copy, candidates count what will be removed, and failed or
        // other rows show the file's error, or nothing.
        var detail = file.State switch
        {
            BatchFileState.Cleaned => "Saved as " + Path.GetFileName(file.OutputPath),
            BatchFileState.Candidate => DocumentCount(file.TargetCount, "detail to remove", "details to remove"),
            BatchFileState.NoTargets => "Nothing to remove at this level",
            _ => file.Error ?? ""
        };
        // Failed and unreadable files show their detail in the warning colour.
        var detailText = Text(detail, 12, null, file.State is BatchFileState.Failed or BatchFileState.InspectionFailed ? Theme.Warning : Theme.InkSecondary);
        detailText.TextTrimming = TextTrimming.CharacterEllipsis;
        detailText.ToolTip = detail;
        text.Children.Add(detailText);
        Grid.SetColumn(text, 2);
        row.Children.Add(text);
        var actions = Row(8);
        actions.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(Pill(file.State switch
        {
            BatchFileState.Candidate => "To clean",
            BatchFileState.NoTargets => "Clean",
            BatchFileState.InspectionFailed => "Unreadable",
            BatchFileState.Cleaned => "Saved",
            _ => file.State.ToString()
        }, file.State switch
        {
            BatchFileState.Candidate => Tone.Accent,
            BatchFileState.Cleaned or BatchFileState.NoTargets => Tone.Success,
            BatchFileState.Failed or BatchFileState.InspectionFailed => Tone.Warning,
            _ => Tone.Neutral
        }));
        // Only inspected files can be opened, and not while the batch is busy.
        if (file.Inspection is not null)
            actions.Children.Add(Link("Open", async () => await OpenFromBatchAsync(file), CanChooseMedia && !batch.Busy));
        Grid.SetColumn(actions, 3);
        row.Children.Add(actions);
        return row;
    }
}
