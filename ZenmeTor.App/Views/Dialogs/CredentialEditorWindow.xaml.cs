using System.Windows;
using ZenmeTor.App.ViewModels.Vault;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Ajout ou modification d'un identifiant du coffre : mot de passe, ou clé SSH lue depuis un
/// fichier. Les secrets ne passent que par les cases masquées et la clé lue par le modèle de vue.
/// </summary>
public partial class CredentialEditorWindow : Window
{
    private readonly CredentialEditorViewModel _viewModel;

    public CredentialEditorWindow(CredentialEditorViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += (_, _) => NameBox.Focus();
        Closed += (_, _) =>
        {
            PasswordBox.Clear();
            PassphraseBox.Clear();
            // The key read from a file is wiped however the dialog ends, saved or not.
            viewModel.ClearKey();
        };
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Clé privée SSH",
            Filter = "Tous les fichiers (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.LoadKeyFile(dialog.FileName);
        }
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Disabled during the await so a second click cannot save twice; both boxes are drained
        // into buffers that SaveAsync clears.
        SaveButton.IsEnabled = false;
        try
        {
            if (await _viewModel.SaveAsync(SecureInput.Take(PasswordBox), SecureInput.Take(PassphraseBox)))
            {
                DialogResult = true;
            }
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
