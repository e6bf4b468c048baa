/*
 * Tracks which detected document fields the user wants removed, through a named preset or a Custom
 * id set, plus draft values for editing. For derives the removal list from an inspection report,
 * ChangesFor derives edits from Drafts, and CanSave combines either with the report's blockers.
 */
namespace MetaClean.Windows;

public sealed class DocumentSelection
{
    public string Preset { get; set; } = "Privacy";
    public bool Editing { get; set; }
    public Dictionary<string, string> Drafts { get; set; } = [];
    public HashSet<string> SelectedIds { get; set; } = [];
    /// <summary>
    /// Only fields with no Reason whose trimmed draft differs from the current value count; a draft
    /// " Title " against the value "Title" is not a change.
    /// </summary>
    public Dictionary<string, string> ChangesFor(DocumentInspection report) =>
        (report.EditFields ?? [])
            .Where(f => f.Reason is null && Drafts.TryGetValue(f.Id, out var value) &&
                value.Trim() != f.Value)
            .ToDictionary(f => f.Id, f => Drafts[f.Id].Trim());
    public bool CanSave(DocumentInspection report) =>
        report.Blockers.Length == 0 && (Editing
            ? report.Credentials?.Status == "absent" && ChangesFor(report).Count > 0
            : For(report).Length > 0);
    public string SaveTitle => Editing ? "Save modified copy" : "Save clean copy";
    public string? TrackedAction { get; set; }
    public DocumentSelection Copy() => new() { Preset = Preset, SelectedIds = [.. SelectedIds],
        TrackedAction = TrackedAction, Editing = Editing,
        Drafts = new Dictionary<string, string>(Drafts) };
    /// <summary>
    /// Non-editable fields never appear. Custom takes listed ids plus risk-free embedded.* fields
    /// whose embedded.category.&lt;category&gt; switch is selected; other presets always skip
    /// content-risk, content and review fields.
    /// </summary>
    public string[] For(DocumentInspection report) =>
        report.Fields.Where(f => f.Editable && (Preset == "Custom"
            ? SelectedIds.Contains(f.Id) || f.Id.StartsWith("embedded.", StringComparison.Ordinal) && !f.ContentRisk &&
                SelectedIds.Contains("embedded.category." + f.Category)
            : !f.ContentRisk && f.Category is not ("content" or "review") &&
                (Preset == "All metadata" || Preset == "Privacy" && f.Category is "privacy" or "credentials" or "ai" ||
                 Preset == "AI & credentials" && f.Category is "credentials" or "ai")))
            .Select(f => f.Id).ToArray();
    /// <summary>Switches to a preset and checks exactly the details it takes from this report.</summary>
    public void Select(string preset, DocumentInspection report)
    {
        Preset = preset;
        SelectedIds = [.. For(report)];
    }
    public bool Contains(DocumentInspection report, DocumentField field) => For(report).Contains(field.Id);
    // Entering Custom preserves the preset selection but detaches from
    // category switches.
    public void Toggle(DocumentInspection report, string id, bool selected)
    {
        // Rebuilding from For replaces SelectedIds with the field ids currently chosen, which
        // contain no embedded.category ids, so the toggle then applies to an explicit list.
        if (Preset != "Custom" || !id.StartsWith("embedded.category.", StringComparison.Ordinal) &&
            SelectedIds.Any(i => i.StartsWith("embedded.category.", StringComparison.Ordinal)))
            SelectedIds = [.. For(report)];
        Preset = "Custom";
        if (selected) SelectedIds.Add(id);
        else SelectedIds.Remove(id);
    }
}
