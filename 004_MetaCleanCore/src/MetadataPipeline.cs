using System.Text.Json.Serialization;

namespace MetaClean.Core;

/// <summary>What c2patool reported about a file's Content Credentials.</summary>
public enum CredentialStatus
{
    /// <summary>c2patool is unavailable, so the credentials were not inspected.</summary>
    Unknown,
    /// <summary>The file holds no C2PA manifest.</summary>
    Absent,
    /// <summary>A manifest is present but c2patool reported no validation state.</summary>
    PresentUnvalidated,
    Valid,
    Invalid,
    /// <summary>c2patool ran and failed.</summary>
    InspectionFailed
}

/// <summary>An external program's exit code, its raw standard output and its decoded standard error.</summary>
public sealed record ProcessResult(int ExitCode, byte[] StandardOutput, string ErrorText);

/// <summary>The status code and body an HTTP GET returned.</summary>
public sealed record UpdateResponse(int StatusCode, byte[] Body);

public class MetadataException : Exception
{
    public MetadataException(string message) : base(message) { }
    public MetadataException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>A clean whose verification did not pass; the staged copy has been discarded.</summary>
public class VerificationFailedException(VerificationReport report, InspectionReport before, InspectionReport after)
    : MetadataException(report.Message)
{
    public VerificationReport Report { get; } = report;
    public InspectionReport Before { get; } = before;
    public InspectionReport After { get; } = after;
}

public sealed record VerificationReport(
    [property: JsonPropertyName("status")] VerificationStatus Status,
    [property: JsonPropertyName("checks")] IReadOnlyList<VerificationCheck> Checks,
    [property: JsonPropertyName("message")] string Message);

/// <summary>A verified copy staged in its workspace; ExportAsync writes it out, DiscardAsync deletes it.</summary>
public sealed record VerifiedCleanResult(
    string StagedPath,
    string WorkspacePath,
    Guid Token,
    byte[] VerifiedHash,
    InspectionReport SourceInspection,
    InspectionReport CleanedInspection,
    VerificationReport Verification);

public interface IMediaService
{
    Task<InspectionReport> InspectAsync(string path, CancellationToken ct);
    Task<VerifiedCleanResult> CleanAsync(string path, CleaningOptions options, IProgress<ProcessingStage>? progress, CancellationToken ct);
    Task<string> ExportAsync(VerifiedCleanResult result, string destination, CancellationToken ct);
    Task DiscardAsync(VerifiedCleanResult result);
}

/// <summary>
/// What a clean removes: the targets Verify checks, the ExifTool write arguments, whether credentials
/// go, whether a video encoder stamp needs the ffmpeg remux, and whether Apple HDR maker-note values
/// must be written back after the maker notes are wiped.
/// </summary>
public sealed record CleaningPlan(
    IReadOnlyList<RemovalTarget> Targets,
    IReadOnlyList<string> ExifArguments,
    bool RemoveCredentials,
    bool RequiresSoftwareRemux,
    bool RestoresHdrValues);

/// <summary>
/// The categories and metadata families a clean removes.
/// <see cref="Privacy"/> removes Content Credentials (with the AI label), personal details (author,
/// copyright, contact, face regions), location and device identity (make, model, serial numbers,
/// maker notes). It keeps dates, descriptions, editing/software stamps and custom tags, and every
/// family-wide flag stays off. This follows the code and the texts beside it: the batch's
/// PrivacyClean preset next to the CredentialsOnly one, the document "Privacy" preset that removes
/// "privacy", "credentials" and "ai" fields, and the watch detection groups (Credentials, Location,
/// Privacy, Device before Timestamps, Editing, Descriptive, Custom); the document presets'
/// "personal details" correspond to the Privacy category here.
/// </summary>
public sealed record CleaningOptions
{
    public bool RemoveCredentials { get; init; }
    public bool RemovePrivacy { get; init; }
    public bool RemoveLocation { get; init; }
    public bool RemoveDevice { get; init; }
    public bool RemoveDescriptive { get; init; }
    public bool RemoveTimestamps { get; init; }
    public bool RemoveEditing { get; init; }
    public bool RemoveCustom { get; init; }
    public bool RemoveEXIF { get; init; }
    public bool RemoveXMP { get; init; }
    public bool RemoveIPTC { get; init; }
    public bool RemoveQuickTime { get; init; }
    public bool RemoveSoftware { get; init; }

    public static CleaningOptions All { get; } = new()
    {
        RemoveCredentials = true, RemovePrivacy = true, RemoveLocation = true, RemoveDevice = true,
        RemoveDescriptive = true, RemoveTimestamps = true, RemoveEditing = true, RemoveCustom = true,
        RemoveEXIF = true, RemoveXMP = true, RemoveIPTC = true, RemoveQuickTime = true, RemoveSoftware = true
    };

    public static CleaningOptions Privacy { get; } = new()
    {
        RemoveCredentials = true, RemovePrivacy = true, RemoveLocation = true, RemoveDevice = true
    };

    public static CleaningOptions CredentialsOnly { get; } = new() { RemoveCredentials = true };

    public bool HasSelections => RemoveCredentials || RemovePrivacy || RemoveLocation || RemoveDevice || RemoveDescriptive
        || RemoveTimestamps || RemoveEditing || RemoveCustom || RemoveEXIF || RemoveXMP || RemoveIPTC || RemoveQuickTime || RemoveSoftware;

    public bool Selects(MetadataCategory category) => category switch
    {
        MetadataCategory.Credentials => RemoveCredentials,
        MetadataCategory.Privacy => RemovePrivacy,
        MetadataCategory.Location => RemoveLocation,
        MetadataCategory.Device => RemoveDevice,
        MetadataCategory.Descriptive => RemoveDescriptive,
        MetadataCategory.Timestamps => RemoveTimestamps,
        MetadataCategory.Editing => RemoveEditing,
        MetadataCategory.Custom => RemoveCustom,
        _ => false
    };
}
