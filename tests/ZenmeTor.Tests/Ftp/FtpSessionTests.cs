/*
 * Integration tests that open saved FTP and FTPS connections through the session manager and drive
 * FileTransferViewModel the way the view does, with TransferDialogs answering name prompts from a
 * queue. The theory builds a temporary local tree and works in a freshly named remote folder. It
 * uploads, renames, downloads into a fresh local folder and deletes, then counts certificate
 * prompts across this session and a second one. BrowseAsync holds the setup shared by the
 * failure-reporting tests, and disposes the view model before closing the session. The remaining
 * tests check the exact ConnectionFailedException messages for a wrong password and a rejected
 * certificate.
 */
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.FileTransfer;
using ZenmeTor.Protocols.Ftp;
using ZenmeTor.Tests.Support;

namespace ZenmeTor.Tests.Ftp;

/// <summary>Against tests/servers/ftp (vsftpd: FTP on 127.0.0.1:2121, explicit FTPS on 2990, account zttest).</summary>
public sealed class FtpSessionTests
{
    /// <summary>
    /// TestPrompts returns this when the session asks for a password; the wrong-password test shows
    /// that any other value makes OpenAsync throw.
    /// </summary>
    private const string Password = "zt-Test-pass1";

    /// <summary>
    /// The same value of 4 is serialized into the saved connection and passed to the view model as
    /// its parallel-transfer limit.
    /// </summary>
    private static readonly FtpSettings Settings = new() { MaxParallelTransfers = 4 };

    /// <summary>
    /// Keeps listing order, so assertions can check that folders sort before files.
    /// </summary>
    private static IEnumerable<string> Names(FileTransferViewModel vm) => vm.RemoteItems.Select(i => i.Name);

