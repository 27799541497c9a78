using ZenmeTor.App.ViewModels.Dialogs;

namespace ZenmeTor.App.Services;

/// <summary>
/// Présente le formulaire de connexion de manière non bloquante, sans figer l'application ni ses
/// sessions incorporées pendant que le formulaire reste ouvert.
/// </summary>
public interface IConnectionEditorHost
{
    /// <summary>
    /// Completes with true when the form is accepted; a null id stands for a connection that does
    /// not exist yet.
    /// </summary>
    Task<bool> EditAsync(ConnectionEditorViewModel editor, Guid? connectionId, string title);
}
