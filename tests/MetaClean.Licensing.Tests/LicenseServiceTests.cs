/*
 * Drives LicenseService against in-memory fakes for storage, HTTP transport and clock. Leases are
 * built and Ed25519-signed here with a key made for each instance, so verification, trial start,
 * activation, refusals, renewal and failures can be set up exactly. Storage keeps whatever the
 * service saves, and Transport records each request body as web-style JSON and answers with
 * whatever Answer returns. Clock freezes the current time, so issue and expiry times are exact.
 */
using System.Text;
using System.Text.Json;
using MetaClean.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace MetaClean.Licensing.Tests;

public sealed class LicenseServiceTests
{
    /// <summary>
    /// The message expected for any stored lease that fails verification.
    /// </summary>
    const string Invalid = "The saved license authorization is invalid or expired.";

    // The signing key exists only in memory, for the services these tests build.
    readonly Ed25519PrivateKeyParameters _signer = new(new SecureRandom());
    readonly Storage _storage = new();
    readonly Transport _transport = new();
    readonly Clock _clock = new();
    readonly LicenseService _service;

    /// <summary>
    /// The configuration carries the public half of _signer, so only leases this instance signs
    /// pass verification.
    /// </summary>
    public LicenseServiceTests() => _service = new(
        new LicenseConfiguration(new Uri("https://licensing.test/v1/"), _signer.GeneratePublicKey().GetEncoded()),
        _storage, _transport, _clock);

    [Fact]
    public async Task FirstLaunchStartsTheTrialSendingOnlyTheInstallationId()
    {
        // Answer is a function, so each request gets a freshly signed lease bound to this
        // storage's installation id.
        _transport.Answer = () => Lease("trial", _storage.Id, TimeSpan.FromDays(3));

        var state = await _service.RefreshIfNeededAsync(false, default);

        Assert.True(state.IsActive && state.IsTrial);
        var (endpoint, body) = Assert.Single(_transport.Requests);
        Assert.Equal("https://licensing.test/v1/trial", endpoint.AbsoluteUri);
        // The trial request carries nothing but the installation id.
        Assert.Equal($$"""{"installationId":"{{_storage.Id}}"}""", body);
        Assert.True((await _service.StatusAsync(default)).IsActive);
        await _service.RequireActiveAsync(default);
        // Status and RequireActiveAsync rely on the stored lease and make no second request.
        Assert.Single(_transport.Requests);
    }

    [Fact]
    public async Task ActivationSendsOnlyTheKeyAndInstallationIdAndARefusalChangesNothing()
    {
        _transport.Answer = () => Lease("license", _storage.Id, TimeSpan.FromDays(7));

        // The surrounding spaces are trimmed before sending, as the request body below shows.
        var state = await _service.ActivateAsync(" MC-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-HHHH ", default);

        Assert.True(state.IsActive);
        Assert.False(state.IsTrial);
        Assert.Equal("https://licensing.test/v1/activate", _transport.Requests[0].Endpoint.AbsoluteUri);
        Assert.Equal($$"""{"key":"MC-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-HHHH","installationId":"{{_storage.Id}}"}""",
            _transport.Requests[0].Body);
        // The reference is captured to show that a refusal leaves the very same stored object in
        // place.
        var kept = _storage.Stored;
        _transport.Answer = () => Answer(403, """{"error":"invalidLicense"}""");
        var refused = await Assert.ThrowsAsync<LicenseException>(() => _service.ActivateAsync("MC-WRONG", default));
        Assert.Equal(LicenseError.InvalidLicense, refused.Error);
        Assert.Same(kept, _storage.Stored);
    }

    [Fact]
    public async Task ARefusalIsStoredAndReportedWithItsOwnMessage()
    {
        _storage.Stored = Stored(Lease("license", _storage.Id, TimeSpan.FromDays(7)));
        _transport.Answer = () => Answer(403, """{"error":"revoked"}""");

        var state = await _service.RefreshIfNeededAsync(true, default);

        Assert.False(state.IsActive);
        Assert.Equal("This license has been revoked.", state.DisplayMessage);
        // The refusal is saved alongside the existing record, and the key is kept.
        Assert.Equal(LicenseDenial.Revoked, _storage.Stored!.Denial);
        Assert.Equal("MC-KEY", _storage.Stored.Key);
        // Status reports the stored refusal without contacting the service again.
        Assert.Equal(state, await _service.StatusAsync(default));
        var error = await Assert.ThrowsAsync<LicenseException>(() => _service.RequireActiveAsync(default));
        Assert.Equal(LicenseError.Revoked, error.Error);
        Assert.Single(_transport.Requests);
    }

