using System;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// Vault key material and KDF parameters.
/// </summary>
public sealed class VaultSettingsEntity
{
    public Guid Id { get; set; }
    public string KdfAlgorithm { get; set; } = string.Empty;
    public int KdfIterations { get; set; }
    public byte[] KdfSalt { get; set; } = [];
    public byte[] WrappedVaultKey { get; set; } = [];
    /// <summary>
    /// Null when no DPAPI copy of the vault key is stored; every other key column is required.
    /// </summary>
    public byte[]? DpapiProtectedVaultKey { get; set; }
    public int AutoLockMinutes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
}
