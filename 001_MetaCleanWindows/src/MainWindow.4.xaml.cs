using System.Windows;
using MetaClean.Core;

namespace MetaClean.Windows;

/// <summary>The main window.</summary>
public partial class MainWindow : Window
{
    /// <summary>How serious a risk the report found.</summary>
    private enum RiskLevel
    {
        /// <summary>Nothing that needs attention.</summary>
        None = 0,

        /// <summary>
        /// Levels rise in order from None at zero, so they can be compared by value.
        /// </summary>
        Low,

        Medium,

        High
    }

    /// <summary>One kind of exposing detail a file carries: its label, how many were found and how serious it is.</summary>
    private sealed record Exposure(string Label, int Count, RiskLevel Level);
}
