using ZenmeTor.App.ViewModels.Vault;
using CredentialEditorViewModel = ZenmeTor.App.ViewModels.Vault.CredentialEditorViewModel;

namespace ZenmeTor.App.Services;

/// <summary>
/// Abstraction de toutes les boîtes de dialogue modales de l'application. Les ViewModels les utilisent
/// sans référencer de type WPF, ce qui permet de les tester avec un faux.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Returns null when the prompt is cancelled, so callers can tell that apart from empty input.
    /// </summary>
    string? PromptText(string title, string label, string? initialValue = null);

    bool Confirm(string title, string message);

    void ShowError(string title, string message);

    void ShowInfo(string title, string message);

    /// <summary>
    /// True only when the password operation for the given mode completed.
    /// </summary>
    bool ShowMasterPasswordDialog(MasterPasswordMode mode);

    bool ShowCredentialEditor(CredentialEditorViewModel viewModel);

    void ShowVault();

    bool ShowExport(ViewModels.Transfer.ExportViewModel viewModel);

    bool ShowImport(ViewModels.Transfer.ImportViewModel viewModel);

    /// <summary>
    /// Both pickers return null when the user cancels.
    /// </summary>
    string? PickImportFile();

    string? PickFolder(string title);
}
