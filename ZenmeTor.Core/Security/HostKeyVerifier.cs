namespace ZenmeTor.Core.Security;

/// <summary>Result of a host-key policy check.</summary>
public sealed record HostKeyCheckResult(HostKeyStatus Status, string? PreviousFingerprintSha256, Guid? KnownHostId);

/// <summary>Evaluates inbound host keys against the local known-hosts store.</summary>
public sealed class HostKeyVerifier
{
    private readonly IKnownHostsRepository _repository;
    private readonly TimeProvider _timeProvider;

    /// <summary>Initializes the verifier.</summary>
    /// <param name="repository">Known-hosts repository.</param>
    /// <param name="timeProvider">Clock.</param>
    public HostKeyVerifier(IKnownHostsRepository repository, TimeProvider timeProvider)
    {
        _repository = repository;
        _timeProvider = timeProvider;
    }

    /// <summary>Normalizes a host name for pin matching. A trailing dot (DNS root label,
    /// which servers often echo back) is stripped so it matches the dialled name.</summary>
    /// <param name="host">Host name as dialled or offered.</param>
    /// <returns>Trimmed host with any trailing dots removed, lower-cased.</returns>
    public static string NormalizeHost(string host)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        // Trim runs before TrimEnd, so "host. " still loses its dot; "host.." loses both dots.
        return host.Trim().TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>Checks a host key against the store.</summary>
    /// <param name="host">Host name.</param>
    /// <param name="port">TCP port.</param>
    /// <param name="algorithm">Key algorithm.</param>
    /// <param name="fingerprintSha256">Observed fingerprint.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>Check result.</returns>
    public async Task<HostKeyCheckResult> CheckAsync(
        string host, int port, string algorithm, string fingerprintSha256, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(algorithm);
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprintSha256);

        // Host is normalized before lookup and in TrustAsync, so "Server.Example." and
        // "server.example" share one pin; port is not normalized, so each port pins separately.
        var normalizedHost = NormalizeHost(host);
        // Only the first stored key whose algorithm matches exactly is compared, so a host may
        // hold separate pins per algorithm; a new algorithm for a known host reports Unknown, not
        // Changed.
        var existing = (await _repository.GetAsync(normalizedHost, port, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(k => string.Equals(k.Algorithm, algorithm, StringComparison.Ordinal));

        if (existing is null)
        {
            return new HostKeyCheckResult(HostKeyStatus.Unknown, null, null);
        }

        // Fingerprints compare ordinally, so they must be stored and supplied in the same encoding
        // and case; "AB:CD" and "ab:cd" count as Changed.
        return string.Equals(existing.FingerprintSha256, fingerprintSha256, StringComparison.Ordinal)
            ? new HostKeyCheckResult(HostKeyStatus.Trusted, null, existing.Id)
            : new HostKeyCheckResult(HostKeyStatus.Changed, existing.FingerprintSha256, existing.Id);
    }

    /// <summary>Pins a host key (user confirmed first connect or changed-key replacement).</summary>
    /// <param name="host">Host name.</param>
    /// <param name="port">Port.</param>
    /// <param name="algorithm">Key algorithm.</param>
    /// <param name="fingerprintSha256">Fingerprint to pin.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>Task.</returns>
    public Task TrustAsync(
        string host, int port, string algorithm, string fingerprintSha256, CancellationToken cancellationToken)
    {
        // One clock read sets both timestamps so a new pin starts with AddedUtc equal to
        // LastSeenUtc.
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        var record = new KnownHost
        {
            Host = NormalizeHost(host),
            Port = port,
            Algorithm = algorithm,
            FingerprintSha256 = fingerprintSha256,
            AddedUtc = now,
            LastSeenUtc = now
        };

        return _repository.SaveAsync(record, cancellationToken);
    }

    /// <summary>Records that a pinned host was seen successfully.</summary>
    /// <param name="knownHostId">Pinned host id.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>Task.</returns>
    public Task MarkSeenAsync(Guid knownHostId, CancellationToken cancellationToken)
        => _repository.TouchAsync(knownHostId, _timeProvider.GetUtcNow().UtcDateTime, cancellationToken);
}
