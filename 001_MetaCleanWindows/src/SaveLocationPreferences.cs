/*
 * Remembers the chosen save location as JSON in a per-user file. It loads the file once on
 * construction and replaces it on each Set.
 */
using System.IO;
using System.Text.Json;

namespace MetaClean.Windows;

/// <summary>Local, non-secret destination memory. If it cannot be read the default remains usable.</summary>
public sealed class SaveLocationPreferences
{
    private readonly string _path;
    public CopyDestination Destination { get; private set; } = new();
    public string Summary => Destination.IsCustom ? Destination.Folder ?? "No folder chosen" : "Clean subfolder beside each original";
    public SaveLocationPreferences(string? path = null)
    {
        // Defaults to MetaClean\save-location.json under local application data.
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaClean", "save-location.json");
        // An unreadable or malformed file, or a null result, leaves the default destination in
        // place.
        if (File.Exists(_path))
            try { Destination = JsonSerializer.Deserialize<CopyDestination>(File.ReadAllText(_path)) ?? new(); }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }
    public void Set(CopyDestination destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The uniquely named temporary file is moved over the target, so a failed write leaves the
        // earlier file intact. Destination changes only after the move.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(destination));
            File.Move(temporary, _path, overwrite: true);
            Destination = destination;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// One shared instance loaded from the default path.
    /// </summary>
    public static SaveLocationPreferences Current { get; } = new();
}
