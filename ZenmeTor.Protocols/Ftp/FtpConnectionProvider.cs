/*
 * Builds FTP and FTPS sessions for one protocol variant fixed at construction, and rejects any
 * other protocol. Settings arrive as IProtocolSettings and must be FtpSettings to be serialized or
 * to create a session. Default settings and deserialization both take the provider's variant.
 * CreateSession overwrites the protocol in the given settings with the provider's own, then hands
 * the session the prompts, trust store, stored credentials and a new logger.
 */
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Ftp;

/// <summary>
/// Fournisseur de connexions FTP et FTPS : paramètres typés
/// (<see cref="FtpSettings"/>), session concrète (<see cref="FtpSession"/>).
/// </summary>
public sealed class FtpConnectionProvider : IConnectionProvider
{
    private readonly IConnectionPrompts _prompts;
    private readonly HostKeyVerifier _trustStore;
    private readonly StoredCredentialResolver _storedCredentials;
    private readonly ILoggerFactory _loggerFactory;

    /// <param name="protocol">
    /// Variante du fournisseur : <see cref="ProtocolType.Ftp"/> (FTP simple) ou
    /// <see cref="ProtocolType.Ftps"/> (FTP sur TLS).
    /// </param>
    public FtpConnectionProvider(
        ProtocolType protocol,
        IConnectionPrompts prompts,
        HostKeyVerifier trustStore,
        StoredCredentialResolver storedCredentials,
        ILoggerFactory loggerFactory)
    {
        // Only Ftp and Ftps pass; any other value throws before any field is set.
        if (protocol is not (ProtocolType.Ftp or ProtocolType.Ftps))
        {
            throw new ArgumentOutOfRangeException(
                nameof(protocol), protocol, "FTP ou FTPS attendu.");
        }

        Protocol = protocol;
        _prompts = prompts;
        _trustStore = trustStore;
        _storedCredentials = storedCredentials;
        _loggerFactory = loggerFactory;
    }

    public ProtocolType Protocol { get; }

    public string DisplayName => Protocol == ProtocolType.Ftps
        ? "FTPS (FTP sur TLS)"
        : "FTP";

    /// <summary>
    /// The port comes from ProtocolDefaults for this provider's variant.
    /// </summary>
    public int DefaultPort => ProtocolDefaults.GetDefaultPort(Protocol);

    public bool SupportsSuspend => false;

    public IProtocolSettings CreateDefaultSettings() => new FtpSettings { Protocol = Protocol };

    /// <summary>
    /// The JSON may be null; the provider's variant is passed with it.
    /// </summary>
    public IProtocolSettings DeserializeSettings(string? json)
        => FtpSettings.Deserialize(json, Protocol);

    public string SerializeSettings(IProtocolSettings settings)
    {
        // A null argument also throws here, since null never matches a type pattern.
        if (settings is not FtpSettings ftp)
        {
            throw new ArgumentException("Paramètres FTP attendus.", nameof(settings));
        }

        return ftp.Serialize();
    }

    public IConnectionSession CreateSession(ConnectionEntry connection, IProtocolSettings settings)
    {
        ArgumentNullException.ThrowIfNull(connection);

        if (settings is not FtpSettings ftp)
        {
            throw new ArgumentException("Paramètres FTP attendus.", nameof(settings));
        }

        // Le protocole de la connexion fait foi (FTP ou FTPS selon la variante enregistrée).
        ftp.Protocol = Protocol;

        // Each call builds a new session with its own logger from the shared factory.
        return new FtpSession(
            connection,
            ftp,
            _prompts,
            _trustStore,
            _loggerFactory.CreateLogger<FtpSession>(),
            _storedCredentials);
    }
}
