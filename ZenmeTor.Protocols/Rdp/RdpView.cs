using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using Microsoft.Extensions.Logging;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Vue intégrée d'une session RDP : héberge le contrôle Bureau à distance dans un
/// <see cref="WindowsFormsHost"/>. Le contrôle est rattaché à la session dès que son
/// ActiveX est créé, et la surface est resynchronisée à chaque redimensionnement ou
/// retour à la visibilité.
/// </summary>
internal sealed class RdpView : UserControl, IDisposable
{
    private readonly RdpSession _session;
    private readonly WindowsFormsHost _formsHost;
    private readonly RdpClientHost _client;
    private bool _disposed;

    public RdpView(RdpSession session)
    {
        _session = session;

        // Focusable=false : le conteneur WPF ne prend pas le focus lui-même,
        // celui-ci revient au contrôle hébergé.
        Background = Brushes.Black;
        Focusable = false;

        // Fill docking makes the ActiveX surface follow the host size, so each host resize also
        // reaches the session.
        _client = new RdpClientHost { Dock = System.Windows.Forms.DockStyle.Fill };
        _client.HandleCreated += OnClientHandleCreated;
        // The session is told about every client resize so its remote surface can follow the
        // embedded control's size.
        _client.Resize += (_, _) => _session.NotifySurfaceResized();

        _formsHost = new WindowsFormsHost
        {
            Child = _client,
            Background = Brushes.Black,
        };
        Content = _formsHost;

        // Ré-assert le focus RDP quand l'onglet redevient visible (changement
        // d'onglet ou première apparition).
        IsVisibleChanged += (_, e) =>
        {
            // The handle check prevents focusing a control before it exists; after Dispose the
            // client is gone, so the flag stops any late visibility change from touching it.
            if (e.NewValue is true && !_disposed && _client.IsHandleCreated)
            {
                // Décalage d'un tour de dispatcher avant de donner le focus au contrôle.
                Dispatcher.BeginInvoke(() => _client.Focus());

                // Ré-assert aussi la surface à la visibilité.
                _session.NotifySurfaceResized();
            }
        };
    }

    /// <summary>
    /// Idempotent: a second call returns early. The child is detached from the host before either
    /// is disposed so the host never holds a disposed control.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _client.HandleCreated -= OnClientHandleCreated;
        _formsHost.Child = null;
        _client.Dispose();
        _formsHost.Dispose();
    }

    /// <summary>
    /// A handle can exist before the ActiveX is created; the session is attached only once the OCX
    /// is ready.
    /// </summary>
    private void OnClientHandleCreated(object? sender, EventArgs e)
    {
        if (_client.IsOcxCreated)
            _session.AttachHost(_client);
    }
}
