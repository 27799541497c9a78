/*
 * Stores vault settings, credentials and their password history through EF Core, creating a fresh
 * DbContext from the factory for every call and disposing it before returning, so no tracked state
 * carries over between calls. Vault settings behave as one row: reads and writes both pick the row
 * with the earliest CreatedUtc. Reads use no-tracking queries and map entities to record types
 * through the ToRecord helpers. SaveCredentialAsync upserts a credential, appends the replaced
 * password and trims the history inside one transaction, while the bulk deletes use
 * ExecuteDeleteAsync, which runs directly in the database without the change tracker.
 */
using Microsoft.EntityFrameworkCore;
using ZenmeTor.Core.Security;
using ZenmeTor.Data.Entities;

namespace ZenmeTor.Data.Repositories;

public sealed class VaultRepository : IVaultRepository
{
    /// <summary>
    /// Each public method opens and disposes its own context from this factory.
    /// </summary>
    private readonly IDbContextFactory<ZenmeTorDbContext> _contextFactory;
    /// <summary>
    /// Supplies the timestamps for vault settings rows; credential and history timestamps come from
    /// the records passed in instead.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public VaultRepository(IDbContextFactory<ZenmeTorDbContext> contextFactory, TimeProvider timeProvider)
    {
        _contextFactory = contextFactory;
        _timeProvider = timeProvider;
    }

    public async Task<VaultRecord?> GetVaultAsync(CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // If several settings rows exist, the oldest wins, matching the row SaveVaultAsync
        // updates; with none, the method returns null.
        var settings = await db.VaultSettings.AsNoTracking()
            .OrderBy(v => v.CreatedUtc)
            .FirstOrDefaultAsync(cancellationToken);
        return settings is null ? null : new VaultRecord(
            settings.KdfAlgorithm,
            settings.KdfIterations,
            settings.KdfSalt,
            settings.WrappedVaultKey,
            settings.AutoLockMinutes);
    }

    public async Task SaveVaultAsync(VaultRecord vault, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(vault);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // Tracked on purpose, unlike the reads, so the property assignments below are picked up by
        // SaveChangesAsync.
        var settings = await db.VaultSettings.OrderBy(v => v.CreatedUtc).FirstOrDefaultAsync(cancellationToken);
        if (settings is null)
        {
            // CreatedUtc is set only when the row is first inserted; later saves change
            // ModifiedUtc alone.
            settings = new VaultSettingsEntity { Id = Guid.NewGuid(), CreatedUtc = now };
            db.VaultSettings.Add(settings);
        }

        settings.KdfAlgorithm = vault.KdfAlgorithm;
        settings.KdfIterations = vault.KdfIterations;
        settings.KdfSalt = vault.KdfSalt;
        settings.WrappedVaultKey = vault.WrappedVaultKey;
        // Every save clears the DPAPI-protected copy of the key, so after any SaveVaultAsync only
        // the wrapped key is stored.
        settings.DpapiProtectedVaultKey = null;
        settings.AutoLockMinutes = vault.AutoLockMinutes;
        settings.ModifiedUtc = now;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CredentialRecord>> GetCredentialsAsync(CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Projected in SQL as a correlated subquery, so no tracked entities are materialised.
        var rows = await db.Credentials.AsNoTracking()
            .Select(c => new { Credential = c, Usage = c.Connections.Count })
            .ToListAsync(cancellationToken);
        // Usage is the number of connections referencing the credential, counted in the same
        // query.
        return [.. rows.Select(r => ToRecord(r.Credential, r.Usage))];
    }

    public async Task<CredentialRecord?> GetCredentialAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.Credentials.AsNoTracking()
            .Where(c => c.Id == id)
            .Select(c => new { Credential = c, Usage = c.Connections.Count })
            .FirstOrDefaultAsync(cancellationToken);
        return row is null ? null : ToRecord(row.Credential, row.Usage);
    }

