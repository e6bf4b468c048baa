/*
 * Holds the engine's reply to a clean or edit request; Passed requires version 1, Ok, a "passed"
 * verification with at least one check, and every check passing.
 */
using System.Linq;

namespace MetaClean.Windows;

public sealed record DocumentCleanResult(
    int Version,
    bool Ok,
    string SourceSha256,
    string OutputSha256,
    DocumentInspection Before,
    DocumentInspection After,
    string[] RemovedIds,
    DocumentVerification Verification,
    Dictionary<string, string>? ModifiedValues = null)
{
    public bool IsEdit => ModifiedValues is { Count: > 0 };
    public bool Passed => Version == 1 && Ok &&
        Verification is { Status: "passed", Checks.Length: > 0 } &&
        Verification.Checks.All(c => c.Passed);
}
