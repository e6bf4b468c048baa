namespace MetaClean.Core;

public static class MediaFormats
{
    // Both HEIF extensions are listed together, so the photo checks decide the same way for
    // `.heic` and `.heif`.
    public static readonly IReadOnlySet<string> PhotoExtensions = Set(".jpg", ".jpeg", ".png", ".heic", ".heif", ".webp", ".tif", ".tiff", ".avif");
    public static readonly IReadOnlySet<string> VideoExtensions = Set(".mp4", ".mov");
    /// <summary>
    /// Built from the two sets above, so a format added to either one is also supported and appears
    /// in the dialog pattern.
    /// </summary>
    public static readonly IReadOnlySet<string> Extensions = Set([.. PhotoExtensions, .. VideoExtensions]);
    /// <summary>
    /// Unused in this file; unlike PictureCheckedExtensions it holds the formats whose picture data
    /// is not checked.
    /// </summary>
    public static readonly IReadOnlySet<string> OriginalExtensions = Set(".jpg", ".jpeg", ".png", ".mp4", ".mov");
    public static readonly IReadOnlySet<string> PictureCheckedExtensions = Set(".heic", ".heif", ".avif", ".webp", ".tif", ".tiff");
    /// <summary>
    /// The order here is the order shown to users; DisplayList needs at least two entries, since it
    /// splits off the last one.
    /// </summary>
    public static readonly IReadOnlyList<string> DisplayNames = [
        "JPG", "PNG", "HEIC", "WebP", "TIFF", "AVIF", "MP4", "MOV",
    ];

    /// <summary>
    /// Comparison ignores case, so ".JPG" and ".jpg" are the same member.
    /// </summary>
    private static HashSet<string> Set(params string[] items) => new(items, StringComparer.OrdinalIgnoreCase);

    public static bool IsPhoto(string path) => PhotoExtensions.Contains(Path.GetExtension(path));
    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));
    public static bool Supports(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Whether the file is one of the containers whose picture data is checked: HEIC/HEIF, AVIF,
    /// WebP and TIFF.
    /// </summary>
    public static bool ChecksPictureData(string path) => PictureCheckedExtensions.Contains(Path.GetExtension(path));

    /// <summary>Both HEIF extensions (.heic and .heif), so a condition added for one of the
    /// pair cannot silently leave the other behind.</summary>
    public static bool IsHeif(string path)
    {
        // Path.GetExtension keeps the dot and returns an empty string when there is none, which
        // matches no case.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".heic" or ".heif";
    }

    /// <summary>Both spellings of the TIFF extension.</summary>
    public static bool IsTiff(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".tif" or ".tiff";
    }

    /// <summary>"JPG, PNG, HEIC, WebP, TIFF, AVIF, MP4 or MOV" from the one format list, so a
    /// new format cannot be added to the clean and missing from the messages about it.</summary>
    /// <param name="conjunction">"or" for what a file may be, "and" for what is needed.</param>
    public static string DisplayList(string conjunction = "or") =>
        string.Join(", ", DisplayNames.Take(DisplayNames.Count - 1)) + $" {conjunction} {DisplayNames[^1]}";

    /// <summary>The supported extensions as wildcards for an Open dialog's filter, in a fixed
    /// order.</summary>
    public static string DialogPattern => string.Join(";", Extensions.Order(StringComparer.Ordinal)
        .Select(extension => "*" + extension));

    /// <summary>Whether the detected file type agrees with the type its extension says.</summary>
    public static bool DetectedTypeMatches(string? detected, string extension)
    {
        // A null detected type becomes empty and so matches no extension.
        var type = (detected ?? "").ToUpperInvariant();
        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => type == "JPEG",
            ".png" => type == "PNG",
            ".mp4" => type == "MP4",
            ".mov" => type == "MOV",
            ".heic" or ".heif" => type is "HEIC" or "HEIF",
            ".avif" => type == "AVIF",
            ".webp" => System.Text.RegularExpressions.Regex.Split(type, "[^A-Z]+").Contains("WEBP"),
            ".tif" or ".tiff" => type == "TIFF",
            _ => false,
        };
    }
}
