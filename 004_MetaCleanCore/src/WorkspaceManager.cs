using System.Text;

namespace MetaClean.Core;

/// <summary>
/// Private working folders for cleans: %LOCALAPPDATA%/MetaClean/Workspaces/&lt;guid N&gt;/, each
/// holding the marker file ".metaclean-owned" with the exact text "MetaClean workspace v1" that
/// the watch folders use to skip MetaClean's own files.
/// </summary>
public sealed class WorkspaceManager
{
    internal const string MarkerName = ".metaclean-owned";
    internal const string MarkerText = "MetaClean workspace v1";
    private readonly string root;

    public WorkspaceManager(string? root = null)
        => this.root = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MetaClean", "Workspaces"));

    public WorkspaceLease Create()
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        var marker = Path.Combine(path, MarkerName);
        using (var write = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            write.Write(Encoding.ASCII.GetBytes(MarkerText));
        // The marker stays open with read sharing while the lease lives: readers still see it, and
        // CleanupStale, which needs it unshared, leaves the workspace alone.
        return new WorkspaceLease(path, new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Read));
    }

    /// <summary>Deletes a workspace, but only an owned one directly under the root; a folder that is
    /// already gone is fine.</summary>
    public void Delete(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) return;
        if (!IsOwned(full)) throw new MetadataException("Refusing to delete a folder that is not a MetaClean workspace");
        Directory.Delete(full, recursive: true);
    }

    /// <summary>Deletes owned workspaces untouched for longer than <paramref name="olderThan"/> that
    /// no lease, in this or another process, holds.</summary>
    public void CleanupStale(TimeSpan olderThan)
    {
        if (!Directory.Exists(root)) return;
        var limit = DateTime.UtcNow - olderThan;
        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            try
            {
                if (!IsOwned(folder) || Directory.GetLastWriteTimeUtc(folder) > limit) continue;
                using (new FileStream(Path.Combine(folder, MarkerName), FileMode.Open, FileAccess.Read, FileShare.None)) { }
                Directory.Delete(folder, recursive: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private bool IsOwned(string folder)
    {
        var directory = new DirectoryInfo(folder);
        var marker = new FileInfo(Path.Combine(folder, MarkerName));
        return string.Equals(Path.GetDirectoryName(directory.FullName.TrimEnd(Path.DirectorySeparatorChar)), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal)
            && Guid.TryParseExact(directory.Name, "N", out _) && directory.LinkTarget is null
            && marker.Exists && marker.LinkTarget is null && marker.Length == MarkerText.Length
            && File.ReadAllText(marker.FullName) == MarkerText;
    }
}

/// <summary>One workspace in use. Dispose releases the in-use mark but leaves <see cref="Gate"/>
/// alone: MediaService releases the gate after disposing the lease.</summary>
public sealed class WorkspaceLease : IDisposable
{
    private FileStream? hold;

    internal WorkspaceLease(string path, FileStream hold)
    {
        Path = path;
        this.hold = hold;
    }

    public string Path { get; }
    public SemaphoreSlim Gate { get; } = new(1, 1);

    public void Dispose() => Interlocked.Exchange(ref hold, null)?.Dispose();
}
