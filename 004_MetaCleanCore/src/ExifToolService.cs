/*
 * Runs the ExifTool executable through the injected process runner and turns its output into
 * metadata entries, warnings, raw ICC or maker-note bytes, or an image hash. Every call that takes
 * a file path goes through RunExifAsync. On Windows it passes the arguments as a UTF-8 argument
 * file on standard input. Inspection JSON passes through ParseDetailed and then MarkHdr, which
 * re-categorises Apple HDR maker-note values and HDR gain-map XMP. PNG files that ExifTool reports
 * with a JUMBFBox pointer warning get a second pass: the raw EXIF block is extracted and parsed
 * from standard input, then merged into the first result.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MetaClean.Core;

public sealed class ExifToolService
{
    private readonly string exe;
    private readonly IProcessRunner runner;

    public ExifToolService(string executable, IProcessRunner runner)
    {
        exe = executable;
        this.runner = runner;
    }

    public async Task<IReadOnlyList<MetadataEntry>> InspectAsync(string path, CancellationToken ct)
        => (await InspectDetailedAsync(path, ct)).Entries;
    public async Task<(IReadOnlyList<MetadataEntry> Entries, IReadOnlyList<string> Warnings)> InspectDetailedAsync(string path, CancellationToken ct)
    {
        // -j asks for JSON and -G0:1 prefixes each key with its family 0 and 1 group names, which
        // ParseDetailed splits on ':'. -a keeps duplicate tags, -s gives short tag names and
        // -struct keeps structured values.
        var r = await RunExifAsync(new[] { "-j", "-G0:1", "-a", "-s", "-struct" }, path, ToolTimeouts.Inspect(path), ct);
        if (r.ExitCode != 0)
            throw new MetadataException("ExifTool: " + FailureMessage(r));
        var parsed = ParseDetailed(r.StandardOutput);
        // Only a PNG carrying this exact warning takes the second pass; any other file returns the
        // first parse unchanged.
        if (!Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
            || !parsed.Warnings.Any(w => w.Contains("pointer references previous JUMBFBox directory", StringComparison.Ordinal)))
            return parsed;
        // -b -EXIF writes the raw EXIF block as binary; empty output counts as a failure.
        var exif = await RunExifAsync(new[] { "-b", "-EXIF" }, path, ToolTimeouts.Inspect(path), ct);
        if (exif.ExitCode != 0 || exif.StandardOutput.Length == 0)
            throw new MetadataException("Could not inspect EXIF inside this signed PNG");
        // Calls the runner directly because RunExifAsync would append the file path; the trailing
        // "-" makes ExifTool read the EXIF bytes from standard input.
        var r2 = await runner.RunAsync(exe, new[] { "-config", "", "-j", "-G0:1", "-a", "-s", "-struct", "-" },
            ToolTimeouts.Inspect(path), ct, input: exif.StandardOutput);
        if (r2.ExitCode != 0)
            throw new MetadataException("ExifTool: " + FailureMessage(r2));
        var complete = ParseDetailed(r2.StandardOutput);
        // Raw EXIF is TIFF-structured, so the stdin parse must report FileType TIFF and produce no
        // warnings, or the inspection is rejected as incomplete.
        if (complete.Warnings.Count > 0
            || !complete.Entries.Any(e => e.Group == "File" && e.Tag == "FileType" && e.DisplayValue == "TIFF"))
            throw new MetadataException("Could not completely inspect EXIF inside this signed PNG");
        // Drops groups that describe the piped stream itself rather than the embedded metadata.
        var embedded = complete.Entries
            .Where(e => e.Group is not ("File" or "System" or "Composite" or "ExifTool")).ToArray();
        // Embedded entries replace first-pass entries with the same (Group, Tag). For example, if
        // both passes have (IFD0, Make), only the embedded one is kept, then the list is re-sorted
        // the same way ParseDetailed sorts it.
        var identities = embedded.Select(e => (e.Group, e.Tag)).ToHashSet();
        var entries = parsed.Entries
            .Where(e => !identities.Contains((e.Group, e.Tag))).Concat(embedded)
            .OrderBy(e => e.Group, StringComparer.Ordinal).ThenBy(e => e.Tag, StringComparer.Ordinal).ToArray();
        // The JUMBF warning is resolved by the second pass and is dropped; all other warnings
        // remain.
        var warnings = parsed.Warnings.Where(w => !w.Contains("pointer references previous JUMBFBox directory",
            StringComparison.Ordinal)).ToArray();
        return (MarkHdr(entries), warnings);
    }
    public async Task<byte[]> ReadIccAsync(string path, CancellationToken ct)
    {
        var r = await RunExifAsync(new[] { "-icc_profile", "-b" }, path, ToolTimeouts.Inspect(path), ct);
        if (r.ExitCode != 0)
            throw new MetadataException("ExifTool ICC: " + FailureMessage(r));
        return r.StandardOutput;
    }

    public async Task<string> ImageDataHashAsync(string path, CancellationToken ct)
    {
        // ImageHashType=SHA256 selects the hash, and -s -s -s prints the bare value, so Trim only
        // removes the trailing newline.
        var r = await RunExifAsync(new[] { "-api", "ImageHashType=SHA256", "-s", "-s", "-s", "-ImageDataHash" }, path, ToolTimeouts.Inspect(path), ct);
        if (r.ExitCode != 0)
            throw new MetadataException("ExifTool: " + FailureMessage(r));
        return Encoding.UTF8.GetString(r.StandardOutput).Trim();
    }

    public async Task<byte[]> MakerNoteBlockAsync(string path, CancellationToken ct)
    {
        var r = await RunExifAsync(new[] { "-b", "-api", "MakerNotes=2", "-MakerNotes" }, path, ToolTimeouts.Inspect(path), ct);
        if (r.ExitCode != 0)
            throw new MetadataException("ExifTool: " + FailureMessage(r));
        return r.StandardOutput;
    }

    /// <summary>
    /// With no arguments ExifTool is never started. -overwrite_original replaces the file in place
    /// without a backup copy, under the longer write timeout.
    /// </summary>
    public async Task ApplyAsync(IReadOnlyList<string> args, string path, CancellationToken ct)
    {
        if (args.Count == 0)
            return;
        var arguments = new List<string> { "-overwrite_original" };
        arguments.AddRange(args);
        var r = await RunExifAsync(arguments, path, ToolTimeouts.Write(path), ct);
        if (r.ExitCode != 0)
            throw new MetadataException("ExifTool: " + FailureMessage(r));
    }

    private Task<ProcessResult> RunExifAsync(IReadOnlyList<string> arguments, string path, TimeSpan timeout, CancellationToken ct)
    {
        // Outside Windows the arguments go on the command line, with the path last; -config ""
        // stops any ExifTool config file from loading.
        if (!OperatingSystem.IsWindows())
            return runner.RunAsync(exe, ["-config", "", .. arguments, path], timeout, ct);
        var full = arguments.Concat(new[] { path }).ToArray();
        // The argument file is line-based, so a CR or LF would split one argument into two; such
        // input is refused.
        if (full.Any(x => x.Contains('\r') || x.Contains('\n')))
            throw new MetadataException("ExifTool argument contains a line break");
        // Writes one argument per line with no BOM and a final newline; -charset filename=utf8
        // makes ExifTool read the path as UTF-8.
        var input = new UTF8Encoding(false).GetBytes(string.Join('\n', full) + '\n');
        return runner.RunAsync(exe, new[] { "-config", "", "-charset", "filename=utf8", "-@", "-" }, timeout, ct, input: input);
    }

    /// <summary>
    /// Standard error wins if it has text; otherwise the first JSON record's Error field is used.
    /// Any parse or indexing failure falls through to the exit-status message.
    /// </summary>
    public static string FailureMessage(ProcessResult result)
    {
        var text = result.ErrorText.Trim();
        if (text.Length > 0)
            return text;
        try
        {
            using var doc = JsonDocument.Parse(result.StandardOutput);
            var root = doc.RootElement[0];
            foreach (var name in new[] { "ExifTool:Error", "Error" })
                if (root.TryGetProperty(name, out var error) && error.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(error.GetString()))
                    return error.GetString()!;
        }
        catch (Exception)
        { }
        return $"ExifTool exited with status {result.ExitCode}";
    }

    public static IReadOnlyList<MetadataEntry> Parse(byte[] data) => ParseDetailed(data).Entries;
    /// <summary>
    /// Requires exactly one JSON object. Keys split on ':', so "EXIF:IFD0:Make" gives family0 EXIF,
    /// group IFD0 and tag Make, while a key without ':' gets group Unknown and a null family0. An
    /// Error key throws and Warning keys are collected.
    /// </summary>
    public static (IReadOnlyList<MetadataEntry> Entries, IReadOnlyList<string> Warnings) ParseDetailed(byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() != 1
                || doc.RootElement[0].ValueKind != JsonValueKind.Object)
                throw new MetadataException("ExifTool must return one JSON record");
            var list = new List<MetadataEntry>();
            var warnings = new List<string>();
            var root = doc.RootElement[0];
            foreach (var property in root.EnumerateObject())
            {
                if (property.Name == "SourceFile")
                    continue;
                if (property.Name is "ExifTool:Error" or "Error")
                    throw new MetadataException("ExifTool: " + (property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : "reported an error"));
                if (property.Name is "ExifTool:Warning" or "Warning")
                {
                    warnings.Add(property.Value.ToString());
                    continue;
                }
                var parts = property.Name.Split(':');
                var tag = parts[^1];
                var group = parts.Length >= 2 ? parts[^2] : "Unknown";
                var family0 = parts.Length >= 2 ? parts[0] : null;
                // Cloned so the element outlives the JsonDocument disposed at the end of the
                // using.
                var element = property.Value.Clone();
                // Non-string values such as numbers or structures keep their raw JSON text as the
                // display value.
                var display = element.ValueKind == JsonValueKind.String ? element.GetString()! : element.GetRawText();
                // MakerNotes tags are MakerNote unless they are Apple HDR values, which count as
                // ColorProfile.
                var category = family0 == "MakerNotes"
                    ? (AppleHdrValues.IsHdrValue(group, tag) ? MetadataCategory.ColorProfile : MetadataCategory.MakerNote)
                    : MetadataClassifier.Classify(group, tag, display);
                list.Add(new MetadataEntry(group, tag, element, category, family0));
            }
            var entries = list.OrderBy(e => e.Group, StringComparer.Ordinal).ThenBy(e => e.Tag, StringComparer.Ordinal).ToArray();
            return (MarkHdr(entries), warnings);
        }
        catch (JsonException ex)
        {
            throw new MetadataException("Malformed ExifTool JSON", ex);
        }
    }
    /// <summary>
    /// If any gain-map evidence exists, Apple HDR maker-note values keep their category. They also
    /// keep it when the file is not HEIC/HEIF and any of them is nonzero; otherwise they become
    /// Device. For example, a HEIC with such values and no gain map gets Device, while a JPEG with
    /// one value of 1.5 keeps the original categories.
    /// </summary>
    public static IReadOnlyList<MetadataEntry> MarkHdr(IReadOnlyList<MetadataEntry> parsed)
    {
        bool explicitHdr = parsed.Any(e => e.Tag == "AuxiliaryImageType"
            && e.DisplayValue.Contains("hdrgainmap", StringComparison.OrdinalIgnoreCase))
            || parsed.Any(e => e.Group == "XMP-HDRGainMap");
        bool heic = parsed.Any(e => e.Group == "File" && e.Tag == "FileType"
            && e.DisplayValue.ToUpperInvariant() is "HEIC" or "HEIF");
        var evidenceMarked = parsed;
        if (!explicitHdr && !(!heic && parsed.Any(e => IsHdrEvidence(e) && HasNonzeroValue(e))))
            evidenceMarked = parsed.Select(e => IsHdrEvidence(e) ? e with { Category = MetadataCategory.Device } : e).ToArray();
        // When an XMP-HDRGainMap group exists, its entries and the XMP toolkit tag become
        // Technical.
        if (!evidenceMarked.Any(e => e.Group == "XMP-HDRGainMap"))
            return evidenceMarked;
        return evidenceMarked.Select(e => e.Group == "XMP-HDRGainMap" || (e.Group == "XMP-x" && e.Tag == "XMPToolkit")
            ? e with { Category = MetadataCategory.Technical } : e).ToArray();
    }
    internal static bool IsHdrEvidence(MetadataEntry e) => e.IsMakerNote && AppleHdrValues.IsHdrValue(e.Group, e.Tag);
    /// <summary>
    /// Parses with the invariant culture, so "0.5" counts as nonzero, while "0" or non-numeric text
    /// gives false.
    /// </summary>
    internal static bool HasNonzeroValue(MetadataEntry e) => double.TryParse(e.DisplayValue, NumberStyles.Float,
        CultureInfo.InvariantCulture, out var value) && value != 0;
}
