using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using Microsoft.Extensions.Logging;
using System;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>Fournisseur du protocole SSH : crée des sessions SSH et des paramètres par défaut.</summary>
public sealed class SshConnectionProvider : IConnectionProvider
{
    /// <summary>
    /// Shared by every session this provider creates; each session receives the same prompt,
    /// host-key and vault services.
    /// </summary>
    private IConnectionPrompts _prompts;
    private HostKeyVerifier _hostKeys;
    private StoredCredentialResolver _storedCredentials;
    private ILoggerFactory _loggerFactory;

    /// <summary>Initialise une nouvelle instance de <see cref="SshConnectionProvider"/>.</summary>
    public SshConnectionProvider(IConnectionPrompts prompts, HostKeyVerifier hostKeys,
                                 StoredCredentialResolver storedCredentials, ILoggerFactory loggerFactory)
    {
        _prompts = prompts;
        _hostKeys = hostKeys;
        _storedCredentials = storedCredentials;
        _loggerFactory = loggerFactory;
    }

    /// <summary>Protocole géré par ce fournisseur (SSH).</summary>
    public ProtocolType Protocol => ProtocolType.Ssh;

    /// <summary>Nom affiché du protocole.</summary>
    public string DisplayName => "SSH";

    /// <summary>Port par défaut du protocole.</summary>
    public int DefaultPort => ProtocolDefaults.GetDefaultPort(ProtocolType.Ssh);

    /// <summary>SSH ne prend pas en charge la suspension : toujours <c>false</c>.</summary>
    public bool SupportsSuspend => false;

    /// <summary>Crée les paramètres SSH par défaut.</summary>
    public IProtocolSettings CreateDefaultSettings() => new SshSettings();

    /// <summary>Désérialise des paramètres SSH depuis du JSON.</summary>
    public IProtocolSettings DeserializeSettings(string? json) => SshSettings.Deserialize(json);

    /// <summary>Sérialise des paramètres SSH en JSON.</summary>
    public string SerializeSettings(IProtocolSettings settings)
    {
        // Only SshSettings is accepted, so settings from another protocol fail here instead of
        // being serialized in the wrong format.
        if (settings is not SshSettings ssh)
            throw new ArgumentException("Paramètres SSH attendus.", nameof(settings));
        return ssh.Serialize();
    }

    /// <summary>Crée une session SSH pour la connexion et les paramètres donnés.</summary>
    public IConnectionSession CreateSession(ConnectionEntry connection, IProtocolSettings settings)
    {
        // Each call builds a new session with its own logger, so sessions share no connection
        // state through the provider.
        ArgumentNullException.ThrowIfNull(connection);
        if (settings is not SshSettings ssh)
            throw new ArgumentException("Paramètres SSH attendus.", nameof(settings));
        return new SshSession(connection, ssh, _prompts, _hostKeys,
            _loggerFactory.CreateLogger<SshSession>(), _storedCredentials);
    }
}
