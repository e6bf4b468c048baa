using System.Text.Json;

namespace MetaClean.Core;

/// <summary>A raw ExifTool (Group, Tag) pair identifying one metadata entry.</summary>
public readonly record struct MetadataIdentity(string Group, string Tag);

/// <summary>What must not be found after a requested clean action: one identity plus the
/// expectation it is checked against.</summary>
public sealed record RemovalTarget(MetadataIdentity Identity, RemovalExpectation Expectation);

/// <summary>
/// One classified metadata entry. Family is optional, and only the value "MakerNotes" affects
/// behaviour here.
/// </summary>
public sealed record MetadataEntry(
    string Group,
    string Tag,
    JsonElement Value,
    MetadataCategory Category,
    string? Family = null)
{
    /// <summary>A MetadataIdentity covering this entry.</summary>
    public MetadataIdentity Identity => new(Group, Tag);

    /// <summary>
    /// Whether this entry is ExifTool's MakerNotes block. ExifTool groups MakerNotes under
    /// its MakerNotes family.
    /// </summary>
    public bool IsMakerNote => Family == "MakerNotes";

    /// <summary>
    /// Strings come through unquoted and other kinds as raw JSON, so the number 72 reads "72". The
    /// cleared-date and encoder checks both match against this text.
    /// </summary>
    public string DisplayValue => Value.ValueKind == JsonValueKind.String
        ? Value.GetString() ?? ""
        : Value.GetRawText();

    /// <summary>
    /// Whether this timestamp holds the cleared all-zero date (0000:00:00 00:00:00, with an
    /// optional timezone) that stands for a deliberately removed date.
    /// </summary>
    public bool IsClearedTimestamp =>
        Category == MetadataCategory.Timestamps && ClearedDate.IsMatch(DisplayValue.Trim());

    /// <summary>
    /// The cleared all-zero date, optionally followed by Z or a +hh:mm / -hh:mm timezone.
    /// </summary>
    public static readonly System.Text.RegularExpressions.Regex ClearedDate = new(
        @"^0000:00:00 00:00:00(?:Z|[+-][0-9]{2}:[0-9]{2})?$");

    /// <summary>
    /// Whether this Encoder or CompressorName entry names a generic re-encoder - libavformat,
    /// libavcodec, x264, x265, HandBrake, ffmpeg or a generic AVC/HEVC coding label.
    /// </summary>
    public bool IsGenericEncoderStamp
    {
        get
        {
            // Only Encoder and CompressorName tags can count, whatever their case. Any other tag
            // returns false before the value is read.
            var tag = Tag.ToLowerInvariant();
            if (tag is not ("encoder" or "compressorname"))
            {
                return false;
            }

            var value = DisplayValue.Trim().ToLowerInvariant();
            // This matches a version stamp at the very start, so "Lavf58.76.100" (lowercased to
            // "lavf58.76.100") counts.
            if (System.Text.RegularExpressions.Regex.IsMatch(value, "^lav[fc]\\d"))
            {
                return true;
            }

            // These markers count anywhere in the value. The prefixes below count only at the
            // start, so "encoded with ffmpeg" does not match.
            if (new[] { "libx264", "libx265", "x264 - core", "x265" }.Any(value.Contains))
            {
                return true;
            }

            return new[] { "handbrake", "ffmpeg", "avc coding", "hevc coding" }
                .Any(p => value.StartsWith(p, StringComparison.Ordinal));
        }
    }
}

/// <summary>Structured C2PA/JUMBF credential summary carried from ExifTool JSON.</summary>
public sealed record CredentialReport(
    CredentialStatus Status,
    int? ManifestCount = null,
    string? ActiveManifest = null,
    string? ClaimGenerator = null,
    IReadOnlyList<string>? Actions = null,
    IReadOnlyList<string>? DigitalSourceTypes = null,
    IReadOnlyList<string>? ValidationMessages = null,
    IReadOnlyList<string>? TrustMessages = null,
    string? RawJson = null,
    IReadOnlyList<string>? DiagnosticMessages = null);
