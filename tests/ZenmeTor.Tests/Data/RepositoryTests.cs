/*
 * Tests the data layer through repositories and the host key verifier taken from a fresh TestHost
 * per test. Covers the schema of a new database file, the connection and folder catalogue, the
 * settings store, connection history, and host key pinning. The Ssh helper builds the connection
 * entries the tests store.
 */
using Microsoft.EntityFrameworkCore;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Data;
using ZenmeTor.Tests.Support;

namespace ZenmeTor.Tests.Data;

public sealed class RepositoryTests
{
    /// <summary>
    /// Port 22 and one host for all; tags are passed in as given so tests can check how they are
    /// cleaned.
    /// </summary>
    private static ConnectionEntry Ssh(string name, Guid? folderId = null, params string[] tags) => new()
    {
        Name = name, Host = "srv.example", Port = 22, Protocol = ProtocolType.Ssh, FolderId = folderId, Tags = [.. tags],
    };

    [Fact]
    public async Task NewDatabaseFileGetsItsSchema()
    {
        await using var host = await TestHost.StartAsync();
        await using var db = await host.Get<IDbContextFactory<ZenmeTorDbContext>>().CreateDbContextAsync();
        // A new database has exactly one migration applied and none left pending.
        Assert.Single(await db.Database.GetAppliedMigrationsAsync());
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
    }

    [Fact]
    public async Task ConnectionsAndFoldersAreKeptInTheCatalogue()
    {
        await using var host = await TestHost.StartAsync();
        var repository = host.Get<IConnectionRepository>();
        // Spaces around the name are removed on save; the catalogue later reads "Production".
        var parent = new ConnectionFolder { Name = " Production " };
        var child = new ConnectionFolder { Name = "Web", ParentId = parent.Id };
        await repository.AddFolderAsync(parent, default);
        await repository.AddFolderAsync(child, default);
        // "linux" and "LINUX" collapse into one tag, the first spelling kept, as the assertion
        // below expects.
        var web = Ssh("web-1", child.Id, "linux", "LINUX", "prod");
        var root = Ssh("bastion", null, "prod");
        await repository.AddConnectionAsync(web, default);
        await repository.AddConnectionAsync(root, default);

        root.Tags = ["edge"];
        root.Port = 2222;
        await repository.UpdateConnectionAsync(root, default);
        await repository.SetFavoriteAsync(root.Id, true, default);
        await repository.MoveConnectionAsync(root.Id, parent.Id, default);
        await repository.RenameFolderAsync(child.Id, "Web front", default);

        var catalog = await repository.GetCatalogAsync();
        // Order() makes the comparison independent of the order the catalogue returns.
        Assert.Equal(["Production", "Web front"], catalog.Folders.Select(f => f.Name).Order());
        var bastion = Assert.Single(catalog.Connections, c => c.Id == root.Id);
        // One tuple checks the update, favourite flag, move and tag replacement together.
        Assert.Equal((2222, true, parent.Id, "edge"), (bastion.Port, bastion.IsFavorite, bastion.FolderId, string.Join(",", bastion.Tags)));
        Assert.Equal(["linux", "prod"], catalog.Connections.Single(c => c.Id == web.Id).Tags);

        // A folder cannot go into its own subfolder; deleting it takes its subtree and connections.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.MoveFolderAsync(parent.Id, child.Id, default));
        // Moving to a folder id that does not exist throws rather than leaving the connection
        // orphaned.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => repository.MoveConnectionAsync(web.Id, Guid.NewGuid(), default));
        // Bastion was moved into Production and web-1 sits in its child, so this delete empties
        // the whole catalogue.
        await repository.DeleteFolderAsync(parent.Id, default);
        catalog = await repository.GetCatalogAsync();
        Assert.Empty(catalog.Folders);
        Assert.Empty(catalog.Connections);
    }

    [Fact]
    public async Task SettingsAreSetReadAndDeleted()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<IApplicationSettingsRepository>();
        await settings.SetAsync("ui.theme", "Dark");
        // A second set for the same key overwrites the first.
        await settings.SetAsync("ui.theme", "Light");
        Assert.Equal("Light", await settings.GetAsync("ui.theme"));
        // Setting null removes the key, so reading it gives null.
        await settings.SetAsync("ui.theme", null);
        Assert.Null(await settings.GetAsync("ui.theme"));
    }

    [Fact]
    public async Task HistoryIsAddedUpdatedAndListedNewestFirst()
    {
        await using var host = await TestHost.StartAsync();
        var connections = host.Get<IConnectionRepository>();
        var history = host.Get<IConnectionHistoryRepository>();
        var connection = Ssh("web-1");
        await connections.AddConnectionAsync(connection, default);
        var first = new ConnectionHistoryEntry { ConnectionId = connection.Id, ConnectionName = "web-1", Host = "srv.example", StartedUtc = DateTime.UtcNow.AddMinutes(-5) };
        // This connection id is not in the repository; the assertion below expects it stored as
        // null.
        var second = new ConnectionHistoryEntry { ConnectionId = Guid.NewGuid(), ConnectionName = "gone", Host = "old.example", StartedUtc = DateTime.UtcNow };
        await history.AddAsync(first, default);
        await history.AddAsync(second, default);
        first.Outcome = ConnectionOutcome.Failed;
        // 2500 characters go in and 2000 are read back.
        first.ErrorMessage = new string('x', 2500);
        first.EndedUtc = DateTime.UtcNow;
        await history.UpdateAsync(first, default);

        var recent = await history.GetRecentAsync(10, default);
        // Newest first: second started now, first five minutes earlier.
        Assert.Equal([second.Id, first.Id], recent.Select(h => h.Id));
        Assert.Null(recent[0].ConnectionId);
        Assert.Equal((ConnectionOutcome.Failed, 2000, connection.Id), (recent[1].Outcome, recent[1].ErrorMessage!.Length, recent[1].ConnectionId));

        // Deleting the connection keeps its history row, unlinked.
        await connections.DeleteConnectionAsync(connection.Id, default);
        Assert.Null((await history.GetRecentAsync(10, default))[1].ConnectionId);
    }

    [Fact]
    public async Task HostKeysArePinnedPerHostPortAndAlgorithm()
    {
        await using var host = await TestHost.StartAsync();
        var verifier = host.Get<HostKeyVerifier>();
        // Mixed case and a trailing dot on the host name.
        var first = await verifier.CheckAsync("Srv.Example.", 22, "ssh-ed25519", "AA", default);
        Assert.Equal(HostKeyStatus.Unknown, first.Status);

        await verifier.TrustAsync("Srv.Example.", 22, "ssh-ed25519", "AA", default);
        // The lower-case name without the dot matches what was trusted.
        Assert.Equal(HostKeyStatus.Trusted, (await verifier.CheckAsync("srv.example", 22, "ssh-ed25519", "AA", default)).Status);
        // The same key on port 2222 is not trusted, since pins are per port.
        Assert.Equal(HostKeyStatus.Unknown, (await verifier.CheckAsync("srv.example", 2222, "ssh-ed25519", "AA", default)).Status);

        // A different fingerprint for a pinned host, port and algorithm reports Changed and
        // returns the old one.
        var changed = await verifier.CheckAsync("srv.example", 22, "ssh-ed25519", "BB", default);
        Assert.Equal((HostKeyStatus.Changed, "AA"), (changed.Status, changed.PreviousFingerprintSha256));
    }
}
