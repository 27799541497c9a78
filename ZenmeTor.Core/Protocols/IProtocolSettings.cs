using System.Collections.Generic;
using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Protocols;

/// <summary>Paramétrage spécifique à un protocole, sérialisé en JSON.</summary>
public interface IProtocolSettings
{
    /// <summary>
    /// Protocol the settings belong to.
    /// </summary>
    ProtocolType Protocol { get; }

    /// <summary>Retourne les anomalies éventuelles ; vide si valide.</summary>
    IReadOnlyList<string> Validate();
}