    public async Task SaveCredentialAsync(
        CredentialRecord credential,
        CancellationToken cancellationToken,
        CredentialHistoryRecord? replacedPassword = null,
        int historyLimit = IVaultService.PasswordHistoryLimit)
    {
        ArgumentNullException.ThrowIfNull(credential);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The credential update, its history append and the history trim are committed together,
        // so a crash can never leave the credential without its recovery record or the history
        // unbounded.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        // Upsert by Id: an existing row keeps its stored CreatedUtc, and only a new row takes
        // CreatedUtc from the record.
        var entity = await db.Credentials.FirstOrDefaultAsync(c => c.Id == credential.Id, cancellationToken);
        if (entity is null)
        {
            entity = new CredentialEntity { Id = credential.Id, CreatedUtc = credential.CreatedUtc };
            db.Credentials.Add(entity);
        }

        entity.Name = credential.Name;
        entity.Kind = (int)credential.Kind;
        entity.Username = credential.Username;
        entity.Domain = credential.Domain;
        entity.EncryptedSecret = credential.EncryptedSecret;
        entity.EncryptedPassphrase = credential.EncryptedPassphrase;
        entity.ModifiedUtc = credential.ModifiedUtc;

        // The history row reuses the record's own Id and is linked to the credential being saved.
        if (replacedPassword is not null)
        {
            db.CredentialHistory.Add(new CredentialHistoryEntity
            {
                Id = replacedPassword.Id,
                CredentialId = credential.Id,
                Username = replacedPassword.Username,
                EncryptedSecret = replacedPassword.EncryptedSecret,
                ReplacedUtc = replacedPassword.ReplacedUtc
            });
        }

        // The append must be flushed before the trim query, so the new history row is counted
        // among those kept. Example: limit 5 and six rows after the append, so Skip(5) returns the
        // oldest one for deletion.
        await db.SaveChangesAsync(cancellationToken);

        // Cap the chain in the same unit of work: keep the newest N, delete the rest.
        var obsolete = await db.CredentialHistory.AsNoTracking()
            .Where(h => h.CredentialId == credential.Id)
            .OrderByDescending(h => h.ReplacedUtc)
            .Skip(Math.Max(0, historyLimit))
            .Select(h => h.Id)
            .ToListAsync(cancellationToken);
        // A negative limit is clamped to zero by Math.Max above, which marks every history row for
        // this credential obsolete.
        if (obsolete.Count > 0)
        {
            await db.CredentialHistory.Where(h => obsolete.Contains(h.Id))
                .ExecuteDeleteAsync(cancellationToken);
        }

        // Nothing is committed until here; if any earlier step throws, the transaction is disposed
        // uncommitted and the upsert, append and trim are rolled back together.
        await tx.CommitAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CredentialHistoryRecord>> GetHistoryAsync(Guid credentialId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.CredentialHistory.AsNoTracking()
            .Where(h => h.CredentialId == credentialId)
            .ToListAsync(cancellationToken);
        // Sorting happens in memory after loading, newest replacement first, the same order the
        // trim in SaveCredentialAsync keeps.
        return [.. rows
            .OrderByDescending(h => h.ReplacedUtc)
            .Select(h => ToRecord(h))];
    }

    public async Task<CredentialHistoryRecord?> GetHistoryEntryAsync(Guid historyId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var h = await db.CredentialHistory.AsNoTracking().FirstOrDefaultAsync(h => h.Id == historyId, cancellationToken);
        return h is null ? null : ToRecord(h);
    }

    public async Task ClearHistoryAsync(Guid credentialId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Removes the whole chain for one credential in a single statement; an unknown id deletes
        // nothing and raises no error.
        await db.CredentialHistory.Where(h => h.CredentialId == credentialId).ExecuteDeleteAsync(cancellationToken);
    }

    private static CredentialHistoryRecord ToRecord(CredentialHistoryEntity h)
        => new(h.Id, h.CredentialId, h.Username, h.EncryptedSecret, h.ReplacedUtc);

    public async Task DeleteCredentialAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Runs straight against the database, so an id with no row is a silent no-op.
        await db.Credentials.Where(c => c.Id == id).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task DeleteAllAsync(CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // History rows are removed before the credentials they point to, and all three deletes
        // share one transaction, so a failure leaves every table as it was.
        await db.CredentialHistory.ExecuteDeleteAsync(cancellationToken);
        await db.Credentials.ExecuteDeleteAsync(cancellationToken);
        await db.VaultSettings.ExecuteDeleteAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Kind is stored as an int and cast back to CredentialKind; usage is passed in because it
    /// comes from the projection, not from the entity.
    /// </summary>
    private static CredentialRecord ToRecord(CredentialEntity c, int usage) => new(
        c.Id,
        c.Name,
        (CredentialKind)c.Kind,
        c.Username,
        c.Domain,
        c.EncryptedSecret,
        c.EncryptedPassphrase,
        c.CreatedUtc,
        c.ModifiedUtc,
        usage);
}
