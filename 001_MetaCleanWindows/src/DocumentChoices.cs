namespace MetaClean.Windows;

public static class DocumentChoices
{
    /// <summary>
    /// Lists the preset choices shown to the user, with Custom kept as the last entry.
    /// </summary>
    public static readonly string[] Presets = ["AI & credentials", "Privacy", "All metadata", "Custom"];
    /// <summary>The entry shown once the choices no longer match a fixed preset.</summary>
    public const string Modified = "Custom";
}
