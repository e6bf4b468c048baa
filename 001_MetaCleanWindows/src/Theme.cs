using System.Windows;
using System.Windows.Media;

namespace MetaClean.Windows;

/// <summary>The MetaClean visual system: palette, surfaces and brushes, shared by every
/// page. Kept as live, frozen resources so the whole interface reads from one source.</summary>
internal static class Theme
{
    // Window and surfaces.
    //
    // Canvas is a cool, barely-there slate rather than pure white; cards lift off it to #FFFFFF;
    // SurfaceAlt marks quieter insets such as the notice and the drop-zone highlight.
    /// <summary>The window background, a cool panel grey.</summary>
    public static readonly Brush Canvas = Make("#F4F7FA");

    /// <summary>Card and tile surfaces.</summary>
    public static readonly Brush Surface = Make("#FFFFFF");

    /// <summary>Quieter insets: the notice, the bottom bar, the drop-zone highlight.</summary>
    public static readonly Brush SurfaceAlt = Make("#F6F9FB");

    /// <summary>The soft hairline drawn around cards and surfaces.</summary>
    public static readonly Brush Border = Make("#E6ECF0");

    /// <summary>A firmer border, used sparingly.</summary>
    public static readonly Brush BorderStrong = Make("#D3DDE2");

    /// <summary>Internal dividers within a card.</summary>
    public static readonly Brush Divider = Make("#EEF2F5");

    // Text.
    /// <summary>Primary text — deep graphite.</summary>
    public static readonly Brush Ink = Make("#14232B");

    /// <summary>Secondary text.</summary>
    public static readonly Brush InkSecondary = Make("#5E6E76");

    /// <summary>Tertiary text and captions.</summary>
    public static readonly Brush InkTertiary = Make("#94A1A8");

    // Accent — the brand's dark cyan. Brand is the mark itself; Accent is the control
    // colour, which is a touch deeper so it reads on light surfaces.
    /// <summary>The brand cyan.</summary>
    public static readonly Brush Brand = Make("#00C3D0");

    /// <summary>Interactive controls and progress (the primary action hues).</summary>
    public static readonly Brush Accent = Make("#0A97A3");

    /// <summary>The gradient's deeper end, also used for accent text on soft surfaces.</summary>
    public static readonly Brush AccentDeep = Make("#077983");

    /// <summary>Accent text on soft surfaces. Darker than the fill so it stays legible.</summary>
    public static readonly Brush AccentText = Make("#077A84");

    /// <summary>Icon tile and badge background.</summary>
    public static readonly Brush AccentSoft = Make("#E5F6F7");

    /// <summary>Hairline around accent soft surfaces.</summary>
    public static readonly Brush AccentSoftBorder = Make("#B9E6EA");

    // Feature accents — one per icon, used for the soft tiles and their glyph.
    /// <summary>The violet used for plan and promotional accents.</summary>
    public static readonly Brush Violet = Make("#7457F5");

    /// <summary>Soft violet background.</summary>
    public static readonly Brush VioletSoft = Make("#EFEBFF");

    /// <summary>The orange used for schedule and trigger accents.</summary>
    public static readonly Brush Orange = Make("#F07B3F");

    /// <summary>Soft orange background.</summary>
    public static readonly Brush OrangeSoft = Make("#FFF0E7");

    /// <summary>The blue used for notice and integration accents.</summary>
    public static readonly Brush Blue = Make("#3478F0");

    /// <summary>Soft blue background.</summary>
    public static readonly Brush BlueSoft = Make("#E9F1FF");

    // Status. Saturated enough to carry an icon or a progress fill.
    /// <summary>Success — result completion and verified.</summary>
    public static readonly Brush Success = Make("#16935A");

    /// <summary>Soft success background.</summary>
    public static readonly Brush SuccessSoft = Make("#E5F7EE");

    /// <summary>Warning — review before sharing.</summary>
    public static readonly Brush Warning = Make("#B26A12");

    /// <summary>Soft warning background.</summary>
    public static readonly Brush WarningSoft = Make("#FFF3E0");

    /// <summary>Danger stays rose.</summary>
    public static readonly Brush Danger = Make("#D02F45");

    /// <summary>Soft danger background.</summary>
    public static readonly Brush DangerSoft = Make("#FFECEF");

    /// <summary>Neutral status, for the not-computed state.</summary>
    public static readonly Brush NeutralSoft = Make("#EEF2F5");

    /// <summary>The update dot and badge.</summary>
    public static readonly Brush Badge = Make("#D02F45");

    /// <summary>The soft shadow colour, deep graphite.</summary>
    public static readonly Color ShadowColor = Color.FromRgb(0x1B, 0x3A, 0x4B);

    /// <summary>The primary action gradient.</summary>
    public static readonly Brush AccentGradient = Gradient("#14B8C4", "#0A8C97");

    /// <summary>The clean-status gradient.</summary>
    public static readonly Brush SuccessGradient = Gradient("#1FBF77", "#0FA3A0");

    /// <summary>Body text: Segoe UI Variable on Windows 11, falling through on older systems.</summary>
    public static readonly FontFamily TextFont = new("Segoe UI Variable Text, Segoe UI");

    /// <summary>Display text for the emblem and large titles.</summary>
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");

    /// <summary>Parses and freezes a colour so it can be shared as one resource.</summary>
    public static Brush Make(string hex)
    {
        // BrushConverter accepts any colour string, but the cast assumes a solid colour; every
        // value passed here is a #RRGGBB literal, so it holds.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // A frozen brush is read-only and can be shared across threads and elements. Without it, a
        // static brush created on one thread could not be used from another.
        brush.Freeze();
        return brush;
    }

    /// <summary>A diagonal two-stop gradient, frozen.</summary>
    public static Brush Gradient(string from, string to)
    {
        // StartPoint (0,0) to EndPoint (1,1) runs the gradient from top-left to bottom-right, in
        // coordinates relative to the filled bounds.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString(from), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString(to), 1)
            }
        };
        // This is frozen for the same reason as Make: one shared, immutable instance that any
        // thread can read.
        gradient.Freeze();
        return gradient;
    }

    /// <summary>Whether decorative motion should play. Turned off when the user has asked
    /// Windows to reduce animation, or is in a high-contrast theme.</summary>
    public static bool Animate =>
        SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;
}
