/*
 * Each LicenseDenial name also appears in LicenseError, so a refusal can be converted to an error
 * by its name.
 */
namespace MetaClean.Licensing;

public enum LicenseDenial { InvalidLicense, Revoked, DeviceLimit }

public enum LicenseError
{
    ServiceNotConfigured,
    Inactive,
    InvalidLicense,
    Revoked,
    DeviceLimit,
    Transient,
    InvalidResponse,
    InvalidLease
}
