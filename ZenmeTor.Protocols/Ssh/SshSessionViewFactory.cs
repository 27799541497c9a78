using System.Windows;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.Terminal;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>Fabrique le terminal des sessions SSH.</summary>
public sealed class SshSessionViewFactory : ISessionViewFactory
{
    private readonly TerminalHostOptions _options;

    /// <summary>Crée la fabrique avec les emplacements du terminal enregistrés par l'application.</summary>
    public SshSessionViewFactory(TerminalHostOptions options)
    {
        _options = options;
    }

    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Ssh;

    /// <inheritdoc />
    public FrameworkElement CreateView(IConnectionSession session)
    {
        if (session is not SshSession ssh)
        {
            throw new ArgumentException("Session SSH attendue.", nameof(session));
        }

        return new TerminalView(ssh, _options);
    }
}
