using Microsoft.EntityFrameworkCore;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Data.Entities;
using ZenmeTor.Data.Mapping;

namespace ZenmeTor.Data.Repositories;

/// <summary>
/// Repository EF Core de l'historique de connexions (table <c>ConnectionHistory</c>).
/// </summary>
/// <param name="contextFactory">Fabrique gérant le cycle de vie du contexte.</param>
public sealed class ConnectionHistoryRepository(IDbContextFactory<ZenmeTorDbContext> contextFactory) : IConnectionHistoryRepository
{
    /// <inheritdoc />
    public async Task AddAsync(ConnectionHistoryEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var entity = new ConnectionHistoryEntity();
        // CopyTo may carry a ConnectionId whose connection has since been deleted, so it is
        // checked below before insert.
        entry.CopyTo(entity);

        // ConnectionId ne doit pas devenir un FK orphelin : s'il ne correspond à aucune connexion
        // existante, il est remis à null.
        if (entity.ConnectionId is { } cid &&
            !await db.Connections.AnyAsync(c => c.Id == cid, cancellationToken))
        {
            entity.ConnectionId = null;
        }

        db.ConnectionHistory.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task UpdateAsync(ConnectionHistoryEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Load the tracked entity so that only the changed columns are saved. An unknown Id throws
        // rather than inserting a row.
        var existing = await db.ConnectionHistory.FirstOrDefaultAsync(h => h.Id == entry.Id, cancellationToken)
            ?? throw new EntityNotFoundException("Entrée d'historique introuvable.");
        // Save the stored link before CopyTo overwrites it. Restoring it afterwards means a
        // deleted connection cannot be relinked here.
        var keptConnectionId = existing.ConnectionId;
        entry.CopyTo(existing);
        // ConnectionId ne se met jamais à jour depuis le Core.
        existing.ConnectionId = keptConnectionId;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ConnectionHistoryEntry>> GetRecentAsync(int count, CancellationToken cancellationToken)
    {
        // count must be at least 1. Take(count) then returns at most count rows, newest StartedUtc
        // first.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.ConnectionHistory.AsNoTracking()
            .OrderByDescending(h => h.StartedUtc)
            .Take(count)
            .ToListAsync(cancellationToken);
        return [.. rows.Select(r => r.ToModel())];
    }
}
