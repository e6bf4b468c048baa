/*
 * Runs MediaService end to end on sample files from Media.Make and external tools. Each clean goes
 * through the Clean helper, which cleans, exports a copy, discards the workspace and re-inspects
 * the exported file. The assertions therefore check what reached disk, not the staged result. The
 * tests cover every supported format, per-category isolation, video remuxing, maker notes, Content
 * Credentials and AI labels, and the refusals for empty options, overwrites and exports after
 * discard.
 */
using MetaClean.Core;

namespace MetaClean.Core.Tests;

public class CleanTests
{
    /// <summary>
    /// The export must come before DiscardAsync. After discard the staged file is gone and
    /// ExportAsync refuses, as RefusesBadRequestsAndExports checks.
    /// </summary>
    private static async Task<(VerifiedCleanResult Result, InspectionReport Copy)> Clean(MediaService service, Media media, string source, CleaningOptions options, string name)
    {
        var result = await service.CleanAsync(source, options, null, CancellationToken.None);
        var copy = await service.ExportAsync(result, media.Path(name), CancellationToken.None);
        await service.DiscardAsync(result);
        return (result, await service.InspectAsync(copy, CancellationToken.None));
    }

    /// <summary>
    /// Entries flagged IsClearedTimestamp are ignored, so they never count as their category being
    /// present.
    /// </summary>
    private static bool Has(InspectionReport report, MetadataCategory category)
        => report.Metadata.Any(e => e.Category == category && !e.IsClearedTimestamp);

    /// <summary>
    /// Runs once per extension. Each run makes two separate cleans from the same source, then
    /// checks that the source bytes never changed.
    /// </summary>
    [Theory]
    [InlineData("jpg")] [InlineData("png")] [InlineData("heic")] [InlineData("heif")] [InlineData("webp")] [InlineData("tif")] [InlineData("avif")] [InlineData("mp4")] [InlineData("mov")]
    public async Task PrivacyAndAllCleanEveryFormatAndLeaveTheOriginal(string extension)
    {
        using var media = new Media();
        var service = new MediaService(null, null, media.Workspaces);
        var source = media.Make("source." + extension);
        var original = File.ReadAllBytes(source);
        var (privacy, kept) = await Clean(service, media, source, CleaningOptions.Privacy, "privacy." + extension);
        Assert.Equal(VerificationStatus.Passed, privacy.Verification.Status);
        Assert.False(Has(kept, MetadataCategory.Location) || Has(kept, MetadataCategory.Privacy) || Has(kept, MetadataCategory.Device));
        // The Privacy preset must leave Descriptive and Timestamps in place, so both are required
        // to survive.
        Assert.True(Has(kept, MetadataCategory.Descriptive) && Has(kept, MetadataCategory.Timestamps));
        var (all, bare) = await Clean(service, media, source, CleaningOptions.All, "all." + extension);
        Assert.Equal(VerificationStatus.Passed, all.Verification.Status);
        // After All, Timestamps may remain only as cleared entries, while the other listed
        // categories must be absent entirely.
        Assert.DoesNotContain(bare.Metadata, e => e.Category is MetadataCategory.Location or MetadataCategory.Privacy or MetadataCategory.Device
            or MetadataCategory.Descriptive or MetadataCategory.Editing || e.Category == MetadataCategory.Timestamps && !e.IsClearedTimestamp);
        // The bytes read before either clean must still match after two cleans and two exports.
        Assert.Equal(original, File.ReadAllBytes(source));
    }

    [Fact]
    public async Task EachCategoryFlagRemovesOnlyItsCategory()
    {
        using var media = new Media();
        var service = new MediaService(null, null, media.Workspaces);
        var source = media.Make("photo.jpg");
        var flags = new Dictionary<MetadataCategory, CleaningOptions>
        {
            [MetadataCategory.Location] = new() { RemoveLocation = true }, [MetadataCategory.Privacy] = new() { RemovePrivacy = true },
            [MetadataCategory.Device] = new() { RemoveDevice = true }, [MetadataCategory.Descriptive] = new() { RemoveDescriptive = true },
            [MetadataCategory.Timestamps] = new() { RemoveTimestamps = true }, [MetadataCategory.Editing] = new() { RemoveEditing = true },
        };
        // Each flag is tried alone. Its own category must vanish while every other of the six
        // listed categories survives, and a flag that also strips a neighbour fails with a message
        // naming both.
        foreach (var (category, options) in flags)
        {
            var (result, copy) = await Clean(service, media, source, options, $"{category}.jpg");
            Assert.Equal(VerificationStatus.Passed, result.Verification.Status);
            Assert.False(Has(copy, category), category.ToString());
            Assert.All(flags.Keys.Where(other => other != category), other => Assert.True(Has(copy, other), $"{category} took {other}"));
        }
    }

