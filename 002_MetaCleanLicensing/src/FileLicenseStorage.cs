using System.Text.Json;
using System.Text.Json.Serialization;

namespace MetaClean.Licensing;

/// <summary>
/// Keeps the random installation id and the stored licence as files in %LOCALAPPDATA%/MetaClean
/// (~/.local/share/MetaClean off Windows).
/// </summary>
public sealed class FileLicenseStorage : ILicenseStorage
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "MetaClean");

    private string IdPath => Path.Combine(_directory, "installation-id");

    private string LicensePath => Path.Combine(_directory, "license.json");

    /// <summary>Returns the id kept across runs, creating a random one on first use.</summary>
    public Guid InstallationId()
    {
        if (File.Exists(IdPath) && Guid.TryParseExact(File.ReadAllText(IdPath).Trim(), "D", out var id)) return id;
        id = Guid.NewGuid();
        Write(IdPath, id.ToString("D"));
        return id;
    }

    public StoredLicense? Load()
    {
        try { return File.Exists(LicensePath) ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllBytes(LicensePath), Json) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Save(StoredLicense value) => Write(LicensePath, JsonSerializer.Serialize(value, Json));

    /// <summary>Deletes the stored licence; the installation id stays.</summary>
    public void PurgeAuthorization() => File.Delete(LicensePath);

    // Written to a temporary file first and moved over the old one, so a reader never sees half a file.
    private void Write(string path, string text)
    {
        Directory.CreateDirectory(_directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, true);
    }
}
