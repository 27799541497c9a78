/*
 * Gates callers on an unlocked vault: true at once if already unlocked, false if never configured,
 * a direct unlock with an empty password when no master password is set, otherwise a master
 * password dialog on the UI thread.
 */
using System.Windows;
using System.Windows.Threading;
using ZenmeTor.App.ViewModels.Vault;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.Services;

/// <summary>
/// Déblocage par mot de passe via popup.
/// </summary>
public sealed class VaultUnlockPromptService(IVaultService vault, IDialogService dialogs) : IVaultUnlockPrompt
{
    private readonly IVaultService _vault = vault;
    private readonly IDialogService _dialogs = dialogs;

    public Task<bool> EnsureUnlockedAsync(CancellationToken cancellationToken)
    {
        if (_vault.State == VaultState.Unlocked)
            return Task.FromResult(true);

        if (_vault.State == VaultState.NotConfigured)
            return Task.FromResult(false);

        // Sans mot de passe maître, déblocage direct avec un mot de passe vide.
        if (!_vault.HasMasterPassword)
            return _vault.UnlockAsync([], cancellationToken);

        // Throws when there is no WPF application, because the dialog needs the UI dispatcher.
        var dispatcher = Application.Current?.Dispatcher
            ?? throw new InvalidOperationException("Interface non disponible.");

        // The dialog's result alone is not enough: the vault state is checked again after the
        // dialog closes.
        return dispatcher.InvokeAsync(
            () => _dialogs.ShowMasterPasswordDialog(MasterPasswordMode.Unlock) && _vault.State == VaultState.Unlocked,
            DispatcherPriority.Normal,
            cancellationToken).Task;
    }
}
