/*
 * One awaitable check; true means the vault ended up unlocked.
 */
namespace ZenmeTor.Core.Security;

public interface IVaultUnlockPrompt
{
    Task<bool> EnsureUnlockedAsync(CancellationToken cancellationToken);
}
