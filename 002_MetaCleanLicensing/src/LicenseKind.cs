/*
 * Names the two license kinds, Trial and License, each with a fixed underlying value.
 */
using System.Diagnostics.CodeAnalysis;

namespace MetaClean.Licensing;

[type: SuppressMessage(
    "Design",
    "CA1515:Consider making public types internal",
    Justification =
        "MetaClean.App consumes this type via InternalsVisibleTo-driven test "
        + "fixtures, not the public API surface.")]
public enum LicenseKind
{
    /// <summary>
    /// The explicit numbers stay the same even if the members are reordered.
    /// </summary>
    Trial = 0,
    License = 1,
}
