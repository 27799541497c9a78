using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>Action on the master password that the window carries out.</summary>
public enum MasterPasswordMode
{
    /// <summary>First start: create the vault.</summary>
    Create,
    /// <summary>Unlock the locked vault.</summary>
    Unlock,
    /// <summary>Set one on a vault that had none.</summary>
    Set,
    /// <summary>Change it.</summary>
    Change,
    /// <summary>Remove it.</summary>
    Remove
}

/// <summary>
/// Master password window: create, set, unlock, change and remove.
/// </summary>
public sealed partial class MasterPasswordViewModel : ObservableObject
{
    private readonly IVaultService _vault;
    private readonly ILocalizer _localizer;

    /// <summary>Prepares the window for an action.</summary>
    public MasterPasswordViewModel(MasterPasswordMode mode, IVaultService vault, ILocalizer localizer)
    {
        Mode = mode;
        _vault = vault;
        _localizer = localizer;
        // Builds keys such as "Vault.Unlock.Title" from the mode name. Renaming an enum member
        // therefore breaks its lookup.
        Title = localizer[$"{nameof(Vault)}.{mode}.Title"];
        Explanation = localizer[$"{nameof(Vault)}.{mode}.Explanation"];
        ErrorMessage = string.Empty;
    }

    /// <summary>The current action.</summary>
    public MasterPasswordMode Mode { get; }

    /// <summary>Window title.</summary>
    public string Title { get; }

    /// <summary>Why the password is asked for.</summary>
    public string Explanation { get; }

    /// <summary>Whether the current password must be asked for.</summary>
    public bool AskCurrent => Mode is MasterPasswordMode.Change or MasterPasswordMode.Remove;

    /// <summary>Skipping the password is an option only when creating the vault.</summary>
    public bool CanSkipPassword => Mode is MasterPasswordMode.Create;

    /// <summary>Whether the password is skipped when creating the vault.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AskPassword), nameof(AskConfirmation))]
    public partial bool WithoutPassword { get; set; }

    /// <summary>Whether a password (and its repeat) is asked for at all.</summary>
    public bool AskPassword => Mode is not MasterPasswordMode.Remove && !WithoutPassword;

    /// <summary>Whether it must also be repeated, so a blind typo is not saved.</summary>
    public bool AskConfirmation => AskPassword && Mode is MasterPasswordMode.Create or MasterPasswordMode.Set
                                                          or MasterPasswordMode.Change;

    /// <summary>Label of the password box.</summary>
    public string PasswordLabel => _localizer[Mode is MasterPasswordMode.Set or MasterPasswordMode.Change
        ? "Vault.NewPassword" : "Vault.MasterPassword"];

    /// <summary>The policy text, with the minimum filled in.</summary>
    public string PolicyText => _localizer.Format("Vault.Policy", MasterPasswordPolicy.MinimumLength);

    /// <summary>Error message; empty when there is none.</summary>
    [ObservableProperty]
    public partial string ErrorMessage { get; private set; }

    /// <summary>Whether an operation is running.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>Applies the action. <paramref name="current"/> is the current password for the actions that
    /// ask for it; for the others it arrives blank.</summary>
    public async Task<bool> SubmitAsync(char[] current, char[] password, char[]? confirmation)
    {
        ArgumentNullException.ThrowIfNull(password);
        // IsBusy and the error message are reset before any await. The finally block always
        // restores IsBusy.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Checking the repeat runs before the policy check, so a typo reports a mismatch
            // rather than a policy failure. It applies only to modes that show the repeat box.
            if (AskConfirmation && (confirmation is null || !password.AsSpan().SequenceEqual(confirmation)))
            {
                ErrorMessage = _localizer["Vault.Error.Mismatch"];
                return false;
            }
            // Policy is enforced only when a new password is chosen. Unlock and Remove skip it, so
            // existing passwords still open the vault.
            if (AskConfirmation)
            {
                IReadOnlyList<string> unmet = MasterPasswordPolicy.Validate(password);
                if (unmet.Count > 0)
                {
                    ErrorMessage = string.Join(Environment.NewLine, unmet);
                    return false;
                }
            }
            switch (Mode)
            {
                case MasterPasswordMode.Create:
                    // Skipping the password is only read in Create mode, the one mode that offers
                    // it.
                    if (WithoutPassword)
                        await _vault.CreateWithoutMasterPasswordAsync();
                    else
                        await _vault.CreateAsync(password);
                    return true;
                case MasterPasswordMode.Set:
                    await _vault.SetMasterPasswordAsync(password);
                    return true;
                case MasterPasswordMode.Remove:
                    // Remove checks only the current password. The new-password box is ignored.
                    if (await _vault.RemoveMasterPasswordAsync(current ?? []))
                        return true;
                    ErrorMessage = _localizer["Vault.Error.WrongCurrentPassword"];
                    return false;
                case MasterPasswordMode.Unlock:
                    if (await _vault.UnlockAsync(password))
                        return true;
                    ErrorMessage = _localizer["Vault.Error.WrongPassword"];
                    return false;
                // Only Change reaches this branch.
                default:
                    if (await _vault.ChangeMasterPasswordAsync(current ?? [], password))
                        return true;
                    ErrorMessage = _localizer["Vault.Error.WrongCurrentPassword"];
                    return false;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        finally
        {
            // All three buffers are wiped on every path. Current and confirmation may be null, so
            // they are checked first.
            Array.Clear(password);
            if (current is not null)
                Array.Clear(current);
            if (confirmation is not null)
                Array.Clear(confirmation);
            IsBusy = false;
        }
    }
}