    [Theory]
    [InlineData("other installation")]
    [InlineData("expired")]
    [InlineData("tampered")]
    [InlineData("clock set back")]
    public async Task AStoredLeaseThatDoesNotVerifyIsReportedAsInvalidOrExpired(string fault)
    {
        // The other-installation lease names a different id. The expired lease was issued three
        // days back with a three-day length, so it expires now. The last two cases start from a
        // valid lease and are altered below.
        var lease = fault switch
        {
            "other installation" => Lease("license", Guid.NewGuid(), TimeSpan.FromDays(7)),
            "expired" => Lease("trial", _storage.Id, TimeSpan.FromDays(3), issued: -TimeSpan.FromDays(3)),
            _ => Lease("trial", _storage.Id, TimeSpan.FromDays(3)),
        };
        // The key is emptied. For the clock case, LastObservedAt is a day ahead of the clock, so
        // the current time is earlier than a time already seen.
        _storage.Stored = Stored(lease) with
        {
            Key = "",
            LastObservedAt = fault == "clock set back" ? _clock.UtcNow.AddDays(1) : null
        };
        if (fault == "tampered")
        {
            var json = Encoding.UTF8.GetString(LicenseVerifier.DecodeBase64Url(_storage.Stored.Lease.Payload));
            // Changing the kind in the payload while keeping the old signature means the signature
            // no longer matches.
            var payload = LicenseVerifier.EncodeBase64Url(Encoding.UTF8.GetBytes(json.Replace("\"trial\"", "\"license\"")));
            _storage.Stored = _storage.Stored with { Lease = _storage.Stored.Lease with { Payload = payload } };
        }

        var state = await _service.StatusAsync(default);

        Assert.False(state.IsActive);
        Assert.Equal(Invalid, state.DisplayMessage);
        // An ended trial is not asked for again unless forced, so it stays reported as ended.
        Assert.Equal(state, await _service.RefreshIfNeededAsync(false, default));
        Assert.Equal(LicenseError.InvalidLease,
            (await Assert.ThrowsAsync<LicenseException>(() => _service.RequireActiveAsync(default))).Error);
        // None of the calls above reached the service.
        Assert.Empty(_transport.Requests);
        await _service.RefreshIfNeededAsync(true, default);
        // A forced refresh with an empty key goes to the trial endpoint.
        Assert.Equal("https://licensing.test/v1/trial", Assert.Single(_transport.Requests).Endpoint.AbsoluteUri);
    }

    [Fact]
    public async Task ATransientFailureOrAnUnreadableAnswerKeepsALeaseThatIsStillValid()
    {
        // Twelve hours left is due for renewal, so RequireActiveAsync asks the service.
        _storage.Stored = Stored(Lease("license", _storage.Id, TimeSpan.FromDays(7), issued: -TimeSpan.FromHours(156)));
        _transport.Answer = () => throw new HttpRequestException("connection refused");

        // A refused connection, an HTML 404 and an empty 503 all leave the still-valid lease in
        // force; three requests in all reach the transport.
        await _service.RequireActiveAsync(default);
        _transport.Answer = () => Answer(404, "<html>");
        await _service.RequireActiveAsync(default);
        _transport.Answer = () => Answer(503, "");
        Assert.True((await _service.RefreshIfNeededAsync(true, default)).IsActive);
        Assert.Equal(3, _transport.Requests.Count);

        // Without any stored lease, the same kind of failure leaves the service inactive, reports
        // the service as temporarily unavailable and throws Transient.
        _storage.Stored = null;
        Assert.Equal("The license service is temporarily unavailable.",
            (await _service.RefreshIfNeededAsync(true, default)).DisplayMessage);
        var error = await Assert.ThrowsAsync<LicenseException>(() => _service.RequireActiveAsync(default));
        Assert.Equal(LicenseError.Transient, error.Error);
    }