    [Theory]
    [InlineData(ProtocolType.Ftp, 2121)]
    [InlineData(ProtocolType.Ftps, 2990)]
    public async Task SavedConnection_BrowsesAndTransfersInParallel_AndFtpsCertificateIsAskedOnce(ProtocolType protocol, int port)
    {
        // TestPrompts records every certificate prompt, and the final assertions count them.
        var prompts = new TestPrompts(Password);
        await using var host = await ProtocolTestHost.StartAsync(prompts);
        // Stores the serialized settings with the entry; the same entry is reopened at the end of
        // the test to check that the certificate stayed pinned.
        var entry = await host.SaveConnectionAsync(protocol, port, Settings.Serialize());
        var sessions = host.Get<ISessionManager>();
        var local = Directory.CreateTempSubdirectory("zt-ftp-").FullName;
        // One file sits in a subfolder, so upload and download must recurse; each content embeds
        // the relative name, which identifies where every file landed.
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt", Path.Combine("dossier", "d.txt") })
        {
            // For top-level files the parent is the temporary folder itself, and CreateDirectory
            // does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(local, name))!);
            File.WriteAllText(Path.Combine(local, name), "contenu " + name);
        }

        await new UiThread().RunAsync(async () =>
        {
            var session = await sessions.OpenAsync(entry, default);
            // The session object is itself the remote file system; the cast throws if it is not.
            var files = (IRemoteFileSystem)session;
            // Only the FTPS case may report an encrypted channel.
            Assert.Equal(protocol == ProtocolType.Ftps, files.IsEncrypted);

            // Driven as FileTransferView and FtpSessionViewFactory drive it.
            var dialogs = new TransferDialogs();
            // The session is passed twice, once as the file system and once as the session, and
            // the local pane starts in the temporary folder.
            var vm = new FileTransferViewModel(files, session, Settings.MaxParallelTransfers, local,
                host.Get<ILoggerFactory>().CreateLogger<FileTransferViewModel>());
            // Once attached, prompts for a name take the answers queued in dialogs.Answers, in
            // order.
            vm.Attach(dialogs);
            // Waits for the initial listing of the home folder; commands issued earlier would have
            // no remote path to act on.
            await UiThread.UntilAsync(() => vm.RemotePath == "/home/zttest");

            // Eight hex characters from a new GUID give each run its own folder, so leftovers from
            // earlier runs cannot collide.
            var work = "zt-" + Guid.NewGuid().ToString("N")[..8];
            dialogs.Answers.Enqueue(work);
            await vm.RemoteNewFolderCommand.ExecuteAsync(null);
            // Single throws if the new folder is missing from the refreshed listing.
            await vm.OpenRemoteAsync(vm.RemoteItems.Single(i => i.Name == work));

            // Selects everything local, which is three files and one folder.
            vm.SetLocalSelection(vm.LocalItems);
            await vm.UploadCommand.ExecuteAsync(null);
            // The subfolder comes first, then the files by name.
            Assert.Equal(["dossier", "a.txt", "b.txt", "c.txt"], Names(vm));
            Assert.All(vm.Transfers, t => Assert.Equal("Terminé", t.StateText));

            vm.SetRemoteSelection(vm.RemoteItems.Where(i => i.Name == "a.txt"));
            // The queued answer becomes the new name; the listing re-sorts, so "renommé.txt" ends
            // up after "c.txt".
            dialogs.Answers.Enqueue("renommé.txt");
            await vm.RemoteRenameCommand.ExecuteAsync(null);
            Assert.Equal(["dossier", "b.txt", "c.txt", "renommé.txt"], Names(vm));

            // The download folder is created only after the upload, so it was never sent to the
            // server.
            var downloads = Directory.CreateDirectory(Path.Combine(local, "reçus")).FullName;
            vm.NavigateLocal(downloads);
            vm.SetRemoteSelection(vm.RemoteItems);
            await vm.DownloadCommand.ExecuteAsync(null);
            // The renamed file still holds the a.txt content, which shows the server renamed it
            // rather than recreating it.
            Assert.Equal("contenu a.txt", File.ReadAllText(Path.Combine(downloads, "renommé.txt")));
            Assert.Equal("contenu " + Path.Combine("dossier", "d.txt"), File.ReadAllText(Path.Combine(downloads, "dossier", "d.txt")));

            // Goes back to the home folder so the work folder can be selected; deleting it removes
            // a folder that still holds files.
            await vm.RemoteUpCommand.ExecuteAsync(null);
            vm.SetRemoteSelection(vm.RemoteItems.Where(i => i.Name == work));
            await vm.RemoteDeleteCommand.ExecuteAsync(null);
            Assert.DoesNotContain(work, Names(vm));

            // The view model is disposed before the session closes, the same order as in
            // BrowseAsync.
            vm.Dispose();
            await sessions.CloseAsync(session.Id, default);
        });
        Directory.Delete(local, recursive: true);

        // The self-signed certificate is asked about once (not again for the transfer connections),
        // pinned, and trusted by the next session.
        Assert.Equal(protocol == ProtocolType.Ftps ? 1 : 0, prompts.Certificates.Count);
        // Reopens outside the UI block; an unchanged prompt count shows that the pinned
        // certificate was accepted without asking.
        var again = await sessions.OpenAsync(entry, default);
        Assert.Equal(protocol == ProtocolType.Ftps ? 1 : 0, prompts.Certificates.Count);
        await sessions.CloseAsync(again.Id, default);
    }

    [Fact]
    public Task RefusedOperationAndFinishedBatch_KeepTheirResultOnStatusLine() => BrowseAsync(async (vm, dialogs) =>
    {
        // A file deleted on the server since the listing: the rename is refused (550).
        vm.SetRemoteSelection([new FileEntry { Name = "effacé.txt", FullPath = "/home/zttest/zt-effacé-depuis.txt" }]);
        dialogs.Answers.Enqueue("renommé.txt");
        await vm.RemoteRenameCommand.ExecuteAsync(null);
        // The refusal stays on the status line instead of raising an exception.
        Assert.StartsWith("Opération impossible : ", vm.StatusText);

        vm.SetLocalSelection(vm.LocalItems);
        await vm.UploadCommand.ExecuteAsync(null);
        // The upload of the single local file leaves its count on the status line.
        Assert.Equal("1 transfert(s) terminé(s).", vm.StatusText);
        // Cleans up by deleting the uploaded copy, found through the name of the only local item.
        vm.SetRemoteSelection(vm.RemoteItems.Where(i => i.Name == vm.LocalItems.Single().Name));
        await vm.RemoteDeleteCommand.ExecuteAsync(null);
    });

