using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTor.Core.Security;

/// <summary>Accès au coffre des identifiants.</summary>
public interface ICredentialProvider
{
    /// <summary>Vrai si le coffre est utilisable sur cette machine.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Résout l'identifiant en secret pour l'authentification.
    /// </summary>
    Task<ResolvedCredential?> GetCredentialAsync(Guid credentialId, CancellationToken cancellationToken);
}
