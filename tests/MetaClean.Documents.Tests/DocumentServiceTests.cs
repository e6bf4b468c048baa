/*
 * Tests the Office document path. DocumentService inspects, cleans and edits .docx, .xlsx and
 * .pptx files through metaclean-documents. DocumentWatchService watches a folder, waits for a new
 * file to settle, reports it and cleans it only while its licence check passes. Office builds a
 * minimal OOXML package by hand, so each test controls the author and other core properties. The
 * static constructor puts node_modules/.bin at the head of PATH before any test runs, and each
 * test instance gets its own temporary folder, which Dispose removes.
 */
using System.IO.Compression;
using MetaClean.Windows;

namespace MetaClean.Documents.Tests;

/// <summary>Runs DocumentService and DocumentWatchService against metaclean-documents found on
/// PATH (node_modules/.bin first), on Office files built here.</summary>
public sealed class DocumentServiceTests : IDisposable
{
    static DocumentServiceTests()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "node_modules", ".bin"))) root = Path.GetDirectoryName(root)!;
        // Prepending the folder makes the local tool win over any other copy on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "node_modules", ".bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    readonly string _folder = Directory.CreateTempSubdirectory("metaclean-documents-").FullName;
    readonly DocumentService _service = new();
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Writes the parts an OOXML package needs: content types, package relationships, the main part
    /// for the extension, and the core and app property parts. Any extension other than .docx or
    /// .xlsx becomes a presentation.
    /// </summary>
    string Office(string name, string author = "Alice Smith")
    {
        var path = Path.Combine(_folder, name);
        var (main, type, xml) = Path.GetExtension(name) switch
        {
            ".docx" => ("word/document.xml", "wordprocessingml.document", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body/></w:document>"),
            ".xlsx" => ("xl/workbook.xml", "spreadsheetml.sheet", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheets/></workbook>"),
            _ => ("ppt/presentation.xml", "presentationml.presentation", "<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"/>")
        };
        const string rel = "http://schemas.openxmlformats.org/";
        // The archive is finished when the method returns, so the file at path is complete before
        // any caller reads it.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each writer is disposed right after writing. A ZipArchive in Create mode allows only one
        // open entry at a time, so each entry must be closed before the next is created.
        void Add(string entry, string text) { using var writer = new StreamWriter(zip.CreateEntry(entry).Open()); writer.Write(text); }
        Add("[Content_Types].xml", $"<Types xmlns=\"{rel}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            $"<Override PartName=\"/{main}\" ContentType=\"application/vnd.openxmlformats-officedocument.{type}.main+xml\"/><Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/><Override PartName=\"/docProps/app.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.extended-properties+xml\"/></Types>");
        Add("_rels/.rels", $"<Relationships xmlns=\"{rel}package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}officeDocument/2006/relationships/officeDocument\" Target=\"{main}\"/>" +
            $"<Relationship Id=\"rId2\" Type=\"{rel}package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/><Relationship Id=\"rId3\" Type=\"{rel}officeDocument/2006/relationships/extended-properties\" Target=\"docProps/app.xml\"/></Relationships>");
        Add(main, xml);
        // The author parameter lets a test rebuild the same file with different content, as the
        // changed-source refusal does.
        Add("docProps/core.xml", $"<cp:coreProperties xmlns:cp=\"{rel}package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
            $"<dc:title>Plan</dc:title><dc:creator>{author}</dc:creator><cp:lastModifiedBy>Bob Jones</cp:lastModifiedBy><dcterms:created xsi:type=\"dcterms:W3CDTF\">2026-01-02T03:04:05Z</dcterms:created><dcterms:modified xsi:type=\"dcterms:W3CDTF\">2026-02-03T04:05:06Z</dcterms:modified></cp:coreProperties>");
        Add("docProps/app.xml", $"<Properties xmlns=\"{rel}officeDocument/2006/extended-properties\"><Application>Microsoft Office</Application><Company>Acme</Company></Properties>");
        return path;
    }

    static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms and fails once about 30 seconds have passed.
        for (var waited = 0; !condition(); waited += 20) { Assert.True(waited < 30000, "timed out"); await Task.Delay(20); }
    }

    /// <summary>
    /// ToDictionary throws on a duplicate id, so each inspection must report every field once.
    /// </summary>
    static Dictionary<string, string> Values(DocumentInspection report) => report.Fields.ToDictionary(f => f.Id, f => f.Value);

    [Fact]
    public async Task CapabilitiesAndInspectionDescribeOfficeProperties()
    {
        var capabilities = await _service.CapabilitiesAsync(CancellationToken.None);
        Assert.Equal(["docx", "xlsx", "pptx"], capabilities.Formats);
        Assert.Contains(capabilities.Fields, f => f.Id == "ooxml.creator" && f.Category == "privacy");
        Assert.Contains(capabilities.Fields, f => f.Id == "ooxml.title" && f.Category == "descriptive");
        foreach (var name in new[] { "report.docx", "book.xlsx", "slides.pptx" })
        {
            // All three formats must expose the creator the same way, since every one is read from
            // docProps/core.xml.
            var report = await _service.InspectAsync(Office(name), CancellationToken.None);
            Assert.Equal(Path.GetExtension(name)[1..], report.Format);
            Assert.Equal("Alice Smith", Values(report)["ooxml.creator"]);
        }
        var docx = Values(await _service.InspectAsync(Path.Combine(_folder, "report.docx"), CancellationToken.None));
        // Dates come back as the W3CDTF text stored in core.xml, unchanged.
        Assert.Equal(("Plan", "2026-01-02T03:04:05Z", "2026-02-03T04:05:06Z"), (docx["ooxml.title"], docx["ooxml.created"], docx["ooxml.modified"]));
    }

    [Fact]
    public async Task PrivacyCleanWritesAVerifiedCleanCopy()
    {
        var source = Office("report.docx");
        var before = await _service.InspectAsync(source, CancellationToken.None);
        var selection = new DocumentSelection();
        // After selecting only this category, the selection cannot be saved for this report.
        selection.Select("AI & credentials", before);
        Assert.False(selection.CanSave(before));
        // Privacy takes the creator but not the title, which the capabilities list as descriptive.
        selection.Select("Privacy", before);
        Assert.True(selection.Contains(before, before.Fields.Single(f => f.Id == "ooxml.creator")));
        Assert.False(selection.Contains(before, before.Fields.Single(f => f.Id == "ooxml.title")));
        // NextCopy puts copies in a Clean folder beside the source with a clean_ prefix, as the
        // next assertion shows.
        var destination = new SaveLocationPreferences(Path.Combine(_folder, "save-location.json")).Destination.NextCopy(source);
        Assert.Equal(Path.Combine(_folder, "Clean", "clean_report.docx"), destination);

        // The before report lets the service check that the source is unchanged since inspection;
        // selection.For turns the chosen categories into field ids.
        var result = await _service.CleanAsync(source, destination, before, selection.For(before), CancellationToken.None);

        Assert.True(result.Passed);
        var after = await _service.InspectAsync(destination, CancellationToken.None);
        // The hash reported for the written copy must match the one a fresh inspection computes.
        Assert.Equal(result.OutputSha256, after.SourceSha256);
        // The last-modified-by and company fields are removed along with the creator, while the
        // descriptive title stays.
        Assert.DoesNotContain(after.Fields, f => f.Id is "ooxml.creator" or "ooxml.lastModifiedBy" or "ooxml.company");
        Assert.Equal("Plan", Values(after)["ooxml.title"]);
    }

    [Fact]
    public async Task TitleEditWritesAModifiedCopyAndKeepsEverythingElse()
    {
        var source = Office("report.docx");
        var before = await _service.InspectAsync(source, CancellationToken.None);
        // The draft has surrounding spaces, and the saved value is trimmed, as the result below
        // shows.
        var selection = new DocumentSelection { Editing = true, Drafts = { ["ooxml.title"] = " Final plan " } };
        // modified: true gives a modified_ prefix directly beside the source, with no Clean
        // folder.
        var destination = DocumentService.NextCopy(source, modified: true);

        var result = await _service.EditAsync(source, destination, before, selection.ChangesFor(before), CancellationToken.None);

        Assert.Equal(Path.Combine(_folder, "modified_report.docx"), destination);
        Assert.Equal("Final plan", result.ModifiedValues!["ooxml.title"]);
        var expected = Values(before);
        expected["ooxml.title"] = "Final plan";
        // Comparing the whole dictionary shows that no field other than the title changed.
        Assert.Equal(expected, Values(await _service.InspectAsync(destination, CancellationToken.None)));
    }

    [Fact]
    public async Task RefusalsKeepTheirMessages()
    {
        var source = Office("report.docx");
        var before = await _service.InspectAsync(source, CancellationToken.None);
        var destination = Path.Combine(_folder, "clean_report.docx");
        async Task Refused(string message, Func<Task> action) =>
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidOperationException>(action)).Message);

        await Refused("Choose at least one detected detail to clean.",
            () => _service.CleanAsync(source, destination, before, [], CancellationToken.None));
        // The fixture has no subject property, so this id is not among the reported findings.
        await Refused("The cleaning selection includes unsupported findings.",
            () => _service.CleanAsync(source, destination, before, ["ooxml.subject"], CancellationToken.None));
        // Submitting the current title unchanged counts as no change.
        await Refused("Change at least one supported metadata field before saving.",
            () => _service.EditAsync(source, destination, before, new() { ["ooxml.title"] = "Plan" }, CancellationToken.None));
        File.Delete(source);
        // Rebuilding the file with a different author changes its content, so it no longer matches
        // the earlier inspection.
        Office("report.docx", "Carol White");
        await Refused("The source changed after inspection. Inspect it again.",
            () => _service.CleanAsync(source, destination, before, ["ooxml.creator"], CancellationToken.None));
        // None of the refusals leaves a destination file behind.
        Assert.False(File.Exists(destination));

        var engine = Path.Combine(_folder, "other-engine");
        // A shell script used as the engine replies with version 2 and exits with 3.
        File.WriteAllText(engine, "#!/bin/sh\necho '{\"version\":2,\"ok\":false,\"error\":{\"message\":\"newer engine\"}}'\nexit 3\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The expected message is the service's own, not the "newer engine" text from the reply.
        await Refused("Unsupported document report version.",
            () => new DocumentService(null, engine).InspectAsync(source, CancellationToken.None));
    }

    [Fact]
    public async Task WatchCleansASettledDocumentOnlyWhileLicensed()
    {
        var licensed = true;
        // The second argument is the licence gate and throws whenever licensed is false. The 400
        // ms interval is the settle time that the assertion after the finding checks.
        var watch = new DocumentWatchService(new DocumentService(),
            _ => licensed ? Task.CompletedTask : throw new InvalidOperationException("Licence inactive"),
            Path.Combine(_folder, "document-watch.json"), TimeSpan.FromMilliseconds(400), TimeSpan.FromMilliseconds(100),
            () => new SaveLocationPreferences(Path.Combine(_folder, "save-location.json")).Destination);
        var found = new TaskCompletionSource<DocumentPending>();
        // The event completes the task with the first pending document found.
        watch.FindingAdded += found.SetResult;
        watch.Start();
        // Configuration and roots are added only after the service reports Ready.
        await Until(() => watch.Ready);
        var root = Directory.CreateDirectory(Path.Combine(_folder, "Inbox")).FullName;
        watch.Configure(enabled: true);
        await watch.AddRootAsync(root);
        var written = DateTimeOffset.UtcNow;
        var source = Path.Combine(root, "book.xlsx");
        // The file is moved into the watched folder, so it appears there already complete rather
        // than being written in place.
        File.Move(Office("book.xlsx"), source);

        var pending = await found.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The finding must not arrive before the settle time has passed since the file appeared.
        Assert.True(DateTimeOffset.UtcNow - written >= TimeSpan.FromMilliseconds(400));
        Assert.Equal(source, pending.Path);

        licensed = false;
        // With the gate refusing, CompleteAsync throws and no Clean folder is created inside the
        // root.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => watch.CompleteAsync(pending, watch.Defaults, true, CancellationToken.None));
        Assert.Equal("Licence inactive", refused.Message);
        Assert.False(Directory.Exists(Path.Combine(root, "Clean")));
        // The refusal is also published on Error, possibly later, hence the polling.
        await Until(() => watch.Error is not null);
        Assert.Equal("Licence inactive", watch.Error);

        licensed = true;
        var copy = await watch.CompleteAsync(pending, watch.Defaults, true, CancellationToken.None);
        await watch.StopAsync();
        // Watch copies go into a Clean folder inside the watched root.
        Assert.Equal(Path.Combine(root, "Clean", "clean_book.xlsx"), copy!.SavedPath);
        Assert.DoesNotContain(copy.Result.After.Fields, f => f.Id == "ooxml.creator");
        // A completed finding is removed from Pending.
        Assert.Empty(watch.Pending);
    }
}
