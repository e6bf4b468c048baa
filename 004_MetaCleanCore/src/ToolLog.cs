namespace MetaClean.Core;

/// <summary>An optional diagnostic log of cleaning steps; writing to it never fails a clean.</summary>
public static class ToolLog
{
    private static readonly object Sync = new();

    /// <summary>The log file; nothing is written while it is null.</summary>
    public static string? Path { get; set; }

    public static void Write(string message)
    {
        var path = Path;
        if (path is null) return;
        try
        {
            lock (Sync)
            {
                var folder = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}

/// <summary>How long each external tool may run on one file: a base budget plus an allowance per
/// megabyte, capped.</summary>
public static class ToolTimeouts
{
    public static TimeSpan Inspect(string path) => Budget(path, 30, 0.5, 600);
    public static TimeSpan Write(string path) => Budget(path, 60, 2, 1800);
    public static TimeSpan Credentials(string path) => Budget(path, 60, 1, 900);
    public static TimeSpan Probe(string path) => Budget(path, 30, 0.5, 600);
    public static TimeSpan Remux(string path) => Budget(path, 120, 2, 3600);

    private static TimeSpan Budget(string path, double baseSeconds, double secondsPerMegabyte, double capSeconds)
    {
        long length;
        try { length = File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { length = 0; }
        return TimeSpan.FromSeconds(Math.Min(capSeconds, baseSeconds + secondsPerMegabyte * length / 1048576d));
    }
}
