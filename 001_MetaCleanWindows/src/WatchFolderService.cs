/*
 * Watches folder roots for supported media files and turns file-system events into reviewed
 * findings. Watcher events and periodic reconciliation scans feed MarkDirty, which debounces paths
 * into _dirty. LoopAsync drains due entries through ProcessPendingOnceAsync, which inspects a file
 * only after two matching fingerprints and then either records it in processed history or lists it
 * as a pending finding. A pending finding is then skipped or cleaned by CleanAsync, which
 * re-checks the fingerprint before every step. All of _state is read and written under _gate,
 * semaphores serialize media work, scans and saves, and each change is written to JSON by
 * SaveAsync. StartAsync must run first to load state and start the loop; StopAsync cancels the
 * loop, waits for in-flight work and saves.
 */
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using MetaClean.Core;

namespace MetaClean.Windows;

public sealed partial class WatchFolderService : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on Processed entries plus in-flight reservations; reaching it sets
    /// CapacityReached and pauses watching.
    /// </summary>
    private readonly int _maxHistory;
    /// <summary>
    /// Checked at construction to be at least 1.
    /// </summary>
    private readonly int _maxScanEntries;
    /// <summary>
    /// Used both as Status and as IOException text whenever history capacity stops work;
    /// SetPausedAsync refuses to resume while CapacityReached is set.
    /// </summary>
    private const string CapacityMessage = "Watch history reached 50,000 files. Watching is paused; remove a root or choose smaller folders.";
    /// <summary>
    /// Compared by value against root errors: while any root error equals this text, SetPausedAsync
    /// refuses to resume and ReconcileCore stops before scanning further roots.
    /// </summary>
    private const string ScanLimitMessage = "Reconciliation reached 100,000 entries in one folder. Watching is paused because part of this root is untracked; choose smaller folders.";
    /// <summary>
    /// A .metaclean-owned file must have exactly this content and length for IsOwnedWorkspacePath
    /// to treat its folder as owned.
    /// </summary>
    private const string OwnedWorkspaceMarker = "MetaClean workspace v1";
    private readonly IMediaService _media;
    /// <summary>
    /// Awaited before each inspection, clean and export; any exception it throws aborts that step.
    /// </summary>
    private readonly Func<CancellationToken, Task> _requireActive;
    private readonly string _statePath;
    /// <summary>
    /// Optional factory; when it is null, or NextCopy returns null, BatchSession.OutputName names
    /// the clean copy.
    /// </summary>
    private readonly Func<CopyDestination>? _destination;
    /// <summary>
    /// Stored canonical; files inside GUID-named owned folders below it are ignored by events,
    /// processing and cleaning.
    /// </summary>
    private readonly string _managedWorkspaceRoot;
    /// <summary>
    /// Debounce delay: each event pushes a path's due time this far into the future.
    /// </summary>
    private readonly TimeSpan _quiet;
    private readonly TimeSpan _reconcileInterval;
    /// <summary>
    /// Guards _state, the watcher list, reservations and the baseline sets.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Held while one dirty entry is inspected, while a clean runs, and while detection settings
    /// change, so no two of these overlap.
    /// </summary>
    private readonly SemaphoreSlim _mediaGate = new(1, 1);
    /// <summary>
    /// Allows one scan at a time: periodic reconciles, baseline scans in AddRootAsync and scans of
    /// newly created directories.
    /// </summary>
    private readonly SemaphoreSlim _reconcileGate = new(1, 1);
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Paths awaiting inspection, keyed case-insensitively; MarkDirty stops adding new paths once
    /// it holds 10,000.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dirty> _dirty = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Roots whose first scan in AddRootAsync is still running; ProcessPendingOnceAsync leaves
    /// their paths queued until the scan ends.
    /// </summary>
    private readonly HashSet<string> _baselineRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Directories created under a root while that root is in its baseline scan; cleared for the
    /// root when the scan ends.
    /// </summary>
    private readonly HashSet<string> _baselineDirectoryEvents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths CleanAsync has counted toward history capacity before recording them, so other
    /// RecordProcessed calls cannot fill the slot first.
    /// </summary>
    private readonly HashSet<string> _historyReservations = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Replaced whole on load; otherwise read and changed only under _gate.
    /// </summary>
    private SavedState _state = new();
    private Task? _loop;
    /// <summary>
    /// Rising event counter; each raised event gets a new value, which is stored in Dirty and
    /// Stamp, so Same fails for samples taken before a later event.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Bumped by every setting or finding change; ProcessPendingOnceAsync drops its result if this
    /// changed while it was inspecting.
    /// </summary>
    private long _settingsRevision;
    /// <summary>
    /// Bumped each time MarkDirty drops a path because the queue is full; CleanAsync aborts if it
    /// changes, since the dropped event may concern the file being cleaned.
    /// </summary>
    private long _overflowGeneration;
    /// <summary>
    /// Set when events were deferred or dropped; the loop or a resume runs a full reconcile and
    /// clears it.
    /// </summary>
    private volatile bool _needsReconcile;
    private bool _started;
    /// <summary>
    /// Once set, events and MarkDirty are ignored.
    /// </summary>
    private volatile bool _stopping;
    public event Action? Changed;
    public event Action<WatchFinding>? FindingAdded;
    internal Action<string>? BaselineDirectoryVisited { get; set; }
    public bool Enabled { get { lock (_gate) return _state.Enabled; } }
    public bool Paused { get { lock (_gate) return _state.Paused; } }
    public bool UsesCustomDetection { get { lock (_gate) return _state.Preset == WatchPreset.Custom; } }
    public IReadOnlySet<WatchDetectionGroup> CustomDetectionGroups
    {
        // Returns a copy; a null stored set falls back to Privacy only.
        get { lock (_gate) { var groups = _state.CustomDetectionGroups ?? new() { WatchDetectionGroup.Privacy }; return new HashSet<WatchDetectionGroup>(groups); } }
    }
    /// <summary>
    /// Caller must hold _gate. Any preset other than Custom always uses Privacy only; Custom uses
    /// the stored set, or Privacy when none is stored.
    /// </summary>
    private HashSet<WatchDetectionGroup> DetectionGroups()
    {
        if (_state.Preset != WatchPreset.Custom)
        {
            return new() { WatchDetectionGroup.Privacy };
        }
        var groups = _state.CustomDetectionGroups ?? new() { WatchDetectionGroup.Privacy };
        return new(groups);
    }
    public IReadOnlyList<WatchRoot> Roots
    {
        get
        {
            // Snapshot pairing each root with its current error, or null when it has none.
            lock (_gate) return _state.Roots
                .Select(p => new WatchRoot(p, _state.Errors.GetValueOrDefault(p))).ToArray();
        }
    }
    public IReadOnlyList<WatchFinding> Pending
    {
        // Snapshot sorted by path, ignoring case.
        get { lock (_gate) return _state.Pending.Values.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToArray(); }
    }
    /// <summary>
    /// Last user-facing message; written without the lock from several paths.
    /// </summary>
    public string? Status { get; private set; }

    public WatchFolderService(IMediaService media, Func<CancellationToken, Task> requireActive, string? statePath = null, TimeSpan? quiet = null,
        TimeSpan? reconcileInterval = null, int maxHistory = 50_000, int maxScanEntries = 100_000, string? managedWorkspaceRoot = null,
        Func<CopyDestination>? destination = null)
    {
        _media = media;
        _requireActive = requireActive;
        _destination = destination;
        // Limits below 1 are rejected.
        if (maxHistory < 1 || maxScanEntries < 1) throw new ArgumentOutOfRangeException(nameof(maxHistory));
        _maxHistory = maxHistory;
        _maxScanEntries = maxScanEntries;
        // Default state file lives under local application data.
        _statePath = statePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaClean", "watch-folders.json");
        _managedWorkspaceRoot = CanonicalRoot(managedWorkspaceRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaClean", "Workspaces"));
        // Defaults: 3 seconds of quiet before inspection and a full reconcile every 3 minutes.
        _quiet = quiet ?? TimeSpan.FromSeconds(3);
        _reconcileInterval = reconcileInterval ?? TimeSpan.FromMinutes(3);
    }

    private void Signal()
    {
        // Subscriber exceptions are swallowed so a failing handler cannot break the loop or the
        // calling operation.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Only extensions the planner supports count, and files whose names start with clean_ are
    /// never queued.
    /// </summary>
    private static bool Supported(string path) => CleaningPlanner.SupportedExtensions.Contains(Path.GetExtension(path)) &&
        !Path.GetFileName(path).StartsWith("clean_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Full path without a trailing separator, except at a drive root: "C:\Photos\" becomes
    /// "C:\Photos", but "C:\" stays as is, because "C:" alone would mean the current directory on
    /// that drive.
    /// </summary>
    private static string CanonicalRoot(string path)
    {
        string full = Path.GetFullPath(path);
        return string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)
            ? full : full.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Prefix tests use this so "C:\Photos" does not match "C:\Photos2\a.jpg": the prefix is
    /// "C:\Photos\".
    /// </summary>
    private static string ChildPrefix(string root) => root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;

    /// <summary>
    /// True only when the first segment below the workspace root parses as a GUID in "N" form (32
    /// hex digits) and that folder holds a marker file that is not a reparse point and has exactly
    /// the expected text. Any exception yields false.
    /// </summary>
    private bool IsOwnedWorkspacePath(string path)
    {
        try
        {
            string prefix = ChildPrefix(_managedWorkspaceRoot);
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string relative = full[prefix.Length..];
            int separator = relative.IndexOf(Path.DirectorySeparatorChar);
            string name = separator < 0 ? relative : relative[..separator];
            if (!Guid.TryParseExact(name, "N", out _)) return false;
            var marker = new FileInfo(Path.Combine(_managedWorkspaceRoot, name, ".metaclean-owned"));
            // The length check comes first, so a large or wrong marker file is not read.
            return marker.Exists && marker.Length == OwnedWorkspaceMarker.Length && (marker.Attributes & FileAttributes.ReparsePoint) == 0 &&
                File.ReadAllText(marker.FullName) == OwnedWorkspaceMarker;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns null for a missing file, a reparse point or any failure. The given revision is
    /// stored so the stamp is tied to the event that queued it; SeenTicks records when it was
    /// sampled.
    /// </summary>
    private static Stamp? Fingerprint(string path, long revision)
    {
        try
        {
            var info = new FileInfo(path);
            // Refresh makes the attributes reflect the disk at this moment.
            info.Refresh();
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            return new(info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks, revision, DateTimeOffset.UtcNow.Ticks);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Compares content fields and revision; SeenTicks and Sha256 are ignored.
    /// </summary>
    private static bool Same(Stamp a, Stamp b) => SameContent(a, b) && a.Revision == b.Revision;

    /// <summary>
    /// Ignores revision, so a history entry recorded under an older event still matches an
    /// unchanged file.
    /// </summary>
    private static bool SameContent(Stamp a, Stamp b) => a.Length == b.Length && a.ModifiedTicks == b.ModifiedTicks && a.CreatedTicks == b.CreatedTicks;

    private static string? ContentHash(string path)
    {
        try
        {
            // Sharing ReadWrite and Delete lets other programs keep writing or deleting while the
            // hash runs; the fingerprints around the call catch such changes.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
            return Convert.ToHexString(SHA256.HashData(file));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The hash counts only when the fingerprint matches the finding before hashing and is
    /// unchanged after it; otherwise null, and the caller records no hash.
    /// </summary>
    private static string? HashIfUnchanged(WatchFinding finding)
    {
        var before = Fingerprint(finding.Path, finding.Revision);
        if (before is null || !Matches(finding, before)) return null;
        var hash = ContentHash(finding.Path);
        var after = Fingerprint(finding.Path, finding.Revision);
        return after is not null && Same(before, after) ? hash : null;
    }

    /// <summary>
    /// Compares the finding's recorded size, times and revision with a fresh stamp.
    /// </summary>
    private static bool Matches(WatchFinding f, Stamp s) => f.Length == s.Length && f.ModifiedTicks == s.ModifiedTicks && f.CreatedTicks == s.CreatedTicks && f.Revision == s.Revision;

    /// <summary>
    /// True only when the path lies strictly below the root, is not a UNC path on Windows, and no
    /// folder on the root's own chain and no existing segment between root and path is a reparse
    /// point. Segments that do not exist are allowed, and any exception gives false.
    /// </summary>
    private static bool IsSafe(string root, string path)
    {
        try
        {
            string canonicalRoot = CanonicalRoot(root), full = Path.GetFullPath(path), prefix = ChildPrefix(canonicalRoot);
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Do not resolve UNC paths.
            if (OperatingSystem.IsWindows() && (full.StartsWith("\\\\") || full.StartsWith("//"))) return false;
            string current = Path.GetPathRoot(canonicalRoot)!;
            // Walks the root's ancestors: for root C:\A\B it checks C:\A, then C:\A\B.
            foreach (var part in canonicalRoot[current.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                if ((new DirectoryInfo(current).Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            current = canonicalRoot;
            // Then walks below the root: for C:\A\B\x\y.jpg it checks C:\A\B\x, then
            // C:\A\B\x\y.jpg.
            foreach (var part in full[prefix.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                // A segment that is neither a folder nor a file reports Exists false and is
                // skipped.
                FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// First root whose child prefix matches; roots added through AddRootAsync cannot overlap, so
    /// for those the first match is the only one.
    /// </summary>
    private string? OwningRoot(string path)
    {
        lock (_gate) return _state.Roots.FirstOrDefault(root => path.StartsWith(ChildPrefix(root), StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsWithin(string parent, string child) => child.StartsWith(ChildPrefix(parent), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every call pushes the due time to now plus _quiet, resets Attempt and drops any Observed
    /// sample, so the path must be sampled again before inspection. With eventRaised false, a new
    /// entry gets revision 0 and an existing entry keeps its revision.
    /// </summary>
    private void MarkDirty(string path, bool eventRaised = true)
    {
        if (!Supported(path) || IsOwnedWorkspacePath(path) || _stopping) return;
        long revision = eventRaised ? Interlocked.Increment(ref _revision) : 0;
        // Once 10,000 distinct paths are queued, new paths are dropped; the overflow generation is
        // bumped and a reconcile is flagged to find them later. Paths already queued still update.
        if (_dirty.Count >= 10_000 && !_dirty.ContainsKey(path))
        {
            Interlocked.Increment(ref _overflowGeneration);
            _needsReconcile = true;
            return;
        }
        _dirty.AddOrUpdate(path,
            _ => new Dirty(revision, DateTimeOffset.UtcNow + _quiet, 0),
            (_, old) => new Dirty(eventRaised ? revision : old.Revision, DateTimeOffset.UtcNow + _quiet, 0));
    }

    /// <summary>
    /// Caller holds _gate. Updating an existing or reserved path always succeeds; a new path is
    /// refused once Processed plus reservations reach _maxHistory. For example, with a limit of 3,
    /// two entries and one reservation, a new path sets CapacityReached and Paused, sets Status and
    /// returns false without recording.
    /// </summary>
    private bool RecordProcessed(string path, Stamp stamp)
    {
        if (!_state.Processed.ContainsKey(path) && !_historyReservations.Contains(path) && _state.Processed.Count + _historyReservations.Count >= _maxHistory)
        {
            _state.CapacityReached = true;
            _state.Paused = true;
            Status = CapacityMessage;
            return false;
        }
        _state.Processed[path] = stamp;
        return true;
    }

    /// <summary>
    /// Returns false when the root has no baseline; otherwise the cutoff is the root's baseline,
    /// raised to the extension's format baseline when that is later.
    /// </summary>
    private bool TryBaselineCutoff(string root, string path, out long cutoff)
    {
        if (!_state.BaselineAt.TryGetValue(root, out cutoff)) return false;
        if (_state.FormatBaselineAt.TryGetValue(Path.GetExtension(path), out long formatCutoff) && formatCutoff > cutoff)
        {
            cutoff = formatCutoff;
        }
        return true;
    }

    /// <summary>
    /// Gives each extension in MediaFormats.Extensions that is outside OriginalExtensions and has
    /// no entry yet a format baseline of the current time. Returns whether any entry was added, so
    /// the caller saves only then.
    /// </summary>
    private bool StampNewFormats()
    {
        long now = DateTimeOffset.UtcNow.Ticks;
        bool changed = false;
        foreach (var extension in MediaFormats.Extensions)
        {
            if (MediaFormats.OriginalExtensions.Contains(extension) || _state.FormatBaselineAt.ContainsKey(extension)) continue;
            _state.FormatBaselineAt[extension] = now;
            changed = true;
        }
        return changed;
    }

    private void DetachAll()
    {
        lock (_gate) { foreach (var watcher in _watchers) watcher.Dispose(); _watchers.Clear(); }
    }

    /// <summary>
    /// A missing root gets an error and no watcher; a root that already has a watcher is left
    /// alone.
    /// </summary>
    private void Attach(string root)
    {
        if (!Directory.Exists(root))
        {
            SetRootError(root, "Folder is unavailable");
            return;
        }
        lock (_gate) if (_watchers.Any(w => string.Equals(w.Path, root, StringComparison.OrdinalIgnoreCase))) return;
        try
        {
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 64 * 1024
            };
            // Changed and Deleted pass created false; Created and the new name of a rename pass
            // true, so a new or moved-in folder is scanned. The old name of a rename is treated as
            // a change, so its later missing fingerprint drops any pending finding.
            watcher.Changed += (_, e) => OnEvent(e.FullPath);
            watcher.Created += (_, e) => OnEvent(e.FullPath, true);
            watcher.Renamed += (_, e) => { OnEvent(e.FullPath, true); OnEvent(e.OldFullPath); };
            watcher.Deleted += (_, e) => OnEvent(e.FullPath);
            // An overflow loses events, so the root is marked and a full reconcile runs in the
            // background; cancellation during stop is ignored.
            watcher.Error += (_, _) =>
            {
                SetRootError(root, "Watcher event overflow; reconciling folder");
                _ = Task.Run(async () =>
                {
                    try { await ReconcileAsync(_stop.Token); } catch (OperationCanceledException) { }
                });
            };
            watcher.EnableRaisingEvents = true;
            lock (_gate) _watchers.Add(watcher);
            // A successful attach clears any earlier error for the root.
            SetRootError(root, null);
        }
        catch (Exception ex) { SetRootError(root, ex.Message); }
    }

    /// <summary>
    /// Ignores paths outside every root, inside owned workspaces, or failing IsSafe. While paused
    /// or disabled, nothing is queued and a reconcile is flagged for later.
    /// </summary>
    private void OnEvent(string path, bool created = false)
    {
        if (_stopping) return;
        var root = OwningRoot(path); if (root is null || IsOwnedWorkspacePath(path) || !IsSafe(root, path)) return;
        bool delayed;
        lock (_gate) delayed = _state.Paused || !_state.Enabled;
        // A deleted path is no longer a folder, so it takes the file branch, and MarkDirty then
        // keeps only supported extensions.
        if (Directory.Exists(path))
        {
            // Change events on folders carry no new files; only created or moved-in folders are
            // scanned.
            if (!created) return;
            lock (_gate) if (_baselineRoots.Contains(root)) _baselineDirectoryEvents.Add(path);
            if (delayed) { _needsReconcile = true; return; }
            // The new folder is scanned in the background under the reconcile gate with its own
            // event revision.
            long revision = Interlocked.Increment(ref _revision);
            _ = Task.Run(async () =>
            {
                try
                {
                    await _reconcileGate.WaitAsync(_stop.Token);
                    try { Enumerate(root, path, false, _stop.Token, revision); }
                    finally { _reconcileGate.Release(); }
                }
                catch (OperationCanceledException) { }
            });
        }
        else if (!delayed) MarkDirty(path);
        else _needsReconcile = true;
    }

    /// <summary>
    /// Test hooks that follow the same path as watcher events.
    /// </summary>
    internal void NotifyChanged(string path) => OnEvent(path);
    internal void NotifyCreated(string path) => OnEvent(path, true);

    /// <summary>
    /// A null error clears the entry; Changed is raised only when the stored value really changes.
    /// </summary>
    private void SetRootError(string root, string? error)
    {
        bool changed;
        lock (_gate)
        {
            changed = _state.Errors.GetValueOrDefault(root) != error;
            if (changed)
            {
                if (error is null) _state.Errors.Remove(root);
                else _state.Errors[root] = error;
            }
        }
        if (changed) Signal();
    }

    /// <summary>
    /// A second call after a successful start does nothing. Loads the state file, or the temporary
    /// file when only that exists, then canonicalizes and de-duplicates roots, drops pending
    /// findings outside every root or failing IsSafe, and defaults the custom groups. Read failures
    /// keep the current state, while malformed JSON resets it.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_started) return;
        try
        {
            // Path of the temporary file SaveAsync writes before its move.
            string statePath = _statePath + ".tmp";
            if (File.Exists(_statePath))
            {
                string json = await File.ReadAllTextAsync(_statePath, ct);
                var state = JsonSerializer.Deserialize<SavedState>(json) ?? new();
                // For example, "C:\Photos\" and "c:\photos" collapse into one root.
                state.Roots = state.Roots.Select(CanonicalRoot).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                state.Pending = state.Pending.Where(x => state.Roots.FirstOrDefault(root => IsWithin(root, x.Key)) is { } root && IsSafe(root, x.Key))
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
                state.CustomDetectionGroups ??= new() { WatchDetectionGroup.Privacy };
                _state = state;
            }
            // The temporary file is read only when no state file exists: beside one, it is a save
            // stopped before its move, possibly half-written.
            else if (File.Exists(statePath))
            {
                string json = await File.ReadAllTextAsync(statePath, ct);
                var state = JsonSerializer.Deserialize<SavedState>(json) ?? new();
                state.Roots = state.Roots.Select(CanonicalRoot).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                state.Pending = state.Pending.Where(x => state.Roots.FirstOrDefault(root => IsWithin(root, x.Key)) is { } root && IsSafe(root, x.Key))
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
                state.CustomDetectionGroups ??= new() { WatchDetectionGroup.Privacy };
                _state = state;
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        catch (NotSupportedException) { }
        catch (ArgumentException) { }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { }
        catch (JsonException) { _state = new(); }
        // Only an enabled watch starts paused (and resumes below); a disabled one must not stay
        // paused once its first folder turns it on.
        _state.Paused = _state.Enabled;
        // Cleared on each start so watching is tried again; RecordProcessed sets it again if
        // history is still full.
        _state.CapacityReached = false;
        // Saves only when new format baselines were added, so they are kept before any scan.
        bool formatBaselines = StampNewFormats();
        if (formatBaselines) await SaveAsync(ct);
        var roots = _state.Roots.ToArray();
        // An enabled watch with roots resumes here and bumps the settings revision.
        if (_state.Enabled && _state.Paused && roots.Length > 0)
        {
            _state.Paused = false;
            _settingsRevision++;
        }
        foreach (var root in roots)
        {
            Attach(root);
        }
        _started = true;
        // The loop starts only after _started is set.
        _loop = LoopAsync();
        // Runs without being awaited: it clears Paused for any enabled watch, runs a flagged
        // reconcile, and saves.
        if (_state.Enabled) _ = SetPausedAsync(false);
    }

    /// <summary>
    /// Rejects missing folders, UNC paths and roots whose chain has a reparse point. Adding the
    /// same root again returns silently, while a root nested in or containing a watched root
    /// throws.
    /// </summary>
    public async Task AddRootAsync(string root, CancellationToken ct = default)
    {
        root = CanonicalRoot(root);
        if (!Directory.Exists(root) || (OperatingSystem.IsWindows() && (root.StartsWith(@"\\") || root.StartsWith("//"))) ||
            !IsSafeDirectory(root, root))
        {
            throw new IOException("Choose an available local folder without links");
        }
        string[] roots;
        lock (_gate)
        {
            if (_state.Roots.Any(x => string.Equals(x, root, StringComparison.OrdinalIgnoreCase))) return;
            if (_state.Roots.Any(x => IsWithin(x, root) || IsWithin(root, x))) throw new IOException("This folder overlaps a watched folder already in the list");
            // The add time becomes the root's baseline, read back through TryBaselineCutoff, and
            // adding a root always turns watching on.
            _state.Roots.Add(root); _state.BaselineAt[root] = DateTimeOffset.UtcNow.Ticks; _baselineRoots.Add(root); _state.Enabled = true; _settingsRevision++;
        }
        lock (_gate) roots = _state.Roots.ToArray();
        // Attaches every root; Attach skips roots that already have a watcher and re-attaches any
        // that lost one.
        foreach (var item in roots) Attach(item);
        // The root leaves the baseline set when its scan ends, or when the wait for the gate is
        // cancelled and the scan never runs.
        void EndBaseline() { lock (_gate) { _baselineRoots.Remove(root); _baselineDirectoryEvents.RemoveWhere(path => IsWithin(root, path)); } }
        try { await _reconcileGate.WaitAsync(ct); }
        catch (OperationCanceledException) { EndBaseline(); throw; }
        // The first scan runs on the pool under the reconcile gate.
        try { await Task.Run(() => Enumerate(root, root, true, ct, 0), ct); }
        finally { EndBaseline(); _reconcileGate.Release(); }
        await SaveAsync(ct);
        Signal();
    }

    /// <summary>
    /// Removes the root with its baseline, error, watcher, pending findings and history entries;
    /// removing the last root disables watching. Dirty entries for the root stay queued, but
    /// ProcessPendingOnceAsync drops them because OwningRoot then returns null.
    /// </summary>
    public async Task RemoveRootAsync(string root)
    {
        root = CanonicalRoot(root);
        lock (_gate)
        {
            _state.Roots.RemoveAll(x => string.Equals(x, root, StringComparison.OrdinalIgnoreCase));
            if (_state.Roots.Count == 0) _state.Enabled = false;
            _settingsRevision++;
            _state.BaselineAt.Remove(root);
            _state.Errors.Remove(root);
            foreach (var watcher in _watchers.Where(w => string.Equals(w.Path, root, StringComparison.OrdinalIgnoreCase)).ToArray()) { watcher.Dispose(); _watchers.Remove(watcher); }
            foreach (var path in _state.Pending.Keys.Where(p => p.StartsWith(ChildPrefix(root), StringComparison.OrdinalIgnoreCase)).ToArray()) _state.Pending.Remove(path);
            foreach (var path in _state.Processed.Keys.Where(p => p.StartsWith(ChildPrefix(root), StringComparison.OrdinalIgnoreCase)).ToArray()) _state.Processed.Remove(path);
            // Freed history clears the capacity flag and message, but Paused stays set until the
            // user resumes.
            if (_state.Processed.Count < _maxHistory && _state.CapacityReached)
            {
                _state.CapacityReached = false; Status = null;
            }
        }
        await SaveAsync(CancellationToken.None); Signal();
    }

    /// <summary>
    /// Disabling detaches every watcher and clears the queue. Enabling from disabled attaches roots
    /// and reconciles now, or flags a reconcile when paused. Enabling an enabled watch only saves.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        string[] roots;
        bool wasEnabled;
        lock (_gate) { wasEnabled = _state.Enabled; _state.Enabled = enabled; _settingsRevision++; roots = _state.Roots.ToArray(); }
        if (!enabled) { DetachAll(); _dirty.Clear(); }
        else if (!wasEnabled)
        {
            foreach (var r in roots) Attach(r);
            if (!Paused) await ReconcileAsync(_stop.Token);
            else _needsReconcile = true;
        }
        await SaveAsync(); Signal();
    }

    /// <summary>
    /// Resuming is refused while history is full or any root hit the scan limit. A deferred
    /// reconcile runs once on resume.
    /// </summary>
    public async Task SetPausedAsync(bool paused)
    {
        lock (_gate)
        {
            if (!paused && _state.CapacityReached) throw new IOException(CapacityMessage);
            if (!paused && _state.Errors.Values.Contains(ScanLimitMessage)) throw new IOException(ScanLimitMessage);
            _state.Paused = paused;
            _settingsRevision++;
        }
        if (!paused && _needsReconcile)
        {
            _needsReconcile = false;
            await ReconcileAsync(_stop.Token);
        }
        await SaveAsync(); Signal();
    }

    /// <summary>
    /// Undefined enum values are dropped. Custom with no groups is rejected, using the stored
    /// groups when none are passed.
    /// </summary>
    public async Task SetDetectionAsync(bool custom, IEnumerable<WatchDetectionGroup>? groups = null)
    {
        var chosen = groups?.Where(g => Enum.IsDefined(typeof(WatchDetectionGroup), g)).ToHashSet();
        if (custom && (chosen ?? CustomDetectionGroups).Count == 0)
        {
            throw new ArgumentException("Choose at least one detection group.");
        }
        // Holding the media gate keeps inspections and cleans from running while settings change.
        await _mediaGate.WaitAsync(_stop.Token);
        try
        {
            string[] retry;
            lock (_gate)
            {
                // Parses as (Preset == Custom) == custom; when preset and groups are unchanged
                // nothing is saved.
                if (_state.Preset == WatchPreset.Custom == custom
                    && (chosen is null || chosen.SetEquals(_state.CustomDetectionGroups ?? new() { WatchDetectionGroup.Privacy })))
                    return;
                // Passed groups are stored even when switching to the non-custom preset, which
                // ignores them.
                if (chosen is not null) _state.CustomDetectionGroups = chosen;
                _state.Preset = custom ? WatchPreset.Custom : WatchPreset.PrivacyClean;
                _settingsRevision++;
                retry = _state.Pending.Keys.ToArray();
                _state.Pending.Clear();
            }
            // All findings are cleared and queued again with new revisions, so each is sampled and
            // re-inspected with the new groups.
            foreach (var path in retry) MarkDirty(path);
            await SaveAsync(_stop.Token); Signal();
        }
        finally { _mediaGate.Release(); }
    }

    /// <summary>
    /// Hashes the finding outside the lock, then records the pending finding's own stamp as
    /// processed. The hash is kept only when the current finding equals the one hashed. When
    /// history is full the finding stays pending, the state is saved and the capacity error is
    /// thrown.
    /// </summary>
    public async Task SkipAsync(string path)
    {
        WatchFinding? shown; lock (_gate) _state.Pending.TryGetValue(path, out shown);
        var hash = shown is null ? null : await Task.Run(() => HashIfUnchanged(shown));
        bool reachedCapacity = false;
        lock (_gate)
        {
            if (_state.Pending.TryGetValue(path, out var f))
            {
                if (!RecordProcessed(path, new(f.Length, f.ModifiedTicks, f.CreatedTicks, f.Revision, DateTimeOffset.UtcNow.Ticks, f == shown ? hash : null)))
                {
                    reachedCapacity = true;
                }
                else
                {
                    _state.Pending.Remove(path);
                    _settingsRevision++;
                }
            }
        }
        await SaveAsync(CancellationToken.None); Signal();
        if (reachedCapacity) throw new IOException(CapacityMessage);
    }

    /// <summary>
    /// Like SkipAsync, but acts only when the pending finding still equals expected; otherwise it
    /// returns false without saving.
    /// </summary>
    public async Task<bool> SkipIfCurrentAsync(WatchFinding expected)
    {
        bool reachedCapacity = false;
        bool skipped = false;
        var hash = await Task.Run(() => HashIfUnchanged(expected));
        lock (_gate)
        {
            if (!_state.Pending.TryGetValue(expected.Path, out var f) || f != expected) return false;
            if (!RecordProcessed(expected.Path, new(expected.Length, expected.ModifiedTicks, expected.CreatedTicks, expected.Revision, DateTimeOffset.UtcNow.Ticks, hash)))
            {
                reachedCapacity = true;
            }
            else
            {
                _state.Pending.Remove(expected.Path);
                _settingsRevision++;
                skipped = true;
            }
        }
        await SaveAsync(CancellationToken.None); Signal();
        if (reachedCapacity) throw new IOException(CapacityMessage);
        return skipped;
    }

    /// <summary>
    /// Checks capacity for all findings first and records none on failure; only paths new to
    /// history count. For example, with a limit of 10, 7 entries, 1 reservation and 3 new paths, 11
    /// exceeds 10 and it throws; with 2 new paths it reaches exactly 10 and succeeds.
    /// </summary>
    public async Task SkipAllAsync()
    {
        lock (_gate)
        {
            int newCount = _state.Pending.Keys.Count(p => !_state.Processed.ContainsKey(p) && !_historyReservations.Contains(p));
            if (_state.Processed.Count + _historyReservations.Count + newCount > _maxHistory) throw new IOException(CapacityMessage);
            // Skipped entries carry no hash.
            foreach (var f in _state.Pending.Values) RecordProcessed(f.Path, new(f.Length, f.ModifiedTicks, f.CreatedTicks, f.Revision, DateTimeOffset.UtcNow.Ticks));
            _settingsRevision++;
            _state.Pending.Clear();
        }
        await SaveAsync(CancellationToken.None); Signal();
    }

    /// <summary>
    /// One reconcile at a time, run on the pool.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken ct = default)
    {
        await _reconcileGate.WaitAsync(ct);
        try { await Task.Run(() => ReconcileCore(ct), ct); }
        finally { _reconcileGate.Release(); }
    }

    /// <summary>
    /// Scans each available root in turn; an unavailable root gets an error and is skipped. Then
    /// drops pending findings whose file vanished, lies in an owned workspace, is outside every
    /// root or fails IsSafe.
    /// </summary>
    private void ReconcileCore(CancellationToken ct)
    {
        string[] roots;
        lock (_gate) roots = _state.Roots.ToArray();
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            if (!Directory.Exists(root)) { SetRootError(root, "Folder is unavailable"); continue; }
            Enumerate(root, root, false, ct, 0);
            // A pause from full history or the scan limit stops further roots, but the pruning
            // below still runs.
            lock (_gate) { if (_state.Paused && (_state.CapacityReached || _state.Errors.Values.Contains(ScanLimitMessage))) break; }
        }
        lock (_gate)
        {
            foreach (var path in _state.Pending.Keys.ToArray())
            {
                if (!File.Exists(path) || IsOwnedWorkspacePath(path)) { _state.Pending.Remove(path); continue; }
                var root = OwningRoot(path); if (root is null || !IsSafe(root, path)) _state.Pending.Remove(path);
            }
        }
    }

    private bool IsUnderBaselineEvent(string path) { lock (_gate) return _baselineDirectoryEvents.Any(dir => IsWithin(dir, path)); }

    /// <summary>
    /// IsSafe needs a strict child, so for the root itself a child name is checked instead; it need
    /// not exist, so only the root's own chain is tested.
    /// </summary>
    private static bool IsSafeDirectory(string root, string path)
    {
        try
        {
            if (string.Equals(root, path, StringComparison.OrdinalIgnoreCase)) return IsSafe(root, Path.Combine(root, ".metaclean-path-check"));
            return IsSafe(root, path);
        }
        catch { return false; }
    }

    /// <summary>
    /// Every 500 ms it runs a reconcile when the interval has passed, or when one is flagged and
    /// fewer than 9,000 paths are queued, then handles due entries. Reconciles run only while
    /// enabled and not paused; a skipped due time is not reset, so the first active pass after it
    /// reconciles at once. Errors other than stop cancellation set Status and wait a second.
    /// </summary>
    private async Task LoopAsync()
    {
        var nextReconcile = DateTimeOffset.UtcNow + _reconcileInterval;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                bool enabled;
                lock (_gate) enabled = _state.Enabled && !_state.Paused;
                if (enabled && (DateTimeOffset.UtcNow >= nextReconcile || (_needsReconcile && _dirty.Count < 9_000)))
                {
                    _needsReconcile = false;
                    await ReconcileAsync(_stop.Token);
                    nextReconcile = DateTimeOffset.UtcNow + _reconcileInterval;
                }
                await ProcessPendingOnceAsync(_stop.Token);
                await Task.Delay(500, _stop.Token);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception ex) { Status = "Monitoring error: " + ex.Message; Signal(); await Task.Delay(1000); }
        }
    }

    /// <summary>
    /// Handles due entries in order of due time and returns after the first inspection, whether it
    /// succeeds or fails. A file is inspected only when two samples taken at least _quiet apart
    /// match: an event at t with revision 5 is due at t+3s, that pass stores sample S and requeues
    /// for t+6s, and that second pass inspects only if the file still matches S.
    /// </summary>
    public async Task ProcessPendingOnceAsync(CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        ct = linked.Token;
        bool canProcess;
        long settingsRevision;
        HashSet<WatchDetectionGroup> groups;
        lock (_gate)
        {
            canProcess = _state.Enabled && !_state.Paused && !_state.CapacityReached;
            settingsRevision = _settingsRevision;
            groups = DetectionGroups();
        }
        if (!canProcess) return;
        foreach (var (path, dirty) in _dirty.ToArray().Where(x => x.Value.Due <= DateTimeOffset.UtcNow).OrderBy(x => x.Value.Due))
        {
            ct.ThrowIfCancellationRequested();
            await _mediaGate.WaitAsync(ct);
            try
            {
            // Paths under a root in its baseline scan stay queued; continue still runs the finally
            // and releases the gate.
            var root = OwningRoot(path); lock (_gate) if (root is not null && _baselineRoots.Contains(root)) continue;
            // Removes only if the entry is unchanged; a newer event's entry is left for a later
            // pass.
            if (!_dirty.TryRemove(new KeyValuePair<string, Dirty>(path, dirty))) continue; // keeps a newer event behind this worker
            if (root is null || IsOwnedWorkspacePath(path) || !IsSafe(root, path)) continue;
            // A missing file or reparse point drops any pending finding for it.
            Stamp? before = Fingerprint(path, dirty.Revision);
            if (before is null)
            {
                lock (_gate) _state.Pending.Remove(path);
                Signal();
                continue;
            }
            lock (_gate)
            {
                // A history entry with the same size and times ends the work whatever its
                // revision; so does a pending finding with the same stamp.
                if (_state.Processed.TryGetValue(path, out var seen) && SameContent(seen, before)) continue;
                if (_state.Pending.TryGetValue(path, out var existing) && Matches(existing, before)) continue;
            }
            if (dirty.Observed is null || !Same(dirty.Observed, before))
            {
                // A newest sample is required before any human or automatic decision.
                _dirty.TryAdd(path, new(dirty.Revision, DateTimeOffset.UtcNow + _quiet, dirty.Attempt, before));
                continue;
            }
            try
            {
                await _requireActive(ct);
                var report = await _media.InspectAsync(path, ct);
                var after = Fingerprint(path, dirty.Revision);
                // The file must be unchanged across the inspection and no new event queued;
                // otherwise it retries with backoff.
                if (after is null || !Same(before, after) || _dirty.ContainsKey(path)) { Retry(path, dirty); continue; }
                // Number of metadata targets the planner would clean with these groups; 0 when
                // none are selected.
                int count = groups.Count == 0 ? 0 : CleaningPlanner.Plan(path, WatchDetection.Options(groups), report.Metadata).Targets.Count;
                var reasons = WatchDetection.Reasons(report, groups);
                var positive = reasons.Count > 0;
                Stamp? known;
                lock (_gate) _state.Processed.TryGetValue(path, out known);
                string? unchangedHash = null;
                // A positive file whose history has a hash is hashed again; identical bytes mean
                // it was already skipped or cleaned, so it is recorded instead of listed again, as
                // when only its times changed.
                if (positive && known?.Sha256 is { } knownHash)
                {
                    string? checkedHash = await Task.Run(() => ContentHash(path), ct);
                    var checkedAfter = Fingerprint(path, dirty.Revision);
                    if (checkedAfter is null || !Same(after, checkedAfter) || _dirty.ContainsKey(path)) { Retry(path, dirty); continue; }
                    if (checkedHash == knownHash) unchangedHash = checkedHash;
                }
                WatchFinding? added = null;
                lock (_gate)
                {
                    // A settings change, disable, pause or removed root during the inspection
                    // discards the result and retries.
                    if (_settingsRevision != settingsRevision || !_state.Enabled || _state.Paused ||
                        !_state.Roots.Contains(root, StringComparer.OrdinalIgnoreCase)) { Retry(path, dirty); continue; }
                    if (unchangedHash is not null)
                    {
                        if (RecordProcessed(path, after with { Sha256 = unchangedHash }))
                        {
                            _state.Pending.Remove(path);
                        }
                    }
                    else if (positive)
                    {
                        added = new WatchFinding(path, after.Length, after.ModifiedTicks, after.CreatedTicks, after.Revision, count,
                            report.Credentials.Status, reasons);
                        _state.Pending[path] = added;
                    }
                    else if (RecordProcessed(path, after)) _state.Pending.Remove(path);
                }
                await SaveAsync(ct);
                Signal();
                // Keeps the capacity or scan-limit message while its condition still holds.
                lock (_gate) if (!_state.CapacityReached && !_state.Errors.Values.Contains(ScanLimitMessage)) Status = null;
                // Raised after the save; handler exceptions are swallowed.
                if (added is not null) try { FindingAdded?.Invoke(added); } catch { }
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Status = ex.Message; Retry(path, dirty); Signal(); return; }
            }
            finally { _mediaGate.Release(); }
        }
    }

    /// <summary>
    /// Backoff is 3 × 2^attempt seconds with attempt capped at 8: 6 s, 12 s, 24 s … up to 768 s,
    /// under the 3600 s bound. The new entry has no Observed sample, so the path is sampled again,
    /// and a queued entry with a newer revision is kept.
    /// </summary>
    private void Retry(string path, Dirty dirty)
    {
        int attempt = Math.Min(dirty.Attempt + 1, 8);
        var d = TimeSpan.FromSeconds(Math.Min(3600, Math.Pow(2, attempt) * 3));
        var retry = new Dirty(dirty.Revision, DateTimeOffset.UtcNow + d, attempt);
        _dirty.AddOrUpdate(path, retry, (_, current) => current.Revision > dirty.Revision ? current : retry);
    }

    /// <summary>
    /// Returns null when the finding is gone, no longer equals expected, or is no longer current,
    /// and throws when watching is paused. Reserves a history slot, re-checks the file before and
    /// after inspection, cleans it, checks the source again, then exports to the first free name
    /// and records the pre-clean stamp with its hash.
    /// </summary>
    public async Task<string?> CleanAsync(string path, CancellationToken ct = default, WatchFinding? expected = null)
    {
        WatchFinding? current;
        lock (_gate)
        {
            // Parses as !found || (expected is not null && current != expected).
            if (!_state.Pending.TryGetValue(path, out current) || expected is not null && current != expected) return null;
            if (!_state.Enabled || _state.Paused || _state.CapacityReached) throw new OperationCanceledException("Watching is paused");
        }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        var token = cancellation.Token;
        // Any path dropped from a full queue after this point aborts the clean.
        var generationBefore = Interlocked.Read(ref _overflowGeneration);
        await _mediaGate.WaitAsync(token);
        VerifiedCleanResult? result = null;
        bool reserved = false;
        try
        {
            bool capacityReached = false;
            lock (_gate)
            {
                if (!_state.Pending.TryGetValue(path, out var pending) || pending != current || !_state.Enabled || _state.Paused) return null;
                // Only paths new to history need a reserved slot.
                if (!_state.Processed.ContainsKey(path))
                {
                    if (_state.Processed.Count + _historyReservations.Count >= _maxHistory)
                    {
                        _state.CapacityReached = true;
                        _state.Paused = true;
                        Status = CapacityMessage;
                        capacityReached = true;
                    }
                    else
                    {
                        _historyReservations.Add(path);
                        reserved = true;
                    }
                }
            }
            if (capacityReached)
            {
                await SaveAsync(token);
                Signal();
                throw new IOException(CapacityMessage);
            }
            var root = OwningRoot(path);
            var before = Fingerprint(path, current.Revision); // exactly the queued state reviewed by the user
            // Passing current.Revision makes the revisions equal by construction, so Matches and
            // Same compare size and times. On a mismatch the finding is dropped and the path
            // queued again.
            if (root is null || IsOwnedWorkspacePath(path) || !IsSafe(root, path) || before is null || !Matches(current, before) || _dirty.ContainsKey(path))
            {
                lock (_gate) _state.Pending.Remove(path);
                MarkDirty(path);
                await SaveAsync(token);
                Signal();
                return null;
            }
            await _requireActive(token);
            var report = await _media.InspectAsync(path, token);
            var after = Fingerprint(path, current.Revision);
            if (after is null || !Same(before, after) || _dirty.ContainsKey(path))
            {
                lock (_gate) _state.Pending.Remove(path);
                MarkDirty(path);
                await SaveAsync(token);
                Signal();
                return null;
            }
            HashSet<WatchDetectionGroup> groups;
            lock (_gate) groups = DetectionGroups();
            var observedOptions = WatchDetection.Options(groups);
            // A file that no longer shows any reason is recorded as processed rather than cleaned.
            if (WatchDetection.Reasons(report, groups).Count == 0)
            {
                lock (_gate) if (RecordProcessed(path, after)) _state.Pending.Remove(path);
                await SaveAsync(token); Signal(); return null;
            }
            await _requireActive(token);
            // Invoked once, so every name attempt uses the same destination.
            var destination = _destination?.Invoke();
            result = await _media.CleanAsync(path, observedOptions, null, token);
            // A failed verification throws; the finally still discards the result.
            if (result.Verification.Status != VerificationStatus.Passed) throw new MetadataException("Verification did not pass");
            var afterClean = Fingerprint(path, current.Revision);
            // The source must be unchanged, with no new event, no dropped event, not in an owned
            // workspace and still passing IsSafe.
            if (afterClean is null || !Same(before, afterClean) || _dirty.ContainsKey(path) || Interlocked.Read(ref _overflowGeneration) != generationBefore || IsOwnedWorkspacePath(path) || !IsSafe(root, path))
            {
                throw new IOException("Source changed while cleaning");
            }
            // The hash lets a later byte-identical file be treated as already handled.
            var reviewedHash = await Task.Run(() => ContentHash(path), token);
            await _requireActive(token);
            // Tries names for collision 1 to 9,999; an existing name is skipped, and an export
            // that fails but leaves a file at the name moves on to the next one. Other failures
            // propagate.
            for (int collision = 1; collision < 10_000; collision++)
            {
                token.ThrowIfCancellationRequested();
                lock (_gate)
                {
                    // Each attempt re-checks that watching is active and the finding unchanged.
                    if (!_state.Enabled || _state.Paused || !_state.Pending.TryGetValue(path, out var currentPending) || currentPending != current)
                        throw new OperationCanceledException("Watch decision changed before export");
                }
                if (_dirty.ContainsKey(path) || Interlocked.Read(ref _overflowGeneration) != generationBefore || IsOwnedWorkspacePath(path) || !IsSafe(root, path) ||
                    Fingerprint(path, current.Revision) is not { } hashedAfter || !Same(before, hashedAfter))
                    throw new IOException("Source changed before export");
                string output = destination?.NextCopy(path, false, collision) ?? BatchSession.OutputName(path, collision);
                if (File.Exists(output)) continue;
                try
                {
                    string written = await _media.ExportAsync(result, output, token);
                    // The pre-clean stamp is recorded, since the source is expected to stay as it
                    // was.
                    lock (_gate) if (RecordProcessed(path, before with { Sha256 = reviewedHash })) _state.Pending.Remove(path);
                    await SaveAsync(token); Signal(); return written;
                }
                catch (IOException) when (File.Exists(output)) { continue; }
                catch (MetadataException) when (File.Exists(output)) { continue; }
            }
            throw new IOException("No available clean copy filename");
        }
        finally
        {
            try
            {
                // The nested finally releases the reservation and the gate even if discarding
                // throws.
                if (result is not null) await _media.DiscardAsync(result);
            }
            finally
            {
                lock (_gate)
                {
                    if (reserved) _historyReservations.Remove(path);
                }
                _mediaGate.Release();
            }
        }
    }

    /// <summary>
    /// Serializes under _gate on the pool, writes the temporary file, then moves it over the state
    /// file with overwrite so the file is replaced whole. Saves run one at a time.
    /// </summary>
    private async Task SaveAsync(CancellationToken ct = default)
    {
        await _saveGate.WaitAsync(ct);
        try
        {
            string json = await Task.Run(() => { lock (_gate) return JsonSerializer.Serialize(_state); }, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            string temporary = _statePath + ".tmp";
            await File.WriteAllTextAsync(temporary, json, ct);
            File.Move(temporary, _statePath, true);
        }
        finally { _saveGate.Release(); }
    }

    /// <summary>
    /// Later calls only wait for the loop. The first sets _stopping so events stop, cancels,
    /// disposes watchers and waits for the loop, then takes and releases each gate to wait for
    /// in-flight scans and media work before the final save.
    /// </summary>
    public async Task StopAsync()
    {
        if (_stopping)
        {
            if (_loop is not null) await _loop;
            return;
        }
        _stopping = true;
        _stop.Cancel();
        lock (_gate) { foreach (var watcher in _watchers) watcher.Dispose(); _watchers.Clear(); }
        if (_loop is not null) await _loop;
        await _reconcileGate.WaitAsync();
        _reconcileGate.Release();
        await _mediaGate.WaitAsync();
        _mediaGate.Release();
        await SaveAsync(CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops before disposing the token source and semaphores that the stop waits on.
        await StopAsync(); _stop.Dispose(); _mediaGate.Dispose();
        _reconcileGate.Dispose(); _saveGate.Dispose();
    }

    /// <summary>
    /// Shape written by SaveAsync: canonical roots, baseline UTC ticks per root and per extension,
    /// processed history, pending findings and per-root errors.
    /// </summary>
    public sealed class SavedState
    {
        public List<string> Roots { get; set; } = [];
        public Dictionary<string, long> BaselineAt { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, long> FormatBaselineAt { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Stamp> Processed { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, WatchFinding> Pending { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Errors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public bool Enabled { get; set; }
        public bool Paused { get; set; }
        public bool CapacityReached { get; set; }
        public WatchPreset Preset { get; set; }
        public HashSet<WatchDetectionGroup>? CustomDetectionGroups { get; set; }
    }
    /// <summary>
    /// Size and UTC times in ticks, the event revision, when it was sampled, and an optional
    /// SHA-256 of the content as hex.
    /// </summary>
    public sealed record Stamp(long Length, long ModifiedTicks, long CreatedTicks, long Revision, long SeenTicks, string? Sha256 = null);
    /// <summary>
    /// Queue entry: revision of the latest event, due time, retry count, and the previous sample
    /// the next one must match before inspection.
    /// </summary>
    private sealed record Dirty(long Revision, DateTimeOffset Due, int Attempt, Stamp? Observed = null);
}
