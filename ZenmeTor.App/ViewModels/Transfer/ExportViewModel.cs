using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;
using ZenmeTor.Infrastructure.Transfer;

namespace ZenmeTor.App.ViewModels.Transfer;

/// <summary>
/// Support de la boîte d'export : choix du contenu, mot de passe de protection, écriture
/// du fichier chiffré.
/// </summary>
public sealed partial class ExportViewModel : ObservableObject
{
    private readonly ConfigurationTransferService _transfer;
    private readonly ILocalizer _localizer;
    private readonly ILogger _logger;

    public ExportViewModel(
        ConfigurationTransferService transfer,
        IVaultService vault,
        int connectionCount,
        int folderCount,
        ILocalizer localizer,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(vault);
        _transfer = transfer;
        _localizer = localizer;
        _logger = logger;

        Summary = localizer.Format("Export.Summary", connectionCount, folderCount);
        // Credentials can be included only with an unlocked vault; a locked or absent vault only
        // changes the hint text.
        CanIncludeCredentials = vault.State == VaultState.Unlocked;
        CredentialsHint = localizer[vault.State switch
        {
            VaultState.Unlocked => "Export.CredentialsHint",
            VaultState.Locked => "Export.CredentialsLocked",
            _ => "Export.CredentialsNoVault",
        }];
        IncludeSettings = true;
        ErrorMessage = string.Empty;
    }

    public string Summary { get; }

    public bool CanIncludeCredentials { get; }

    public string CredentialsHint { get; }

    /// <summary>
    /// Rappel de la stratégie appliquée au mot de passe de protection.
    /// </summary>
    public string PolicyText
        => _localizer.Format("Export.PasswordPolicy", MasterPasswordPolicy.MinimumLength);

    [ObservableProperty]
    public partial bool IncludeCredentials { get; set; }

    [ObservableProperty]
    public partial bool IncludeSettings { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; private set; }

    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>Résultat de l'export, disponible après l'écriture du fichier.</summary>
    public ExportResult? Result { get; private set; }

    /// <summary>Nom de fichier proposé par défaut.</summary>
    public static string DefaultFileName
        => $"ZenmeTor-export-{DateTime.Now:yyyyMMdd-HHmm}.zenmetor.json";

    /// <summary>Vrai quand les deux zones concordent et respectent le format.</summary>
    public bool ValidatePasswords(char[] password, char[] confirmation)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(confirmation);
        ErrorMessage = string.Empty;
        // When credentials are excluded, any password, even an empty or mismatched one, is
        // accepted.
        if (!IncludeCredentials)
        {
            // Sans identifiants, le mot de passe ne protège rien : il n'est pas nécessaire.
            return true;
        }

        // The length is checked before the match, so a short password reports the policy text even
        // if the confirmation differs.
        if (password.Length < MasterPasswordPolicy.MinimumLength)
        {
            ErrorMessage = PolicyText;
            return false;
        }

        if (!password.AsSpan().SequenceEqual(confirmation))
        {
            ErrorMessage = _localizer["Vault.Error.Mismatch"];
            return false;
        }

        return true;
    }

    /// <summary>
    /// Écrit le fichier dans un fichier temporaire puis le remplace, afin de ne jamais
    /// laisser un export tronqué à l'emplacement choisi.
    /// </summary>
    public async Task<bool> ExportAsync(string path, char[] password)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        // The temporary file sits next to the target, so File.Move stays on the same volume and
        // replaces the target in one step.
        string temporary = path + ".tmp";
        try
        {
            // The stream must be closed before the move, otherwise the file is still open and the
            // move fails.
            await using (var stream = new FileStream(
                temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Result = await _transfer.ExportAsync(
                    stream,
                    new ExportOptions(
                        IncludeCredentials,
                        IncludeCredentials ? password : null,
                        IncludeSettings),
                    CancellationToken.None);
            }

            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception)
            when (exception is ConfigurationTransferException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Export impossible");
            ErrorMessage = exception.Message;
            TryDelete(temporary);
            return false;
        }
        finally
        {
            // The buffer is cleared even when it was not used, so the caller's array is always
            // emptied after the call.
            if (password is not null)
            {
                Array.Clear(password);
            }

            IsBusy = false;
        }
    }

    /// <summary>
    /// A failed cleanup is ignored so the original export error stays the one shown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
