namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>
/// Le mot de passe maître se crée, se déverrouille, se définit plus tard dans les réglages, se change
/// ou se retire.
/// </summary>
public enum MasterPasswordMode
{
    Create,
    Unlock,
    Change,
    /// <summary>
    /// Set differs from Create: it adds a password later from the settings, not at first start.
    /// </summary>
    Set,
    Remove
}
