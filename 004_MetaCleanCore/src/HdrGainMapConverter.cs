/*
 * Rewrites an Apple HDR gain-map HEIF into a layout with a tmap derived item, and reads the
 * headroom back from such files. HeadroomStops turns two maker values into stops.
 * ConvertAppleGainMapToIso parses the file and hides the Apple auxC property. It then adds colour,
 * size and pixel properties, plus a tmap item whose Description payload lives in idat, along with
 * references and a group, and serializes the result. IsoGainMapStops reads the stops rational back
 * out of that payload.
 */
using System.Buffers.Binary;

namespace MetaClean.Core;

public static class HdrGainMapConverter
{
    public const string AppleGainMapType = "urn:com:apple:photo:2020:aux:hdrgainmap";
    public const double AppleExponent = 2.21;
    public const double StrongestConvertible = 1.85;

    public static double? HeadroomStops(double maker33, double maker48)
    {
        // The negated comparisons also reject NaN, because every comparison with NaN is false.
        if (!(maker33 > 0) || !(maker48 >= 0) || !(maker48 <= 7)) return null;
        var denominator = 2.303 - 0.303 * maker48;
        double stops;
        // Example: maker33 0.5 and maker48 2 give denominator 1.697, so stops = min(1.399, 1.697)
        // = 1.399; maker33 2 and maker48 0 give 3.
        if (maker33 < 1)
            stops = maker48 <= 0.01 ? 1.8 - 20 * maker48 : Math.Min(1.601 - 0.101 * maker48, denominator);
        else
            stops = maker48 == 0 ? 3 : Math.Min(2, denominator);
        // Results of 0.01 stops or less count as no headroom.
        return stops > 0.01 ? stops : null;
    }

    /// <summary>
    /// Grid-searches gamma from 0.3 to 1.2 in steps of 0.002. It keeps the gamma whose curve
    /// stops·x^(1/gamma) has the smallest worst-case gap from log2(1+(gain−1)·x^AppleExponent) over
    /// 254 interior samples. On a tie, the earlier and smaller gamma wins.
    /// </summary>
    public static double FittedGamma(double stops)
    {
        var gain = Math.Pow(2, stops);
        var best = double.PositiveInfinity;
        var bestGamma = 0.65;
        for (var step = 0; step <= 450; step++)
        {
            var gamma = 0.3 + step * 0.002;
            var error = 0.0;
            for (var i = 1; i < 255; i++)
            {
                var x = i / 255.0;
                var values = Math.Log2(1 + (gain - 1) * Math.Pow(x, AppleExponent));
                var encoded = stops * Math.Pow(x, 1 / gamma);
                error = Math.Max(error, Math.Abs(encoded - values));
                // Once the running maximum reaches the best so far, this gamma cannot win, so
                // sampling stops early.
                if (error >= best) break;
            }
            if (error < best) { best = error; bestGamma = gamma; }
        }
        return bestGamma;
    }

    /// <summary>
    /// Six header bytes, the last one 0x40, are followed by seven big-endian 32-bit
    /// numerator/denominator pairs. That makes 62 bytes, the exact length IsoGainMapStops requires.
    /// </summary>
    internal static byte[] Description(double stops, double gamma)
    {
        var output = new List<byte>(6 + 28) { 0, 0, 0, 0, 0, 0x40 };
        void Rational(uint numerator, uint denominator)
        { output.AddRange(Bytes.Be32(numerator)); output.AddRange(Bytes.Be32(denominator)); }
        // Rounds half away from zero, e.g. stops 1.5 over 8388608 gives numerator 12582912.
        void Scaled(double value, uint denominator) => Rational((uint)Math.Round(value * denominator, MidpointRounding.AwayFromZero), denominator);
        Rational(0, 1);
        // This numerator sits at byte offset 14 and its denominator at 18; IsoGainMapStops divides
        // the two.
        Scaled(stops, 8388608);
        Rational(0, 16777216);
        Scaled(stops, 8388608);
        Scaled(gamma, 16777216);
        Rational(10737, 1073741824);
        Rational(10737, 1073741824);
        return output.ToArray();
    }

