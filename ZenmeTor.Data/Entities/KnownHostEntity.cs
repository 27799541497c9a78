using System;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// Pinned host key fingerprint, unique on (Host, Port, Algorithm).
/// </summary>
public sealed class KnownHostEntity
{
    public Guid Id { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Algorithm { get; set; } = string.Empty;
    public string FingerprintSha256 { get; set; } = string.Empty;
    public DateTime AddedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}
