using System;

namespace ZenmeTor.Core.Models;

/// <summary>Une tentative de connexion, réussie ou non.</summary>
public sealed class ConnectionHistoryEntry
{
    /// <summary>
    /// A fresh Guid per attempt.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Connexion de référence, ou <c>null</c>.
    /// </summary>
    public Guid? ConnectionId { get; set; }

    /// <summary>Nom de la connexion au moment de la tentative, conservé indépendamment de la connexion de référence</summary>
    public required string ConnectionName { get; set; }

    public required string Host { get; set; }

    public ProtocolType Protocol { get; set; }

    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? EndedUtc { get; set; }

    public ConnectionOutcome Outcome { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Null while the attempt has no end time; e.g. 10:00:00 to 10:02:30 gives 2 min 30 s.
    /// </summary>
    public TimeSpan? Duration => EndedUtc.HasValue ? EndedUtc.Value - StartedUtc : null;
}
