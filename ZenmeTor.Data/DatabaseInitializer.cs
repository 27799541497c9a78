using Microsoft.EntityFrameworkCore;

namespace ZenmeTor.Data;

/// <summary>
/// Prépare la base au démarrage : crée le fichier si besoin et applique les migrations en attente.
/// </summary>
public sealed class DatabaseInitializer(IDbContextFactory<ZenmeTorDbContext> contextFactory)
{
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await db.Database.MigrateAsync(cancellationToken);
    }
}
