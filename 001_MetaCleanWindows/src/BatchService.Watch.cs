/*
 * Watches folders for new or changed documents, inspects each once it has stopped changing, and
 * queues those with findings for a user decision. Start loads saved state from JSON and then runs
 * a polling loop that calls ScanAsync on every tick while watching is enabled and not paused.
 * Public methods and the loop share the saved state and the pending queue under _gate, and each
 * change is written back through Save. CompleteAsync removes an item from the queue and records
 * its stamp as seen, cleaning or editing a copy first if asked.
 */
namespace MetaClean.Windows;

using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

/// <summary>
/// Returned by CompleteAsync when a copy was written: the watched file, the path of the new copy
/// and the verification result.
/// </summary>
public sealed record DocumentWatchCleanCopy(string SourcePath, string SavedPath, DocumentCleanResult Result);

/// <summary>
/// A file waiting for a decision, with the stamp it had when inspected so later changes can be
/// detected.
/// </summary>
public sealed record DocumentPending(string Path, string Stamp, DocumentInspection Report);

/// <summary>Watches selected document folders and prepares exactly one review per new or changed file.</summary>
public sealed class DocumentWatchService {
    readonly object _gate = new();
    readonly DocumentService _service;
    readonly Func<CopyDestination>? _destination;
    readonly Func<CancellationToken, Task> _authorize;
    readonly CancellationTokenSource _stop = new();
    Task? _loop;
    Task _persistTask = Task.CompletedTask;
    readonly SemaphoreSlim _persistGate = new(1);
    readonly string _statePath;
    readonly TimeSpan _quiet;
    readonly TimeSpan _poll;
    /// <summary>
    /// Files whose stamp changed recently, with the time that stamp was first observed; a file is
    /// inspected only after its stamp stays the same for _quiet. Only ScanAsync touches this and
    /// _retries, so they are not guarded by _gate.
    /// </summary>
    readonly Dictionary<string, (string Stamp, DateTimeOffset Since)> _settling = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Backoff for files whose inspection failed, keyed to the failing stamp so a new stamp starts
    /// at attempt one.
    /// </summary>
    readonly Dictionary<string, (string Stamp, int Count, DateTimeOffset Until)> _retries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last error message per file or per watch root, shown through Errors.
    /// </summary>
    readonly Dictionary<string, string> _errors = new(StringComparer.OrdinalIgnoreCase);
    Saved _saved = new();
    readonly Dictionary<string, DocumentPending> _pending = new(StringComparer.OrdinalIgnoreCase);
    public event Action? Changed;
    public event Action<DocumentPending>? FindingAdded;
    public string? Error { get; private set; }
    /// <summary>
    /// Keys may be file paths or root folders, and only the final name is shown.
    /// </summary>
    public string[] Errors { get { lock (_gate) return _errors.Select(x => Path.GetFileName(x.Key) + ": " + x.Value).ToArray(); } }
    public bool Enabled { get { lock (_gate) return _saved.Enabled; } }
    public bool Paused { get { lock (_gate) return _saved.Paused; } }
    public string[] Roots { get { lock (_gate) return _saved.Roots.ToArray(); } }
    public DocumentPending[] Pending { get { lock (_gate) return _pending.Values.OrderBy(p => p.Path).ToArray(); } }
    public DocumentSelection Defaults { get { lock (_gate) return _saved.Defaults.Copy(); } }
    public bool Ready { get; private set; }
    public DocumentWatchService(DocumentService service, Func<CancellationToken, Task> authorize, string? statePath = null, TimeSpan? quiet = null, TimeSpan? poll = null, Func<CopyDestination>? destination = null) {
        _service = service; _authorize = authorize;
        _destination = destination;
        _statePath = statePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaClean", "document-watch.json");
        _quiet = quiet ?? TimeSpan.FromSeconds(3); _poll = poll ?? TimeSpan.FromSeconds(2);
    }
    public void Start() => _loop = Task.Run(async () => {
        try {
            Saved saved = File.Exists(_statePath) ? JsonSerializer.Deserialize<Saved>(await File.ReadAllTextAsync(_statePath, _stop.Token)) ?? new() : new();
            // System.Text.Json builds the dictionary with the default case-sensitive comparer, so
            // it is rebuilt to match paths case-insensitively like every other map here.
            saved.Seen = new(saved.Seen, StringComparer.OrdinalIgnoreCase);
            // Restored pending items are kept only if the file on disk still has the stamp they
            // were inspected at.
            var stillIdentical = saved.Pending.Where(p => ReadStamp(p.Path) == p.Stamp).ToArray();
            lock (_gate) { _saved = saved; foreach (var p in stillIdentical) _pending[p.Path] = p; }
        } catch (OperationCanceledException) { return; } catch (Exception ex) { Error = "Could not read document watch settings: " + ex.Message; }
        // Ready is set even after a load failure, so the service then runs on empty defaults, with
        // watching disabled until configured.
        Ready = true; Signal(); await LoopAsync();
    });
    /// <summary>
    /// _persistGate lets only one write run at a time, so two saves never share the temporary file.
    /// Each save takes a fresh snapshot under the lock.
    /// </summary>
    void Save() { _persistTask = Task.Run(async () => { await _persistGate.WaitAsync();
        try { Saved snapshot; lock (_gate) snapshot = new() { Roots = _saved.Roots.ToList(), Enabled = _saved.Enabled, Paused = _saved.Paused, Defaults = _saved.Defaults.Copy(), Seen = new(_saved.Seen, StringComparer.OrdinalIgnoreCase), Pending = _pending.Values.ToList() };
        // Writing a temporary file and moving it over the target replaces the state file in one
        // step, so a reader never sees a half-written file.
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!); string temporary = _statePath + ".tmp"; await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(snapshot)); File.Move(temporary, _statePath, true); } catch (Exception ex) { Error = "Could not save document watch settings: " + ex.Message; Signal(); } finally { _persistGate.Release(); } }); }
    void Signal() => Changed?.Invoke();
    /// <summary>
    /// Calls before Ready are ignored, because Start would otherwise replace these settings with
    /// the loaded state.
    /// </summary>
    public void Configure(bool? enabled = null, bool? paused = null, DocumentSelection? defaults = null) { if (!Ready) return;
        lock (_gate) { if (enabled is { } e) _saved.Enabled = e; if (paused is { } p) _saved.Paused = p; if (defaults is not null) _saved.Defaults = defaults.Copy(); } Save(); Signal(); }
    public async Task AddRootAsync(string path) { if (!Ready) return; path = Path.GetFullPath(path);
        // One file beyond the 50,000 limit is read so that an oversized folder can still be
        // detected without enumerating all of it.
        var stamps = await Task.Run(() => Enumerate(path).Take(50001).Select(p => (Path: p, Stamp: ReadStamp(p))).ToArray());
        lock (_gate) {
            if (_saved.Roots.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
            // Only paths not already tracked count toward the limit. For example, 49,990 seen plus
            // 20 new files gives 50,010 and throws.
            if (_saved.Seen.Count + stamps.Count(f => !_saved.Seen.ContainsKey(f.Path)) > 50000) throw new IOException("Document watching supports up to 50,000 tracked files. Choose a smaller folder.");
            // Existing files are recorded as seen when a root is added, so only files created or
            // changed later are reported. Unreadable files get no stamp and are picked up by the
            // next scan.
            _saved.Roots.Add(path); foreach (var file in stamps) if (file.Stamp is not null) _saved.Seen[file.Path] = file.Stamp; }
        Save(); Signal(); }
    /// <summary>
    /// Entries under the removed root are kept if another remaining root still covers them, such as
    /// a parent folder.
    /// </summary>
    public void RemoveRoot(string path) { lock (_gate) { _saved.Roots.Remove(path); foreach (string p in _saved.Seen.Keys.Where(p => Beneath(p, path) && !_saved.Roots.Any(r => Beneath(p, r))).ToArray()) _saved.Seen.Remove(p); foreach (string p in _pending.Keys.Where(p => Beneath(p, path) && !_saved.Roots.Any(r => Beneath(p, r))).ToArray()) _pending.Remove(p); } Save(); Signal(); }
    /// <summary>
    /// The trailing separator stops a sibling with a shared prefix from matching: C:\Docs2\a.docx
    /// is not beneath C:\Docs.
    /// </summary>
    static bool Beneath(string path, string root) => path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Skipping reparse points keeps recursion out of links and junctions. Names with the listed
    /// prefixes are never watched.
    /// </summary>
    static IEnumerable<string> Enumerate(string root) => Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint }).Where(p => DocumentService.Supported(p) && !Path.GetFileName(p).StartsWith("clean_", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(p).StartsWith("modified_", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(p).StartsWith("~$", StringComparison.Ordinal));
    /// <summary>
    /// A stamp combines size, last-write ticks and creation ticks. It is null for missing or
    /// unreadable files, and callers treat null as "skip".
    /// </summary>
    static string? ReadStamp(string path) { try { var info = new FileInfo(path); return info.Exists ? $"{info.Length}:{info.LastWriteTimeUtc.Ticks}:{info.CreationTimeUtc.Ticks}" : null; } catch { return null; } }
    public async Task<DocumentWatchCleanCopy?> CompleteAsync(DocumentPending item, DocumentSelection selection, bool clean, CancellationToken ct) {
        await _authorize(ct);
        if (!Enabled || Paused) throw new InvalidOperationException("Resume document watching before deciding on findings.");
        // The decision applies to the inspected report, so a file that changed since then is
        // refused and left for the scan to inspect again.
        if (ReadStamp(item.Path) != item.Stamp) throw new InvalidOperationException("The document changed. Wait for it to be inspected again.");
        DocumentWatchCleanCopy? result = null;
        if (clean) { string[] selected = selection.For(item.Report); if (!selection.CanSave(item.Report)) throw new InvalidOperationException("Choose at least one detected detail to clean.");
            // A configured destination chooses the copy path; otherwise DocumentService picks one
            // next to the source.
            string saved = _destination?.Invoke().NextCopy(item.Path, selection.Editing, 1) ?? DocumentService.NextCopy(item.Path, selection.Editing);
            var done = selection.Editing ? await _service.EditAsync(item.Path, saved, item.Report, selection.ChangesFor(item.Report), ct) : await _service.CleanAsync(item.Path, saved, item.Report, selected, ct);
            // If verification fails, the exception discards the result and the item stays pending.
            result = new(item.Path, saved, done); if (!done.Passed) throw new InvalidOperationException("The selected cleaning choices could not be verified."); }
        // Recording the inspected stamp as seen stops the same file version from being reported
        // again.
        lock (_gate) { _pending.Remove(item.Path); _saved.Seen[item.Path] = item.Stamp; } Save(); Signal(); return result; }
    async Task LoopAsync() {
        // Only cancellation from _stop ends the loop; any other failure sets Error and the loop
        // keeps polling. Error is cleared after each successful scan.
        try { while (!_stop.IsCancellationRequested) { if (Enabled && !Paused) try { await _authorize(_stop.Token); await ScanAsync(_stop.Token); Error = null; } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; } catch (Exception ex) { Error = ex.Message; Signal(); } await Task.Delay(_poll, _stop.Token); } } catch (OperationCanceledException) { /* stopping */ } }
    async Task ScanAsync(CancellationToken ct) { bool changed = false; foreach (string root in Roots) {
        // Roots is a copy, so roots can change during a scan. A file is skipped when its stamp
        // equals the seen stamp or the stamp of its pending item.
        try { int count = 0; foreach (string path in Enumerate(root)) { ct.ThrowIfCancellationRequested(); if (++count > 100000) throw new IOException("A document watch folder exceeds 100,000 files. Choose a smaller folder."); string? stamp = ReadStamp(path); if (stamp is null) continue; lock (_gate) if (_saved.Seen.GetValueOrDefault(path) == stamp || _pending.GetValueOrDefault(path)?.Stamp == stamp) continue;
                // A new or changed stamp restarts settling. With the default 3 seconds, a stamp
                // first seen at 0 s is inspected on the first poll at or after 3 s.
                if (!_settling.TryGetValue(path, out var candidate) || candidate.Stamp != stamp) { _settling[path] = (stamp, DateTimeOffset.UtcNow); continue; } if (DateTimeOffset.UtcNow - candidate.Since < _quiet) continue;
                if (_retries.TryGetValue(path, out var retry) && retry.Stamp == stamp && retry.Until > DateTimeOffset.UtcNow) continue;
                // If the file changed during inspection, the report is dropped and the file goes
                // through settling again. A file is actionable when the default selection would
                // pick at least one finding from its report.
                try { var report = await _service.InspectAsync(path, ct); if (ReadStamp(path) != stamp) { _settling.Remove(path); continue; } var pending = new DocumentPending(path, stamp, report); bool actionable = Defaults.For(report).Length > 0;
                    lock (_gate) {
                        _pending.Remove(path);
                        if (actionable) _pending[path] = pending;
                        else {
                            // This exception is caught below like an inspection failure, so the
                            // file is recorded as an error and retried with backoff.
                            if (!_saved.Seen.ContainsKey(path) && _saved.Seen.Count >= 50000) throw new IOException("Document watch history reached 50,000 files. Remove a watch folder to free capacity.");
                            _saved.Seen[path] = stamp;
                        }
                    }
                    _settling.Remove(path); changed = true; lock (_gate) _errors.Remove(path); _retries.Remove(path); if (actionable) FindingAdded?.Invoke(pending); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { int attempts = retry.Stamp == stamp ? retry.Count + 1 : 1; _retries[path] = (stamp, attempts, DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(attempts, 6))))); lock (_gate) _errors[path] = ex.Message; changed = true; }
            } } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception ex) { lock (_gate) _errors[root] = ex.Message; changed = true; } }
        // State is saved and listeners are notified only when the scan changed something.
        if (changed) { Save(); Signal(); } }
    /// <summary>
    /// The loop is awaited before the final save so that save holds the loop's last changes, and
    /// the save's task is then awaited so the write finishes before returning.
    /// </summary>
    public async Task StopAsync() { _stop.Cancel(); if (_loop is not null) await _loop; Save(); await _persistTask; }
    /// <summary>
    /// The persisted state. Seen maps each tracked path to the last stamp that needs no decision.
    /// </summary>
    public sealed class Saved { public bool Enabled { get; set; } public bool Paused { get; set; } public List<string> Roots { get; set; } = []; public DocumentSelection Defaults { get; set; } = new(); public Dictionary<string, string> Seen { get; set; } = new(StringComparer.OrdinalIgnoreCase); public List<DocumentPending> Pending { get; set; } = []; }
}
