/*
 * Maps each licensing error to a message for the user, and loads the service address and public
 * key from a JSON file. Any problem reading or checking that file, other than running out of
 * memory, ends as a LicenseException with ServiceNotConfigured.
 */
using System.Text;
using System.Text.Json;

namespace MetaClean.Licensing;

public sealed partial class LicenseException : Exception
{
    public LicenseError Error { get; }

    /// <summary>
    /// InvalidLease, and any value not listed above, share the last message.
    /// </summary>
    internal static string MessageFor(LicenseError error) => error switch
    {
        LicenseError.ServiceNotConfigured => "License service is not configured.",
        LicenseError.Inactive => "A valid license is required.",
        LicenseError.InvalidLicense => "The license key is invalid.",
        LicenseError.Revoked => "This license has been revoked.",
        LicenseError.DeviceLimit => "This license has reached its installation limit.",
        LicenseError.Transient => "The license service is temporarily unavailable.",
        LicenseError.InvalidResponse => "The license service returned an invalid response.",
        _ => "The saved license authorization is invalid or expired."
    };
}

public sealed record LicenseConfiguration(Uri BaseUrl, byte[] PublicKey)
{
    public static LicenseConfiguration Load(string? path = null)
    {
        try
        {
            var bytes = File.ReadAllBytes(
                path ?? Path.Combine(AppContext.BaseDirectory, "LicenseConfiguration.json"));
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            var url = new Uri(root.GetProperty("baseURL").GetString()!, UriKind.Absolute);
            var key = Convert.FromBase64String(root.GetProperty("publicKeyBase64").GetString()!);
            // The only address accepted is https with a host and no user info, query or fragment,
            // and the key must be exactly 32 bytes.
            if (url.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(url.Host) ||
                !string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Query) ||
                !string.IsNullOrEmpty(url.Fragment) || key.Length != 32)
            {
                throw new LicenseException(LicenseError.ServiceNotConfigured);
            }
            return new LicenseConfiguration(url, key);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // This also catches the throw above, missing properties, null strings and bad Base64,
            // so every failure reports the same error.
            throw new LicenseException(LicenseError.ServiceNotConfigured);
        }
    }
}
