/*
 * Drives the main window. It keeps the ordered tab collection (welcome, settings, connection
 * editors and sessions) and the selected tab, turns vault and theme state into bindable text, and
 * runs configuration import and export through dialogs. The session manager and the editor host
 * raise events that add or remove tabs, and session and vault events are posted through the UI
 * dispatcher before they touch bound state. InitializeAsync loads the theme, then the explorer,
 * then shows the welcome tab. ShutdownAsync closes sessions before disposing tabs, and Dispose
 * unhooks the handlers that the constructor subscribed.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeTor.App.Services;
using ZenmeTor.App.ViewModels.Explorer;
using ZenmeTor.App.ViewModels.Tabs;
using ZenmeTor.App.ViewModels.Transfer;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Infrastructure;
using ZenmeTor.Infrastructure.Transfer;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.App.ViewModels;

/// <summary>
/// Fenêtre principale : onglets, explorateur et barre d'état.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly ISessionManager _sessions;
    private readonly IConnectionFactory _factory;
    private readonly IThemeService _theme;
    private readonly IApplicationSettingsRepository _settings;
    private readonly IDialogService _dialogs;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILocalizer _localizer;
    private readonly AppPaths _paths;
    /// <summary>
    /// Maps each protocol to its view factory so that OnSessionOpened can pick one by lookup.
    /// </summary>
    private readonly Dictionary<ProtocolType, ISessionViewFactory> _viewFactories;
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly IVaultService _vault;
    private readonly ConnectionEditorHost _editorHost;
    private readonly ConfigurationTransferService _transfer;
    private readonly IApplicationLifetime _lifetime;
    /// <summary>
    /// Cached single-instance tabs. They are reset to null when removed, and ShowWelcome and
    /// ShowSettings also check Tabs.Contains, so a stale reference leads to a new tab.
    /// </summary>
    private WelcomeTabViewModel? _welcomeTab;
    private SettingsTabViewModel? _settingsTab;

    public MainWindowViewModel(
        ExplorerViewModel explorer,
        IStatusService status,
        ISessionManager sessions,
        IConnectionFactory factory,
        IThemeService theme,
        IApplicationSettingsRepository settings,
        IDialogService dialogs,
        IUiDispatcher dispatcher,
        ILocalizer localizer,
        AppPaths paths,
        IEnumerable<ISessionViewFactory> viewFactories,
        IVaultService vault,
        ConnectionEditorHost editorHost,
        ConfigurationTransferService transfer,
        IApplicationLifetime lifetime,
        ILogger<MainWindowViewModel> logger)
    {
        _transfer = transfer;
        _lifetime = lifetime;
        _editorHost = editorHost;
        // These subscriptions and the session and vault ones below are removed again in Dispose.
        _editorHost.TabRequested += OnEditorTabRequested;
        _editorHost.ActivationRequested += OnEditorActivationRequested;
        _vault = vault;
        _vault.StateChanged += OnVaultStateChanged;
        Explorer = explorer;
        Status = status;
        _sessions = sessions;
        _factory = factory;
        _theme = theme;
        _settings = settings;
        _dialogs = dialogs;
        _dispatcher = dispatcher;
        _localizer = localizer;
        _paths = paths;
        // ToDictionary throws ArgumentException if two injected factories report the same
        // Protocol.
        _viewFactories = viewFactories.ToDictionary(f => f.Protocol);
        _logger = logger;
        IsExplorerVisible = true;
        // A starting value only. LoadThemeAsync later sets it to whatever the stored setting
        // leaves applied.
        CurrentTheme = theme.Current;

        _sessions.SessionOpened += OnSessionOpened;
        _sessions.SessionClosed += OnSessionClosed;
        // SelectionText is computed from the explorer, so it is re-announced only when the
        // explorer's SelectedConnection changes.
        Explorer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ExplorerViewModel.SelectedConnection))
            {
                OnPropertyChanged(nameof(SelectionText));
            }
        };
    }

    public ObservableCollection<TabViewModelBase> Tabs { get; } = [];

    public ExplorerViewModel Explorer { get; }

    public IStatusService Status { get; }

    [ObservableProperty]
    public partial TabViewModelBase? SelectedTab { get; set; }

    [ObservableProperty]
    public partial bool IsExplorerVisible { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemTheme), nameof(IsLightTheme), nameof(IsDarkTheme))]
    public partial AppTheme CurrentTheme { get; private set; }

    public bool IsSystemTheme => CurrentTheme == AppTheme.System;

    public bool IsLightTheme => CurrentTheme == AppTheme.Light;

    public bool IsDarkTheme => CurrentTheme == AppTheme.Dark;

    /// <summary>
    /// Computed from Tabs.Count and not raised by the collection, so code that adds or removes tabs
    /// here raises HasTabs explicitly.
    /// </summary>
    public bool HasTabs => Tabs.Count > 0;

    /// <summary>
    /// Read on demand. OnSessionOpened and OnSessionClosed raise it so the count is refreshed.
    /// </summary>
    public string ActiveSessionsText => _localizer.Format("Status.ActiveSessions", _sessions.Sessions.Count);

    public string VaultStatusText => _localizer["Status.Vault." + VaultStateKey];

    /// <summary>
    /// An unlocked vault without a master password maps to the key "WindowsOnly". Any other state
    /// uses the enum name, so a Locked state reads "Status.Vault.Locked".
    /// </summary>
    private string VaultStateKey => _vault.State == VaultState.Unlocked && !_vault.HasMasterPassword
        ? "WindowsOnly"
        : _vault.State.ToString();

    public string VaultStateText => _localizer["Welcome.VaultState." + VaultStateKey];

    /// <summary>
    /// True only when the vault is unlocked and also has a master password, so the WindowsOnly case
    /// counts as not unlocked here.
    /// </summary>
    public bool IsVaultUnlocked => _vault.State == VaultState.Unlocked && _vault.HasMasterPassword;

    public string SelectionText
    {
        get
        {
            var connection = Explorer.SelectedConnection;
            // No selection gives an empty string. For example, host "srv" on port 22 with an empty
            // username gives "<short name> · srv:22", and the " · user" part is added only when a
            // username is present.
            return connection is null
                ? string.Empty
                : $"{ProtocolDefaults.GetShortName(connection.Protocol)} · {connection.Host}:{connection.Port}"
                + (string.IsNullOrEmpty(connection.Username) ? string.Empty : $" · {connection.Username}");
        }
    }

    public string WindowTitle => _localizer["App.Name"] + " " + AppInfo.Version;

    /// <summary>Charge l'explorateur puis affiche la page d'accueil.</summary>
    public async Task InitializeAsync()
    {
        // The theme is loaded first, and the welcome tab is created only after the explorer has
        // finished loading.
        await LoadThemeAsync();
        await Explorer.LoadAsync();
        ShowWelcome();
        _logger.LogInformation(
            "Interface initialisée ({Count} connexions, protocoles disponibles : {Protocols})",
            Explorer.ConnectionCount,
            _factory.SupportedProtocols.Count == 0 ? "aucun" : string.Join(", ", _factory.SupportedProtocols));
    }

    /// <summary>Ferme proprement les sessions et les onglets.</summary>
    public async Task ShutdownAsync()
    {
        // A failure while closing sessions is logged and swallowed, so DisposeTabs still runs.
        try
        {
            await _sessions.CloseAllAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Erreur lors de la fermeture des sessions");
        }

        DisposeTabs();
    }

    public void Dispose()
    {
        _sessions.SessionOpened -= OnSessionOpened;
        _sessions.SessionClosed -= OnSessionClosed;
        _vault.StateChanged -= OnVaultStateChanged;
        _editorHost.TabRequested -= OnEditorTabRequested;
        _editorHost.ActivationRequested -= OnEditorActivationRequested;
        // Iterates over a snapshot array, so changes to Tabs during disposal do not disturb the
        // loop.
        foreach (var tab in Tabs.ToArray())
        {
            tab.Dispose();
        }
    }

    /// <summary>
    /// Disposes every tab and empties the collection. Only _welcomeTab is reset, and ShowSettings
    /// relies on its Contains check to rebuild the settings tab.
    /// </summary>
    private void DisposeTabs()
    {
        foreach (var tab in Tabs.ToList())
        {
            tab.Dispose();
        }

        Tabs.Clear();
        _welcomeTab = null;
    }

    [RelayCommand]
    private void ShowWelcome()
    {
        if (_welcomeTab is null || !Tabs.Contains(_welcomeTab))
        {
            _welcomeTab = new WelcomeTabViewModel(Explorer, _factory, _localizer);
            // Inserted at index 0 so the welcome tab sits first, while other tabs are appended.
            Tabs.Insert(0, _welcomeTab);
            OnPropertyChanged(nameof(HasTabs));
        }

        SelectedTab = _welcomeTab;
    }

    [RelayCommand]
    private async Task CloseTabAsync(TabViewModelBase? tab)
    {
        // Null or non-closable tabs are ignored.
        if (tab is null || !tab.CanClose)
        {
            return;
        }

        if (tab is ConnectionEditorTabViewModel editor)
        {
            // Editor tabs are not removed here. OnEditorTabRequested removes the tab once its
            // Completion finishes.
            editor.Cancel();
            return;
        }

        if (tab is SessionTabViewModel sessionTab)
        {
            // Session tabs are not removed directly. OnSessionClosed removes the tab when the
            // manager reports the session as closed.
            await _sessions.CloseAsync(sessionTab.Session.Id);
        }
        else
        {
            RemoveTab(tab);
        }
    }

    [RelayCommand]
    private void ShowSettings()
    {
        if (_settingsTab is null || !Tabs.Contains(_settingsTab))
        {
            // The settings tab gets callbacks into this view model, so theme and palette changes
            // made there go through SetThemeAsync and SetPaletteAsync.
            _settingsTab = new SettingsTabViewModel(
                _vault,
                _dialogs,
                _dispatcher,
                _localizer,
                _paths,
                CurrentTheme,
                SetThemeAsync,
                _theme.Palette,
                SetPaletteAsync,
                OpenFolder,
                _lifetime.Restart,
                _logger);
            Tabs.Add(_settingsTab);
            OnPropertyChanged(nameof(HasTabs));
        }

        SelectedTab = _settingsTab;
    }

    [RelayCommand]
    private void ExportConfiguration()
    {
        var viewModel = new ExportViewModel(
            _transfer,
            _vault,
            Explorer.ConnectionCount,
            Explorer.FolderCount,
            _localizer,
            _logger);

        // A cancelled dialog does nothing. A confirmed dialog with a null Result also sets no
        // status.
        if (!_dialogs.ShowExport(viewModel))
        {
            return;
        }

        var result = viewModel.Result;
        if (result is not null)
        {
            Status.Set(_localizer.Format("Status.Exported", result.Connections, result.Folders, result.Credentials),
                StatusSeverity.Success);
        }
    }

    [RelayCommand]
    private async Task ImportConfigurationAsync()
    {
        var path = _dialogs.PickImportFile();
        if (path is null)
        {
            return;
        }

        ImportPreview preview;
        try
        {
            // The stream is disposed before the import dialog opens, because the preview is built
            // entirely from the package that has been read.
            await using var stream = File.OpenRead(path);
            var package = await _transfer.ReadAsync(stream);
            preview = await _transfer.PreviewAsync(package);
        }
        catch (Exception exception) when (exception is ConfigurationTransferException or IOException
                                          or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Lecture du fichier d'import impossible");
            _dialogs.ShowError(_localizer["Import.Title"], exception.Message);
            return;
        }

        var viewModel = new ImportViewModel(
            _transfer,
            _vault,
            preview,
            Path.GetFileName(path),
            _localizer,
            _logger);

        // Continues only if the dialog was confirmed and produced a non-null Report.
        if (!_dialogs.ShowImport(viewModel) || viewModel.Report is not { } report)
        {
            return;
        }

        // Reloads the explorer so the imported connections and folders appear.
        await Explorer.LoadAsync();

        // The theme arrives as text and is applied only if it parses as an AppTheme.
        if (report.Theme is not null && Enum.TryParse<AppTheme>(report.Theme, out var imported))
        {
            await SetThemeAsync(imported);
        }

        var message = _localizer.Format("Import.Report", report.ConnectionsImported, report.FoldersCreated,
            report.CredentialsImported, report.DuplicatesSkipped, report.InvalidSkipped);
        // At most 10 warnings are listed. With 13 warnings, the first 10 are joined and then
        // Import.MoreWarnings is formatted with 3.
        if (report.Warnings.Count > 0)
        {
            message += Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, report.Warnings.Take(10));
            if (report.Warnings.Count > 10)
            {
                message += Environment.NewLine + _localizer.Format("Import.MoreWarnings", report.Warnings.Count - 10);
            }
        }

        Status.Set(_localizer.Format("Status.Imported", report.ConnectionsImported), StatusSeverity.Success);
        _dialogs.ShowInfo(_localizer["Import.Title"], message);
    }

    [RelayCommand]
    private void OpenVault() => _dialogs.ShowVault();

    [RelayCommand]
    private void LockVault() => _vault.Lock();

    private void OnVaultStateChanged(object? sender, EventArgs e)
    {
        // Posted through the dispatcher rather than raised inline, whatever thread raised
        // StateChanged.
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(VaultStatusText));
            OnPropertyChanged(nameof(VaultStateText));
            OnPropertyChanged(nameof(IsVaultUnlocked));
        });
    }

    [RelayCommand]
    private void ToggleExplorer() => IsExplorerVisible = !IsExplorerVisible;

    [RelayCommand]
    private async Task SetThemeAsync(AppTheme theme)
    {
        // The theme is applied and the property updated before saving. A failed save is only
        // logged, so the new theme stays in effect for this run.
        _theme.Apply(theme);
        CurrentTheme = theme;
        // Keeps an open settings tab in step when the theme changes from the menu or from an
        // import.
        _settingsTab?.SyncTheme(theme);
        try
        {
            await _settings.SetAsync(SettingKeys.Theme, theme.ToString());
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Impossible d'enregistrer le thème");
        }
    }

    /// <summary>Enregistre la position et la taille de la fenêtre principale.</summary>
    public async Task SaveWindowPlacementAsync(WindowPlacement placement)
    {
        // A null placement throws before the try block, so it reaches the caller instead of being
        // logged.
        ArgumentNullException.ThrowIfNull(placement);
        try
        {
            await _settings.SetAsync(SettingKeys.WindowPlacement, placement.Serialize());
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Impossible d'enregistrer la position de la fenêtre");
        }
    }

    private async Task SetPaletteAsync(AccentPalette palette)
    {
        // There is no palette property here, so the palette is applied to the theme service and
        // then stored.
        _theme.ApplyPalette(palette);
        try
        {
            await _settings.SetAsync(SettingKeys.Palette, palette.ToString());
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Impossible d'enregistrer la palette de couleurs");
        }
    }

    [RelayCommand]
    private void OpenLogsFolder() => OpenFolder(_paths.LogsDirectory);

    [RelayCommand]
    private void OpenDataFolder() => OpenFolder(_paths.DataDirectory);

    [RelayCommand]
    private void ShowAbout() => _dialogs.ShowInfo(
        _localizer["About.Title"],
        _localizer.Format("About.Text", AppInfo.Version, Environment.Version, _paths.DataDirectory));

    private async Task LoadThemeAsync()
    {
        try
        {
            var stored = await _settings.GetAsync(SettingKeys.Theme);
            // A missing or unparseable setting leaves the current theme unchanged, and an equal
            // value is not reapplied.
            if (Enum.TryParse<AppTheme>(stored, out var theme) && theme != _theme.Current)
            {
                _theme.Apply(theme);
            }

            var storedPalette = await _settings.GetAsync(SettingKeys.Palette);
            // Enum.IsDefined rejects numeric text, such as "42", that TryParse accepts but that
            // names no palette.
            if (Enum.TryParse<AccentPalette>(storedPalette, out var palette)
                && Enum.IsDefined(palette)
                && palette != _theme.Palette)
            {
                _theme.ApplyPalette(palette);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Impossible de lire le thème enregistré");
        }

        // Outside the try block, so CurrentTheme matches the service even when reading the
        // settings fails.
        CurrentTheme = _theme.Current;
    }

    private void OpenFolder(string path)
    {
        try
        {
            // Creates the folder if it is absent, so the shell has a directory to open. Errors are
            // logged and shown in a dialog.
            Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Ouverture du dossier {Path} impossible", path);
            _dialogs.ShowError(_localizer["Error.Title"], exception.Message);
        }
    }

    /// <summary>
    /// An async void event handler. The editor tab stays open until its Completion task finishes,
    /// and then it is removed through RemoveTab.
    /// </summary>
    private async void OnEditorTabRequested(object? sender, ConnectionEditorTabViewModel tab)
    {
        Tabs.Add(tab);
        SelectedTab = tab;
        OnPropertyChanged(nameof(HasTabs));
        await tab.Completion;
        RemoveTab(tab);
    }

    private void OnEditorActivationRequested(object? sender, ConnectionEditorTabViewModel tab)
    {
        // Selects the editor only if its tab is still in the collection.
        if (Tabs.Contains(tab))
        {
            SelectedTab = tab;
        }
    }

    private void OnSessionOpened(object? sender, SessionEventArgs e)
    {
        _dispatcher.Post(() =>
        {
            // A protocol without a registered view factory leaves factory null, and the tab is
            // still created with that null.
            _viewFactories.TryGetValue(e.Session.Protocol, out var factory);
            var tab = new SessionTabViewModel(e.Session, factory, _sessions, _dispatcher, _localizer);
            Tabs.Add(tab);
            SelectedTab = tab;
            OnPropertyChanged(nameof(HasTabs));
            OnPropertyChanged(nameof(ActiveSessionsText));
        });
    }

    private void OnSessionClosed(object? sender, SessionEventArgs e)
    {
        _dispatcher.Post(() =>
        {
            // Finds the tab by session id. If no tab matches, only the session count is refreshed.
            var tab = Tabs.OfType<SessionTabViewModel>().FirstOrDefault(t => t.Session.Id == e.Session.Id);
            if (tab is not null)
            {
                RemoveTab(tab);
            }

            OnPropertyChanged(nameof(ActiveSessionsText));
        });
    }

    private void RemoveTab(TabViewModelBase tab)
    {
        // The index both detects a tab that is already gone and sets where the next selection
        // lands.
        var index = Tabs.IndexOf(tab);
        if (index < 0)
        {
            return;
        }

        Tabs.RemoveAt(index);
        tab.Dispose();
        if (tab == _welcomeTab)
        {
            _welcomeTab = null;
        }

        if (tab == _settingsTab)
        {
            _settingsTab = null;
        }

        // The selection moves only if it was empty or was the removed tab. With tabs [A, B, C] and
        // C selected at index 2, B becomes selected through Tabs[Math.Min(2, 1)]. Removing A at
        // index 0 selects the tab that slides into index 0.
        if (SelectedTab is null || SelectedTab == tab)
        {
            SelectedTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
        }

        OnPropertyChanged(nameof(HasTabs));
    }

    /// <summary>
    /// Generated change hook that keeps each tab's IsSelected flag matching SelectedTab.
    /// </summary>
    partial void OnSelectedTabChanged(TabViewModelBase? oldValue, TabViewModelBase? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
    }
}
