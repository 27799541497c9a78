namespace ZenmeTor.Core.Security;

/// <summary>Clé d'hôte approuvée, identifiée par son empreinte SHA-256.</summary>
public sealed class KnownHost
{
    /// <summary>Identifiant technique.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Hôte associé (nom ou IP), en minuscules.</summary>
    public required string Host { get; set; }

    /// <summary>Port associé.</summary>
    public int Port { get; set; }

    /// <summary>Algorithme de la clé (ex. <c>ssh-ed25519</c>).</summary>
    public required string Algorithm { get; set; }

    /// <summary>Empreinte SHA-256 au format Base64 (style OpenSSH).</summary>
    public required string FingerprintSha256 { get; set; }

    /// <summary>Date UTC du premier enregistrement (TOFU).</summary>
    public DateTime AddedUtc { get; set; }

    /// <summary>Date UTC de la dernière connexion utilisant cette clé.</summary>
    public DateTime LastSeenUtc { get; set; }
}
