using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeTor.App.Resources;
using ZenmeTor.App.Services;
using ZenmeTor.App.ViewModels.Vault;
using ZenmeTor.Core.Security;
using ZenmeTor.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ZenmeTor.App.ViewModels.Tabs;

/// <summary>Choix du thème proposé dans le panneau (une ligne par thème).</summary>
public sealed record ThemeOption(AppTheme Theme, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Palette d’accentuation proposée dans le panneau (une ligne avec nuancier).</summary>
public sealed record PaletteOption(AccentPalette Palette, string Label, Brush Swatch)
{
    public override string ToString() => Label;
}

/// <summary>
/// Sous-onglet « Paramètres » : coffre-fort (sécurité), affichage (thème) et
/// accès aux dossiers de données.
/// </summary>
public sealed partial class SettingsTabViewModel : TabViewModelBase
{
    private readonly IVaultService _vault;
    private readonly IDialogService _dialogs;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILocalizer _localizer;
    private readonly Func<AppTheme, Task> _applyTheme;
    private readonly Func<AccentPalette, Task> _applyPalette;
    private readonly Action<string> _openFolder;
    private readonly Action _restart;
    private readonly AppPaths _paths;
    private readonly ILogger _logger;

    private bool _loading;

    public SettingsTabViewModel(
        IVaultService vault,
        IDialogService dialogs,
        IUiDispatcher dispatcher,
        ILocalizer localizer,
        AppPaths paths,
        AppTheme currentTheme,
        Func<AppTheme, Task> applyTheme,
        AccentPalette currentPalette,
        Func<AccentPalette, Task> applyPalette,
        Action<string> openFolder,
        Action restart,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _vault = vault;
        _dialogs = dialogs;
        _dispatcher = dispatcher;
        _localizer = localizer;
        _applyTheme = applyTheme;
        _applyPalette = applyPalette;
        _openFolder = openFolder;
        _restart = restart;
        _paths = paths;
        _logger = logger;

        Title = localizer["Settings.Title"];
        Glyph = Glyphs.Settings;
        IconKey = "Icon.Settings";
        DataDirectory = paths.DataDirectory;
        LogsDirectory = paths.LogsDirectory;

        AutoLockOptions = AutoLockChoices.Build(localizer);
        // Les libellés viennent du menu et contiennent le « _ » de
        // l'accélérateur clavier : on le retire pour l'affichage.
        Themes =
        [
            new ThemeOption(AppTheme.System, localizer["Menu.Theme.System"].Replace("_", string.Empty, StringComparison.Ordinal)),
            new ThemeOption(AppTheme.Light, localizer["Menu.Theme.Light"].Replace("_", string.Empty, StringComparison.Ordinal)),
            new ThemeOption(AppTheme.Dark, localizer["Menu.Theme.Dark"].Replace("_", string.Empty, StringComparison.Ordinal))
        ];
        // Une entrée par valeur de l'énumération AccentPalette, dans son ordre.
        Palettes = [.. Enum.GetValues<AccentPalette>().Select(
            p => new PaletteOption(p, localizer[$"Settings.Palette.{p}"], SwatchFor(p)))];

        // _loading suppresses the OnSelected*Changed handlers while the initial selections are
        // set, so opening the panel never re-applies the theme or palette or rewrites the
        // auto-lock delay. It must be reset to false before the handlers can react to user
        // changes.
        _loading = true;
        // First throws if currentTheme has no matching entry in Themes, so every AppTheme value
        // passed in must be one of the three listed options.
        SelectedTheme = Themes.First(t => t.Theme == currentTheme);
        // Palettes holds one entry per AccentPalette value, so this lookup always finds a match
        // for a defined enum value.
        SelectedPalette = Palettes.First(p => p.Palette == currentPalette);

        SelectedAutoLock = AutoLockChoices.Select(AutoLockOptions, vault.AutoLockMinutes);
        _loading = false;

        _vault.StateChanged += OnVaultStateChanged;
    }

    public IReadOnlyList<AutoLockOption> AutoLockOptions { get; }

    public IReadOnlyList<ThemeOption> Themes { get; }

    public IReadOnlyList<PaletteOption> Palettes { get; }

    [ObservableProperty]
    private PaletteOption? _selectedPalette;

    /// <summary>Nuancier affiché pour une palette : couleur d'accentuation principale.</summary>
    private static Brush SwatchFor(AccentPalette palette)
    {
        // Palettes without a fixed colour in PaletteColors fall back to the current Windows accent
        // brush. Fixed colours are frozen so the shared brush stays read-only.
        if (ThemeService.PaletteColors.TryGetValue(palette, out Color accent))
        {
            SolidColorBrush brush = new(accent);
            brush.Freeze();
            return brush;
        }
        // Palette du système : couleur d'accentuation Windows actuelle.
        return SystemParameters.WindowGlassBrush;
    }

    public string DataDirectory { get; }

    public string LogsDirectory { get; }

    /// <summary>Texte d'état du coffre-fort (libellé du <see cref="VaultState"/>).</summary>
    public string VaultStateText
    {
        get
        {
            // Unlocked without a master password has its own label, because the vault is then
            // opened through Windows alone and cannot be locked by the user.
            string key = _vault.State == VaultState.Unlocked && !_vault.HasMasterPassword
                ? "WindowsOnly"
                : _vault.State.ToString();
            return _localizer["Status.Vault." + key];
        }
    }

    /// <summary>Un mot de passe maître est enregistré (extension du coffre possible).</summary>
    public bool HasMasterPassword => _vault.HasMasterPassword;

    /// <summary>
    /// Un mot de passe est-il enregistré ? Conditionne l’activation du
    /// verrouillage automatique et du verrouillage immédiat : sans mot de
    /// passe maître il n’y a rien à protéger (le coffre s’ouvre via Windows
    /// DPAPI au démarrage).
    /// </summary>
    public bool IsVaultConfigured => _vault.State != VaultState.NotConfigured;

    /// <summary>
    /// Lock actions are enabled only when a master password exists; an unlocked vault without one
    /// has nothing to relock.
    /// </summary>
    public bool IsVaultUnlocked =>
        _vault.State == VaultState.Unlocked && _vault.HasMasterPassword;

    [ObservableProperty]
    private AutoLockOption? _selectedAutoLock;

    [ObservableProperty]
    private ThemeOption? _selectedTheme;

    /// <summary>
    /// Reflète le thème courant sans relancer son application
    /// (appliqué depuis le menu « Affichage », qui joint le réglage).
    /// </summary>
    public void SyncTheme(AppTheme theme)
    {
        // The theme was already applied from the menu; _loading stops OnSelectedThemeChanged from
        // applying it a second time.
        _loading = true;
        SelectedTheme = Themes.First(t => t.Theme == theme);
        _loading = false;
    }

    [RelayCommand]
    private void ManageVault() => _dialogs.ShowVault();

    /// <summary>
    /// Ouvre la boîte de création du mot de passe maître (coffre non configuré).
    /// </summary>
    [RelayCommand]
    private void CreateVault() => _dialogs.ShowMasterPasswordDialog(MasterPasswordMode.Create);

    [RelayCommand]
    private void LockVault() => _vault.Lock();

    [RelayCommand]
    private void OpenDataFolder() => _openFolder(DataDirectory);

    [RelayCommand]
    private void OpenLogsFolder() => _openFolder(LogsDirectory);

    /// <summary>
    /// Texte de version affiché dans le panneau.
    /// </summary>
    public string VersionText => _localizer.Format("Settings.Version", AppInfo.Version);

    [RelayCommand]
    private void OpenWebsite()
    {
        const string url = "https://www.vendor-site.example";
        try
        {
            // Only launch failures (Win32Exception, InvalidOperationException) are caught; any
            // other exception propagates.
            AppInfo.OpenUrl(url);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Ouverture du site {Url} impossible", url);
            _dialogs.ShowError(_localizer["Error.Title"], ex.Message);
        }
    }

    /// <summary>
    /// Déplacer les données n’est possible qu’en installation normale
    /// (Program Files) : portable et Microsoft Store la refusent par conception.
    /// </summary>
    public bool CanMoveData => _paths.CanRelocate;

    /// <summary>Une migration est planifiée mais le redémarrage n’a pas encore eu lieu.</summary>
    public bool HasPendingMove => _paths.PendingMoveTarget is not null;

    /// <summary>Texte d’état du déplacement planifié.</summary>
    public string PendingMoveText =>
        _paths.PendingMoveTarget is { } target
            ? _localizer.Format("Settings.MoveData.Pending", target)
            : string.Empty;

    [RelayCommand]
    private void MoveData()
    {
        string title = _localizer["Settings.MoveData.Title"];
        string? folder = _dialogs.PickFolder(title);
        if (folder is null)
            return;
        if (!_dialogs.Confirm(title, _localizer.Format("Settings.MoveData.Confirm", DataDirectory, folder)))
            return;

        // RequestMove only records the target folder; the files are moved at the next start,
        // before the database is opened.
        try
        {
            // La migration effective se fait auprès du prochain démarrage,
            // avant l’ouverture de la base : jamais pendant que l’application
            // utilise les fichiers.
            _paths.RequestMove(folder);
        }
        catch (InvalidOperationException ex)
        {
            _dialogs.ShowError(title, ex.Message);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Enregistrement de la demande de déplacement impossible");
            _dialogs.ShowError(title, ex.Message);
            return;
        }

        _logger.LogInformation("Déplacement des données demandé vers {Target}", folder);
        // The pending-move properties are computed from _paths, so they need explicit
        // notifications after it changes.
        OnPropertyChanged(nameof(HasPendingMove));
        OnPropertyChanged(nameof(PendingMoveText));
        // Restarting is optional; if it is declined, the move stays pending until the next launch.
        if (_dialogs.Confirm(title, _localizer["Settings.MoveData.RestartNow"]))
            _restart();
    }

    [RelayCommand]
    private void CancelMove()
    {
        try
        {
            _paths.CancelMove();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Annulation du déplacement impossible");
            _dialogs.ShowError(_localizer["Settings.MoveData.Title"], ex.Message);
        }

        // Notifications are raised even when cancelling fails, so the UI shows whatever state
        // _paths actually holds.
        OnPropertyChanged(nameof(HasPendingMove));
        OnPropertyChanged(nameof(PendingMoveText));
    }

    /// <summary>Redémarre l’application pour appliquer le déplacement planifié.</summary>
    [RelayCommand]
    private void RestartNow() => _restart();

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing matters because the vault service holds a reference to this view model
        // through the handler.
        if (disposing)
            _vault.StateChanged -= OnVaultStateChanged;
        base.Dispose(disposing);
    }

    private async Task SaveAutoLockAsync(int minutes)
    {
        try
        {
            // The save runs without cancellation; any failure is logged and the user sees a
            // generic database error.
            await _vault.SetAutoLockMinutesAsync(minutes, System.Threading.CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Enregistrement du délai de verrouillage impossible");
            _dialogs.ShowError(_localizer["Error.Title"], _localizer["Error.Database"]);
        }
    }

    /// <summary>
    /// StateChanged may be raised off the UI thread; the property notifications and the selection
    /// change are posted to the dispatcher so bindings are updated on the UI thread.
    /// </summary>
    private void OnVaultStateChanged(object? sender, EventArgs e) =>
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(VaultStateText));
            OnPropertyChanged(nameof(IsVaultConfigured));
            OnPropertyChanged(nameof(IsVaultUnlocked));
            OnPropertyChanged(nameof(HasMasterPassword));
            // Re-selecting the option after a vault state change must not be taken as a user edit,
            // otherwise the value just read back from the vault would be saved again.
            _loading = true;
            SelectedAutoLock = AutoLockChoices.Select(
                AutoLockOptions, _vault.AutoLockMinutes);
            _loading = false;
        });

    [SuppressMessage(
        "CodeQuality",
        "IDE0051:Supprimer les membres privés non utilisés",
        Justification = "Partial genere par [ObservableProperty] : appele par le setter de SelectedPalette.")]
    partial void OnSelectedPaletteChanged(PaletteOption? value)
    {
        // The task is discarded without awaiting, so any failure in applying the palette is not
        // observed here.
        if (!_loading && value is not null)
            _ = _applyPalette(value.Palette);
    }

    [SuppressMessage(
        "CodeQuality",
        "IDE0051:Supprimer les membres privés non utilisés",
        Justification = "Partial genere par [ObservableProperty] : appele par le setter de SelectedAutoLock.")]
    partial void OnSelectedAutoLockChanged(AutoLockOption value)
    {
        // The delay is only saved when the vault exists and the minutes actually differ from the
        // stored value, so re-selecting the current option writes nothing.
        if (!_loading && IsVaultConfigured && value.Minutes != _vault.AutoLockMinutes)
            _ = SaveAutoLockAsync(value.Minutes);
    }

    [SuppressMessage(
        "CodeQuality",
        "IDE0051:Supprimer les membres privés non utilisés",
        Justification = "Partial genere par [ObservableProperty] : appele par le setter de SelectedTheme.")]
    partial void OnSelectedThemeChanged(ThemeOption? value)
    {
        // value is assumed non-null here because selections always come from Themes; a null
        // selection outside _loading would throw.
        if (!_loading)
            _ = _applyTheme(value!.Theme);
    }
}
