/*
 * Checks that a signed lease was issued by the holder of one Ed25519 key and still applies to this
 * installation, and turns any failure into a LicenseException. Verify decodes the payload and
 * signature with DecodeBase64Url and checks the signature over the raw payload bytes. It then
 * parses those same bytes as JSON and checks the schema, installation binding and time window.
 * DecodeBase64Url accepts only the canonical unpadded form.
 */
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;

namespace MetaClean.Licensing;

/// <summary>Verifies signed leases using an Ed25519 public key.</summary>
public sealed class LicenseVerifier
{
    private readonly Ed25519PublicKeyParameters _key;

    /// <summary>Creates a verifier from a 32-byte Ed25519 public key.</summary>
    public LicenseVerifier(byte[] publicKey)
    {
        // Ed25519 public keys are exactly 32 bytes, so a wrong size is reported as a configuration
        // fault rather than a bad lease.
        if (publicKey.Length != 32) throw new LicenseException(LicenseError.ServiceNotConfigured);
        try { _key = new(publicKey); }
        catch (ArgumentException) { throw new LicenseException(LicenseError.ServiceNotConfigured); }
    }

    /// <summary>Verifies signature, schema, binding, and expiry.</summary>
    public VerifiedLease Verify(SignedLease envelope, Guid installationId, DateTimeOffset now)
    {
        var payload = DecodeBase64Url(envelope.Payload);
        var signature = DecodeBase64Url(envelope.Signature);
        // Ed25519 signatures are 64 bytes. The signature is checked over the exact decoded payload
        // before any JSON is parsed.
        if (signature.Length != 64 || !_key.Verify(Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Algorithm.Ed25519, null, payload, signature))
            throw new LicenseException(LicenseError.InvalidLease);
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || root.GetProperty("version").GetInt32() != 1 || root.GetProperty("product").GetString() != "metaclean")
                throw new LicenseException(LicenseError.InvalidLease);
            var kind = root.GetProperty("kind").GetString() switch { "trial" => LicenseKind.Trial, "license" => LicenseKind.License, _ => throw new LicenseException(LicenseError.InvalidLease) };
            if (!Guid.TryParseExact(root.GetProperty("licenseId").GetString(), "D", out var licenseId) || !Guid.TryParseExact(root.GetProperty("installationId").GetString(), "D", out var boundInstallation) || licenseId == Guid.Empty || boundInstallation != installationId)
                throw new LicenseException(LicenseError.InvalidLease);
            var issuedAt = root.GetProperty("issuedAt").GetInt64();
            var expiresAt = root.GetProperty("expiresAt").GetInt64();
            // Lifetime is capped at 259200 seconds for trials and 604800 for licenses. issuedAt
            // may be up to 300 seconds ahead of now, and the lease is expired once now reaches
            // expiresAt. For example, a trial with issuedAt 1000 and expiresAt 260200 passes, but
            // one with expiresAt 260201 fails.
            if (issuedAt < 0 || expiresAt < 0 || expiresAt <= issuedAt || (kind == LicenseKind.Trial ? expiresAt - issuedAt > 259200L : expiresAt - issuedAt > 604800L) || issuedAt > now.ToUnixTimeSeconds() + 300L || now.ToUnixTimeSeconds() >= expiresAt)
                throw new LicenseException(LicenseError.InvalidLease);
            return new(kind, licenseId, boundInstallation, DateTimeOffset.FromUnixTimeSeconds(issuedAt), DateTimeOffset.FromUnixTimeSeconds(expiresAt));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or InvalidOperationException or KeyNotFoundException or ArgumentOutOfRangeException) { throw new LicenseException(LicenseError.InvalidLease); }
    }

    /// <summary>Decodes strict unpadded base64url.</summary>
    public static byte[] DecodeBase64Url(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Contains('=') || value.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))) throw new LicenseException(LicenseError.InvalidLease);
        try
        {
            // Pads to a multiple of four, so a length of 6 gets two '=' characters. A length of 9
            // gets three, which FromBase64String rejects as a FormatException.
            var standard = value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4);
            var data = Convert.FromBase64String(standard);
            // Re-encoding and comparing rejects input with nonzero unused trailing bits, so each
            // byte string has exactly one accepted encoding.
            if (EncodeBase64Url(data) != value) throw new LicenseException(LicenseError.InvalidLease);
            return data;
        }
        catch (FormatException) { throw new LicenseException(LicenseError.InvalidLease); }
    }

    public static string EncodeBase64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
