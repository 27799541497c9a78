/*
 * Shows the vault dialog, starting the view model's LoadAsync once the window has loaded and
 * disposing the view model when the window closes.
 */
using ZenmeTor.App.ViewModels.Vault;

namespace ZenmeTor.App.Views.Dialogs;

public partial class VaultWindow : System.Windows.Window
{
    private readonly VaultViewModel _viewModel;

    public VaultWindow(VaultViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await viewModel.LoadAsync();
        Closed += (_, _) => viewModel.Dispose();
    }

    /// <summary>
    /// Double-clicking a credential runs the edit command only when it reports it can execute.
    /// </summary>
    private void OnCredentialDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_viewModel.EditCredentialCommand.CanExecute(null))
        {
            _viewModel.EditCredentialCommand.Execute(null);
        }
    }
}
