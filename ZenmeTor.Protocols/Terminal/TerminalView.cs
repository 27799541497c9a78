using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZenmeTor.Protocols.Ssh;

namespace ZenmeTor.Protocols.Terminal;

/// <summary>
/// Terminal d'une session SSH : la page xterm.js du dossier <c>Terminal/</c>, affichée par
/// WebView2. Les frappes et la taille arrivent par messages web ; la sortie du shell repart de
/// même.
/// </summary>
internal sealed class TerminalView : UserControl, IDisposable
{
    /// <summary>Virtual host name under which the Terminal/ folder is served.</summary>
    private const string HostName = "terminal.zenmetor";

    private readonly SshSession _session;
    private readonly TerminalHostOptions _options;
    private readonly WebView2 _webView;
    /// <summary>Output received before the page is loaded, written once it is.</summary>
    private readonly List<string> _pending = [];
    private bool _pageLoaded;
    private bool _started;

    public TerminalView(SshSession session, TerminalHostOptions options)
    {
        _session = session;
        _options = options;
        _webView = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = options.UserDataFolder },
        };
        Content = _webView;
        _session.OutputReceived += OnOutputReceived;
        Loaded += OnLoaded;
    }

    public void Dispose()
    {
        _session.OutputReceived -= OnOutputReceived;
        // Output already queued to the dispatcher then goes to the pending list, not the disposed control.
        _pageLoaded = false;
        _webView.Dispose();
    }

    /// <summary>
    /// Loaded is raised each time the tab is shown again; WebView2 is set up on the first one only.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_started)
        {
            return;
        }

        _started = true;
        await _webView.EnsureCoreWebView2Async(null);
        _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            HostName, _options.DistributionRoot, CoreWebView2HostResourceAccessKind.Deny);
        _webView.WebMessageReceived += OnWebMessageReceived;
        _webView.NavigationCompleted += OnNavigationCompleted;
        _webView.Source = new Uri(string.Create(CultureInfo.InvariantCulture,
            $"https://{HostName}/index.html?fontSize={_session.Settings.FontSize}&scrollback={_session.Settings.ScrollbackLines}"));
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            return;
        }

        _pageLoaded = true;
        foreach (var text in _pending)
        {
            Write(text);
        }

        _pending.Clear();
        _webView.Focus();
    }

    /// <summary>Messages from the page: <c>{type:"input", data}</c> or <c>{type:"resize", cols, rows}</c>.</summary>
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        var root = message.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            case "input":
                _session.SendInput(root.GetProperty("data").GetString() ?? string.Empty);
                break;
            case "resize":
                _session.Resize(root.GetProperty("cols").GetInt32(), root.GetProperty("rows").GetInt32());
                break;
        }
    }

    /// <summary>Raised on SSH.NET's reading thread: the text is passed to the UI thread.</summary>
    private void OnOutputReceived(object? sender, string text) =>
        Dispatcher.InvokeAsync(() =>
        {
            if (_pageLoaded)
            {
                Write(text);
            }
            else
            {
                _pending.Add(text);
            }
        });

    private void Write(string text) => _webView.CoreWebView2?.PostWebMessageAsString(text);
}
