namespace MetaClean.Core;

using System.Text;

/// <summary>
/// What one hidden character is, told by <see cref="HiddenCharacterKinds.Id"/> and held by
/// every <see cref="HiddenCharacterFinding"/> and <see cref="HiddenCharacterScan.DefaultKinds"/>
/// entry, the scan's findings and its defaults, so a later character class cannot be added to
/// one list and missed in the other.
/// </summary>
public enum HiddenCharacterKind
{
    ZeroWidth,
    SpecialSpace,
    DirectionMark,
    DirectionOverride,
    SoftHyphen,
    LineSeparator,
    Tag,
    HiddenData,
    BlankLetter,
    Punctuation,
}

/// <summary>
/// The id, title and explanation of each kind, kept next to <see cref="HiddenCharacterKind"/>
/// so the pairing cannot drift.
/// </summary>
public static class HiddenCharacterKinds
{
    private static readonly (HiddenCharacterKind Kind, string Id, string Title, string Explanation)[] All =
    [
        (
            HiddenCharacterKind.ZeroWidth,
            "zero-width",
            "Invisible character",
            "Takes up no space at all. Often comes along when you copy from chat apps, web pages and PDFs, and breaks searches, word counts and code."
        ),
        (
            HiddenCharacterKind.SpecialSpace,
            "special-space",
            "Unusual space",
            "Looks like a normal space but isn’t, so searches, formulas and code don’t treat it as one. Replaced with a normal space."
        ),
        (
            HiddenCharacterKind.DirectionMark,
            "direction-mark",
            "Hidden direction mark",
            "Tells text to run left to right or right to left. Needed in some Arabic and Hebrew text; anywhere else it’s clutter."
        ),
        (
            HiddenCharacterKind.DirectionOverride,
            "direction-override",
            "Direction override",
            "Reverses the order text is shown in, so what you see isn’t what it says. Used to disguise file names and code."
        ),
        (
            HiddenCharacterKind.SoftHyphen,
            "soft-hyphen",
            "Hidden hyphen",
            "Only shows when a word is split at the end of a line, and stops searches from finding the word."
        ),
        (
            HiddenCharacterKind.LineSeparator,
            "line-separator",
            "Unusual line break",
            "A line break many apps don’t recognise. Replaced with a normal one."
        ),
        (
            HiddenCharacterKind.Tag,
            "tag",
            "Hidden tag characters",
            "Invisible letters that can carry a hidden message, for example instructions aimed at AI tools."
        ),
        (
            HiddenCharacterKind.HiddenData,
            "hidden-data",
            "Hidden data characters",
            "Invisible characters that can hide data inside ordinary-looking text."
        ),
        (
            HiddenCharacterKind.BlankLetter,
            "blank-letter",
            "Blank-looking letter",
            "A letter that shows as empty space, sometimes used to make names or messages look blank."
        ),
        (
            HiddenCharacterKind.Punctuation,
            "punctuation",
            "Curly quotes, long dashes and …",
            "Replaced with straight quotes, a hyphen and three dots, for code, spreadsheets and forms that expect plain characters."
        ),
    ];

    /// <summary>
    /// First throws when a kind has no row in All, so every enum value needs an entry there.
    /// </summary>
    public static string Id(HiddenCharacterKind kind) => All.First(k => k.Kind == kind).Id;
    public static string Title(HiddenCharacterKind kind) => All.First(k => k.Kind == kind).Title;
    public static string Explanation(HiddenCharacterKind kind) => All.First(k => k.Kind == kind).Explanation;

    /// <summary>
    /// Throws on an id that matches no row; ids are compared exactly, case included.
    /// </summary>
    public static HiddenCharacterKind FromId(string id) => All.First(k => k.Id == id).Kind;
}

/// <param name="Kept">A character the scan still reports but never cleans, because
/// removing it corrupts text (a joiner that binds two letters into one, a tag character
/// between a subdivision flag's base and its cancel tag, a variation selector after an
/// ideograph).</param>
public sealed record HiddenCharacterFinding(int Offset, int Value, HiddenCharacterKind Kind, bool Kept)
{
    /// <summary>
    /// X4 pads to four hex digits, so 0xA0 prints as U+00A0 while 0xE0041 prints all five.
    /// </summary>
    public string Code => $"U+{Value:X4}";
}

