/*
 * Declares seven session phases valued zero to six; Empty is the default.
 */
namespace MetaClean.Windows;

public enum SessionPhase
{
    Empty,
    Inspecting,
    Ready,
    Cleaning,
    Saving,
    Result,
    Failed
}
