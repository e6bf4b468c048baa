namespace MetaClean.Windows;

internal static class WatchPromptSelection
{
    /// <summary>
    /// Keeps displayed findings whose path is still pending with an equal finding; duplicate paths
    /// keep the first, compared case-insensitively.
    /// </summary>
    public static WatchFinding[] Current(IEnumerable<WatchFinding> displayed, IEnumerable<WatchFinding> pending)
    {
        // ToDictionary throws if two pending findings share a path differing only in case.
        var latest = pending.ToDictionary(finding => finding.Path, StringComparer.OrdinalIgnoreCase);

        return displayed
            .DistinctBy(finding => finding.Path, StringComparer.OrdinalIgnoreCase)
            .Where(finding => latest.TryGetValue(finding.Path, out var current) && current == finding)
            .ToArray();
    }
}

internal sealed class WatchReviewExpansion
{
    private HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

    public string? ExpandedPath { get; private set; }

    public void Synchronize(IEnumerable<string> paths)
    {
        var synchronized = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An unchanged path set keeps the current expansion, so a refresh does not collapse what
        // the user opened.
        if (_paths.SetEquals(synchronized))
            return;

        _paths = synchronized;
        // A lone finding opens automatically; several start collapsed.
        ExpandedPath = synchronized.Count == 1 ? synchronized.First() : null;
    }

    public bool Toggle(string path)
    {
        // Toggling the open path closes it; any other path replaces it, so at most one is
        // expanded. Reports whether the expanded card changed.
        var before = ExpandedPath;
        ExpandedPath = string.Equals(ExpandedPath, path, StringComparison.OrdinalIgnoreCase)
            ? null
            : path;
        return !string.Equals(before, ExpandedPath, StringComparison.Ordinal);
    }

    /// <summary>Opens this path's card, whatever was open before.</summary>
    public void Focus(string path) => ExpandedPath = path;

    public void Reset()
    {
        _paths.Clear();
        ExpandedPath = null;
    }
}
