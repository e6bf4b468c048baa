/*
 * Defines the signed lease as the service sends it, the contents it yields once verified, and the
 * record kept in storage, where Denial holds a refusal that was recorded.
 */
using System.Text.Json;

namespace MetaClean.Licensing;

public sealed record SignedLease(string Payload, string Signature);

public sealed record VerifiedLease(
    LicenseKind Kind,
    Guid LicenseId,
    Guid InstallationId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt);

public sealed record StoredLicense(
    string Key,
    Guid InstallationId,
    SignedLease Lease,
    DateTimeOffset? LastRefreshAt,
    DateTimeOffset? LastObservedAt,
    LicenseDenial? Denial = null);
