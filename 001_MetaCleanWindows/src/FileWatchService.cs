/*
 * Declares two immutable records: a root path with an optional error, and a per-file snapshot of
 * size, timestamps and detection results.
 */
using MetaClean.Core;

namespace MetaClean.Windows;

public sealed record WatchRoot(string Path, string? Error);

/// <summary>
/// DetectionReasons is null when omitted, so readers cannot assume a list is present.
/// </summary>
public sealed record WatchFinding(
    string Path,
    long Length,
    long ModifiedTicks,
    long CreatedTicks,
    long Revision,
    int TargetCount,
    CredentialStatus Credentials,
    IReadOnlyList<string>? DetectionReasons = null);
