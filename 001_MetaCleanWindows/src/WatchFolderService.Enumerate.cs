using System.IO;

namespace MetaClean.Windows;

public sealed partial class WatchFolderService
{
    /// <summary>
    /// Walks <paramref name="start"/> inside <paramref name="root"/>, skipping links, unsafe paths,
    /// owned workspaces, unsupported files and previous clean outputs. A baseline walk records what
    /// is already there as processed; files under folders created during the baseline, and files
    /// newer than the root's (or their format's) baseline, are marked dirty instead. A walk of a
    /// newly created folder (a non-zero revision) marks every file in it dirty. More than
    /// _maxScanEntries entries in one walk pause watching with ScanLimitMessage on the root.
    /// </summary>
    private void Enumerate(string root, string start, bool baseline, CancellationToken ct, long revision)
    {
        var directories = new Stack<string>();
        directories.Push(start);
        int entries = 0;
        while (directories.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var directory = directories.Pop();
            if (!IsSafeDirectory(root, directory) || IsOwnedWorkspacePath(directory)) continue;
            if (baseline) BaselineDirectoryVisited?.Invoke(directory);
            try
            {
                foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
                {
                    ct.ThrowIfCancellationRequested();
                    if (++entries > _maxScanEntries)
                    {
                        lock (_gate) _state.Paused = true;
                        Status = ScanLimitMessage;
                        SetRootError(root, ScanLimitMessage);
                        return;
                    }
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if ((entry.Attributes & FileAttributes.Directory) != 0) directories.Push(entry.FullName);
                    else if (!Consider(root, entry.FullName, baseline, revision)) return;
                }
            }
            // A folder that vanishes or cannot be read mid-walk ends only that folder.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Records or queues one file; false once history is full and the walk must stop.</summary>
    private bool Consider(string root, string path, bool baseline, long revision)
    {
        if (!Supported(path) || IsOwnedWorkspacePath(path) || !IsSafe(root, path)) return true;
        var stamp = Fingerprint(path, revision);
        if (stamp is null) return true;
        lock (_gate)
        {
            // Unchanged against history or the pending finding: nothing to do.
            if (_state.Processed.TryGetValue(path, out var seen) && SameContent(seen, stamp)) return true;
            if (_state.Pending.TryGetValue(path, out var found) && found.Length == stamp.Length
                && found.ModifiedTicks == stamp.ModifiedTicks && found.CreatedTicks == stamp.CreatedTicks) return true;
            // A file counts as already there when no event or baseline-time folder marks it new and
            // it was last written and created before the baseline.
            bool existing = revision == 0 && !IsUnderBaselineEvent(path) && !(baseline && _dirty.ContainsKey(path))
                && TryBaselineCutoff(root, path, out long cutoff) && Math.Max(stamp.ModifiedTicks, stamp.CreatedTicks) < cutoff;
            if (existing) return RecordProcessed(path, stamp);
        }
        MarkDirty(path, eventRaised: revision != 0);
        return true;
    }
}
