using System.Text.Json;

namespace MetaClean.Licensing;

/// <summary>
/// Starts the trial, activates a key and keeps the signed lease that lets inspect and clean run.
/// Exchange: POST {baseURL}trial {"installationId"} and POST {baseURL}activate {"key","installationId"};
/// 200 answers a SignedLease {"payload","signature"}, a 4xx {"error":"&lt;LicenseDenial&gt;"} is a
/// refusal, and 408, 429, 5xx or no answer is transient.
/// </summary>
public sealed class LicenseService
{
    // A lease is renewed once it has less than a day left; a clock that reads more than the
    // verifier's 300-second skew before the last time seen cannot keep a lease alive.
    private static readonly TimeSpan RenewBefore = TimeSpan.FromDays(1);
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(300);

    private readonly Uri _baseUrl;
    private readonly LicenseVerifier _verifier;
    private readonly ILicenseStorage _storage;
    private readonly ILicenseTransport _transport;
    private readonly ILicenseClock _clock;

    public LicenseService(
        LicenseConfiguration configuration,
        ILicenseStorage storage,
        ILicenseTransport transport,
        ILicenseClock? clock = null)
    {
        var url = configuration.BaseUrl.AbsoluteUri;
        _baseUrl = new Uri(url.EndsWith('/') ? url : url + "/");
        _verifier = new LicenseVerifier(configuration.PublicKey);
        _storage = storage;
        _transport = transport;
        _clock = clock ?? new SystemLicenseClock();
    }

    /// <summary>Reads LicenseConfiguration.json beside the program and keeps the licence on this machine.</summary>
    public static LicenseService CreateDefault() =>
        new(LicenseConfiguration.Load(), new FileLicenseStorage(), new HttpLicenseTransport());

    /// <summary>Reports the stored licence without contacting the service.</summary>
    public Task<LicenseState> StatusAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Evaluate(_storage.Load()).State);
    }

    public async Task<LicenseState> RefreshIfNeededAsync(bool force, CancellationToken cancellationToken) =>
        (await RefreshAsync(force, cancellationToken)).State;

    /// <summary>Activates a key; a refusal or failure throws and leaves the stored licence as it was.</summary>
    public async Task<LicenseState> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        key = key.Trim();
        if (key.Length == 0) throw new LicenseException(LicenseError.InvalidLicense);
        return Store(key, await RequestAsync(key, cancellationToken)).State;
    }

    /// <summary>Throws the reason as a LicenseException unless a valid lease is held.</summary>
    public async Task RequireActiveAsync(CancellationToken cancellationToken)
    {
        var outcome = await RefreshAsync(false, cancellationToken);
        if (!outcome.State.IsActive) throw new LicenseException(outcome.Error ?? LicenseError.Inactive);
    }

    private async Task<Outcome> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        var stored = _storage.Load();
        var current = Evaluate(stored);
        // Unforced, the service is asked only on a first launch (to start the trial) or for a
        // lease that is invalid or ends within a day; a recorded refusal or an ended trial stands until forced.
        if (!force && stored is not null && (stored.Denial is not null || current.Lease is null && string.IsNullOrEmpty(stored.Key) ||
                                             current.Lease?.ExpiresAt - _clock.UtcNow > RenewBefore))
            return current;
        var key = stored?.Key ?? "";
        try
        {
            return Store(key, await RequestAsync(key, cancellationToken));
        }
        catch (LicenseException ex) when (ex.Error is LicenseError.Transient or LicenseError.InvalidResponse && current.Lease is not null)
        {
            return current;
        }
        catch (LicenseException ex) when (Enum.IsDefined(typeof(LicenseDenial), ex.Error.ToString()))
        {
            // The service withdrew this key or trial: its lease goes and the refusal is kept.
            var now = _clock.UtcNow;
            _storage.PurgeAuthorization();
            _storage.Save(new StoredLicense(key, _storage.InstallationId(), new SignedLease("", ""), now, now,
                Enum.Parse<LicenseDenial>(ex.Error.ToString())));
            return Failed(ex.Error);
        }
        catch (LicenseException ex) when (ex.Error == LicenseError.Transient)
        {
            return Failed(ex.Error);
        }
    }

    private Outcome Evaluate(StoredLicense? stored)
    {
        if (stored is null) return Failed(LicenseError.Inactive);
        if (stored.Denial is { } denial) return Failed(Enum.Parse<LicenseError>(denial.ToString()));
        var now = _clock.UtcNow;
        try
        {
            if (stored.LastObservedAt - now > ClockTolerance) throw new LicenseException(LicenseError.InvalidLease);
            var lease = _verifier.Verify(stored.Lease, _storage.InstallationId(), now);
            if (!(stored.LastObservedAt >= now)) _storage.Save(stored with { LastObservedAt = now });
            return Active(lease);
        }
        catch (LicenseException ex)
        {
            return Failed(ex.Error);
        }
    }

    private Outcome Store(string key, (SignedLease Signed, VerifiedLease Verified) lease)
    {
        var now = _clock.UtcNow;
        _storage.Save(new StoredLicense(key, lease.Verified.InstallationId, lease.Signed, now, now));
        return Active(lease.Verified);
    }

    // Only the key and the installation id are sent; an empty key asks for the three-day trial.
    private async Task<(SignedLease, VerifiedLease)> RequestAsync(string key, CancellationToken cancellationToken)
    {
        var installationId = _storage.InstallationId();
        LicenseHttpResponse response;
        try
        {
            response = key.Length == 0
                ? await _transport.PostAsync(new Uri(_baseUrl, "trial"), new { installationId }, cancellationToken)
                : await _transport.PostAsync(new Uri(_baseUrl, "activate"), new { key, installationId }, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException ||
                                   ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new LicenseException(LicenseError.Transient);
        }

        if (response.StatusCode is 408 or 429 or >= 500) throw new LicenseException(LicenseError.Transient);
        try
        {
            using var document = JsonDocument.Parse(response.Body);
            var root = document.RootElement;
            if (response.StatusCode == 200)
            {
                var lease = new SignedLease(
                    root.GetProperty("payload").GetString()!, root.GetProperty("signature").GetString()!);
                return (lease, _verifier.Verify(lease, installationId, _clock.UtcNow));
            }
            var error = root.GetProperty("error").GetString();
            var denial = Enum.GetNames<LicenseDenial>()
                .FirstOrDefault(name => string.Equals(name, error, StringComparison.OrdinalIgnoreCase));
            if (response.StatusCode is >= 400 and < 500 && denial is not null)
                throw new LicenseException(Enum.Parse<LicenseError>(denial));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // A body that is not JSON of the expected shape falls through to InvalidResponse.
        }
        throw new LicenseException(LicenseError.InvalidResponse);
    }

    private static Outcome Active(VerifiedLease lease) => new(
        new LicenseState(true, lease.Kind == LicenseKind.Trial,
            lease.Kind == LicenseKind.Trial ? "Your trial is active." : "Your license is active.",
            lease.LicenseId, lease.ExpiresAt),
        null, lease);

    private static Outcome Failed(LicenseError error) =>
        new(new LicenseState(false, false, LicenseException.MessageFor(error)), error, null);

    private sealed record Outcome(LicenseState State, LicenseError? Error, VerifiedLease? Lease);
}
