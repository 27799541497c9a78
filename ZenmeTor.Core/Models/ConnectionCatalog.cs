/*
 * Pairs the tree's folder list and connection list in one immutable record.
 */
using System;
using System.Collections.Generic;

namespace ZenmeTor.Core.Models;

/// <summary>Catalogue complet pour l'affichage de l'arbre.</summary>
public sealed record ConnectionCatalog(
    IReadOnlyList<ConnectionFolder> Folders,
    IReadOnlyList<ConnectionEntry> Connections)
{
    /// <summary>
    /// A single shared instance backed by zero-length arrays.
    /// </summary>
    public static ConnectionCatalog Empty { get; } = new(
        Array.Empty<ConnectionFolder>(),
        Array.Empty<ConnectionEntry>());
}
