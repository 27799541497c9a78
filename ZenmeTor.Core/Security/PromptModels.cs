namespace ZenmeTor.Core.Security;

/// <summary>Inputs for a host-key prompt.</summary>
/// <param name="ConnectionName">Connection display name.</param>
/// <param name="Host">Host name.</param>
/// <param name="Port">Port.</param>
/// <param name="Algorithm">Key algorithm.</param>
/// <param name="FingerprintSha256">Observed fingerprint.</param>
/// <param name="Status">Trust status requiring prompt.</param>
/// <param name="PreviousFingerprintSha256">Expected fingerprint for changed keys.</param>
public sealed record HostKeyPromptRequest(
    string ConnectionName,
    string Host,
    int Port,
    string Algorithm,
    string FingerprintSha256,
    HostKeyStatus Status,
    string? PreviousFingerprintSha256);

/// <summary>Inputs for a server certificate prompt (RDP or LDAPS).</summary>
/// <param name="ConnectionName">Connection display name.</param>
/// <param name="Host">Host name.</param>
/// <param name="Port">Port.</param>
/// <param name="Subject">Certificate subject.</param>
/// <param name="Issuer">Certificate issuer.</param>
/// <param name="NotBefore">Validity window start (UTC).</param>
/// <param name="NotAfter">Validity window end (UTC).</param>
/// <param name="ThumbprintSha256">Certificate SHA-256 thumbprint.</param>
/// <param name="Problems">Validation problems that triggered the prompt.</param>
/// <param name="Status">Trust status requiring prompt.</param>
/// <param name="PreviousThumbprintSha256">Expected thumbprint for changed certificates.</param>
public sealed record CertificatePromptRequest(
    string ConnectionName,
    string Host,
    int Port,
    string Subject,
    string Issuer,
    DateTime NotBefore,
    DateTime NotAfter,
    string ThumbprintSha256,
    string Problems,
    HostKeyStatus Status,
    string? PreviousThumbprintSha256);

/// <summary>Inputs for a credential prompt.</summary>
/// <param name="ConnectionName">Connection display name.</param>
/// <param name="Host">Host name.</param>
/// <param name="Username">Pre-filled username or null.</param>
/// <param name="AskUsername">True when the username field must be shown.</param>
/// <param name="SecretLabel">Label for the secret field ("Password", "Private-key passphrase").</param>
/// <param name="Message">Optional instruction line (e.g. domain hint).</param>
/// <param name="ConnectionId">Saved connection id, when known (used for "save to vault" and
/// domain join-to-verify fallback); null for ad-hoc launches.</param>
public sealed record CredentialPromptRequest(
    string ConnectionName,
    string Host,
    string? Username,
    bool AskUsername,
    string SecretLabel,
    string? Message = null,
    Guid? ConnectionId = null);

/// <summary>Result of a credential prompt; the secret buffer belongs to the caller.</summary>
/// <param name="username">Username.</param>
/// <param name="secret">Secret chars; caller zeroes after use.</param>
public sealed class CredentialPromptResult(string username, char[] secret) : IDisposable
{
    /// <summary>Gets the username.</summary>
    public string Username { get; } = username;

    /// <summary>Gets the secret buffer.</summary>
    public char[] Secret { get; } = secret;

    /// <summary>Gets or sets a value indicating whether the vault should be updated.</summary>
    public bool SaveToVault { get; init; }

    /// <inheritdoc />
    public void Dispose() => Array.Clear(Secret);
}
