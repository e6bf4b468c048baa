using System;
using System.Collections.Generic;
using System.Linq;

namespace MetaClean.Windows;

/// <summary>
/// Status and detail of credentials (signatures, certificates) found in a document.
/// </summary>
public sealed record DocumentCredentials(string Status, string Detail);

/// <summary>
/// An embedded item the user can choose to remove.
/// </summary>
public sealed record DocumentEmbeddedSelection(string Id, string Label, string Category);

/// <summary>
/// What the document helper reports it can handle.
/// </summary>
public sealed record DocumentCapabilities(
    int Version,
    bool Ok,
    string[] Formats,
    DocumentField[] Fields,
    DocumentEmbeddedSelection[]? EmbeddedSelections = null)
{
    /// <summary>
    /// The regular fields followed by one field per embedded selection.
    /// </summary>
    public DocumentField[] SelectionFields
    {
        get
        {
            // A new list is built on every read, so callers get a fresh array each time and
            // mutating it never changes Fields or EmbeddedSelections.
            var fields = new List<DocumentField>();
            fields.AddRange(Fields);
            // A null EmbeddedSelections adds nothing, so the result is then just a copy of Fields.
            fields.AddRange((EmbeddedSelections ?? Array.Empty<DocumentEmbeddedSelection>())
                .Select(f => new DocumentField(f.Id, f.Label, "", f.Category, true, false, null)));
            return fields.ToArray();
        }
    }
}

/// <summary>
/// Result of inspecting a single document.
/// </summary>
public sealed record DocumentInspection(
    int Version,
    bool Ok,
    string Format,
    string SourceSha256,
    DocumentField[] Fields,
    string[] Warnings,
    string[] Blockers,
    DocumentCredentials Credentials,
    DocumentEditField[]? EditFields = null);

/// <summary>
/// A single named check with its outcome.
/// </summary>
public sealed record DocumentCheck(string Name, bool Passed, string Detail);

/// <summary>
/// Overall verification status with the individual checks.
/// </summary>
public sealed record DocumentVerification(string Status, DocumentCheck[] Checks);
