/*
 * Classify gives a metadata entry, named by its ExifTool group and tag, one category. It
 * lowercases both names, runs an ordered chain of group and tag tests, and returns at the first
 * match, falling back to Custom. The order matters: the later tag tests are broad substring
 * matches, so the earlier rules claim entries before those tests can. IsFaceData is usable on its
 * own and is also the second step of the chain.
 */
namespace MetaClean.Core;

/// <summary>
/// Assigns a metadata category by (group, tag), falling back to Custom for anything not
/// matched.
/// </summary>
public static class MetadataClassifier
{
    /// <summary>
    /// Matches when any pattern occurs as an ordinal substring of the value, so a tag such as
    /// "lensserialnumber" matches "serialnumber".
    /// </summary>
    private static bool Has(string value, params string[] patterns) => patterns.Any(value.Contains);

    /// <summary>Whether the (group, tag) pair holds face or person-in-image region data.</summary>
    public static bool IsFaceData(string group, string tag)
    {
        var lg = group.ToLowerInvariant();
        var lt = tag.ToLowerInvariant();

        return lg is "xmp-mwg-rs" or "xmp-apple-fi" or "xmp-mp"
            || lt.StartsWith("personinimage", StringComparison.Ordinal)
            || lt == "imageregion";
    }

    /// <summary>
    /// displayValue is read only by the CompressorName test below, so omitting it just sends every
    /// CompressorName entry to Editing.
    /// </summary>
    public static MetadataCategory Classify(string group, string tag, string? displayValue = null)
    {
        var lg = group.ToLowerInvariant();
        var lt = tag.ToLowerInvariant();

        // Credentials: JUMBF/C2PA content credentials.
        if (Has(lg, "jumbf", "c2pa") || lg == "cbor" || lt.Contains("c2pa")
            || (lg == "jpeg2000" && Has(lt, "actions", "hash", "salt")))
        {
            // Credentials come first, so any tag in a JUMBF, C2PA or CBOR group is classified here
            // even if it would pass a later location or date test.
            return MetadataCategory.Credentials;
        }

        // Face/person-in-image data are personal identifiers.
        if (IsFaceData(group, tag))
        {
            return MetadataCategory.Privacy;
        }

        // Orientation: camera display rotation.
        if (lt == "orientation" || Has(lt, "rotation", "matrixstructure"))
        {
            return MetadataCategory.Orientation;
        }

        // This sits before the Editing test, which would otherwise catch every "compressorname"
        // tag. A value of " avc coding " passes after Trim with the case-insensitive compare,
        // while a null displayValue falls through to Editing.
        if (lt == "compressorname" && string.Equals(displayValue?.Trim(), "AVC Coding", StringComparison.OrdinalIgnoreCase))
        {
            return MetadataCategory.Technical;
        }

        // Editing: software/encoder stamps and edit history.
        if (Has(lt, "software", "encoder", "compressorname", "creatortool", "xmptoolkit"))
        {
            return MetadataCategory.Editing;
        }
        if (lg == "xmp-creatoratom" || (lg == "xmp-xmpmm" && Has(lt, "history", "derivedfrom", "documentid", "instanceid", "originaldocumentid")))
        {
            return MetadataCategory.Editing;
        }

        // QuickTime track handler names are decoding plumbing, not reusable descriptions.
        if ((lg.StartsWith("track") || lg == "quicktime")
            && lt is "handlerdescription" or "handlername")
        {
            return MetadataCategory.Technical;
        }
        if (lg == "ifd1" && lt == "thumbnailoffset")
        {
            return MetadataCategory.Technical;
        }
        // Every tag in the Adobe group is Technical, whatever its name.
        if (lg == "adobe")
        {
            return MetadataCategory.Technical;
        }
        if (lg == "photoshop" && lt is "xresolution" or "yresolution" or "displayedunitsx" or "displayedunitsy")
        {
            return MetadataCategory.Technical;
        }

        // Technical: file facts and encoding.
        if (lg is "file" or "system" or "jfif" || lg.StartsWith("composite")
            || lg.StartsWith("sof") || lt is "exiftoolversion" or "ycbcrpositioning")
        {
            return MetadataCategory.Technical;
        }

        // Colour profiles.
        if (lg.Contains("icc") || (lt.Contains("profile") && lt.Contains("color")) || lt is "colorspace" or "gamma")
        {
            return MetadataCategory.ColorProfile;
        }

        // Location.
        if (Has(lt, "gps", "location", "latitude", "longitude"))
        {
            // Location follows the Technical checks, so a "gps" tag in a Composite group has
            // already returned Technical.
            return MetadataCategory.Location;
        }

        // Device serial numbers: camera/lens identity.
        if (Has(lt, "make", "model", "serialnumber", "lensmodel", "lensserialnumber"))
        {
            return MetadataCategory.Device;
        }

        // Timestamps.
        if (Has(lt, "datetimeoriginal", "createdate", "modifydate", "datecreated", "timecreated", "creationdate", "creationtime"))
        {
            return MetadataCategory.Timestamps;
        }

        // Descriptive text.
        if (Has(lt, "title", "description", "comment", "caption", "headline", "subject", "keyword", "rating", "label"))
        {
            // Descriptive is tested before Privacy, so a tag such as "CaptionWriter" lands here
            // through "caption".
            return MetadataCategory.Descriptive;
        }

        // Personal metadata: credit, author, copyright, contact.
        if (Has(lt, "artist", "author", "creator", "owner", "copyright", "rights", "email", "phone", "contact", "credit"))
        {
            // "CreatorTool" never reaches here, because the Editing test above has already claimed
            // it.
            return MetadataCategory.Privacy;
        }

        // Editing history.
        if (Has(lt, "history", "documentancestors", "derivedfrom", "ingredients", "edit", "photoshop"))
        {
            return MetadataCategory.Editing;
        }

        // Other rendered/codec/container plumbing.
        if (lg is "quicktime" or "itemlist" or "keys" or "userdata" or "riff" or "meta" || lg.StartsWith("track") || lg.StartsWith("png"))
        {
            // Container groups come last, so a QuickTime CreateDate has already returned
            // Timestamps, while its other unmatched tags end up here.
            return MetadataCategory.Technical;
        }

        // An empty group and tag reach this line, because no pattern occurs in an empty string.
        return MetadataCategory.Custom;
    }
}
