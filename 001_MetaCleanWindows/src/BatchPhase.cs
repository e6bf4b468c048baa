/*
 * Declares batch phases; Empty is zero and so the default value.
 */
namespace MetaClean.Windows;

public enum BatchPhase
{
    Empty,
    Scanning,
    Ready,
    Cleaning,
    Complete,
    Canceled
}
