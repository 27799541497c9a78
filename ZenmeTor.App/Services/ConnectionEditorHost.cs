using ZenmeTor.App.ViewModels.Dialogs;
using ZenmeTor.App.ViewModels.Tabs;

namespace ZenmeTor.App.Services;

/// <summary>
/// Ouvre l'éditeur de connexion dans un onglet. Une connexion ne peut avoir qu'un onglet
/// d'édition ouvert à la fois : une nouvelle demande l'active au lieu d'en ouvrir un second.
/// </summary>
public sealed class ConnectionEditorHost : IConnectionEditorHost
{
    public event EventHandler<ConnectionEditorTabViewModel>? TabRequested;
    public event EventHandler<ConnectionEditorTabViewModel>? ActivationRequested;

    private readonly Dictionary<Guid, ConnectionEditorTabViewModel> _openEditors = [];

    public async Task<bool> EditAsync(ConnectionEditorViewModel editor, Guid? connectionId, string title)
    {
        ArgumentNullException.ThrowIfNull(editor);

        // A second request for a connection already being edited only brings its tab forward and
        // reports false.
        if (connectionId is { } id && _openEditors.TryGetValue(id, out var existing))
        {
            ActivationRequested?.Invoke(this, existing);
            return false;
        }

        var tab = new ConnectionEditorTabViewModel(editor, connectionId, title);
        // New connections have no id, so any number of their editors may be open at once.
        if (connectionId is { } editedId)
        {
            _openEditors[editedId] = tab;
        }

        // The entry is removed in finally so a faulted or cancelled tab still frees the connection
        // for a new editor.
        try
        {
            TabRequested?.Invoke(this, tab);
            return await tab.Completion;
        }
        finally
        {
            if (connectionId is { } closedId)
            {
                _openEditors.Remove(closedId);
            }
        }
    }
}
