/*
 * Integration tests that run the window's single-file session, batch session and watch-folder
 * service against real JPEGs built by ffmpeg and exiftool, so both tools must be on the PATH. Each
 * test instance gets its own temporary directory and its own licence flag. Check reads that flag,
 * so a test can flip it to false, expect a LicenseException and then confirm that no output was
 * written. Background watch work is awaited by polling with Until rather than by events.
 */
using System.Diagnostics;
using System.Text.Json;
using MetaClean.Core;
using MetaClean.Licensing;

namespace MetaClean.Windows.Tests;

// The window's media jobs, joined as the window joins them: one SerializedMediaService over
// MediaService shared by every job, and the licence check handed in. The tests begin behind the
// check (it succeeds), and let it throw to show that a lapse stops a job before a copy is written.
public sealed class MediaJobsTests : IDisposable
{
    /// <summary>
    /// Static, so this one instance lives for the whole run and every test and job in the class
    /// goes through it.
    /// </summary>
    static readonly IMediaService Media = new SerializedMediaService(new MediaService());
    readonly string _dir = Directory.CreateTempSubdirectory("metaclean-windows-").FullName;
    /// <summary>
    /// Volatile so that a Check running on another thread, as the watch service's background work
    /// may, sees the value the test last set.
    /// </summary>
    volatile bool _licensed = true;

    /// <summary>
    /// The throw happens at the call itself, not inside a returned task, but callers that await the
    /// call still observe the LicenseException.
    /// </summary>
    Task Check() => _licensed ? Task.CompletedTask : throw new LicenseException(LicenseError.Inactive);

    /// <summary>
    /// The recursive delete also removes the copies, reports and state files the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    static void Run(string tool, params string[] args)
    {
        // Only stderr is redirected, and it is read to the end before WaitForExit, so a full
        // stderr pipe cannot stall the child while the test waits on it.
        using var process = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A failing tool's stderr goes into the assertion message.
        Assert.True(process.ExitCode == 0, tool + ": " + error);
    }

    // A small JPEG, with a GPS position and an Artist unless plain.
    static string Photo(string path, bool plain = false)
    {
        // The lavfi colour source renders one 32x32 red frame, and -y overwrites any earlier file
        // at the path.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=c=red:s=32x32", "-frames:v", "1", "-fflags", "+bitexact", "-y", path);
        // -overwrite_original edits the file in place instead of leaving a backup copy beside it
        // in the folder.
        if (!plain) Run("exiftool", "-q", "-overwrite_original", "-GPSLatitude=48.85", "-GPSLatitudeRef=N",
            "-GPSLongitude=2.35", "-GPSLongitudeRef=E", "-Artist=Jane Doe", path);
        return path;
    }

