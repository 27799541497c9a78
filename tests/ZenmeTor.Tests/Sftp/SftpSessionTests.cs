/*
 * Integration tests that open SFTP sessions through the session manager, check host-key pinning
 * and connection history, and drive FileTransferViewModel through a full round of upload,
 * download, rename and delete. TestPrompts answers password, host-key and credential prompts and
 * records each one, so tests can count them. Other tests cover a wrong password followed by a
 * reconnect on the same session, a changed host key refused by the user, and sign-in from a stored
 * credential in a locked vault.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.FileTransfer;
using ZenmeTor.Protocols.Sftp;
using ZenmeTor.Protocols.Ssh;
using ZenmeTor.Tests.Support;

namespace ZenmeTor.Tests.Sftp;

/// <summary>Against tests/servers/sshd (OpenSSH on 127.0.0.1:2222, account zttest).</summary>
public sealed class SftpSessionTests
{
    /// <summary>
    /// TestPrompts hands this out for password prompts; the failure test starts with a wrong value
    /// and switches to this one before reconnecting.
    /// </summary>
    private const string Password = "zt-Test-pass1";

    private static IEnumerable<string> Names(FileTransferViewModel vm) => vm.RemoteItems.Select(i => i.Name);

    [Fact]
    public async Task OpenedConnection_PinsHostKey_RecordsHistory_AndBrowsesFiles()
    {
        var prompts = new TestPrompts(Password);
        await using var host = await ProtocolTestHost.StartAsync(prompts);
        // Keyboard-interactive sign-in still takes its answer from TestPrompts.
        var entry = await host.SaveConnectionAsync(ProtocolType.Sftp, 2222,
            new SftpSettings { AuthenticationMode = SshAuthenticationMode.KeyboardInteractive }.Serialize());
        var local = Directory.CreateTempSubdirectory("zt-sftp-").FullName;
        // 1 << 20 gives 1,048,576 random bytes, enough to produce intermediate progress values;
        // the file is later compared byte for byte after download.
        File.WriteAllBytes(Path.Combine(local, "gros.bin"), RandomNumberGenerator.GetBytes(1 << 20));
        // The nested folder makes upload and download recurse two levels deep.
        Directory.CreateDirectory(Path.Combine(local, "dossier", "sous"));
        File.WriteAllText(Path.Combine(local, "dossier", "sous", "b.txt"), "contenu b");

        await new UiThread().RunAsync(async () =>
        {
            var sessions = host.Get<ISessionManager>();
            // The cast throws if the manager returned a session of another type.
            var session = (SftpSession)await sessions.OpenAsync(entry, default);
            Assert.Equal(SessionState.Connected, session.State);
            // The first connection raises exactly one host-key prompt, for a key that was never
            // seen before.
            var offered = Assert.Single(prompts.HostKeys);
            Assert.Equal(HostKeyStatus.Unknown, offered.Status);
            var pinned = Assert.Single(await host.Get<IKnownHostsRepository>().GetAsync("127.0.0.1", 2222, default));
            // Accepting the key pins it with the same SHA-256 fingerprint that was shown.
            Assert.Equal(offered.FingerprintSha256, pinned.FingerprintSha256);
            // The successful open adds one Succeeded entry to the connection history.
            Assert.Equal(ConnectionOutcome.Succeeded, Assert.Single(await host.Get<IConnectionHistoryRepository>().GetRecentAsync(5, default)).Outcome);

            // Driven as FileTransferView and SftpSessionViewFactory drive it.
            var dialogs = new TransferDialogs();
            // As with FTP, the session serves as both the file system and the session, and the
            // parallel limit comes from its own settings.
            var vm = new FileTransferViewModel(session, session, session.Settings.MaxParallelTransfers, local,
                host.Get<ILoggerFactory>().CreateLogger<FileTransferViewModel>());
            vm.Attach(dialogs);
            await UiThread.UntilAsync(() => vm.RemotePath == "/home/zttest");

            var work = "zt-" + Guid.NewGuid().ToString("N")[..8];
            dialogs.Answers.Enqueue(work);
            await vm.RemoteNewFolderCommand.ExecuteAsync(null);
            await vm.OpenRemoteAsync(vm.RemoteItems.Single(i => i.Name == work));

            var percents = new List<double>();
            // Hooks each newly added transfer item and records its Percent on every property
            // change.
            vm.Transfers.CollectionChanged += (_, e) =>
            {
                foreach (TransferItem item in e.NewItems!)
                {
                    item.PropertyChanged += (_, _) => percents.Add(item.Percent);
                }
            };
            vm.SetLocalSelection(vm.LocalItems);
            await vm.UploadCommand.ExecuteAsync(null);
            Assert.Equal(["dossier", "gros.bin"], Names(vm));
            Assert.All(vm.Transfers, t => Assert.Equal("Terminé", t.StateText));
            // At least one value strictly between 0 and 100 shows that progress was reported
            // during a transfer, not just at the end.
            Assert.Contains(percents, p => p is > 0 and < 100);

            var downloads = Directory.CreateDirectory(Path.Combine(local, "reçus")).FullName;
            vm.NavigateLocal(downloads);
            vm.SetRemoteSelection(vm.RemoteItems);
            await vm.DownloadCommand.ExecuteAsync(null);
            Assert.Equal("contenu b", File.ReadAllText(Path.Combine(downloads, "dossier", "sous", "b.txt")));
            // The downloaded copy must match the random original exactly.
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, "gros.bin")), File.ReadAllBytes(Path.Combine(downloads, "gros.bin")));

            vm.SetRemoteSelection(vm.RemoteItems.Where(i => i.Name == "gros.bin"));
            dialogs.Answers.Enqueue("renommé.bin");
            await vm.RemoteRenameCommand.ExecuteAsync(null);
            vm.SetRemoteSelection(vm.RemoteItems.Where(i => i.Name == "renommé.bin"));
            await vm.RemoteDeleteCommand.ExecuteAsync(null);
            // Renaming and then deleting the large file leaves only the folder.
            Assert.Equal(["dossier"], Names(vm));

            await vm.RemoteUpCommand.ExecuteAsync(null);
            vm.SetRemoteSelection(vm.RemoteItems.Where(i => i.Name == work));
            await vm.RemoteDeleteCommand.ExecuteAsync(null);
            Assert.DoesNotContain(work, Names(vm));
            // Only the two deletes asked for confirmation; the rename did not.
            Assert.Equal(2, dialogs.Confirmations);

            // The view disposes its view model before the tab closes the session.
            vm.Dispose();
            // The view model was disposed before the session closes.
            await sessions.CloseAsync(session.Id, default);
        });
        Directory.Delete(local, recursive: true);
    }

    [Fact]
    public async Task WrongPassword_FailsWithReason_AndReconnectUsesPinnedKey()
    {
        var prompts = new TestPrompts("mauvais-mot-de-passe");
        await using var host = await ProtocolTestHost.StartAsync(prompts);
        var sessions = host.Get<ISessionManager>();

        // The failure surfaces from OpenAsync, and this message also mentions a key.
        var error = await Assert.ThrowsAsync<ConnectionFailedException>(async () => await sessions.OpenAsync(await host.SaveConnectionAsync(ProtocolType.Sftp, 2222), default));
        Assert.Equal("Authentification refusée par le serveur (identifiant, mot de passe ou clé incorrects).", error.Message);
        // The failed attempt stays registered as the only session, in the Failed state.
        var session = Assert.Single(sessions.Sessions);
        Assert.Equal(SessionState.Failed, session.State);
        // The connection history stores the same message as the exception.
        Assert.Equal(error.Message, Assert.Single(await host.Get<IConnectionHistoryRepository>().GetRecentAsync(5, default)).ErrorMessage);

        // The password changes on the same prompts object, and the reconnect reuses the failed
        // session's id.
        prompts.Password = Password;
        await sessions.ReconnectAsync(session.Id, default);
        Assert.Equal(SessionState.Connected, session.State);
        // No second host-key prompt appears, because the key accepted during the failed attempt
        // stays pinned.
        Assert.Single(prompts.HostKeys);
        await sessions.CloseAsync(session.Id, default);
    }

    [Fact]
    public async Task ChangedHostKey_IsOfferedWithPreviousFingerprint_AndRefusalEndsAttempt()
    {
        var prompts = new TestPrompts(Password) { Decision = HostKeyDecision.Reject };
        await using var host = await ProtocolTestHost.StartAsync(prompts);
        // Pinning a different fingerprint in advance makes the server's real key show up as
        // changed.
        await host.Get<HostKeyVerifier>().TrustAsync("127.0.0.1", 2222, "ssh-ed25519", "ancienne-empreinte", default);

        var error = await Assert.ThrowsAsync<ConnectionFailedException>(async () => await host.Get<ISessionManager>().OpenAsync(await host.SaveConnectionAsync(ProtocolType.Sftp, 2222), default));
        Assert.Equal("Connexion interrompue : la clé d'hôte de 127.0.0.1:2222 n'a pas été acceptée.", error.Message);
        var offered = Assert.Single(prompts.HostKeys);
        Assert.Equal(HostKeyStatus.Changed, offered.Status);
        // The prompt carries the previously pinned fingerprint next to the new key.
        Assert.Equal("ancienne-empreinte", offered.PreviousFingerprintSha256);
    }

    [Fact]
    public async Task StoredCredential_UnlocksVault_AndSignsInWithoutPrompt()
    {
        // This prompt password must never be used; the empty Credentials list shows that no login
        // prompt appeared.
        var prompts = new TestPrompts("jamais-demandé");
        await using var host = await ProtocolTestHost.StartAsync(prompts);
        var vault = host.Get<IVaultService>();
        await vault.CreateAsync(ProtocolTestHost.MasterPassword.ToCharArray());
        var id = await vault.SaveCredentialAsync(new CredentialDraft { Name = "zttest", Username = "zttest", Secret = Encoding.UTF8.GetBytes(Password) });
        // The vault is locked before opening, so the session must get it unlocked to read the
        // credential.
        vault.Lock();

        // The username is null, so the stored credential supplies the username as well as the
        // secret.
        var session = await host.Get<ISessionManager>().OpenAsync(await host.SaveConnectionAsync(ProtocolType.Sftp, 2222, username: null, credentialId: id), default);
        Assert.Equal(SessionState.Connected, session.State);
        Assert.Empty(prompts.Credentials);
        await host.Get<ISessionManager>().CloseAsync(session.Id, default);
    }
}
