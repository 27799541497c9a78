using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>Acción sobre la contraseña maestra que encapsula la ventana.</summary>
public enum MasterPasswordMode
{
    /// <summary>Primera puesta en marcha: crear el cofre.</summary>
    Create,
    /// <summary>Desbloquear el cofre cerrado.</summary>
    Unlock,
    /// <summary>Ponerla en un cofre que no la tenía.</summary>
    Set,
    /// <summary>Cambiarla.</summary>
    Change,
    /// <summary>Quitarla.</summary>
    Remove
}

/// <summary>
/// Ventana de la contraseña maestra: crear, poner, desbloquear, cambiar y quitar.
/// </summary>
public sealed partial class MasterPasswordViewModel : ObservableObject
{
    private readonly IVaultService _vault;
    private readonly ILocalizer _localizer;

    /// <summary>Prepara la ventana para una acción.</summary>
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

    /// <summary>La acción en curso.</summary>
    public MasterPasswordMode Mode { get; }

    /// <summary>Título de la ventana.</summary>
    public string Title { get; }

    /// <summary>La razón por la que se pide la contraseña.</summary>
    public string Explanation { get; }

    /// <summary>Si hay que pedir la contraseña actual.</summary>
    public bool AskCurrent => Mode is MasterPasswordMode.Change or MasterPasswordMode.Remove;

    /// <summary>Saltarse la contraseña solo es una opción al crear el cofre.</summary>
    public bool CanSkipPassword => Mode is MasterPasswordMode.Create;

    /// <summary>Si se salta la contraseña al crear el cofre.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AskPassword), nameof(AskConfirmation))]
    public partial bool WithoutPassword { get; set; }

    /// <summary>Si se pide a secas contraseña y repetición.</summary>
    public bool AskPassword => Mode is not MasterPasswordMode.Remove && !WithoutPassword;

    /// <summary>Si también se pide que se repita, para no guardar un error tecleado a ciegas.</summary>
    public bool AskConfirmation => AskPassword && Mode is MasterPasswordMode.Create or MasterPasswordMode.Set
                                                          or MasterPasswordMode.Change;

    /// <summary>Rótulo del cuadro de contraseña.</summary>
    public string PasswordLabel => _localizer[Mode is MasterPasswordMode.Set or MasterPasswordMode.Change
        ? "Vault.NewPassword" : "Vault.MasterPassword"];

    /// <summary>Texto con la política, con el mínimo interpolado.</summary>
    public string PolicyText => _localizer.Format("Vault.Policy", MasterPasswordPolicy.MinimumLength);

    /// <summary>Mensaje de error; vacío si no hay.</summary>
    [ObservableProperty]
    public partial string ErrorMessage { get; private set; }

    /// <summary>Si hay una operación en curso.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>Aplica la acción. <paramref name="current"/> es la contraseña actual en las acciones que la
    /// piden; en las demás llega en blanco.</summary>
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
