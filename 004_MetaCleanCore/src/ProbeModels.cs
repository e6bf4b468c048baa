/*
 * Immutable records that describe a media file's properties and the outcome of inspecting or
 * verifying it, serialized to JSON under the camelCase names set by each JsonPropertyName
 * attribute. A MediaProperties holds a list of MediaStreamProperties, and an InspectionReport
 * nests that MediaProperties beside metadata entries, a credential report and warnings, while
 * VerificationCheck stands alone as one named pass/fail result.
 */
using System.Text.Json.Serialization;

namespace MetaClean.Core;

/// <summary>
/// Every field is nullable, so any value a stream lacks can be left unset; the last seven
/// parameters default to null, so a caller may pass only the first eleven. Frame rate, time base,
/// start time and duration are held as strings rather than numbers.
/// </summary>
public sealed record MediaStreamProperties(
    [property: JsonPropertyName("index")] int? Index,
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("codec")] string? Codec,
    [property: JsonPropertyName("width")] int? Width,
    [property: JsonPropertyName("height")] int? Height,
    [property: JsonPropertyName("frameRate")] string? FrameRate,
    [property: JsonPropertyName("bitDepth")] int? BitDepth,
    [property: JsonPropertyName("colorSpace")] string? ColorSpace,
    [property: JsonPropertyName("colorTransfer")] string? ColorTransfer,
    [property: JsonPropertyName("colorPrimaries")] string? ColorPrimaries,
    [property: JsonPropertyName("rotation")] int? Rotation,
    [property: JsonPropertyName("sampleRate")] int? SampleRate = null,
    [property: JsonPropertyName("channels")] int? Channels = null,
    [property: JsonPropertyName("channelLayout")] string? ChannelLayout = null,
    [property: JsonPropertyName("timeBase")] string? TimeBase = null,
    [property: JsonPropertyName("startTime")] string? StartTime = null,
    [property: JsonPropertyName("duration")] string? Duration = null,
    [property: JsonPropertyName("displayMatrix")] string? DisplayMatrix = null);

/// <summary>
/// Streams alone is declared non-nullable here, and as a list it makes record equality compare by
/// reference, not by contents.
/// </summary>
public sealed record MediaProperties(
    [property: JsonPropertyName("format")] string? Format,
    [property: JsonPropertyName("width")] int? Width,
    [property: JsonPropertyName("height")] int? Height,
    [property: JsonPropertyName("durationSeconds")] double? DurationSeconds,
    [property: JsonPropertyName("videoCodec")] string? VideoCodec,
    [property: JsonPropertyName("audioCodec")] string? AudioCodec,
    [property: JsonPropertyName("streams")] IReadOnlyList<MediaStreamProperties> Streams);

/// <summary>
/// Properties is the only nullable member, so a report can be built when no media properties are
/// available.
/// </summary>
public sealed record InspectionReport(
    [property: JsonPropertyName("sourcePath")] string SourcePath,
    [property: JsonPropertyName("metadata")] IReadOnlyList<MetadataEntry> Metadata,
    [property: JsonPropertyName("credentials")] CredentialReport Credentials,
    [property: JsonPropertyName("properties")] MediaProperties? Properties,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// Detail is declared non-nullable, so it is expected for passing checks as well as failing ones.
/// </summary>
public sealed record VerificationCheck(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("passed")] bool Passed,
    [property: JsonPropertyName("detail")] string Detail);
