/*
 * Three vault conditions, read from IVaultService.State and announced by StateChanged.
 */
namespace ZenmeTor.Core.Security;

public enum VaultState
{
    NotConfigured,
    Locked,
    Unlocked
}
