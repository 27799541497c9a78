using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>
/// Construit les paramètres d'authentification Renci pour une connexion SSH et vérifie la clé
/// d’hôte. Les prompts qui réclament un secret (mot de passe, phrase secrète, défi
/// mot-clavier interactif) sont déférés à l’interface de l’hôte ; lorsque des identifiants
/// enregistrés sont disponibles, le coffre-fort fournit le secret sans prompt.
/// </summary>
internal sealed class SshAuthenticator
{
    private readonly ConnectionEntry _connection;
    private readonly IConnectionPrompts _prompts;
    private readonly HostKeyVerifier _hostKeys;
    private readonly StoredCredentialResolver _storedCredentials;
    private readonly ILogger _logger;
    /// <summary>
    /// Stored per call by PrepareAsync so the host-key handler, which receives no token of its own,
    /// can cancel its blocking prompts and store calls with the token of the current connection
    /// attempt.
    /// </summary>
    private CancellationToken _token;

    public SshAuthenticator(ConnectionEntry connection, IConnectionPrompts prompts,
                            HostKeyVerifier hostKeys, ILogger logger,
                            StoredCredentialResolver storedCredentials)
    {
        _connection = connection;
        _prompts = prompts;
        _hostKeys = hostKeys;
        _logger = logger;
        _storedCredentials = storedCredentials;
    }

    /// <summary>
    /// Vrai si la dernière clé d'hôte a été refusée (par l'utilisateur ou du fait
    /// d'une erreur de vérification). Doit être consulté <b>avant</b> d'appeler de nouveau
    /// <see cref="PrepareAsync"/>, qui le remet à faux.
    /// </summary>
    public bool HostKeyRejected { get; private set; }

    /// <summary>
    /// Construit les méthodes d'authentification (prompts possibles, donc sur le thread
    /// d'E/S) et calcule la <see cref="Renci.SshNet.ConnectionInfo"/>. Le scope possède les
    /// secrets et la clé privée : le disposer efface les octets sensibles.
    /// </summary>
    public async Task<SshAuthenticationScope> PrepareAsync(
        SshAuthenticationMode mode, string privateKeyPath, int connectTimeoutSeconds,
        CancellationToken token)
    {
        // Cleared first so a rejection from an earlier attempt is not reported for this one.
        HostKeyRejected = false;
        _token = token;

        var scope = new SshAuthenticationScope();
        try
        {
            // Building the methods may prompt, so the username is settled here rather than read
            // from the connection; it can come from the vault or from the password prompt when the
            // entry has none.
            var (username, methods) = await BuildAuthenticationAsync(mode, privateKeyPath, scope, token).ConfigureAwait(false);
            scope.Info = new ConnectionInfo(_connection.Host, _connection.Port, username, methods.ToArray())
            {
                // Délai appliqué à la négociation SSH (lecture de la bannière, échanges de
                // clés, authentification).
                Timeout = TimeSpan.FromSeconds(connectTimeoutSeconds),
                Encoding = Encoding.UTF8
            };
            return scope;
        }
        catch
        {
            // On any failure the scope is disposed before rethrowing, so secrets already copied
            // into it are cleared and the key file is released even though the caller never
            // receives the scope.
            scope.Dispose();
            throw;
        }
    }

    /// <summary>Attache le gestionnaire de clé d'hôte au client, avant la connexion.</summary>
    public void Attach(BaseClient client)
    {
        // Must be attached before Connect, because the key arrives during the handshake; Detach
        // unhooks the same handler.
        client.HostKeyReceived += OnHostKeyReceived;
    }

    /// <summary>Détache le gestionnaire de clé d'hôte du client, après la connexion.</summary>
    public void Detach(BaseClient client)
    {
        client.HostKeyReceived -= OnHostKeyReceived;
    }

