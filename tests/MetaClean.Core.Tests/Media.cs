/*
 * Builds small test pictures and clips with external tools. ffmpeg draws a test pattern, heif-enc
 * converts it for HEIF and AVIF, and ExifTool then writes location, author, camera, date,
 * description and software tags. Every tool call goes through Run, which throws on a non-zero
 * exit. All output, including the workspace root, sits in one temporary folder that Dispose
 * deletes recursively.
 */
using System.Diagnostics;
using MetaClean.Core;

namespace MetaClean.Core.Tests;

/// <summary>Makes test media with ffmpeg, heif-enc and ExifTool (node_modules/.bin first on PATH) in a
/// temporary folder, and gives MediaService a workspace root of its own.</summary>
public sealed class Media : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("metaclean-test-").FullName;
    /// <summary>
    /// Each read builds a new WorkspaceManager, but all of them share the same root under Folder.
    /// </summary>
    public WorkspaceManager Workspaces => new(System.IO.Path.Combine(Folder, "workspaces"));

    public string Path(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>A small picture or clip of the given extension carrying GPS, an artist, a camera,
    /// dates, a description and a software stamp.</summary>
    public string Make(string name)
    {
        var path = Path(name);
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        // heif-enc takes a PNG as input, so a 64x64 frame is written first and the intermediate
        // file is deleted afterwards.
        if (ext is ".heic" or ".heif" or ".avif")
        {
            var png = path + ".png";
            Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=64x64", "-frames:v", "1", png);
            // -A makes heif-enc encode AVIF; without it the output is HEIF.
            Run("heif-enc", [.. ext == ".avif" ? new[] { "-A" } : [], "-q", "50", "-o", path, png]);
            File.Delete(png);
        }
        else if (ext is ".mp4" or ".mov")
            Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10", "-f", "lavfi", "-i", "sine=duration=1",
                "-t", "1", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", path);
        else
            Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=64x48", "-frames:v", "1", path);
        // Video containers get QuickTime Keys and UserData tags. Stills get EXIF, GPS and XMP
        // tags, and the # suffix writes Orientation as the raw number 6 rather than as its text
        // form.
        var tags = ext is ".mp4" or ".mov"
            ? new[] { "-Keys:GPSCoordinates=48.85 2.35", "-Keys:Artist=Jane Doe", "-Keys:Make=Canon", "-Keys:Model=EOS", "-Keys:CreationDate=2024:01:02 03:04:05", "-Keys:Description=Holiday", "-UserData:Comment=hello" }
            : ["-GPSLatitude=48.85", "-GPSLatitudeRef=N", "-GPSLongitude=2.35", "-GPSLongitudeRef=E", "-Artist=Jane Doe", "-Make=Canon",
                "-Model=EOS 5D", "-DateTimeOriginal=2024:01:02 03:04:05", "-Software=Editor 1.0", "-XMP-dc:Description=Holiday", "-Orientation#=6"];
        Run("exiftool", ["-q", "-overwrite_original", .. tags, path]);
        return path;
    }

    public static void Run(string tool, params string[] arguments)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is drained on this thread, so neither pipe
        // can fill up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // error.Result waits for stderr to be read to its end before the message is built.
        if (process.ExitCode != 0) throw new InvalidOperationException($"{tool} failed: {error.Result}");
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
