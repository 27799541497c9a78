using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTor.Core.Security;

/// <summary>Clés d'hôte SSH connues, partagées entre protocoles SSH.</summary>
public interface IKnownHostsRepository
{
    Task<IReadOnlyList<KnownHost>> GetAsync(string host, int port, CancellationToken cancellationToken);

    /// <summary>
    /// Hosts are looked up by host and port together.
    /// </summary>
    Task SaveAsync(KnownHost knownHost, CancellationToken cancellationToken);

    /// <summary>Met à jour la date de dernière vérification.</summary>
    Task TouchAsync(Guid id, DateTime seenUtc, CancellationToken cancellationToken);
}
