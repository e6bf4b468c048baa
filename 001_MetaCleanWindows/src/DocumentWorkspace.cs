namespace MetaClean.Windows;

/// <summary>Each tab keeps its own documents, selection, error and scroll position, so its
/// selection survives tab switching but never leaks between tabs.</summary>
sealed class DocumentWorkspace
{
    public List<DocumentItem> Items { get; } = [];
    public string? SelectedPath { get; set; }
    public string? Error { get; set; }
    public double ScrollOffset { get; set; }
}

sealed class DocumentWorkspaces
{
    readonly Dictionary<string, DocumentWorkspace> _states = [];
    /// <summary>
    /// Creates a workspace the first time a tab is asked for, so later calls return the same state.
    /// </summary>
    public DocumentWorkspace For(string tab) => _states.TryGetValue(tab, out var state) ? state : _states[tab] = new();
}
