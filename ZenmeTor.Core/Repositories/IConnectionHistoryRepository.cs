using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Repositories;

/// <summary>Historique des connexions.</summary>
public interface IConnectionHistoryRepository
{
    Task AddAsync(ConnectionHistoryEntry entry, CancellationToken cancellationToken);

    /// <summary>Met à jour une entrée existante (résultat et date de fin).</summary>
    Task UpdateAsync(ConnectionHistoryEntry entry, CancellationToken cancellationToken);

    /// <summary>
    /// Returns at most count entries.
    /// </summary>
    Task<IReadOnlyList<ConnectionHistoryEntry>> GetRecentAsync(int count, CancellationToken cancellationToken);
}
