using System;
using System.Collections.Generic;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// Vault credential row. Secrets are stored only as encrypted blobs; Kind is the integer value of
/// CredentialKind.
/// </summary>
public sealed class CredentialEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Kind { get; set; }
    public string? Username { get; set; }
    public string? Domain { get; set; }
    public byte[]? EncryptedSecret { get; set; }
    public byte[]? EncryptedPassphrase { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public List<ConnectionEntity> Connections { get; set; } = new();
    public List<CredentialHistoryEntity> History { get; set; } = new();
}