    public static byte[]? ConvertAppleGainMapToIso(byte[] file, double stops)
    {
        // Negligible headroom or headroom above StrongestConvertible gives null, as does any
        // structural mismatch below.
        if (stops <= 0.01 || stops > StrongestConvertible) return null;
        var heif = Heif.Parse(file);
        if (heif == null || heif.HasGroups) return null;
        var auxIndex = heif.Properties.FindIndex(p => p.Type == "auxC" && p.Body.Length > 4 && Heif.Text(p.Body, 4) == AppleGainMapType);
        if (auxIndex < 0) return null;
        var gainReference = heif.References.FirstOrDefault(r =>
        {
            // Association bytes carry a 1-based property index in the low 7 bits, hence auxIndex +
            // 1.
            return r.Type == "auxl" && r.To.Count == 1 && r.To[0] == heif.Primary && heif.Associations.TryGetValue(r.From, out var a) && a.Any(x => (x & 0x7F) == auxIndex + 1);
        });
        // Files that already hold a tmap item are left alone.
        if (gainReference == null || heif.Items.Any(i => i.Type == "tmap")) return null;
        var gain = gainReference.From;
        var gainXmp = heif.References.Where(r => r.Type == "cdsc" && r.To.Count == 1 && r.To[0] == gain)
            .Select(r => r.From).Where(id => heif.Items.Any(i => i.Id == id && i.Type == "mime")).ToHashSet();

        if (!heif.Associations.TryGetValue(heif.Primary, out var primaryProperties)) return null;
        var size = primaryProperties.Select(heif.Property).FirstOrDefault(p => p?.Type == "ispe" && p.Body?.Length == 12);
        if (size == null || heif.Items.Count == 0) return null;
        // The new item takes the next id above the largest existing one.
        var tileId = heif.Items.Max(i => (int)i.Id) + 1;
        if (tileId >= 65534) return null;
        byte? releasedRotation = primaryProperties.Any(a => heif.Property(a)?.Type == "irot")
            ? primaryProperties.First(a => heif.Property(a)?.Type == "irot") : null;
        var rotationBody = releasedRotation.HasValue ? heif.Property(releasedRotation.Value)?.Body : null;
        // An odd irot value is a quarter turn, so the copied width and height are swapped.
        var swapped = ((rotationBody is { Length: > 0 } ? rotationBody[0] : 0) & 1) == 1;
        byte[] releasedRotationAssociation = releasedRotation.HasValue
            ? new byte[] { (byte)(0x80 | releasedRotation.Value & 0x7F) } : [];
        var auxCopyIndex = heif.Properties[auxIndex];
        // A zero-filled free box of the same body size keeps every later property index, and so
        // every association, unchanged.
        heif.Properties[auxIndex] = new Heif.Box("free", new byte[auxCopyIndex.Body.Length]);
        // Returns the new 1-based index, which must fit in 7 bits; hence the 127 check.
        byte Property(string type, byte[] body) { heif.Properties.Add(new Heif.Box(type, body)); return (byte)heif.Properties.Count; }
        var traditionalColour = Property("colr", [.."nclx"u8.ToArray(), 0, 2, 0, 2, 0, 2, 0x80]);
        var presentationColour = Property("colr", [.."nclx"u8.ToArray(), 0, 12, 0, 16, 0, 0, 0x80]);
        var sourceWidth = size.Body.AsSpan(4, 4).ToArray();
        var sourceHeight = size.Body.AsSpan(8, 4).ToArray();
        var tileSize = Property("ispe",
        [
            0, 0, 0, 0,
            .. !swapped ? sourceWidth.Concat(sourceHeight).ToArray() : sourceHeight.Concat(sourceWidth).ToArray()
        ]);
        var pixelInformation = Property("pixi", [0, 0, 0, 0, 3, 10, 10, 10]);
        if (heif.Properties.Count > 127) return null;

        var gainAssociations = heif.Associations.TryGetValue(gain, out var previousGain) ? previousGain : [];
        var rotationIndex = (releasedRotation ?? 0) & 0x7F;
        // The gain item drops its auxC and irot associations and gains the traditional colour as
        // essential. The rotation is then re-added, marked essential.
        heif.Associations[gain] =
        [
            .. gainAssociations.Where(a => (a & 0x7F) != auxIndex + 1 && (a & 0x7F) != rotationIndex),
            (byte)(0x80 | traditionalColour),
            .. releasedRotationAssociation
        ];
        heif.Associations[(ushort)tileId] = [(byte)(0x80 | presentationColour), tileSize, pixelInformation, .. releasedRotationAssociation];
        heif.AssociationOrder.Add((ushort)tileId);
        // XMP mime items describing the gain image are removed together with their cdsc references
        // and locations. Their extents stored in the file body are passed to Serialized.
        heif.Items.RemoveAll(i => gainXmp.Contains(i.Id));
        heif.Items.Add(new Heif.Item((ushort)tileId, "tmap", [.. Bytes.Be32(1 << 25), .. Bytes.Be16(tileId), 0, 0, .."tmap"u8.ToArray(), 0]));
        heif.References.RemoveAll(r => r.Type == "auxl" && r.From == gain || r.Type == "cdsc" && gainXmp.Contains(r.From));
        // Metadata that described the primary now also describes the tmap item.
        foreach (var reference in heif.References.Where(r => r.Type == "cdsc" && r.To.Count == 1 && r.To[0] == heif.Primary))
            reference.To = [heif.Primary, (ushort)tileId];
        // Primary first, then gain; IsoGainMapStops checks that the primary comes first.
        heif.References.Add(new Heif.Reference("dimg", (ushort)tileId, [heif.Primary, gain]));

        heif.Group = ((uint)(tileId + 1), new[] { (uint)tileId, heif.Primary });
        var output = FittedGamma(stops);
        var description = Description(stops, output);
        var displacedData = heif.Locations.Where(l => gainXmp.Contains(l.Id) && l.Method == 0)
            .SelectMany(l => l.Extents).ToArray();
        heif.Locations.RemoveAll(l => gainXmp.Contains(l.Id));
        heif.Locations.Add(new Heif.Location(
            (ushort)tileId, 1, 0, 0, [((ulong)heif.Idat.Count, (ulong)description.Length)]));
        heif.Idat.AddRange(description);
        // The tmap brand goes second, or first when the list is empty.
        if (!heif.Brands.Contains("tmap")) heif.Brands.Insert(Math.Min(1, heif.Brands.Count), "tmap");
        return heif.Serialized(displacedData);
    }

