/*
 * Persistence contract for connections and folders: one catalog read, one lookup by id that
 * returns null when the id is unknown, and mutations keyed by Guid.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Repositories;

/// <summary>Accès aux connexions et aux dossiers.</summary>
public interface IConnectionRepository
{
    /// <summary>Charge l'arborescence et la liste plate en une passe.</summary>
    Task<ConnectionCatalog> GetCatalogAsync(CancellationToken cancellationToken = default);

    /// <returns>La connexion, ou <c>null</c> si l'identifiant est inconnu.</returns>
    Task<ConnectionEntry?> GetConnectionAsync(Guid id, CancellationToken cancellationToken);

    Task AddConnectionAsync(ConnectionEntry connection, CancellationToken cancellationToken);

    Task UpdateConnectionAsync(ConnectionEntry connection, CancellationToken cancellationToken);

    Task DeleteConnectionAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// Following the model's convention, a null folderId places the connection at the root.
    /// </summary>
    Task MoveConnectionAsync(Guid id, Guid? folderId, CancellationToken cancellationToken);

    Task SetFavoriteAsync(Guid id, bool isFavorite, CancellationToken cancellationToken);

    Task MarkConnectedAsync(Guid id, DateTime connectedUtc, CancellationToken cancellationToken);

    Task AddFolderAsync(ConnectionFolder folder, CancellationToken cancellationToken);

    Task RenameFolderAsync(Guid id, string name, CancellationToken cancellationToken);

    /// <summary>
    /// A null parentId denotes a root folder, as ConnectionFolder.ParentId does.
    /// </summary>
    Task MoveFolderAsync(Guid id, Guid? parentId, CancellationToken cancellationToken);

    Task DeleteFolderAsync(Guid id, CancellationToken cancellationToken);
}
