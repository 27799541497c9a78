using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Sessions;

/// <summary>Orchestre les sessions actives (une par onglet).</summary>
public interface ISessionManager : IAsyncDisposable
{
    /// <summary>Sessions actuellement ouvertes.</summary>
    IReadOnlyCollection<IConnectionSession> Sessions { get; }

    /// <summary>Crée la session, l'ajoute comme onglet puis réalise la connexion.</summary>
    Task<IConnectionSession> OpenAsync(ConnectionEntry connection, CancellationToken cancellationToken = default);

    /// <summary>Relance la connexion de la session donnée avec les mêmes paramètres.</summary>
    /// <remarks>
    /// Identifies the session by Id rather than by object, so a session can reconnect in place.
    /// </remarks>
    Task ReconnectAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Ferme proprement une session et retire son onglet.</summary>
    Task CloseAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Ferme toutes les sessions (ex. à la fermeture de l'application).</summary>
    Task CloseAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Déclenché quand une session vient d'être créée.</summary>
    event EventHandler<SessionEventArgs>? SessionOpened;

    /// <summary>Déclenché quand une session s'est connectée.</summary>
    /// <remarks>
    /// SessionOpened fires when a session is added and SessionConnected once it connects, so the
    /// two are separate.
    /// </remarks>
    event EventHandler<SessionEventArgs>? SessionConnected;

    /// <summary>Déclenché quand une session a été fermée.</summary>
    event EventHandler<SessionEventArgs>? SessionClosed;
}
