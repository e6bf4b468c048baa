/*
 * Drives an external document engine through JSON requests and checks every report it returns
 * before using it. RunAsync serialises all calls through one semaphore, writes the request to a
 * temp file and parses stdout; CapabilitiesAsync and InspectAsync validate report shape, while
 * CleanAsync and EditAsync check input against a prior inspection and hand off to ProcessAsync.
 * ProcessAsync has the engine write into a staging folder, cross-checks hashes and ids, then
 * ExportVerifiedCopyAsync copies the result to a destination that must not already exist.
 */
using System.IO;
using System.Text.Json;
using MetaClean.Core;

namespace MetaClean.Windows;

public sealed class DocumentService
{
    readonly IProcessRunner _runner;
    readonly string? _executable;
    /// <summary>
    /// Limits the engine to one run at a time; RunAsync waits on it before any temp work and
    /// releases it in finally.
    /// </summary>
    readonly SemaphoreSlim _serial = new(1);

    public DocumentService(IProcessRunner? runner = null, string? executable = null)
    {
        _runner = runner ?? new ProcessRunner(16777216);
        _executable = executable;
    }

    public static bool Supported(string path) => DocumentFormats.Supports(path);

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    async Task<T> RunAsync<T>(object request, CancellationToken ct)
    {
        await _serial.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tool = _executable ?? new ToolLocator().Locate("metaclean-documents");
            // Each request gets a fresh GUID-named folder, deleted recursively in finally even
            // when the run fails or is cancelled.
            var directory = Path.Combine(Path.GetTempPath(), "MetaClean-Documents", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            ProcessResult result;
            try
            {
                var requestPath = Path.Combine(directory, "request.json");
                await File.WriteAllBytesAsync(requestPath,
                    JsonSerializer.SerializeToUtf8Bytes(request), ct).ConfigureAwait(false);
                result = await _runner.RunAsync(tool,
                    ["--request", requestPath], TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
            }
            finally { Directory.Delete(directory, true); }
            // Stdout is parsed before the exit code is examined, so an error message from the
            // engine can be surfaced; output that is not JSON makes Parse throw.
            using var document = JsonDocument.Parse(result.StandardOutput);
            // The version check comes first: a report with any version other than 1 is rejected
            // even if it also carries an error.
            if (!document.RootElement.TryGetProperty("version", out var version) || version.GetInt32() != 1)
                throw new InvalidOperationException("Unsupported document report version.");
            // A nonzero exit code or a missing or false ok fails with the engine's error.message
            // when present, otherwise with a generic message.
            if (result.ExitCode != 0 || !document.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                throw new InvalidOperationException(document.RootElement.TryGetProperty("error", out var failure) &&
                    failure.TryGetProperty("message", out var message) ? message.GetString() : "Document processing failed.");
            return JsonSerializer.Deserialize<T>(result.StandardOutput, Json) ??
                throw new InvalidOperationException("The document engine returned an empty report.");
        }
        finally { _serial.Release(); }
    }

    public async Task<DocumentCapabilities> CapabilitiesAsync(CancellationToken ct)
    {
        var report = await RunAsync<DocumentCapabilities>(new { version = 1, command = "capabilities" }, ct);
        // Every advertised format must be one DocumentFormats knows and each field needs an id,
        // label and category; an empty format list is rejected.
        if (report.Version != 1 || !report.Ok || report.Formats is null || report.Fields is null ||
            report.Formats.Length == 0 || report.Formats.Any(f => !DocumentFormats.Extensions.Contains(f)) ||
            report.Fields.Any(f => f is null || string.IsNullOrEmpty(f.Id) || f.Label is null || f.Category is null))
            throw new InvalidOperationException("The document engine returned an incomplete capabilities report.");
        return report;
    }

    public async Task<DocumentInspection> InspectAsync(string source, CancellationToken ct)
    {
        var report = await RunAsync<DocumentInspection>(
            new { version = 1, command = "inspect", source }, ct);
        if (!ValidReport(report))
            throw new InvalidOperationException("The document engine returned an incomplete inspection report.");
        return report;
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the length of a SHA-256 hex string; null
    /// fails.
    /// </summary>
    static bool ValidHash(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);

    /// <summary>
    /// Requires a version-1 ok report with all arrays present, a valid source hash, a known format,
    /// and fields with unique non-empty ids, non-null label and value, and one of the eight listed
    /// categories.
    /// </summary>
    static bool ValidReport(DocumentInspection? report) => report is
    {
        Version: 1, Ok: true, Fields: not null, Warnings: not null,
        Blockers: not null, Credentials: not null
    } && ValidHash(report.SourceSha256) && DocumentFormats.Extensions.Contains(report.Format) &&
        report.Fields.All(f => f is not null && !string.IsNullOrEmpty(f.Id) && f.Label is not null &&
            f.Value is not null &&
            f.Category is "credentials" or "descriptive" or "ai" or "privacy" or "content" or "technical" or "custom" or "review") &&
        report.Fields.Select(f => f.Id).Distinct().Count() == report.Fields.Length;

    public async Task<DocumentCleanResult> CleanAsync(string source, string destination,
        DocumentInspection before, string[] selectedIds, CancellationToken ct)
    {
        // All checks run before any engine call: a nonempty selection, a valid report, no
        // blockers, and each id naming an editable field in that report.
        if (selectedIds.Length == 0) throw new InvalidOperationException("Choose at least one detected detail to clean.");
        if (!ValidReport(before)) throw new InvalidOperationException("Invalid document inspection report.");
        if (before.Blockers.Length > 0) throw new InvalidOperationException(string.Join("; ", before.Blockers));
        if (selectedIds.Any(id => !before.Fields.Any(f => f.Id == id && f.Editable)))
            throw new InvalidOperationException("The cleaning selection includes unsupported findings.");
        return await ProcessAsync(source, destination, before, selectedIds, [], ct);
    }

    public async Task<DocumentCleanResult> EditAsync(string source, string destination,
        DocumentInspection before, Dictionary<string, string> edits, CancellationToken ct)
    {
        if (!ValidReport(before)) throw new InvalidOperationException("Invalid document inspection report.");
        if (before.Blockers.Length > 0) throw new InvalidOperationException(string.Join("; ", before.Blockers));
        // Editing is refused unless credentials were reported as absent, the same condition
        // CanSave applies in DocumentSelection.
        if (before.Credentials?.Status != "absent")
            throw new InvalidOperationException("Remove Content Credentials in Clean metadata before editing a copy.");
        // Each edit must target an edit field with no Reason and carry a value different from the
        // current one; an empty dictionary fails too.
        if (edits.Count == 0 || edits.Any(pair => !(before.EditFields ?? []).Any(f =>
                f.Id == pair.Key && f.Reason is null && f.Value != pair.Value)))
            throw new InvalidOperationException("Change at least one supported metadata field before saving.");
        return await ProcessAsync(source, destination, before, [], edits, ct);
    }

    async Task<DocumentCleanResult> ProcessAsync(string source, string destination,
        DocumentInspection before, string[] selectedIds, Dictionary<string, string> edits,
        CancellationToken ct)
    {
        var editing = edits.Count > 0;
        // Process outside the user's volume so a crash leaves no output.
        var staging = Path.Combine(Path.GetTempPath(), "MetaClean-Documents", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // The staged output keeps the source file name inside a unique folder, which is deleted in
        // finally.
        var stagedFile = Path.Combine(staging, Path.GetFileName(source));
        try
        {
            var result = await RunAsync<DocumentCleanResult>(new
            {
                version = 1,
                command = editing ? "edit" : "clean",
                source,
                output = stagedFile,
                expectedSha256 = before.SourceSha256,
                selected = selectedIds,
                edits,
                credentials = new { mode = "keep" }
            }, ct).ConfigureAwait(false);
            // The reply must pass its own verification, carry valid hashes and blocker-free
            // reports, match the inspected source hash, give an output hash equal to After's
            // source hash, list every selected id as removed, and leave none of them in After.
            if (!ValidReport(result.Before) || !ValidReport(result.After) || result.RemovedIds is null ||
                !result.Passed || !ValidHash(result.SourceSha256) || !ValidHash(result.OutputSha256) ||
                result.Before.Blockers.Length > 0 || result.After.Blockers.Length > 0 ||
                result.SourceSha256 != before.SourceSha256 || result.Before.SourceSha256 != before.SourceSha256 ||
                result.OutputSha256 != result.After.SourceSha256 ||
                selectedIds.Except(result.RemovedIds).Any() ||
                result.After.Fields.Any(f => selectedIds.Contains(f.Id)))
                throw new InvalidOperationException("The document copy could not be verified.");
            if (!editing && result.IsEdit)
                throw new InvalidOperationException("The cleaning response unexpectedly contains edits.");
            // For edits, ModifiedValues must match the request exactly, nothing may be removed,
            // each edit field in After must show the new value, and every field not edited must
            // reappear in After unchanged.
            if (editing && (result.ModifiedValues is null || result.ModifiedValues.Count != edits.Count ||
                    result.RemovedIds.Length > 0 ||
                    edits.Any(p => !(result.ModifiedValues.TryGetValue(p.Key, out var saved) &&
                        saved == p.Value && (result.After.EditFields?.FirstOrDefault(f => f.Id == p.Key)?.Value ?? "") == p.Value)) ||
                    before.Fields.Where(f => !edits.ContainsKey(f.Id)).Any(f =>
                        !result.After.Fields.Any(a => a.Id == f.Id && a.Value == f.Value))))
                throw new InvalidOperationException("The requested metadata changes could not be verified.");
            // Both files are re-hashed locally, ignoring hex case, so the engine's claims are
            // checked against the bytes actually on disk.
            if (!string.Equals(await HashAsync(source, ct), before.SourceSha256, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(await HashAsync(stagedFile, ct), result.OutputSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The source changed or the verified output no longer matches its report.");
            await ExportVerifiedCopyAsync(source, stagedFile, destination,
                before.SourceSha256, result.OutputSha256, ct).ConfigureAwait(false);
            return result;
        }
        finally { Directory.Delete(staging, true); }
    }

    internal static async Task ExportVerifiedCopyAsync(string source, string staged,
        string destination, string sourceHash, string outputHash, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var created = false;
        try
        {
            // CreateNew makes the copy fail rather than overwrite an existing file; created is set
            // only after the file is opened, so a pre-existing file is never deleted in catch.
            await using (var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 81920, true))
            {
                created = true;
                await using var input = new FileStream(staged, FileMode.Open,
                    FileAccess.Read, FileShare.Read, 81920, true);
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
            // Hashes are checked again after copying; on a mismatch or any exception, the written
            // destination is deleted before rethrowing.
            if (!string.Equals(await HashAsync(source, ct), sourceHash, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(await HashAsync(destination, ct), outputHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The source or copy changed during export.");
        }
        catch
        {
            if (created) File.Delete(destination);
            throw;
        }
    }

    static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Tries clean_name.ext, then clean_name_2.ext up to _9999 in the source's folder (modified_
    /// when modified), skipping names taken by files or folders; if clean_report.pdf exists,
    /// clean_report_2.pdf is returned.
    /// </summary>
    public static string NextCopy(string source, bool modified = false)
    {
        var directory = Path.GetDirectoryName(source)!;
        var basename = (modified ? "modified_" : "clean_") + Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        for (var i = 1; i < 10000; i++)
        {
            var suffix = i == 1 ? "" : "_" + i;
            var candidate = Path.Combine(directory, basename + suffix + extension);
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        throw new IOException("Could not find a free name for the clean copy.");
    }
}
