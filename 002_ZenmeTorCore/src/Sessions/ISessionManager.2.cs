using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Sessions;

public interface ISessionManager : IAsyncDisposable
{
    IReadOnlyCollection<IConnectionSession> Sessions { get; }

    event EventHandler<SessionEventArgs>? SessionOpened;
    event EventHandler<SessionEventArgs>? SessionConnected;
    /// <summary>
    /// SessionOpened fires when a session is added and SessionConnected once it connects, so the
    /// two are separate.
    /// </summary>
    event EventHandler<SessionEventArgs>? SessionClosed;

    Task<IConnectionSession> OpenAsync(ConnectionEntry connection, CancellationToken cancellationToken);
    /// <summary>
    /// Identifies the session by Id rather than by object, so a session can reconnect in place.
    /// </summary>
    Task ReconnectAsync(Guid sessionId, CancellationToken cancellationToken);
    Task CloseAsync(Guid sessionId, CancellationToken cancellationToken);
    Task CloseAllAsync(CancellationToken cancellationToken);
}
