/*
 * Reads and writes stored host key fingerprints, keyed by host, port and algorithm. Each method
 * opens its own short-lived context from the factory, so calls share no state beyond the database.
 * Hosts are normalized on both read and save, so lookups match saved rows.
 */
using Microsoft.EntityFrameworkCore;
using ZenmeTor.Core.Security;
using ZenmeTor.Data.Entities;

namespace ZenmeTor.Data.Repositories;

public sealed class KnownHostsRepository : IKnownHostsRepository
{
    private readonly IDbContextFactory<ZenmeTorDbContext> _contextFactory;

    public KnownHostsRepository(IDbContextFactory<ZenmeTorDbContext> contextFactory) => _contextFactory = contextFactory;

    public async Task<IReadOnlyList<KnownHost>> GetAsync(string host, int port, CancellationToken cancellationToken)
    {
        // Normalizing here as SaveAsync does lets differently spelled inputs find the same rows.
        var normalized = HostKeyVerifier.NormalizeHost(host);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Rows are only copied into KnownHost objects and never saved back, so tracking is
        // skipped; a host with several algorithms yields several entries, and an unknown host
        // yields an empty list.
        var rows = await db.KnownHosts
            .AsNoTracking()
            .Where(k => k.Host == normalized && k.Port == port)
            .ToListAsync(cancellationToken);
        return [.. rows.Select(k => new KnownHost
        {
            Id = k.Id,
            Host = k.Host,
            Port = k.Port,
            Algorithm = k.Algorithm,
            FingerprintSha256 = k.FingerprintSha256,
            AddedUtc = k.AddedUtc,
            LastSeenUtc = k.LastSeenUtc,
        })];
    }

    public async Task SaveAsync(KnownHost knownHost, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(knownHost);
        var normalized = HostKeyVerifier.NormalizeHost(knownHost.Host);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // A repeat save for the same host, port and algorithm overwrites the one row instead of
        // adding a duplicate.
        var existing = await db.KnownHosts.FirstOrDefaultAsync(
            k => k.Host == normalized && k.Port == knownHost.Port && k.Algorithm == knownHost.Algorithm,
            cancellationToken);
        if (existing is null)
        {
            // The caller supplies Id, while Host is stored in normalized form.
            db.KnownHosts.Add(new KnownHostEntity
            {
                Id = knownHost.Id,
                Host = normalized,
                Port = knownHost.Port,
                Algorithm = knownHost.Algorithm,
                FingerprintSha256 = knownHost.FingerprintSha256,
                AddedUtc = knownHost.AddedUtc,
                LastSeenUtc = knownHost.LastSeenUtc,
            });
        }
        else
        {
            // The existing Id is kept; AddedUtc is replaced with the caller's value.
            existing.FingerprintSha256 = knownHost.FingerprintSha256;
            existing.AddedUtc = knownHost.AddedUtc;
            existing.LastSeenUtc = knownHost.LastSeenUtc;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task TouchAsync(Guid id, DateTime seenUtc, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Issues a single UPDATE without loading the row; an unknown id changes nothing and raises
        // no error.
        await db.KnownHosts.Where(k => k.Id == id)
            .ExecuteUpdateAsync(
                s => s.SetProperty(k => k.LastSeenUtc, seenUtc),
                cancellationToken);
    }
}
