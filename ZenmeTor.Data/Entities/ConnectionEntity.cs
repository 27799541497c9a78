/*
 * Database row for a saved connection in the Connections table. EntityMapper projects it into a
 * ConnectionEntry and copies edits back onto a tracked instance, while tags live in a separate
 * join set rather than as a column.
 */
using System;
using System.Collections.Generic;

namespace ZenmeTor.Data.Entities;

public sealed class ConnectionEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// Holds the integer value of ProtocolType. EntityMapper casts it in both directions, so
    /// changing that enum's numeric values would change what stored rows mean.
    /// </summary>
    public int Protocol { get; set; }
    public string? Username { get; set; }
    public Guid? CredentialId { get; set; }
    public CredentialEntity? Credential { get; set; }
    public Guid? FolderId { get; set; }
    /// <summary>
    /// Per the model snapshot, deleting the folder also deletes this connection, while deleting the
    /// credential only clears CredentialId.
    /// </summary>
    public ConnectionFolderEntity? Folder { get; set; }
    public string? Description { get; set; }
    public string? IconKey { get; set; }
    public string? Color { get; set; }
    public bool IsFavorite { get; set; }
    public string? ProtocolSettingsJson { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public DateTime? LastConnectedUtc { get; set; }

    /// <summary>
    /// The explicit many-to-many join set linking this connection to its tags.
    /// </summary>
    public List<ConnectionTagEntity> ConnectionTags { get; set; } = new();
}
