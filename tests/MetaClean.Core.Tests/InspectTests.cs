/*
 * Runs MediaService.InspectAsync end to end on generated files. A tagged JPEG must come back with
 * its GPS, artist and camera tags in the expected categories, and with its frame size and codec.
 * Paths the service cannot inspect must be refused with exact messages. Each test owns a Media
 * folder, which is deleted when the test ends.
 */
using MetaClean.Core;

namespace MetaClean.Core.Tests;

public class InspectTests
{
    [Fact]
    public async Task InspectsAJpegCarryingLocationPersonAndCamera()
    {
        using var media = new Media();
        var service = new MediaService(null, null, media.Workspaces);
        var report = await service.InspectAsync(media.Make("photo.jpg"), CancellationToken.None);
        // Single throws when a tag is missing or appears more than once in its group, so each
        // lookup also checks that the tag is reported exactly once.
        MetadataCategory Category(string group, string tag) => report.Metadata.Single(e => e.Group == group && e.Tag == tag).Category;
        Assert.Equal(MetadataCategory.Location, Category("GPS", "GPSLatitude"));
        Assert.Equal(MetadataCategory.Privacy, Category("IFD0", "Artist"));
        Assert.Equal(MetadataCategory.Device, Category("IFD0", "Make"));
        // Either status is accepted here. When the status is Unknown, the report must also carry
        // the warning that the credential tool is missing.
        Assert.True(report.Credentials.Status is CredentialStatus.Absent or CredentialStatus.Unknown);
        if (report.Credentials.Status == CredentialStatus.Unknown) Assert.Contains("c2patool is unavailable; credential state is unknown", report.Warnings);
        // 64x48 is the frame size Media.Make asks ffmpeg for, and a still JPEG is reported as an
        // mjpeg video stream.
        Assert.Equal((64, 48, "mjpeg"), (report.Properties!.Width, report.Properties.Height, report.Properties.VideoCodec));
    }

    [Fact]
    public async Task RefusesFilesItCannotInspect()
    {
        using var media = new Media();
        var service = new MediaService(null, null, media.Workspaces);
        var png = media.Make("picture.png");
        // Renaming a real PNG to .jpg makes the extension and the content disagree, which the last
        // refusal checks.
        File.Move(png, media.Path("renamed.jpg"));
        File.WriteAllText(media.Path("notes.txt"), "text");
        async Task<string> Refusal(string path) => (await Assert.ThrowsAsync<MetadataException>(() => service.InspectAsync(path, CancellationToken.None))).Message;
        Assert.Equal("File does not exist", await Refusal(media.Path("missing.jpg")));
        Assert.Equal("Unsupported file type", await Refusal(media.Path("notes.txt")));
        // A bare relative name is refused even though a file of that name sits in the test folder.
        Assert.Equal("Only fully qualified local file paths are supported", await Refusal("renamed.jpg"));
        Assert.Equal("Extension .jpg contains PNG", await Refusal(media.Path("renamed.jpg")));
    }
}
