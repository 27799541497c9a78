using Microsoft.EntityFrameworkCore;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Services;
using ZenmeTor.Data.Entities;
using ZenmeTor.Data.Mapping;

namespace ZenmeTor.Data.Repositories;

/// <summary>
/// Implémentation EF Core du repository de connexions : catalogue groupé par dossier, CRUD des connexions et dossiers, mise
/// à jour ciblée (favori, dernière connexion) par <c>ExecuteUpdateAsync</c>, et synchronisation du référentiel des tags.
/// </summary>
/// <param name="contextFactory">Fabrique de contextes EF Core.</param>
/// <param name="timeProvider">Source de temps UTC (injectée pour les tests).</param>
public sealed class ConnectionRepository(IDbContextFactory<ZenmeTorDbContext> contextFactory, TimeProvider timeProvider) : IConnectionRepository
{
    /// <inheritdoc />
    public async Task<ConnectionCatalog> GetCatalogAsync(CancellationToken cancellationToken)
    {
        // Each method creates and disposes its own context, so no tracked entities carry over from
        // one call to the next.
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // The folders are read-only here, so they are not tracked. They are sorted by SortOrder,
        // and folders with equal SortOrder are sorted by Name.
        var folders = await db.ConnectionFolders.AsNoTracking()
            .OrderBy(f => f.SortOrder).ThenBy(f => f.Name)
            .ToListAsync(cancellationToken);

        // AsSplitQuery loads the tag links and tags in separate SQL queries rather than one join,
        // which would repeat each connection row once per tag.
        var entities = await db.Connections.AsNoTracking()
            .Include(c => c.ConnectionTags).ThenInclude(ct => ct.Tag)
            .AsSplitQuery()
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);