/// <param name="Findings">Every character that has a kind, kept ones included, in text
/// order. Everything else (ordinary letters, other punctuation) is deliberately not
/// reported.</param>
/// <param name="DefaultKinds">What "Clean all" should remove by default: every kind except
/// smart punctuation (a replacement, not a removal) and, in right-to-left text, direction
/// marks.</param>
/// <param name="CodePoints">The original text's scalars, so a cleanup only changes what it
/// targets (surrogate pairs included).</param>
public sealed record HiddenCharacterScan(
    IReadOnlyList<HiddenCharacterFinding> Findings,
    IReadOnlySet<HiddenCharacterKind> DefaultKinds,
    IReadOnlyDictionary<HiddenCharacterKind, int> Counts,
    int KeptCount,
    IReadOnlyList<int> CodePoints
)
{
    /// <summary>
    /// Kept findings never reach Counts, so a scan can be clean and still list findings.
    /// </summary>
    public bool IsClean => Counts.Count == 0;
}

/// <summary>
/// Finds the hidden characters that are either invisible or read as a character they are not,
/// and removes or replaces them.
///
/// Scanning long text is work, so a caller should keep <see cref="Scan"/>,
/// <see cref="Clean(string, IReadOnlySet{HiddenCharacterKind})"/> and
/// <see cref="HiddenTagText"/> off the UI thread.
/// </summary>
public static class HiddenCharacters
{
    /// <summary>The character's kind, or null for an ordinary character.</summary>
    public static HiddenCharacterKind? KindOf(int v) => v switch
    {
        // Characters that take no space at all.
        0x180E or 0x200B or 0x200C or 0x200D or 0x2060 or 0xFEFF
            or >= 0x2061 and <= 0x2064 => HiddenCharacterKind.ZeroWidth,

        // A space that is not the ordinary one: copied from the web, spreadsheets and badly
        // converted PDFs, where it reads as a space but `==` and search do not.
        0xA0 or 0x1680 or 0x202F or 0x205F // no-break, ogham, narrow no-break, medium mathematical
            or >= 0x2000 and <= 0x200A => HiddenCharacterKind.SpecialSpace,

        // Direction marks, embeddings and isolates.
        0x061C or >= 0x200E and <= 0x200F
            or >= 0x202A and <= 0x202C
            or >= 0x2066 and <= 0x2069 => HiddenCharacterKind.DirectionMark,

        // Paint the text from the other end: not the mark of any script but a disguise that
        // makes a file name ending in "exe" display as one ending in "pdf".
        >= 0x202D and <= 0x202E => HiddenCharacterKind.DirectionOverride,

        0x00AD => HiddenCharacterKind.SoftHyphen,

        0x2028 or 0x2029 => HiddenCharacterKind.LineSeparator,

        // Invisible counterparts of ASCII that can spell a hidden message.
        >= 0xE0000 and <= 0xE007F => HiddenCharacterKind.Tag,

        // Variation Selectors Supplement: renderers paint nothing for them, yet `e` + U+E0100
        // is a different string, so search misses it and a name can carry them as a watermark.
        >= 0xE0100 and <= 0xE01EF => HiddenCharacterKind.HiddenData,

        // The Hangul filler and its half-width form, both rendered completely blank.
        0x3164 or 0xFFA0 => HiddenCharacterKind.BlankLetter,

        // A typographic character where code, spreadsheets and forms expect the plain one.
        >= 0x2018 and <= 0x201F
            or >= 0x2013 and <= 0x2014
            or 0x2026 => HiddenCharacterKind.Punctuation,

        _ => null,
    };

