namespace ZenmeTor.Core.Security;

/// <summary>Résultat de la vérification d'une clé d'hôte.</summary>
public enum HostKeyStatus
{
    /// <summary>Première connexion, aucune clé connue pour l'hôte.</summary>
    Unknown = 0,

    /// <summary>La clé correspond à une clé connue.</summary>
    Trusted = 1,

    /// <summary>La clé ne correspond pas à celles connues : suspicion d'usurpation.</summary>
    Changed = 2,
}

/// <summary>Décision de l'utilisateur quant à une clé d'hôte ou un certificat.</summary>
public enum HostKeyDecision
{
    /// <summary>Refuser la connexion.</summary>
    Reject = 0,

    /// <summary>Accepter pour cette connexion, sans mémoriser la clé.</summary>
    AcceptOnce = 1,

    /// <summary>Accepter et mémoriser la clé pour les prochaines connexions.</summary>
    AcceptAndSave = 2,
}
