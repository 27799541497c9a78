/*
 * Turns a VNC session into its WPF view, building a new VncView on every call and rejecting any
 * other session type with ArgumentException.
 */
using System.Windows;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>
/// Fabrique les vues des sessions VNC.
/// </summary>
public sealed class VncSessionViewFactory : ISessionViewFactory
{
    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Vnc;

    /// <inheritdoc />
    public FrameworkElement CreateView(IConnectionSession session)
    {
        if (session is not VncSession vnc)
        {
            throw new ArgumentException("Session VNC attendue.", nameof(session));
        }

        return new VncView(vnc);
    }
}
