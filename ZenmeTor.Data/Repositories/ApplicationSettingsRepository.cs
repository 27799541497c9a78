/*
 * Stores application settings as key/value rows through EF Core, creating a fresh context for each
 * call from the factory. Reads run untracked, and writes load the row, then delete, insert or
 * update it according to the value, stamping times from the injected clock.
 */
using Microsoft.EntityFrameworkCore;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Data.Entities;

namespace ZenmeTor.Data.Repositories;

/// <summary>
/// Repository EF Core des réglages applicatifs (table <c>ApplicationSettings</c>).
/// </summary>
/// <param name="contextFactory">Fabrique gérant le cycle de vie du contexte.</param>
/// <param name="timeProvider">Horloge injectée par DI (<c>TimeProvider.System</c> en production) — permet de figer l'heure en test.</param>
public sealed class ApplicationSettingsRepository(IDbContextFactory<ZenmeTorDbContext> contextFactory, TimeProvider timeProvider)
    : IApplicationSettingsRepository
{
    /// <inheritdoc />
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Yields null when no row matches the key.
        return await db.ApplicationSettings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task SetAsync(string key, string? value, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Loaded with tracking so that the removal or property changes below are picked up by
        // SaveChangesAsync.
        var existing = await db.ApplicationSettings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
        // A null value deletes the setting; for an absent key nothing changes and the save writes
        // nothing.
        if (value is null)
        {
            if (existing is not null) db.ApplicationSettings.Remove(existing);
        }
        else if (existing is null)
        {
            // New rows get a fresh Guid id, while Key stays the lookup field.
            db.ApplicationSettings.Add(new ApplicationSettingEntity
            {
                Id = Guid.NewGuid(), Key = key, Value = value, ModifiedUtc = timeProvider.GetUtcNow().UtcDateTime,
            });
        }
        else
        {
            existing.Value = value;
            existing.ModifiedUtc = timeProvider.GetUtcNow().UtcDateTime;
        }

        await db.SaveChangesAsync(cancellationToken);
    }
}
