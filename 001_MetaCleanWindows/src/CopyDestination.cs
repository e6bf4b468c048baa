/*
 * Resolves the folder for a cleaned copy and picks an unused file name in it. NextCopy calls
 * DirectoryFor first, so each name it returns lies in a checked folder that, in the default case,
 * has been created.
 */
using System.IO;

namespace MetaClean.Windows;

/// <summary>Where completed copies are saved. <c>CustomChoice</c> marks a custom location even
/// when no folder has been chosen yet.</summary>
public sealed record CopyDestination(string? Folder = null, bool CustomChoice = false)
{
    public bool IsCustom => CustomChoice || Folder is not null;

    public string DirectoryFor(string source)
    {
        if (IsCustom && Folder is null) throw new IOException("Choose a save folder in Save location before saving copies.");
        // Without a custom folder the copy goes to a Clean subfolder beside the source, so
        // C:\Docs\a.pdf resolves to C:\Docs\Clean.
        var folder = Path.GetFullPath(Folder ?? Path.Combine(Path.GetDirectoryName(source)!, "Clean"));
        // Checks each existing ancestor up to the root; any link or file along the way rejects the
        // path.
        for (var scan = folder; scan is not null; scan = Path.GetDirectoryName(scan))
            if (Directory.Exists(scan) || File.Exists(scan))
            {
                var attributes = File.GetAttributes(scan);
                if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0)
                    throw new IOException("The save folder must be a real folder, not a file or link.");
            }
        // Only the default folder is created; a custom folder must already exist.
        if (Folder is null) Directory.CreateDirectory(folder);
        else if (!Directory.Exists(folder)) throw new IOException("The chosen save folder is unavailable. Choose another folder in Save location.");
        return folder;
    }

    public string NextCopy(string source, bool modified = false, int startingAt = 1)
    {
        var folder = DirectoryFor(source);
        var basename = (modified ? "modified_" : "clean_") + Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        for (var number = Math.Max(1, startingAt); number < 100_000; number++)
        {
            // The first number gets no suffix: clean_a.pdf, then clean_a_2.pdf.
            var path = Path.Combine(folder, basename + (number == 1 ? "" : "_" + number) + extension);
            if (File.Exists(path) || Directory.Exists(path)) continue;
            // A name counts as free only when reading its attributes reports it missing; other
            // errors propagate.
            try { File.GetAttributes(path); } catch (FileNotFoundException) { return path; } catch (DirectoryNotFoundException) { return path; }
        }
        throw new IOException("No available copy filename.");
    }
}