    [Fact]
    public async Task SoftwareRemovalRemuxesAVideoAndCopiesTheRestBack()
    {
        using var media = new Media();
        var service = new MediaService(null, null, media.Workspaces);
        // A source named like the remux output must not make ffmpeg write over its input.
        var (result, copy) = await Clean(service, media, media.Make("remuxed.mp4"), new() { RemoveSoftware = true }, "clip.mp4");
        Assert.Equal(VerificationStatus.Passed, result.Verification.Status);
        // The source really has a Track1 CompressorName, so the clean had something to remove.
        Assert.Contains(result.SourceInspection.Metadata, e => e.Group == "Track1" && e.Tag == "CompressorName");
        // CompressorName and Encoder may remain only with an empty value.
        Assert.DoesNotContain(copy.Metadata, e => e.Tag is "CompressorName" or "Encoder" && e.DisplayValue.Length > 0);
        // Keys:Artist surviving shows the remuxed file got the rest of the metadata back.
        Assert.Contains(copy.Metadata, e => e.Group == "Keys" && e.Tag == "Artist");
    }

    [Fact]
    public async Task DeviceRemovalKeepsAppleHdrValues()
    {
        using var media = new Media();
        // An Apple maker note holding HDRImageType (10), HDRHeadroom (33) and HDRGain (48).
        byte[] note = [.. "Apple iOS"u8, 0, 0, 1, (byte)'M', (byte)'M', 0, 3,
            0, 10, 0, 9, 0, 0, 0, 1, 0, 0, 0, 5, 0, 33, 0, 10, 0, 0, 0, 1, 0, 0, 0, 56, 0, 48, 0, 10, 0, 0, 0, 1, 0, 0, 0, 64,
            0, 0, 0, 0, 0, 0, 0, 13, 0, 0, 0, 10, 0, 0, 0, 1, 0, 0, 0, 100];
        // The maker note goes into a carrier TIFF first and is then copied into the sample with
        // exiftool's -tagsFromFile, so the source carries it as MakerNotes.
        var carrier = media.Path("carrier.tiff");
        File.WriteAllBytes(carrier, AppleHdrValues.CarrierTiff(note));
        var source = media.Make("hdr-values.tiff");
        Media.Run("exiftool", "-q", "-overwrite_original", "-tagsFromFile", carrier, "-MakerNotes", source);
        var service = new MediaService(null, null, media.Workspaces);
        var (result, copy) = await Clean(service, media, source, new() { RemoveDevice = true }, "clean.tiff");
        Assert.Equal(VerificationStatus.Passed, result.Verification.Status);
        // After RemoveDevice, the only maker-note entries left must be HDRGain and HDRHeadroom.
        // Order sorts the tags, so their sequence in the file does not matter.
        Assert.Equal(["HDRGain", "HDRHeadroom"], copy.Metadata.Where(e => e.IsMakerNote).Select(e => e.Tag).Order());
        // Make, a device tag outside the maker note, must be gone.
        Assert.DoesNotContain(copy.Metadata, e => e.Tag == "Make");
    }

