/*
 * Prepares an import dialog from a preview of a transfer package. The constructor turns package
 * counts, the export date and the vault state into display texts and default choices. ImportAsync
 * turns the user's choices into ImportOptions for the transfer service and keeps the returned
 * report on success. Validation and transfer errors end in ErrorMessage with a false result, and
 * the password array is cleared after every attempt.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;
using ZenmeTor.Infrastructure.Transfer;

namespace ZenmeTor.App.ViewModels.Transfer;

/// <summary>
/// Support de l'assistant d'import : choix de fusion, dossier de rattachement, identifiants.
/// </summary>
public sealed partial class ImportViewModel : ObservableObject
{
    private readonly ConfigurationTransferService _transfer;
    private readonly ILocalizer _localizer;
    private readonly ILogger _logger;

    public ImportViewModel(
        ConfigurationTransferService transfer,
        IVaultService vault,
        ImportPreview preview,
        string fileName,
        ILocalizer localizer,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(preview);
        _transfer = transfer;
        _localizer = localizer;
        _logger = logger;
        Preview = preview;

        var package = preview.Package;
        // The export time is stored in UTC and shown in local time with the current culture's
        // short general pattern "g".
        FileText = localizer.Format("Import.FileInfo", fileName,
            package.ExportedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        Summary = localizer.Format(
            "Import.Summary",
            package.ConnectionCount,
            package.FolderCount,
            package.CredentialCount);
        DuplicatesText = localizer.Format("Import.Duplicates", preview.Duplicates);
        // The invalid-entry text stays empty when nothing is invalid: 0 gives an empty string,
        // while 3 gives the formatted message.
        InvalidText = preview.Invalid > 0
            ? localizer.Format("Import.Invalid", preview.Invalid)
            : string.Empty;

        HasCredentials = package.HasCredentials;
        // Credentials can only be imported when the package carries them and the vault is
        // unlocked; the checkbox default copies this value.
        CanImportCredentials = package.HasCredentials
            && vault.State == VaultState.Unlocked;
        // The hint is empty when the package has no credentials. Otherwise it says either that
        // they can be imported or that the vault is locked.
        CredentialsHint = !package.HasCredentials
            ? string.Empty
            : localizer[vault.State == VaultState.Unlocked
                ? "Import.CredentialsHint"
                : "Import.CredentialsVaultLocked"];
        HasSettings = package.HasSettings;

        // By default duplicates are skipped and everything goes under a new root folder named with
        // today's short date. ImportSettings keeps its false default.
        SkipDuplicates = true;
        UseRootFolder = true;
        RootFolderName = localizer.Format(
            "Import.DefaultFolder",
            DateTime.Now.ToString("d", CultureInfo.CurrentCulture));
        // A package with credentials and a locked vault therefore starts with the box unchecked.
        ImportCredentials = CanImportCredentials;
        ErrorMessage = string.Empty;
    }

    public ImportPreview Preview { get; }

    /// <summary>Résultat de l'import, disponible après l'écriture.</summary>
    public ImportReport? Report { get; private set; }

    public string FileText { get; }

    public string Summary { get; }

    public string DuplicatesText { get; }

    public string InvalidText { get; }

    public bool HasCredentials { get; }

    public bool CanImportCredentials { get; }

    public string CredentialsHint { get; }

    public bool HasSettings { get; }

    /// <summary>Ignorer les fiches dont les coordonnées existent déjà.</summary>
    [ObservableProperty]
    public partial bool SkipDuplicates { get; set; }

    /// <summary>Regrouper les connexions sous un nouveau dossier racine.</summary>
    [ObservableProperty]
    public partial bool UseRootFolder { get; set; }

    [ObservableProperty]
    public partial string RootFolderName { get; set; }

    [ObservableProperty]
    public partial bool ImportCredentials { get; set; }

    [ObservableProperty]
    public partial bool ImportSettings { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; private set; }

    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>Écrit les fiches. Retourne faux en cas d'échec.</summary>
    public async Task<bool> ImportAsync(char[] password)
    {
        ArgumentNullException.ThrowIfNull(password);
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // When grouping is on, a blank or whitespace-only folder name stops the import before
            // anything is written. The folder name label is reused as the error text.
            if (UseRootFolder && string.IsNullOrWhiteSpace(RootFolderName))
            {
                ErrorMessage = _localizer["Folder.NameLabel"];
                return false;
            }
            // Each flag is checked again against what is possible. A ticked box imports no
            // credentials without CanImportCredentials and no settings without HasSettings. The
            // password is passed in every case.
            var options = new ImportOptions(
                SkipDuplicates,
                UseRootFolder ? RootFolderName : null,
                ImportCredentials && CanImportCredentials,
                password,
                ImportSettings && HasSettings);
            Report = await _transfer.ImportAsync(
                Preview.Package, options, CancellationToken.None);
            return true;
        }
        catch (ConfigurationTransferException exception)
        {
            // Transfer errors show their message without logging. Argument and invalid-operation
            // failures are logged as errors, and any other exception propagates.
            ErrorMessage = exception.Message;
            return false;
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException)
        {
            _logger.LogError(exception, "Import interrompu");
            ErrorMessage = exception.Message;
            return false;
        }
        finally
        {
            // The finally block clears the caller's array even on early return or failure. A retry
            // needs the password entered again.
            Array.Clear(password);
            IsBusy = false;
        }
    }
}
