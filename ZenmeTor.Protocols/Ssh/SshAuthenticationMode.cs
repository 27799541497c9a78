namespace ZenmeTor.Protocols.Ssh;

/// <summary>Méthode d'authentification SSH demandée quand aucun identifiant n'est enregistré.</summary>
public enum SshAuthenticationMode
{
    /// <summary>Mot de passe demandé à la connexion.</summary>
    Password,

    /// <summary>Fichier de clé privée (phrase secrète demandée si la clé est chiffrée).</summary>
    PrivateKey,

    /// <summary>Keyboard-interactive (OTP, MFA…).</summary>
    KeyboardInteractive,
}
