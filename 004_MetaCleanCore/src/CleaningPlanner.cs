using System.Text.RegularExpressions;

namespace MetaClean.Core;

public static class CleaningPlanner
{
  /// <summary>
  /// Plan rejects any path whose extension, including its leading dot, is not in this set.
  /// </summary>
  public static readonly IReadOnlySet<string> SupportedExtensions = MediaFormats.Extensions;

  /// <summary>
  /// These group names make an entry selected whenever RemoveEXIF is set, whatever its category.
  /// Case is ignored.
  /// </summary>
  private static readonly HashSet<string> ExifGroups = new(StringComparer.OrdinalIgnoreCase)
    { "IFD0", "IFD1", "ExifIFD", "GPS", "InteropIFD", "MakerNotes", "SubIFD" };

  /// <summary>
  /// With RemoveQuickTime set, any of these groups or any group starting with "Track" is selected.
  /// </summary>
  private static readonly HashSet<string> QuickTimeGroups = new(StringComparer.OrdinalIgnoreCase)
    { "QuickTime", "ItemList", "Keys", "UserData" };

  // Tags that are never removed (structural/media integrity)
  private static readonly HashSet<string> Structural = new(StringComparer.OrdinalIgnoreCase)
  {
    "ImageWidth", "ImageHeight", "ExifImageWidth", "ExifImageHeight", "PixelXDimension", "PixelYDimension",
    "Compression", "PhotometricInterpretation", "SamplesPerPixel", "BitsPerSample", "PlanarConfiguration",
    "ComponentsConfiguration", "YCbCrSubSampling", "YCbCrPositioning", "XResolution", "YResolution",
    "ResolutionUnit", "StripOffsets", "StripByteCounts", "ThumbnailOffset", "ThumbnailLength", "SubfileType",
    "OldSubfileType", "FillOrder", "RowsPerStrip", "Predictor", "SampleFormat", "ExtraSamples", "MinSampleValue",
    "MaxSampleValue", "SMinSampleValue", "SMaxSampleValue", "TileWidth", "TileLength", "TileOffsets",
    "TileByteCounts", "ImageDepth", "TileDepth", "ColorMap", "Indexed", "T4Options", "T6Options", "JPEGTables",
    "JPEGProc", "JPEGRestartInterval", "JPEGQTables", "JPEGDCTables", "JPEGACTables", "YCbCrCoefficients",
    "ReferenceBlackWhite", "TransferFunction", "InkSet", "NumberOfInks", "DotRange", "Thresholding", "CellWidth",
    "CellLength", "GrayResponseUnit", "GrayResponseCurve", "HalftoneHints", "FreeOffsets", "FreeByteCounts",
    "PageNumber"
  };

