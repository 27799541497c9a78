using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>
/// Tunnel TCP local : le port <see cref="LocalPort"/> de 127.0.0.1 est relayé par le serveur SSH
/// vers <see cref="RemoteHost"/>:<see cref="RemotePort"/>.
/// </summary>
public sealed record SshTunnel(int LocalPort, string RemoteHost, int RemotePort)
{
    /// <summary>
    /// Lit un tunnel au format <c>portLocal:hôteDistant:portDistant</c>. L'hôte est pris entre le
    /// premier et le dernier deux-points, ce qui admet une adresse IPv6 (<c>8080:::1:80</c>).
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out SshTunnel? tunnel)
    {
        tunnel = null;
        var first = text?.IndexOf(':') ?? -1;
        var last = text?.LastIndexOf(':') ?? -1;
        if (text is null || first <= 0 || last <= first + 1)
        {
            return false;
        }

        var host = text[(first + 1)..last].Trim();
        if (!TryParsePort(text[..first], out var localPort)
            || !TryParsePort(text[(last + 1)..], out var remotePort)
            || host.Length == 0)
        {
            return false;
        }

        tunnel = new SshTunnel(localPort, host, remotePort);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{LocalPort}:{RemoteHost}:{RemotePort}");

    private static bool TryParsePort(string text, out int port) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)
        && port is > 0 and <= 65535;
}
