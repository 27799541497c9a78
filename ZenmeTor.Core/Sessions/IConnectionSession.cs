/*
 * One connection's live session, identified by Id, that connects, disconnects, suspends and
 * resumes asynchronously. It raises StateChanged as its SessionState moves and is disposed
 * asynchronously.
 */
using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Sessions;

public interface IConnectionSession : IAsyncDisposable
{
    Guid Id { get; }
    ConnectionEntry Connection { get; }
    ProtocolType Protocol { get; }
    SessionState State { get; }
    bool SupportsSuspend { get; }

    event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    Task ConnectAsync(CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
    Task SuspendAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
}
