namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Vérification de l'identité du serveur ; les valeurs sont celles de la propriété
/// AuthenticationLevel du contrôle.
/// </summary>
public enum RdpServerAuthentication
{
    /// <summary>Refuse la connexion si l'identité n'est pas vérifiée.</summary>
    Required = 1,

    /// <summary>Avertit si l'identité n'est pas vérifiée.</summary>
    Warn = 2,
}