    /// <summary>
    /// Returns null unless the tmap derives from the primary plus one other image, no Apple auxC
    /// remains, and its idat payload is 62 bytes with header byte 0 and a positive denominator.
    /// </summary>
    public static double? IsoGainMapStops(byte[] file)
    {
        var heif = Heif.Parse(file);
        var tmap = heif?.Items.FirstOrDefault(i => i.Type == "tmap");
        if (heif == null || tmap == null) return null;
        var derived = heif.References.FirstOrDefault(r => r.Type == "dimg" && r.From == tmap.Id);
        if (derived == null || derived.To.Count != 2 || derived.To[0] != heif.Primary) return null;
        if (heif.Properties.Any(p => p.Type == "auxC" && p.Body.Length >= 4 && Heif.Text(p.Body, 4) == AppleGainMapType))
            return null;
        var location = heif.Locations.FirstOrDefault(l => l.Id == tmap.Id);
        if (location?.Method != 1 || location.Extents.Count == 0) return null;
        var (offset, length) = location.Extents[0];
        if (length != 62 || offset + 62 > (ulong)heif.Idat.Count) return null;
        var p = heif.Idat.GetRange((int)offset, 62).ToArray();
        double Unsigned(int at) => BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(at));
        if (p[0] != 0 || Unsigned(18) <= 0) return null;
        return Unsigned(14) / Unsigned(18);
    }

    /// <summary>
    /// True when no HDRGainMapHeadroom tag appears, including for empty metadata.
    /// </summary>
    public static bool HasOlderAppleGainMap(IEnumerable<MetadataEntry> metadata) => !metadata.Any(e => e.Group == "XMP-HDRGainMap" && e.Tag == "HDRGainMapHeadroom");
}
