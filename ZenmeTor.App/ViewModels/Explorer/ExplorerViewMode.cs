namespace ZenmeTor.App.ViewModels.Explorer;

/// <summary>
/// Mode d'affichage de l'arborescence. Portée par l'arborescence plutôt que par le bandeau latéral,
/// pour que la barre d'outils d'une fenêtre décrive l'arbre qu'elle montre.
/// </summary>
public enum ExplorerViewMode
{
    /// <summary>
    /// Shows the whole tree; the other modes narrow it.
    /// </summary>
    All,
    Favorites,
    Recent
}
