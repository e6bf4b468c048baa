using System.Net.Http.Json;

namespace MetaClean.Licensing;

/// <summary>
/// Posts a body to the given endpoint; cancellation flows through the token.
/// </summary>
public interface ILicenseTransport
{
    Task<LicenseHttpResponse> PostAsync(
        Uri endpoint,
        object body,
        CancellationToken cancellationToken);
}
