/*
 * Tracks one opened document from inspection until it is saved or skipped.
 */
using System.IO;

namespace MetaClean.Windows;

sealed class DocumentItem(string path, DocumentInspection report)
{
    public string Path => path;
    public DocumentInspection Report => report;
    public DocumentSelection Selection { get; } = new();
    public DocumentCleanResult? Result { get; set; }
    public string? SavedPath { get; set; }
    public string? Error { get; set; }
    public bool Skipped { get; set; }
    /// <summary>
    /// Saving is offered only while the item is neither skipped nor holding a result.
    /// </summary>
    public bool CanSave => Pending && Selection.CanSave(Report);
    public bool Pending => !Skipped && Result is null;
}
