/*
 * Declares nine tones valued zero to eight; the default is Neutral.
 */
namespace MetaClean.Windows;

public enum Tone
{
    Neutral,
    Accent,
    Success,
    Warning,
    Danger,
    Violet,
    Orange,
    Blue,
    Info
}
