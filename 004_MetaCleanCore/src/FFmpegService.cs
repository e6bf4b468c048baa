namespace MetaClean.Core;

public sealed class FfmpegService
{
    private readonly string exe;
    private readonly IProcessRunner runner;
    public FfmpegService(string executable, IProcessRunner runner)
    {
        exe = executable;
        this.runner = runner;
    }

    public async Task RemoveSoftwareMetadataAsync(string input, string output, CancellationToken ct, bool addColorAtom = true)
    {
        // With addColorAtom off, the video color primaries, transfer and matrix are set to
        // unspecified.
        string[] flags = addColorAtom
            ? Array.Empty<string>()
            : ["-color_primaries:v", "unspecified", "-color_trc:v", "unspecified", "-colorspace:v", "unspecified"];
        // Setting encoder= empty blanks the tag at stream and container level; -c copy avoids
        // re-encoding and +bitexact keeps ffmpeg from writing its own version tag. Container-level
        // metadata is not copied (ffmpeg may write it back as entries ExifTool cannot delete); the
        // clean copies the unselected tags back from the source. Stream metadata stays.
        var r = await runner.RunAsync(exe, [
            "-v", "error", "-protocol_whitelist", "file,pipe", "-i", input, "-map", "0", "-map_metadata:g", "-1", "-c", "copy",
            "-metadata:s:v", "encoder=", "-metadata", "encoder=", .. flags, "-fflags", "+bitexact", "-y", output],
            ToolTimeouts.Remux(input), ct);
        if (r.ExitCode != 0)
            throw new MetadataException("ffmpeg: " + r.ErrorText.Trim());
    }
}
