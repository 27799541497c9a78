/*
 * Database row for a folder in a self-referencing tree. A null ParentId marks a root, and deleting
 * a folder cascades to its subfolders and their connections.
 */
using System;
using System.Collections.Generic;

namespace ZenmeTor.Data.Entities;

public sealed class ConnectionFolderEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public ConnectionFolderEntity? Parent { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public List<ConnectionFolderEntity> Children { get; set; } = new();
    public List<ConnectionEntity> Connections { get; set; } = new();
}
