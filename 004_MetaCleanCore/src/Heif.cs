/*
 * Reads the leading ftyp and meta boxes of a HEIF byte array into editable lists, and writes them
 * back followed by the rest of the file, which is unchanged except for blanked ranges. Parse
 * accepts only a narrow layout: ftyp first, meta second, exactly one each of pitm, iinf, iref and
 * iloc, and an iprp holding only ipco then ipma. It returns null for anything else. Callers may
 * edit Items, References, Properties, Associations, Locations, Idat or Group. Serialized then
 * rebuilds meta, measures how much the head grew, and adds that growth to every file-relative iloc
 * offset so the offsets still point into the moved tail.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MetaClean.Core;

/// <summary>
/// Parses and rewrites the item table of a HEIF file. Items are removed by editing the
/// lists: their extents are blanked (spaces) and iloc offsets are shifted by the change
/// in header size. Nothing is decoded.
/// </summary>
internal sealed class Heif
{
    public Heif() { }

    public List<string> Brands = [];
    /// <summary>
    /// The eight bytes after the ftyp header, which are the major brand and minor version, copied
    /// back unchanged.
    /// </summary>
    private byte[] ftypHead = [];

    private byte[] metaHead = [];
    /// <summary>
    /// Every meta child in file order; Meta walks this list so that boxes it does not rebuild keep
    /// their place and bytes.
    /// </summary>
    private List<Box> children = [];
    private byte[] iinfHead = [];
    public List<Item> Items = [];
    private byte[] irefHead = [];
    public List<Reference> References = [];

    /// <summary>
    /// Not written back: the output pitm is copied from children, so changing this value does not
    /// change the file.
    /// </summary>
    public ushort Primary;
    public List<Box> Properties = [];        // ipco children in order — index = property (1-based)
    private byte[] ipmaHead = [];
    public Dictionary<ushort, byte[]> Associations = [];  // item → property indices
    /// <summary>
    /// Meta writes ipma entries in this order. An ID here with no Associations entry gets zero
    /// properties, and an Associations key missing from this list is not written.
    /// </summary>
    public List<ushort> AssociationOrder = []; // item ids in ipma order — whose order needs not match the infe order
    public List<byte> Idat = [];             // item data stored in meta itself
    /// <summary>
    /// When set, Meta writes a grpl box holding one altr box right after iprp.
    /// </summary>
    public (uint Kind, uint[] Members)? Group;
    /// <summary>
    /// Only records that the input had a grpl child; that box itself is copied back from children.
    /// </summary>
    public bool HasGroups;

    private byte[] ilocHead = [];
    public List<Location> Locations = [];
    /// <summary>
    /// Widths in bytes: offsets and lengths are 4 or 8, and the base offset is 0, 4 or 8. The same
    /// widths are written back, so iloc keeps its length whatever the shift.
    /// </summary>
    private int offsetSize;
    private int lengthSize;
    private int baseOffsetSize;
    /// <summary>
    /// Everything after meta, including media data; only blanking ever alters it.
    /// </summary>
    private byte[] tail = [];
    /// <summary>
    /// The input's ftyp size plus meta size; the growth of the rebuilt head is measured against
    /// this value.
    /// </summary>
    private int oldHeadLength;

    internal sealed record Box(string Type, byte[] Body);

    internal sealed record Item(ushort Id, string Type, byte[] Raw);

    internal sealed class Reference
    {
        public string Type; public ushort From; public List<ushort> To;
        public Reference(string type, ushort from, List<ushort> to)
        { Type = type; From = from; To = to; }
    }

    internal sealed record Location(ushort Id, byte Method, ushort DataReference, ulong BaseOffset,
        List<(ulong Offset, ulong Length)> Extents);

    // Four bytes as the ISOBMFF FourCC: Latin-1, NOT ASCII.
    private static string Name(ReadOnlySpan<byte> four) => Encoding.Latin1.GetString(four);
    /// <summary>
    /// Latin-1 maps every byte to one char and back, so any four-byte type survives Name then
    /// NameBytes, which ASCII would not do for bytes above 0x7F.
    /// </summary>
    private static byte[] NameBytes(string name) => Encoding.Latin1.GetBytes(name);

    /// <summary>
    /// A text value in a box body: up to the first NUL, UTF-8.
    /// </summary>
    public static string Text(byte[] body, int start)
    {
        // With no NUL after start, the text runs to the end of body; for example, "abc\0d" read
        // from 0 gives "abc".
        int end = Array.IndexOf(body, (byte)0, start);
        return Encoding.UTF8.GetString(body, start, (end < 0 ? body.Length : end) - start);
    }

    /// <summary>
    /// Only 32-bit sizes are handled: size 0 (box runs to the end) and size 1 (64-bit size follow)
    /// are below 8 and rejected, as is a box that overruns the span.
    /// </summary>
    private static List<Box>? Boxes(ReadOnlySpan<byte> bytes)
    {
        List<Box> result = [];
        int at = 0;
        while (at < bytes.Length)
        {
            if (at + 8 > bytes.Length) return null;
            uint size = BinaryPrimitives.ReadUInt32BigEndian(bytes[at..]);
            if (size < 8 || size > bytes.Length - at) return null;
            result.Add(new Box(Name(bytes.Slice(at + 4, 4)), bytes.Slice(at + 8, (int)size - 8).ToArray()));
            at += (int)size;
        }
        return result;
    }

    /// <summary>
    /// Zero matches or duplicate matches both give null.
    /// </summary>
    private static byte[]? Single(List<Box> boxes, string type)
    {
        var found = boxes.Where(b => b.Type == type).ToArray();
        return found.Length != 1 ? null : found[0].Body;
    }

    private static int? U16(byte[] b, int at)
        => at < 0 || at + 2 > b.Length ? null : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));

    /// <summary>
    /// Reads size bytes big-endian; a size of 0 yields 0, which the zero-width base offset relies
    /// on.
    /// </summary>
    private static ulong? UInt(byte[] b, int at, int size)
    {
        if (at < 0 || at + size > b.Length) return null;
        ulong value = 0;
        for (int i = 0; i < size; i++) value = value << 8 | b[at + i];
        return value;
    }

    public static Heif? Parse(byte[] bytes)
    {
        (string, int)? top(int at)
        {
            if (at + 8 > bytes.Length) return null;
            uint size = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(at));
            if (size < 8 || size > bytes.Length - at) return null;
            return (Name(bytes.AsSpan(at + 4, 4)), (int)size);
        }

        // ftyp — read before anything is touched.
        var (type, ftypSize) = top(0) ?? default;
        // Brands start after 16 bytes (header, major brand, minor version), so ftyp must be at
        // least 16 bytes and the rest whole 4-byte brands. A failed top gives a default tuple
        // whose null type fails the check.
        if (type != "ftyp" || ftypSize < 16 || (ftypSize - 16) % 4 != 0) return null;
        (type, int metaSize) = top(ftypSize) ?? default;
        if (type != "meta" || metaSize < 12) return null;

        var h = new Heif { ftypHead = bytes[8..16] };
        for (int at = 16; at < ftypSize; at += 4) h.Brands.Add(Name(bytes.AsSpan(at, 4)));

        // Points past meta's size and type at its version and flags; the children start 4 bytes
        // later and end at ftypSize + metaSize.
        int metaAt = ftypSize + 8;
        h.metaHead = bytes[metaAt..(metaAt + 4)];
        h.oldHeadLength = ftypSize + metaSize;
        h.tail = bytes[h.oldHeadLength..];
        var parsed = Boxes(bytes.AsSpan(metaAt + 4, ftypSize + metaSize - metaAt - 4));
        if (parsed == null) return null;
        h.children = parsed;
        h.HasGroups = parsed.Any(b => b.Type == "grpl");

        // pitm, iinf, iref, iprp/ipco, iprp/ipma — anything the core cannot account for
        // means leaving the bytes alone.
        var pitm = Single(parsed, "pitm");
        var iinfBody = Single(parsed, "iinf");
        var irefBody = Single(parsed, "iref");
        var iprp = Single(parsed, "iprp");
        // pitm version 0 is 4 bytes of version and flags plus a 16-bit item ID, hence exactly 6
        // bytes.
        if (pitm == null || pitm.Length != 6 || pitm[0] != 0) return null;
        if (iinfBody == null || iinfBody.Length < 6 || iinfBody[0] != 0) return null;
        var infes = Boxes(iinfBody.AsSpan(6));
        if (infes == null) return null;
        if (irefBody == null || irefBody.Length < 4 || irefBody[0] != 0) return null;
        var refs = Boxes(irefBody.AsSpan(4));
        if (refs == null) return null;
        if (iprp == null) return null;
        var iprpBoxes = Boxes(iprp);
        if (iprpBoxes == null || iprpBoxes.Count != 2 || iprpBoxes[0].Type != "ipco" || iprpBoxes[1].Type != "ipma") return null;
        var properties = Boxes(iprpBoxes[0].Body);
        if (properties == null) return null;
        var iloc = Single(parsed, "iloc");
        int? primary = U16(pitm, 4);
        if (iloc == null || iloc.Length < 8 || iloc[0] != 1) return null;

        h.Primary = (ushort)primary!;
        h.iinfHead = iinfBody[..4];
        h.irefHead = irefBody[..4];

        foreach (var box in infes)
        {
            // Only infe version 2 is accepted: the ID is at bytes 4–5 and the type at 8–11. The
            // whole body is kept as Raw and written back verbatim.
            if (box.Type != "infe" || box.Body.Length < 12 || box.Body[0] != 2) return null;
            h.Items.Add(new Item((ushort)U16(box.Body, 4)!, Name(box.Body.AsSpan(8, 4)), box.Body));
        }
        if (h.Items.Count != U16(iinfBody, 4)) return null;

        foreach (var box in refs)
        {
            // Each reference body holds a from ID, a count, then exactly count 16-bit IDs; a count
            // of 2 therefore needs a length of 8.
            if (U16(box.Body, 0) is not int from || U16(box.Body, 2) is not int count ||
                box.Body.Length != 4 + count * 2) return null;
            h.References.Add(new Reference(box.Type, (ushort)from,
                Enumerable.Range(0, count).Select(i => (ushort)U16(box.Body, 4 + i * 2)!).ToList()));
        }

        h.Properties = properties;

        // ipma: item → property indices. Only version 0 with one-byte property indices
        // (flag bit 0 clear).
        byte[] a = iprpBoxes[1].Body;
        // Flag bit 0 set would mean two-byte indices. Only the one-byte form (essential bit plus
        // 7-bit index) is handled, and Meta writes that same form.
        if (a.Length < 8 || a[0] != 0 || (a[3] & 1) != 0) return null;
        ulong? entries = UInt(a, 4, 4);
        h.ipmaHead = a[..4];
        int atA = 8;
        for (ulong i = 0; i < entries!; i++)
        {
            // Entry layout is a 16-bit item ID, a count byte n, then n index bytes. A repeated
            // item ID rejects the file because Associations is keyed by ID.
            if (U16(a, atA) is not int itemId || atA + 3 > a.Length) return null;
            byte n = a[atA + 2];
            if (atA + 3 + n > a.Length || h.Associations.ContainsKey((ushort)itemId)) return null;
            h.Associations[(ushort)itemId] = a[(atA + 3)..(atA + 3 + n)];
            h.AssociationOrder.Add((ushort)itemId);
            atA += 3 + n;
        }
        if (atA != a.Length) return null;

        if (parsed.Count(b => b.Type == "idat") > 1) return null;
        // With no idat, Idat is empty; method-1 extents index into these bytes.
        h.Idat = [.. Single(parsed, "idat") ?? []];

        // iloc: version 1 only, construction method 0 or 1, data reference 0.
        byte[] loc = iloc;
        if (loc.Length < 8 || loc[0] != 1) return null;
        h.ilocHead = loc[..4];
        // In byte 4 the high nibble is the offset size and the low nibble the length size. In byte
        // 5 the high nibble is the base offset size; its low nibble (index size) must be 0, so
        // extents carry no index field.
        h.offsetSize = loc[4] >> 4;
        h.lengthSize = loc[4] & 0xF;
        h.baseOffsetSize = loc[5] >> 4;
        if ((h.baseOffsetSize is not (0 or 4 or 8)) || (h.offsetSize is not (4 or 8)) || (h.lengthSize is not (4 or 8))
            || (loc[5] & 0xF) != 0) return null;
        int locationCount = U16(loc, 6)!.Value;
        int atI = 8;
        for (int i = 0; i < locationCount; i++)
        {
            if (U16(loc, atI) is not int id) return null;
            // The whole 16-bit field is read, so a value with any upper bits set exceeds 1 and is
            // rejected further down.
            if (U16(loc, atI + 2) is not int method) return null;
            if (U16(loc, atI + 4) is not int dataReference) return null;
            ulong? baseOffset = UInt(loc, atI + 6, h.baseOffsetSize);
            if (baseOffset == null) return null;
            if (U16(loc, atI + 6 + h.baseOffsetSize) is not int extents) return null;
            // Skips the ID, method, data reference, base offset and extent count: 8 plus the base
            // width in bytes.
            atI += 8 + h.baseOffsetSize;
            var list = new List<(ulong, ulong)>();
            for (int j = 0; j < extents; j++)
            {
                ulong? offset = UInt(loc, atI, h.offsetSize);
                ulong? length = UInt(loc, atI + h.offsetSize, h.lengthSize);
                if (offset == null || length == null) return null;
                list.Add((offset.Value, length.Value));
                atI += h.offsetSize + h.lengthSize;
            }
            // Method 0 addresses the file and method 1 addresses idat; other methods and external
            // data references are rejected.
            if (method > 1 || dataReference != 0) return null;
            h.Locations.Add(new Location((ushort)id, (byte)method, (ushort)dataReference, baseOffset.Value, list));
        }
        // The entries must use up the whole iloc body; leftover bytes reject the file.
        if (atI != loc.Length) return null;
        return h;
    }

    public Box? Property(byte association)
    {
        // The high bit is the essential flag and the low seven bits are a 1-based index, with 0
        // meaning none. For example, 0x83 gives index 3, which is Properties[2].
        int index = association & 0x7F;
        return index < 1 || index > Properties.Count ? null : Properties[index - 1];
    }

    private static byte[] MakeBox(string type, IEnumerable<byte> body)
    {
        var bytes = new List<byte>(Bytes.Be32((uint)(body.Count() + 8))); // size
        bytes.AddRange(NameBytes(type));
        bytes.AddRange(body);
        return [.. bytes];
    }

    private byte[] Meta(ulong shift)
    {
        // Writes a value in the iloc field width; width 0 writes nothing.
        byte[] Number(ulong value, int size)
        {
            return size switch
            {
                4 => Bytes.Be32((uint)value),
                0 => [],
                _ => Bytes.Be64(value),
            };
        }

        var infe = new List<byte>(iinfHead);
        // The count comes from Items, so removing an item needs no separate count edit.
        infe.AddRange(Bytes.Be16(Items.Count));
        foreach (var item in Items) infe.AddRange(MakeBox("infe", item.Raw));

        var iref = new List<byte>(irefHead);
        foreach (var reference in References)
            iref.AddRange(MakeBox(reference.Type, [.. Bytes.Be16(reference.From),
                                                        .. Bytes.Be16(reference.To.Count),
                                                        .. reference.To.SelectMany(id => Bytes.Be16(id))]));
        var ipma = new List<byte>(ipmaHead.Concat(Bytes.Be32((uint)AssociationOrder.Count)));
        foreach (var id in AssociationOrder)
        {
            byte[] list = Associations.TryGetValue(id, out var l) ? l : [];
            // one byte for the count, then the indices
            ipma.AddRange([.. Bytes.Be16(id), (byte)list.Length, .. list]);
        }

        // Properties are written in list order, so ipma indices mean list positions: after
        // property 2 is removed, the old property 3 becomes index 2.
        byte[] ipcoSerialized = MakeBox("ipco", Properties.SelectMany(p => MakeBox(p.Type, p.Body)).ToArray());
        byte[] ipmaSerialized = MakeBox("ipma", ipma);
        byte[] iprpSerialized = [.. ipcoSerialized, .. ipmaSerialized];

        var ilocBytes = new List<byte>(ilocHead)
        {
            (byte)(offsetSize << 4 | lengthSize),
            (byte)(baseOffsetSize << 4)
        };
        ilocBytes.AddRange(Bytes.Be16(Locations.Count));
        var iloc = new List<byte>(ilocBytes);
        foreach (var loc in Locations)
        {
            // Method 0 offsets are file positions and move by shift. When a base offset is present
            // it takes the shift once; otherwise each extent offset takes it. Method 1 offsets
            // point into idat and stay as they are. For example, with 40 bytes of growth an extent
            // at 1200 becomes 1240.
            bool constructionMethodCopiesShift = loc.Method == 0 && baseOffsetSize > 0;
            bool dataOffsetCopiesShift         = loc.Method == 0 && baseOffsetSize == 0;
            iloc.AddRange([.. Bytes.Be16(loc.Id), .. Bytes.Be16(loc.Method), .. Bytes.Be16(loc.DataReference),
                .. Number(loc.BaseOffset + (constructionMethodCopiesShift ? shift : 0), baseOffsetSize),
                .. Bytes.Be16(loc.Extents.Count)
            ]);
            foreach (var (o, l) in loc.Extents)
                iloc.AddRange([.. Number(o + (dataOffsetCopiesShift ? shift : 0), offsetSize), .. Number(l, lengthSize)]);
        }

        var metaParts = new List<byte>(metaHead);
        bool wroteIdat = false;
        foreach (var box in children)
            switch (box.Type)
            {
                case "iinf": metaParts.AddRange(MakeBox("iinf", infe)); break;
                case "iref": metaParts.AddRange(MakeBox("iref", iref)); break;
                case "iprp":
                    metaParts.AddRange(MakeBox("iprp", iprpSerialized));
                    if (Group is { } g)
                        metaParts.AddRange(MakeBox("grpl",
                            MakeBox("altr", [0, 0, 0, 0, .. Bytes.Be32(g.Kind), .. Bytes.Be32((uint)g.Members.Length),
                                              .. g.Members.SelectMany(Bytes.Be32)])));
                    break;
                case "idat":
                    if (!wroteIdat)
                    {
                        metaParts.AddRange(MakeBox("idat", Idat)); wroteIdat = true;
                    }
                    break;
                case "iloc":
                    // With no idat in the input but Idat now non-empty, idat goes just before
                    // iloc; wroteIdat prevents a second copy.
                    if (!wroteIdat && Idat.Count > 0)
                    {
                        metaParts.AddRange(MakeBox("idat", Idat)); wroteIdat = true;
                    }
                    metaParts.AddRange(MakeBox("iloc", iloc));
                    break;
                default: metaParts.AddRange(MakeBox(box.Type, box.Body)); break;
            }
        return MakeBox("meta", metaParts);
    }

    /// <summary>
    /// Blanking ranges are offsets and lengths in the input file.
    /// </summary>
    public byte[]? Serialized(IReadOnlyList<(ulong Offset, ulong Length)> blanking)
    {
        var head = MakeBox("ftyp", [.. ftypHead, .. Brands.SelectMany(NameBytes)]);
        // The first pass with shift 0 only measures size; fixed-width fields make the second pass
        // the same length.
        int size = head.Length + Meta(0).Length;
        // The shift is unsigned and only moves tail offsets forward, so a head smaller than before
        // gives null.
        if (size < oldHeadLength) return null;
        ulong shift = (ulong)(size - oldHeadLength);
        var result = head.Concat(Meta(shift)).ToArray();

        if (result.Length != size) return null;
        // Cloning keeps the stored tail intact, so Serialized can run again with other ranges.
        var tail = (byte[])this.tail.Clone();
        foreach (var (offset, length) in blanking)
        {
            // Ranges must lie inside the tail. For example, with an old head of 1000, range (1100,
            // 20) sets tail[100..120) to spaces.
            if (offset < (ulong)oldHeadLength || offset + length > (ulong)(oldHeadLength + tail.Length)) return null;
            for (long i = (long)offset - oldHeadLength; i < (long)(offset + length) - oldHeadLength; i++) tail[i] = (byte)' ';
        }
        return result.Concat(tail).ToArray();
    }
}
