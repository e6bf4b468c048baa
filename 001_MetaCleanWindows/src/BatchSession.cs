/*
 * Runs one batch from choosing the source to writing the report. ScanAsync walks a folder with an
 * explicit stack, and ScanFilesAsync checks a list of picked paths. Both inspect each supported
 * file through the media service and classify it against the current Options. CleanAsync then
 * handles the selected candidates one at a time: it re-checks the source, requires verification to
 * pass, exports to the next free clean_ name and discards the staged result. Each operation gets a
 * new CancellationTokenSource, a TaskCompletionSource and an incremented generation, and only the
 * operation whose generation is still current may set Phase or clear shared fields. CloseAsync
 * waits on the last completion source, and Changed fires after every visible change.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MetaClean.Core;

namespace MetaClean.Windows;

// Owns one batch: a scanned folder (or an explicit selection of files), the classification of
// every file against the current level, the cancellable clean for the selected candidates and
// the diagnostic report.
public sealed class BatchSession
{
    /// <summary>
    /// Performs every inspection, clean, export and discard of staged results.
    /// </summary>
    private readonly IMediaService _media;
    /// <summary>
    /// Awaited before each scan, before each clean and again before every file during a clean. Its
    /// exception stops a running clean with Error set, and it is swallowed silently only while
    /// closing.
    /// </summary>
    private readonly Func<Task> _requireActive;
    /// <summary>
    /// Invoked once per clean. When the delegate is absent or returns null, outputs go beside the
    /// source through OutputName.
    /// </summary>
    private readonly Func<CopyDestination?>? _destination;
    /// <summary>
    /// Scans add to this list from a pool thread, so every add, clear and copy takes _filesGate.
    /// </summary>
    private readonly List<BatchFile> _files = [];
    private readonly object _filesGate = new();
    /// <summary>
    /// Cancellation source of the running operation. Only the operation that is still current
    /// resets it to null.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Completed in the finally of every operation, so CloseAsync can wait for the last one to
    /// unwind.
    /// </summary>
    private TaskCompletionSource? _operationDone;
    /// <summary>
    /// Bumped at the start of each operation and captured locally. A finishing run compares its
    /// copy so an overtaken run cannot overwrite Phase or clear the newer run's _operation and
    /// snapshot.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Set by CloseAsync and checked at entry and again after awaiting _requireActive, so no new
    /// operation starts once closing has begun.
    /// </summary>
    private volatile bool _closing;

    public CleaningPreset Preset { get; private set; } = CleaningPreset.PrivacyClean;
    public CleaningOptions Options { get; private set; } = CleaningOptions.Privacy;
    public event Action? Changed;
    public IReadOnlyList<BatchFile> Files
    {
        // Returns a new array built under the lock, so callers can enumerate it while a scan keeps
        // adding. Each counting property below takes its own copy.
        get { lock (_filesGate) return [.. _files]; }
    }

    // A frozen copy of the scan list while a clean runs; the live list is shown otherwise.
    private BatchFile[]? _reviewSnapshot;
    public IReadOnlyList<BatchFile> ReviewFiles => _reviewSnapshot ?? Files;

    // Previously cleaned outputs are not listed, only counted. Only this automatic exclusion
    // is hidden - other skipped files keep their reason on screen.
    public IReadOnlyList<BatchFile> VisibleReviewFiles =>
        ReviewFiles.Where(static file => !IsPreviousOutput(file)).ToArray();
    /// <summary>
    /// Previous outputs are recognised by the exact reason text given in both scans, so that text
    /// and this check must stay identical.
    /// </summary>
    public int ExcludedPreviousOutputCount => ReviewFiles.Count(IsPreviousOutput);
    private static bool IsPreviousOutput(BatchFile file) =>
        file.State == BatchFileState.Skipped
        && file.Error == "Previously cleaned output skipped";
    /// <summary>
    /// Each scan sets exactly one of InputRoot and SelectedFiles and nulls the other.
    /// </summary>
    public string? InputRoot { get; private set; }
    public IReadOnlyList<string>? SelectedFiles { get; private set; }
    public bool HasSource => InputRoot is not null || SelectedFiles is not null;

    // Folder scans name files relative to the folder; explicit selections carry their full paths.
    private string Shown(string path) => InputRoot is null ? path : Path.GetRelativePath(InputRoot, path);
    /// <summary>
    /// May change at any time. Each scan copies it into IncludedPreviousOutputsAtScan, and only
    /// that copy drives the clean_ filter and the report.
    /// </summary>
    public bool IncludePreviousOutputs { get; set; }
    public bool IncludedPreviousOutputsAtScan { get; private set; }
    public DateTimeOffset? ScannedAt { get; private set; }
    public BatchPhase Phase { get; private set; } = BatchPhase.Empty;
    public string? Error { get; private set; }
    /// <summary>
    /// Reset by every scan and clean, and incremented once per finished candidate, whether it was
    /// cleaned, failed or canceled.
    /// </summary>
    public int ProcessedCount { get; private set; }
    public bool Busy => Phase is BatchPhase.Scanning or BatchPhase.Cleaning;
    /// <summary>
    /// Each of these counters copies Files again, so under a running scan two of them may see
    /// different lists.
    /// </summary>
    public int CandidateCount => Files.Count(file => file.State == BatchFileState.Candidate);
    public int SelectedCandidateCount => Files.Count(file => file.State is BatchFileState.Candidate && file.Selected);
    public bool CanSelectCandidates => !Busy && CandidateCount > SelectedCandidateCount;
    public bool CanClearSelection => !Busy && SelectedCandidateCount > 0;
    // Nothing left to clean after a run: the list below is the verdict per file.
    public bool ShowingResults => !Busy && CandidateCount == 0 && Files.Any(file => file.PerformedOptions is not null);

    public BatchSession(IMediaService media, Func<Task> requireActive, Func<CopyDestination?>? destination = null)
    {
        _media = media;
        _requireActive = requireActive;
        _destination = destination;
    }

    /// <summary>
    /// During a scan this fires on the pool thread running the walk, so handlers cannot assume the
    /// caller's thread.
    /// </summary>
    private void Signal() => Changed?.Invoke();

    /// <summary>
    /// Touches only Candidate files and does nothing while busy.
    /// </summary>
    public void SelectCandidates(bool selected)
    {
        if (Busy) return;
        foreach (var file in Files.Where(file => file.State == BatchFileState.Candidate))
            file.Selected = selected;
        Signal();
    }

    /// <summary>
    /// Custom, or any other unmatched preset, keeps the current Options and still re-rates the
    /// files.
    /// </summary>
    public void SelectPreset(CleaningPreset preset)
    {
        if (Busy) return;
        Preset = preset;
        Options = preset switch
        {
            CleaningPreset.PrivacyClean => CleaningOptions.Privacy,
            CleaningPreset.AllRemovable => CleaningOptions.All,
            CleaningPreset.CredentialsOnly => CleaningOptions.CredentialsOnly,
            _ => Options
        };
        ResetForOptions();
    }

    public void SelectCustom(CleaningOptions options)
    {
        if (Busy) return;
        Preset = CleaningPreset.Custom;
        Options = options;
        ResetForOptions();
    }

    // Re-judge files already inspected against the current level. No format I/O: selections made
    // but not run are simply reconsidered.
    private void ResetForOptions()
    {
        // Only Candidate and NoTargets files are re-rated. Cleaned, failed and skipped files keep
        // their verdict.
        foreach (var file in _files.Where(f => f.Inspection is not null && f.State is BatchFileState.Candidate or BatchFileState.NoTargets))
            Classify(file);
        Signal();
    }

    /// <summary>
    /// A file becomes Candidate when the planner finds at least one target, or when credential
    /// removal is on and credentials are not Absent. For example, 0 targets with RemoveCredentials
    /// set and credentials present still gives Candidate. Selection is reset to match, so manual
    /// deselections are lost on every re-rate. Requires Inspection to be set.
    /// </summary>
    private void Classify(BatchFile file)
    {
        var inspection = file.Inspection!;
        try
        {
            // With no selections the planner is not called and the count is 0.
            file.TargetCount = Options.HasSelections
                ? CleaningPlanner.Plan(file.SourcePath, Options, inspection.Metadata).Targets.Count
                : 0;
            var credentials = Options.RemoveCredentials && inspection.Credentials.Status != CredentialStatus.Absent;
            file.State = file.TargetCount > 0 || credentials ? BatchFileState.Candidate : BatchFileState.NoTargets;
            file.Selected = file.State == BatchFileState.Candidate;
            file.Error = null;
        }
        catch (Exception ex)
        {
            // A planner exception turns the file into InspectionFailed rather than aborting the
            // batch.
            file.State = BatchFileState.InspectionFailed;
            file.Error = ex.Message;
            file.Selected = false;
        }
    }

    public async Task ScanAsync(string folder)
    {
        if (_closing) return;
        if (Busy) throw new InvalidOperationException("A batch operation is already running");
        // An exception from _requireActive propagates to the caller, unless closing has begun in
        // the meantime.
        try { await _requireActive(); } catch when (_closing) { return; }
        if (_closing) return;
        // Existence and link checks throw before any state changes, so a rejected folder leaves
        // the previous scan in place.
        var root = Path.GetFullPath(folder);
        if (!Directory.Exists(root)) throw new IOException("Choose an existing local folder.");
        EnsureRootNotLink(root);
        _operation?.Cancel();
        var cts = _operation = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps CloseAsync's continuation from running inline
        // inside this operation's finally block.
        var done = _operationDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var generation = ++_generation;
        lock (_filesGate) _files.Clear();
        InputRoot = root; SelectedFiles = null;
        // Records the filter setting the walk will use, together with the scan time shown in the
        // report.
        ScannedAt = DateTimeOffset.UtcNow; IncludedPreviousOutputsAtScan = IncludePreviousOutputs;
        Error = null; ProcessedCount = 0; Phase = BatchPhase.Scanning; Signal();
        try
        {
            // The walk runs on the pool, off the caller's thread, and the token also stops the
            // task before it starts.
            await Task.Run(async () =>
            {
                // An explicit stack gives a depth-first walk without recursion, and the most
                // recently found subfolder is visited first.
                var pending = new Stack<string>();
                pending.Push(root);
                while (pending.Count > 0)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    var directory = pending.Pop();
                    IEnumerator<FileSystemInfo> iterator;
                    // A directory that cannot be opened becomes an InspectionFailed row, and the
                    // walk continues with the rest.
                    try { iterator = new DirectoryInfo(directory).EnumerateFileSystemInfos().GetEnumerator(); }
                    catch (Exception ex) { AddIssue(directory, ex); continue; }
                    using (iterator)
                        while (true)
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            FileSystemInfo entry;
                            try
                            {
                                // A failure partway through enumeration ends only this directory,
                                // and entries already listed stay.
                                if (!iterator.MoveNext()) break;
                                entry = iterator.Current;
                            }
                            catch (Exception ex) { AddIssue(directory, ex); break; }
                            try
                            {
                                var directoryAttribute = (entry.Attributes & FileAttributes.Directory) != 0;
                                // The link test comes before the directory test, so linked folders
                                // are listed as skipped and never followed.
                                var linked = IsLink(entry);
                                if (linked) { AddSkipped(entry.FullName); continue; }
                                if (directoryAttribute) { pending.Push(entry.FullName); continue; }
                                // Unsupported extensions are dropped without a row here, unlike
                                // picked files, which get a skip reason.
                                if (!CleaningPlanner.SupportedExtensions.Contains(entry.Extension)) continue;
                                // The clean_ prefix is matched case-insensitively, so CLEAN_a.jpg
                                // is also treated as a previous output.
                                if (!IncludedPreviousOutputsAtScan && entry.Name.StartsWith("clean_", StringComparison.OrdinalIgnoreCase))
                                {
                                    AddSkipped(entry.FullName, "Previously cleaned output skipped"); continue;
                                }
                                var item = new BatchFile { SourcePath = entry.FullName, RelativePath = Path.GetRelativePath(root, entry.FullName) };
                                try
                                {
                                    // Only a cancellation of this scan's own token is rethrown.
                                    // Any other failure keeps the file listed as InspectionFailed.
                                    item.Inspection = await _media.InspectAsync(item.SourcePath, cts.Token);
                                    Classify(item);
                                }
                                catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                                catch (Exception ex) { item.State = BatchFileState.InspectionFailed; item.Error = ex.Message; }
                                // Files are added only after inspection, so the list grows one
                                // finished file at a time.
                                lock (_filesGate) _files.Add(item);
                                Signal();
                            }
                            catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                            catch (Exception ex) { AddIssue(entry.FullName, ex); }
                        }
                }
            }, cts.Token);
            // Reached only when the walk ends without cancellation; an overtaken run leaves Phase
            // to the newer one.
            if (generation == _generation) Phase = BatchPhase.Ready;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            if (generation == _generation) Phase = BatchPhase.Canceled;
        }
        finally
        {
            // The nested finally blocks make sure cts is disposed and done completes even if a
            // Changed handler throws.
            try { if (generation == _generation) { _operation = null; Signal(); } }
            finally { try { cts.Dispose(); } finally { done.TrySetResult(); } }
        }
    }

    // The user picked these files themselves (drop or file dialog). Each pick receives a fresh
    // inspection right here, never a stale rating from some earlier look at the file.
    public async Task ScanFilesAsync(IEnumerable<string> paths)
    {
        if (_closing) return;
        if (Busy) throw new InvalidOperationException("A batch operation is already running");
        try { await _requireActive(); } catch when (_closing) { return; }
        if (_closing) return;
        // Paths are made absolute and deduplicated case-insensitively, so a.jpg and A.JPG in one
        // folder become one entry. An empty result throws before any state changes.
        var picked = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (picked.Length == 0) throw new IOException("No files were selected.");
        _operation?.Cancel();
        var cts = _operation = new CancellationTokenSource();
        var done = _operationDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var generation = ++_generation;
        lock (_filesGate) _files.Clear();
        InputRoot = null; SelectedFiles = picked;
        ScannedAt = DateTimeOffset.UtcNow; IncludedPreviousOutputsAtScan = IncludePreviousOutputs;
        Error = null; ProcessedCount = 0; Phase = BatchPhase.Scanning; Signal();
        try
        {
            await Task.Run(async () =>
            {
                foreach (var path in picked)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    try
                    {
                        // Folders among the picks are listed as skipped, not walked.
                        if (Directory.Exists(path)) { AddSkipped(path, "Folder skipped: choose it on its own to scan it"); continue; }
                        var info = new FileInfo(path);
                        if (!info.Exists) { AddSkipped(path, "File could not be read: it is no longer there"); continue; }
                        if (IsLink(info)) { AddSkipped(path); continue; }
                        if (!CleaningPlanner.SupportedExtensions.Contains(info.Extension)) { AddSkipped(path, "Not a supported photo or video"); continue; }
                        if (!IncludedPreviousOutputsAtScan && info.Name.StartsWith("clean_", StringComparison.OrdinalIgnoreCase))
                        { AddSkipped(path, "Previously cleaned output skipped"); continue; }
                        // With no root, the full path also serves as the shown path.
                        var item = new BatchFile { SourcePath = path, RelativePath = path };
                        try
                        {
                            item.Inspection = await _media.InspectAsync(path, cts.Token);
                            Classify(item);
                        }
                        catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                        catch (Exception ex) { item.State = BatchFileState.InspectionFailed; item.Error = ex.Message; }
                        lock (_filesGate) _files.Add(item);
                        Signal();
                    }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                    catch (Exception ex) { AddIssue(path, ex); }
                }
            }, cts.Token);
            if (generation == _generation) Phase = BatchPhase.Ready;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            if (generation == _generation) Phase = BatchPhase.Canceled;
        }
        finally
        {
            try { if (generation == _generation) { _operation = null; Signal(); } }
            finally { try { cts.Dispose(); } finally { done.TrySetResult(); } }
        }
    }

    /// <summary>
    /// Adds a failure row under the path as Shown renders it: relative for folder scans, full for
    /// picks.
    /// </summary>
    private void AddIssue(string path, Exception e)
    {
        lock (_filesGate) _files.Add(new BatchFile { SourcePath = path, RelativePath = Shown(path), State = BatchFileState.InspectionFailed, Error = e.Message });
        Signal();
    }
    /// <summary>
    /// The default reason covers links and reparse points; other callers pass their own text.
    /// </summary>
    private void AddSkipped(string path, string reason = "Link or reparse point skipped")
    {
        lock (_filesGate) _files.Add(new BatchFile { SourcePath = path, RelativePath = Shown(path), State = BatchFileState.Skipped, Error = reason });
        Signal();
    }

    /// <summary>
    /// Counts as a link if the reparse-point attribute is set or a link target is reported.
    /// </summary>
    private static bool IsLink(FileSystemInfo item) => (item.Attributes & FileAttributes.ReparsePoint) != 0 || item.LinkTarget is not null;

    public async Task CleanAsync()
    {
        if (_closing) return;
        // Cleaning may start only from Ready, Complete or Canceled.
        if (Phase is not BatchPhase.Ready and not (BatchPhase.Complete or BatchPhase.Canceled))
            throw new InvalidOperationException("Finish or cancel the scan before cleaning.");
        try { await _requireActive(); } catch when (_closing) { return; }
        if (_closing) return;
        if (!HasSource) throw new InvalidOperationException("No scanned folder");
        // The root is captured once, and every file in this run is checked against the same value.
        var inputRoot = InputRoot;

        // Folder scans stay confined to their folder; picked files are checked on their own.
        void EnsureSafe(string path)
        {
            if (inputRoot is not null) EnsureSourceSafe(inputRoot, path);
            else EnsurePickedSafe(path);
        }

        // The candidates and options are fixed at start, so all files in the run share one level
        // and selection.
        var candidates = Files.Where(f => f.Selected && f.State == BatchFileState.Candidate).ToArray();
        if (candidates.Length == 0) throw new InvalidOperationException("Select at least one candidate file.");
        var options = Options;
        var outputLocation = _destination?.Invoke();

        var cts = _operation = new CancellationTokenSource();
        var done = _operationDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var generation = ++_generation;
        // The review list keeps showing the scan as it was while the clean runs.
        _reviewSnapshot = Files.Select(file => file.Snapshot()).ToArray();
        ProcessedCount = 0; Error = null;
        Phase = BatchPhase.Cleaning; Signal();
        try
        {
            foreach (var file in candidates)
            {
                cts.Token.ThrowIfCancellationRequested();
                // A lapse that arrived mid-run stops the batch: the remaining files are left
                // untouched and none of them is marked failed.
                try { await _requireActive(); }
                catch (Exception e)
                {
                    // If the lapse coincides with cancellation, cancellation wins and the phase
                    // becomes Canceled instead of Complete.
                    cts.Token.ThrowIfCancellationRequested();
                    Error = "Batch stopped: " + e.Message;
                    // After the break the phase still becomes Complete, the remaining files stay
                    // Candidate, and Error explains the stop.
                    break;
                }
                cts.Token.ThrowIfCancellationRequested();
                VerifiedCleanResult? result = null;
                try
                {
                    // The source is re-checked immediately before cleaning; a failed check marks
                    // only this file Failed.
                    EnsureSafe(file.SourcePath);
                    // Set before the clean itself, so even a failed file counts towards
                    // ShowingResults.
                    file.PerformedOptions = options;
                    result = await _media.CleanAsync(file.SourcePath, options, null, cts.Token);
                    // A non-passing result is raised as an exception and lands in the general
                    // catch as Failed.
                    if (result.Verification.Status != VerificationStatus.Passed)
                        throw new MetadataException("Verification did not pass");
                    file.Verification = result.Verification;
                    // The safety check runs again before each name is tried, so a source that
                    // turns into a link mid-export stops it.
                    file.OutputPath = await ExportToNextFreeNameAsync(_media, result, file.SourcePath, outputLocation,
                        () => EnsureSafe(file.SourcePath), cts.Token);
                    if (file.OutputPath is null) throw new IOException("No available clean_ output name was found");
                    file.State = BatchFileState.Cleaned;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                { file.State = BatchFileState.Canceled; throw; }
                catch (VerificationFailedException e) { file.Verification = e.Report; file.Error = e.Message; file.State = BatchFileState.Failed; }
                catch (Exception e) { file.Error = e.Message; file.State = BatchFileState.Failed; }
                finally
                {
                    // Every staged result is discarded, whether the file was cleaned, failed or
                    // canceled.
                    if (result is not null)
                    {
                        try { await _media.DiscardAsync(result); }
                        catch (Exception e)
                        {
                            // Appends to any earlier message: for example, "X" becomes "X; Staged
                            // copy cleanup failed: Y".
                            file.Error = (file.Error is null ? "" : file.Error + "; ") + "Staged copy cleanup failed: " + e.Message;
                            // The export itself stands; a leftover temporary copy alone is not a failure.
                            if (file.State != BatchFileState.Cleaned) file.State = BatchFileState.Failed;
                        }
                    }
                    // Counted in finally, so failed and canceled files are included before a
                    // cancellation leaves the loop.
                    ProcessedCount++;
                    Signal();
                }
            }
            if (generation == _generation) Phase = BatchPhase.Complete;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            if (generation == _generation) Phase = BatchPhase.Canceled;
        }
        finally
        {
            try
            {
                // Only the current generation clears the snapshot and _operation and then signals.
                if (generation == _generation) { _reviewSnapshot = null; _operation = null; Signal(); }
            }
            finally { try { cts.Dispose(); } finally { done.TrySetResult(); } }
        }
    }

    /// <summary>
    /// Cancels whichever operation is current; that operation ends in Canceled through its own
    /// catch.
    /// </summary>
    public void Cancel() => _operation?.Cancel();
    /// <summary>
    /// Marks the session closing so no new operation starts, cancels the current one and waits
    /// until its finally has run.
    /// </summary>
    public async Task CloseAsync()
    {
        _closing = true;
        var operation = _operation;
        if (operation is not null)
        {
            try { await operation.CancelAsync(); }
            catch (ObjectDisposedException) { }
        }
        // Waits for the most recently started operation only.
        if (_operationDone is not null) await _operationDone.Task;
    }

    // clean_name.ext for the first copy, clean_name_2.ext and so on after it, beside the source.
    internal static string OutputName(string source, int suffix)
    {
        if (suffix < 1) throw new ArgumentOutOfRangeException(nameof(suffix));
        var directory = Path.GetDirectoryName(source)!;
        var name = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        return Path.Combine(directory, "clean_" + name + (suffix == 1 ? "" : "_" + suffix) + extension);
    }

    // The source must still sit inside the input folder, with no link or reparse point anywhere
    // on the way to it, and must still exist.
    private static void EnsureSourceSafe(string root, string path)
    {
        EnsureRootNotLink(root);
        var relative = Path.GetRelativePath(root, path);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new IOException("Source moved outside input folder");
        var current = root;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            // File.Exists decides whether the attributes are read as a file or as a directory.
            FileSystemInfo item = File.Exists(current) ? new FileInfo(current) : new DirectoryInfo(current);
            if (IsLink(item)) throw new IOException("Source became a link or reparse point");
        }
        if (!File.Exists(path)) throw new IOException("Source file no longer exists");
    }

    // Picked files have no folder to stay inside: the file itself must still exist and not be a link.
    private static void EnsurePickedSafe(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new IOException("Source file no longer exists");
        if (IsLink(info)) throw new IOException("Source became a link or reparse point");
    }

    // The chosen folder itself must not be a link or reparse point.
    private static void EnsureRootNotLink(string path)
    {
        if (IsLink(new DirectoryInfo(path))) throw new IOException("Input folder is a link or reparse point");
    }

    // Staged under a temporary name and only moved in once everything has been written: a write stopped
    // halfway never leaves a truncated file at the chosen path itself. Existing files are never overwritten.
    public async Task ExportReportAsync(string destination)
    {
        if (File.Exists(destination)) throw new IOException("Report already exists");
        var files = Files;
        await WriteReportAsync(destination, new
        {
            inputRoot = InputRoot,
            selectedFiles = SelectedFiles,
            scannedAt = ScannedAt,
            phase = Phase,
            preset = Preset,
            cleaningOptions = Options,
            includedPreviousOutputs = IncludedPreviousOutputsAtScan,
            error = Error,
            summary = new
            {
                discovered = files.Count,
                candidate = files.Count(f => f.State is BatchFileState.Candidate or BatchFileState.Cleaned or BatchFileState.Failed or BatchFileState.Canceled),
                cleaned = files.Count(f => f.State == BatchFileState.Cleaned),
                failed = files.Count(f => f.State is BatchFileState.Failed or BatchFileState.InspectionFailed),
                skipped = files.Count(f => f.State == BatchFileState.Skipped)
            },
            files
        });
    }

    // Shared with the single-file session: the report is written under a temporary name and moved
    // in without overwriting.
    internal static async Task WriteReportAsync(string destination, object report)
    {
        // The temporary file sits in the destination's own folder, named destination plus a
        // 32-digit hex GUID and .partial. CreateNew refuses an existing file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // camelCase keys and enum values throughout the report
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
                // The runtime type is passed so anonymous report objects serialize all of their
                // properties.
                await JsonSerializer.SerializeAsync(stream, report, report.GetType(), options);
                await stream.FlushAsync();
            }
            // With overwrite off, a report that appeared after the early check makes the move
            // throw instead of replacing it.
            File.Move(temporary, destination, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    // Shared with the single-file session. Only one spot exists that may be taken: the next free
    // clean_ name. Race losses try 2, 3 and so on - existing files are never overwritten. Null when
    // no name is free.
    internal static async Task<string?> ExportToNextFreeNameAsync(IMediaService media, VerifiedCleanResult result, string source,
        CopyDestination? outputLocation, Action? beforeEachAttempt, CancellationToken ct)
    {
        // Tries suffixes 1 to 99999 in order and returns the first export that succeeds.
        for (var suffix = 1; suffix < 100000; suffix++)
        {
            ct.ThrowIfCancellationRequested();
            // A throwing check aborts the whole export instead of moving on to another name.
            beforeEachAttempt?.Invoke();
            // The configured destination decides the name first; OutputName is used only when
            // there is no destination or it yields null.
            var destination = outputLocation?.NextCopy(source, false, suffix)
                ?? OutputName(source, suffix);
            // Names already taken by a file or a folder are skipped without calling the export.
            if (File.Exists(destination) || Directory.Exists(destination)) continue;
            // IO and metadata errors are swallowed only when the name now exists, which means
            // another writer took it. Any other failure propagates to the caller.
            try { return await media.ExportAsync(result, destination, ct); }
            catch (IOException) when (File.Exists(destination) || Directory.Exists(destination)) { }
            catch (MetadataException) when (File.Exists(destination) || Directory.Exists(destination)) { }
        }
        // Every one of the 99999 names was taken or lost.
        return null;
    }
}
