using System.IO;
using System.Text.Json;

namespace MetaClean.Windows;

/// <summary>The application's update preferences: whether to check on its own, when it last
/// did, and a version the user has chosen to skip.</summary>
public sealed record UpdateSettings(
    bool AutomaticChecks = true,
    DateTimeOffset? LastChecked = null,
    string? SkippedVersion = null);

/// <summary>Persists the preferences beside the rest of the per-machine settings.</summary>
public sealed class UpdatePreferences
{
    readonly string _path;

    /// <summary>The current preferences.</summary>
    public UpdateSettings Settings { get; private set; } = new();

    /// <summary>Create the preferences.</summary>
    public UpdatePreferences(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MetaClean", "updates.json");
        // A missing or damaged file must not stop the application from opening: start from
        // the defaults and write a good one when the first change is made.
        if (File.Exists(_path))
        {
            // A file holding JSON null yields the defaults instead of a null Settings.
            try { Settings = JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(_path)) ?? new(); }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Save the settings.</summary>
    public void Set(UpdateSettings settings)
    {
        // Memory is updated before the write, so a failed save still changes Settings for this
        // run.
        Settings = settings;
        // The folder may not exist yet on a first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A unique temporary name means two concurrent saves never share a scratch file.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
            // Writing and then moving means readers see either the old file or the whole new one,
            // never a partial write.
            File.Move(temporary, _path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>The shared instance.</summary>
    public static UpdatePreferences Current { get; } = new();
}
