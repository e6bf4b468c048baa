/*
 * Describes the licence for display; the id and expiry stay null unless they are set.
 */
namespace MetaClean.Licensing;

public sealed record LicenseState(
    bool IsActive,
    bool IsTrial,
    string DisplayMessage,
    Guid? LicenseId = null,
    DateTimeOffset? ExpiresAt = null);
