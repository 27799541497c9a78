using System.Text;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>
/// Session de terminal SSH : un shell interactif (SSH.NET) dont la sortie est remise au terminal
/// et qui reçoit ses frappes et sa taille, plus les tunnels locaux des paramètres.
/// </summary>
public sealed class SshSession : IConnectionSession
{
    private readonly SshAuthenticator _authenticator;
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private SshClient? _client;
    private ShellStream? _shell;
    private uint _columns = 80;
    private uint _rows = 24;

    /// <summary>Crée une session SSH non connectée.</summary>
    public SshSession(ConnectionEntry connection, SshSettings settings, IConnectionPrompts prompts,
                      HostKeyVerifier hostKeys, ILogger<SshSession> logger,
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
    public ProtocolType Protocol => ProtocolType.Ssh;

    /// <inheritdoc />
    public SessionState State { get; private set; }

    /// <inheritdoc />
    public bool SupportsSuspend => false;

    /// <summary>Paramètres de la connexion (terminal, tunnels).</summary>
    public SshSettings Settings { get; }

    /// <inheritdoc />
    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    /// <summary>Texte reçu du shell, à écrire dans le terminal (levé hors du thread d'interface).</summary>
    public event EventHandler<string>? OutputReceived;

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // A reconnect starts from a clean slate: the previous client, if any, is released first.
        Release(Detach());
        SetState(State == SessionState.Created ? SessionState.Connecting : SessionState.Reconnecting,
            $"Connexion SSH à {Connection.Host}:{Connection.Port}…");
        try
        {
            // Off the UI thread: the host-key and keyboard-interactive handlers block on prompts
            // that the UI thread answers.
            await Task.Run(() => OpenAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            SetState(SessionState.Disconnected, "Connexion SSH annulée.");
            throw;
        }
        catch (Exception ex)
        {
            var message = SshAuthenticator.DescribeFailure(ex, Connection, _authenticator.HostKeyRejected);
            _logger.LogWarning(ex, "Échec de la connexion SSH à {Host}:{Port}", Connection.Host, Connection.Port);
            SetState(SessionState.Failed, message);
            throw new ConnectionFailedException(message, ex);
        }

        SetState(SessionState.Connected, $"Connecté à {Connection.Host}");
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        var connection = Detach();
        if (connection.Client is null)
        {
            return;
        }

        SetState(SessionState.Disconnecting);
        await Task.Run(() => Release(connection), cancellationToken).ConfigureAwait(false);
        SetState(SessionState.Disconnected);
    }

    /// <inheritdoc />
    public Task SuspendAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par SSH.");

    /// <inheritdoc />
    public Task ResumeAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par SSH.");

    /// <inheritdoc />
    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);

    /// <summary>Envoie au shell les frappes du terminal.</summary>
    public void SendInput(string data)
    {
        try
        {
            _shell?.Write(data);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException)
        {
            _logger.LogDebug(ex, "Saisie ignorée : shell SSH fermé");
        }
    }

    /// <summary>Transmet au serveur la taille du terminal, gardée pour le prochain shell.</summary>
    public void Resize(int columns, int rows)
    {
        _columns = (uint)columns;
        _rows = (uint)rows;
        try
        {
            _shell?.ChangeWindowSize(_columns, _rows, 0, 0);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException)
        {
            _logger.LogDebug(ex, "Redimensionnement ignoré : shell SSH fermé");
        }
    }

    private async Task OpenAsync(CancellationToken token)
    {
        // The scope holds the secrets until Connect has authenticated, then wipes them.
        using var scope = await _authenticator.PrepareAsync(Settings.AuthenticationMode,
            Settings.PrivateKeyPath ?? string.Empty, Settings.ConnectTimeoutSeconds, token).ConfigureAwait(false);
        var client = new SshClient(scope.Info!);
        ShellStream shell;
        try
        {
            if (Settings.KeepAliveSeconds > 0)
            {
                client.KeepAliveInterval = TimeSpan.FromSeconds(Settings.KeepAliveSeconds);
            }

            _authenticator.Attach(client);
            try
            {
                await client.ConnectAsync(token).ConfigureAwait(false);
            }
            finally
            {
                _authenticator.Detach(client);
            }

            shell = client.CreateShellStream(Settings.TerminalType, _columns, _rows, 0, 0, 4096);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        foreach (var tunnel in Settings.Tunnels)
        {
            StartTunnel(client, tunnel);
        }

        lock (_sync)
        {
            _client = client;
            _shell = shell;
        }

        client.ErrorOccurred += (_, e) => Drop(client, SshAuthenticator.DescribeFailure(e.Exception, Connection, false));
        _ = Task.Factory.StartNew(() => ReadShell(client, shell), TaskCreationOptions.LongRunning);
    }

    private void StartTunnel(SshClient client, SshTunnel tunnel)
    {
        // Bound to 127.0.0.1 only, so the tunnel is not offered to the local network. A tunnel
        // that cannot open (port in use) is logged and leaves the terminal usable.
        var port = new ForwardedPortLocal("127.0.0.1", (uint)tunnel.LocalPort, tunnel.RemoteHost, (uint)tunnel.RemotePort);
        port.Exception += (_, e) => _logger.LogWarning(e.Exception, "Tunnel SSH {Tunnel} : erreur", tunnel);
        try
        {
            client.AddForwardedPort(port);
            port.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Tunnel SSH {Tunnel} non ouvert", tunnel);
        }
    }

    /// <summary>
    /// Reads the shell until it closes and hands the decoded text on; the UTF-8 decoder keeps a
    /// character cut between two reads.
    /// </summary>
    private void ReadShell(SshClient client, ShellStream shell)
    {
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[4096];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        var message = "Session SSH terminée par le serveur.";
        try
        {
            int read;
            while ((read = shell.Read(bytes, 0, bytes.Length)) > 0)
            {
                var count = decoder.GetChars(bytes, 0, read, chars, 0);
                if (count > 0)
                {
                    OutputReceived?.Invoke(this, new string(chars, 0, count));
                }
            }
        }
        catch (Exception ex)
        {
            message = SshAuthenticator.DescribeFailure(ex, Connection, false);
        }

        Drop(client, message);
    }

    /// <summary>
    /// Ends a connection lost on the server's side. A connection already detached (by the user,
    /// or by a reconnect) is ignored.
    /// </summary>
    private void Drop(SshClient client, string message)
    {
        lock (_sync)
        {
            if (_client != client)
            {
                return;
            }
        }

        var connection = Detach();
        // Released on another thread: this one may be SSH.NET's, which Disconnect waits for.
        _ = Task.Run(() => Release(connection));
        _logger.LogInformation("Session SSH {Host} fermée : {Message}", Connection.Host, message);
        SetState(SessionState.Disconnected, message);
    }

    private (SshClient? Client, ShellStream? Shell) Detach()
    {
        lock (_sync)
        {
            var connection = (_client, _shell);
            _client = null;
            _shell = null;
            return connection;
        }
    }

    private void Release((SshClient? Client, ShellStream? Shell) connection)
    {
        try
        {
            connection.Shell?.Dispose();
            connection.Client?.Disconnect();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Déconnexion SSH incomplète");
        }
        finally
        {
            connection.Client?.Dispose();
        }
    }

    private void SetState(SessionState state, string? message = null)
    {
        var previous = State;
        State = state;
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(previous, state, message));
    }
}