        return new ConnectionCatalog(
            [.. folders.Select(f => f.ToModel())],
            [.. entities.Select(e => e.ToModel())]);
    }

    /// <inheritdoc />
    public async Task<ConnectionEntry?> GetConnectionAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        var entity = await db.Connections.AsNoTracking()
            .Include(c => c.ConnectionTags).ThenInclude(ct => ct.Tag)
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        // Returns null when no row has this id.
        return entity?.ToModel();
    }

    /// <inheritdoc />
    public async Task AddConnectionAsync(ConnectionEntry connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Validation runs before any database work. An invalid entry throws ArgumentException and
        // nothing is written.
        EnsureValid(connection);

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        var now = Now();
        // The Id comes from the caller's model. Creation and modification times share the same
        // instant.
        var entity = new ConnectionEntity
        {
            Id = connection.Id,
            CreatedUtc = now,
            ModifiedUtc = now,
        };
        connection.CopyTo(entity);

        // A FolderId that points to no folder throws EntityNotFoundException before anything is
        // added. A null FolderId passes.
        await EnsureFolderExistsAsync(db, connection.FolderId, cancellationToken);

        db.Connections.Add(entity);
        // Tag links are attached to the tracked entity, so the connection, any new tags and the
        // links are written in one SaveChangesAsync.
        await SyncTagsAsync(db, entity, connection.Tags, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);

        // The caller's model receives the timestamps only after the save succeeds.
        connection.CreatedUtc = now;
        connection.ModifiedUtc = now;
    }

    /// <inheritdoc />
    public async Task UpdateConnectionAsync(ConnectionEntry connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        EnsureValid(connection);

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // The entity is loaded with tracking, unlike the read methods, so SaveChangesAsync detects
        // the field changes and the link additions and removals made by SyncTagsAsync.
        var entity = await db.Connections
            .Include(c => c.ConnectionTags).ThenInclude(ct => ct.Tag)
            .FirstOrDefaultAsync(c => c.Id == connection.Id, cancellationToken)
            ?? throw new EntityNotFoundException("La connexion n'existe plus.");

        connection.CopyTo(entity);
        entity.ModifiedUtc = Now();

        await EnsureFolderExistsAsync(db, connection.FolderId, cancellationToken);
        await SyncTagsAsync(db, entity, connection.Tags, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        // Orphan cleanup must follow the save, because removed links only disappear from the
        // database once saved. A tag whose last link was just dropped is deleted here.
        await DeleteOrphanTagsAsync(db, cancellationToken);

        connection.ModifiedUtc = entity.ModifiedUtc;
    }

    /// <inheritdoc />
    public async Task DeleteConnectionAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Deletes directly in SQL without loading the row. An unknown id affects zero rows and
        // raises nothing, unlike the move and favorite methods.
        await db.Connections.Where(c => c.Id == id).ExecuteDeleteAsync(cancellationToken);
        // Removes tags left without any connection after this deletion.
        await DeleteOrphanTagsAsync(db, cancellationToken);
    }

    /// <inheritdoc />
    public async Task MoveConnectionAsync(Guid id, Guid? folderId, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        await EnsureFolderExistsAsync(db, folderId, cancellationToken);

        var now = Now();
        // The bulk update bypasses change tracking. The affected-row count is the only sign of
        // whether the connection existed.
        var affected = await db.Connections.Where(c => c.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.FolderId, folderId)
                .SetProperty(c => c.ModifiedUtc, now), cancellationToken);
        ThrowIfNotFound(affected, "La connexion n'existe plus.");
    }

    /// <inheritdoc />
    public async Task SetFavoriteAsync(Guid id, bool isFavorite, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        var now = Now();
        var affected = await db.Connections.Where(c => c.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.IsFavorite, isFavorite)
                .SetProperty(c => c.ModifiedUtc, now), cancellationToken);
        ThrowIfNotFound(affected, "La connexion n'existe plus.");
    }

    /// <inheritdoc />
    public async Task MarkConnectedAsync(Guid id, DateTime connectedUtc, CancellationToken cancellationToken)
    {
        // Local and Unspecified kinds are both converted by ToUniversalTime as if they were local
        // time. A Utc value is kept as is.
        var utc = connectedUtc.Kind == DateTimeKind.Utc ? connectedUtc : connectedUtc.ToUniversalTime();

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Only LastConnectedUtc changes; ModifiedUtc stays as it was. An unknown id affects zero
        // rows and is not reported.
        await db.Connections.Where(c => c.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.LastConnectedUtc, utc), cancellationToken);
    }

    /// <inheritdoc />
    public async Task AddFolderAsync(ConnectionFolder folder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ValidateFolderName(folder.Name);

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // A null ParentId creates a root folder. Otherwise the parent must already exist.
        await EnsureFolderExistsAsync(db, folder.ParentId, cancellationToken);

        var now = Now();
        // The timestamps are set on the caller's model before ToEntity, so the saved entity and
        // the model carry the same values.
        folder.CreatedUtc = now;
        folder.ModifiedUtc = now;
        db.ConnectionFolders.Add(folder.ToEntity());
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task RenameFolderAsync(Guid id, string name, CancellationToken cancellationToken)
    {
        // Validation measures the trimmed length, and the stored name is the trimmed one. For
        // example, "  Servers  " is checked and saved as "Servers".
        ValidateFolderName(name);

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        var trimmed = name.Trim();
        var now = Now();
        var affected = await db.ConnectionFolders.Where(f => f.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(f => f.Name, trimmed)
                .SetProperty(f => f.ModifiedUtc, now), cancellationToken);
        ThrowIfNotFound(affected, "Le dossier n'existe plus.");
    }

    /// <inheritdoc />
    public async Task MoveFolderAsync(Guid id, Guid? parentId, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Vérification de cycle : la destination ne doit pas être le dossier lui-même ou l'un de ses descendants.
        if (parentId is { } target)
        {
            // Only Id, Name and ParentId are projected, which is enough to walk the hierarchy in
            // memory.
            var folders = await db.ConnectionFolders.AsNoTracking()
                .Select(f => new ConnectionFolder { Id = f.Id, Name = f.Name, ParentId = f.ParentId })
                .ToListAsync(cancellationToken);

            // The destination is looked up in the loaded list rather than with a separate query.
            if (folders.All(f => f.Id != target))
            {
                throw new EntityNotFoundException("Le dossier de destination n'existe plus.");
            }

            if (FolderHierarchy.IsSelfOrDescendant(folders, id, target))
            {
                throw new InvalidOperationException("Un dossier ne peut pas être déplacé dans lui-même ou dans l'un de ses sous-dossiers.");
            }
        }

        var now = Now();
        // Moving to the root (a null parentId) skips both checks above.
        var affected = await db.ConnectionFolders.Where(f => f.Id == id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(f => f.ParentId, parentId)
                .SetProperty(f => f.ModifiedUtc, now), cancellationToken);
        // Zero affected rows means the folder being moved no longer exists.
        ThrowIfNotFound(affected, "Le dossier n'existe plus.");
    }

    /// <inheritdoc />
    public async Task DeleteFolderAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Suppression atomique : le dossier, ses sous-dossiers et les connexions associées.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var folders = await db.ConnectionFolders.AsNoTracking()
            .Select(f => new ConnectionFolder { Id = f.Id, Name = f.Name, ParentId = f.ParentId })
            .ToListAsync(cancellationToken);

        // The ids are materialized into a list so Contains can be translated into SQL in the two
        // deletes that follow.
        var ids = FolderHierarchy.GetSelfAndDescendants(folders, id).ToList();

        // Root connections have a null FolderId, so they are excluded before the value is read.
        await db.Connections.Where(c => c.FolderId != null && ids.Contains(c.FolderId!.Value))
            .ExecuteDeleteAsync(cancellationToken);

        // Connections are deleted before their folders, so no remaining connection points to a
        // removed folder.
        await db.ConnectionFolders.Where(f => ids.Contains(f.Id))
            .ExecuteDeleteAsync(cancellationToken);

        // The tag cleanup runs inside the transaction, so it is committed or rolled back together
        // with the deletes.
        await DeleteOrphanTagsAsync(db, cancellationToken);

        // If an earlier step throws, disposing the uncommitted transaction rolls back the whole
        // deletion.
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the clock from the injected TimeProvider, so a test can fix "now". The value is
    /// returned as a DateTime of kind Utc.
    /// </summary>
    private DateTime Now() => timeProvider.GetUtcNow().UtcDateTime;

    private static void EnsureValid(ConnectionEntry connection)
    {
        var issues = ConnectionValidator.Validate(connection);
        if (issues.Count > 0)
        {
            // All issues are reported together, one per line. For example, two problems produce a
            // two-line message.
            throw new ArgumentException(string.Join(Environment.NewLine, issues), nameof(connection));
        }
    }

    private static void ValidateFolderName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Le nom du dossier est obligatoire.", nameof(name));
        }

        // The limit applies after trimming, so surrounding spaces do not count toward the 200
        // characters.
        if (name.Trim().Length > 200)
        {
            throw new ArgumentException("Le nom du dossier ne doit pas dépasser 200 caractères.", nameof(name));
        }
    }

    private static void ThrowIfNotFound(int affectedRows, string message)
    {
        // ExecuteUpdateAsync returns zero when the filter matched no row, which means the id no
        // longer exists.
        if (affectedRows == 0)
        {
            throw new EntityNotFoundException(message);
        }
    }

    private static async Task EnsureFolderExistsAsync(ZenmeTorDbContext db, Guid? folderId, CancellationToken cancellationToken)
    {
        // A null id means the root and always passes. Otherwise one existence query runs.
        if (folderId is { } id && !await db.ConnectionFolders.AnyAsync(f => f.Id == id, cancellationToken))
        {
            throw new EntityNotFoundException("Le dossier n'existe plus.");
        }
    }

    /// <summary>
    /// Reconciles the entity's tag links with the wanted names. Names are trimmed, empty ones are
    /// dropped, and duplicates are merged ignoring case, keeping the first spelling. For example,
    /// ["Prod", " prod ", "", "Web"] gives PROD→"Prod" and WEB→"Web". Links whose tag is missing or
    /// unwanted are then removed. Each name still missing reuses an existing tag row with the same
    /// normalized name, or a new tag is created.
    /// </summary>
    private static async Task SyncTagsAsync(ZenmeTorDbContext db, ConnectionEntity entity, IEnumerable<string> tagNames, CancellationToken cancellationToken)
    {
        // Clés normalisées => libellé voulu (dédoublonnées, libellés trimmés).
        var wanted = tagNames
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .DistinctBy(t => t.ToUpperInvariant())
            .ToDictionary(t => t.ToUpperInvariant(), t => t);

        // Retire les liens absents de la liste voulue.
        entity.ConnectionTags.RemoveAll(ct => ct.Tag is null || !wanted.ContainsKey(ct.Tag.NormalizedName));

        // These are the normalized keys still linked after the removal; only the wanted keys not
        // among them need work.
        var present = entity.ConnectionTags.Where(ct => ct.Tag is not null).Select(ct => ct.Tag!.NormalizedName).ToHashSet();
        var missing = wanted.Keys.Where(k => !present.Contains(k)).ToList();
        // When nothing is missing, the method returns without querying the tags table.
        if (missing.Count == 0)
        {
            return;
        }

        // One query fetches every existing tag among the missing keys, keyed by normalized name.
        var existing = await db.Tags.Where(t => missing.Contains(t.NormalizedName))
            .ToDictionaryAsync(t => t.NormalizedName, cancellationToken);

        foreach (var normalized in missing)
        {
            if (!existing.TryGetValue(normalized, out var tagEntity))
            {
                // A new tag keeps the first spelling given. Its Id is generated here, so the link
                // can refer to it before the save.
                tagEntity = new TagEntity { Id = Guid.NewGuid(), Name = wanted[normalized], NormalizedName = normalized };
                db.Tags.Add(tagEntity);
            }

            // Setting both TagId and the Tag navigation lets EF Core insert a new tag and its link
            // in the same save.
            entity.ConnectionTags.Add(new ConnectionTagEntity { ConnectionId = entity.Id, TagId = tagEntity.Id, Tag = tagEntity });
        }
    }

    /// <summary>
    /// Deletes in one SQL statement every tag that no connection links to, and returns the number
    /// of rows removed.
    /// </summary>
    private static Task<int> DeleteOrphanTagsAsync(ZenmeTorDbContext db, CancellationToken cancellationToken)
        => db.Tags.Where(t => !t.ConnectionTags.Any()).ExecuteDeleteAsync(cancellationToken);
}