    [Fact]
    public async Task CredentialsGoWithTheirAiLabelAndNeedC2paTool()
    {
        using var media = new Media();
        var signed = media.Path("signed.jpg");
        Media.Run("node", Path.Combine(Root, "tests", "fixtures", "make-signed-jpeg.mjs"), signed);
        // The label is written as a full cv.iptc.org URI, a form
        // WatchSignal.IsRecognizedDigitalSourceType also accepts.
        Media.Run("exiftool", "-q", "-overwrite_original", "-XMP-iptcExt:DigitalSourceType=http://cv.iptc.org/newscodes/digitalsourcetype/trainedAlgorithmicMedia", media.Make("label.jpg"));
        var service = new MediaService(null, null, media.Workspaces);
        // The signed file is checked as Valid before any clean, so the later Absent status
        // reflects removal.
        Assert.Equal(CredentialStatus.Valid, (await service.InspectAsync(signed, CancellationToken.None)).Credentials.Status);
        var (result, copy) = await Clean(service, media, signed, CleaningOptions.CredentialsOnly, "unsigned.jpg");
        Assert.Equal(VerificationStatus.Passed, result.Verification.Status);
        Assert.Equal(CredentialStatus.Absent, copy.Credentials.Status);
        Assert.DoesNotContain(copy.Metadata, e => e.Category == MetadataCategory.Credentials);
        // CredentialsOnly on the labelled file must take DigitalSourceType with it but leave
        // Artist in place.
        var (_, unlabelled) = await Clean(service, media, media.Path("label.jpg"), CleaningOptions.CredentialsOnly, "unlabelled.jpg");
        Assert.DoesNotContain(unlabelled.Metadata, e => e.Tag == "DigitalSourceType");
        Assert.Contains(unlabelled.Metadata, e => e.Tag == "Artist");

        // Without c2patool credential removal cannot be verified and kept credentials cannot be compared.
        var tools = Directory.CreateDirectory(media.Path("tools")).FullName;
        // Symbolic links to exiftool, ffmpeg and ffprobe, resolved to their real targets, form a
        // folder without c2patool. With a null PATH, ToolLocator searches only that folder.
        foreach (var tool in new[] { "exiftool", "ffmpeg", "ffprobe" })
            File.CreateSymbolicLink(Path.Combine(tools, tool), new FileInfo(new ToolLocator().Locate(tool)).ResolveLinkTarget(true)?.FullName ?? new ToolLocator().Locate(tool));
        var blind = new MediaService(new ToolLocator(tools, null), null, media.Workspaces);
        // With c2patool unavailable, cleaning the signed file is refused with exactly this
        // message.
        Assert.Equal("c2patool is required to verify credential removal",
            (await Assert.ThrowsAsync<MetadataException>(() => blind.CleanAsync(signed, CleaningOptions.Privacy, null, CancellationToken.None))).Message);
        // The labelled file has no manifest, yet the clean still fails verification because the
        // kept-credential check has nothing to compare with.
        var refused = await Assert.ThrowsAsync<VerificationFailedException>(() => blind.CleanAsync(media.Path("label.jpg"), new() { RemoveLocation = true }, null, CancellationToken.None));
        Assert.Contains("Preserve unselected credentials: Credential state changed", refused.Message);
        // Neither refusal may leave a workspace folder behind.
        Assert.Empty(Directory.GetDirectories(Path.Combine(media.Folder, "workspaces")));
    }

    [Fact]
    public async Task KeepingCredentialsWhileRemovingLocationIsRefused()
    {
        using var media = new Media();
        var signed = media.Path("signed.jpg");
        Media.Run("node", Path.Combine(Root, "tests", "fixtures", "make-signed-jpeg.mjs"), signed);
        var service = new MediaService(null, null, media.Workspaces);
        // Removing GPS writes into bytes the manifest's hash binding covers, so only the kept credentials fail.
        var refused = await Assert.ThrowsAsync<VerificationFailedException>(() => service.CleanAsync(signed, new() { RemoveLocation = true }, null, CancellationToken.None));
        // Equal rather than Contains: this must be the only failed check, so the location removal
        // itself passed.
        Assert.Equal("Preserve unselected credentials: Credential state changed", refused.Message);
    }

    [Fact]
    public async Task RefusesBadRequestsAndExports()
    {
        using var media = new Media();
        var service = new MediaService(null, null, media.Workspaces);
        var source = media.Make("photo.png");
        async Task<string> Refusal(Func<Task> action) => (await Assert.ThrowsAsync<MetadataException>(action)).Message;
        // Options with every flag false are refused.
        Assert.Equal("Select at least one category", await Refusal(() => service.CleanAsync(source, new(), null, CancellationToken.None)));
        var result = await service.CleanAsync(source, new() { RemoveLocation = true }, null, CancellationToken.None);
        // Exporting onto the source path is refused.
        Assert.Equal("Cannot overwrite the source", await Refusal(() => service.ExportAsync(result, source, CancellationToken.None)));
        await service.ExportAsync(result, media.Path("copy.png"), CancellationToken.None);
        // A second export to an existing destination is refused rather than overwriting the first
        // copy.
        Assert.Equal("Destination already exists", await Refusal(() => service.ExportAsync(result, media.Path("copy.png"), CancellationToken.None)));
        await service.DiscardAsync(result);
        // DiscardAsync deletes the workspace, after which the result can no longer be exported.
        Assert.False(Directory.Exists(result.WorkspacePath));
        Assert.Equal("Verified staged artifact is missing or unmanaged", await Refusal(() => service.ExportAsync(result, media.Path("late.png"), CancellationToken.None)));
    }

    /// <summary>
    /// Five levels up from the test binary's folder, the folder that holds tests/fixtures.
    /// </summary>
    private static string Root => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
}
