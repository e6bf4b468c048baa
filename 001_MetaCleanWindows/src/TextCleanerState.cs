using System.Collections.Generic;
using System.Linq;
using MetaClean.Core;

namespace MetaClean.Windows;

/// <summary>The text panel's working state.</summary>
public sealed class TextCleanerState
{
    /// <summary>
    /// The box starts empty, matching the initial Scan of an empty string.
    /// </summary>
    string _text = "";

    /// <summary>
    /// This is set only during CleanTheBox, so the Text setter keeps the receipt instead of
    /// clearing it.
    /// </summary>
    bool _applying;

    /// <summary>What is in the box.
    ///
    /// <para>Changing it rescans the text, resets the switches to what the scan suggests and clears
    /// the message. The receipt is cleared too, unless the cleaned text is being put back.</para></summary>
    public string Text
    {
        get => _text;
        set
        {
            // Assigning the same text does nothing, so the user's choices and the message survive.
            if (value == _text) return;
            _text = value;
            Scan = HiddenCharacters.Scan(value);
            Chosen = Scan.DefaultKinds.ToHashSet();
            if (!_applying) JustCleaned = 0;
            Message = null;
        }
    }

    /// <summary>What the last <c>Clean</c> took, shown instead of the tags it removed.</summary>
    public int JustCleaned { get; private set; }

    /// <summary>A message for the user.</summary>
    public string? Message { get; set; }

    /// <summary>What was found, in its own words.</summary>
    public HiddenCharacterScan Scan { get; private set; } = HiddenCharacters.Scan("");

    /// <summary>The kinds that will be removed.</summary>
    public HashSet<HiddenCharacterKind> Chosen { get; private set; } = [];

    /// <summary>The hidden characters found, not counting variation selectors.</summary>
    public int HiddenTotal =>
        Scan.Counts.Where(p => p.Key != HiddenCharacterKind.HiddenData).Sum(p => p.Value);

    /// <summary>How many removable characters would go.</summary>
    public int Removing => Scan.Counts.Where(p => Chosen.Contains(p.Key)).Sum(p => p.Value);

    /// <summary>The text with the chosen kinds removed.</summary>
    public string Cleaned => HiddenCharacters.Clean(Text, Chosen, Scan);

    /// <summary>The hidden count in words.</summary>
    public string HiddenTagText => HiddenCharacters.HiddenTagText(Scan);

    /// <summary>Add or take out one kind.</summary>
    public void Toggle(HiddenCharacterKind kind)
    {
        // Remove returns false when the kind was absent, so a single call handles both directions.
        if (!Chosen.Remove(kind)) Chosen.Add(kind);
    }

    /// <summary>Put the cleaned text in the same box, so a second pass can find what the first left.
    ///
    /// <para>The receipt survives the refill: it records what this pass removed, not counting
    /// variation selectors.</para></summary>
    public void CleanTheBox()
    {
        // Variation selectors are excluded from the receipt, in line with HiddenTotal. For
        // example, removing 5 characters of which 2 are selectors records 3.
        var removed = Removing - (Chosen.Contains(HiddenCharacterKind.HiddenData)
            ? Scan.Counts.GetValueOrDefault(HiddenCharacterKind.HiddenData) : 0);
        // The flag must be raised before the assignment so the setter does not reset JustCleaned.
        _applying = true;
        Text = Cleaned;
        _applying = false;
        // This is set after the refill because the setter rescans and would otherwise reflect the
        // new text.
        JustCleaned = removed;
    }
}
