using System.IO;
using System.Runtime.InteropServices;
using MetaClean.Core;
using Microsoft.Win32;

namespace MetaClean.Windows;

/// <summary>
/// The per-user right-click entry "Clean with RentaDor" on supported photos, videos, documents and
/// folders. It starts MetaClean.exe with the chosen path; a copy already running receives the paths
/// through the single-instance hand-off, so several selected files arrive as one open.
///
/// <para>The entry lives under HKEY_CURRENT_USER\Software\Classes, so no administrator rights are
/// needed. Whether it is wanted is kept under HKEY_CURRENT_USER\Software\MetaClean (on by default
/// for an installed copy), so <c>/RegisterExplorerMenu</c> after an update rewrites it with the new
/// program path only when the user still wants it.</para></summary>
public static class ExplorerMenu
{
    const string Verb = "MetaClean.Clean";
    const string Label = "Clean with RentaDor";
    const string SettingsKey = @"Software\MetaClean";
    const string SettingName = "ExplorerMenu";

    // Where the sparse package that puts the entry on Windows 11's first menu is registered.
    const string PackageRepository = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    const int ShcneAssocChanged = 0x08000000;

    /// <summary>Every place the entry is registered: each supported extension, and folders.</summary>
    static IEnumerable<string> Targets =>
        MediaFormats.Extensions.Concat(DocumentFormats.Extensions.Select(extension => "." + extension))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(extension => $@"Software\Classes\SystemFileAssociations\{extension}\shell\{Verb}")
            .Append($@"Software\Classes\Directory\shell\{Verb}");

    /// <summary>A packaged copy's menu comes with its package, so only other copies offer the switch.</summary>
    public static bool OffersSwitch => OperatingSystem.IsWindows() && !AppInstall.IsPackaged;

    /// <summary>Whether the user wants the entry; changing it registers or removes it at once. Until
    /// the user chooses, an installed copy has it (its installer registers it) and an unpacked one not.</summary>
    public static bool IsEnabled
    {
        get => !OperatingSystem.IsWindows()
            || (Registry.CurrentUser.OpenSubKey(SettingsKey)?.GetValue(SettingName) is int wanted ? wanted != 0 : IsInstalledCopy);
        set
        {
            if (!OperatingSystem.IsWindows()) return;
            using (var settings = Registry.CurrentUser.CreateSubKey(SettingsKey))
                settings.SetValue(SettingName, value ? 1 : 0, RegistryValueKind.DWord);
            Refresh(notifyShell: true);
        }
    }

    /// <summary>Whether this copy runs from an installed location rather than an unpacked folder.</summary>
    public static bool IsInstalledCopy
    {
        get
        {
            var folder = AppContext.BaseDirectory;
            return new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
                }
                .Where(root => root.Length > 0)
                .Any(root => folder.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        }
    }

    public static bool IsWindows11 => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    /// <summary>Whether the sparse menu package is registered for this user, putting the entry on the first menu.</summary>
    public static bool IsOnFirstMenu
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var packages = Registry.CurrentUser.OpenSubKey(PackageRepository);
            return packages?.GetSubKeyNames().Any(name => name.StartsWith(AppInstall.MenuPackageName + "_", StringComparison.OrdinalIgnoreCase)) == true;
        }
    }

    /// <summary>
    /// Writes the entry with this program's path when it is wanted, removes it otherwise, and
    /// tells Explorer to reread its menus when asked.
    /// </summary>
    public static void Refresh(bool notifyShell)
    {
        if (!OperatingSystem.IsWindows()) return;
        var program = Path.Combine(AppContext.BaseDirectory, "MetaClean.exe");
        var wanted = IsEnabled;
        foreach (var target in Targets)
        {
            if (!wanted)
            {
                Registry.CurrentUser.DeleteSubKeyTree(target, throwOnMissingSubKey: false);
                continue;
            }
            using var verb = Registry.CurrentUser.CreateSubKey(target);
            verb.SetValue("", Label);
            verb.SetValue("Icon", "\"" + program + "\",0");
            // Several selected files start one process each; the first copy gathers them into one open.
            verb.SetValue("MultiSelectModel", "Player");
            using var command = verb.CreateSubKey("command");
            command.SetValue("", "\"" + program + "\" \"%1\"");
        }
        if (notifyShell) SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
    }
}
