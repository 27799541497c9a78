/*
 * Code-behind for a two-pane file transfer control that turns list selection, mouse and keyboard
 * events into calls on a FileTransferViewModel. Once loaded, the view passes itself to the model's
 * Attach as the IFileTransferInteraction, so the model can ask for confirmations and typed names.
 * Selection changes are pushed to the model as they happen, so parameterless commands such as
 * delete, rename and download act on what is currently selected. A drag carries either local paths
 * or remote FileEntry arrays under private data formats. A drop on the remote pane uploads the
 * paths, and a drop on the local pane downloads the dragged entries.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>
/// Transfer surface: a local and a remote file pane with keyboard navigation and drag and drop.
/// </summary>
public partial class FileTransferView : UserControl, IFileTransferInteraction, IDisposable
{
    // Not Explorer's CF_*, so an external File Explorer never claims them.
    private const string LocalFormat = "ZenmeTor.LocalFiles";
    private const string RemoteFormat = "ZenmeTor.RemoteFiles";

    /// <summary>
    /// Dispose also disposes this model, so the view owns its lifetime and it must not be shared
    /// with a view that outlives this one.
    /// </summary>
    private readonly FileTransferViewModel _viewModel;
    /// <summary>
    /// Position of the last mouse-down over either list, taken relative to the root
    /// (GetPosition(null)); StartDrag measures movement from it to tell a click from a drag.
    /// </summary>
    private Point _dragStart;

    public FileTransferView(FileTransferViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        // Set once at construction, so the warning does not follow later changes to IsEncrypted.
        PlainWarning.Visibility = viewModel.IsEncrypted ? Visibility.Collapsed : Visibility.Visible;

        // Attached once the view is loaded.
        Loaded += (_, _) => viewModel.Attach(this);
    }

    public void Dispose()
    {
        _viewModel.Dispose();
        GC.SuppressFinalize(this);
    }

    #region Dialogs (IFileTransferInteraction)

    /// <summary>
    /// The default button is No, so pressing Enter answers no; closing the box also yields false,
    /// and only an explicit Yes returns true.
    /// </summary>
    public bool Confirm(string title, string message)
    {
        return MessageBox.Show(Window.GetWindow(this), message, title, MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Returns the trimmed text on OK, or null on Cancel or close; a blank entry comes back as an
    /// empty string, not null, and input is capped at 255 characters.
    /// </summary>
    public string? PromptText(string title, string label, string initialValue)
    {
        var box = new TextBox
        {
            Text = initialValue ?? string.Empty,
            MaxLength = 255,
            Margin = new Thickness(0, 6, 0, 14),
        };

        // OK / Cancel live under the field, not in a bar floating at the bottom right of the window.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new Button { Content = "OK", IsDefault = true, MinWidth = 90 },
                new Button { Content = "Annuler", IsCancel = true, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) },
            },
        };

        var window = new Window
        {
            Title = title,
            Owner = Window.GetWindow(this),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children = { new TextBlock { Text = label }, box, buttons },
            },
        };

        ((Button)buttons.Children[0]).Click += (_, _) => window.DialogResult = true;

        // Focus is set only once the box is part of the shown window, and the whole initial value
        // is selected so typing replaces it.
        window.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        return window.ShowDialog() == true ? box.Text.Trim() : null;
    }

    #endregion Dialogs (IFileTransferInteraction)

    #region Local pane

    /// <summary>
    /// Sends the full current selection each time, not just the items added or removed.
    /// </summary>
    private void OnLocalSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _viewModel.SetLocalSelection(LocalList.SelectedItems.Cast<FileEntry>());

    /// <summary>
    /// Resolves the row under the pointer rather than using SelectedItem, so a double-click on
    /// blank space opens nothing.
    /// </summary>
    private void OnLocalDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemUnderMouse(LocalList, e) is { } entry)
        {
            _viewModel.OpenLocal(entry);
        }
    }

    /// <summary>
    /// Enter needs a selected FileEntry, while Backspace goes up a level regardless of selection;
    /// other keys stay unhandled for the list's default behaviour.
    /// </summary>
    private void OnLocalKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && LocalList.SelectedItem is FileEntry selected)
        {
            _viewModel.OpenLocal(selected);
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            _viewModel.LocalUpCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnLocalPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _viewModel.NavigateLocal(LocalPathBox.Text.Trim());
            e.Handled = true;
        }
    }

    #endregion Local pane

    #region Remote pane

    private void OnRemoteSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _viewModel.SetRemoteSelection(RemoteList.SelectedItems.Cast<FileEntry>());

    private async void OnRemoteDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemUnderMouse(RemoteList, e) is { } entry)
        {
            await _viewModel.OpenRemoteAsync(entry);
        }
    }

    /// <summary>
    /// Handled is set before each await because an async void handler returns to the event system
    /// at its first await, and a later assignment would come after routing has finished. Delete and
    /// F2 act only when the command's CanExecute allows; otherwise, like Enter with nothing
    /// selected, the key falls through unhandled.
    /// </summary>
    private async void OnRemoteKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter when RemoteList.SelectedItem is FileEntry selected:
                e.Handled = true;
                await _viewModel.OpenRemoteAsync(selected);
                break;
            case Key.Back:
                e.Handled = true;
                await _viewModel.RemoteUpCommand.ExecuteAsync(null);
                break;
            case Key.Delete when _viewModel.RemoteDeleteCommand.CanExecute(null):
                e.Handled = true;
                await _viewModel.RemoteDeleteCommand.ExecuteAsync(null);
                break;
            case Key.F2 when _viewModel.RemoteRenameCommand.CanExecute(null):
                e.Handled = true;
                await _viewModel.RemoteRenameCommand.ExecuteAsync(null);
                break;
        }
    }

    private async void OnRemotePathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled before the await, for the same reason as in the remote key handler.
            e.Handled = true;
            await _viewModel.NavigateRemoteAsync(RemotePathBox.Text.Trim());
        }
    }

    #endregion Remote pane

    #region Drag and drop

    private void OnListPreviewMouseDown(object sender, MouseButtonEventArgs e) => _dragStart = e.GetPosition(null);

    /// <summary>
    /// Drive entries are dropped from the payload, so a selection of only drives gives an empty
    /// array and no drag starts; the array is rebuilt on every mouse move.
    /// </summary>
    private void OnLocalPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Captured as paths so the drop still works if the selection changes mid-drag.
        var paths = LocalList.SelectedItems.Cast<FileEntry>()
            .Where(f => !f.IsDrive)
            .Select(f => f.FullPath)
            .ToArray();

        StartDrag(e, LocalList, LocalFormat, paths);
    }

    /// <summary>
    /// The remote side drags the FileEntry objects themselves, which the local drop handler expects
    /// as FileEntry[].
    /// </summary>
    private void OnRemotePreviewMouseMove(object sender, MouseEventArgs e) =>
        StartDrag(e, RemoteList, RemoteFormat, RemoteList.SelectedItems.Cast<FileEntry>().ToArray());

    /// <summary>
    /// Checks run in order: left button held and a non-empty array payload, then movement past the
    /// system drag threshold on at least one axis, then the pointer over a row. DoDragDrop blocks
    /// until the drop completes and offers only Copy.
    /// </summary>
    private void StartDrag(MouseEventArgs e, ListView list, string format, object payload)
    {
        if (e.LeftButton != MouseButtonState.Pressed || payload is Array { Length: 0 })
        {
            return;
        }

        var delta = _dragStart - e.GetPosition(null);

        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Pressing over blank space never starts a drag.
        if (ItemUnderMouse(list, e) is null)
        {
            return;
        }

        var data = new DataObject(format, payload);
        DragDrop.DoDragDrop(list, data, DragDropEffects.Copy);
    }

    /// <summary>
    /// The remote pane accepts this view's local format and also the standard FileDrop format, so
    /// files dragged in from File Explorer can be uploaded too.
    /// </summary>
    private void OnRemoteDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(LocalFormat) || e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;

        e.Handled = true;
    }

    private async void OnRemoteDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        // Paths in this view's own format are preferred; FileDrop paths are used only when they
        // are absent, and a missing or empty list uploads nothing.
        var paths = e.Data.GetData(LocalFormat) as string[]
                    ?? e.Data.GetData(DataFormats.FileDrop) as string[];

        if (paths is { Length: > 0 })
        {
            await _viewModel.UploadPathsAsync(paths);
        }
    }

    private void OnLocalDragOver(object sender, DragEventArgs e)
    {
        // The local pane accepts only the remote format, so files from other sources are refused
        // here.
        e.Effects = e.Data.GetDataPresent(RemoteFormat) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnLocalDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        if (e.Data.GetData(RemoteFormat) is FileEntry[] entries && entries.Length > 0)
        {
            // DownloadCommand takes no parameter, so the dragged entries are handed over by
            // replacing the model's remote selection before running it.
            _viewModel.SetRemoteSelection(entries);
            await _viewModel.DownloadCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Hit-tests at the pointer and walks up the visual parents to the enclosing ListViewItem. Over
    /// a header, a scrollbar or blank space no item is found, and the method returns null.
    /// </summary>
    private static FileEntry? ItemUnderMouse(ListView list, MouseEventArgs e)
    {
        if (list.InputHitTest(e.GetPosition(list)) is not DependencyObject source)
        {
            return null;
        }

        while (source is not null && source is not ListViewItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }

        return (source as ListViewItem)?.DataContext as FileEntry;
    }

    #endregion Drag and drop
}
