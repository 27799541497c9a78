using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.FileTransfer;

namespace ZenmeTor.Protocols.Ftp;

/// <summary>
/// Session FTP ou FTPS au-dessus de FluentFTP. Un client FTP ne sert qu'une opération à la fois :
/// chaque opération emprunte un client libre ou en connecte un nouveau, si bien que les
/// transferts simultanés ont chacun leur connexion.
/// </summary>
internal sealed class FtpSession : IConnectionSession, IRemoteFileSystem
{
    /// <summary>Algorithme sous lequel les empreintes de certificat sont épinglées.</summary>
    private const string CertificateAlgorithm = "x509-sha256";

    private readonly IConnectionPrompts _prompts;
    private readonly HostKeyVerifier _trustStore;
    private readonly ILogger _logger;
    private readonly StoredCredentialResolver _storedCredentials;
    /// <summary>
    /// Holds only clients not in use. A client is taken out for the whole operation, so no client
    /// ever serves two operations at once.
    /// </summary>
    private readonly ConcurrentBag<AsyncFtpClient> _idleClients = [];
    private NetworkCredential? _credential;
    /// <summary>Certificat accepté pendant la session : les connexions suivantes ne redemandent pas.</summary>
    private string? _acceptedThumbprint;
    /// <summary>
    /// Set by the certificate callback so DescribeFailure can report the rejection rather than
    /// whatever exception Connect throws next.
    /// </summary>
    private bool _certificateRejected;
    /// <summary>Jeton de la connexion en cours, pour les invites du contrôle de certificat.</summary>
    private CancellationToken _token;

    public FtpSession(
        ConnectionEntry connection,
        FtpSettings settings,
        IConnectionPrompts prompts,
        HostKeyVerifier trustStore,
        ILogger<FtpSession> logger,
        StoredCredentialResolver storedCredentials)
    {
        Connection = connection;
        Settings = settings;
        _prompts = prompts;
        _trustStore = trustStore;
        _logger = logger;
        _storedCredentials = storedCredentials;
    }

    public Guid Id { get; } = Guid.NewGuid();

    public ConnectionEntry Connection { get; }

    public ProtocolType Protocol => Settings.Protocol;

    public SessionState State { get; private set; }

    public bool SupportsSuspend => false;

    internal FtpSettings Settings { get; }

    /// <summary>Seul FTPS chiffre : le mode TLS choisi est exigé, sans repli en clair.</summary>
    public bool IsEncrypted => Settings.Protocol == ProtocolType.Ftps;

    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        SetState(SessionState.Connecting, $"Connexion {ProtocolDefaults.GetShortName(Protocol)} à {Connection.Host}…");
        // Clients opened under the previous credential or certificate decision are closed, so they
        // are never reused after a reconnect.
        await CloseClientsAsync();
        // Set before any client opens, because OnValidateCertificate reads it during the TLS
        // handshake.
        _token = cancellationToken;
        // Cleared so a rejection in an earlier attempt does not mislabel this one.
        _certificateRejected = false;

        try
        {
            _credential = await ResolveCredentialAsync(cancellationToken);
            // The first client is opened eagerly so that bad credentials or a refused certificate
            // fail here. It is then pooled for the first operation.
            _idleClients.Add(await OpenClientAsync(cancellationToken));
            SetState(SessionState.Connected);
        }
        catch (OperationCanceledException)
        {
            SetState(SessionState.Disconnected, "Connexion annulée");
            throw;
        }
        catch (Exception ex)
        {
            // Other failures are wrapped in ConnectionFailedException. Cancellation is rethrown as
            // is, above.
            var message = DescribeFailure(ex);
            _logger.LogWarning(ex, "Connexion FTP impossible à {Host}:{Port}", Connection.Host, Connection.Port);
            SetState(SessionState.Failed, message);
            throw new ConnectionFailedException(message, ex);
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        SetState(SessionState.Disconnecting);
        await CloseClientsAsync();
        SetState(SessionState.Disconnected);
    }

    public Task SuspendAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("Une session FTP ne peut pas être suspendue.");

    public Task ResumeAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("Une session FTP ne peut pas être suspendue.");

    public async ValueTask DisposeAsync()
    {
        await CloseClientsAsync();
        // Cleared only after the clients are closed, since opening a client reads it.
        _credential = null;
    }

