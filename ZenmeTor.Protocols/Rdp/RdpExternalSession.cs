/*
 * Runs a Remote Desktop connection in the Windows mstsc client instead of an in-tab control.
 * ConnectAsync writes a temporary UTF-16 .rdp file built by BuildRdpFile from the connection and
 * settings, starts mstsc on it (adding /admin when asked), and reports Connected as soon as the
 * process has started. From then on the state follows the process: OnProcessExited reports a
 * window closed by the user, DisconnectAsync asks the window to close and kills mstsc if needed,
 * and Activate brings its window forward through user32 calls. DisposeAsync disconnects if still
 * connected, unhooks and releases the process, and deletes the file. Every transition goes through
 * SetState, which raises StateChanged with the old and new state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Session RDP ouverte dans le client Bureau à distance de Windows (mstsc) : un fichier .rdp est
/// écrit depuis les paramètres, et l'état de la session suit le processus mstsc.
/// </summary>
internal sealed class RdpExternalSession : IConnectionSession
{
    /// <summary>
    /// ShowWindow command that restores a minimized window to its previous size and position.
    /// </summary>
    private const int SwRestore = 9;

    private readonly RdpSettings _settings;
    private readonly ILogger _logger;
    private readonly string _rdpFile;
    /// <summary>
    /// Null until a start succeeds; kept after mstsc exits so DisposeAsync can unhook and release
    /// it.
    /// </summary>
    private Process? _process;

    public RdpExternalSession(ConnectionEntry connection, RdpSettings settings, ILogger logger)
    {
        Connection = connection;
        _settings = settings;
        _logger = logger;
        // Id is already set here because property initializers run before the constructor body;
        // the N format gives 32 hex digits without hyphens, so each session has its own file name.
        _rdpFile = Path.Combine(Path.GetTempPath(), $"zenmeTor-{Id:N}.rdp");
    }

    public Guid Id { get; } = Guid.NewGuid();

    public ConnectionEntry Connection { get; }

    public ProtocolType Protocol => ProtocolType.Rdp;

    public SessionState State { get; private set; }

    public bool SupportsSuspend => false;

    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        SetState(SessionState.Connecting, $"Ouverture du client Bureau à distance pour {Connection.Host}…");
        // ConnectAsync can run again on the same session, so the process object from an earlier
        // connect is released first.
        _process?.Dispose();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mstsc.exe"))
            {
                ArgumentList = { _rdpFile },
            },
        };
        // /admin goes after the file path, so mstsc still receives the file as its first argument.
        if (_settings.AdminSession)
        {
            process.StartInfo.ArgumentList.Add("/admin");
        }

        try
        {
            // The whole file is written before mstsc starts, so the client never reads a partly
            // written file.
            await File.WriteAllTextAsync(_rdpFile, BuildRdpFile(), Encoding.Unicode, cancellationToken);
            process.Start();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Only file and process-start errors land here; the unstarted process is disposed and
            // the failure is reported as Failed, then raised as ConnectionFailedException.
            process.Dispose();
            SetState(SessionState.Failed, exception.Message);
            throw new ConnectionFailedException("Impossible de lancer le client Bureau à distance (mstsc).", exception);
        }

        // Stored only after a successful start, so _process never refers to a process that failed
        // to launch.
        _process = process;
        SetState(SessionState.Connected, $"Client Bureau à distance ouvert pour {Connection.Host}");
        // Events are turned on only now, so an early exit is reported after Connected, never
        // before it.
        process.Exited += OnProcessExited;
        process.EnableRaisingEvents = true;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Does nothing when mstsc was never started or the state has already left Connected, for
        // example after OnProcessExited reported a closed window.
        if (_process is not { } process || State != SessionState.Connected)
        {
            return;
        }

        // Moving to Disconnecting before closing the window makes OnProcessExited skip its report,
        // so only one Disconnected is raised.
        SetState(SessionState.Disconnecting);
        try
        {
            // mstsc is asked to close its window first; if it does not exit within 10 seconds it
            // is ended, which leaves the remote session disconnected as the embedded control does.
            if (!process.HasExited && process.CloseMainWindow())
            {
                // WaitAsync throws TimeoutException after 10 seconds; when CloseMainWindow returns
                // false because there is no main window, the code goes straight to the kill check.
                await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
            }
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Le client Bureau à distance n'a pas fermé sa fenêtre à temps");
        }
        catch (InvalidOperationException)
        {
            // The process has already exited.
        }

        // Reached after a timeout, a refused close or a normal exit; only a process that is still
        // alive is ended.
        if (!process.HasExited)
        {
            process.Kill();
        }

        SetState(SessionState.Disconnected);
    }

    public Task SuspendAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par RDP.");

    public Task ResumeAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par RDP.");

    /// <summary>Ramène la fenêtre mstsc au premier plan, restaurée si elle est réduite.</summary>
    public void Activate()
    {
        // There is nothing to bring forward once mstsc has exited or was never started.
        if (_process is not { HasExited: false } process)
        {
            return;
        }

        // Refresh drops cached process data so MainWindowHandle is read again; a zero handle means
        // mstsc has no main window to show.
        process.Refresh();
        IntPtr window = process.MainWindowHandle;
        if (window == IntPtr.Zero)
        {
            return;
        }

        // A minimized window is restored with SwRestore before it is brought to the foreground.
        if (IsIconic(window))
        {
            ShowWindow(window, SwRestore);
        }

        SetForegroundWindow(window);
    }

    public async ValueTask DisposeAsync()
    {
        // A running mstsc goes through the same close-then-kill path as a user disconnect.
        if (State is SessionState.Connected)
        {
            await DisconnectAsync(CancellationToken.None);
        }

        if (_process is { } process)
        {
            // The handler is removed before release, so the session stops reacting to this
            // process.
            process.Exited -= OnProcessExited;
            process.Dispose();
        }

        try
        {
            // File.Delete does nothing for a missing file, for example when the write failed; an
            // IOException such as a file still held open is only logged.
            File.Delete(_rdpFile);
        }
        catch (IOException exception)
        {
            _logger.LogDebug(exception, "Fichier .rdp temporaire non supprimé");
        }
    }

    /// <summary>Contenu du fichier .rdp lu par mstsc, tiré des paramètres de la connexion.</summary>
    private string BuildRdpFile()
    {
        RdpSettings s = _settings;
        (string? user, string? domain) = RdpSession.SplitUser(Connection.Username, s.Domain);
        // Each line uses the .rdp key:type:value form, where i is an integer and s a string, and
        // enum settings are written as their numeric codes. FullScreen gives screen mode id 2 and
        // every other mode gives 1; only ViewportAdaptive turns dynamic resolution on; drives are
        // written as * when redirected and as an empty value otherwise.
        var file = new StringBuilder()
            .AppendLine($"full address:s:{Connection.Host}:{Connection.Port}")
            .AppendLine($"screen mode id:i:{(s.ResolutionMode == RdpResolutionMode.FullScreen ? 2 : 1)}")
            .AppendLine($"dynamic resolution:i:{Flag(s.ResolutionMode == RdpResolutionMode.ViewportAdaptive)}")
            .AppendLine($"smart sizing:i:{Flag(s.SmartSizing)}")
            .AppendLine($"session bpp:i:{s.ColorDepth}")
            .AppendLine($"use multimon:i:{Flag(s.UseAllMonitors)}")
            .AppendLine($"redirectclipboard:i:{Flag(s.RedirectClipboard)}")
            .AppendLine($"drivestoredirect:s:{(s.RedirectDrives ? "*" : string.Empty)}")
            .AppendLine($"redirectprinters:i:{Flag(s.RedirectPrinters)}")
            .AppendLine($"redirectsmartcards:i:{Flag(s.RedirectSmartCards)}")
            .AppendLine($"audiomode:i:{(int)s.AudioMode}")
            .AppendLine($"audiocapturemode:i:{Flag(s.RedirectMicrophone)}")
            .AppendLine($"connection type:i:{(int)s.ConnectionType}")
            .AppendLine($"networkautodetect:i:{Flag(s.ConnectionType == RdpConnectionType.AutoDetect)}")
            .AppendLine($"keyboardhook:i:{(int)s.KeyboardMode}")
            .AppendLine($"enablecredsspsupport:i:{Flag(s.NetworkLevelAuthentication)}")
            .AppendLine($"authentication level:i:{(int)s.ServerAuthentication}")
            .AppendLine($"autoreconnection enabled:i:{Flag(s.AutoReconnect)}");
        // When FormatUser returns null, no username line is written and the sign-in is left to
        // mstsc.
        if (RdpSession.FormatUser(user, domain) is { } username)
        {
            file.AppendLine($"username:s:{username}");
        }

        // Width and Height are written only for Fixed, so the other modes never carry stale sizes.
        if (s.ResolutionMode == RdpResolutionMode.Fixed)
        {
            file.AppendLine($"desktopwidth:i:{s.Width}").AppendLine($"desktopheight:i:{s.Height}");
        }

        // Same rule as the embedded control: a gateway is used only when a host is given.
        if (s.GatewayMode != RdpGatewayMode.None && !string.IsNullOrWhiteSpace(s.GatewayHost))
        {
            // The trimmed host and the numeric GatewayMode (1 Always, 2 Detect) become the gateway
            // lines; profile usage method 1 makes the client use these explicit gateway settings.
            file.AppendLine($"gatewayhostname:s:{s.GatewayHost.Trim()}")
                .AppendLine($"gatewayusagemethod:i:{(int)s.GatewayMode}")
                .AppendLine("gatewayprofileusagemethod:i:1")
                .AppendLine("gatewaycredentialssource:i:4")
                .AppendLine($"promptcredentialonce:i:{Flag(s.GatewayUseSessionCredentials)}");
        }

        return file.ToString();

        // Turns a bool into the 1 or 0 that the integer keys expect.
        static int Flag(bool value) => value ? 1 : 0;
    }

    /// <summary>
    /// Runs on a thread-pool thread when mstsc exits.
    /// </summary>
    private void OnProcessExited(object? sender, EventArgs e)
    {
        // Only a window closed by the user is reported here; DisconnectAsync sets its own state.
        if (State == SessionState.Connected)
        {
            SetState(SessionState.Disconnected, "La fenêtre Bureau à distance a été fermée.");
        }
    }

    /// <summary>
    /// State changes before StateChanged fires, so handlers that read State see the new value;
    /// message stays null for plain transitions.
    /// </summary>
    private void SetState(SessionState state, string? message = null)
    {
        SessionState old = State;
        State = state;
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(old, state, message));
    }

    /// <summary>
    /// The user32 imports below are used by Activate; each Win32 BOOL result is marshalled to a
    /// .NET bool.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hWnd);
}
