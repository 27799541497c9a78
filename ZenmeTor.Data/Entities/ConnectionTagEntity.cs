using System;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// Join row between a connection and a tag, keyed on (ConnectionId, TagId).
/// </summary>
public sealed class ConnectionTagEntity
{
    public Guid ConnectionId { get; set; }
    public ConnectionEntity? Connection { get; set; }
    public Guid TagId { get; set; }
    public TagEntity? Tag { get; set; }
}
