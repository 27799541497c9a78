/*
 * Tests ConfigurationTransferService, which exports connections, folders, credentials and settings
 * to a password-protected stream and imports them into another database and vault. The export is
 * written by one TestHost and read by a second one, whose vault has a different master password.
 * Import goes through ReadAsync, then PreviewAsync for duplicate and invalid counts, then
 * ImportAsync, which must write nothing when it fails. Malformed input is rejected at read time.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Infrastructure.Transfer;
using ZenmeTor.Tests.Support;

namespace ZenmeTor.Tests.Infrastructure;

public sealed class ConfigurationTransferTests
{
    // Le service d'export est enregistré par App, à côté de AddZenmeTorSecurity.
    private static Task<TestHost> StartAsync() => TestHost.StartAsync(configure: s => s.AddSingleton<ConfigurationTransferService>());

    /// <summary>
    /// Passwords are passed as char arrays.
    /// </summary>
    private static char[] Pw(string value) => value.ToCharArray();

    [Fact]
    public async Task ExportThenImport_IntoAnotherDatabaseAndVault()
    {
        // The export lives in memory across both hosts; its position is reset before each read.
        var export = new MemoryStream();
        // The source host is disposed before the target starts, so the two never share state.
        await using (var source = await StartAsync())
        {
            var vault = source.Get<IVaultService>();
            var repository = source.Get<IConnectionRepository>();
            await vault.CreateAsync(Pw("maître-1"));
            // This auto-lock value must show up on the target vault after import.
            await vault.SetAutoLockMinutesAsync(5);
            // The u8 suffix gives the UTF-8 bytes of the secret.
            var credentialId = await vault.SaveCredentialAsync(new CredentialDraft { Name = "admin", Username = "root", Secret = "s3cret"u8.ToArray() });
            var prod = new ConnectionFolder { Name = "Prod" };
            await repository.AddFolderAsync(prod, default);
            // Web is nested under Prod, so the import must rebuild a two-level chain with new IDs.
            var web = new ConnectionFolder { Name = "Web", ParentId = prod.Id };
            await repository.AddFolderAsync(web, default);
            await repository.AddConnectionAsync(new ConnectionEntry { Name = "web01", Host = "web01.local", Port = 22, Protocol = ProtocolType.Ssh, FolderId = web.Id, CredentialId = credentialId, Tags = ["linux"] }, default);
            await repository.AddConnectionAsync(new ConnectionEntry { Name = "poste", Host = "10.0.0.5", Port = 3389, Protocol = ProtocolType.Rdp }, default);
            await source.Get<IApplicationSettingsRepository>().SetAsync("ui.theme", "Dark");

            var transfer = source.Get<ConfigurationTransferService>();
            // A too-short export password is refused with ConfigurationTransferException.
            await Assert.ThrowsAsync<ConfigurationTransferException>(() => transfer.ExportAsync(new MemoryStream(), new ExportOptions(true, Pw("court"), true), default));
            var result = await transfer.ExportAsync(export, new ExportOptions(true, Pw("export-1"), true), default);
            // ExportResult is compared by value against the expected counts.
            Assert.Equal(new ExportResult(2, 2, 1), result);
        }

        export.Position = 0;
        await using var target = await StartAsync();
        var targetVault = target.Get<IVaultService>();
        var targetRepository = target.Get<IConnectionRepository>();
        var service = target.Get<ConfigurationTransferService>();
        // The target vault has its own master password, so imported credentials must be decrypted
        // with the export password and stored again.
        await targetVault.CreateAsync(Pw("autre-maître"));
        var package = await service.ReadAsync(export);
        var preview = await service.PreviewAsync(package);
        // Against an empty target, nothing counts as a duplicate and nothing as invalid.
        Assert.Equal((0, 0), (preview.Duplicates, preview.Invalid));

        // A wrong export password fails the import, and the checks below show that no folders or
        // credentials were written.
        await Assert.ThrowsAsync<ConfigurationTransferException>(() => service.ImportAsync(package, new ImportOptions(true, "Importé", true, Pw("mauvais-1"), true), default));
        Assert.Empty((await targetRepository.GetCatalogAsync()).Folders);
        Assert.Empty(await targetVault.GetCredentialsAsync());

        var report = await service.ImportAsync(package, new ImportOptions(true, "Importé", true, Pw("export-1"), true), default);
        // The three folders are "Importé", created as a new root, plus the imported Prod and Web.
        Assert.Equal((3, 2, 1, "Dark"), (report.FoldersCreated, report.ConnectionsImported, report.CredentialsImported, report.Theme));
        var catalog = await targetRepository.GetCatalogAsync();
        // The root is the folder with no parent; Prod and Web are then found down the parent
        // chain.
        var root = Assert.Single(catalog.Folders, f => f.ParentId is null);
        var importedProd = Assert.Single(catalog.Folders, f => f.ParentId == root.Id);
        var importedWeb = Assert.Single(catalog.Folders, f => f.ParentId == importedProd.Id);
        Assert.Equal(("Importé", "Prod", "Web"), (root.Name, importedProd.Name, importedWeb.Name));
        var web01 = Assert.Single(catalog.Connections, c => c.Name == "web01");
        Assert.Equal(importedWeb.Id, web01.FolderId);
        Assert.Equal(["linux"], web01.Tags);
        // The secret is revealed through the target vault, which shows it was re-encrypted there.
        Assert.Equal("s3cret", new string(await targetVault.RevealPasswordAsync(web01.CredentialId!.Value)));
        // The connection that had no folder lands directly in the new root.
        Assert.Equal(root.Id, Assert.Single(catalog.Connections, c => c.Name == "poste").FolderId);
        Assert.Equal("Dark", await target.Get<IApplicationSettingsRepository>().GetAsync("ui.theme"));
        Assert.Equal(5, targetVault.AutoLockMinutes);

        // Le même export, relu : ses connexions sont désormais des doublons, ignorés à la demande.
        export.Position = 0;
        package = await service.ReadAsync(export);
        // Both connections now match existing ones, so the preview counts two duplicates.
        Assert.Equal(2, (await service.PreviewAsync(package)).Duplicates);
        // The second import passes no password; its report shows both connections skipped as
        // duplicates and none imported.
        var again = await service.ImportAsync(package, new ImportOptions(true, null, false, null, false), default);
        Assert.Equal((2, 0), (again.DuplicatesSkipped, again.ConnectionsImported));
    }

    [Fact]
    public async Task Read_RefusesNonExport_AndPreviewCountsInvalidConnections()
    {
        await using var host = await StartAsync();
        var service = host.Get<ConfigurationTransferService>();
        static MemoryStream Json(string text) => new(Encoding.UTF8.GetBytes(text));

        // Text that is not JSON and JSON with another format name are both refused at read time.
        await Assert.ThrowsAsync<ConfigurationTransferException>(() => service.ReadAsync(Json("pas du JSON")));
        await Assert.ThrowsAsync<ConfigurationTransferException>(() => service.ReadAsync(Json("""{"format":"Autre.Export","version":1}""")));

        var package = await service.ReadAsync(Json("""
            {"format":"ZenmeTor.Export","version":1,"exportedUtc":"2026-01-01T00:00:00Z","connections":[
              {"id":"5f0c3a52-3c58-4cf5-9d43-1d0a8d4e2b11","name":"a","host":"srv","port":22,"protocol":"2"},
              {"id":"5f0c3a52-3c58-4cf5-9d43-1d0a8d4e2b12","name":"b","host":"","port":22,"protocol":"Ssh"},
              {"id":"5f0c3a52-3c58-4cf5-9d43-1d0a8d4e2b13","name":"c","host":"srv","port":22,"protocol":"Ssh"}]}
            """));
        // The three entries differ only in protocol form and host; two of them are counted
        // invalid, and none are duplicates in the empty database.
        var preview = await service.PreviewAsync(package);
        Assert.Equal((0, 2), (preview.Duplicates, preview.Invalid));
    }
}