    [Fact]
    public async Task AnswersThatAreNotALeaseOrARefusalAreRejected()
    {
        // A 200 answer whose body is not lease JSON is rejected as an invalid response.
        _transport.Answer = () => Answer(200, "<html>");
        Assert.Equal(LicenseError.InvalidResponse,
            (await Assert.ThrowsAsync<LicenseException>(() => _service.ActivateAsync("MC-KEY", default))).Error);
        // A 403 carrying an error code the service does not know is also an invalid response, not
        // a refusal.
        _transport.Answer = () => Answer(403, """{"error":"suspended"}""");
        Assert.Equal(LicenseError.InvalidResponse,
            (await Assert.ThrowsAsync<LicenseException>(() => _service.ActivateAsync("MC-KEY", default))).Error);
        // A lease signed by another key never verifies.
        var foreign = new LicenseServiceTests();
        // The other instance has its own random key, so the lease it signs is well formed but
        // fails verification.
        _transport.Answer = () => foreign.Lease("license", _storage.Id, TimeSpan.FromDays(7));
        Assert.Equal(LicenseError.InvalidLease,
            (await Assert.ThrowsAsync<LicenseException>(() => _service.ActivateAsync("MC-KEY", default))).Error);
        // None of the rejected answers was saved.
        Assert.Null(_storage.Stored);
    }

    /// <summary>
    /// Turns a lease answer into a stored record with key MC-KEY, this installation, observed now
    /// and no denial.
    /// </summary>
    StoredLicense Stored(LicenseHttpResponse answer)
    {
        var lease = JsonSerializer.Deserialize<SignedLease>(answer.Body, JsonSerializerOptions.Web)!;
        return new StoredLicense("MC-KEY", _storage.Id, lease, _clock.UtcNow, null);
    }

    LicenseHttpResponse Lease(string kind, Guid installation, TimeSpan length, TimeSpan issued = default)
    {
        // issued shifts the issue time. For example, issued of -3 days with a 3-day length gives
        // an expiresAt equal to now.
        var start = _clock.UtcNow.Add(issued).ToUnixTimeSeconds();
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            version = 1, product = "metaclean", kind, licenseId = Guid.NewGuid(), installationId = installation,
            issuedAt = start, expiresAt = start + (long)length.TotalSeconds
        }));
        // Ed25519 signatures are always 64 bytes.
        var signature = new byte[64];
        // Pure Ed25519 with no context signs the exact payload bytes that get base64url-encoded,
        // so any change to the payload breaks verification.
        _signer.Sign(Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Algorithm.Ed25519, null, payload, 0, payload.Length, signature, 0);
        return Answer(200, JsonSerializer.Serialize(new
        {
            payload = LicenseVerifier.EncodeBase64Url(payload), signature = LicenseVerifier.EncodeBase64Url(signature)
        }));
    }

    static LicenseHttpResponse Answer(int status, string body) => new(status, Encoding.UTF8.GetBytes(body));

    sealed class Storage : ILicenseStorage
    {
        public readonly Guid Id = Guid.NewGuid();
        public StoredLicense? Stored;
        public Guid InstallationId() => Id;
        public StoredLicense? Load() => Stored;
        public void Save(StoredLicense value) => Stored = value;
        public void PurgeAuthorization() => Stored = null;
    }

    sealed class Transport : ILicenseTransport
    {
        public readonly List<(Uri Endpoint, string Body)> Requests = [];
        /// <summary>
        /// The default answer throws, so a test that never sets Answer sees a transport failure.
        /// </summary>
        public Func<LicenseHttpResponse> Answer = () => throw new HttpRequestException("no service");

        public Task<LicenseHttpResponse> PostAsync(Uri endpoint, object body, CancellationToken cancellationToken)
        {
            // Web options give camelCase names, the form the body assertions compare against.
            Requests.Add((endpoint, JsonSerializer.Serialize(body, JsonSerializerOptions.Web)));
            return Task.FromResult(Answer());
        }
    }

    sealed class Clock : ILicenseClock
    {
        /// <summary>
        /// The time is read once at construction, so every call sees the same instant.
        /// </summary>
        public DateTimeOffset UtcNow { get; } = DateTimeOffset.UtcNow;
    }
}
