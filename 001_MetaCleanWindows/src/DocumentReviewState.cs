namespace MetaClean.Windows;

/// <summary>Skipping is a review decision, not a disk write: the original remains untouched.
/// A single selected file has nothing to review next, so Skip clears the selection.</summary>
static class DocumentReviewState
{
    public static string? Skip(List<DocumentItem> items, IEnumerable<string> paths, string? current, bool single)
    {
        var targets = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var skipped = items.Where(item => item.Pending && targets.Contains(item.Path)).ToArray();
        // If none of the given paths is still pending, nothing changes and the current selection
        // stays.
        if (skipped.Length == 0) return current;
        // Only a lone file is cleared; in a batch it is marked skipped like the rest.
        if (single && items.Count == 1)
        {
            items.Clear();
            return null;
        }
        foreach (var item in skipped) item.Skipped = true;
        if (!skipped.Any(item => item.Path.Equals(current, StringComparison.OrdinalIgnoreCase))) return current;
        var index = items.FindIndex(item => item.Path.Equals(current, StringComparison.OrdinalIgnoreCase)) + 1;
        // Searches forward from the current item and wraps around to the first pending one; keeps
        // current if none remain.
        return items.Skip(index).Concat(items.Take(index)).FirstOrDefault(item => item.Pending)?.Path ?? current;
    }
}