    /// <summary>One pass over the text: every character with a kind becomes a finding, either
    /// kept (it carries meaning where it stands) or counted. The defaults are what "Clean all"
    /// removes: smart punctuation is listed and replaced only when asked, and direction marks
    /// are left out of the defaults in text with right-to-left letters.</summary>
    public static HiddenCharacterScan Scan(string text)
    {
        // Offsets from here on count scalars, not UTF-16 units, so an emoji or tag character is
        // one position; finding offsets and CodePoints indices share this numbering.
        var cps = text.EnumerateRunes().Select(r => r.Value).ToArray();
        var cancelled = SubdivisionFlagTags(cps);
        var findings = new List<HiddenCharacterFinding>();
        var counts = new Dictionary<HiddenCharacterKind, int>();
        var kept = 0;
        var rightToLeft = false;
        for (var i = 0; i < cps.Length; i++)
        {
            // An ordinary character is never a finding, but it is the only place right-to-left
            // letters are noticed, so the check sits in this branch.
            if (KindOf(cps[i]) is not { } kind)
            {
                if (IsRightToLeftLetter(cps[i]))
                    rightToLeft = true;
                continue;
            }

            // Only tags, joiners and variation selectors can be kept; every other kind is always
            // counted, whatever surrounds it.
            var keep = kind switch
            {
                HiddenCharacterKind.Tag => cancelled.Contains(i),
                HiddenCharacterKind.ZeroWidth => IsWorkingJoiner(cps, i),
                HiddenCharacterKind.HiddenData => i > 0 && IsIdeograph(cps[i - 1]),
                _ => false,
            };
            // Kept findings are still listed so the user sees them, but they go into KeptCount
            // rather than Counts, so a text holding only kept characters reports IsClean.
            findings.Add(new HiddenCharacterFinding(i, cps[i], kind, keep));
            if (keep)
                kept++;
            else
                counts[kind] = counts.GetValueOrDefault(kind) + 1;
        }

        // A direction mark is how right-to-left scripts are typed correctly, so a text with
        // right-to-left letters should not be offered to have it removed on every "Clean all".
        // Its findings and counts are unchanged.
        var defaults = Enum.GetValues<HiddenCharacterKind>()
            .Where(k => k != HiddenCharacterKind.Punctuation
                && !(rightToLeft && k == HiddenCharacterKind.DirectionMark))
            .ToHashSet();
        // The defaults are computed once the whole text has been seen, so a right-to-left letter
        // after the first direction mark still keeps marks out of the defaults.
        return new HiddenCharacterScan(findings, defaults, counts, kept, cps);
    }

    /// <summary>Removes/replaces every finding whose kind is in <paramref name="kinds"/>,
    /// scanning the text first. Findings of kinds not selected, and kept findings, are left
    /// alone.</summary>
    public static string Clean(string text, IReadOnlySet<HiddenCharacterKind> kinds) =>
        Clean(text, kinds, Scan(text));

    /// <summary>Cleans with a scan of the same text the caller already has, so the text is not
    /// scanned twice.</summary>
    public static string Clean(string text, IReadOnlySet<HiddenCharacterKind> kinds, HiddenCharacterScan scan)
    {
        // Offsets are unique per scan, so ToDictionary cannot meet a duplicate key; a scan taken
        // from other text would line up offsets with the wrong characters.
        var replacements = scan.Findings
            .Where(f => !f.Kept && kinds.Contains(f.Kind))
            .ToDictionary(f => f.Offset);
        // Returning the original string when nothing is selected keeps the reference and skips
        // rebuilding it.
        if (replacements.Count is 0)
            return text;
        // Keep the text's own newline style when replacing an unusual line break.
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var output = new StringBuilder(text.Length);
        // The loop runs over the scan's scalars rather than the string, so surrogate pairs are
        // rebuilt whole.
        for (var i = 0; i < scan.CodePoints.Count; i++)
        {
            output.Append(replacements.TryGetValue(i, out var finding)
                ? Replacement(finding, newline)
                : char.ConvertFromUtf32(scan.CodePoints[i]));
        }
        return output.ToString();
    }

    /// <summary>What the hidden tag characters spell, each decoded to its ASCII counterpart
    /// and the result trimmed; empty when there are none. Tags that belong to a subdivision
    /// flag are kept and not decoded.</summary>
    public static string HiddenTagText(HiddenCharacterScan scan) => new string(scan.Findings
        .Where(f => f.Kind == HiddenCharacterKind.Tag
            && !f.Kept
            && f.Value is >= 0xE0020 and <= 0xE007E)
        .Select(f => (char)(f.Value - 0xE0000))
        .ToArray()).Trim();

