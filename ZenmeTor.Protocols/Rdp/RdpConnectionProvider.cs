/*
 * Registers RDP as a connection protocol and decides which session class serves a connection.
 * Settings are created, read and written as RdpSettings JSON. CreateSession checks the settings
 * type and, from LaunchMode, builds either an RdpExternalSession that runs mstsc or an RdpSession
 * for the embedded control, each with its own typed logger.
 */
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Fournit une session RDP : contrôle intégré à l'onglet ou client mstsc, selon le mode de
/// lancement des paramètres.
/// </summary>
public sealed class RdpConnectionProvider : IConnectionProvider
{
    /// <summary>
    /// The prompts and the stored-credential resolver are handed only to the embedded session; the
    /// external session receives neither.
    /// </summary>
    private readonly IConnectionPrompts _prompts;
    private readonly StoredCredentialResolver _storedCredentials;
    private readonly ILoggerFactory _loggerFactory;

    public RdpConnectionProvider(
        IConnectionPrompts prompts,
        StoredCredentialResolver storedCredentials,
        ILoggerFactory loggerFactory)
    {
        _prompts = prompts;
        _storedCredentials = storedCredentials;
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Rdp;

    /// <inheritdoc />
    public string DisplayName => "Bureau à distance (RDP)";

    /// <inheritdoc />
    public int DefaultPort => ProtocolDefaults.GetDefaultPort(ProtocolType.Rdp);

    /// <inheritdoc />
    public bool SupportsSuspend => false;

    /// <inheritdoc />
    public IProtocolSettings CreateDefaultSettings() => new RdpSettings();

    /// <inheritdoc />
    public IProtocolSettings DeserializeSettings(string? json) => RdpSettings.Deserialize(json);

    /// <inheritdoc />
    public string SerializeSettings(IProtocolSettings settings) =>
        (settings as RdpSettings
         ?? throw new ArgumentException("Paramètres RDP attendus.", nameof(settings))).Serialize();

    /// <inheritdoc />
    public IConnectionSession CreateSession(ConnectionEntry connection, IProtocolSettings settings)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Any other settings type, null included, is rejected with ArgumentException instead of
        // falling back to default RdpSettings.
        var rdp = settings as RdpSettings
                  ?? throw new ArgumentException("Paramètres RDP attendus.", nameof(settings));

        // Only External selects mstsc; Embedded, and any other enum value read from stored JSON,
        // goes to RdpSession.
        return rdp.LaunchMode == RdpLaunchMode.External
            ? new RdpExternalSession(connection, rdp, _loggerFactory.CreateLogger<RdpExternalSession>())
            : new RdpSession(connection, rdp, _prompts, _loggerFactory.CreateLogger<RdpSession>(), _storedCredentials);
    }
}
