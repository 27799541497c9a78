using System;

namespace ZenmeTor.Core.Security;

/// <summary>Résumé d'un identifiant, sans valeur confidentielle.</summary>
/// <param name="UsedByConnections">Nombre de connexions qui l'utilisent.</param>
public sealed record CredentialSummary(
    Guid Id,
    string Name,
    CredentialKind Kind,
    string? Username,
    string? Domain,
    bool HasPassphrase,
    int UsedByConnections,
    DateTime ModifiedUtc);

/// <summary>Demande de création ou de mise à jour d'un identifiant.</summary>
public sealed class CredentialDraft
{
    /// <summary><c>null</c> pour une création.</summary>
    public Guid? Id { get; init; }

    /// <summary>
    /// Required at creation and update alike.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Defaults to Password when the caller sets no kind.
    /// </summary>
    public CredentialKind Kind { get; init; } = CredentialKind.Password;

    public string? Username { get; init; }

    /// <summary>
    /// Optional; only some protocols use a domain.
    /// </summary>
    public string? Domain { get; init; }

    /// <summary>Mot de passe.</summary>
    public byte[]? Secret { get; init; }

    /// <summary>Passphrase d'une clé privée.</summary>
    public byte[]? Passphrase { get; init; }
}
