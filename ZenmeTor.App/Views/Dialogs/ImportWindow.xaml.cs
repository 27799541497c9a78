/*
 * Runs a password-protected merge import through ImportViewModel and closes with DialogResult true
 * when ImportAsync reports success. The password box is emptied when the window closes.
 */
using System;
using System.Windows;
using ZenmeTor.App.ViewModels.Transfer;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Import par fusion d'un fichier exporté, protégé par mot de passe.
/// </summary>
public partial class ImportWindow : Window
{
    private readonly ImportViewModel _viewModel;

    public ImportWindow(ImportViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        Closed += (_, _) => PasswordBox.Clear();
    }

    private async void OnImportClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole await, and finally re-enables it after an
        // exception or a failed import.
        ImportButton.IsEnabled = false;
        try
        {
            if (await _viewModel.ImportAsync(SecureInput.Take(PasswordBox)))
            {
                DialogResult = true;
            }
        }
        finally
        {
            ImportButton.IsEnabled = true;
        }
    }
}
