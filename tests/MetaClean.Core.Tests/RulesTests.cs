/*
 * Unit tests for the core helpers. ProcessRunner is checked for arguments, environment overrides,
 * binary input and output, exit codes, timeouts, cancellation and an output size limit.
 * ToolLocator is checked for its search order, WorkspaceManager for its lease life cycle and
 * delete guards, and FfprobeService.Parse against fixed ffprobe JSON. The process tests drive
 * /bin/sh, so they need a POSIX shell.
 */
using System.Diagnostics;
using System.Text;
using MetaClean.Core;

namespace MetaClean.Core.Tests;

public class ProcessRunnerTests
{
    [Fact]
    public async Task PassesArgumentsInputAndEnvironmentAndReturnsFailures()
    {
        // The variable is set in this process so the test can show that a null value in the
        // override dictionary removes an inherited variable.
        Environment.SetEnvironmentVariable("METACLEAN_TEST_DROP", "set");
        // "sh" becomes $0 and the empty string becomes $1, so an empty argument must survive. cat
        // copies the input bytes 0 and 255 to stdout after the printed text, and the script exits
        // with 3.
        var result = await new ProcessRunner().RunAsync("/bin/sh",
            ["-c", "printf '[%s][%s][%s]' \"$1\" \"$METACLEAN_TEST_DROP\" \"$METACLEAN_TEST_SET\"; cat; echo oops >&2; exit 3", "sh", ""],
            TimeSpan.FromSeconds(20), CancellationToken.None,
            new Dictionary<string, string?> { ["METACLEAN_TEST_DROP"] = null, ["METACLEAN_TEST_SET"] = "v" }, [0, 255]);
        // A non-zero exit code comes back in the result instead of being thrown.
        Assert.Equal(3, result.ExitCode);
        // The expected bytes are "[]" for the empty argument, "[]" for the removed variable and
        // "[v]" for the added one. Then come the two input bytes, compared raw so that 255 passes
        // through untouched by any text decoding.
        Assert.Equal([.. Encoding.ASCII.GetBytes("[][][v]"), 0, 255], result.StandardOutput);
        Assert.Equal("oops", result.ErrorText.Trim());
    }

    [Fact]
    public async Task TimeoutKillsTheProcessTreeWithoutCancelling()
    {
        var clock = Stopwatch.StartNew();
        // The background sleep keeps stdout open: the run ends only if the whole tree is killed.
        var error = await Assert.ThrowsAsync<MetadataException>(() => new ProcessRunner().RunAsync("/bin/sh",
            ["-c", "sleep 30 & sleep 30; wait"], TimeSpan.FromMilliseconds(300), CancellationToken.None));
        Assert.Contains("did not finish", error.Message);
        // Ten seconds is far below the 30-second sleeps, so passing shows the processes were
        // killed rather than waited for.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
        // An orphaned grandchild outside the tree still holds stdout open: the timeout ends the wait anyway.
        clock.Restart();
        // The subshell starts sleep in the background and exits at once, so the sleep lives
        // outside the shell's tree while still holding stdout. The shell exits 0, yet the run must
        // throw.
        await Assert.ThrowsAsync<MetadataException>(() => new ProcessRunner().RunAsync("/bin/sh",
            ["-c", "(sleep 6 &); exit 0"], TimeSpan.FromSeconds(1), CancellationToken.None));
        // Four seconds allows for the one-second timeout plus slack, and is still short of the
        // six-second sleep.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(4));
    }

    [Fact]
    public async Task CancellationAndOversizedOutputStopTheRun()
    {
        // The token fires after 300 ms while the 30-second timeout is far off, so cancellation
        // alone must end this run.
        using var cancel = new CancellationTokenSource(300);
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ProcessRunner().RunAsync("/bin/sh",
            ["-c", "sleep 30 & sleep 30; wait"], TimeSpan.FromSeconds(30), cancel.Token));
        // The constructor argument is an output limit in bytes. 5000 zero bytes exceed 1000, so
        // the run is stopped with a MetadataException.
        var error = await Assert.ThrowsAsync<MetadataException>(() => new ProcessRunner(1000).RunAsync("/bin/sh",
            ["-c", "head -c 5000 /dev/zero"], TimeSpan.FromSeconds(30), CancellationToken.None));
        Assert.Contains("more than 1000 bytes", error.Message);
    }
}

