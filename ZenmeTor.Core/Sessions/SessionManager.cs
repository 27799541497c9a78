/*
 * Tracks open sessions by Id and records each connection attempt as a history entry. OpenAsync
 * creates a session through the factory, registers it, raises SessionOpened and then connects;
 * ReconnectAsync reuses the same tracked session; CloseAsync removes, disconnects, disposes and
 * raises SessionClosed. Every connect goes through ConnectTrackedAsync, which ends any still-open
 * entry before starting a new one, so a session holds at most one open entry. History writes pass
 * through SafeHistoryAsync, so repository failures are logged and never break a connect or close.
 */
using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Repositories;

namespace ZenmeTor.Core.Sessions;

/// <summary>
/// Orchestre les sessions actives : crée un onglet, le connecte en tâche de fond, journalise
/// chaque tentative dans l'historique et gère les interruptions propres et la fermeture.
/// </summary>
public sealed class SessionManager : ISessionManager
{
    private readonly IConnectionFactory _factory;
    private readonly IConnectionRepository _connections;
    private readonly IConnectionHistoryRepository _history;
    private readonly ILogger<SessionManager> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// A session stays here from OpenAsync until CloseAsync removes it, even when its connect
    /// throws, which is what lets ReconnectAsync retry it by Id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TrackedSession> _sessions = new();

    /// <summary>Initialise une instance de gestionnaire de sessions.</summary>
    public SessionManager(
        IConnectionFactory factory,
        IConnectionRepository connections,
        IConnectionHistoryRepository history,
        ILogger<SessionManager> logger,
        TimeProvider? timeProvider = null)
    {
        _factory = factory;
        _connections = connections;
        _history = history;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<IConnectionSession> Sessions =>
        [.. _sessions.Values.Select(t => t.Session)];

    /// <inheritdoc />
    public event EventHandler<SessionEventArgs>? SessionOpened;

    /// <inheritdoc />
    public event EventHandler<SessionEventArgs>? SessionConnected;

    /// <inheritdoc />
    public event EventHandler<SessionEventArgs>? SessionClosed;

    /// <inheritdoc />
    public async Task<IConnectionSession> OpenAsync(ConnectionEntry connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var session = _factory.CreateSession(connection);
        var tracked = new TrackedSession(session);
        // The session is registered and announced before connecting, so listeners see it while the
        // connection is still in progress.
        _sessions[session.Id] = tracked;
        _logger.LogInformation(
            "Session {SessionId} créée pour {ConnectionId} ({Protocol})",
            session.Id, connection.Id, connection.Protocol);
        SessionOpened?.Invoke(this, new SessionEventArgs(session));

        await ConnectTrackedAsync(tracked, cancellationToken);
        return session;
    }

    /// <inheritdoc />
    public Task ReconnectAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        if (!_sessions.TryGetValue(sessionId, out var tracked))
        {
            throw new InvalidOperationException("La session n'existe plus.");
        }

        return ConnectTrackedAsync(tracked, cancellationToken);
    }

    /// <inheritdoc />
    public async Task CloseAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // TryRemove makes closing idempotent: a second close of the same Id finds nothing and
        // returns without raising SessionClosed again.
        if (!_sessions.TryRemove(sessionId, out var tracked))
        {
            return;
        }

