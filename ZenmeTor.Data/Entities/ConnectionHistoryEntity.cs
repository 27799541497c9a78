using System;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// One connection attempt. Name, host and protocol are copied so the row outlives its connection.
/// </summary>
public sealed class ConnectionHistoryEntity
{
    public Guid Id { get; set; }
    public Guid? ConnectionId { get; set; }
    public ConnectionEntity? Connection { get; set; }
    public string ConnectionName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// Integer value of ProtocolType.
    /// </summary>
    public int Protocol { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    /// <summary>
    /// Integer value of ConnectionOutcome.
    /// </summary>
    public int Outcome { get; set; }
    public string? ErrorMessage { get; set; }
}
