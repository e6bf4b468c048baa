namespace MetaClean.Windows;

/// <summary>The outcome of a clean run and whether every requested copy was verified.</summary>
internal readonly record struct CleanCompletion(int Requested, int VerifiedExports, int Failed,
    int Stale, bool Interrupted)
{
    /// <summary>
    /// A run that requested nothing is never reported as fully verified, even though there are no
    /// failures.
    /// </summary>
    public bool FullyVerified => Requested > 0 && VerifiedExports == Requested && Failed == 0
        && Stale == 0 && !Interrupted;
}