public class ToolLocatorTests
{
    [Fact]
    public void PrefersTheBundledToolThenSearchesPath()
    {
        using var media = new Media();
        var app = Directory.CreateDirectory(media.Path("app")).FullName;
        var bin = Directory.CreateDirectory(media.Path("bin")).FullName;
        var other = Directory.CreateDirectory(media.Path("other")).FullName;
        string Tool(string folder, string name, bool executable = true)
        {
            var file = Path.Combine(folder, name);
            File.WriteAllText(file, "#!/bin/sh\n");
            // On Unix the file must carry the execute bit to count as a tool; on Windows the mode
            // is left alone.
            if (executable && !OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return file;
        }
        var bundled = Tool(app, "exiftool");
        Tool(bin, "exiftool");
        Tool(bin, "ffmpeg", executable: false);
        var ffmpeg = Tool(other, "ffmpeg");
        // The search path holds bin, an empty entry and other, so the empty entry must be
        // tolerated. The app folder passed first is checked before any path entry.
        var locator = new ToolLocator(app, string.Join(Path.PathSeparator, bin, "", other));
        // exiftool exists in both app and bin, and the app copy wins.
        Assert.Equal(bundled, locator.Locate("exiftool"));
        // The ffmpeg in bin lacks the execute bit, so the search moves on to other.
        Assert.Equal(ffmpeg, locator.TryLocate("ffmpeg"));
        // TryLocate returns null for a missing tool, where Locate throws with a message.
        Assert.Null(locator.TryLocate("c2patool"));
        Assert.Equal("c2patool was not found", Assert.Throws<MetadataException>(() => locator.Locate("c2patool")).Message);
    }
}

public class WorkspaceTests
{
    [Fact]
    public async Task LeaseLifeCycle()
    {
        using var media = new Media();
        var manager = media.Workspaces;
        var lease = manager.Create();
        // Each workspace folder is named by a GUID in "N" form, which is 32 hex digits without
        // hyphens.
        Assert.True(Guid.TryParseExact(Path.GetFileName(lease.Path), "N", out _));
        Assert.Equal(Path.Combine(media.Folder, "workspaces"), Path.GetDirectoryName(lease.Path));
        // This marker file with exactly these bytes is what marks a folder as owned; the stranger
        // below fails the check because its content differs.
        Assert.Equal("MetaClean workspace v1"u8.ToArray(), File.ReadAllBytes(Path.Combine(lease.Path, ".metaclean-owned")));
        // A held lease survives stale cleanup; after Dispose the gate still works and cleanup takes it.
        manager.CleanupStale(TimeSpan.Zero);
        Assert.True(Directory.Exists(lease.Path));
        await lease.Gate.WaitAsync();
        lease.Dispose();
        // A second Dispose must not throw.
        lease.Dispose();
        // The gate stays usable after Dispose, so releasing it here must not throw.
        lease.Gate.Release();
        manager.CleanupStale(TimeSpan.Zero);
        Assert.False(Directory.Exists(lease.Path));
        // Deleting a workspace that is already gone does not throw.
        manager.Delete(lease.Path);
        // Only an owned workspace directly under the root is deleted.
        var stranger = Directory.CreateDirectory(Path.Combine(media.Folder, "workspaces", Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(stranger, ".metaclean-owned"), "something else");
        Assert.Throws<MetadataException>(() => manager.Delete(stranger));
        // The test folder is the root's parent, not a workspace directly under the root, so it is
        // refused.
        Assert.Throws<MetadataException>(() => manager.Delete(media.Folder));
        manager.CleanupStale(TimeSpan.Zero);
        // Cleanup also leaves a folder alone when its marker content does not match.
        Assert.True(Directory.Exists(stranger));
        var second = manager.Create();
        second.Dispose();
        // Delete removes the folder of a lease that has been disposed but not cleaned up.
        manager.Delete(second.Path);
        Assert.False(Directory.Exists(second.Path));
    }
}

public class FfprobeParseTests
{
    [Fact]
    public void ReadsFormatFirstStreamsAndRotation()
    {
        // The audio stream comes first and a second video stream follows the first one, so the
        // top-level codec, size and rotation values must each come from the first stream of their
        // type.
        var json = """
            {"streams":[
              {"index":0,"codec_name":"aac","codec_type":"audio","sample_rate":"44100","channels":1,"channel_layout":"mono","time_base":"1/44100","duration":"1.000000"},
              {"index":1,"codec_name":"h264","codec_type":"video","width":64,"height":48,"r_frame_rate":"10/1","bits_per_raw_sample":"8",
               "color_space":"bt709","tags":{"rotate":"90"},"side_data_list":[{"side_data_type":"Display Matrix","displaymatrix":"m","rotation":-90}]},
              {"index":2,"codec_name":"hevc","codec_type":"video","width":8,"height":8,"tags":{"rotate":"180"}}],
             "format":{"format_name":"mov,mp4,m4a,3gp,3g2,mj2","duration":"1.500000"}}
            """;
        var p = FfprobeService.Parse(Encoding.UTF8.GetBytes(json));
        // Duration 1.5 comes from the format object, not from the audio stream's 1.0. Width,
        // height and video codec come from the first video stream.
        Assert.Equal(("mov,mp4,m4a,3gp,3g2,mj2", 64, 48, 1.5, "h264", "aac"), (p.Format, p.Width, p.Height, p.DurationSeconds, p.VideoCodec, p.AudioCodec));
        // Fields absent from the JSON become null, and the text sample rate "44100" becomes the
        // number 44100.
        Assert.Equal(new MediaStreamProperties(0, "audio", "aac", null, null, null, null, null, null, null, null, 44100, 1, "mono", "1/44100", null, "1.000000"), p.Streams[0]);
        // The display-matrix rotation of -90 wins over the rotate tag of 90, and the text "8"
        // becomes the bit depth 8.
        Assert.Equal((-90, 8, "10/1", "bt709", "m"), (p.Streams[1].Rotation, p.Streams[1].BitDepth, p.Streams[1].FrameRate, p.Streams[1].ColorSpace, p.Streams[1].DisplayMatrix));
        // Without side data, the rotate tag supplies the rotation.
        Assert.Equal(180, p.Streams[2].Rotation);
        // Truncated JSON surfaces as a MetadataException.
        Assert.Throws<MetadataException>(() => FfprobeService.Parse("{"u8.ToArray()));
    }
}
