using System;
using System.Collections.Generic;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// Tag row, unique by NormalizedName (the upper-invariant form of Name).
/// </summary>
public sealed class TagEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NormalizedName { get; set; } = string.Empty;
    public List<ConnectionTagEntity> ConnectionTags { get; set; } = new();
}