  /// <summary>
  /// Matches a quoted JSON key "provenance" followed by a colon, with an optional prefix such as
  /// "ns:provenance". It is applied to the raw value text of Pantry entries.
  /// </summary>
  private static readonly Regex PantryLink = new("\"(?:[\\w-]+:)?provenance\"\\s*:",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  public static bool RemovesMakerNotes(CleaningOptions options) => options.RemoveDevice || options.RemoveEXIF;

  /// <summary>
  /// The comparison is case-sensitive, so Selected lowercases the tag first and every term must be
  /// lowercase.
  /// </summary>
  private static bool Has(string value, params string[] terms) => terms.Any(value.Contains);

  /// <summary>
  /// Builds the list of identities that verification should find gone and the ExifTool arguments
  /// that remove them, preferring whole-group wipes where nothing kept would be lost.
  /// </summary>
  public static CleaningPlan Plan(string path, CleaningOptions options, IReadOnlyList<MetadataEntry> entries)
  {
    if (!SupportedExtensions.Contains(Path.GetExtension(path))) throw new MetadataException("Unsupported file type");
    if (!options.HasSelections) throw new MetadataException("Select at least one category");
    // Two entries with one identity could not be told apart in the targets or arguments, so
    // planning stops. An empty entry list passes.
    if (entries.GroupBy(e => e.Identity).Any(g => g.Count() > 1))
      throw new MetadataException("Ambiguous duplicate metadata identity; refusing to clean");

    // The whole dcterms group is dropped only when credentials are selected and some dcterms tag
    // ends in "Provenance".
    var dropDcterms = options.RemoveCredentials && entries.Any(e => IsProvenance(e) && IsDublinCore(e.Group));
    var dropPantry = options.RemoveCredentials && entries.Any(e => IsPantryProvenance(e.Identity)
      && (IsProvenance(e) || PantryLink.IsMatch(e.Value.GetRawText())));
    // An entry goes if a group dropped for provenance owns it, or if it is removable, selected and
    // not already a cleared timestamp.
    bool DropsOrWipes(MetadataEntry e) => (dropDcterms && IsDublinCore(e.Group)) || (dropPantry && IsPantryProvenance(e.Identity))
      || (Removable(e) && Selected(e, options) && !e.IsClearedTimestamp);
    // A group is wiped whole only if at least one member goes and every other member is going or
    // volatile. Example: two selected XMP tags plus a Packet entry gives true. Add a kept title
    // and it gives false.
    bool Cleanable(Func<MetadataEntry, bool> member) => entries.Any(e => member(e) && DropsOrWipes(e))
      && entries.Where(member).All(e => DropsOrWipes(e) || VolatileMetadata(e));

    // IPTC groups count as Photoshop members, so a Photoshop wipe needs IPTC to be cleanable too.
    static bool photoshop(MetadataEntry e) => e.Group.Equals("Photoshop", StringComparison.OrdinalIgnoreCase)
      || e.Group.StartsWith("IPTC", StringComparison.OrdinalIgnoreCase);
    var wipePhotoshop = entries.Any(e => e.Group.Equals("Photoshop", StringComparison.OrdinalIgnoreCase)) && Cleanable(photoshop);
    // XMP holding Credentials entries is never wiped whole unless credentials are selected.
    var wipeXmp = Cleanable(e => e.Group.StartsWith("XMP", StringComparison.OrdinalIgnoreCase))
      && (options.RemoveCredentials || !entries.Any(e => e.Group.StartsWith("XMP", StringComparison.OrdinalIgnoreCase) && e.Category == MetadataCategory.Credentials));
    // Photoshop entries become targets only with a whole Photoshop wipe. Otherwise they stay
    // untouched.
    var targets = entries.Where(e => DropsOrWipes(e) && (!e.Group.Equals("Photoshop", StringComparison.OrdinalIgnoreCase) || wipePhotoshop))
      .Select(e =>
      {
        // QuickTime and Track create and modify dates may read back as a canonical zero instead of
        // vanishing, so either result passes.
        var timestamp = (e.Group.Equals("QuickTime", StringComparison.OrdinalIgnoreCase) || e.Group.StartsWith("Track", StringComparison.OrdinalIgnoreCase))
          && (e.Tag.EndsWith("CreateDate", StringComparison.OrdinalIgnoreCase) || e.Tag.EndsWith("ModifyDate", StringComparison.OrdinalIgnoreCase));
        return new RemovalTarget(e.Identity, timestamp ? RemovalExpectation.AbsentOrCanonicalZero : RemovalExpectation.Absent);
      })
      .Distinct().OrderBy(t => t.Identity.Group, StringComparer.Ordinal).ThenBy(t => t.Identity.Tag, StringComparer.Ordinal).ToArray();
    // Maker-note identities are covered by one group-wide argument instead of per-tag ones.
    var makerNotes = entries.Where(e => e.IsMakerNote && DropsOrWipes(e)).Select(e => e.Identity).ToHashSet();
    // True when a group-wide argument already removes the identity, so no per-tag argument is
    // emitted for it.
    bool FormerlyOwnedTag(MetadataIdentity id) => (wipePhotoshop && (id.Group.Equals("Photoshop", StringComparison.OrdinalIgnoreCase) || id.Group.StartsWith("IPTC", StringComparison.OrdinalIgnoreCase)))
      || (wipeXmp && id.Group.StartsWith("XMP", StringComparison.OrdinalIgnoreCase)) || (dropDcterms && IsDublinCore(id.Group)) || (dropPantry && IsPantryProvenance(id));
    // Each remaining target becomes a per-tag delete, e.g. "-GPS:GPSLatitude=".
    var exclusions = targets.Where(t => !FormerlyOwnedTag(t.Identity) && !makerNotes.Contains(t.Identity)).Select(t => $"-{t.Identity.Group}:{t.Identity.Tag}=").ToList();
    if (makerNotes.Count > 0) exclusions.Add("-MakerNotes:all=");
    if (wipePhotoshop) exclusions.Add("-Photoshop:all=");
    // The full XMP wipe already covers dcterms and Pantry, so their narrower arguments are only
    // needed without it.
    if (wipeXmp) exclusions.Add("-XMP:all=");
    else
    {
      if (dropDcterms) exclusions.Add("-XMP-dcterms:all=");
      if (dropPantry) exclusions.Add("-XMP-xmpMM:Pantry=");
    }
    // Deleting XMP tags must not leave a fresh toolkit stamp behind.
    if (targets.Any(t => t.Identity.Group.StartsWith("XMP", StringComparison.OrdinalIgnoreCase))
      && !exclusions.Contains("-XMP-x:XMPToolkit=")) exclusions.Add("-XMP-x:XMPToolkit=");
    // Credential removal always strips JUMBF, whether or not any entry listed it.
    if (options.RemoveCredentials) exclusions.Add("-JUMBF:all=");

    var tiff = MediaFormats.IsTiff(path);
    // Group and tag must both match, and the comparison is case-sensitive.
    static bool IsSafeCopyBackTag(MetadataEntry entry) => entry.Group is "IFD0" or "IFD1" or "ExifIFD" && entry.Tag is "XResolution" or "YResolution" or "ResolutionUnit" or "YCbCrPositioning" or "Orientation";
    // Kept ExifIFD ColorSpace and ComponentsConfiguration are restored for every format. The other
    // safe layout tags are restored only for non-TIFF files.
    bool CopiedBackAsIs(MetadataEntry e) => e.Group == "ExifIFD" && e.Tag is "ColorSpace" or "ComponentsConfiguration"
      ? !DropsOrWipes(e)
      : !tiff && IsSafeCopyBackTag(e);
    // A whole XMP wipe would also take the kept Packet and RdfBaggage entries, so these are copied
    // back as well.
    bool ClonedByCopyBack(MetadataEntry e) => CopiedBackAsIs(e)
      || (wipeXmp && IsXmp(e) && e.Category is MetadataCategory.Packet or MetadataCategory.RdfBaggage && !DropsOrWipes(e));
    // Copy-back restores kept colour tags, safe layout tags and the XMP a whole-group wipe would take along.
    var affected = entries.Where(ClonedByCopyBack).Select(e => e.Identity).Distinct().OrderBy(x => x.Group, StringComparer.Ordinal).ThenBy(x => x.Tag, StringComparer.Ordinal).ToArray();
    // Copy-back is added only when something is deleted and something needs restoring. The
    // absolute path keeps the source independent of the working directory.
    if (exclusions.Count > 0 && affected.Length > 0)
    {
      exclusions.Add("-tagsFromFile");
      exclusions.Add(Path.GetFullPath(path));
      exclusions.AddRange(affected.Select(x => "-" + x.Group + ":" + x.Tag));
    }
    // This flag is set when a Track CompressorName is among the targets.
    var compressorName = targets.Any(t => t.Identity.Group.StartsWith("Track", StringComparison.OrdinalIgnoreCase) && t.Identity.Tag.Equals("CompressorName", StringComparison.OrdinalIgnoreCase));
    // This flag is set when maker notes are being removed while a maker-note colour profile, which
    // Removable always keeps, remains.
    var makerNotesPresent = makerNotes.Count > 0 && entries.Any(e => e.IsMakerNote && e.Category == MetadataCategory.ColorProfile && !DropsOrWipes(e));
    return new CleaningPlan(targets, exclusions, options.RemoveCredentials, compressorName, makerNotesPresent);
  }

  /// <summary>
  /// Says whether the user's options ask for this entry. Removable decides separately whether it
  /// may go at all.
  /// </summary>
  private static bool Selected(MetadataEntry e, CleaningOptions o)
  {
    // Maker notes follow the device/EXIF switches alone, ignoring their category.
    if (e.IsMakerNote) return RemovesMakerNotes(o);
    var g = e.Group; var t = e.Tag.ToLowerInvariant();
    // Face regions are removed with device data.
    if (o.RemoveDevice && MetadataClassifier.IsFaceData(e.Group, e.Tag)) return true;
    if (o.RemoveCredentials && WatchSignal.IsRecognizedDigitalSourceType(e)) return true;
    // Either the category is selected or a group switch covers the entry. A GPS entry is selected
    // under RemoveEXIF even when its category is not.
    return o.Selects(e.Category)
      || (o.RemoveEXIF && ExifGroups.Contains(g)) || (o.RemoveXMP && g.StartsWith("XMP", StringComparison.OrdinalIgnoreCase))
      || (o.RemoveIPTC && g.StartsWith("IPTC", StringComparison.OrdinalIgnoreCase))
      || (o.RemoveQuickTime && (QuickTimeGroups.Contains(g) || g.StartsWith("Track", StringComparison.OrdinalIgnoreCase)))
      || (o.RemoveSoftware && Has(t, "software", "encoder", "compressorname", "creatortool", "xmptoolkit"));
  }

  /// <summary>
  /// Says whether an entry may be deleted at all, whatever was selected.
  /// </summary>
  private static bool Removable(MetadataEntry e)
  {
    // Maker notes are removable except colour profile data.
    if (e.IsMakerNote) return e.Category != MetadataCategory.ColorProfile;
    if (e.Category is MetadataCategory.Grouping or MetadataCategory.RawMakerNote or MetadataCategory.Packet or MetadataCategory.RdfBaggage) return false;
    // Structural tags are matched by name alone, in any group.
    if (Structural.Contains(e.Tag)) return false;
    var g = e.Group;
    // Orientation is always kept (Verify checks it is preserved). QuickTime and track header facts
    // (brands, durations, offsets, colour boxes) are container structure that ExifTool cannot delete.
    if (e.Category == MetadataCategory.Orientation || (g.Equals("QuickTime", StringComparison.OrdinalIgnoreCase)
      || g.StartsWith("Track", StringComparison.OrdinalIgnoreCase)) && e.Category is MetadataCategory.Technical or MetadataCategory.ColorProfile) return false;
    // File, System and JFIF groups, plus groups starting with Composite or SOF, are never removed.
    return !g.Equals("File", StringComparison.OrdinalIgnoreCase) && !g.Equals("System", StringComparison.OrdinalIgnoreCase)
      && !g.Equals("JFIF", StringComparison.OrdinalIgnoreCase) && !g.StartsWith("Composite", StringComparison.OrdinalIgnoreCase)
      && !g.StartsWith("SOF", StringComparison.OrdinalIgnoreCase);
  }

  internal static bool IsProvenance(MetadataEntry e) => e.Tag.EndsWith("Provenance", StringComparison.OrdinalIgnoreCase);
  internal static bool IsDublinCore(string group) => group.Equals("XMP-dcterms", StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// The group comparison ignores case, but the "Pantry" prefix must match exactly.
  /// </summary>
  internal static bool IsPantryProvenance(MetadataIdentity id) => id.Group.Equals("XMP-xmpMM", StringComparison.OrdinalIgnoreCase)
    && id.Tag.StartsWith("Pantry", StringComparison.Ordinal);
  /// <summary>
  /// Volatile entries may vanish in a whole-group wipe without blocking Cleanable.
  /// </summary>
  internal static bool VolatileMetadata(MetadataEntry e) => e.Category is MetadataCategory.RawMakerNote or MetadataCategory.Packet or MetadataCategory.RdfBaggage || e.IsClearedTimestamp;
  internal static bool IsXmp(MetadataEntry e) => e.Group.StartsWith("XMP", StringComparison.OrdinalIgnoreCase);
}
