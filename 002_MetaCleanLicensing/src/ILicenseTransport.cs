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

/// <summary>The status code and raw body the licensing service answered with.</summary>
public sealed record LicenseHttpResponse(int StatusCode, byte[] Body);

/// <summary>
/// Posts the body as JSON (camelCase names) with HttpClient; network failures surface as
/// HttpRequestException and timeouts as TaskCanceledException.
/// </summary>
public sealed class HttpLicenseTransport : ILicenseTransport
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<LicenseHttpResponse> PostAsync(
        Uri endpoint,
        object body,
        CancellationToken cancellationToken)
    {
        using var response = await Client.PostAsJsonAsync(endpoint, body, cancellationToken);
        return new((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancellationToken));
    }
}
