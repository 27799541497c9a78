using System;

namespace ZenmeTor.Core.Models;

/// <summary>Dossier de l'arborescence ; <see cref="ParentId"/> nul pour la racine.</summary>
public sealed class ConnectionFolder
{
    /// <summary>
    /// New folders get a fresh Guid unless set.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public required string Name { get; set; }

    public Guid? ParentId { get; set; }

    /// <summary>
    /// Zero unless set.
    /// </summary>
    public int SortOrder { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
}
