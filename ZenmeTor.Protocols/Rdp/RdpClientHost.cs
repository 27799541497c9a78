/*
 * Hosts the native Remote Desktop ActiveX control in Windows Forms and relays its COM events as
 * one .NET event. RdpClientHost has AxHost create the control from its CLSID; when AxHost asks for
 * a sink, it finds the control's connection point for the events interface and advises
 * RdpEventSink, keeping the cookie until DetachSink unadvises it. RdpEventSink turns each
 * dispinterface callback into an RdpEvent value plus one integer code. Disposal disconnects a live
 * session before the base class releases the control.
 */
using System.Runtime.InteropServices;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Récepteur des événements émis par le contrôle Bureau à distance natif.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RdpEventSink : IMsTscAxEvents
{
    /// <summary>
    /// The integer is the control's discReason, errorCode, warningCode or lError, and 0 for
    /// callbacks that carry no code.
    /// </summary>
    public event Action<RdpEvent, int>? Raised;
    public void OnConnecting() => Raised?.Invoke(RdpEvent.Connecting, 0);
    public void OnConnected() => Raised?.Invoke(RdpEvent.Connected, 0);
    public void OnLoginComplete() => Raised?.Invoke(RdpEvent.LoginComplete, 0);
    public void OnDisconnected(int discReason) => Raised?.Invoke(RdpEvent.Disconnected, discReason);
    public void OnEnterFullScreenMode() => Raised?.Invoke(RdpEvent.EnterFullScreen, 0);
    public void OnLeaveFullScreenMode() => Raised?.Invoke(RdpEvent.LeaveFullScreen, 0);
    public void OnFatalError(int errorCode) => Raised?.Invoke(RdpEvent.FatalError, errorCode);
    public void OnWarning(int warningCode) => Raised?.Invoke(RdpEvent.Warning, warningCode);
    /// <summary>
    /// Width and height are not forwarded; subscribers receive 0 for this event.
    /// </summary>
    public void OnRemoteDesktopSizeChange(int width, int height) => Raised?.Invoke(RdpEvent.RemoteDesktopSizeChange, 0);
    public void OnLogonError(int lError) => Raised?.Invoke(RdpEvent.LogonError, lError);
    public void OnAutoReconnected() => Raised?.Invoke(RdpEvent.AutoReconnected, 0);
}

/// <summary>
/// Hôte Windows Forms autour du contrôle COM natif Bureau à distance Windows (RDP).
/// </summary>
public sealed class RdpClientHost : System.Windows.Forms.AxHost
{
    // IID de l'interface d'événements du contrôle Bureau à distance.
    private static readonly Guid EventsIid = new("336d5562-efa8-482e-8cb3-c5c0fc7a7db6");

    private System.Runtime.InteropServices.ComTypes.IConnectionPoint? _connectionPoint;
    /// <summary>
    /// A cookie of 0 means the sink is not advised, and DetachSink then skips Unadvise.
    /// </summary>
    private int _cookie;

    public RdpEventSink RdpEvents { get; } = new();

    public RdpClientHost() : base("a0c63c30-f08d-4ab4-907c-34905d770c7d")
    {
    }

    public bool IsOcxCreated => GetOcx() is not null;
    /// <summary>
    /// The result is dynamic, so member calls are late-bound through IDispatch; it throws until the
    /// control exists.
    /// </summary>
    public dynamic Client => GetOcx() ?? throw new InvalidOperationException("Le contrôle Bureau à distance n'est pas encore créé.");
    /// <summary>
    /// Returns 0 when no control exists, so this check never throws.
    /// </summary>
    public int ConnectionState => IsOcxCreated ? (int)Client.Connected : 0;

    protected override void CreateSink()
    {
        try
        {
            if (GetOcx() is System.Runtime.InteropServices.ComTypes.IConnectionPointContainer container)
            {
                // Copied to a local because a static readonly field cannot be passed by ref.
                var iid = EventsIid;
                container.FindConnectionPoint(ref iid, out var point);
                point.Advise(RdpEvents, out _cookie);
                _connectionPoint = point;
            }
        }
        catch (COMException)
        {
            // If the lookup or Advise fails, the control runs without events.
            _cookie = 0;
        }
    }

    protected override void DetachSink()
    {
        if (_connectionPoint is not null && _cookie != 0)
        {
            // Unadvise failures are swallowed so the state below is always cleared.
            try { _connectionPoint.Unadvise(_cookie); }
            catch (COMException) { }
        }
        _cookie = 0;
        _connectionPoint = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && IsOcxCreated)
        {
            // Disconnects first, while the control still exists; a COMException here does not
            // block base disposal.
            try { if (ConnectionState != 0) Client.Disconnect(); }
            catch (COMException) { }
        }
        base.Dispose(disposing);
    }
}

/// <summary>Événements du contrôle relayés par <see cref="RdpEventSink"/>.</summary>
public enum RdpEvent
{
    Connecting,
    Connected,
    LoginComplete,
    Disconnected,
    EnterFullScreen,
    LeaveFullScreen,
    FatalError,
    Warning,
    RemoteDesktopSizeChange,
    LogonError,
    AutoReconnected,
}

/// <summary>
/// Interface d'événements (dispinterface) du contrôle Bureau à distance, réduite aux événements
/// que la session écoute ; le contrôle appelle chaque méthode par son DISPID.
/// </summary>
[ComImport]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    /// <summary>
    /// The control dispatches by DispId alone, so these numbers must match its own.
    /// </summary>
    [DispId(1)] void OnConnecting();
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(5)] void OnEnterFullScreenMode();
    [DispId(6)] void OnLeaveFullScreenMode();
    [DispId(10)] void OnFatalError(int errorCode);
    [DispId(11)] void OnWarning(int warningCode);
    [DispId(12)] void OnRemoteDesktopSizeChange(int width, int height);
    [DispId(22)] void OnLogonError(int lError);
    [DispId(33)] void OnAutoReconnected();
}