    static async Task Until(Func<bool> condition)
    {
        // The condition is checked before each 100 ms delay, so the test fails on the first false
        // check after 600 delays, when waited reaches 60000.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 60_000, "timed out");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task FileSessionCleansWithPrivacyPresetSavesWhereChosenAndExportsReport()
    {
        var preferences = new SaveLocationPreferences(Path.Combine(_dir, "save-location.json"));
        var chosen = Directory.CreateDirectory(Path.Combine(_dir, "copies")).FullName;
        preferences.Set(new CopyDestination(chosen));
        // The destination is passed as a function over the preferences rather than as a fixed
        // folder.
        var session = new FileSession(Media, Check, () => preferences.Destination);

        await session.OpenAsync(Photo(Path.Combine(_dir, "a.jpg")));
        Assert.Equal(SessionPhase.Ready, session.Phase);
        Assert.Contains(session.Inspection!.Metadata, e => e.Category == MetadataCategory.Location);
        session.SelectPreset(CleaningPreset.PrivacyClean);

        _licensed = false;
        // The lapse must stop the job before any copy exists, so the chosen folder stays empty and
        // no result is recorded.
        await Assert.ThrowsAsync<LicenseException>(session.CleanAsync);
        Assert.Empty(Directory.GetFileSystemEntries(chosen));
        Assert.Null(session.Result);

        _licensed = true;
        await session.CleanAsync();
        Assert.True(session.Phase == SessionPhase.Result, session.Error);
        // The copy takes the source name with a clean_ prefix and goes in the chosen folder, not
        // beside the source.
        Assert.Equal(Path.Combine(chosen, "clean_a.jpg"), session.SavedPath);
        Assert.Equal(VerificationStatus.Passed, session.Verification!.Status);
        var copy = await Media.InspectAsync(session.SavedPath!, default);
        Assert.DoesNotContain(copy.Metadata, e => e.Category is MetadataCategory.Location or MetadataCategory.Privacy);

        var report = Path.Combine(_dir, "a-report.json");
        await session.ExportReportAsync(report);
        using var json = JsonDocument.Parse(File.ReadAllText(report));
        Assert.Equal(session.SavedPath, json.RootElement.GetProperty("savedPath").GetString());
        Assert.Equal("passed", json.RootElement.GetProperty("verification").GetProperty("status").GetString());
        // Exporting again to an existing report path throws IOException instead of overwriting it.
        await Assert.ThrowsAsync<IOException>(() => session.ExportReportAsync(report));
    }

    [Fact]
    public async Task BatchScansMixedFolderAppliesPresetsAndCleansSelectedCandidates()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "batch")).FullName;
        Photo(Path.Combine(folder, "gps.jpg"));
        Photo(Path.Combine(folder, "plain.jpg"), plain: true);
        Photo(Path.Combine(folder, "clean_before.jpg"));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not media");
        var batch = new BatchSession(Media, Check, () => new CopyDestination());

        await batch.ScanAsync(folder);
        Assert.Equal(BatchPhase.Ready, batch.Phase);
        var files = batch.Files.ToDictionary(f => f.RelativePath);
        // The text file is left out, but the clean_ photo stays in the list.
        Assert.Equal(3, files.Count); // the .txt is left out
        Assert.Equal(BatchFileState.Candidate, files["gps.jpg"].State);
        Assert.True(files["gps.jpg"].Selected);
        Assert.Equal(BatchFileState.NoTargets, files["plain.jpg"].State);
        Assert.Equal(1, batch.ExcludedPreviousOutputCount);

        // Credentials only finds nothing in these files; going back re-selects the candidate.
        batch.SelectPreset(CleaningPreset.CredentialsOnly);
        Assert.Equal(0, batch.CandidateCount);
        batch.SelectPreset(CleaningPreset.PrivacyClean);
        Assert.Equal(1, batch.SelectedCandidateCount);
        batch.SelectCandidates(false);
        // With every candidate deselected, cleaning is refused outright.
        await Assert.ThrowsAsync<InvalidOperationException>(batch.CleanAsync);
        batch.SelectCandidates(true);

        _licensed = false;
        await Assert.ThrowsAsync<LicenseException>(batch.CleanAsync);
        // A refused batch does not even create the Clean folder.
        Assert.False(Directory.Exists(Path.Combine(folder, "Clean")));

        _licensed = true;
        await batch.CleanAsync();
        Assert.Equal(BatchPhase.Complete, batch.Phase);
        var done = batch.Files.ToDictionary(f => f.RelativePath);
        Assert.True(done["gps.jpg"].State == BatchFileState.Cleaned, done["gps.jpg"].Error);
        Assert.Equal(Path.Combine(folder, "Clean", "clean_gps.jpg"), done["gps.jpg"].OutputPath);
        Assert.Equal(BatchFileState.NoTargets, done["plain.jpg"].State);
        Assert.True(batch.ShowingResults);
    }

    [Fact]
    public async Task WatchFindsNewFilesCleansOnRequestAndKeepsStateAcrossRestart()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "watched")).FullName;
        var state = Path.Combine(_dir, "watch-folders.json");
        Photo(Path.Combine(root, "before.jpg"));
        // Made before the folder is added, moved in while the baseline runs: new despite its age.
        var arriving = Directory.CreateDirectory(Path.Combine(_dir, "arriving")).FullName;
        Photo(Path.Combine(arriving, "during.jpg"));
        // Every instance reads and writes the same state file, so the second one reloads what the
        // first saved; the callback ignores its argument.
        WatchFolderService Create() => new(Media, _ => Check(), state, quiet: TimeSpan.Zero, destination: () => new CopyDestination());
        var watch = Create();
        await watch.StartAsync();
        // The hook runs as the baseline scan visits each directory; at the root it moves in a
        // folder whose photo predates the watch and reports it, so only the notification can mark
        // the photo as new.
        watch.BaselineDirectoryVisited = directory =>
        {
            if (directory != root) return;
            Directory.Move(arriving, Path.Combine(root, "arrived"));
            watch.NotifyCreated(Path.Combine(root, "arrived"));
        };
        await watch.AddRootAsync(root);
        await watch.SetEnabledAsync(true);
        var after = Photo(Path.Combine(_dir, "after.jpg"));
        // The first argument is read before the assignment, so the file moves from the temporary
        // directory into the root and after then holds the new path.
        File.Move(after, after = Path.Combine(root, "after.jpg"));
        var during = Path.Combine(root, "arrived", "during.jpg");

        await Until(() => watch.Pending.Count == 2);
        Assert.Equal([after, during], watch.Pending.Select(f => f.Path));
        var finding = watch.Pending[0];
        // The default detection is the personal details group alone.
        Assert.Equal(["Personal details"], finding.DetectionReasons!);

        _licensed = false;
        await Assert.ThrowsAsync<LicenseException>(() => watch.CleanAsync(after, default, finding));
        Assert.False(Directory.Exists(Path.Combine(root, "Clean")));
        _licensed = true;
        var copy = await watch.CleanAsync(after, default, finding);
        Assert.Equal(Path.Combine(root, "Clean", "clean_after.jpg"), copy);
        Assert.DoesNotContain((await Media.InspectAsync(copy!, default)).Metadata, e => e.Category == MetadataCategory.Privacy);
        // Cleaning a pending file takes it off the list and leaves the other entry.
        Assert.Equal([during], watch.Pending.Select(f => f.Path));
        await watch.DisposeAsync();
        // A save stopped halfway leaves its temporary file beside the intact state.
        File.WriteAllText(state + ".tmp", "{\"Roots\":[");

        await using var restarted = Create();
        await restarted.StartAsync();
        Assert.Equal([root], restarted.Roots.Select(r => r.Path));
        Assert.Equal([during], restarted.Pending.Select(f => f.Path));
        Assert.False(restarted.Paused);

        // A folder whose adding is cancelled before its first scan still has new files found.
        var second = Directory.CreateDirectory(Path.Combine(_dir, "second")).FullName;
        // The token is already cancelled, so adding throws before the first scan, yet the later
        // move shows the root was still kept and watched.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => restarted.AddRootAsync(second, new CancellationToken(true)));
        var late = Photo(Path.Combine(_dir, "late.jpg"));
        File.Move(late, late = Path.Combine(second, "late.jpg"));
        await Until(() => restarted.Pending.Any(f => f.Path == late));
    }

    [Fact]
    public async Task WatchScanLimitPausesTheRoot()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "big")).FullName;
        // Four empty files are one more than the three-entry scan limit set below.
        for (var i = 0; i < 4; i++) File.WriteAllText(Path.Combine(root, $"{i}.jpg"), "");
        await using var watch = new WatchFolderService(Media, _ => Check(), Path.Combine(_dir, "w.json"), maxScanEntries: 3);
        await watch.StartAsync();
        await watch.AddRootAsync(root);
        Assert.True(watch.Paused);
        Assert.StartsWith("Reconciliation reached", watch.Roots.Single().Error);
        // Unpausing throws IOException while the root is still over the limit.
        await Assert.ThrowsAsync<IOException>(() => watch.SetPausedAsync(false));
    }
}
