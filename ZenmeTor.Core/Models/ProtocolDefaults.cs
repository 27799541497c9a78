using System;
using System.Collections.Generic;

namespace ZenmeTor.Core.Models;

/// <summary>Valeurs par défaut des protocoles.</summary>
public static class ProtocolDefaults
{
    /// <summary>
    /// Port TCP par défaut d'un protocole.
    /// </summary>
    /// <remarks>
    /// <see cref="ProtocolType.Ssh"/> et <see cref="ProtocolType.Sftp"/> partagent 22 ;
    /// <see cref="ProtocolType.Ftp"/> et <see cref="ProtocolType.Ftps"/> partagent 21.
    /// </remarks>
    public static int GetDefaultPort(ProtocolType protocol)
    {
        // Undefined enum values throw instead of returning a port.
        return protocol switch
        {
            ProtocolType.Rdp => 3389,
            ProtocolType.Ssh => 22,
            ProtocolType.Sftp => 22,
            ProtocolType.Vnc => 5900,
            ProtocolType.Ftp => 21,
            ProtocolType.Ftps => 21,
            _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol, "Protocole inconnu."),
        };
    }

    /// <summary>
    /// Unlike GetDefaultPort, unknown values fall back to their numeric text instead of throwing.
    /// </summary>
    public static string GetShortName(ProtocolType protocol)
    {
        return protocol switch
        {
            ProtocolType.Rdp => "RDP",
            ProtocolType.Ssh => "SSH",
            ProtocolType.Sftp => "SFTP",
            ProtocolType.Vnc => "VNC",
            ProtocolType.Ftp => "FTP",
            ProtocolType.Ftps => "FTPS",
            _ => protocol.ToString(),
        };
    }

    /// <summary>
    /// Every defined enum member, in value order.
    /// </summary>
    public static IReadOnlyList<ProtocolType> All { get; } = Enum.GetValues<ProtocolType>();
}
