using System;

namespace ZenmeTor.Security.Vault;

/// <summary>
/// Tunables for the vault.
/// </summary>
public sealed class VaultOptions
{
    /// <summary>
    /// Key-derivation iteration count; higher values slow each unlock.
    /// </summary>
    public int KdfIterations { get; init; } = 600_000;

    /// <summary>
    /// Auto-lock idle timeout in minutes.
    /// </summary>
    public int DefaultAutoLockMinutes { get; init; } = 15;

    /// <summary>
    /// How often idle time is checked, so locking can lag the timeout by up to this interval.
    /// </summary>
    public TimeSpan AutoLockCheckInterval { get; init; } = TimeSpan.FromSeconds(20);
}
