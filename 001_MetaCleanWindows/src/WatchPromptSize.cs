/*
 * Fixed prompt size of 1000 by 800, compiled into each caller as constants.
 */
namespace MetaClean.Windows;

internal static class WatchPromptSize
{
    public const double Width = 1000;
    public const double Height = 800;
}
