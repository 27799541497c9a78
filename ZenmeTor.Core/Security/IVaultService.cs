/*
 * Exposes the vault's lifecycle and its credential operations behind one service. The lifecycle
 * covers creating a vault with or without a master password, unlocking, locking, changing or
 * removing the password, and resetting. Current condition is read from State as a VaultState, and
 * changes are announced through StateChanged. Passwords are passed in and handed back as char
 * arrays, which, unlike strings, can be overwritten by their holder after use. Unlock, change and
 * remove return a success flag instead of completing silently.
 */
namespace ZenmeTor.Core.Security;

public interface IVaultService
{
    /// <summary>
    /// Maximum password-history entries kept per credential; the repository's historyLimit defaults
    /// to it.
    /// </summary>
    public const int PasswordHistoryLimit = 20;

    VaultState State { get; }
    bool HasMasterPassword { get; }
    int AutoLockMinutes { get; }

    event EventHandler? StateChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task CreateAsync(char[] masterPassword, CancellationToken cancellationToken = default);
    Task<bool> UnlockAsync(char[] masterPassword, CancellationToken cancellationToken = default);
    void Lock();
    void NotifyActivity();
    Task<bool> ChangeMasterPasswordAsync(char[] currentPassword, char[] newPassword, CancellationToken cancellationToken = default);
    Task CreateWithoutMasterPasswordAsync(CancellationToken cancellationToken = default);
    Task SetMasterPasswordAsync(char[] newPassword, CancellationToken cancellationToken = default);
    Task<bool> RemoveMasterPasswordAsync(char[] currentPassword, CancellationToken cancellationToken = default);
    Task SetAutoLockMinutesAsync(int minutes, CancellationToken cancellationToken = default);
    Task ResetAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CredentialSummary>> GetCredentialsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the credential's Guid, so a caller that saved a new draft can address it in later
    /// reveal, history or delete calls.
    /// </summary>
    Task<Guid> SaveCredentialAsync(CredentialDraft draft, CancellationToken cancellationToken = default);
    Task DeleteCredentialAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PasswordHistoryEntry>> GetPasswordHistoryAsync(Guid credentialId, CancellationToken cancellationToken = default);
    Task<char[]> RevealPasswordAsync(Guid credentialId, CancellationToken cancellationToken = default);
    Task<char[]> RevealHistoryPasswordAsync(Guid historyId, CancellationToken cancellationToken = default);
    Task RestorePasswordAsync(Guid historyId, CancellationToken cancellationToken = default);
    Task ClearPasswordHistoryAsync(Guid credentialId, CancellationToken cancellationToken = default);
}
