/*
 * Resolves a tool name to a full path. It checks the application folder first, then each PATH
 * entry in order, and returns the first candidate that exists and, off Windows, has any execute
 * bit set. Locate turns a miss into a MetadataException, while TryLocate returns null.
 */
namespace MetaClean.Core;

/// <summary>
/// Finds an external tool: a copy bundled in the application's folder first, then the folders on
/// PATH. On Windows the name gets ".exe".
/// </summary>
public sealed class ToolLocator
{
    private readonly string applicationDirectory;
    private readonly string? searchPath;

    public ToolLocator() : this(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("PATH")) { }

    /// <summary>
    /// Lets a caller choose the folders searched, as CleanTests does with a folder of symbolic
    /// links and a null PATH.
    /// </summary>
    internal ToolLocator(string applicationDirectory, string? searchPath)
    {
        this.applicationDirectory = applicationDirectory;
        this.searchPath = searchPath;
    }

    public string Locate(string name) => TryLocate(name) ?? throw new MetadataException($"{name} was not found");

    public string? TryLocate(string name)
    {
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        // A null PATH leaves only the application folder, and empty entries such as the one in
        // "a::b" are dropped.
        var folders = new[] { applicationDirectory }.Concat((searchPath ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        foreach (var folder in folders)
        {
            // Quotes around an entry are stripped, and a relative entry fails
            // IsPathFullyQualified, so the current directory is never searched.
            var candidate = Path.Combine(folder.Trim('"'), file);
            if (Path.IsPathFullyQualified(candidate) && File.Exists(candidate) && IsExecutable(candidate))
                return Path.GetFullPath(candidate);
        }
        return null;
    }

    /// <summary>
    /// Any one of the user, group or other execute bits is enough; on Windows every existing file
    /// passes.
    /// </summary>
    private static bool IsExecutable(string path)
        => OperatingSystem.IsWindows() || (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
}
