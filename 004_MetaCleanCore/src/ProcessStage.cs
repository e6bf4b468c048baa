/*
 * Declares five behavior-free enums naming metadata categories, watch detection groups, removal
 * expectations, processing stages and verification statuses.
 */
namespace MetaClean.Core;

public enum MetadataCategory
{
    /// <summary>
    /// Values are numbered from zero in declaration order, so reordering members changes any stored
    /// or cast value.
    /// </summary>
    Credentials,
    Privacy,
    Location,
    Device,
    Descriptive,
    Timestamps,
    Editing,
    Custom,
    Technical,
    ColorProfile,
    Orientation,
    MakerNote,
    Grouping,
    RawMakerNote,
    Packet,
    RdfBaggage
}

public enum WatchDetectionGroup
{
    /// <summary>
    /// Shared names differ numerically from MetadataCategory, for example Location is 1 here but 2
    /// there.
    /// </summary>
    Credentials,
    Location,
    Privacy,
    Device,
    Timestamps,
    Editing,
    Descriptive,
    Custom
}

public enum RemovalExpectation
{
    Absent,
    AbsentOrCanonicalZero
}

public enum ProcessingStage
{
    Inspecting,
    PreparingCopy,
    Cleaning,
    Verifying
}

public enum VerificationStatus
{
    Passed,
    Failed,
    Incomplete
}
