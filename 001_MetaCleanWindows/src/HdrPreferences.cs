using System.IO;
using System.Text.Json;
using MetaClean.Core;

namespace MetaClean.Windows;

/// <summary>The Settings switch "Describe HDR in the standard format", kept beside the other
/// per-machine settings. The value lives in Core's <see cref="HdrPolicy.StandardForm"/>, which
/// every clean reads.</summary>
public sealed class HdrPreferences
{
    readonly string _path;

    private sealed record Saved(bool StandardForm);

    /// <summary>Whether cleans write HDR in the standard form.</summary>
    public bool StandardForm => HdrPolicy.StandardForm;

    /// <summary>Load the saved choice into the policy. A missing or damaged file keeps the default (off).</summary>
    public HdrPreferences(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaClean", "hdr.json");
        if (File.Exists(_path))
            try { HdrPolicy.StandardForm = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path))?.StandardForm ?? false; }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    /// <summary>Save the choice and apply it to the cleans that follow.</summary>
    public void Set(bool standardForm)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Saved(standardForm)));
            File.Move(temporary, _path, overwrite: true);
            HdrPolicy.StandardForm = standardForm;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>The shared instance; the window reads it at start-up so the saved choice reaches the first clean.</summary>
    public static HdrPreferences Current { get; } = new();
}
