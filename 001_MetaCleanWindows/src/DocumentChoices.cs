namespace MetaClean.Windows;

public static class DocumentChoices
{
    /// <summary>
    /// Lists the preset choices shown to the user, with Custom kept as the last entry.
    /// </summary>
    public static readonly string[] Presets = ["AI & credentials", "Privacy", "All metadata", "Custom"];
}
