using System.Windows;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Fabrique les vues des sessions RDP : le contrôle intégré, ou le renvoi vers la fenêtre mstsc.
/// </summary>
public sealed class RdpSessionViewFactory : ISessionViewFactory
{
    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Rdp;

    /// <inheritdoc />
    public FrameworkElement CreateView(IConnectionSession session) => session switch
    {
        RdpSession embedded => new RdpView(embedded),
        RdpExternalSession external => new RdpExternalView(external),
        _ => throw new ArgumentException("Session RDP attendue.", nameof(session)),
    };
}