    #region IRemoteFileSystem

    /// <summary>
    /// A configured directory wins, trimmed. Otherwise the server's working directory after login
    /// is used.
    /// </summary>
    public Task<string> GetHomeDirectoryAsync() =>
        string.IsNullOrWhiteSpace(Settings.RemoteDirectory)
            ? UseClientAsync(client => client.GetWorkingDirectory())
            : Task.FromResult(Settings.RemoteDirectory.Trim());

    /// <summary>
    /// "." and ".." are dropped. Directories get size -1, and a DateTime.MinValue date (none from
    /// the server) becomes null.
    /// </summary>
    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path) =>
        UseClientAsync<IReadOnlyList<RemoteEntry>>(async client =>
            [.. (await client.GetListing(path))
                .Where(item => item.Name is not ("." or ".."))
                .Select(item => new RemoteEntry(
                    item.Name,
                    item.FullName,
                    item.Type == FtpObjectType.Directory,
                    item.Type == FtpObjectType.Directory ? -1 : item.Size,
                    item.Modified == DateTime.MinValue ? null : item.Modified))]);

    public Task CreateDirectoryAsync(string path) => UseClientAsync(async client =>
    {
        // FluentFTP answers false, without throwing, when the server refuses the folder (550).
        if (!await client.CreateDirectory(path))
        {
            throw new IOException($"{client.LastReply.Code} {client.LastReply.Message}");
        }
    });

    public Task RenameAsync(string path, string newPath) => UseClientAsync(client => client.Rename(path, newPath));

    public Task DeleteFileAsync(string path) => UseClientAsync(client => client.DeleteFile(path));

    public Task DeleteDirectoryAsync(string path) =>
        UseClientAsync(client => client.DeleteDirectory(path, FtpListOption.AllFiles));

    public Task UploadFileAsync(string localPath, string remotePath, IProgress<TransferProgress> progress,
        CancellationToken cancellationToken) =>
        UseClientAsync(async client => ThrowIfFailed(await client.UploadFile(localPath, remotePath,
            FtpRemoteExists.Overwrite, createRemoteDir: true, progress: new ProgressRelay(progress),
            token: cancellationToken), remotePath), cancellationToken);

    public Task DownloadFileAsync(string remotePath, string localPath, IProgress<TransferProgress> progress,
        CancellationToken cancellationToken) =>
        UseClientAsync(async client => ThrowIfFailed(await client.DownloadFile(localPath, remotePath,
            FtpLocalExists.Overwrite, progress: new ProgressRelay(progress), token: cancellationToken),
            remotePath), cancellationToken);

    #endregion IRemoteFileSystem

    /// <summary>
    /// Exécute une opération sur un client libre, ou sur un nouveau client connecté. Un client en
    /// échec (annulation, erreur réseau ou serveur) est fermé plutôt que rendu.
    /// </summary>
    private async Task<T> UseClientAsync<T>(Func<AsyncFtpClient, Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        // After Disconnect or a failed connect, operations throw here instead of silently opening
        // new clients.
        if (State != SessionState.Connected)
        {
            throw new InvalidOperationException("La session FTP n'est pas connectée.");
        }

        // With no idle client a new connection opens, so the pool grows to the peak number of
        // simultaneous operations and shrinks only in CloseClientsAsync.
        var client = _idleClients.TryTake(out var idle) ? idle : await OpenClientAsync(cancellationToken);
        try
        {
            var result = await operation(client);
            // Only a client whose operation succeeded goes back to the pool.
            _idleClients.Add(client);
            return result;
        }
        catch
        {
            // After any failure the client's state is unknown, so it is closed instead of being
            // reused.
            await CloseClientAsync(client);
            throw;
        }
    }

    /// <summary>
    /// Adapts operations with no result. The true value is discarded.
    /// </summary>
    private Task UseClientAsync(Func<AsyncFtpClient, Task> operation, CancellationToken cancellationToken = default) =>
        UseClientAsync(async client =>
        {
            await operation(client);
            return true;
        }, cancellationToken);

    /// <summary>
    /// FluentFTP reports a failed transfer as a status rather than throwing. Only Failed becomes an
    /// exception; every other status counts as success.
    /// </summary>
    private static void ThrowIfFailed(FtpStatus status, string remotePath)
    {
        if (status == FtpStatus.Failed)
        {
            throw new IOException($"Transfert de {remotePath} en échec.");
        }
    }

    private async Task<AsyncFtpClient> OpenClientAsync(CancellationToken cancellationToken)
    {
        // Plain FTP never negotiates TLS. FTPS uses implicit or explicit mode as configured, with
        // no fallback to clear text. ConnectTimeout is in milliseconds: 30 s becomes 30000.
        var config = new FtpConfig
        {
            EncryptionMode = Settings.Protocol != ProtocolType.Ftps ? FtpEncryptionMode.None
                : Settings.TlsMode == FtpsMode.Implicit ? FtpEncryptionMode.Implicit
                : FtpEncryptionMode.Explicit,
            DataConnectionType = Settings.DataMode == FtpDataMode.Active
                ? FtpDataConnectionType.AutoActive
                : FtpDataConnectionType.AutoPassive,
            ConnectTimeout = Settings.ConnectTimeoutSeconds * 1000,
            // Les dates des listes (UTC côté serveur) s'affichent à l'heure locale.
            TimeConversion = FtpDate.LocalTime,
        };

        // Noms de fichiers en UTF-8, même quand le serveur ne l'annonce pas (ASCII sinon : « é » → « ? »).
        var client = new AsyncFtpClient(Connection.Host, _credential, Connection.Port, config) { Encoding = Encoding.UTF8 };
        // Hooked before Connect, because the TLS handshake and so the certificate check happen
        // inside Connect.
        client.ValidateCertificate += OnValidateCertificate;
        try
        {
            // Off the UI thread: the certificate check blocks on a prompt that the UI thread answers.
            await Task.Run(() => client.Connect(cancellationToken), cancellationToken);
            return client;
        }
        catch
        {
            // A client that failed to connect is disposed and never enters the pool.
            client.Dispose();
            throw;
        }
    }

    private async Task CloseClientsAsync()
    {
        while (_idleClients.TryTake(out var client))
        {
            await CloseClientAsync(client);
        }
    }

    private async Task CloseClientAsync(AsyncFtpClient client)
    {
        try
        {
            // Disconnect errors are only logged at Debug, so Dispose always runs.
            await client.Disconnect();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fermeture de la connexion FTP");
        }

        client.Dispose();
    }

    /// <summary>
    /// Identifiants du coffre-fort s'ils sont enregistrés pour la connexion, sinon saisis par
    /// l'utilisateur ; le nom d'utilisateur de la connexion prime.
    /// </summary>
    private async Task<NetworkCredential> ResolveCredentialAsync(CancellationToken cancellationToken)
    {
        var username = Connection.Username;
        // The stored entry is disposed as soon as its values are copied into the
        // NetworkCredential.
        using (var stored = await _storedCredentials.TryResolveAsync(Connection, cancellationToken))
        {
            // Only password credentials apply to FTP. Any other kind, or none stored, falls
            // through to the prompt.
            if (stored is { Kind: CredentialKind.Password })
            {
                return new NetworkCredential(
                    string.IsNullOrWhiteSpace(username) ? stored.Username : username,
                    new string(stored.Password));
            }
        }

        // A null prompt result means the user cancelled. It surfaces as
        // OperationCanceledException, which ConnectAsync reports as a cancelled connection.
        using var prompt = await _prompts.PromptCredentialAsync(new CredentialPromptRequest(
            Connection.Name, Connection.Host, username,
            AskUsername: string.IsNullOrWhiteSpace(username), SecretLabel: "Mot de passe",
            ConnectionId: Connection.Id), cancellationToken)
            ?? throw new OperationCanceledException(cancellationToken);

        return new NetworkCredential(
            string.IsNullOrWhiteSpace(username) ? prompt.Username : username,
            new string(prompt.Secret));
    }

    /// <summary>
    /// Un certificat valide passe ; sinon son empreinte doit être épinglée, ou acceptée par
    /// l'utilisateur. FluentFTP attend la réponse de façon synchrone.
    /// </summary>
    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        // A certificate with no policy errors is accepted without consulting or updating the trust
        // store.
        if (e.PolicyErrors == SslPolicyErrors.None)
        {
            e.Accept = true;
            return;
        }

        using var certificate = new X509Certificate2(e.Certificate);
        // SHA-256 hex of the certificate, stored in KnownHosts under CertificateAlgorithm
        // alongside SSH host keys.
        var thumbprint = certificate.GetCertHashString(HashAlgorithmName.SHA256);
        // Each pooled client runs its own handshake. Once the user accepts a certificate, other
        // clients of this session get through without a new prompt.
        if (thumbprint == _acceptedThumbprint)
        {
            e.Accept = true;
            return;
        }

        try
        {
            // The callback is synchronous, so the async checks are awaited by blocking. This
            // relies on Connect running off the UI thread, which OpenClientAsync ensures.
            var check = _trustStore.CheckAsync(Connection.Host, Connection.Port, CertificateAlgorithm, thumbprint, _token)
                .GetAwaiter().GetResult();
            if (check.Status == HostKeyStatus.Trusted)
            {
                // A trusted fingerprint only has its last-seen time updated.
                _trustStore.MarkSeenAsync(check.KnownHostId!.Value, _token).GetAwaiter().GetResult();
                e.Accept = true;
            }
            else
            {
                var decision = _prompts.ConfirmCertificateAsync(new CertificatePromptRequest(
                    Connection.Name, Connection.Host, Connection.Port,
                    certificate.Subject, certificate.Issuer,
                    certificate.NotBefore.ToUniversalTime(), certificate.NotAfter.ToUniversalTime(),
                    thumbprint, DescribeProblems(e.PolicyErrors), check.Status, check.PreviousFingerprintSha256),
                    _token).GetAwaiter().GetResult();

                // Only AcceptAndSave pins the fingerprint. Any other decision except Reject
                // accepts for this session only.
                if (decision == HostKeyDecision.AcceptAndSave)
                {
                    _trustStore.TrustAsync(Connection.Host, Connection.Port, CertificateAlgorithm, thumbprint, _token)
                        .GetAwaiter().GetResult();
                }

                e.Accept = decision != HostKeyDecision.Reject;
                _logger.LogInformation("Certificat de {Host}:{Port} : {Decision}", Connection.Host, Connection.Port, decision);
            }
        }
        catch (Exception ex)
        {
            // Any failure in the check or the prompt rejects the certificate.
            _logger.LogError(ex, "Vérification du certificat impossible");
            e.Accept = false;
        }

        if (e.Accept)
        {
            _acceptedThumbprint = thumbprint;
        }
        else
        {
            _certificateRejected = true;
        }
    }

    /// <summary>
    /// Returns an empty string when neither flag is set, for example when only
    /// RemoteCertificateNotAvailable is reported.
    /// </summary>
    private static string DescribeProblems(SslPolicyErrors errors)
    {
        var problems = new List<string>();
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            problems.Add("le nom du certificat ne correspond pas à l'hôte");
        }

        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
        {
            problems.Add("le certificat n'est pas émis par une autorité reconnue (auto-signé ?) ou n'est plus valide");
        }

        return string.Join(" ; ", problems);
    }

    private string DescribeFailure(Exception ex)
    {
        var target = $"{Connection.Host}:{Connection.Port}";
        return ex switch
        {
            _ when _certificateRejected => $"Connexion interrompue : le certificat de {target} n'a pas été accepté.",
            FtpAuthenticationException => "Authentification refusée par le serveur (identifiant ou mot de passe incorrect).",
            TimeoutException => $"Délai de connexion dépassé ({target}).",
            System.Net.Sockets.SocketException socket => $"Serveur injoignable : {target} ({socket.SocketErrorCode}).",
            _ => $"Échec de la connexion {ProtocolDefaults.GetShortName(Protocol)} : {ex.Message}",
        };
    }

    private void SetState(SessionState state, string? message = null)
    {
        var previous = State;
        State = state;
        // Raised synchronously on the calling thread, after State already holds the new value.
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(previous, state, message));
    }

    /// <summary>Relaie l'avancement FluentFTP sans le décaler de thread, pour garder l'ordre.</summary>
    private sealed class ProgressRelay(IProgress<TransferProgress> target) : IProgress<FtpProgress>
    {
        /// <summary>
        /// Calls the target directly instead of posting through Progress&lt;T&gt;, so reports keep
        /// their order and thread.
        /// </summary>
        public void Report(FtpProgress value) => target.Report(new TransferProgress(value.TransferredBytes, value.TransferSpeed));
    }
}