    /// <summary>
    /// Every kind not listed here, including direction overrides and tags, is removed by returning
    /// an empty string.
    /// </summary>
    private static string Replacement(HiddenCharacterFinding f, string newline) => f.Kind switch
    {
        HiddenCharacterKind.SpecialSpace => " ",

        HiddenCharacterKind.LineSeparator => newline,

        // Fields, spreadsheets and code expect the plain ASCII characters.
        HiddenCharacterKind.Punctuation => f.Value switch
        {
            >= 0x2018 and <= 0x201B => "'",
            >= 0x201C and <= 0x201F => "\"",
            0x2026 => "...",
            _ => "-",
        },

        _ => "",
    };

    private static bool In(int v, int a, int b) => v >= a && v <= b;

    /// <summary>A joiner is working when it follows a letter of a joining script, or when a
    /// zero-width joiner binds a pictograph (or an emoji presentation selector) to the next
    /// pictograph in an emoji sequence; removing it there corrupts the text.</summary>
    private static bool IsWorkingJoiner(int[] s, int i)
    {
        var c = s[i];
        // Offset 0 has no preceding letter to bind to, so a leading joiner is never kept.
        if (c is not (0x200C or 0x200D) || i == 0)
            return false;
        var before = s[i - 1];
        if (IsJoiningScript(before))
            return true;
        if (c == 0x200D && i + 1 < s.Length)
            return (IsPictographic(before) || before == 0xFE0F) && IsPictographic(s[i + 1]);
        return false;
    }

    /// <summary>The positions of a subdivision flag's tag characters: a black flag followed by
    /// a run of printable tags and the cancel tag that closes it. Removing them breaks the
    /// flag, so they are kept, while any other hidden tag text is still flagged.</summary>
    private static HashSet<int> SubdivisionFlagTags(int[] s)
    {
        var cancelled = new HashSet<int>();
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] != 0x1F3F4) // Black Flag
                continue;
            var j = i + 1;
            // An empty run (a flag followed directly by a cancel tag) fails the j > i + 1 test, so
            // its cancel tag is still reported as hidden text.
            while (j < s.Length && In(s[j], 0xE0020, 0xE007E)) // printable tag characters
                j++;
            if (j > i + 1 && j < s.Length && s[j] == 0xE007F) // CANCEL TAG, closes it
                for (var k = i + 1; k <= j; k++)
                    cancelled.Add(k);
        }
        return cancelled;
    }

    /// <summary>Scripts whose letters a joiner can bind.</summary>
    private static bool IsJoiningScript(int v) =>
        In(v, 0x0600, 0x08FF) // Arabic
        || In(v, 0x0900, 0x0DFF) // Indic
        || In(v, 0x1000, 0x109F) // Myanmar
        || In(v, 0x1780, 0x17FF) // Khmer
        || In(v, 0x1800, 0x18AF); // Mongolian

    /// <summary>Right-to-left text is the one place a direction mark is legitimate, so a
    /// text with such letters should not be offered to have it removed on every
    /// "Clean all".</summary>
    private static bool IsRightToLeftLetter(int v) =>
        In(v, 0x0590, 0x08FF) // Hebrew, Arabic and their extensions
        || In(v, 0xFB1D, 0xFDFF) // Hebrew and Arabic presentation forms
        || In(v, 0xFE70, 0xFEFE); // Arabic presentation forms

    /// <summary>CJK ideographs: a variation selector directly after one picks a variant of
    /// the ideograph, so it is kept there.</summary>
    private static bool IsIdeograph(int v) =>
        In(v, 0x3400, 0x4DBF) // extension A
        || In(v, 0x4E00, 0x9FFF) // common
        || In(v, 0xF900, 0xFAFF) // compatibility ideographs
        || In(v, 0x20000, 0x3134F); // extensions B to G

    private static bool IsPictographic(int v) => v switch
    {
        0xA9 or 0xAE or 0x203C or 0x2049 or 0x2122 or 0x2139 or 0x24C2 or 0x3030 or 0x303D or 0x3297 or 0x3299 => true,
        _ => In(v, 0x2194, 0x21AA) || In(v, 0x2300, 0x23FF) || In(v, 0x25AA, 0x25FE) || In(v, 0x2600, 0x27BF)
            || In(v, 0x2934, 0x2935) || In(v, 0x2B00, 0x2BFF) || In(v, 0x1F000, 0x1FAFF),
    };
}
