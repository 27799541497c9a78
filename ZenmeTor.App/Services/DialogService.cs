/*
 * Provides the application's modal dialogs: message boxes, a text prompt, the vault and
 * master-password windows, import and export windows, and file and folder pickers. ActiveWindow
 * parents each one to the window active at call time, or else to the main window. Each call
 * returns only once the user closes the dialog. A boolean result is true only when the window's
 * DialogResult is true, so a window closed from its title bar counts as cancelled. On a locked
 * vault with no master password, the master-password path unlocks it without showing anything.
 */
using System.Windows;
using ZenmeTor.App.ViewModels.Transfer;
using ZenmeTor.App.ViewModels.Vault;
using ZenmeTor.App.Views.Dialogs;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.Services;

/// <summary>
/// Boîtes de dialogue de l'application, rattachées à la fenêtre active.
/// </summary>
public sealed class DialogService(ILocalizer localizer, IVaultService vault,
    IUiDispatcher dispatcher, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : IDialogService
{
    private ILocalizer _localizer = localizer;
    private IVaultService _vault = vault;
    private IUiDispatcher _dispatcher = dispatcher;
    private Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory = loggerFactory;

    public string? PromptText(string title, string label, string? initialValue = null)
    {
        var vm = new ViewModels.Dialogs.TextPromptViewModel(title, label, initialValue);
        var window = new Views.Dialogs.TextPromptWindow { DataContext = vm, Owner = ActiveWindow() };
        // Only accepted text is returned, and it is trimmed: "  logs  " comes back as "logs".
        // Cancel gives null.
        return window.ShowDialog() == true ? vm.Text.Trim() : null;
    }

    public bool Confirm(string title, string message)
    {
        // No is the default button, so Enter alone answers no. Only an explicit Yes returns true.
        return Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public void ShowError(string title, string message)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);

    public void ShowInfo(string title, string message)
        => Show(message, string.IsNullOrEmpty(title) ? _localizer["App.Name"] : title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);

    public bool ShowMasterPasswordDialog(MasterPasswordMode mode)
    {
        // This shortcut only covers Unlock on a locked vault without a master password. The call
        // waits synchronously for UnlockAsync with an empty password. Only
        // InvalidOperationException becomes an error box and false; any other exception reaches
        // the caller.
        if (mode == MasterPasswordMode.Unlock && _vault.State == VaultState.Locked && !_vault.HasMasterPassword)
        {
            // Pas de mot de passe maître : ouverture directe, sans saisie.
            try
            {
                return _vault.UnlockAsync([], CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (InvalidOperationException ex)
            {
                ShowError(_localizer["Vault.WindowTitle"], ex.Message);
                return false;
            }
        }

        var viewModel = new ViewModels.Vault.MasterPasswordViewModel(mode, _vault, _localizer);
        var window = new Views.Dialogs.MasterPasswordWindow(viewModel) { Owner = ActiveWindow() };
        // True only means the window was confirmed. The capture service re-reads the vault state
        // afterwards.
        return window.ShowDialog() == true;
    }

    public bool ShowCredentialEditor(CredentialEditorViewModel viewModel)
    {
        var window = new Views.Dialogs.CredentialEditorWindow(viewModel) { Owner = ActiveWindow() };
        return window.ShowDialog() == true;
    }

    public void ShowVault()
    {
        var logger = Microsoft.Extensions.Logging.LoggerFactoryExtensions.CreateLogger<VaultViewModel>(_loggerFactory);
        // The view model gets this same service, so the dialogs it opens use the same owner
        // lookup. The vault window's result is discarded.
        var viewModel = new VaultViewModel(_vault, this, _dispatcher, _localizer, logger);
        var window = new VaultWindow(viewModel) { Owner = ActiveWindow() };
        _ = window.ShowDialog();
    }

    public bool ShowExport(ExportViewModel viewModel)
    {
        var window = new Views.Dialogs.ExportWindow(viewModel) { Owner = ActiveWindow() };
        return window.ShowDialog() == true;
    }

    public bool ShowImport(ImportViewModel viewModel)
    {
        var window = new Views.Dialogs.ImportWindow(viewModel) { Owner = ActiveWindow() };
        return window.ShowDialog() == true;
    }

    public string? PickImportFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _localizer["Import.Title"],
            Filter = "Export zenmeTor (*.zenmetor.json;*.json)|*.zenmetor.json;*.json|Tous les fichiers (*.*)|*.*",
            CheckFileExists = true,
        };
        // Returns null on cancel. CheckFileExists makes the dialog refuse names of files that do
        // not exist.
        return dialog.ShowDialog(ActiveWindow()) == true ? dialog.FileName : null;
    }

    public string? PickFolder(string title)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = title,
        };
        return dialog.ShowDialog(ActiveWindow()) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Affiche un message rattaché à la fenêtre active quand il y en a une.
    /// </summary>
    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
    {
        var owner = ActiveWindow();
        return owner is null
            ? MessageBox.Show(message, title, buttons, image, defaultResult)
            : MessageBox.Show(owner, message, title, buttons, image, defaultResult);
    }

    private static Window? ActiveWindow()
    {
        var app = Application.Current;
        if (app is null)
        {
            return null;
        }

        // Returns null when there is no WPF application. Otherwise the active window comes first,
        // with the main window, possibly null, as the fallback.
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
    }
}
