/*
 * Wraps a connection editor in a tab and exposes a task that finishes once with whether the edit
 * was saved. The editor's close request supplies the saved flag, while Cancel and disposal resolve
 * it to false.
 */
using ZenmeTor.App.Resources;
using ZenmeTor.App.ViewModels.Dialogs;

namespace ZenmeTor.App.ViewModels.Tabs;

/// <summary>
/// Onglet dédié à la création ou à la modification d'une connexion.
/// </summary>
public sealed class ConnectionEditorTabViewModel : TabViewModelBase
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside the
    /// event handler or Dispose that sets the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public ConnectionEditorTabViewModel(ConnectionEditorViewModel editor, Guid? connectionId, string title)
    {
        ArgumentNullException.ThrowIfNull(editor);
        Editor = editor;
        ConnectionId = connectionId;
        Title = title;
        ToolTip = title;
        // A null id means a new connection, which gets the add glyph and new-connection icon; any
        // id gets the edit ones.
        Glyph = connectionId is null ? Glyphs.Add : Glyphs.Edit;
        IconKey = connectionId is null ? "Icon.NewConnection" : "Icon.Edit";
        editor.CloseRequested += OnCloseRequested;
    }

    public ConnectionEditorViewModel Editor { get; }

    public Guid? ConnectionId { get; }

    public Task<bool> Completion => _completion.Task;

    public void Cancel()
    {
        _completion.TrySetResult(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Editor.CloseRequested -= OnCloseRequested;
            // TrySetResult keeps an earlier result, so a saved close followed by disposal still
            // reports true.
            _completion.TrySetResult(false);
        }

        base.Dispose(disposing);
    }

    private void OnCloseRequested(object? sender, bool saved)
    {
        _completion.TrySetResult(saved);
    }
}
