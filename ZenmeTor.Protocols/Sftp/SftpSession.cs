using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.FileTransfer;
using ZenmeTor.Protocols.Ssh;

namespace ZenmeTor.Protocols.Sftp;

/// <summary>
/// Session SFTP (SSH.NET) : authentification et clé d'hôte comme pour SSH, puis le système de
/// fichiers distant du navigateur de fichiers.
/// </summary>
public sealed class SftpSession : IConnectionSession, IRemoteFileSystem
{
    private readonly SshAuthenticator _authenticator;
    private readonly ILogger _logger;
    private SftpClient? _client;

    /// <summary>Crée une session SFTP non connectée.</summary>
    public SftpSession(ConnectionEntry connection, SftpSettings settings, IConnectionPrompts prompts,
                       HostKeyVerifier hostKeys, ILogger<SftpSession> logger,
                       StoredCredentialResolver storedCredentials)
    {
        Connection = connection;
        Settings = settings;
        _logger = logger;
        _authenticator = new SshAuthenticator(connection, prompts, hostKeys, logger, storedCredentials);
    }

    /// <inheritdoc />
    public Guid Id { get; } = Guid.NewGuid();

    /// <inheritdoc />
    public ConnectionEntry Connection { get; }

    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Sftp;

    /// <inheritdoc />
    public SessionState State { get; private set; }

    /// <inheritdoc />
    public bool SupportsSuspend => false;

    /// <summary>Paramètres de la connexion (authentification, transferts).</summary>
    public SftpSettings Settings { get; }

    /// <inheritdoc />
    public bool IsEncrypted => true;

    /// <inheritdoc />
    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    private SftpClient Client => _client ?? throw new InvalidOperationException("Session SFTP non connectée.");

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // A reconnect starts from a clean slate: the previous client, if any, is released first.
        Interlocked.Exchange(ref _client, null)?.Dispose();
        SetState(State == SessionState.Created ? SessionState.Connecting : SessionState.Reconnecting,
            $"Connexion SFTP à {Connection.Host}:{Connection.Port}…");
        try
        {
            // Off the UI thread: the host-key and keyboard-interactive handlers block on prompts
            // that the UI thread answers.
            var client = await Task.Run(() => OpenAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            _client = client;
            client.ErrorOccurred += (_, e) => Drop(client, e.Exception);
        }
        catch (OperationCanceledException)
        {
            SetState(SessionState.Disconnected, "Connexion SFTP annulée.");
            throw;
        }
        catch (Exception ex)
        {
            var message = SshAuthenticator.DescribeFailure(ex, Connection, _authenticator.HostKeyRejected, "SFTP");
            _logger.LogWarning(ex, "Échec de la connexion SFTP à {Host}:{Port}", Connection.Host, Connection.Port);
            SetState(SessionState.Failed, message);
            throw new ConnectionFailedException(message, ex);
        }

        SetState(SessionState.Connected, $"Connecté à {Connection.Host}");
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        var client = Interlocked.Exchange(ref _client, null);
        if (client is null)
        {
            return;
        }

        SetState(SessionState.Disconnecting);
        await Task.Run(client.Dispose, cancellationToken).ConfigureAwait(false);
        SetState(SessionState.Disconnected);
    }

    /// <inheritdoc />
    public Task SuspendAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par SFTP.");

    /// <inheritdoc />
    public Task ResumeAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par SFTP.");

