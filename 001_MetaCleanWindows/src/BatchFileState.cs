/*
 * Declares batch file states; the default value, zero, is Candidate.
 */
namespace MetaClean.Windows;

public enum BatchFileState
{
    Candidate,
    NoTargets,
    InspectionFailed,
    Skipped,
    Cleaned,
    Failed,
    Canceled
}
