using System.Net.Http;
using System.Text.Json;
using MetaClean.Core;

namespace MetaClean.Windows;

/// <summary>A newer version the update service offers, and where to download it.</summary>
public sealed record UpdateOffer(string Version, Uri Url);

/// <summary>Plain HTTPS GET for the update check; the answer is passed on as it came.</summary>
public sealed class HttpUpdateTransport : IUpdateTransport
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<UpdateResponse> GetAsync(Uri url, CancellationToken cancellationToken)
    {
        using var response = await Client.GetAsync(url, cancellationToken);
        return new UpdateResponse((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancellationToken));
    }
}

/// <summary>
/// The update exchange with the licensing service:
/// GET {baseURL}updates/windows?version={running version}. 200 answers
/// {"version":"1.4.0","url":"https://…"}; 204 or 404 means there is nothing newer.
/// </summary>
public static class UpdateCheck
{
    public static async Task<UpdateOffer?> FetchAsync(IUpdateTransport transport, Uri baseUrl, string current, CancellationToken ct)
    {
        var root = baseUrl.AbsoluteUri.EndsWith('/') ? baseUrl.AbsoluteUri : baseUrl.AbsoluteUri + "/";
        var response = await transport.GetAsync(new Uri(root + "updates/windows?version=" + Uri.EscapeDataString(current)), ct);
        if (response.StatusCode is 204 or 404) return null;
        if (response.StatusCode != 200) throw new InvalidOperationException($"The update service answered {response.StatusCode}.");
        string? version, url;
        try
        {
            using var document = JsonDocument.Parse(response.Body);
            version = document.RootElement.GetProperty("version").GetString();
            url = document.RootElement.GetProperty("url").GetString();
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidOperationException("The update service returned an invalid answer.");
        }
        // Only an https download of a strictly newer version is offered.
        if (!Version.TryParse(version, out var offered) || !Version.TryParse(current, out var running) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var download) || download.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The update service returned an invalid answer.");
        return offered > running ? new UpdateOffer(version!, download) : null;
    }
}
