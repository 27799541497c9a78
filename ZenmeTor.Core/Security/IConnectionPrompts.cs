using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTor.Core.Security;

/// <summary>
/// Interactions de l'utilisateur survenant durant l'établissement d'une connexion.
/// </summary>
public interface IConnectionPrompts
{
    /// <summary>
    /// Demande l'identité et le secret pour une tentative d'authentification.
    /// </summary>
    Task<CredentialPromptResult?> PromptCredentialAsync(CredentialPromptRequest request, CancellationToken cancellationToken);

    /// <summary>Demande à l'utilisateur la décision quant à une empreinte d'hôte.</summary>
    Task<HostKeyDecision> ConfirmHostKeyAsync(HostKeyPromptRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Présente les invites d'une authentification clavier interactive (méthode SSH
    /// <c>keyboard-interactive</c>).
    /// </summary>
    Task<IReadOnlyList<string>?> PromptKeyboardInteractiveAsync(KeyboardInteractiveRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Demande à l'utilisateur la décision quant au certificat du serveur, quand celui-ci ne
    /// valide pas.
    /// </summary>
    Task<HostKeyDecision> ConfirmCertificateAsync(CertificatePromptRequest request, CancellationToken cancellationToken);
}
