/*
 * Handles the encrypted export. Both password fields are taken, the view model validates them, a
 * target file is chosen, then ExportAsync is awaited and the window closes with DialogResult true
 * on success. The export button is disabled only around that await.
 */
using System;
using System.Windows;
using ZenmeTor.App.ViewModels.Transfer;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Export chiffré de la base : mot de passe deux fois, puis choix du fichier de destination.
/// </summary>
public partial class ExportWindow : Window
{
    private readonly ExportViewModel _viewModel;

    public ExportWindow(ExportViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Closed += (_, _) =>
        {
            PasswordBox.Clear();
            ConfirmBox.Clear();
        };
    }

    private async void OnExportClick(object sender, RoutedEventArgs e)
    {
        // Both fields are read before the try block, so the finally block can always clear the
        // confirmation array.
        var password = SecureInput.Take(PasswordBox);
        var confirmation = SecureInput.Take(ConfirmBox);
        try
        {
            if (!_viewModel.ValidatePasswords(password, confirmation))
            {
                // On a validation failure, and below on a cancelled file dialog, the password
                // array is cleared here because it never reaches ExportAsync.
                Array.Clear(password);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = (string)FindResource("Export.Title"),
                FileName = ExportViewModel.DefaultFileName,
                Filter = "Export zenmeTor (*.zenmetor.json)|*.zenmetor.json|JSON (*.json)|*.json",
                AddExtension = true,
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(this) != true)
            {
                Array.Clear(password);
                return;
            }

            ExportButton.IsEnabled = false;
            if (await _viewModel.ExportAsync(dialog.FileName, password))
            {
                DialogResult = true;
            }
        }
        finally
        {
            Array.Clear(confirmation);
            // The button is re-enabled after any outcome, including an exception or a failed
            // export.
            ExportButton.IsEnabled = true;
        }
    }
}