    /// <inheritdoc />
    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);

    /// <inheritdoc />
    public Task<string> GetHomeDirectoryAsync() => Task.FromResult(Client.WorkingDirectory);

    /// <inheritdoc />
    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path)
    {
        var entries = new List<RemoteEntry>();
        await foreach (var file in Client.ListDirectoryAsync(path, CancellationToken.None).ConfigureAwait(false))
        {
            if (file.Name is not "." and not "..")
            {
                entries.Add(new RemoteEntry(file.Name, file.FullName, file.IsDirectory, file.Length, file.LastWriteTime));
            }
        }

        return entries;
    }

    /// <inheritdoc />
    public Task CreateDirectoryAsync(string path) => Client.CreateDirectoryAsync(path, CancellationToken.None);

    /// <inheritdoc />
    public Task RenameAsync(string path, string newPath) => Client.RenameFileAsync(path, newPath, CancellationToken.None);

    /// <inheritdoc />
    public Task DeleteFileAsync(string path) => Client.DeleteFileAsync(path, CancellationToken.None);

    /// <inheritdoc />
    public async Task DeleteDirectoryAsync(string path)
    {
        // SFTP removes only empty folders, so the content goes first; links are removed, not
        // followed.
        foreach (var entry in await ListAsync(path).ConfigureAwait(false))
        {
            await (entry.IsDirectory ? DeleteDirectoryAsync(entry.FullPath) : DeleteFileAsync(entry.FullPath)).ConfigureAwait(false);
        }

        await Client.DeleteDirectoryAsync(path, CancellationToken.None).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UploadFileAsync(string localPath, string remotePath, IProgress<TransferProgress> progress,
        CancellationToken cancellationToken)
    {
        var client = Client;
        await CreateParentsAsync(client, RemotePath.Parent(remotePath), cancellationToken).ConfigureAwait(false);
        await using var source = File.OpenRead(localPath);
        var watch = Stopwatch.StartNew();
        await client.UploadFileAsync(source, remotePath,
            new ProgressAdapter<UploadFileProgressReport>(r => progress.Report(Measure(r.TotalBytesUploaded, watch))),
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DownloadFileAsync(string remotePath, string localPath, IProgress<TransferProgress> progress,
        CancellationToken cancellationToken)
    {
        var client = Client;
        await using var target = File.Create(localPath);
        var watch = Stopwatch.StartNew();
        await client.DownloadFileAsync(remotePath, target,
            new ProgressAdapter<DownloadFileProgressReport>(r => progress.Report(Measure(r.TotalBytesDownloaded, watch))),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<SftpClient> OpenAsync(CancellationToken token)
    {
        // The scope holds the secrets until Connect has authenticated, then wipes them.
        using var scope = await _authenticator.PrepareAsync(Settings.AuthenticationMode,
            Settings.PrivateKeyPath ?? string.Empty, Settings.ConnectTimeoutSeconds, token).ConfigureAwait(false);
        var client = new SftpClient(scope.Info!);
        _authenticator.Attach(client);
        try
        {
            await client.ConnectAsync(token).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
        finally
        {
            _authenticator.Detach(client);
        }
    }

    /// <summary>Creates the missing folders of a remote path, from the top down.</summary>
    private static async Task CreateParentsAsync(SftpClient client, string? directory, CancellationToken token)
    {
        if (directory is null || await client.ExistsAsync(directory, token).ConfigureAwait(false))
        {
            return;
        }

        await CreateParentsAsync(client, RemotePath.Parent(directory), token).ConfigureAwait(false);
        try
        {
            await client.CreateDirectoryAsync(directory, token).ConfigureAwait(false);
        }
        catch (SshException)
        {
            // A parallel upload into the same folder may have created it meanwhile.
            if (!await client.ExistsAsync(directory, token).ConfigureAwait(false))
            {
                throw;
            }
        }
    }

    private static TransferProgress Measure(ulong bytes, Stopwatch watch)
    {
        var seconds = watch.Elapsed.TotalSeconds;
        return new TransferProgress((long)bytes, seconds > 0 ? bytes / seconds : 0);
    }

    /// <summary>
    /// Ends a connection lost on the server's side, so the tab offers to reconnect. A client
    /// already released (by the user, or by a reconnect) is ignored.
    /// </summary>
    private void Drop(SftpClient client, Exception error)
    {
        if (Interlocked.CompareExchange(ref _client, null, client) != client)
        {
            return;
        }

        // Released on another thread: this one may be SSH.NET's, which Dispose waits for.
        _ = Task.Run(client.Dispose);
        SetState(SessionState.Disconnected, SshAuthenticator.DescribeFailure(error, Connection, false, "SFTP"));
    }

    private void SetState(SessionState state, string? message = null)
    {
        var previous = State;
        State = state;
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(previous, state, message));
    }

    /// <summary>Hands SSH.NET's reports on as they come, in order, on the transfer's thread.</summary>
    private sealed class ProgressAdapter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
