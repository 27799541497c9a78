/*
 * Runs one RDP session by driving the ActiveX client held by an RdpClientHost and reporting
 * progress through SessionState changes. ConnectAsync takes a stored credential that has a
 * password, or prompts for one, then waits for AttachHost to supply the host. It configures the
 * control on the host's UI thread and calls Connect. It then awaits a completion source that
 * OnRdpEvent settles on login, fatal error or disconnect. DisconnectAsync waits on a second
 * completion source for up to ten seconds. A debounce timer and the full-screen events keep the
 * remote resolution matched to the surface or screen, falling back to smart sizing when the server
 * refuses dynamic resizing.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>Session RDP pilotée au-dessus du contrôle ActiveX MsRdpClient.</summary>
internal sealed class RdpSession : IConnectionSession, IFullScreenSession
{
    /// <summary>
    /// These three reason codes get fixed messages in DescribeDisconnect, and reason 1 also makes
    /// HandleDisconnected cancel a pending connect instead of failing it.
    /// </summary>
    private const int DisconnectReasonLocal = 1;
    private const int DisconnectReasonRemoteByUser = 2;
    private const int DisconnectReasonByServer = 3;

    private readonly RdpSettings _settings;
    private readonly IConnectionPrompts _prompts;
    private readonly ILogger _logger;
    private readonly StoredCredentialResolver? _storedCredentials;
    /// <summary>
    /// AttachHost completes this once, so a ConnectAsync started before the control exists waits
    /// here until it is attached; asynchronous continuations keep that wait from resuming inside
    /// AttachHost.
    /// </summary>
    private readonly TaskCompletionSource<RdpClientHost> _hostReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// This timer debounces resizes: each NotifySurfaceResized restarts the 350 ms interval, so a
    /// burst of resizes gives one ApplyDisplaySize after the last one.
    /// </summary>
    private readonly System.Windows.Forms.Timer _resizeTimer = new() { Interval = 350 };
    private RdpClientHost? _host;
    /// <summary>
    /// This field is set only while ConnectAsync waits for login. Its null check in
    /// HandleDisconnected tells a failed connect apart from the loss of an established session.
    /// </summary>
    private TaskCompletionSource? _connectCompletion;
    /// <summary>
    /// DisconnectAsync sets this, and HandleDisconnected completes it, or TryDisconnect does when
    /// the control reports no connection.
    /// </summary>
    private TaskCompletionSource? _disconnectCompletion;
    private bool _loggedIn;
    /// <summary>
    /// Once this is set, HandleDisconnected cancels a pending connect and drops the message of the
    /// Disconnected state; ConnectAsync clears it again.
    /// </summary>
    private bool _userDisconnect;
    /// <summary>
    /// This flag is latched by the first COMException from UpdateSessionDisplaySettings and never
    /// cleared, so later resizes are skipped and full screen scales the picture instead.
    /// </summary>
    private bool _dynamicResizeUnsupported;
    private bool _isFullScreen;
    /// <summary>
    /// This records smart sizing switched on by this class rather than by the settings, so that
    /// leaving full screen can switch it off again.
    /// </summary>
    private bool _temporarySmartSizing;
    private bool _disposed;

    public Guid Id { get; } = Guid.NewGuid();

    public RdpSession(
        ConnectionEntry connection,
        RdpSettings settings,
        IConnectionPrompts prompts,
        ILogger logger,
        StoredCredentialResolver? storedCredentials = null)
    {
        Connection = connection;
        _settings = settings;
        _prompts = prompts;
        _logger = logger;
        _storedCredentials = storedCredentials;
        // The handler stops the timer before resizing, so it fires once per burst instead of every
        // 350 ms.
        _resizeTimer.Tick += (_, _) =>
        {
            _resizeTimer.Stop();
            ApplyDisplaySize();
        };
    }

    public ConnectionEntry Connection { get; }

    public ProtocolType Protocol => ProtocolType.Rdp;

    public SessionState State { get; private set; }

    public bool SupportsSuspend => false;

    public bool CanToggleFullScreen => State == SessionState.Connected && _host is not null;

    internal RdpSettings Settings => _settings;

    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    internal void AttachHost(RdpClientHost host)
    {
        // Only the first host is kept; later calls return before subscribing again or completing
        // _hostReady.
        if (_host is not null)
        {
            return;
        }

        _host = host;
        host.RdpEvents.Raised += OnRdpEvent;
        _hostReady.TrySetResult(host);
    }

    internal void NotifySurfaceResized()
    {
        // Resizes before login, in full screen or without surface following are ignored;
        // full-screen changes resize directly in OnFullScreenChanged.
        if (FollowsSurface && _loggedIn && !_isFullScreen)
        {
            _resizeTimer.Stop();
            _resizeTimer.Start();
        }
    }

    /// <summary>
    /// With smart sizing on, the control scales a fixed desktop, so only viewport-adaptive mode
    /// without it resizes the remote desktop.
    /// </summary>
    private bool FollowsSurface =>
        _settings.ResolutionMode == RdpResolutionMode.ViewportAdaptive && !_settings.SmartSizing;

    internal static (uint Width, uint Height) ComputeDisplaySize(
        bool fullScreen,
        Rectangle screenBounds,
        Size surface)
    {
        // The width is rounded down to an even number and both sides are clamped to 200..8192; a
        // 1367×150 surface gives 1366×200, and a 10000-pixel-wide screen gives 8192.
        Size target = fullScreen ? screenBounds.Size : surface;

        uint width = (uint)Math.Clamp(target.Width & ~1, 200, 8192);
        uint height = (uint)Math.Clamp(target.Height, 200, 8192);
        return (width, height);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        SetState(SessionState.Connecting, $"Connexion RDP en cours pour {Connection.Host}…");
        // A reconnect after the user's disconnect reports later disconnects with their reason again.
        _userDisconnect = false;

        using ResolvedCredential? storedCredential =
            _storedCredentials is null ? null : await _storedCredentials.TryResolveAsync(Connection, cancellationToken);
        // A stored credential with a password is used as it is. Without one, the prompt below is
        // shown.
        using CredentialPromptResult? credential = storedCredential is { Password.IsEmpty: false }
            ? new CredentialPromptResult(storedCredential.Username ?? string.Empty, storedCredential.Password.ToArray())
            : await _prompts.PromptCredentialAsync(new CredentialPromptRequest(
                Connection.Name, Connection.Host, Connection.Username, AskUsername: true, SecretLabel: "Mot de passe",
                Message: $"Authentifier {Connection.Name}", ConnectionId: Connection.Id), cancellationToken);
        // A null result means the prompt was dismissed; a stored password never leads here.
        // Otherwise the typed username, or the entry's when blank, is split, and the settings
        // domain wins over the stored one.
        if (credential is null)
        {
            SetState(SessionState.Disconnected, "Connexion RDP annulée");
            throw new OperationCanceledException("La connexion RDP a été annulée avant l'authentification.");
        }

        (string? username, string? domain) = SplitUser(
            string.IsNullOrWhiteSpace(credential.Username) ? Connection.Username : credential.Username,
            _settings.Domain ?? storedCredential?.Domain);

        // A new source is made for each attempt and cleared in the finally block, so events after
        // this connect no longer touch it.
        _connectCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RdpClientHost host;
        try
        {
            // A cancellation while the host is not yet attached ends the attempt in the
            // Disconnected state.
            host = await _hostReady.Task.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            SetState(SessionState.Disconnected, "Connexion RDP annulée");
            throw;
        }

        // Toutes les configurations passent par le thread de la fenêtre d'hôte.
        OnUi(host, () => Configure(host, username, domain, credential.Secret));

        // A cancellation after this point asks for a disconnect on the UI thread. The resulting
        // Disconnected event, or TryDisconnect when not connected, settles the await below.
        // Disposing at method exit keeps a late cancellation from ending an established session.
        await using CancellationTokenRegistration _ = cancellationToken.Register(() =>
        {
            OnUi(host, () =>
            {
                TryDisconnect(host);
            });
        });

        // Connect only starts the attempt; its outcome arrives through OnRdpEvent.
        OnUi(host, () => host.Client.Connect());

        try
        {
            // This await completes on LoginComplete, faults on FatalError or on a non-local
            // Disconnected, and is cancelled by a local or user disconnect.
            await _connectCompletion.Task;
        }
        catch (OperationCanceledException)
        {
            SetState(SessionState.Disconnected, "Connexion RDP annulée");
            throw;
        }
        catch (Exception exception)
        {
            // A ConnectionFailedException from a fatal error or a disconnect leaves the session
            // Failed with that exception's message.
            SetState(SessionState.Failed, exception.Message);
            throw;
        }
        finally
        {
            _connectCompletion = null;
        }

        SetState(SessionState.Connected, $"Connecté à {Connection.Host} via RDP");
        // Once login is confirmed, the remote resolution is fitted to the current surface;
        // ApplyDisplaySize itself returns early when the surface is not followed.
        OnUi(host, ApplyDisplaySize);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        RdpClientHost? host = _host;
        // When there is no host or no live connection, the call does nothing.
        if (host is null || State is SessionState.Created or SessionState.Disconnected or SessionState.Failed)
        {
            return;
        }

        // This is set before the disconnect so that HandleDisconnected treats the coming event as
        // the user's.
        _userDisconnect = true;
        SetState(SessionState.Disconnecting);
        _disconnectCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        OnUi(host, () => TryDisconnect(host));

        try
        {
            // On timeout, only a warning is logged and the session is still marked Disconnected; a
            // cancelled token propagates and leaves the state at Disconnecting.
            await _disconnectCompletion.Task.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Le contrôle RDP n'a pas confirmé la déconnexion à temps");
        }

        // HandleDisconnected changes the state only from Connected, so this call makes the
        // Disconnecting to Disconnected transition.
        SetState(SessionState.Disconnected);
    }

    public Task SuspendAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par RDP.");

    public Task ResumeAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par RDP.");

    public void ToggleFullScreen()
    {
        if (!CanToggleFullScreen || _host is not { } host)
        {
            return;
        }

        OnUi(host, () =>
        {
            // Flipping the property makes the control raise EnterFullScreen or LeaveFullScreen,
            // and OnFullScreenChanged handles those events.
            dynamic client = host.Client;
            client.FullScreen = !(bool)client.FullScreen;
        });
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // An active session is disconnected before the flag is set, and a second call returns at
        // the check above.
        if (State is SessionState.Connected or SessionState.Connecting)
        {
            await DisconnectAsync(CancellationToken.None);
        }

        _disposed = true;

        RdpClientHost? host = _host;
        if (host is not null)
        {
            // Unsubscribing stops control events from reaching this session; the host itself is
            // left for its owner to dispose.
            host.RdpEvents.Raised -= OnRdpEvent;
        }

        _resizeTimer.Dispose();
    }

    /// <summary>
    /// Reasons 1 to 3 get fixed texts. Another reason with a description yields the trimmed text
    /// and the code, so reason 7 with " X " gives "X (code 7)". A blank description falls back to
    /// the generic text.
    /// </summary>
    internal static string DescribeDisconnect(int reason, string? windowsDescription)
    {
        return reason switch
        {
            DisconnectReasonLocal => "Déconnecté.",
            DisconnectReasonRemoteByUser =>
                "La session a été fermée ou déconnectée sur l'ordinateur distant.",
            DisconnectReasonByServer => "Le serveur a mis fin à la session.",
            _ when !string.IsNullOrWhiteSpace(windowsDescription) =>
                $"{windowsDescription.Trim()} (code {reason})",
            _ => $"Connexion Bureau à distance interrompue (code {reason}).",
        };
    }

    internal static (string? Username, string? Domain) SplitUser(string? username, string? domain)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return (null, string.IsNullOrWhiteSpace(domain) ? null : domain.Trim());
        }

        string typed = username.Trim();
        int separator = typed.IndexOf('\\', StringComparison.Ordinal);
        if (separator > 0 && separator < typed.Length - 1)
        {
            return (typed[(separator + 1)..], typed[..separator]);
        }

        return (typed, string.IsNullOrWhiteSpace(domain) ? null : domain.Trim());
    }

    internal static string? FormatUser(string? user, string? domain) =>
        user is null ? null : domain is null ? user : domain + "\\" + user;

    /// <summary>
    /// The action runs synchronously, through Invoke from another thread; on a disposed host it is
    /// silently skipped, so callers cannot rely on it having run.
    /// </summary>
    private static void OnUi(RdpClientHost host, Action action)
    {
        if (host.IsDisposed)
        {
            return;
        }

        if (host.InvokeRequired)
        {
            host.Invoke(action);
            return;
        }

        action();
    }

    private void TryDisconnect(RdpClientHost host)
    {
        try
        {
            // A zero ConnectionState is handled as not connected: no Disconnected event will
            // follow, so the pending sources are settled here.
            if (host.ConnectionState != 0)
            {
                dynamic client = host.Client;
                client.Disconnect();
            }
            else
            {
                _connectCompletion?.TrySetCanceled();
                _disconnectCompletion?.TrySetResult();
            }
        }
        catch (COMException exception)
        {
            // After a swallowed COM error, the pending sources depend on a later Disconnected
            // event or on the DisconnectAsync timeout.
            _logger.LogDebug(exception, "Déconnexion RDP ignorée");
        }
    }

    /// <summary>
    /// This runs on the host's UI thread before Connect; username and domain are written only when
    /// present.
    /// </summary>
    private void Configure(RdpClientHost host, string? username, string? domain, char[] password)
    {
        dynamic client = host.Client;
        client.Server = Connection.Host;
        if (username is not null)
        {
            client.UserName = username;
        }

        if (domain is not null)
        {
            client.Domain = domain;
        }

        // La résolution est calée sur la zone d'affichage et suit ensuite son redimensionnement.
        (int width, int height) = InitialDesktopSize(host);
        client.DesktopWidth = width;
        client.DesktopHeight = height;
        client.ColorDepth = _settings.ColorDepth;
        // The control starts in full screen only in FullScreen mode; other modes enter it later
        // through ToggleFullScreen.
        client.FullScreen = _settings.ResolutionMode == RdpResolutionMode.FullScreen;
        client.FullScreenTitle = Connection.Name;

        // Les paramètres avancés se règlent sur l'interface étendue du contrôle ActiveX.
        dynamic advanced = client.AdvancedSettings9;
        // The enum settings are cast to int and handed to the control as they stand.
        advanced.RDPPort = Connection.Port;
        advanced.EnableCredSspSupport = _settings.NetworkLevelAuthentication;
        advanced.AuthenticationLevel = (int)_settings.ServerAuthentication;
        advanced.RedirectClipboard = _settings.RedirectClipboard;
        advanced.RedirectDrives = _settings.RedirectDrives;
        advanced.RedirectPrinters = _settings.RedirectPrinters;
        advanced.RedirectSmartCards = _settings.RedirectSmartCards;
        advanced.AudioRedirectionMode = (int)_settings.AudioMode;
        advanced.AudioCaptureRedirectionMode = _settings.RedirectMicrophone;
        advanced.NetworkConnectionType = (int)_settings.ConnectionType;
        advanced.BandwidthDetection = _settings.ConnectionType == RdpConnectionType.AutoDetect;
        advanced.EnableAutoReconnect = _settings.AutoReconnect;
        advanced.SmartSizing = _settings.SmartSizing;
        advanced.ConnectToAdministerServer = _settings.AdminSession;
        advanced.GrabFocusOnConnect = true;
        advanced.ContainerHandledFullScreen = 0;
        advanced.DisplayConnectionBar = true;

        dynamic secured = client.SecuredSettings3;
        secured.KeyboardHookMode = (int)_settings.KeyboardMode;

        // La passerelle RD Gateway se règle sur l'hôte de transport du contrôle.
        if (_settings.GatewayMode != RdpGatewayMode.None &&
            !string.IsNullOrWhiteSpace(_settings.GatewayHost))
        {
            dynamic transport = client.TransportSettings4;
            transport.GatewayHostname = _settings.GatewayHost.Trim();
            // The gateway mode's numeric value is passed unchanged as the usage method.
            transport.GatewayUsageMethod = (uint)_settings.GatewayMode;
            transport.GatewayProfileUsageMethod = 1u;
            transport.GatewayCredsSource = 4u;
            transport.GatewayCredSharing =
                _settings.GatewayUseSessionCredentials ? 1u : 0u;
        }

        // Le mot de passe est transmis au contrôle.
        if (password.Length > 0)
        {
            // The array becomes a string only when non-empty, so an empty secret leaves
            // ClearTextPassword unset.
            advanced.ClearTextPassword = new string(password);
        }
    }

    /// <summary>
    /// Fixed mode uses the configured size unclamped, and FullScreen mode uses the host's screen.
    /// Otherwise the host size is clamped with an even width and stricter minimums than
    /// ComputeDisplaySize: a 501×300 host gives 640×480.
    /// </summary>
    private (int Width, int Height) InitialDesktopSize(RdpClientHost host)
    {
        switch (_settings.ResolutionMode)
        {
            case RdpResolutionMode.Fixed:
                return (_settings.Width, _settings.Height);
            case RdpResolutionMode.FullScreen:
                Rectangle bounds = Screen.FromControl(host).Bounds;
                return (bounds.Width, bounds.Height);
            default:
                return (
                    Math.Clamp(host.Width & ~1, 640, 8192),
                    Math.Clamp(host.Height, 480, 8192));
        }
    }

    private void ApplyDisplaySize()
    {
        RdpClientHost? host = _host;
        // Dynamic resizing needs a live host after login, a control that has accepted it so far,
        // and surface following.
        if (host is null || host.IsDisposed || !_loggedIn || _dynamicResizeUnsupported || !FollowsSurface)
        {
            return;
        }

        // A hidden window, or one under 200 pixels in either side, is skipped rather than
        // shrinking the remote desktop to the minimum.
        if (!_isFullScreen && (host.Width < 200 ||
                               host.Height < 200 || !host.Visible))
        {
            return;
        }

        Rectangle screen = Screen.FromControl(host).Bounds;
        (uint width, uint height) = ComputeDisplaySize(_isFullScreen, screen, host.Size);

        // The scale is the DPI as a percentage of 96, clamped to 100..500: 144 DPI gives 150, 120
        // gives 125, and 72 gives 75, raised to 100.
        uint scaleFactor = (uint)Math.Clamp(host.DeviceDpi * 100 / 96, 100, 500);
        try
        {
            dynamic client = host.Client;
            client.UpdateSessionDisplaySettings(width, height, width, height, 0u, scaleFactor, 100u);
            _logger.LogDebug(
                "Résolution distante {Width}×{Height} (plein écran : {FullScreen})",
                width, height, _isFullScreen);
        }
        catch (COMException exception)
        {
            // The first failure turns dynamic resizing off for the rest of the session; in full
            // screen, smart sizing is switched on temporarily instead.
            _dynamicResizeUnsupported = true;
            _logger.LogInformation(
                exception, "Résolution dynamique non prise en charge par {Host}", Connection.Host);
            if (_isFullScreen)
            {
                SetTemporarySmartSizing(host, true);
            }
        }
    }

    private void OnFullScreenChanged(bool fullScreen)
    {
        // The mode is recorded before the early return, so resizes see it even before login.
        _isFullScreen = fullScreen;
        RdpClientHost? host = _host;
        if (host is null || host.IsDisposed || !_loggedIn)
        {
            return;
        }

        if (fullScreen)
        {
            // When the remote size can't follow, temporary smart sizing is tried, but
            // SetTemporarySmartSizing ignores configured smart sizing. Otherwise a pending
            // debounce is dropped and the resize runs now, a no-op outside viewport-adaptive mode.
            if (_settings.ResolutionMode == RdpResolutionMode.ViewportAdaptive &&
                (_settings.SmartSizing || _dynamicResizeUnsupported))
            {
                SetTemporarySmartSizing(host, true);
            }
            else
            {
                _resizeTimer.Stop();
                ApplyDisplaySize();
            }
        }
        else
        {
            // Leaving full screen removes any temporary scaling and schedules a debounced resize
            // back to the surface.
            SetTemporarySmartSizing(host, false);
            NotifySurfaceResized();
        }
    }

    private void SetTemporarySmartSizing(RdpClientHost host, bool enable)
    {
        // Configured smart sizing is never changed, a request for the current state is skipped,
        // and the flag changes only after the control accepts it.
        if (_settings.SmartSizing || enable == _temporarySmartSizing)
        {
            return;
        }

        try
        {
            dynamic client = host.Client;
            dynamic advanced = client.AdvancedSettings9;
            advanced.SmartSizing = enable;
            _temporarySmartSizing = enable;
        }
        catch (COMException exception)
        {
            _logger.LogDebug(exception, "Mise à l'échelle temporaire impossible");
        }
    }

    /// <summary>
    /// These events drive the pending connect, the full-screen handling and the resizing; unlisted
    /// events are ignored.
    /// </summary>
    private void OnRdpEvent(RdpEvent rdpEvent, int code)
    {
        switch (rdpEvent)
        {
            case RdpEvent.LoginComplete:
                _loggedIn = true;
                _connectCompletion?.TrySetResult();
                break;
            case RdpEvent.Disconnected:
                HandleDisconnected(code);
                break;
            case RdpEvent.FatalError:
                _logger.LogError("Erreur fatale du contrôle RDP (code {Code})", code);
                // A fatal error fails a pending connect; with none pending, it is only logged.
                _connectCompletion?.TrySetException(
                    new ConnectionFailedException($"Erreur fatale du client Bureau à distance (code {code})."));
                break;
            case RdpEvent.LogonError:
                // A logon error is only logged; the connect is settled by a later Disconnected or
                // FatalError event.
                _logger.LogInformation("Erreur d'ouverture de session RDP (code {Code})", code);
                break;
            case RdpEvent.EnterFullScreen:
                OnFullScreenChanged(true);
                break;
            case RdpEvent.LeaveFullScreen:
                OnFullScreenChanged(false);
                break;
            case RdpEvent.AutoReconnected:
                _logger.LogInformation("Session RDP reconnectée automatiquement");
                // After an automatic reconnect, the resolution is refitted through the debounce
                // timer.
                NotifySurfaceResized();
                break;
        }
    }

    private void HandleDisconnected(int reason)
    {
        // Clearing this first stops resize and full-screen handling until the next LoginComplete.
        _loggedIn = false;
        string? detail = null;
        try
        {
            RdpClientHost? host = _host;
            if (host is not null && !host.IsDisposed)
            {
                dynamic client = host.Client;
                // The text is requested from the control with the reason and the extended reason.
                // A COM, binder or cast failure leaves detail null, so the generic message is
                // used.
                detail = (string?)client.GetErrorDescription(
                    (uint)reason, (uint)(int)client.ExtendedDisconnectReason);
            }
        }
        catch (Exception exception) when (
            exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            _logger.LogDebug(exception, "Description de déconnexion indisponible");
        }

        string message = DescribeDisconnect(reason, detail);
        _logger.LogInformation("RDP déconnecté de {Host} : raison {Reason}", Connection.Host, reason);

        TaskCompletionSource? completion = _connectCompletion;
        if (completion is not null)
        {
            // During a connect, a user or local disconnect cancels it and any other reason fails
            // it with the message; ConnectAsync then sets the state.
            if (_userDisconnect || reason == DisconnectReasonLocal)
            {
                completion.TrySetCanceled();
            }
            else
            {
                completion.TrySetException(new ConnectionFailedException(message));
            }
        }
        else if (State == SessionState.Connected)
        {
            // This branch handles an established session dropped outside DisconnectAsync. In
            // Disconnecting, DisconnectAsync sets the state instead.
            SetState(SessionState.Disconnected, _userDisconnect ? null : message);
        }

        // This wakes DisconnectAsync whether or not a connect was pending.
        _disconnectCompletion?.TrySetResult();
    }

    private void SetState(SessionState state, string? message = null)
    {
        SessionState old = State;
        // Only an unchanged state without a message is skipped, so a message raises StateChanged
        // even when the state stays the same.
        if (old == state && message is null)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(old, state, message));
    }
}
