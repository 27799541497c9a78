/*
 * Looks up the stored secret that a connection entry refers to, asking the user to unlock the
 * vault first when the provider reports it unavailable. Every path that finds no secret returns
 * null rather than throwing, and the log message for a locked vault names manual entry as the
 * outcome.
 */
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;

namespace ZenmeTor.Protocols;

/// <summary>
/// Résout le secret d'une connexion depuis le coffre-fort si possible.
/// </summary>
public sealed class StoredCredentialResolver
{
    private readonly ICredentialProvider _provider;
    private readonly IVaultUnlockPrompt _unlockPrompt;
    private readonly ILogger<StoredCredentialResolver> _logger;

    public StoredCredentialResolver(
        ICredentialProvider provider,
        IVaultUnlockPrompt unlockPrompt,
        ILogger<StoredCredentialResolver> logger)
    {
        _provider = provider;
        _unlockPrompt = unlockPrompt;
        _logger = logger;
    }

    /// <summary>
    /// Retourne le secret stocké si la connexion référence un identifiant et le coffre est disponible.
    /// </summary>
    public async Task<ResolvedCredential?> TryResolveAsync(
        ConnectionEntry connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        if (connection.CredentialId is not { } credentialId)
        {
            return null;
        }

        // The unlock prompt runs only when the provider is unavailable. If EnsureUnlockedAsync
        // returns false, resolution stops here with null.
        if (!_provider.IsAvailable && !await _unlockPrompt.EnsureUnlockedAsync(cancellationToken))
        {
            _logger.LogInformation(
                "Coffre-fort non déverrouillé : saisie manuelle pour {ConnectionId}",
                connection.Id);
            return null;
        }

        // A referenced identifier missing from the vault also yields null, but it is logged as a
        // warning, while a locked vault is only logged as information.
        var credential = await _provider.GetCredentialAsync(credentialId, cancellationToken);
        if (credential is null)
        {
            _logger.LogWarning(
                "Identifiant {CredentialId} introuvable pour la connexion {ConnectionId}",
                credentialId,
                connection.Id);
        }

        return credential;
    }
}
