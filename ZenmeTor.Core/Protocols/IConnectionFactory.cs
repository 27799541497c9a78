using System.Collections.Generic;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Core.Protocols;

/// <summary>Donne accès aux fournisseurs de protocole enregistrés.</summary>
public interface IConnectionFactory
{
    /// <summary>Protocoles pour lesquels un fournisseur est enregistré, triés.</summary>
    IReadOnlyCollection<ProtocolType> SupportedProtocols { get; }

    /// <summary>
    /// True only when a provider was registered for the protocol; GetProvider throws in exactly the
    /// other cases.
    /// </summary>
    bool IsSupported(ProtocolType protocol);

    /// <summary>Retourne le fournisseur du protocole.</summary>
    /// <exception cref="ProtocolNotSupportedException">Aucun fournisseur n'est enregistré pour ce protocole.</exception>
    IConnectionProvider GetProvider(ProtocolType protocol);

    /// <summary>Crée la session d'une connexion à partir de son paramétrage stocké.</summary>
    IConnectionSession CreateSession(ConnectionEntry connection);
}
