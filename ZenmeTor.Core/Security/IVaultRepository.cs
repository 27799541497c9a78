/*
 * Declares asynchronous persistence for a single vault record, its credentials and each
 * credential's password history, with every call taking a cancellation token. Nullable results on
 * the single-item lookups let a missing vault, credential or history entry come back as null.
 */
using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Security;

public interface IVaultRepository
{
    Task<VaultRecord?> GetVaultAsync(CancellationToken cancellationToken);
    Task SaveVaultAsync(VaultRecord vault, CancellationToken cancellationToken);
    Task<IReadOnlyList<CredentialRecord>> GetCredentialsAsync(CancellationToken cancellationToken);
    Task<CredentialRecord?> GetCredentialAsync(Guid id, CancellationToken cancellationToken);
    /// <summary>
    /// The replaced password becomes a history entry, and historyLimit caps how many entries are
    /// kept; the default is IVaultService.PasswordHistoryLimit.
    /// </summary>
    Task SaveCredentialAsync(CredentialRecord credential, CancellationToken cancellationToken, CredentialHistoryRecord? replacedPassword = null, int historyLimit = IVaultService.PasswordHistoryLimit);
    Task<IReadOnlyList<CredentialHistoryRecord>> GetHistoryAsync(Guid credentialId, CancellationToken cancellationToken);
    /// <summary>
    /// Looks up one entry by its own id rather than by credential id, matching the historyId taken
    /// by IVaultService's reveal and restore methods.
    /// </summary>
    Task<CredentialHistoryRecord?> GetHistoryEntryAsync(Guid historyId, CancellationToken cancellationToken);
    Task ClearHistoryAsync(Guid credentialId, CancellationToken cancellationToken);
    Task DeleteCredentialAsync(Guid id, CancellationToken cancellationToken);
    Task DeleteAllAsync(CancellationToken cancellationToken);
}
