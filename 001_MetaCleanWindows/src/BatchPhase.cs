namespace MetaClean.Windows;

/// <summary>
/// Lifecycle of a batch run.
/// </summary>
public enum BatchPhase
{
    Empty,
    Scanning,
    Ready,
    Cleaning,
    Complete,
    Canceled,
    /// <summary>A scan or clean ended on an unexpected error; Error holds it.</summary>
    Failed
}
