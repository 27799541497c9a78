using System;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// A replaced secret of a credential, kept encrypted.
/// </summary>
public sealed class CredentialHistoryEntity
{
    public Guid Id { get; set; }
    public Guid CredentialId { get; set; }
    public CredentialEntity? Credential { get; set; }
    public string? Username { get; set; }
    public byte[] EncryptedSecret { get; set; } = [];
    public DateTime ReplacedUtc { get; set; }
}