        try
        {
            if (tracked.Session.State is SessionState.Connected or SessionState.Connecting or SessionState.Reconnecting)
            {
                await tracked.Session.DisconnectAsync(cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Disconnect errors are logged and swallowed; cancellation propagates, but the finally
            // block still records history and disposes.
            _logger.LogWarning(ex, "Erreur lors de la déconnexion de la session {SessionId}", sessionId);
        }
        finally
        {
            // An attempt still InProgress is recorded as Cancelled; an entry already marked
            // Succeeded only gets its end time.
            await CompleteHistoryAsync(tracked, ConnectionOutcome.Cancelled, null);
            await tracked.Session.DisposeAsync();
            _logger.LogInformation("Session {SessionId} fermée", sessionId);
            SessionClosed?.Invoke(this, new SessionEventArgs(tracked.Session));
        }
    }

    /// <inheritdoc />
    public async Task CloseAllAsync(CancellationToken cancellationToken)
    {
        // Keys are copied first because CloseAsync removes entries during the loop; sessions close
        // one after another.
        foreach (var id in _sessions.Keys.ToArray())
        {
            await CloseAsync(id, cancellationToken);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await CloseAllAsync(CancellationToken.None);
    }

    /// <summary>
    /// Each call starts a new history entry; on reconnect the previous entry, if still open, is
    /// ended first, as Cancelled when it was InProgress.
    /// </summary>
    private async Task ConnectTrackedAsync(TrackedSession tracked, CancellationToken cancellationToken)
    {
        // Clôture une éventuelle tentative précédente encore ouverte (première connexion puis reconnexion).
        await CompleteHistoryAsync(tracked, ConnectionOutcome.Cancelled, null);

        var connection = tracked.Session.Connection;
        var entry = new ConnectionHistoryEntry
        {
            ConnectionId = connection.Id,
            ConnectionName = connection.Name,
            Host = connection.Host,
            Protocol = connection.Protocol,
            StartedUtc = _time.GetUtcNow().UtcDateTime,
            Outcome = ConnectionOutcome.InProgress,
        };
        tracked.History = entry;
        // History writes use CancellationToken.None so that a cancelled connect still leaves its
        // record.
        await SafeHistoryAsync(() => _history.AddAsync(entry, CancellationToken.None));

        try
        {
            await tracked.Session.ConnectAsync(cancellationToken);
            entry.Outcome = ConnectionOutcome.Succeeded;
            await SafeHistoryAsync(() => _history.UpdateAsync(entry, CancellationToken.None));
            // The attempt's start time, not the moment of success, is stored as the connection's
            // last-connected time.
            await SafeHistoryAsync(() =>
                _connections.MarkConnectedAsync(connection.Id, entry.StartedUtc, CancellationToken.None));
            _logger.LogInformation("Session {SessionId} connectée", tracked.Session.Id);
            SessionConnected?.Invoke(this, new SessionEventArgs(tracked.Session));
        }
        catch (OperationCanceledException)
        {
            // Cancellation marks the entry Cancelled, and other failures mark it Failed with the
            // exception message; both rethrow the original exception.
            await CompleteHistoryAsync(tracked, ConnectionOutcome.Cancelled, null);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Échec de connexion de la session {SessionId}", tracked.Session.Id);
            await CompleteHistoryAsync(tracked, ConnectionOutcome.Failed, ex.Message);
            throw;
        }
    }

    private async Task CompleteHistoryAsync(TrackedSession tracked, ConnectionOutcome outcomeIfInProgress, string? error)
    {
        var entry = tracked.History;
        // A missing entry or one that already has an end time is left alone, so a close after a
        // failed attempt keeps the first end time and outcome.
        if (entry is null || entry.EndedUtc is not null)
        {
            return;
        }

        entry.EndedUtc = _time.GetUtcNow().UtcDateTime;
        // Only an InProgress outcome is replaced; a session that connected and is later closed
        // keeps Succeeded.
        if (entry.Outcome == ConnectionOutcome.InProgress)
        {
            entry.Outcome = outcomeIfInProgress;
            entry.ErrorMessage = error;
        }

        await SafeHistoryAsync(() => _history.UpdateAsync(entry, CancellationToken.None));
    }

    private async Task SafeHistoryAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Impossible d'enregistrer l'historique de connexion");
        }
    }

    /// <summary>
    /// Pairs a session with its latest history entry; History stays null until the first connect
    /// attempt.
    /// </summary>
    private sealed class TrackedSession(IConnectionSession session)
    {
        public IConnectionSession Session { get; } = session;

        public ConnectionHistoryEntry? History { get; set; }
    }
}
