/*
 * Cleans metadata from a media file by working on a private copy, then verifies the result before
 * anything can be exported. CleanAsync copies the source into a leased workspace, inspects the
 * copy, plans removals, optionally remuxes with ffmpeg and restores dropped tags, applies exiftool
 * arguments, handles Apple HDR values, then re-inspects and runs Verify. Only a passing result is
 * hashed and registered in the live token map. ExportAsync and DiscardAsync accept a result only
 * while its token maps to the same lease, and they serialise on that lease's gate. ExportAsync
 * writes a partial file, re-checks its hash against the verified one and then moves it into place.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace MetaClean.Core;

public sealed class MediaService : IMediaService
{
    private readonly ExifToolService exif;
    private readonly C2paToolService? c2pa;
    private readonly FfprobeService? probe;
    private readonly FfmpegService? ffmpeg;
    private readonly WorkspaceManager workspaces;
    /// <summary>
    /// Maps each verified result's token to its workspace lease; an entry exists only after
    /// CleanAsync has passed verification, and DiscardAsync removes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WorkspaceLease> live = new();

    public MediaService(ToolLocator? locator = null, IProcessRunner? runner = null, WorkspaceManager? workspaces = null)
    {
        locator ??= new();
        runner ??= new ProcessRunner();
        this.workspaces = workspaces ?? new();
        // exiftool is mandatory because Locate is used; the other three tools use TryLocate and
        // stay null when absent, which later turns their features into warnings or refusals.
        exif = new(locator.Locate("exiftool"), runner);
        var c2paPath = locator.TryLocate("c2patool");
        if (c2paPath is not null) c2pa = new(c2paPath, runner);
        var ffprobePath = locator.TryLocate("ffprobe");
        if (ffprobePath is not null) probe = new(ffprobePath, runner);
        var ffmpegPath = locator.TryLocate("ffmpeg");
        if (ffmpegPath is not null) ffmpeg = new(ffmpegPath, runner);
    }

    public async Task<InspectionReport> InspectAsync(string path, CancellationToken ct)
    {
        ValidatePath(path);
        if (!File.Exists(path)) throw new MetadataException("File does not exist");
        // The same path is passed twice: here the inspected file is the reported source, whereas
        // CleanAsync inspects its copy but reports the original path.
        return await InspectCoreAsync(path, path, ct);
    }

    private async Task<InspectionReport> InspectCoreAsync(string mediaPath, string reportedSourcePath, CancellationToken ct)
    {
        var (metadata, metadataWarnings) = await exif.InspectDetailedAsync(mediaPath, ct);
        // Rejects a file whose detected type disagrees with its extension before any other tool
        // runs on it.
        ValidateDetectedType(metadata, Path.GetExtension(mediaPath));
        var warnings = new List<string>(metadataWarnings);
        CredentialReport credentials;
        if (c2pa is null)
        {
            credentials = new(CredentialStatus.Unknown);
            warnings.Add("c2patool is unavailable; credential state is unknown");
        }
        else
        {
            // Any failure except cancellation is downgraded to an InspectionFailed credential
            // report plus a warning, so inspection still returns a report.
            try { credentials = await c2pa.InspectAsync(mediaPath, ct); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                credentials = new(CredentialStatus.InspectionFailed, DiagnosticMessages: [error.Message]);
                warnings.Add($"C2PA inspection failed: {error.Message}");
            }
        }
        MediaProperties? properties;
        if (probe is null)
        {
            properties = null;
            warnings.Add("ffprobe is unavailable; media properties were not inspected");
        }
        else
        {
            // As with C2PA, a probe failure leaves the properties null with a warning, while
            // cancellation still propagates.
            try { properties = await probe.InspectAsync(mediaPath, ct); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                properties = null;
                warnings.Add($"Media property inspection failed: {error.Message}");
            }
        }
        return new(reportedSourcePath, metadata, credentials, WithPictureSize(properties, metadata, mediaPath), warnings);
    }

    /// <summary>For files whose picture data is checked, the Composite ImageSize stamp takes precedence over the
    /// probed dimensions; other files keep the probed properties unchanged.</summary>
    public static MediaProperties? WithPictureSize(MediaProperties? properties, IReadOnlyList<MetadataEntry> metadata, string path)
    {
        if (properties is null || !MediaFormats.ChecksPictureData(path)) return properties;
        // The stamp is split on 'x', so a value of "4032x3024" yields width 4032 and height 3024.
        // Any other shape or a non-numeric part leaves the probed properties as they are.
        var stamp = metadata.FirstOrDefault(e => e.Group == "Composite" && e.Tag == "ImageSize")?.DisplayValue.Split('x');
        return stamp is not null && stamp.Length == 2 && int.TryParse(stamp[0], out var width) && int.TryParse(stamp[1], out var height)
            ? properties with { Width = width, Height = height }
            : properties;
    }

    public async Task<VerifiedCleanResult> CleanAsync(string path, CleaningOptions options, IProgress<ProcessingStage>? progress, CancellationToken ct)
    {
        ValidatePath(path);
        if (!File.Exists(path)) throw new MetadataException("File does not exist");
        progress?.Report(ProcessingStage.Inspecting);
        // Times the whole clean so each stage log and the final or failure log carry elapsed
        // milliseconds.
        var clock = Stopwatch.StartNew();
        void Stage(ProcessingStage stage)
        {
            progress?.Report(stage);
            ToolLog.Write($"clean {stage} at {clock.ElapsedMilliseconds} ms");
        }
        ToolLog.Write($"clean start: {Path.GetExtension(path).ToLowerInvariant()} {new FileInfo(path).Length / 1048576} MB, credentials={options.RemoveCredentials}");
        var lease = workspaces.Create();
        var token = Guid.NewGuid();
        // The working copy keeps the source's file name inside the fresh workspace, so its
        // extension drives the same format checks as the source.
        var work = Path.Combine(lease.Path, Path.GetFileName(path));
        try
        {
            Stage(ProcessingStage.PreparingCopy);
            // FileMode.CreateNew makes the copy fail rather than overwrite a file already in the
            // workspace.
            await using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var output = new FileStream(work, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await input.CopyToAsync(output, ct);
            // The copy is inspected but the report names the original path, which later lets
            // ExportAsync refuse to overwrite the source.
            var before = await InspectCoreAsync(work, path, ct);
            var plan = CleaningPlanner.Plan(path, options, before.Metadata);
            if (options.RemoveCredentials && c2pa is null) throw new MetadataException("c2patool is required to verify credential removal");
            if (plan.RequiresSoftwareRemux && ffmpeg is null) throw new MetadataException("ffmpeg is required to remove video encoder metadata");
            // Remuxing without credential removal is allowed only when the source is confirmed
            // Absent; Unknown, Present or InspectionFailed all stop here.
            if (plan.RequiresSoftwareRemux && !options.RemoveCredentials && before.Credentials.Status != CredentialStatus.Absent)
                throw new MetadataException("Video software removal may discard credentials; select credential removal or use a file confirmed to have none");
            // Without probed properties the final property comparison could never pass, so
            // cleaning stops before any tool writes.
            if (before.Properties is null) throw new MetadataException("Cannot clean without media property inspection");
            // These baselines (ICC bytes, picture-data hash, maker-note block) are read before any
            // write so Verify and the HDR steps can compare against the untouched copy.
            var oldIcc = await exif.ReadIccAsync(work, ct);
            var expectedImageHash = MediaFormats.ChecksPictureData(path) ? await exif.ImageDataHashAsync(work, ct) : null;
            var maker = plan.RestoresHdrValues ? await exif.MakerNoteBlockAsync(work, ct) : null;
            Stage(ProcessingStage.Cleaning);
            if (plan.RequiresSoftwareRemux)
            {
                // Identities present before the remux, used to tell which tags ffmpeg introduced.
                var originalIdentities = before.Metadata.Select(e => e.Identity).ToHashSet();
                var remuxed = Path.Combine(lease.Path, $"remuxed-{token:N}" + Path.GetExtension(path));
                // The final argument is true when any Track-group tag is classed as a colour
                // profile.
                await ffmpeg!.RemoveSoftwareMetadataAsync(work, remuxed, ct, before.Metadata.Any(e => e.Group.StartsWith("Track", StringComparison.OrdinalIgnoreCase) && e.Category == MetadataCategory.ColorProfile));
                File.Delete(work);
                // The remuxed file replaces the working copy under the same name, so later steps
                // keep using work.
                File.Move(remuxed, work);
                var afterCodec = await exif.InspectAsync(work, ct);
                // Plans with every option enabled on the remuxed file and keeps only targets
                // absent from the original, i.e. tags the remux added; each becomes "-Group:Tag=",
                // which clears that tag.
                var restoreCodecHandlers = CleaningPlanner.Plan(work, CleaningOptions.All, afterCodec).Targets
                    .Where(t => !originalIdentities.Contains(t.Identity)).Select(t => $"-{t.Identity.Group}:{t.Identity.Tag}=").ToArray();
                await exif.ApplyAsync(restoreCodecHandlers, work, ct);
                var selected = plan.Targets.Select(t => t.Identity).ToHashSet();
                // Tags the remux dropped are copied back from the untouched source, except selected
                // targets, technical facts (file facts, derived values and container structure that
                // any write changes, so they are neither copied back nor compared) and the colour,
                // orientation and maker-note categories, which have their own steps and checks.
                // Ordinal sorting keeps the argument list deterministic.
                var restore = before.Metadata
                    .Where(e => !selected.Contains(new(e.Group, e.Tag))
                        && e.Category is not (MetadataCategory.Technical or MetadataCategory.ColorProfile or MetadataCategory.Orientation
                            or MetadataCategory.MakerNote))
                    .Select(e => $"-{e.Group}:{e.Tag}").Distinct(StringComparer.Ordinal).OrderBy(tag => tag, StringComparer.Ordinal).ToArray();
                // The list is copied from the original source path, not from the working copy the
                // remux has already rewritten.
                if (restore.Length > 0) await exif.ApplyAsync(["-tagsFromFile", path, ..restore], work, ct);
            }
            // The planned removals are applied after any remux and restoration, so tags copied
            // back cannot reintroduce a selected target.
            await exif.ApplyAsync(plan.ExifArguments, work, ct);
            double? writtenHdr = null;
            // Each condition must hold in turn: a maker note was captured, the policy prefers the
            // standard form, the file is HEIF with an older Apple gain map, values and headroom
            // can be derived, and conversion returns bytes. Any null result skips the rewrite.
            if (maker is not null && HdrPolicy.PrefersStandardForm && MediaFormats.IsHeif(path)
                && HdrGainMapConverter.HasOlderAppleGainMap(before.Metadata)
                && AppleHdrValues.Values(maker) is (var scale, var denominator)
                && HdrGainMapConverter.HeadroomStops(scale, denominator) is { } standardHeadroom
                && await File.ReadAllBytesAsync(work, ct) is { } gainMap
                && HdrGainMapConverter.ConvertAppleGainMapToIso(gainMap, standardHeadroom) is { } redeclared)
            {
                // The whole file is replaced by the converted bytes, and the headroom written is
                // remembered for Verify.
                await File.WriteAllBytesAsync(work, redeclared, ct);
                writtenHdr = standardHeadroom;
                ToolLog.Write("HDR layer redeclared in the standard form");
            }
            // Runs only when no standard-form rewrite happened; the minimal maker note is carried
            // in a temporary TIFF so exiftool can copy MakerNotes from it.
            if (!writtenHdr.HasValue && maker is not null && AppleHdrValues.MinimalMakerNote(maker) is { } minimal)
            {
                var values = Path.Combine(lease.Path, $"hdr-values-{token:N}.tiff");
                await File.WriteAllBytesAsync(values, AppleHdrValues.CarrierTiff(minimal), ct);
                // The carrier file is deleted even when the copy fails.
                try { await exif.ApplyAsync(["-tagsFromFile", values, "-MakerNotes"], work, ct); }
                finally { File.Delete(values); }
            }
            Stage(ProcessingStage.Verifying);
            // The staged file is opened with FileShare.Read before verification, so other handles
            // cannot write to it while it is open, and the hash taken later reads this same stream
            // from its start.
            await using var staged = new FileStream(work, FileMode.Open, FileAccess.Read, FileShare.Read);
            var after = await InspectCoreAsync(work, work, ct);
            var newIcc = await exif.ReadIccAsync(work, ct);
            (string Original, string Upgraded)? newImageHash = expectedImageHash is null ? null : (expectedImageHash, await exif.ImageDataHashAsync(work, ct));
            // When the standard description cannot be read back, NaN is passed; NaN minus any
            // value is never below 0.0001, so the HDR check fails.
            double? newStandardHdr = writtenHdr is null ? null : HdrGainMapConverter.IsoGainMapStops(await File.ReadAllBytesAsync(work, ct)) ?? double.NaN;
            // Positionally, writtenHdr fills Verify's standardHdr parameter and the value read
            // back fills its writtenHdr parameter.
            var report = Verify(before, after, plan, oldIcc, newIcc, newImageHash, writtenHdr, newStandardHdr);
            if (report.Status != VerificationStatus.Passed) throw new VerificationFailedException(report, before, after);
            var hash = await SHA256.HashDataAsync(staged, ct);
            var result = new VerifiedCleanResult(work, lease.Path, token, hash, before, after, report);
            // The result is registered only after verification and hashing; a collision throws and
            // the catch below deletes the workspace.
            if (!live.TryAdd(token, lease)) throw new MetadataException("Workspace token collision");
            ToolLog.Write($"clean finished: {report.Status} in {clock.ElapsedMilliseconds} ms");
            return result;
        }
        catch (Exception failure)
        {
            ToolLog.Write($"clean failed after {clock.ElapsedMilliseconds} ms: {failure.GetType().Name}: {failure.Message}");
            // Disposal and deletion run off the calling thread; the bare throw then rethrows the
            // original failure.
            await Task.Run(() => { lease.Dispose(); workspaces.Delete(lease.Path); });
            throw;
        }
    }

    public async Task<string> ExportAsync(VerifiedCleanResult result, string destination, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(result);
        ValidatePath(destination);
        // The first lookup only finds the lease whose gate to wait on; the state is checked again
        // once the gate is held.
        if (!live.TryGetValue(result.Token, out var lease)) throw new MetadataException("Verified staged artifact is missing or unmanaged");
        await lease.Gate.WaitAsync(ct);
        try
        {
            // Rechecked under the gate because DiscardAsync may have removed or replaced the token
            // while this call waited, and the staged file or workspace path must still match the
            // result.
            if (result.Verification.Status != VerificationStatus.Passed || !live.TryGetValue(result.Token, out var currentLease)
                || !ReferenceEquals(currentLease, lease) || lease.Path != result.WorkspacePath || !File.Exists(result.StagedPath))
                throw new MetadataException("Verified staged artifact is missing or unmanaged");
            var source = CanonicalPath(result.SourceInspection.SourcePath);
            var target = Path.GetFullPath(destination);
            // Both sides are resolved through symbolic links and compared case-insensitively, so a
            // link that points at the source is also refused.
            if (string.Equals(source, CanonicalPath(destination), StringComparison.OrdinalIgnoreCase)) throw new MetadataException("Cannot overwrite the source");
            if (!Directory.Exists(Path.GetDirectoryName(target))) throw new MetadataException("Destination directory does not exist");
            if (File.Exists(target)) throw new MetadataException("Destination already exists");
            // A random suffix plus CreateNew keeps the partial file from colliding with any
            // existing file.
            var partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                await using (var input = new FileStream(result.StagedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await input.CopyToAsync(output, ct);
                    await output.FlushAsync(ct);
                }
                ct.ThrowIfCancellationRequested();
                // The copy is re-hashed from disk and must equal the hash taken at verification; a
                // staged file changed since then is refused.
                await using (var copied = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read))
                    if (!(await SHA256.HashDataAsync(copied, ct)).SequenceEqual(result.VerifiedHash)) throw new MetadataException("Staged artifact changed after verification");
                // overwrite: false makes the move fail if the destination appeared after the
                // earlier existence check.
                File.Move(partial, target, overwrite: false);
                return target;
            }
            finally { try { File.Delete(partial); } catch (IOException) { } }
        }
        finally { lease.Gate.Release(); }
    }

    public async Task DiscardAsync(VerifiedCleanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // An unknown or already discarded token returns quietly, so repeated calls are harmless.
        if (!live.TryGetValue(result.Token, out var lease)) return;
        await lease.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only the lease still registered under this token is deleted, and the token is
            // removed after the workspace is gone.
            if (live.TryGetValue(result.Token, out var current) && ReferenceEquals(current, lease))
            {
                await Task.Run(() => { lease.Dispose(); workspaces.Delete(lease.Path); }).ConfigureAwait(false);
                live.TryRemove(result.Token, out _);
            }
        }
        finally { lease.Gate.Release(); }
    }

    /// <summary>
    /// Without an argument, workspaces older than one day are cleaned.
    /// </summary>
    public void CleanupStaleWorkspaces(TimeSpan? olderThan = null) => workspaces.CleanupStale(olderThan ?? TimeSpan.FromDays(1));

    /// <summary>
    /// Rebuilds the path one component at a time; when a component is a link, its final target is
    /// resolved and canonicalised recursively, and the walk continues from there. For example, with
    /// /a/l linking to /x/y, /a/l/f.jpg becomes /x/y/f.jpg.
    /// </summary>
    private static string CanonicalPath(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var current = root;
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            // Components that do not exist are kept as written, so a destination that is not
            // created yet still canonicalises.
            var item = Directory.Exists(current) ? (FileSystemInfo)new DirectoryInfo(current) : new FileInfo(current);
            if (!item.Exists || item.LinkTarget is null) continue;
            var resolved = item.ResolveLinkTarget(true) ?? throw new MetadataException("Could not resolve reparse-point path");
            current = CanonicalPath(resolved.FullName);
        }
        return current;
    }

    private static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new MetadataException("Only fully qualified local file paths are supported");
        // The colon at index 1 of a drive path is allowed, but any later colon is rejected, so
        // C:\p\f.jpg passes while C:\p\f.jpg:s fails.
        if (OperatingSystem.IsWindows() && (path.StartsWith(@"\\") || path.StartsWith("//") || path.StartsWith(@"\\?\") || path.StartsWith(@"\\.\")
            || (path.Length > 2 && path[2..].Contains(':'))))
            throw new MetadataException("Network, device and alternate-stream paths are unsupported");
        // Checked again after links are resolved, because a local-looking path can lead to a
        // network location.
        if (OperatingSystem.IsWindows() && CanonicalPath(path) is var resolved && (resolved.StartsWith(@"\\") || resolved.StartsWith("//")))
            throw new MetadataException("Network and device locations are unsupported");
        if (!CleaningPlanner.SupportedExtensions.Contains(Path.GetExtension(path))) throw new MetadataException("Unsupported file type");
    }

    private static void ValidateDetectedType(IReadOnlyList<MetadataEntry> metadata, string extension)
    {
        // Takes the first File:FileType entry, uppercased; when none exists, null is passed on and
        // the message says "unknown media".
        var detected = metadata.FirstOrDefault(e => e.Group.Equals("File", StringComparison.OrdinalIgnoreCase) &&
            e.Tag.Equals("FileType", StringComparison.OrdinalIgnoreCase))?.DisplayValue.ToUpperInvariant();
        if (!MediaFormats.DetectedTypeMatches(detected, extension))
            throw new MetadataException($"Extension {extension} contains {detected ?? "unknown media"}");
    }

    public static VerificationReport Verify(InspectionReport before, InspectionReport after, CleaningPlan plan, byte[] oldIcc, byte[] newIcc,
        (string Original, string Upgraded)? picture = null, double? standardHdr = null, double? writtenHdr = null)
    {
        var checks = new List<VerificationCheck>();
        var afterMap = after.Metadata.ToLookup(e => e.Identity);
        // A target fails if any entry with its identity remains after cleaning, unless the target
        // expects AbsentOrCanonicalZero and the remaining value trims to a ClearedDate match.
        var failed = plan.Targets.Where(t => afterMap[t.Identity].Any(e =>
            t.Expectation != RemovalExpectation.AbsentOrCanonicalZero || !MetadataEntry.ClearedDate.IsMatch(e.DisplayValue.Trim()))).ToArray();
        checks.Add(new("Remove selected metadata", failed.Length == 0, failed.Length == 0
            ? $"All {plan.Targets.Count} targeted tags are absent or canonically cleared"
            : $"Still present: {string.Join(", ", failed.Select(t => $"{t.Identity.Group}:{t.Identity.Tag}"))}"));
        static bool Match(IEnumerable<MetadataEntry> left, IEnumerable<MetadataEntry> right)
            => CanonicalSet(left).SequenceEqual(CanonicalSet(right));
        if (plan.RemoveCredentials)
            checks.Add(new("Remove embedded credentials", after.Credentials.Status == CredentialStatus.Absent,
                $"Post-clean C2PA status: {after.Credentials.Status}"));
        else
        {
            // Unknown status on either side always fails. Otherwise status, manifest count and
            // active manifest must agree, and unless credentials were absent, both raw JSON
            // documents must exist and canonicalise to the same text.
            var credentialsMatch = before.Credentials.Status != CredentialStatus.Unknown
                && after.Credentials.Status != CredentialStatus.Unknown
                && before.Credentials.Status == after.Credentials.Status
                && before.Credentials.ManifestCount == after.Credentials.ManifestCount
                && before.Credentials.ActiveManifest == after.Credentials.ActiveManifest
                && (before.Credentials.Status == CredentialStatus.Absent
                    || before.Credentials.RawJson is not null && after.Credentials.RawJson is not null
                        && CanonicalJson(before.Credentials.RawJson) == CanonicalJson(after.Credentials.RawJson));
            checks.Add(new("Preserve unselected credentials", credentialsMatch,
                 credentialsMatch ? "Credential state matches" : "Credential state changed"));
        }
        checks.Add(new("Preserve ICC profile bytes", newIcc.SequenceEqual(oldIcc), newIcc.SequenceEqual(oldIcc) ? "ICC bytes match" : "ICC bytes changed"));
        var planned = plan.Targets.Select(t => t.Identity).ToHashSet();
        // When HDR values are compared, maker-note entries and QuickTime:ColorProfiles are left
        // out of the colour-profile comparison.
        bool colorProfile(MetadataEntry e) => e.Category == MetadataCategory.ColorProfile && !planned.Contains(e.Identity)
            && (standardHdr is null || !(e.IsMakerNote || (e.Group == "QuickTime" && e.Tag == "ColorProfiles")));
        var colorProfilesMatch = Match(before.Metadata.Where(colorProfile), after.Metadata.Where(colorProfile));
        checks.Add(new("Preserve color profile tags", colorProfilesMatch,
            colorProfilesMatch ? "Color profile tags match" : $"Changed identities: {DescribeMetadataDelta(before.Metadata.Where(colorProfile), after.Metadata.Where(colorProfile))}"));
        var orientationMatch = Match(before.Metadata.Where(e => e.Category == MetadataCategory.Orientation),
            after.Metadata.Where(e => e.Category == MetadataCategory.Orientation));
        checks.Add(new("Preserve orientation tags", orientationMatch, orientationMatch ? "Orientation tags match" : "Orientation tags changed"));
        var ids = plan.Targets.Select(t => t.Identity).ToHashSet();
        var targetsXmp = ids.Any(id => id.Group.StartsWith("XMP", StringComparison.OrdinalIgnoreCase));
        // Groups whose ThumbnailImage is targeted; only in those groups are thumbnail length and
        // offset ignored.
        var thumbnailGroups = ids.Where(id => id.Tag.Equals("ThumbnailImage", StringComparison.OrdinalIgnoreCase))
            .Select(id => id.Group).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Thumbnail length and offset, strip and tile offsets, and the XMP toolkit tag when XMP is
        // targeted are ignored, because rewriting the file may legitimately move or restamp them.
        // Technical facts (file facts, derived values, container structure) change with any write
        // and are not compared; colour and orientation tags have checks of their own.
        bool unselected(MetadataEntry e) => !ids.Contains(e.Identity) && !(thumbnailGroups.Contains(e.Group) && e.Tag is "ThumbnailLength" or "ThumbnailOffset")
            && e.Category is not (MetadataCategory.Technical or MetadataCategory.ColorProfile or MetadataCategory.Orientation or MetadataCategory.MakerNote)
            && !e.Tag.Equals("StripOffsets", StringComparison.OrdinalIgnoreCase) && !e.Tag.Equals("TileOffsets", StringComparison.OrdinalIgnoreCase)
            && !(targetsXmp && e.Group.Equals("XMP-x", StringComparison.OrdinalIgnoreCase) && e.Tag.Equals("XMPToolkit", StringComparison.OrdinalIgnoreCase));
        var unselectedMatch = Match(before.Metadata.Where(unselected), after.Metadata.Where(unselected));
        checks.Add(new("Preserve unselected metadata", unselectedMatch,
            unselectedMatch ? "Unselected conventional metadata matches" : $"Changed identities: {DescribeMetadataDelta(before.Metadata.Where(unselected), after.Metadata.Where(unselected))}"));
        if (picture is { } compared)
        {
            // An empty original hash never counts as a match, so unreadable picture data fails the
            // check even if both hashes are empty.
            var same = compared.Original.Length > 0 && compared.Original == compared.Upgraded;
            checks.Add(new("Keep the picture unchanged", same, same ? "The stored picture data is identical to the original's"
                : compared.Original.Length == 0 || compared.Upgraded.Length == 0 ? "The picture data could not be read for comparison" : "The stored picture data changed"));
        }
        if (standardHdr is { } declared)
        {
            // declared is the headroom written during cleaning and written is the value read back;
            // they must agree within 0.0001 stops.
            var kept = writtenHdr is { } written && Math.Abs(written - declared) < 0.0001;
            checks.Add(new("Keep the HDR look", kept, kept ? FormattableString.Invariant($"The brightness layer is declared in the standard form ({declared:F2} stops); its data is unchanged")
                : "The standard HDR description could not be read back"));
        }
        // The still-image rule is chosen from the source extension, not from the probed format.
        var stillImage = Path.GetExtension(before.SourcePath).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png";
        var same2 = SameProperties(before.Properties, after.Properties, stillImage);
        checks.Add(new("Compare media properties", same2, same2 ? "Reported media properties match; this does not prove content equality" : "Media property comparison unavailable or changed"));
        // The report passes only if every check passes; otherwise the summary joins each failed
        // check's name and detail.
        var status = checks.All(c => c.Passed) ? VerificationStatus.Passed : VerificationStatus.Failed;
        return new(status, checks, status == VerificationStatus.Passed ? "All requested removals and preservation checks passed" :
            string.Join("; ", checks.Where(c => !c.Passed).Select(c => $"{c.Name}: {c.Detail}")));
    }

    private static string DescribeMetadataDelta(IEnumerable<MetadataEntry> before, IEnumerable<MetadataEntry> after)
    {
        // An identity that appears more than once on a side is compared by all its values in order.
        var left = before.GroupBy(e => e.Identity).ToDictionary(g => g.Key, g => string.Join("\n", g.Select(e => Canonical(e.Value))));
        var right = after.GroupBy(e => e.Identity).ToDictionary(g => g.Key, g => string.Join("\n", g.Select(e => Canonical(e.Value))));
        // An identity missing on either side, or with different joined values, is reported; at
        // most eight names are listed.
        var changed = left.Keys.Union(right.Keys)
            .Where(k => !left.TryGetValue(k, out var a) || !right.TryGetValue(k, out var b) || a != b)
            .Take(8).Select(k => $"{k.Group}:{k.Tag}").ToArray();
        return string.Join(", ", changed);
    }

    private static string CanonicalJson(string json)
    {
        // Invalid JSON becomes "INVALID:" plus the raw text, so two identical invalid documents
        // still compare equal while any difference fails.
        try { using var document = JsonDocument.Parse(json); return Canonical(document.RootElement); }
        catch (JsonException) { return "INVALID:" + json; }
    }
    /// <summary>
    /// Entries become Group:Tag=canonical value strings sorted ordinally, so input order does not
    /// affect Match.
    /// </summary>
    private static IEnumerable<string> CanonicalSet(IEnumerable<MetadataEntry> entries)
        => entries.Select(e => $"{e.Group}:{e.Tag}={Canonical(e.Value)}").Order(StringComparer.Ordinal);

    /// <summary>
    /// Object properties are sorted by name while array order is kept, so {"b":1,"a":2} and
    /// {"a":2,"b":1} both yield {"a":2,"b":1}.
    /// </summary>
    private static string Canonical(JsonElement x) => x.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", x.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => JsonSerializer.Serialize(p.Name) + ":" + Canonical(p.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", x.EnumerateArray().Select(Canonical)) + "]",
        _ => x.GetRawText()
    };

    private static bool SameProperties(MediaProperties? a, MediaProperties? b, bool stillImage)
    {
        // Equal stream counts are required first, because Zip below stops at the shorter list and
        // would otherwise skip extra streams.
        if (a is null || b is null || a.Width != b.Width || a.Height != b.Height || a.VideoCodec != b.VideoCodec || a.AudioCodec != b.AudioCodec || a.Streams.Count != b.Streams.Count) return false;
        // JPEG and PNG hold a single still picture: compare the container identity and the streams, ignoring their timing.
        if (stillImage)
        {
            // A JPEG may be reported as image2 or jpeg_pipe and a PNG as image2 or png_pipe; any
            // other codec gets an empty set, so the comparison fails.
            var pictureIdentities = a.VideoCodec == "mjpeg" ? new[] { "image2", "jpeg_pipe" }
                : a.VideoCodec == "png" ? new[] { "image2", "png_pipe" }
                : Array.Empty<string>();
            return pictureIdentities.Contains(a.Format) && pictureIdentities.Contains(b.Format)
                && a.Streams.Zip(b.Streams).All(pair => pair.First with { StartTime = null, Duration = null } == pair.Second with { StartTime = null, Duration = null });
        }
        // Non-still media must match format, duration and every stream record exactly.
        return a.Format == b.Format && a.DurationSeconds == b.DurationSeconds && a.AudioCodec == b.AudioCodec
            && a.Streams.Zip(b.Streams).All(pair => pair.First == pair.Second);
    }
}
