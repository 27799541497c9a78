namespace ZenmeTor.Core.Sessions;

/// <summary>
/// Exception normalisée signalant un échec de connexion, la cause d'origine étant portée par
/// <see cref="Exception.InnerException"/>.
/// </summary>
public sealed class ConnectionFailedException : Exception
{
    /// <summary>Initialise une exception par défaut.</summary>
    public ConnectionFailedException()
    {
    }

    /// <summary>Initialise une exception avec un message.</summary>
    public ConnectionFailedException(string message)
        : base(message)
    {
    }

    /// <summary>Initialise une exception avec un message et la cause d'origine.</summary>
    public ConnectionFailedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>Description du changement d'état d'une session.</summary>
/// <param name="previous">État précédent.</param>
/// <param name="current">Nouvel état.</param>
/// <param name="message">Message court optionnel (cause d'une transition, ex. motif d'échec).</param>
public sealed class SessionStateChangedEventArgs(
    SessionState previous, SessionState current, string? message = null) : EventArgs
{
    /// <summary>État quitté.</summary>
    public SessionState Previous { get; } = previous;

    /// <summary>Nouvel état.</summary>
    public SessionState Current { get; } = current;

    /// <summary>Message court optionnel de la transition.</summary>
    public string? Message { get; } = message;
}

/// <summary>Référence à une session transportée par les événements du gestionnaire.</summary>
public sealed class SessionEventArgs(IConnectionSession session) : EventArgs
{
    /// <summary>Session concernée.</summary>
    public IConnectionSession Session { get; } = session;
}