    /// <summary>
    /// Description en français de l'échec de connexion, selon le type de l'exception
    /// remontée, plutôt qu'un message générique.
    /// </summary>
    internal static string DescribeFailure(Exception ex, ConnectionEntry connection,
                                            bool hostKeyRejected, string service = "SSH")
    {
        var target = $"{connection.Host}:{connection.Port}";
        // A host-key rejection takes precedence over the exception type, since refusing the key
        // surfaces as a generic connection error.
        if (hostKeyRejected)
            return $"Connexion interrompue : la clé d'hôte de {target} n'a pas été acceptée.";

        if (ex is SshAuthenticationException)
            return "Authentification refusée par le serveur (identifiant, mot de passe ou clé incorrects).";
        if (ex is SshPassPhraseNullOrEmptyException)
            return "La clé privée est protégée : une phrase secrète est nécessaire.";
        if (ex is SshOperationTimeoutException)
            return $"Délai de connexion dépassé ({target}).";
        if (ex is SocketException socket)
            return socket.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.NoData => $"Nom d'hôte introuvable : {connection.Host}.",
                SocketError.ConnectionRefused => $"Connexion refusée par {target} (aucun service SSH à l'écoute ?).",
                SocketError.TimedOut => $"Délai dépassé en tentant de joindre {target}.",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable => $"Hôte injoignable : {target}.",
                _ => $"Erreur réseau vers {target} ({socket.SocketErrorCode}).",
            };
        if (ex is SshConnectionException sshConnection)
            return $"Connexion {service} interrompue : {sshConnection.Message}";
        if (ex is FileNotFoundException or DirectoryNotFoundException)
            return "Fichier de clé privée introuvable.";
        if (ex is UnauthorizedAccessException)
            return "Accès refusé au fichier de clé privée.";
        // Propre exception du provider : son message, déjà rédigé, EST la cause.
        if (ex is ConnectionFailedException)
            return ex.Message;

