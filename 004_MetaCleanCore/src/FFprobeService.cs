/*
 * Runs ffprobe to read a media file's container format and stream list as JSON, then builds
 * MediaProperties from that output; small helpers read JSON fields leniently.
 */
using System.Text.Json;

namespace MetaClean.Core;

public sealed partial class FfprobeService
{
    private readonly string exe;
    private readonly IProcessRunner runner;
    public FfprobeService(string executable, IProcessRunner runner)
    {
        exe = executable;
        this.runner = runner;
    }

    public async Task<MediaProperties> InspectAsync(string path, CancellationToken ct)
    {
        // The protocol whitelist limits ffprobe to local files and pipes.
        var r = await runner.RunAsync(exe, ["-v", "error", "-protocol_whitelist", "file,pipe", "-i", path,
            "-show_format", "-show_streams", "-of", "json"], ToolTimeouts.Probe(path), ct);
        if (r.ExitCode != 0)
            throw new MetadataException("ffprobe: " + r.ErrorText.Trim());
        return Parse(r.StandardOutput);
    }

    /// <summary>
    /// Returns strings unchanged and other value kinds as text; gives null when x is not an object
    /// or lacks the key.
    /// </summary>
    private static string? String(JsonElement x, string key)
        => x.ValueKind == JsonValueKind.Object && x.TryGetProperty(key, out var p)
            ? p.ValueKind == JsonValueKind.String ? p.GetString() : p.ToString() : null;
    /// <summary>
    /// Null unless the field's text parses as an int.
    /// </summary>
    private static int? Integer(JsonElement x, string key) => int.TryParse(String(x, key), out var i) ? i : null;
}
