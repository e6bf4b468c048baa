using System.IO;
using MetaClean.Core;

namespace MetaClean.Windows;

// Owns one photo or video: inspected on open, cleaned at the chosen level through the shared media
// service, its verified copy saved beside the source's Clean folder or where the user chose, and
// the staged result discarded. BatchSession's sibling for a single file.
public sealed class FileSession
{
    private readonly IMediaService _media;
    private readonly Func<Task> _requireActive;
    private readonly Func<CopyDestination?>? _destination;
    private CancellationTokenSource? _operation;
    private TaskCompletionSource? _operationDone;
    // As in BatchSession: a superseded run never touches the state of a newer one.
    private long _generation;
    private volatile bool _closing;
    private CleaningOptions? _cleanedWith;

    public event Action? Changed;
    public SessionPhase Phase { get; private set; } = SessionPhase.Empty;
    public bool Busy => Phase is SessionPhase.Inspecting or SessionPhase.Cleaning or SessionPhase.Saving;
    public string? SourcePath { get; private set; }
    public InspectionReport? Inspection { get; private set; }
    public CleaningPreset Preset { get; private set; } = CleaningPreset.PrivacyClean;
    public CleaningOptions Options { get; private set; } = CleaningOptions.Privacy;
    // Set once a clean has run; its staged copy is already discarded, the record stays for the report.
    public VerifiedCleanResult? Result { get; private set; }
    public VerificationReport? Verification { get; private set; }
    public string? SavedPath { get; private set; }
    public string? Error { get; private set; }

    public FileSession(IMediaService media, Func<Task> requireActive, Func<CopyDestination?>? destination = null)
    {
        _media = media;
        _requireActive = requireActive;
        _destination = destination;
    }

    private void Signal() => Changed?.Invoke();

    // Opening is allowed while another file is still being inspected: that inspection is dropped.
    public async Task OpenAsync(string path)
    {
        if (_closing) return;
        if (Busy && Phase != SessionPhase.Inspecting) throw new InvalidOperationException("Wait for the current clean to finish.");
        await _requireActive();
        var source = Path.GetFullPath(path);
        if (!File.Exists(source)) throw new IOException("Choose an existing photo or video.");
        var (cts, done, generation) = Begin();
        SourcePath = source; Inspection = null; Result = null; Verification = null; SavedPath = null; Error = null;
        Phase = SessionPhase.Inspecting; Signal();
        try
        {
            var report = await _media.InspectAsync(source, cts.Token);
            if (generation == _generation) { Inspection = report; Phase = SessionPhase.Ready; }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            if (generation == _generation) { SourcePath = null; Phase = SessionPhase.Empty; }
        }
        catch (Exception e) { if (generation == _generation) { Error = e.Message; Phase = SessionPhase.Failed; } }
        finally { End(cts, done, generation); }
    }

    public void SelectPreset(CleaningPreset preset)
    {
        if (Busy) return;
        Preset = preset;
        // Custom keeps the current options, as in the batch.
        Options = preset switch
        {
            CleaningPreset.PrivacyClean => CleaningOptions.Privacy,
            CleaningPreset.AllRemovable => CleaningOptions.All,
            CleaningPreset.CredentialsOnly => CleaningOptions.CredentialsOnly,
            _ => Options
        };
        Signal();
    }

    public async Task CleanAsync()
    {
        if (_closing) return;
        if (Busy || Inspection is null || SourcePath is null) throw new InvalidOperationException("Open a photo or video before cleaning.");
        // A lapsed licence stops here, before anything is cleaned or written.
        await _requireActive();
        var source = SourcePath;
        var options = Options;
        var (cts, done, generation) = Begin();
        Result = null; Verification = null; SavedPath = null; Error = null; _cleanedWith = options;
        Phase = SessionPhase.Cleaning; Signal();
        VerifiedCleanResult? result = null;
        try
        {
            var info = new FileInfo(source);
            if (!info.Exists) throw new IOException("Source file no longer exists");
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null) throw new IOException("Source became a link or reparse point");
            result = await _media.CleanAsync(source, options, null, cts.Token);
            Result = result; Verification = result.Verification;
            // An unverified copy is never saved.
            if (result.Verification.Status != VerificationStatus.Passed) throw new MetadataException("Verification did not pass");
            Phase = SessionPhase.Saving; Signal();
            var location = _destination?.Invoke();
            // The next free name; a name taken meanwhile by another writer moves on to the next.
            SavedPath = await BatchSession.ExportToNextFreeNameAsync(_media, result, source, location, null, cts.Token);
            if (SavedPath is null) throw new IOException("No available clean_ output name was found");
            if (generation == _generation) Phase = SessionPhase.Result;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // The inspection still holds, so the file can be cleaned again.
            if (generation == _generation) { Result = null; Verification = null; Phase = SessionPhase.Ready; }
        }
        catch (Exception e) when (generation == _generation)
        {
            if (e is VerificationFailedException failed) Verification = failed.Report;
            Error = e.Message; Phase = SessionPhase.Failed;
        }
        finally
        {
            try { if (result is not null) await _media.DiscardAsync(result); }
            catch (Exception e) when (generation == _generation) { Error = (Error is null ? "" : Error + "; ") + "Staged copy cleanup failed: " + e.Message; }
            finally { End(cts, done, generation); }
        }
    }

    public void Cancel() => _operation?.Cancel();

    public async Task CloseAsync()
    {
        _closing = true;
        var operation = _operation;
        if (operation is not null)
        {
            try { await operation.CancelAsync(); }
            catch (ObjectDisposedException) { }
        }
        if (_operationDone is not null) await _operationDone.Task;
    }

    private (CancellationTokenSource, TaskCompletionSource, long) Begin()
    {
        _operation?.Cancel();
        var cts = _operation = new CancellationTokenSource();
        var done = _operationDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return (cts, done, ++_generation);
    }

    private void End(CancellationTokenSource cts, TaskCompletionSource done, long generation)
    {
        try { if (generation == _generation) { _operation = null; Signal(); } }
        finally { try { cts.Dispose(); } finally { done.TrySetResult(); } }
    }

    // The technical report of the last clean: what was found, the level, the verification and the
    // saved copy, written like the batch's report.
    public async Task ExportReportAsync(string destination)
    {
        if (Result is null) throw new InvalidOperationException("Clean the file before exporting its report.");
        if (File.Exists(destination)) throw new IOException("Report already exists");
        await BatchSession.WriteReportAsync(destination, new
        {
            sourcePath = SourcePath,
            savedPath = SavedPath,
            cleaningOptions = _cleanedWith,
            error = Error,
            inspection = Result.SourceInspection,
            cleanedInspection = Result.CleanedInspection,
            verification = Verification
        });
    }
}