        // Fallback for any other exception: the service name and raw message, so nothing is
        // silently swallowed.
        return $"Échec de la connexion {service} : {ex.Message}";
    }

    private async Task<(string Username, List<AuthenticationMethod> Methods)> BuildAuthenticationAsync(
        SshAuthenticationMode mode, string privateKeyPath, SshAuthenticationScope scope, CancellationToken token)
    {
        var username = _connection.Username;

        // Identifiants enregistrés d’abord : secret fourni par le coffre-fort (mot de passe
        // ou clé privée), sans prompt ; sinon on retombe sur le mode demandé.
        if (_storedCredentials is not null)
        {
            // The resolved credential is disposed at the end of this block, so every secret taken
            // from it is copied into the scope first.
            using var stored = await _storedCredentials.TryResolveAsync(_connection, token).ConfigureAwait(false);
            if (stored is not null)
            {
                // A username set on the connection wins over the stored one; the stored one only
                // fills a blank entry.
                username = string.IsNullOrWhiteSpace(username) ? stored.Username : username;
                EnsureUsername(username);

                if (stored.Kind == CredentialKind.SshPrivateKey && !stored.PrivateKey.IsEmpty)
                {
                    var keyFile = await LoadStoredKeyAsync(stored, scope, token).ConfigureAwait(false);
                    scope.KeyFile = keyFile;
                    return (username, [new PrivateKeyAuthenticationMethod(username, keyFile)]);
                }

                // A stored credential of another kind, or with an empty secret, falls through to
                // the requested mode below instead of failing.
                if (stored.Kind == CredentialKind.Password && !stored.Password.IsEmpty)
                {
                    // Encoded into an exactly sized array so the whole buffer is the password and
                    // can be zeroed by the scope; for example "héllo" gives 6 bytes, because é
                    // takes two.
                    var passwordBytes = new byte[Encoding.UTF8.GetByteCount(stored.Password)];
                    Encoding.UTF8.GetBytes(stored.Password, passwordBytes);
                    scope.Secrets.Add(passwordBytes);
                    return (username, [new PasswordAuthenticationMethod(username, passwordBytes)]);
                }
            }
        }

        switch (mode)
        {
            case SshAuthenticationMode.Password:
                {
                    using var secret = await _prompts.PromptCredentialAsync(new CredentialPromptRequest(
                        _connection.Name, _connection.Host, username,
                        AskUsername: string.IsNullOrWhiteSpace(username), SecretLabel: "Mot de passe", ConnectionId: _connection.Id),
                        token).ConfigureAwait(false) ?? throw new OperationCanceledException(token);
                    username = string.IsNullOrWhiteSpace(username) ? secret.Username : username;
                    EnsureUsername(username);

                    var passwordBytes = Encoding.UTF8.GetBytes(secret.Secret);
                    scope.Secrets.Add(passwordBytes);
                    return (username, [new PasswordAuthenticationMethod(username, passwordBytes)]);
                }

            case SshAuthenticationMode.PrivateKey:
                {
                    EnsureUsername(username);
                    var keyFile = await LoadPrivateKeyAsync(privateKeyPath, token).ConfigureAwait(false);
                    scope.KeyFile = keyFile;
                    return (username, [new PrivateKeyAuthenticationMethod(username, keyFile)]);
                }

            case SshAuthenticationMode.KeyboardInteractive:
                {
                    EnsureUsername(username);

                    var authentication = new KeyboardInteractiveAuthenticationMethod(username);
                    // The handler blocks the SSH.NET thread until the user answers, because the
                    // event expects the responses to be filled in before it returns.
                    authentication.AuthenticationPrompt += (_, e) => AnswerKeyboardInteractive(e, token);
                    return (username, [authentication]);
                }

            default:
                throw new ConnectionFailedException("Mode d'authentification SSH inconnu.");
        }
    }

    private static void EnsureUsername([NotNull] string? username)
    {
        if (string.IsNullOrWhiteSpace(username))
            throw new ConnectionFailedException(
                "Un nom d'utilisateur est requis : renseignez-le dans les propriétés de la connexion.");
    }

    private Task<PrivateKeyFile> LoadPrivateKeyAsync(string privateKeyPath, CancellationToken token)
    {
        // A null path becomes empty, which fails the existence check and gives the "not found"
        // message rather than an argument exception.
        var path = Environment.ExpandEnvironmentVariables(privateKeyPath ?? string.Empty);
        if (!File.Exists(path))
            throw new ConnectionFailedException($"Fichier de clé privée introuvable : {path}");

        return OpenKeyAsync(
            passphrase => passphrase is null
                ? new PrivateKeyFile(path)
                : new PrivateKeyFile(path, passphrase),
            Path.GetFileName(path), token);
    }

    private Task<PrivateKeyFile> LoadStoredKeyAsync(ResolvedCredential stored, SshAuthenticationScope scope,
                                                    CancellationToken token)
    {
        // Les octets déchiffrés du coffre-fort sont tenus par le scope (effacés au
        // Dispose).
        var keyBytes = stored.PrivateKey.ToArray();
        scope.Secrets.Add(keyBytes);
        // A stored passphrase is tried on the first, unprompted attempt; a passphrase typed later
        // replaces it.
        var storedPassphrase = stored.Passphrase.IsEmpty ? null : new string(stored.Passphrase);

        return OpenKeyAsync(
            passphrase =>
            {
                // A fresh read-only stream on every call, because each passphrase attempt parses
                // the key again from the start.
                using var keyStream = new MemoryStream(keyBytes, writable: false);
                var phrase = passphrase ?? storedPassphrase;
                return phrase is null
                    ? new PrivateKeyFile(keyStream)
                    : new PrivateKeyFile(keyStream, phrase);
            },
            "clé du coffre-fort", token);
    }

    /// <summary>
    /// Ouvre un fichier de clé privée. Une clé chiffrée déclenche la demande de sa
    /// phrase secrète ; une phrase refusée est redemandée (jusqu'à 3 essais) avec
    /// l'indication d'une phrase incorrecte.
    /// </summary>
    private async Task<PrivateKeyFile> OpenKeyAsync(Func<string?, PrivateKeyFile> open,
                                                    string keyName, CancellationToken token)
    {
        // First try without a passphrase; only an error typical of an encrypted key leads to the
        // prompt, while other errors propagate unchanged.
        try
        {
            return open(null);
        }
        catch (Exception ex) when (ex is SshPassPhraseNullOrEmptyException
                                   or SshException
                                   or CryptographicException)
        {
            // Clé chiffrée : on demande la phrase secrète.
        }

        string? message = null;
        // At most 3 prompts; after the third wrong passphrase the loop ends and the failure below
        // is raised.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            using var phrase = await _prompts.PromptCredentialAsync(new CredentialPromptRequest(
                _connection.Name,
                keyName,
                _connection.Username,
                AskUsername: false,
                SecretLabel: "Phrase secrète de la clé",
                Message: message), token).ConfigureAwait(false)
                ?? throw new OperationCanceledException(token);

            try
            {
                return open(new string(phrase.Secret));
            }
            catch (Exception ex) when (ex is SshException
                                       or CryptographicException
                                       or InvalidOperationException
                                       or ArgumentException)
            {
                _logger.LogInformation("Phrase secrète refusée pour la clé {KeyName}", keyName);
                // Shown on the next prompt so the user knows the previous passphrase was refused.
                message = "Phrase secrète incorrecte, veuillez réessayer.";
            }
        }

        throw new ConnectionFailedException(
            "Phrase secrète incorrecte : impossible de déchiffrer la clé privée.");
    }

    private void AnswerKeyboardInteractive(AuthenticationPromptEventArgs e, CancellationToken token)
    {
        var request = new KeyboardInteractiveRequest(
            _connection.Name,
            string.IsNullOrWhiteSpace(e.Instruction) ? null : e.Instruction,
            [.. e.Prompts.Select(p => new KeyboardInteractivePrompt(p.Request, p.IsEchoed))]);

        var responses = _prompts.PromptKeyboardInteractiveAsync(request, token).GetAwaiter().GetResult()
                        ?? throw new OperationCanceledException(token);

        // Stops at the shorter of the two lists, so extra answers are ignored and unanswered
        // prompts keep their default response.
        for (var i = 0; i < e.Prompts.Count && i < responses.Count; i++)
            e.Prompts[i].Response = responses[i];
    }

    private void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
    {
        try
        {
            var token = _token;
            var result = _hostKeys.CheckAsync(
                _connection.Host, _connection.Port, e.HostKeyName, e.FingerPrintSHA256, token)
                .GetAwaiter().GetResult();

            if (result.Status == HostKeyStatus.Trusted)
            {
                e.CanTrust = true;
                // Trusted keys are only marked as seen; KnownHostId is expected to be set
                // whenever the status is Trusted.
                _hostKeys.MarkSeenAsync(result.KnownHostId!.Value, token).GetAwaiter().GetResult();
                return;
            }

            if (result.Status == HostKeyStatus.Changed)
            {
                // A changed key is still offered to the user, with the previous fingerprint,
                // instead of being refused outright.
                _logger.LogWarning("Clé d'hôte MODIFIÉE pour {Host}:{Port} ({Algorithm})",
                    _connection.Host, _connection.Port, e.HostKeyName);
            }

            var decision = _prompts.ConfirmHostKeyAsync(new HostKeyPromptRequest(
                ConnectionName: _connection.Name,
                Host: _connection.Host,
                Port: _connection.Port,
                Algorithm: e.HostKeyName,
                FingerprintSha256: e.FingerPrintSHA256,
                Status: result.Status,
                PreviousFingerprintSha256: result.PreviousFingerprintSha256), token)
                .GetAwaiter().GetResult();

            // Seule l'acceptation avec enregistrement persiste l'empreinte ; un refus fait
            // échouer la connexion.
            if (decision == HostKeyDecision.AcceptAndSave)
            {
                _hostKeys.TrustAsync(
                    _connection.Host, _connection.Port, e.HostKeyName, e.FingerPrintSHA256, token)
                    .GetAwaiter().GetResult();
            }

            // Any decision other than Reject lets the connection go on, including accepting only
            // for this session without saving.
            e.CanTrust = decision != HostKeyDecision.Reject;
            HostKeyRejected = !e.CanTrust;
            _logger.LogInformation("Clé d'hôte {Algorithm} de {Host}:{Port} : {Decision}",
                e.HostKeyName, _connection.Host, _connection.Port, decision);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vérification de la clé d'hôte impossible");
            e.CanTrust = false;
            HostKeyRejected = true;
        }
    }
}

/// <summary>
/// Possède les secrets (octets UTF-8 du mot de passe, octets d'une clé du coffre-fort)
/// et la clé privée : <see cref="Dispose"/> efface les octets et libère la clé. Les
/// secrets restent accessibles tant que <see cref="Info"/> est utilisée : le scope ne doit
/// être disposé qu'après la fin du <c>Connect</c>.
/// </summary>
internal sealed class SshAuthenticationScope : IDisposable
{
    /// <summary>
    /// Each array is zeroed and then dropped on Dispose; callers add buffers here rather than
    /// keeping their own copies.
    /// </summary>
    public List<byte[]> Secrets { get; } = new();

    public ConnectionInfo? Info { get; set; }

    public PrivateKeyFile? KeyFile { get; set; }

    public void Dispose()
    {
        foreach (var secret in Secrets)
            Array.Clear(secret);
        Secrets.Clear();
        // Released after the byte buffers; KeyFile is set to null so a second Dispose does nothing
        // more.
        KeyFile?.Dispose();
        KeyFile = null;
    }
}
