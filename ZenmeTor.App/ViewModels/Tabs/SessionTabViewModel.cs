/*
 * Presents an open session in a tab. It copies name, address, protocol and colour from the
 * session, builds an optional view surface, and mirrors the session state into bindable
 * properties. State changes are posted through the UI dispatcher, and the visibility flags and
 * command availability derive from State. Disposal unhooks the state event and disposes the
 * surface when it is disposable.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.App.ViewModels.Tabs;

/// <summary>
/// Session ouverte affichée dans un onglet.
/// </summary>
public sealed partial class SessionTabViewModel : TabViewModelBase
{
    private readonly ISessionManager _sessions;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILocalizer _localizer;

    public SessionTabViewModel(
        IConnectionSession session,
        ISessionViewFactory viewFactory,
        ISessionManager sessions,
        IUiDispatcher dispatcher,
        ILocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(session);
        Session = session;
        _sessions = sessions;
        _dispatcher = dispatcher;
        _localizer = localizer;
        Title = session.Connection.Name;
        ToolTip = $"{session.Connection.Host}:{session.Connection.Port}";
        Glyph = ZenmeTor.App.Resources.Glyphs.ForProtocol(session.Protocol);
        Protocol = session.Protocol;
        AccentColor = session.Connection.Color;
        // A null factory, or a null view from it, leaves Surface null. HasSurface is then false,
        // so a state other than Connected shows the full overlay instead of the banner.
        Surface = viewFactory?.CreateView(session);
        State = session.State;
        // The text key is built from the enum name, e.g. Connected gives
        // "Session.State.Connected"; OnStateChanged repeats this lookup.
        StateText = localizer[$"Session.State.{session.State}"];
        session.StateChanged += OnStateChanged;
    }

    public IConnectionSession Session { get; }

    public FrameworkElement? Surface { get; }

    /// <summary>
    /// Setting State raises change notifications for the dependent flags and re-queries both
    /// commands, so the bound controls update without extra code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOverlay))]
    [NotifyPropertyChangedFor(nameof(ShowBanner))]
    [NotifyPropertyChangedFor(nameof(ShowSessionBar))]
    [NotifyPropertyChangedFor(nameof(CanReconnect))]
    [NotifyCanExecuteChangedFor(nameof(ReconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleFullScreenCommand))]
    public partial SessionState State { get; private set; }

    [ObservableProperty]
    public partial string StateText { get; private set; }

    [ObservableProperty]
    public partial string? Message { get; private set; }

    public bool HasSurface => Surface is not null;

    /// <summary>
    /// Overlay and banner never show together: the overlay needs no surface, the banner needs one,
    /// and both need a state other than Connected.
    /// </summary>
    public bool ShowOverlay => !HasSurface && State != SessionState.Connected;

    public bool ShowBanner => HasSurface && State != SessionState.Connected;

    /// <summary>Barre dédiée aux sessions en plein écran.</summary>
    public bool ShowSessionBar
        => State == SessionState.Connected && Session is IFullScreenSession;

    [RelayCommand(CanExecute = nameof(CanToggleFullScreen))]
    private void ToggleFullScreen()
    {
        (Session as IFullScreenSession)?.ToggleFullScreen();
    }

    private bool CanToggleFullScreen => Session is IFullScreenSession { CanToggleFullScreen: true };

    /// <summary>
    /// Reconnect is offered only after Disconnected or Failed. A failed reconnect is shown through
    /// Message instead of escaping the command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReconnect))]
    private async Task ReconnectAsync()
    {
        try
        {
            await _sessions.ReconnectAsync(Session.Id, CancellationToken.None);
        }
        catch (Exception exception)
        {
            Message = exception.Message;
        }
    }

    public bool CanReconnect
        => State is SessionState.Disconnected or SessionState.Failed;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Session.StateChanged -= OnStateChanged;
            (Surface as IDisposable)?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnStateChanged(object? sender, SessionStateChangedEventArgs e)
    {
        // Updates go through the dispatcher so bound properties change on the UI side whatever
        // thread raises the event. Message is replaced each time, so a null message clears the
        // previous one.
        _dispatcher.Post(() =>
        {
            State = e.Current;
            StateText = _localizer[$"Session.State.{e.Current}"];
            Message = e.Message;
        });
    }
}
