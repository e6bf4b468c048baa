namespace MetaClean.Core;

/// <summary>What a watched folder looks for: each detection group is the metadata category of
/// the same name.</summary>
public static class WatchDetection
{
    /// <summary>The clean that removes exactly the chosen groups.</summary>
    public static CleaningOptions Options(IReadOnlySet<WatchDetectionGroup> groups) => new()
    {
        RemoveCredentials = groups.Contains(WatchDetectionGroup.Credentials),
        RemoveLocation = groups.Contains(WatchDetectionGroup.Location),
        RemovePrivacy = groups.Contains(WatchDetectionGroup.Privacy),
        RemoveDevice = groups.Contains(WatchDetectionGroup.Device),
        RemoveTimestamps = groups.Contains(WatchDetectionGroup.Timestamps),
        RemoveEditing = groups.Contains(WatchDetectionGroup.Editing),
        RemoveDescriptive = groups.Contains(WatchDetectionGroup.Descriptive),
        RemoveCustom = groups.Contains(WatchDetectionGroup.Custom)
    };

    /// <summary>
    /// Why the file is shown, in group order: the credential signals for Credentials, and for
    /// every other chosen group its label when a clean of that group alone has something to remove.
    /// Empty when nothing the groups cover is present.
    /// </summary>
    public static IReadOnlyList<string> Reasons(InspectionReport report, IReadOnlySet<WatchDetectionGroup> groups)
    {
        var reasons = new List<string>();
        foreach (var group in Enum.GetValues<WatchDetectionGroup>().Where(groups.Contains))
        {
            if (group == WatchDetectionGroup.Credentials) reasons.AddRange(WatchSignal.DetectionReasons(report));
            else if (CleaningPlanner.Plan(report.SourcePath, Options(new HashSet<WatchDetectionGroup> { group }), report.Metadata).Targets.Count > 0)
                reasons.Add(Label(group));
        }
        return reasons;
    }

    private static string Label(WatchDetectionGroup group) => group switch
    {
        WatchDetectionGroup.Location => "Location",
        WatchDetectionGroup.Privacy => "Personal details",
        WatchDetectionGroup.Device => "Camera & device",
        WatchDetectionGroup.Timestamps => "Dates & times",
        WatchDetectionGroup.Editing => "Editing history",
        WatchDetectionGroup.Descriptive => "Descriptions",
        _ => "Other metadata"
    };
}
