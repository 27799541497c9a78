/*
 * Extension methods that convert between the stored entity classes and the Core model types.
 * Folders and history entries map both ways by building new objects or copying every field. A
 * connection is read by projection, but written back through CopyTo onto an entity that is already
 * tracked, so its identity and timestamps stay as they were. On the way in, names and hosts are
 * trimmed, blank optional text becomes null, and ErrorMessage is cut to its column length.
 */
using System;
using System.Linq;
using ZenmeTor.Core.Models;
using ZenmeTor.Data.Entities;

namespace ZenmeTor.Data.Mapping;

internal static class EntityMapper
{
    /// <summary>
    /// Copies scalar columns only. Parent, Children and Connections are not carried into the model,
    /// so the tree is rebuilt from ParentId.
    /// </summary>
    public static ConnectionFolder ToModel(this ConnectionFolderEntity e) =>
        new()
        {
            Id = e.Id,
            Name = e.Name,
            ParentId = e.ParentId,
            SortOrder = e.SortOrder,
            CreatedUtc = e.CreatedUtc,
            ModifiedUtc = e.ModifiedUtc
        };

    /// <summary>
    /// Trims Name, so " Work " is stored as "Work". Id and the timestamps pass through unchanged,
    /// which lets the caller decide whether this is a new row or an existing one.
    /// </summary>
    public static ConnectionFolderEntity ToEntity(this ConnectionFolder m) =>
        new()
        {
            Id = m.Id,
            Name = m.Name.Trim(),
            ParentId = m.ParentId,
            SortOrder = m.SortOrder,
            CreatedUtc = m.CreatedUtc,
            ModifiedUtc = m.ModifiedUtc
        };

    /// <summary>
    /// Protocol is cast from int to ProtocolType. A C# enum cast does not check the value, so an
    /// unknown number still produces a model.
    /// </summary>
    public static ConnectionEntry ToModel(this ConnectionEntity e) =>
        new()
        {
            Id = e.Id,
            Name = e.Name,
            Host = e.Host,
            Port = e.Port,
            Protocol = (ProtocolType)e.Protocol,
            Username = e.Username,
            CredentialId = e.CredentialId,
            FolderId = e.FolderId,
            Description = e.Description,
            // Project the join table into a flat tag-name list, sorted case-insensitively with the
            // current culture. ConnectionTags is empty when the navigation wasn't included.
            Tags = e.ConnectionTags
                .Where(ct => ct.Tag is not null)
                .Select(ct => ct.Tag!.Name)
                .Order(StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
            IconKey = e.IconKey,
            Color = e.Color,
            IsFavorite = e.IsFavorite,
            ProtocolSettingsJson = e.ProtocolSettingsJson,
            CreatedUtc = e.CreatedUtc,
            ModifiedUtc = e.ModifiedUtc,
            LastConnectedUtc = e.LastConnectedUtc
        };

    /// <summary>
    /// Copy the editable fields of <paramref name="m"/> onto an existing tracked entity (preserves
    /// its identity and change tracking). The tag set is not copied here.
    /// </summary>
    public static void CopyTo(this ConnectionEntry m, ConnectionEntity e)
    {
        // Name and Host must be non-null here, because Trim is called on them directly.
        e.Name = m.Name.Trim();
        e.Host = m.Host.Trim();
        e.Port = m.Port;
        e.Protocol = (int)m.Protocol;
        // A username that is whitespace only, such as "  ", becomes null; " bob " is stored as
        // "bob".
        e.Username = string.IsNullOrWhiteSpace(m.Username) ? null : m.Username.Trim();
        e.CredentialId = m.CredentialId;
        e.FolderId = m.FolderId;
        // A blank description becomes null, but a non-blank one is kept untrimmed, unlike Name and
        // Host.
        e.Description = string.IsNullOrWhiteSpace(m.Description) ? null : m.Description;
        e.IconKey = m.IconKey;
        e.Color = m.Color;
        e.IsFavorite = m.IsFavorite;
        e.ProtocolSettingsJson = m.ProtocolSettingsJson;
        // CreatedUtc, ModifiedUtc and LastConnectedUtc are not copied and stay as set on the
        // tracked entity; MarkConnectedAsync alone writes LastConnectedUtc.
    }

    /// <summary>
    /// Protocol and Outcome are stored as ints and cast back to their enums, the reverse of CopyTo
    /// below.
    /// </summary>
    public static ConnectionHistoryEntry ToModel(this ConnectionHistoryEntity e) =>
        new()
        {
            Id = e.Id,
            ConnectionId = e.ConnectionId,
            ConnectionName = e.ConnectionName,
            Host = e.Host,
            Protocol = (ProtocolType)e.Protocol,
            StartedUtc = e.StartedUtc,
            EndedUtc = e.EndedUtc,
            Outcome = (ConnectionOutcome)e.Outcome,
            ErrorMessage = e.ErrorMessage
        };

    public static void CopyTo(this ConnectionHistoryEntry m, ConnectionHistoryEntity e)
    {
        // Unlike the connection CopyTo, this also copies Id and StartedUtc, so it can fill a fresh
        // entity before it is added.
        e.Id = m.Id;
        e.ConnectionId = m.ConnectionId;
        e.ConnectionName = m.ConnectionName;
        e.Host = m.Host;
        e.Protocol = (int)m.Protocol;
        e.StartedUtc = m.StartedUtc;
        e.EndedUtc = m.EndedUtc;
        e.Outcome = (int)m.Outcome;
        // Keeps the first 2000 characters, which matches the column's HasMaxLength(2000). For
        // example, a 2500-character message is stored as its first 2000 characters, while null or
        // shorter text passes through unchanged.
        e.ErrorMessage = m.ErrorMessage is { Length: > 2000 } ? m.ErrorMessage[..2000] : m.ErrorMessage;
    }
}
