namespace MetaClean.Core;

/// <summary>Process-wide policy for HDR layout choices.</summary>
public static class HdrPolicy
{
    /// <summary>
    /// The environment variable is read on every access and counts only when it equals exactly "1".
    /// </summary>
    public static bool StandardForm { get; set; }

    /// <summary>True when either the in-process toggle or the environment variable requests it.</summary>
    public static bool PrefersStandardForm =>
        StandardForm || Environment.GetEnvironmentVariable("METACLEAN_STANDARD_HDR") == "1";
}
