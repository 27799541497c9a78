namespace ZenmeTor.Core.Security;

/// <summary>Type d'un identifiant stocké dans le coffre.</summary>
public enum CredentialKind
{
    /// <summary>Identifiant + mot de passe.</summary>
    Password = 1,

    /// <summary>Identifiant + clé privée SSH.</summary>
    SshPrivateKey = 2,
}