    [Fact]
    public Task FolderRefusedByServer_IsReportedWithItsReply() => BrowseAsync(async (vm, dialogs) =>
    {
        // The test expects the server to refuse folder creation at the root, and the status line
        // to carry its 550 reply.
        await vm.NavigateRemoteAsync("/");
        dialogs.Answers.Enqueue("zt-refusé");
        await vm.RemoteNewFolderCommand.ExecuteAsync(null);
        Assert.StartsWith("Opération impossible : 550 ", vm.StatusText);
        // After the refusal, the listing must not show the folder.
        Assert.DoesNotContain("zt-refusé", Names(vm));
    });

    /// <summary>An FTP browser on zttest's home, with one local file to send, driven as FileTransferView drives it.</summary>
    private static async Task BrowseAsync(Func<FileTransferViewModel, TransferDialogs, Task> steps)
    {
        await using var host = await ProtocolTestHost.StartAsync(new TestPrompts(Password));
        var sessions = host.Get<ISessionManager>();
        var local = Directory.CreateTempSubdirectory("zt-ftp-").FullName;
        // A GUID in the name keeps uploads from different runs apart on the server.
        File.WriteAllText(Path.Combine(local, $"zt-{Guid.NewGuid():N}.txt"), "contenu");
        await new UiThread().RunAsync(async () =>
        {
            var session = await sessions.OpenAsync(await host.SaveConnectionAsync(ProtocolType.Ftp, 2121), default);
            var dialogs = new TransferDialogs();
            // A parallel limit of 1 means transfers run one at a time.
            var vm = new FileTransferViewModel((IRemoteFileSystem)session, session, 1, local,
                host.Get<ILoggerFactory>().CreateLogger<FileTransferViewModel>());
            vm.Attach(dialogs);
            await UiThread.UntilAsync(() => vm.RemotePath == "/home/zttest");
            // The steps run on the UI thread only after the home listing has loaded.
            await steps(vm, dialogs);
            vm.Dispose();
            await sessions.CloseAsync(session.Id, default);
        });
        Directory.Delete(local, recursive: true);
    }

    [Fact]
    public async Task WrongPassword_FailsWithClearMessage()
    {
        await using var host = await ProtocolTestHost.StartAsync(new TestPrompts("mauvais-mot-de-passe"));
        var sessions = host.Get<ISessionManager>();

        // The failure surfaces from OpenAsync itself, and its message is asserted word for word.
        var error = await Assert.ThrowsAsync<ConnectionFailedException>(async () => await sessions.OpenAsync(await host.SaveConnectionAsync(ProtocolType.Ftp, 2121), default));
        Assert.Equal("Authentification refusée par le serveur (identifiant ou mot de passe incorrect).", error.Message);
        // The failed attempt is still kept as the manager's only session, in the Failed state.
        Assert.Equal(SessionState.Failed, Assert.Single(sessions.Sessions).State);
    }

    [Fact]
    public async Task RefusedCertificate_EndsAttempt_AndPinsNothing()
    {
        // Reject answers the certificate prompt, which ends the connection attempt.
        var prompts = new TestPrompts(Password) { Decision = HostKeyDecision.Reject };
        await using var host = await ProtocolTestHost.StartAsync(prompts);

        var error = await Assert.ThrowsAsync<ConnectionFailedException>(async () => await host.Get<ISessionManager>().OpenAsync(await host.SaveConnectionAsync(ProtocolType.Ftps, 2990), default));
        Assert.Equal("Connexion interrompue : le certificat de 127.0.0.1:2990 n'a pas été accepté.", error.Message);
        // The only prompt concerned a certificate that had never been seen before.
        Assert.Equal(HostKeyStatus.Unknown, Assert.Single(prompts.Certificates).Status);
        // Nothing was written to the known-hosts store for that host and port.
        Assert.Empty(await host.Get<IKnownHostsRepository>().GetAsync("127.0.0.1", 2990, default));
    }
}
