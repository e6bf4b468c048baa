/*
 * Extracts Apple's two HDR rational values from an Apple MakerNote block, and can rebuild a
 * smaller MakerNote that holds only those values. MinimalMakerNote checks the 12-byte header and
 * the byte-order marker. It keeps only the directory entries for tags 33 and 48 that hold one
 * rational each, then writes a new directory in the same byte order with the 8-byte values placed
 * right after it. Values parses that reduced block again, and CarrierTiff wraps a reduced
 * MakerNote in a big-endian TIFF whose Exif directory points at it.
 */
using System.Buffers.Binary;

namespace MetaClean.Core;

public static class AppleHdrValues
{
    private static readonly byte[] Header = [.. "Apple iOS"u8, 0, 0, 1];

    public static readonly IReadOnlySet<string> TagNames =
        new HashSet<string>(StringComparer.Ordinal) { "HDRHeadroom", "HDRGain" };

    public static bool IsHdrValue(string group, string tag) =>
        group == "Apple" && TagNames.Contains(tag);

    /// Preserve only Apple's HDR entries when formatting-only
    /// preservation rewrites an otherwise removable MakerNote.
    public static byte[]? MinimalMakerNote(ReadOnlySpan<byte> block)
    {
        // Bytes 12 and 13 must read MM for big-endian or II for little-endian; any other pair is
        // rejected at the null check below.
        if (block.Length < 20 || !block[..12].SequenceEqual(Header)) return null;
        var big = block[12] == 'M' && block[13] == 'M'
            ? true
            : block[12] == 'I' && block[13] == 'I' ? false : (bool?)null;
        if (big is null) return null;
        var count = U16(block, 14, big.Value);
        // Each directory entry is 12 bytes and the first starts at offset 16, so two entries need
        // 16 + 24 = 40 bytes; a shorter block returns null instead of reading past its end.
        if (count == 0 || 16 + count * 12 > block.Length) return null;

        var values = new List<(int Tag, int Type, byte[] Data)>();
        for (var i = 0; i < count; i++)
        {
            var at = 16 + i * 12;
            var tag = U16(block, at, big.Value);
            var type = U16(block, at + 2, big.Value);
            var items = U32(block, at + 4, big.Value);
            var pointer = U32(block, at + 8, big.Value);
            // Offsets count from the start of the block and must leave 8 bytes for the rational;
            // an entry that fails any test is skipped without error.
            if (tag is not (33 or 48) || type is not (5 or 10) || items != 1 ||
                pointer + 8 > block.Length) continue;
            values.Add((tag, type, block.Slice((int)pointer, 8).ToArray()));
        }
        if (values.Count == 0) return null;

        values.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        // The header and byte-order marker are copied unchanged, so the output passes this same
        // parser again.
        List<byte> output = [.. block[..14]];
        void Put16(int value)
        {
            Span<byte> b = stackalloc byte[2];
            if (big.Value) BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)value);
            else BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value);
            output.AddRange(b.ToArray());
        }
        void Put32(long value)
        {
            Span<byte> b = stackalloc byte[4];
            if (big.Value) BinaryPrimitives.WriteUInt32BigEndian(b, (uint)value);
            else BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)value);
            output.AddRange(b.ToArray());
        }
        Put16(values.Count);
        // Data comes after the 16-byte preamble, the entries and a 4-byte zero next-directory
        // link; with two entries it starts at 16 + 24 + 4 = 44, so the offsets written are 44 and
        // 52.
        var dataStart = 16 + values.Count * 12 + 4;
        for (var i = 0; i < values.Count; i++)
        {
            Put16(values[i].Tag); Put16(values[i].Type); Put32(1); Put32(dataStart + i * 8);
        }
        Put32(0);
        // The rationals are appended in the same order as their entries, so each offset written
        // above points at its own value.
        foreach (var value in values) output.AddRange(value.Data);
        return [.. output];
    }

    public static (double HdrHeadroom, double HdrGain)? Values(ReadOnlySpan<byte> block)
    {
        var output = MinimalMakerNote(block);
        if (output is null) return null;
        // The reduced block has already passed the byte-order check, so one byte is enough to tell
        // MM from II.
        var big = output[12] == 'M';
        double? headroom = null;
        double gain = 0;
        for (var i = 0; i < U16(output, 14, big); i++)
        {
            var at = 16 + i * 12;
            var pointer = (int)U32(output, at + 8, big);
            if (pointer + 8 > output.Length) return null;
            var signed = U16(output, at + 2, big) == 10;
            // Type 10 values are read as signed 32-bit numbers, so 0xFFFFFFFF over 2 gives -0.5
            // rather than a large positive value.
            var numerator = signed ? (int)U32(output, pointer, big) : U32(output, pointer, big);
            var denominator = signed ? (int)U32(output, pointer + 4, big) : U32(output, pointer + 4, big);
            if (denominator == 0) return null;
            // Tag 33 sets headroom and the other kept tag sets gain; if a tag appears more than
            // once, the later entry wins.
            if (U16(output, at, big) == 33) headroom = (double)numerator / denominator;
            else gain = (double)numerator / denominator;
        }
        // Headroom is required, but a missing gain is reported as 0.
        if (headroom is null) return null;
        return (headroom.Value, gain);
    }

    /// A valid big-endian TIFF known only to ExifTool's Apple HDR decoder.
    /// Its entry points at a copy of the minimal MakerNote.
    public static byte[] CarrierTiff(ReadOnlySpan<byte> makerNote)
    {
        // MM followed by 42 is the big-endian TIFF signature, and the helpers below always write
        // big-endian, whatever byte order the MakerNote itself uses.
        List<byte> tiff = [(byte)'M', (byte)'M', 0, 42];
        void Put16(int value) { tiff.Add((byte)(value >> 8)); tiff.Add((byte)value); }
        void Put32(int value) { tiff.Add((byte)(value >> 24)); tiff.Add((byte)(value >> 16));
            tiff.Add((byte)(value >> 8)); tiff.Add((byte)value); }
        // IFD0 at offset 8 holds a count, one 12-byte entry and a link, so the Exif IFD starts at
        // 26; after its own single entry, the MakerNote bytes start at 44.
        var exif = 8 + 2 + 12 + 4;
        var note = exif + 2 + 12 + 4;
        Put32(8); Put16(1);
        // IFD0 holds one LONG entry pointing to the Exif IFD, followed by a zero link that ends
        // the directory chain.
        Put16(0x8769); Put16(4); Put32(1); Put32(exif); Put32(0);
        // The Exif IFD holds one UNDEFINED MakerNote entry whose count is the MakerNote length and
        // whose offset is 44, followed by a zero link.
        Put16(1); Put16(0x927c); Put16(7); Put32(makerNote.Length); Put32(note); Put32(0);
        tiff.AddRange(makerNote);
        return [.. tiff];
    }

    private static int U16(ReadOnlySpan<byte> bytes, int at, bool big) =>
        big ? BinaryPrimitives.ReadUInt16BigEndian(bytes[at..])
            : BinaryPrimitives.ReadUInt16LittleEndian(bytes[at..]);

    /// <summary>
    /// Returns long so that unsigned 32-bit values above int.MaxValue stay positive; callers cast
    /// to int where a signed reading is needed.
    /// </summary>
    private static long U32(ReadOnlySpan<byte> bytes, int at, bool big) =>
        big ? BinaryPrimitives.ReadUInt32BigEndian(bytes[at..])
            : BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);
}
