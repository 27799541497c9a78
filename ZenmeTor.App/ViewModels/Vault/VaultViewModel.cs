using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>
/// Coffre-fort : déverrouillage, auto-verrouillage et gestion des identifiants.
/// Les mots de passe ne sont jamais lus au chargement ; <see cref="RevealAsync" /> les
/// déchiffre à la demande, sur l'élément sélectionné.
/// </summary>
public sealed partial class VaultViewModel : ObservableObject, IDisposable
{
    private readonly IVaultService _vault;
    private readonly IDialogService _dialogs;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILocalizer _localizer;
    private readonly ILogger<VaultViewModel> _logger;
    /// <summary>
    /// A single timer serves all reveals; each reveal restarts it for 30 seconds, and its tick
    /// hides everything.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private bool _loadingAutoLock;
    /// <summary>Numéro du dernier chargement de l'historique lancé.</summary>
    private int _historyLoad;

    /// <summary>Historique des mots de passe de l'identifiant sélectionné.</summary>
    public ObservableCollection<PasswordHistoryItem> History { get; } = [];

    /// <summary>Vrai s'il existe au moins une version archivée.</summary>
    public bool HasHistory => History.Count > 0;

    /// <summary>
    /// Vrai si l'identifiant sélectionné est un mot de passe : seul ce type d'identifiant a un
    /// historique.
    /// </summary>
    public bool IsPasswordCredential =>
        SelectedCredential is not null && SelectedCredential.Summary.Kind == CredentialKind.Password;

    /// <summary>
    /// Mot de passe affiché en clair. <see langword="null" /> tant qu'il est masqué.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPasswordRevealed), nameof(PasswordDisplay))]
    public partial string? RevealedPassword { get; private set; }

    public bool IsPasswordRevealed => RevealedPassword is not null;

    /// <summary>Motif de masquage lorsque le mot de passe est caché.</summary>
    public string PasswordDisplay => RevealedPassword ?? "••••••••••";

    public VaultViewModel(
        IVaultService vault,
        IDialogService dialogs,
        IUiDispatcher dispatcher,
        ILocalizer localizer,
        ILogger<VaultViewModel> logger)
    {
        _vault = vault;
        _dialogs = dialogs;
        _dispatcher = dispatcher;
        _localizer = localizer;
        _logger = logger;

        AutoLockOptions = AutoLockChoices.Build(localizer);
        // Initial choice of 15 minutes until LoadAsync replaces it with the vault's stored delay;
        // set under the same guard as LoadAsync so that it is never saved over the stored delay.
        _loadingAutoLock = true;
        SelectedAutoLock = AutoLockChoices.Select(AutoLockOptions, 15);
        _loadingAutoLock = false;

        _vault.StateChanged += OnVaultStateChanged;
        _hideTimer.Tick += (_, _) => HideSecrets();
    }

    /// <summary>Affiche ou masque le mot de passe de l'identifiant sélectionné.</summary>
    [RelayCommand]
    private async Task TogglePasswordAsync()
    {
        if (IsPasswordRevealed)
        {
            RevealedPassword = null;
            return;
        }

        var value = await RevealAsync(id => _vault.RevealPasswordAsync(id));
        if (value is not null)
        {
            RevealedPassword = value;
            // Stop then Start restarts the countdown, so each new reveal gets the full 30 seconds
            // instead of inheriting what is left from an earlier reveal.
            _hideTimer.Stop();
            _hideTimer.Start();
        }
    }

    /// <summary>Copie le mot de passe dans le presse-papiers, sans l'afficher.</summary>
    [RelayCommand]
    private async Task CopyPasswordAsync()
    {
        var value = await RevealAsync(id => _vault.RevealPasswordAsync(id));
        if (value is not null)
        {
            Copy(value);
        }
    }

