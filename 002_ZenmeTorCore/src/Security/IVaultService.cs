namespace ZenmeTor.Core.Security;

public interface IVaultService
{
    /// <summary>
    /// Maximum password-history entries kept per credential; the repository's historyLimit default
    /// repeats this value.
    /// </summary>
    public const int PasswordHistoryLimit = 20;

    VaultState State { get; }
    bool HasMasterPassword { get; }
    int AutoLockMinutes { get; }

    event EventHandler? StateChanged;

    Task InitializeAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Password arguments are char arrays rather than strings so callers can clear them after use.
    /// </summary>
    Task CreateAsync(char[] masterPassword, CancellationToken cancellationToken);
    Task<bool> UnlockAsync(char[] masterPassword, CancellationToken cancellationToken);
    void Lock();
    void NotifyActivity();
    /// <summary>
    /// Returns false when the current password is wrong, as UnlockAsync and
    /// RemoveMasterPasswordAsync do.
    /// </summary>
    Task<bool> ChangeMasterPasswordAsync(char[] currentPassword, char[] newPassword, CancellationToken cancellationToken);
    /// <summary>
    /// Creates a vault with no master password, so HasMasterPassword reads false afterwards.
    /// </summary>
    Task CreateWithoutMasterPasswordAsync(CancellationToken cancellationToken);
    Task SetMasterPasswordAsync(char[] newPassword, CancellationToken cancellationToken);
    Task<bool> RemoveMasterPasswordAsync(char[] currentPassword, CancellationToken cancellationToken);
    Task SetAutoLockMinutesAsync(int minutes, CancellationToken cancellationToken);
    Task ResetAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<CredentialSummary>> GetCredentialsAsync(CancellationToken cancellationToken);
    Task<Guid> SaveCredentialAsync(CredentialDraft draft, CancellationToken cancellationToken);
    Task DeleteCredentialAsync(Guid id, CancellationToken cancellationToken);
    Task<IReadOnlyList<PasswordHistoryEntry>> GetPasswordHistoryAsync(Guid credentialId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns plaintext as a char array that the caller can clear once it has been used.
    /// </summary>
    Task<char[]> RevealPasswordAsync(Guid credentialId, CancellationToken cancellationToken);
    Task<char[]> RevealHistoryPasswordAsync(Guid historyId, CancellationToken cancellationToken);
    /// <summary>
    /// Restores the password kept in a history entry as the credential's current password.
    /// </summary>
    Task RestorePasswordAsync(Guid historyId, CancellationToken cancellationToken);
    Task ClearPasswordHistoryAsync(Guid credentialId, CancellationToken cancellationToken);
}
