/*
 * Registers SFTP as a connection type. It exposes the protocol's identity, display name and
 * default port, reports that sessions cannot be suspended, and converts settings between JSON and
 * SftpSettings. CreateSession builds an SftpSession from a connection entry and its settings. It
 * passes along the prompts, host-key verifier and stored-credential resolver held since
 * construction, plus a logger made from the factory. Serializing settings or creating a session
 * requires an SftpSettings instance; anything else, null included, raises ArgumentException.
 */
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Core.Security;
using Microsoft.Extensions.Logging;

namespace ZenmeTor.Protocols.Sftp;

/// <summary>
/// Type de connexion SFTP : transfert de fichiers uniquement (réutilise le protocole SSH).
/// </summary>
public sealed class SftpConnectionProvider : IConnectionProvider
{
    private readonly IConnectionPrompts _prompts;
    private readonly HostKeyVerifier _hostKeys;
    private readonly StoredCredentialResolver _storedCredentials;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>Crée le fournisseur.</summary>
    public SftpConnectionProvider(IConnectionPrompts prompts, HostKeyVerifier hostKeys,
        StoredCredentialResolver storedCredentials, ILoggerFactory loggerFactory)
    {
        _prompts = prompts;
        _hostKeys = hostKeys;
        _storedCredentials = storedCredentials;
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Sftp;

    /// <inheritdoc />
    public string DisplayName => "SFTP (transfert de fichiers SSH)";

    /// <inheritdoc />
    public int DefaultPort => ProtocolDefaults.GetDefaultPort(Protocol);

    /// <inheritdoc />
    public bool SupportsSuspend => false;

    /// <inheritdoc />
    public IProtocolSettings CreateDefaultSettings() => new SftpSettings();

    /// <inheritdoc />
    public IProtocolSettings DeserializeSettings(string? json) => SftpSettings.Deserialize(json);

    /// <inheritdoc />
    public string SerializeSettings(IProtocolSettings settings) =>
        (settings as SftpSettings
         ?? throw new ArgumentException("Paramètres SFTP attendus.", nameof(settings))).Serialize();

    /// <inheritdoc />
    public IConnectionSession CreateSession(ConnectionEntry connection, IProtocolSettings? settings)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // A null settings value falls through the "as" cast to the throw, so callers must pass
        // real settings (from CreateDefaultSettings or DeserializeSettings) even though the
        // parameter is nullable.
        var sftpSettings = settings as SftpSettings
                           ?? throw new ArgumentException("Paramètres SFTP attendus.", nameof(settings));
        // Every session built here receives the same injected prompt, host-key and credential
        // instances, but a logger created for that call.
        return new SftpSession(connection, sftpSettings, _prompts, _hostKeys,
            _loggerFactory.CreateLogger<SftpSession>(), _storedCredentials);
    }
}
