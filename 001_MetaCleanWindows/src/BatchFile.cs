/*
 * Holds one file's progress through a batch: its source, inspection result, state, selection,
 * output and verification. All of its properties except Selected can only be set inside the
 * assembly.
 */
using MetaClean.Core;

namespace MetaClean.Windows;

public sealed class BatchFile
{
    public string RelativePath { get; init; } = "";
    public string SourcePath { get; init; } = "";
    public InspectionReport? Inspection { get; internal set; }
    public BatchFileState State { get; internal set; }
    public bool Selected { get; set; }
    public int TargetCount { get; internal set; }
    public string? Error { get; internal set; }
    public string? OutputPath { get; internal set; }
    public VerificationReport? Verification { get; internal set; }
    public CleaningOptions? PerformedOptions { get; internal set; }

    /// <summary>
    /// MemberwiseClone is shallow, so the snapshot shares its report and option objects with the
    /// original.
    /// </summary>
    internal BatchFile Snapshot() => (BatchFile)MemberwiseClone();
    /// <summary>
    /// Empty until an inspection is set.
    /// </summary>
    public IReadOnlyList<string> Warnings => Inspection?.Warnings ?? [];
}
