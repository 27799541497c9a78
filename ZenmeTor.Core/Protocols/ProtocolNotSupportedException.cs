/*
 * Raised when no module handles a protocol. Only the protocol-taking constructor sets Protocol;
 * the other constructors leave it null.
 */
using System;
using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Protocols;

/// <summary>Levée quand aucun module n'est enregistré pour un protocole.</summary>
public sealed class ProtocolNotSupportedException : Exception
{
    public ProtocolNotSupportedException()
    {
    }

    public ProtocolNotSupportedException(string message)
        : base(message)
    {
    }

    public ProtocolNotSupportedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// The message uses the short name, so Ssh shows as "SSH", and an unnamed value falls back to
    /// ToString().
    /// </summary>
    public ProtocolNotSupportedException(ProtocolType protocol)
        : base($"Aucun module n'est disponible pour le protocole {ProtocolDefaults.GetShortName(protocol)}.")
    {
        Protocol = protocol;
    }

    public ProtocolType? Protocol { get; }
}
