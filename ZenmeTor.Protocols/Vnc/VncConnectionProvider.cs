/*
 * Describes VNC to the rest of the application: its name, its default port, the lack of suspend
 * support, and its settings type, which it creates, serializes and deserializes through
 * VncSettings. CreateSession checks that the settings really are VNC settings and builds a
 * VncSession that receives the prompts, logger factory and credential resolver held here.
 */
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>
/// Fournit une session VNC à partir d'une configuration.
/// </summary>
public sealed class VncConnectionProvider : IConnectionProvider
{
    private readonly IConnectionPrompts _prompts;
    private readonly StoredCredentialResolver _storedCredentials;
    private readonly ILoggerFactory _loggerFactory;

    public VncConnectionProvider(
        IConnectionPrompts prompts,
        StoredCredentialResolver storedCredentials,
        ILoggerFactory loggerFactory)
    {
        _prompts = prompts;
        _storedCredentials = storedCredentials;
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Vnc;

    /// <inheritdoc />
    public string DisplayName => "VNC";

    /// <inheritdoc />
    public int DefaultPort => ProtocolDefaults.GetDefaultPort(ProtocolType.Vnc);

    /// <inheritdoc />
    public bool SupportsSuspend => false;

    /// <inheritdoc />
    public IProtocolSettings CreateDefaultSettings() => new VncSettings();

    /// <inheritdoc />
    public IProtocolSettings DeserializeSettings(string? json) => VncSettings.Deserialize(json);

    /// <inheritdoc />
    public string SerializeSettings(IProtocolSettings settings)
    {
        // Settings produced by another protocol's provider are rejected with ArgumentException
        // instead of being cast.
        if (settings is not VncSettings vnc)
        {
            throw new ArgumentException("Paramètres VNC attendus.", nameof(settings));
        }

        return vnc.Serialize();
    }

    /// <inheritdoc />
    public IConnectionSession CreateSession(ConnectionEntry connection, IProtocolSettings settings)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The same type check as in SerializeSettings, done after the null check on the
        // connection.
        if (settings is not VncSettings vnc)
        {
            throw new ArgumentException("Paramètres VNC attendus.", nameof(settings));
        }

        // Each call builds a new session. The provider is registered as a singleton, so every VNC
        // session it creates shares these prompts, this logger factory and this resolver.
        return new VncSession(connection, vnc, _prompts, _loggerFactory, _storedCredentials);
    }
}
