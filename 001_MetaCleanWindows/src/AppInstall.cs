using System.Runtime.InteropServices;

namespace MetaClean.Windows;

/// <summary>
/// How this copy of MetaClean was obtained.
///
/// <para>A process that carries only the shell extension's package identity does not count as a
/// packaged copy.</para></summary>
public static class AppInstall
{
    /// <summary>APPMODEL_ERROR_NO_PACKAGE: the process has no package identity.</summary>
    const int AppModelErrorNoPackage = 15700;

    // The shell extension's package identity.
    internal const string MenuPackageName = "RENLAFEN.MetaClean.RightClickMenu";

    /// <summary>
    /// With a null buffer and zero length, the call reports the required length through the ref
    /// argument.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    /// <summary>Whether this process is the packaged copy.</summary>
    public static bool IsPackaged { get; } = DetectPackaged();

    /// <summary>
    /// Only the first call's result is kept, because IsPackaged is computed once.
    /// </summary>
    static bool DetectPackaged()
    {
        // The P/Invoke exists only on Windows, so other systems report unpackaged without calling
        // it.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // NoPackage means running unpackaged.
            int length = 0;
            // A non-positive length after the probe also counts as unpackaged.
            if (GetCurrentPackageFullName(ref length, null) == AppModelErrorNoPackage || length <= 0) return false;
            var name = new char[length];
            // A package whose name cannot be read still counts as packaged; the shell extension's
            // own identity does not.
            return GetCurrentPackageFullName(ref length, name) != 0
                || !new string(name).StartsWith(MenuPackageName + "_", StringComparison.OrdinalIgnoreCase);
        }
        // The export is missing on older releases, which means unpackaged.
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>The version this copy is: the assembly's major, minor and build.</summary>
    public static string Version { get; } =
        typeof(AppInstall).Assembly.GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}"
            : "0.0.0";
}
