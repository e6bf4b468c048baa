/*
 * Lists the accepted document formats and decides which metadata field ids apply to a format, with
 * the record shapes for inspected and editable fields. Any format outside the named cases is
 * matched against odf. fields.
 */
using System.IO;

namespace MetaClean.Windows;

public static class DocumentFormats
{
    public static readonly string[] Extensions = ["pdf", "docx", "xlsx", "pptx", "doc", "xls", "ppt", "odt", "ods", "odp"];
    public const string Description = "PDF, Word, Excel, PowerPoint and OpenDocument";
    /// <summary>
    /// Compares the extension without its dot and case-insensitively, so Report.PDF matches pdf; a
    /// path with no extension never matches.
    /// </summary>
    public static bool Supports(string path) => Extensions.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
    /// <summary>
    /// Builds one dialog filter entry of the form Documents|*.pdf;*.docx and so on for every listed
    /// extension.
    /// </summary>
    public static string PickerFilter => "Documents|" + string.Join(';', Extensions.Select(e => "*." + e));
    /// <summary>Most metadata fields are format-specific. Credential and AI fields remain
    /// cross-format because they can appear in any supported document.</summary>
    public static bool FieldApplies(string id, string format)
        => id.StartsWith("credentials.") || id.StartsWith("ai.") || format switch
    {
        "pdf" => id.StartsWith("pdf."),
        "docx" or "xlsx" or "pptx" => id.StartsWith("ooxml.") || id.StartsWith(format + "."),
        "doc" or "xls" or "ppt" => id.StartsWith("legacy."),
        _ => id.StartsWith("odf.")
    };
}
public sealed record DocumentField(string Id, string Label, string Value, string Category, bool Editable, bool ContentRisk, string? Reason = null);
public sealed record DocumentEditField(string Id, string Label, string Value, string Source, string? Reason = null, string Kind = "text")
{
    /// <summary>
    /// Only the date and integer kinds get a hint; any other Kind, including the default text,
    /// yields null.
    /// </summary>
    public string? InputHint => Kind switch
    {
        "date" or "pdf-date" => "Date and time · e.g. 2026-10-07T12:30:00+03:00",
        "utc-date" => "Date and time in UTC · e.g. 2026-10-07T12:30:00Z",
        "integer" => "Whole number",
        _ => null
    };
}
