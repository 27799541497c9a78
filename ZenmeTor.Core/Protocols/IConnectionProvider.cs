using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Core.Protocols;

/// <summary>Fournisseur d'un module de protocole.</summary>
public interface IConnectionProvider
{
    /// <summary>
    /// Key used by the factory to route connections; must be unique among registered providers.
    /// </summary>
    ProtocolType Protocol { get; }

    string DisplayName { get; }

    /// <summary>
    /// Port offered for a new connection of this protocol.
    /// </summary>
    int DefaultPort { get; }

    /// <summary>Indique si le module sait suspendre une session active sans la fermer.</summary>
    bool SupportsSuspend { get; }

    /// <summary>Crée un paramétrage par défaut.</summary>
    IProtocolSettings CreateDefaultSettings();

    /// <summary>Désérialise un paramétrage stocké en base.</summary>
    IProtocolSettings DeserializeSettings(string? json);

    /// <summary>Sérialise un paramétrage pour le stockage.</summary>
    string SerializeSettings(IProtocolSettings settings);

    /// <summary>Crée la session du module (non encore démarrée).</summary>
    IConnectionSession CreateSession(ConnectionEntry connection, IProtocolSettings settings);
}