    /// <summary>Affiche ou masque un mot de passe de l'historique.</summary>
    [RelayCommand]
    private async Task ToggleHistoryPasswordAsync(PasswordHistoryItem? item)
    {
        if (item is null)
        {
            return;
        }

        if (item.IsRevealed)
        {
            item.Revealed = null;
            return;
        }

        // The selected credential's id is ignored: the history entry carries its own id, but
        // RevealAsync still requires a selection and an unlocked vault.
        var value = await RevealAsync(_ => _vault.RevealHistoryPasswordAsync(item.Entry.Id));
        if (value is not null)
        {
            item.Revealed = value;
            // The history reveals share the same timer as the current password; its tick hides
            // every revealed value at once.
            _hideTimer.Stop();
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// Copie un mot de passe de l'historique dans le presse-papiers, sans l'afficher.
    /// </summary>
    [RelayCommand]
    private async Task CopyHistoryPasswordAsync(PasswordHistoryItem? item)
    {
        if (item is not null && await RevealAsync(_ => _vault.RevealHistoryPasswordAsync(item.Entry.Id)) is { } value)
        {
            Copy(value);
        }
    }

    /// <summary>Rétablit un mot de passe de l'historique comme courant, après confirmation.</summary>
    [RelayCommand]
    private async Task RestoreHistoryPasswordAsync(PasswordHistoryItem? item)
    {
        var credential = SelectedCredential;
        if (item is null || credential is null ||
            !_dialogs.Confirm(_localizer["History.Restore.Title"],
                _localizer.Format("History.Restore.Confirm", credential.Summary.Name,
                    item.ReplacedText)))
        {
            return;
        }

        try
        {
            // Only InvalidOperationException and ArgumentException are shown to the user; any
            // other exception propagates out of the command.
            await _vault.RestorePasswordAsync(item.Entry.Id);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            _dialogs.ShowError(_localizer["Error.Title"], exception.Message);
        }

        // Reloads even after a failed restore, so the list and the history reflect what the vault
        // actually holds.
        await LoadAsync();
        await LoadHistoryAsync();
    }

    /// <summary>Efface la totalité de l'historique de l'identifiant, après confirmation.</summary>
    [RelayCommand]
    private async Task ClearHistoryAsync()
    {
        var credential = SelectedCredential;
        if (credential is null || !HasHistory ||
            !_dialogs.Confirm(_localizer["History.Clear.Title"],
                _localizer.Format("History.Clear.Confirm", credential.Summary.Name, History.Count)))
        {
            return;
        }

        await _vault.ClearPasswordHistoryAsync(credential.Summary.Id);
        await LoadHistoryAsync();
    }

    /// <summary>
    /// Déchiffre un secret de l'identifiant sélectionné ; le tampon intermédiaire est effacé
    /// dans tous les cas.
    /// </summary>
    private async Task<string?> RevealAsync(Func<Guid, Task<char[]>> reveal)
    {
        var credential = SelectedCredential;
        // A locked or unconfigured vault yields null without calling the service, so every caller
        // treats null as "nothing to show or copy" and no dialog appears.
        if (credential is null || !IsUnlocked)
        {
            return null;
        }

        char[]? chars = null;
        try
        {
            chars = await reveal(credential.Summary.Id);
            // The returned string cannot be wiped, so it lives until collected; the char array is
            // the only copy this method can clear.
            return new string(chars);
        }
        catch (InvalidOperationException exception)
        {
            _dialogs.ShowError(_localizer["Error.Title"], exception.Message);
            return null;
        }
        finally
        {
            if (chars is not null)
            {
                // Runs on success and on failure: a failed decryption may still have returned a
                // buffer, and the plaintext copy must not linger in memory once the string has
                // been built.
                Array.Clear(chars);
            }
        }
    }

    private void Copy(string text)
    {
        // false = presse-papiers occupé : sans message, le clic paraîtrait sans effet.
        if (!SensitiveClipboard.SetText(text))
        {
            _dialogs.ShowError(_localizer["Error.Title"], _localizer["History.ClipboardBusy"]);
        }
    }

    /// <summary>
    /// Lit l'historique de l'identifiant sélectionné. Seuls les métadonnées sont lues ici : les
    /// mots de passe restent scellés jusqu'à une demande explicite de l'utilisateur.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        var load = ++_historyLoad;
        // Cleared first so that a locked vault, a missing selection or a read error never leaves
        // the previous credential's entries visible.
        History.Clear();

        var credential = SelectedCredential;
        // IsPasswordCredential is checked because only password credentials have a history; for
        // other kinds the list stays empty.
        if (credential is not null && IsUnlocked && IsPasswordCredential)
        {
            try
            {
                foreach (var entry in await _vault.GetPasswordHistoryAsync(credential.Summary.Id))
                {
                    // A newer load started meanwhile (the selection hook and a command both
                    // reload): only that one fills the list, so no entry appears twice.
                    if (load != _historyLoad)
                    {
                        break;
                    }

                    History.Add(new PasswordHistoryItem(entry,
                        entry.ReplacedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)));
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Lecture de l'historique des mots de passe impossible");
            }
        }

        // HasHistory is computed and not observed, so it must be raised by hand after each
        // rebuild, including when the list ends up empty or reading failed.
        OnPropertyChanged(nameof(HasHistory));
    }

    [RelayCommand]
    private void Lock() => _vault.Lock();

    /// <summary>État du coffre, exposé pour la liaison.</summary>
    public VaultState State => _vault.State;

    public bool IsNotConfigured => State == VaultState.NotConfigured;
    public bool IsLocked => State == VaultState.Locked;
    public bool IsUnlocked => State == VaultState.Unlocked;
    public bool HasCredentials => Credentials.Count > 0;

    public ObservableCollection<CredentialItem> Credentials { get; } = [];

    /// <summary>Délais d'auto-verrouillage proposés.</summary>
    public IReadOnlyList<AutoLockOption> AutoLockOptions { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCredentialCommand), nameof(DeleteCredentialCommand))]
    public partial CredentialItem? SelectedCredential { get; set; }

    [ObservableProperty]
    public partial AutoLockOption SelectedAutoLock { get; set; }

    /// <inheritdoc cref="IVaultService.HasMasterPassword" />
    public bool HasMasterPassword => _vault.HasMasterPassword;

    /// <summary>
    /// Vrai si le coffre existe et n'est protégé que par Windows, sans mot de passe maître.
    /// </summary>
    public bool IsWindowsOnly => !IsNotConfigured && !HasMasterPassword;

    /// <summary>
    /// Vrai si le coffre peut se verrouiller à la demande. Sans mot de passe il n'y a rien à
    /// redemander : la protection se fait toute seule, par Windows.
    /// </summary>
    public bool CanLock => IsUnlocked && HasMasterPassword;

    public string MasterPasswordButtonText =>
        _localizer[HasMasterPassword ? "Vault.ChangePassword" : "Vault.SetPassword"];

    /// <summary>
    /// Recharge l'état et la liste. Aucun secret n'est lu ici : les identifiants
    /// restent scellés jusqu'à une demande explicite.
    /// </summary>
    public async Task LoadAsync()
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsNotConfigured));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(IsUnlocked));
        RefreshProtection();

        // Guards OnSelectedAutoLockChanged: setting the choice from the stored value must not
        // write that value straight back to the vault.
        _loadingAutoLock = true;
        SelectedAutoLock = AutoLockChoices.Select(AutoLockOptions, _vault.AutoLockMinutes);
        _loadingAutoLock = false;

        // The id is captured before Clear, because clearing the list may reset the binding's
        // selection; it is then used to reselect the same credential in the rebuilt list, or none
        // if it was deleted.
        var selectedId = SelectedCredential?.Summary.Id;
        Credentials.Clear();

        if (!IsNotConfigured)
        {
            try
            {
                foreach (var summary in await _vault.GetCredentialsAsync())
                {
                    Credentials.Add(new CredentialItem(
                        summary,
                        _localizer[summary.Kind == CredentialKind.SshPrivateKey
                            ? "Credential.Kind.SshKey"
                            : "Credential.Kind.Password"],
                        summary.Domain is null
                            ? summary.Username ?? string.Empty
                            : $"{summary.Domain}\\{summary.Username}",
                        _localizer.Format("Credential.Usage", summary.UsedByConnections)));
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Lecture des identifiants impossible");
                _dialogs.ShowError(_localizer["Error.Title"], _localizer["Error.Database"]);
            }
        }

        // Assigning the selection triggers OnSelectedCredentialChanged, which hides revealed
        // secrets and reloads the history in the background.
        SelectedCredential = Credentials.FirstOrDefault(c => c.Summary.Id == selectedId);
        OnPropertyChanged(nameof(HasCredentials));
    }

    [RelayCommand]
    private async Task CreateVaultAsync()
    {
        if (IsNotConfigured && _dialogs.ShowMasterPasswordDialog(MasterPasswordMode.Create))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task UnlockAsync()
    {
        if (IsLocked && _dialogs.ShowMasterPasswordDialog(MasterPasswordMode.Unlock))
        {
            await LoadAsync();
        }
    }

    /// <summary>Ajoute ou change le mot de passe maître.</summary>
    [RelayCommand]
    private void ChangeMasterPassword()
    {
        // Captured before the dialog because HasMasterPassword changes once a password is set,
        // which would otherwise pick the wrong confirmation message.
        var changing = HasMasterPassword;
        if (_dialogs.ShowMasterPasswordDialog(changing ? MasterPasswordMode.Change : MasterPasswordMode.Set))
        {
            _dialogs.ShowInfo(_localizer["Vault.WindowTitle"], _localizer[changing ? "Vault.PasswordChanged" : "Vault.PasswordSet"]);
            // Only the protection-related properties change; the lock state and the list stay as
            // they are, so a full LoadAsync is not needed.
            RefreshProtection();
        }
    }

    [RelayCommand]
    private void RemoveMasterPassword()
    {
        // Two steps: a yes/no confirmation, then the password dialog in Remove mode, which
        // presumably asks for the current password before removing it.
        if (!HasMasterPassword || !_dialogs.Confirm(_localizer["Vault.Remove.Title"], _localizer["Vault.Remove.Confirm"]))
        {
            return;
        }

        if (_dialogs.ShowMasterPasswordDialog(MasterPasswordMode.Remove))
        {
            _dialogs.ShowInfo(_localizer["Vault.WindowTitle"], _localizer["Vault.PasswordRemoved"]);
            RefreshProtection();
        }
    }

    /// <summary>Rafraîchit ce qui dépend de <see cref="HasMasterPassword" />.</summary>
    private void RefreshProtection()
    {
        OnPropertyChanged(nameof(HasMasterPassword));
        OnPropertyChanged(nameof(IsWindowsOnly));
        OnPropertyChanged(nameof(CanLock));
        OnPropertyChanged(nameof(MasterPasswordButtonText));
    }

    [RelayCommand]
    private async Task AddCredentialAsync()
    {
        var editor = new CredentialEditorViewModel(null, _vault, _localizer);
        if (_dialogs.ShowCredentialEditor(editor))
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Also requires an unlocked vault: editing or deleting while locked would need secrets that
    /// are not available.
    /// </summary>
    private bool HasSelection => SelectedCredential is not null && IsUnlocked;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditCredentialAsync()
    {
        var selected = SelectedCredential;
        if (selected is null)
        {
            return;
        }

        var editor = new CredentialEditorViewModel(selected.Summary, _vault, _localizer);
        if (_dialogs.ShowCredentialEditor(editor))
        {
            await LoadAsync();
            // Une nouvelle version a peut-être été archivée.
            await LoadHistoryAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteCredentialAsync()
    {
        var selected = SelectedCredential;
        if (selected is null)
        {
            return;
        }

        // When connections use this credential, the message quotes their count so the user sees
        // what deleting it affects.
        var message = selected.Summary.UsedByConnections > 0
            ? _localizer.Format("Credential.DeleteUsedConfirm", selected.Summary.Name,
                selected.Summary.UsedByConnections)
            : _localizer.Format("Credential.DeleteConfirm", selected.Summary.Name);

        if (!_dialogs.Confirm(_localizer["Delete.Title"], message))
        {
            return;
        }

        await _vault.DeleteCredentialAsync(selected.Summary.Id);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ResetVaultAsync()
    {
        if (!_dialogs.Confirm(_localizer["Vault.Reset.Title"], _localizer["Vault.Reset.Confirm1"]))
        {
            return;
        }

        // Resetting needs two separate confirmations; declining either one leaves the vault
        // untouched.
        if (!_dialogs.Confirm(_localizer["Vault.Reset.Title"], _localizer["Vault.Reset.Confirm2"]))
        {
            return;
        }

        await _vault.ResetAsync();
        await LoadAsync();
    }

    public void Dispose()
    {
        _vault.StateChanged -= OnVaultStateChanged;
        // Hides any revealed values and stops the timer, so a tick can no longer reach this
        // instance once it is disposed.
        HideSecrets();
    }

    private async Task SaveAutoLockAsync(int minutes)
    {
        try
        {
            await _vault.SetAutoLockMinutesAsync(minutes);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Enregistrement du délai de verrouillage impossible");
        }
    }

    /// <summary>Masque les secrets affichés pour cet élément.</summary>
    private void HideSecrets()
    {
        _hideTimer.Stop();
        RevealedPassword = null;
        foreach (var version in History)
        {
            version.Revealed = null;
        }
    }

    private void OnVaultStateChanged(object? sender, EventArgs e)
    {
        // Le coffre peut se verrouiller sur le minuteur: on en sort visuellement.
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(State));
            OnPropertyChanged(nameof(IsNotConfigured));
            OnPropertyChanged(nameof(IsLocked));
            OnPropertyChanged(nameof(IsUnlocked));
            RefreshProtection();
            // CanExecute depends on IsUnlocked through HasSelection, so the edit and delete
            // buttons must be re-evaluated on every state change, not only when the selection
            // changes.
            EditCredentialCommand.NotifyCanExecuteChanged();
            DeleteCredentialCommand.NotifyCanExecuteChanged();
            if (!IsUnlocked)
            {
                HideSecrets();
                // Plus rien à afficher: sans cela, l'historique précédent reste visible sur
                // l'écran verrouillé.
                History.Clear();
                OnPropertyChanged(nameof(HasHistory));
            }
        });
    }

    partial void OnSelectedCredentialChanged(CredentialItem? value)
    {
        // Secrets are hidden before the new credential's history loads, so a value revealed for
        // one credential is never shown against another.
        HideSecrets();
        OnPropertyChanged(nameof(IsPasswordCredential));
        // Not awaited: a property-changed hook cannot be async, and LoadHistoryAsync catches its
        // own errors.
        _ = LoadHistoryAsync();
    }

    partial void OnSelectedAutoLockChanged(AutoLockOption value)
    {
        // Skips writes while loading, for a vault not yet created, and when the chosen delay
        // already equals the stored one.
        if (_loadingAutoLock || IsNotConfigured || value.Minutes == _vault.AutoLockMinutes)
        {
            return;
        }

        // Fire-and-forget est acceptable ici: une erreur de stockage est journalisée
        // et n'a pas de suite utilisateur immédiate.
        _ = SaveAutoLockAsync(value.Minutes);
    }
}
