/*
 * Keeps an in-memory connection catalog from the repository in _catalog and rebuilds the displayed
 * Nodes tree from it whenever the search text, protocol filter or view mode changes. Each
 * management command goes through RunAsync. RunAsync runs one repository call, turns failures into
 * error dialogs, reloads the whole catalog through LoadAsync and reselects a node by Id, because
 * every rebuild recreates the node objects. Folder expansion choices live in _expandedFolders,
 * apart from the nodes, and only change on expansions made outside a rebuild and outside
 * filtering. The _rebuilding flag stops events raised during reconstruction from clearing the
 * selection or the saved expansion state. Opening a connection goes through the session manager
 * and then reloads the catalog so the recent list follows last use.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeTor.App.Services;
using ZenmeTor.App.ViewModels.Dialogs;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Services;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.App.ViewModels.Explorer;

/// <summary>
/// État de l'explorateur des connexions : arborescence, recherche, filtres et actions
/// de gestion (création, modification, déplacement, suppression, connexion).
/// </summary>
public sealed partial class ExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Caps only the Recent view mode built in Rebuild. The RecentConnections property applies its
    /// own separate limit of 8.
    /// </summary>
    private const int RecentLimit = 30;

    private readonly IConnectionRepository _repository;
    private readonly ISessionManager _sessions;
    private readonly IConnectionFactory _factory;
    private readonly IDialogService _dialogs;
    private readonly IStatusService _status;
    private readonly ILocalizer _localizer;
    private readonly ILogger<ExplorerViewModel> _logger;
    /// <summary>
    /// Built in the constructor with ToDictionary, so two editor factories reporting the same
    /// protocol make construction throw an ArgumentException.
    /// </summary>
    private readonly Dictionary<ProtocolType, IProtocolSettingsEditorFactory> _settingsEditors;
    private readonly IVaultService _vault;
    private readonly IConnectionEditorHost _editorHost;

    /// <summary>
    /// Dossiers dépliés choisis par l'utilisateur. L'état déplié n'est pas stocké sur le nœud
    /// et le jeu conservé est indépendant du filtrage : ainsi la recherche peut tout déplier
    /// sans que le nœud perde sa propre préférence.
    /// </summary>
    private readonly HashSet<Guid> _expandedFolders = [];
    /// <summary>
    /// The single snapshot that counts, recent and favourite lists, folder options and the tree are
    /// all computed from. It is replaced as a whole by LoadAsync and ReloadRecentAsync, and starts
    /// as Empty so these members work before the first load.
    /// </summary>
    private ConnectionCatalog _catalog = ConnectionCatalog.Empty;
    /// <summary>
    /// True only while Rebuild runs. OnNodeSelectionChanged and OnFolderExpansionChanged read it to
    /// ignore events caused by clearing and recreating nodes.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// Set as the last constructor statement; until then Rebuild returns at once, so no tree is
    /// built before the filter and view mode options exist.
    /// </summary>
    private readonly bool _initialized;

    /// <summary>Raised after the catalogue has been reloaded from the database.</summary>
    public event EventHandler? CatalogChanged;

    /// <summary>Nœuds de premier niveau de l'arborescence affichée.</summary>
    public ObservableCollection<TreeNodeViewModel> Nodes { get; } = [];

    /// <summary>Protocol filter options, the first one meaning "no filter".</summary>
    public IReadOnlyList<ProtocolFilterOption> ProtocolFilters { get; }

    /// <summary>View mode options.</summary>
    public IReadOnlyList<ViewModeOption> ViewModes { get; }

    /// <summary>
    /// Generated observable property: each change raises PropertyChanged for SelectedConnection and
    /// re-evaluates CanExecute for every command listed. It is set from node selection callbacks
    /// and cleared at the start of each Rebuild.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedConnection))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleFavoriteCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenAllInFolderCommand))]
    private TreeNodeViewModel? _selectedNode;

    /// <summary>
    /// Written only by Rebuild, which sets it when no node was produced; EmptyMessage is notified
    /// with it so the view can tell an empty catalog from a filter with no result.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyMessage))]
    public partial bool IsEmpty { get; private set; }

    /// <summary>Texte de recherche : filtrage immédiat à la frappe.</summary>
    [ObservableProperty]
    private string _searchText;

    /// <summary>
    /// Changing it rebuilds the tree through OnSelectedProtocolFilterChanged.
    /// </summary>
    [ObservableProperty]
    private ProtocolFilterOption _selectedProtocolFilter;

    /// <summary>
    /// Changing it notifies CanDragDrop and rebuilds the tree through OnSelectedViewModeChanged.
    /// </summary>
    [ObservableProperty]
    private ViewModeOption _selectedViewMode;

    /// <summary>Connexion sélectionnée, ou null si le noeud est un dossier.</summary>
    public ConnectionEntry? SelectedConnection => (SelectedNode as ConnectionNodeViewModel)?.Connection;

    /// <summary>Nombre total de connexions au catalogue (hors filtres), affiché dans la barre d'état.</summary>
    public int ConnectionCount => _catalog.Connections.Count;

    /// <summary>Nombre total de dossiers au catalogue (hors filtres), affiché dans la barre d'état.</summary>
    public int FolderCount => _catalog.Folders.Count;

    /// <summary>
    /// Vrai uniquement en mode classique : les modes favoris et récents sont des vues
    /// construites, déplacer un nœud y serait incohérent.
    /// </summary>
    public bool CanDragDrop => SelectedViewMode.Mode == ExplorerViewMode.All;

    /// <summary>
    /// Services are stored first, then the option lists are built. The observable backing fields
    /// are then assigned directly rather than through their generated properties, so no change
    /// handler or Rebuild runs during construction.
    /// </summary>
    public ExplorerViewModel(IConnectionRepository repository, ISessionManager sessions,
        IConnectionFactory factory, IDialogService dialogs, IStatusService status,
        ILocalizer localizer, IEnumerable<IProtocolSettingsEditorFactory> settingsEditors,
        IVaultService vault, IConnectionEditorHost editorHost, ILogger<ExplorerViewModel> logger)
    {
        _editorHost = editorHost;
        _vault = vault;
        _settingsEditors = settingsEditors.ToDictionary(f => f.Protocol);
        _repository = repository;
        _sessions = sessions;
        _factory = factory;
        _dialogs = dialogs;
        _status = status;
        _localizer = localizer;
        _logger = logger;

        // The first option carries a null protocol. Rebuild passes that null to
        // ConnectionSearch.Matches, and IsFiltering treats it as no protocol filter; the other
        // options follow in ProtocolDefaults.All order.
        List<ProtocolFilterOption> filters =
        [
            new ProtocolFilterOption(null, localizer["Explorer.AllProtocols"])
        ];
        filters.AddRange(ProtocolDefaults.All.Select(p =>
            new ProtocolFilterOption(p, ProtocolDefaults.GetShortName(p))));
        ProtocolFilters = new ReadOnlyCollection<ProtocolFilterOption>(filters);

        ViewModes =
        [
            new ViewModeOption(ExplorerViewMode.All, localizer["Explorer.View.All"]),
            new ViewModeOption(ExplorerViewMode.Favorites, localizer["Explorer.View.Favorites"]),
            new ViewModeOption(ExplorerViewMode.Recent, localizer["Explorer.View.Recent"])
        ];

        // Direct field writes: the generated setters would call the partial change handlers, which
        // rebuild the tree.
        _searchText = string.Empty;
        _selectedProtocolFilter = ProtocolFilters[0];
        _selectedViewMode = ViewModes[0];
        _initialized = true;
    }

    /// <summary>Message affiché quand l'arborescence est vide.</summary>
    public string EmptyMessage => _catalog.Connections.Count == 0 && _catalog.Folders.Count == 0
        ? _localizer["Explorer.Empty"]
        : _localizer["Explorer.NoResult"];

    /// <summary>Connexions triées par date de dernière utilisation (8 au plus).</summary>
    public IReadOnlyList<ConnectionEntry> RecentConnections =>
        _catalog.Connections
            .Where(c => c.LastConnectedUtc != null)
            .OrderByDescending(c => c.LastConnectedUtc)
            .Take(8)
            .ToList();

    /// <summary>Connexions favorites, triées par nom.</summary>
    public IReadOnlyList<ConnectionEntry> FavoriteConnections =>
        _catalog.Connections
            .Where(c => c.IsFavorite)
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Vrai si l'application dispose d'un client pour ce protocole.</summary>
    public bool IsProtocolSupported(ProtocolType protocol) => _factory.IsSupported(protocol);

    /// <summary>
    /// Looks the connection up in the current snapshot, writes the credential onto that in-memory
    /// entry and persists it. An unknown id saves nothing, but RunAsync still reloads the catalog
    /// and keeps the current selection.
    /// </summary>
    public Task AttachCredentialAsync(Guid connectionId, Guid credentialId) =>
        RunAsync(async () =>
        {
            ConnectionEntry? connection = _catalog.Connections.FirstOrDefault(c => c.Id == connectionId);
            if (connection is not null)
            {
                connection.CredentialId = credentialId;
                await _repository.UpdateConnectionAsync(connection, CancellationToken.None);
            }
        });

    private bool HasConnectionSelected => SelectedNode is ConnectionNodeViewModel;

    private bool HasFolderSelected => SelectedNode is FolderNodeViewModel;

    private bool HasSelection => SelectedNode is not null;

    /// <summary>
    /// The availability flag comes from _factory.IsSupported in CreateConnectionNode, so a
    /// connection whose protocol has no client cannot be connected from the selection.
    /// </summary>
    private bool CanConnect => SelectedNode is ConnectionNodeViewModel { IsProtocolAvailable: true };

    /// <summary>Charge le catalogue et reconstruit l'arborescence.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // On failure the catalog falls back to Empty after an error dialog, so the tree shows
            // the empty message instead of stale data.
            _catalog = await _repository.GetCatalogAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chargement des connexions impossible");
            _dialogs.ShowError(_localizer["Error.Title"], _localizer["Error.LoadConnections"]);
            _catalog = ConnectionCatalog.Empty;
        }

        // Every member derived from _catalog is notified after the rebuild, and CatalogChanged is
        // raised even when loading failed.
        Rebuild();
        OnPropertyChanged(nameof(ConnectionCount));
        OnPropertyChanged(nameof(FolderCount));
        OnPropertyChanged(nameof(RecentConnections));
        OnPropertyChanged(nameof(FavoriteConnections));
        CatalogChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Réinitialise les filtres, déplie les dossiers de la connexion puis la sélectionne.
    /// Sans effet si elle est absente du catalogue.
    /// </summary>
    public void RevealConnection(Guid connectionId)
    {
        // Searched in the current snapshot only; an id that is not loaded yet is ignored.
        ConnectionEntry? connection = _catalog.Connections.FirstOrDefault(c => c.Id == connectionId);
        if (connection is null)
        {
            return;
        }

        // Les filtres masqueraient le nœud et la sélection ne déclencherait alors aucune
        // action visible, ce qui ressemblerait à un bouton mort.
        SearchText = string.Empty;
        // Each assignment that actually changes a value triggers its own Rebuild. Clearing the
        // filters also makes IsFiltering false, so the final Rebuild takes expansion from
        // _expandedFolders.
        SelectedProtocolFilter = ProtocolFilters[0];
        SelectedViewMode = ViewModes[0];

        Dictionary<Guid, ConnectionFolder> folders = _catalog.Folders.ToDictionary(f => f.Id);
        Guid? folderId = connection.FolderId;
        // Walks from the connection's folder up to the root and records each folder as expanded.
        // It stops at a null parent or at a folder missing from the snapshot. Example: a
        // connection in C, with C under B and B under A at the root, adds C, B and A.
        while (folderId is { } id && folders.TryGetValue(id, out ConnectionFolder? folder))
        {
            _expandedFolders.Add(id);
            folderId = folder.ParentId;
        }

        Rebuild();
        // Depth-first search in the rebuilt tree; the node can only be missing if the connection
        // is no longer in the rebuilt catalog.
        TreeNodeViewModel? node = FindNode(Nodes, connectionId);
        if (node is not null)
        {
            node.IsSelected = true;
        }
    }

    /// <summary>Options de dossier proposées dans les éditeurs, triées par chemin complet.</summary>
    public IReadOnlyList<FolderOption> GetFolderOptions()
    {
        // The root option, with a null id, always comes first. Every folder then follows, labelled
        // by FolderHierarchy.GetPath with " / " between levels and sorted by that path,
        // case-insensitively.
        Dictionary<Guid, ConnectionFolder> folders = _catalog.Folders.ToDictionary(f => f.Id);
        List<FolderOption> options = [new FolderOption(null, _localizer["Explorer.RootFolder"])];
        options.AddRange(_catalog.Folders
            .Select(f => new FolderOption(f.Id, FolderHierarchy.GetPath(folders, f.Id, " / ")))
            .OrderBy(o => o.Path, StringComparer.CurrentCultureIgnoreCase));
        return options;
    }

    /// <summary>
    /// Vrai si le nœud peut être déposé dans le dossier cible (null : la racine) : en mode
    /// classique seulement, ailleurs que là où il est déjà, et, pour un dossier, ni en lui-même
    /// ni dans l'un de ses descendants.
    /// </summary>
    public bool CanMove(TreeNodeViewModel source, Guid? targetFolderId) => CanDragDrop && source switch
    {
        ConnectionNodeViewModel node => node.Connection.FolderId != targetFolderId,
        FolderNodeViewModel node => node.Folder.ParentId != targetFolderId
            && (targetFolderId is not { } target || !FolderHierarchy.IsSelfOrDescendant(_catalog.Folders, node.Id, target)),
        _ => false
    };

    /// <summary>Déplace un noeud existant dans un dossier, ou à la racine si la cible est null.</summary>
    public async Task MoveAsync(TreeNodeViewModel source, Guid? targetFolderId)
    {
        // Checked again here because the call can come straight from the view, for instance a
        // drop, without asking CanMove first.
        ArgumentNullException.ThrowIfNull(source);

        if (!CanMove(source, targetFolderId))
        {
            return;
        }

        // Label for the status message: the target folder's name, an empty string if that id is
        // not in the snapshot, or the localized root label for null.
        string targetName = targetFolderId is { } id
            ? _catalog.Folders.FirstOrDefault(f => f.Id == id)?.Name ?? string.Empty
            : _localizer["Explorer.RootFolder"];

        // Passes source.Id so the moved node is selected again once RunAsync has reloaded the
        // tree.
        await RunAsync(async () =>
        {
            if (source is ConnectionNodeViewModel)
            {
                await _repository.MoveConnectionAsync(source.Id, targetFolderId, CancellationToken.None);
            }
            else
            {
                await _repository.MoveFolderAsync(source.Id, targetFolderId, CancellationToken.None);
            }

            // Reads the target's ancestry from the pre-reload snapshot. This holds because CanMove
            // rejects dropping a folder into its own subtree, so the target's parent chain is
            // unchanged by the move.
            ExpandAncestors(targetFolderId);
            _status.Set(_localizer.Format("Status.Moved", source.Name, targetName), StatusSeverity.Success);
        }, source.Id);
    }

    /// <summary>
    /// Concurrent executions are allowed, so a new editor can be opened while an earlier one is
    /// still awaited.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task NewConnectionAsync()
    {
        IReadOnlyList<FolderOption> folders = GetFolderOptions();
        // The new connection defaults to the selected folder, or to the folder of the selected
        // connection.
        Guid? currentFolder = CurrentFolderId();
        // ConfigureAwait(true) resumes on the captured context, since the code after it touches
        // view-model state and observable collections.
        IReadOnlyList<CredentialSummary> credentials = await LoadCredentialsAsync().ConfigureAwait(true);
        ConnectionEditorViewModel editor = new(
            null, folders, currentFolder, _factory.SupportedProtocols, _settingsEditors, credentials, _localizer);
        // Returns without saving when the editor is dismissed or produces no entry.
        if (!await _editorHost.EditAsync(editor, null, _localizer["Editor.TitleNew"]).ConfigureAwait(true) ||
            editor.Result is not { } entry)
        {
            return;
        }

        // The new entry's id is passed so it becomes the selected node after the reload, and its
        // folder chain is expanded first.
        await RunAsync(async () =>
        {
            await _repository.AddConnectionAsync(entry, CancellationToken.None);
            ExpandAncestors(entry.FolderId);
            _status.Set(_localizer.Format("Status.ConnectionCreated", entry.Name), StatusSeverity.Success);
        }, entry.Id);
    }

    /// <summary>
    /// A null answer from the prompt is taken as cancel; the parent folder follows the current
    /// selection, as for new connections.
    /// </summary>
    [RelayCommand]
    private async Task NewFolderAsync()
    {
        string? name = _dialogs.PromptText(_localizer["Folder.NewTitle"], _localizer["Folder.NameLabel"]);
        if (name is null)
        {
            return;
        }

        Guid? parentId = CurrentFolderId();
        ConnectionFolder folder = new()
        {
            Name = name,
            ParentId = parentId
        };

        await RunAsync(async () =>
        {
            await _repository.AddFolderAsync(folder, CancellationToken.None);
            // Records the parent and all its ancestors as expanded so the new folder is visible
            // after the reload.
            ExpandAncestors(parentId);
            _status.Set(_localizer.Format("Status.FolderCreated", name), StatusSeverity.Success);
        }, folder.Id);
    }

    /// <summary>
    /// Guarded by CanConnect; the type test below covers a selection that changed before execution.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        if (SelectedNode is ConnectionNodeViewModel node)
        {
            await OpenConnectionAsync(node.Connection).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Connections open the shared editor. Folders have no editor here and are renamed instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection), AllowConcurrentExecutions = true)]
    private async Task EditAsync()
    {
        switch (SelectedNode)
        {
            case ConnectionNodeViewModel { Connection: var connection } node:
                IReadOnlyList<FolderOption> folders = GetFolderOptions();
                // The editor starts on the connection's own folder, not on the selection-based
                // default used for new connections.
                Guid? currentFolder = node.Connection.FolderId;
                IReadOnlyList<CredentialSummary> credentials = await LoadCredentialsAsync().ConfigureAwait(true);
                ConnectionEditorViewModel editor = new(
                    connection, folders, currentFolder, _factory.SupportedProtocols, _settingsEditors, credentials, _localizer);
                if (await _editorHost.EditAsync(editor, node.Id, _localizer.Format("Editor.TabEdit", node.Name)).ConfigureAwait(true) &&
                    editor.Result is { } entry)
                {
                    await RunAsync(async () =>
                    {
                        await _repository.UpdateConnectionAsync(entry, CancellationToken.None);
                        ExpandAncestors(entry.FolderId);
                        _status.Set(_localizer.Format("Status.ConnectionUpdated", entry.Name), StatusSeverity.Success);
                    }, entry.Id);
                }

                break;

            // Calls the method directly, not the command. RenameFolderAsync checks the selected
            // node's type itself, so its CanExecute is not needed here.
            case FolderNodeViewModel:
                await RenameFolderAsync();
                break;
        }
    }

    /// <summary>
    /// The copy gets a localized name built from the original's name. Its own id is passed to
    /// RunAsync so the copy, not the original, is selected after the reload.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasConnectionSelected))]
    private async Task DuplicateAsync()
    {
        if (SelectedNode is not ConnectionNodeViewModel node)
        {
            return;
        }

        string name = _localizer.Format("Explorer.CopyName", node.Connection.Name);
        ConnectionEntry copy = node.Connection.CloneAsNew(name);

        await RunAsync(async () =>
        {
            await _repository.AddConnectionAsync(copy, CancellationToken.None);
            _status.Set(_localizer.Format("Status.ConnectionDuplicated", node.Connection.Name), StatusSeverity.Success);
        }, copy.Id);
    }

    /// <summary>
    /// Nothing is written or reloaded when the prompt is cancelled or the name is left unchanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasFolderSelected))]
    private async Task RenameFolderAsync()
    {
        if (SelectedNode is not FolderNodeViewModel node)
        {
            return;
        }

        string? name = _dialogs.PromptText(_localizer["Folder.RenameTitle"], _localizer["Folder.NameLabel"], node.Name);
        if (name is null || name == node.Name)
        {
            return;
        }

        // The folder's id is passed so it stays selected once the tree is rebuilt with the new
        // name.
        await RunAsync(() => _repository.RenameFolderAsync(node.Id, name, CancellationToken.None), node.Id);
    }

    [RelayCommand(CanExecute = nameof(HasConnectionSelected))]
    private async Task ToggleFavoriteAsync()
    {
        if (SelectedNode is not ConnectionNodeViewModel node)
        {
            return;
        }

        // The new state is computed from the snapshot before the write. After the reload the node
        // shows whatever the repository then holds.
        bool favorite = !node.Connection.IsFavorite;

        await RunAsync(async () =>
        {
            await _repository.SetFavoriteAsync(node.Id, favorite, CancellationToken.None);
            _status.Set(_localizer.Format(favorite ? "Status.FavoriteAdded" : "Status.FavoriteRemoved", node.Name), StatusSeverity.Success);
        }, node.Id);
    }

    /// <summary>
    /// No selectId is given, so RunAsync keeps the deleted node's id. FindNode no longer finds it
    /// after the reload, and the selection ends up empty.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        switch (SelectedNode)
        {
            case ConnectionNodeViewModel node:
                if (!_dialogs.Confirm(_localizer["Delete.Title"], _localizer.Format("Delete.ConnectionConfirm", node.Name)))
                {
                    return;
                }

                await RunAsync(async () =>
                {
                    await _repository.DeleteConnectionAsync(node.Id, CancellationToken.None);
                    _status.Set(_localizer.Format("Status.Deleted", node.Name), StatusSeverity.Success);
                });
                break;

            case FolderNodeViewModel node:
                // The set includes the folder itself, hence Count - 1 for subfolders. Example: a
                // folder with two child folders and one grandchild gives 4 ids and 3 subfolders.
                // Connections are counted across the whole subtree, and the short message is used
                // only when both counts are zero.
                IReadOnlySet<Guid> ids = FolderHierarchy.GetSelfAndDescendants(_catalog.Folders, node.Id);
                int subFolders = ids.Count - 1;
                int connections = _catalog.Connections.Count(c => c.FolderId is { } id && ids.Contains(id));
                string confirmation = subFolders == 0 && connections == 0
                    ? _localizer.Format("Delete.EmptyFolderConfirm", node.Name)
                    : _localizer.Format("Delete.FolderConfirm", node.Name, subFolders, connections);

                if (!_dialogs.Confirm(_localizer["Delete.Title"], confirmation))
                {
                    return;
                }

                await RunAsync(async () =>
                {
                    await _repository.DeleteFolderAsync(node.Id, CancellationToken.None);
                    _status.Set(_localizer.Format("Status.Deleted", node.Name), StatusSeverity.Success);
                });
                break;
        }
    }

    /// <summary>
    /// True only for a folder whose subtree holds at least one connection with a supported
    /// protocol.
    /// </summary>
    private bool CanOpenAllInFolder => SelectedNode is FolderNodeViewModel node &&
        GetConnectionsInFolder(node.Id).Any(c => _factory.IsSupported(c.Protocol));

    [RelayCommand(CanExecute = nameof(CanOpenAllInFolder))]
    private async Task OpenAllInFolderAsync()
    {
        if (SelectedNode is not FolderNodeViewModel node)
        {
            return;
        }

        // Example: five connections in the subtree, two with unsupported protocols. The
        // confirmation offers 3, and a second line reports 2 skipped; that line is added only when
        // the count is above zero.
        List<ConnectionEntry> all = GetConnectionsInFolder(node.Id).ToList();
        List<ConnectionEntry> openable = all.Where(c => _factory.IsSupported(c.Protocol)).ToList();

        string message = _localizer.Format("OpenAll.Confirm", openable.Count, node.Name);
        int skipped = all.Count - openable.Count;
        if (skipped > 0)
        {
            message += Environment.NewLine + _localizer.Format("OpenAll.Skipped", skipped);
        }

        if (!_dialogs.Confirm(_localizer["OpenAll.Title"], message))
        {
            return;
        }

        // Connections are opened one after another. Each call awaits the session and reloads the
        // catalog before the next one starts.
        foreach (ConnectionEntry connection in openable)
        {
            await OpenConnectionAsync(connection).ConfigureAwait(true);
        }
    }

    /// <summary>Open the connection through the session manager.</summary>
    public async Task OpenConnectionAsync(ConnectionEntry connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // An unsupported protocol only shows an information dialog: no status change and no
        // catalog reload.
        if (!_factory.IsSupported(connection.Protocol))
        {
            _dialogs.ShowInfo(_localizer["App.Name"],
                _localizer.Format("Protocol.NotAvailable", ProtocolDefaults.GetShortName(connection.Protocol)));
            return;
        }

        // The status moves from connecting to connected, cancelled as a warning, or failed as an
        // error that includes the exception message.
        _status.Set(_localizer.Format("Status.Connecting", connection.Name), StatusSeverity.Info);
        try
        {
            await _sessions.OpenAsync(connection).ConfigureAwait(true);
            _status.Set(_localizer.Format("Status.Connected", connection.Name), StatusSeverity.Success);
        }
        catch (OperationCanceledException)
        {
            _status.Set(_localizer.Format("Status.ConnectionCancelled", connection.Name), StatusSeverity.Warning);
        }
        catch (Exception ex)
        {
            _status.Set(_localizer.Format("Status.ConnectionFailed", connection.Name, ex.Message), StatusSeverity.Error);
        }
        finally
        {
            // Runs whatever the outcome, so RecentConnections reflects any last-use time the
            // repository now holds.
            await ReloadRecentAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// A vault failure is only logged and returns an empty list, so the connection editor still
    /// opens, just without credentials to choose.
    /// </summary>
    private async Task<IReadOnlyList<CredentialSummary>> LoadCredentialsAsync()
    {
        try
        {
            return await _vault.GetCredentialsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Liste des identifiants indisponible");
            return [];
        }
    }

    /// <summary>
    /// Lighter than LoadAsync: it only notifies RecentConnections and raises CatalogChanged, and
    /// rebuilds the tree only in Recent view. Failures are logged without a dialog, so a connection
    /// attempt never ends in a database error popup.
    /// </summary>
    private async Task ReloadRecentAsync()
    {
        try
        {
            _catalog = await _repository.GetCatalogAsync();
            OnPropertyChanged(nameof(RecentConnections));
            CatalogChanged?.Invoke(this, EventArgs.Empty);
            if (SelectedViewMode.Mode == ExplorerViewMode.Recent)
            {
                Rebuild();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Actualisation des connexions récentes impossible");
        }
    }

    /// <summary>
    /// Evaluated lazily against the current snapshot and covers the folder's whole subtree.
    /// Root-level connections, whose FolderId is null, never match.
    /// </summary>
    private IEnumerable<ConnectionEntry> GetConnectionsInFolder(Guid folderId)
    {
        IReadOnlySet<Guid> ids = FolderHierarchy.GetSelfAndDescendants(_catalog.Folders, folderId);
        return _catalog.Connections.Where(c => c.FolderId is { } id && ids.Contains(id));
    }

    /// <summary>Dossier cible des créations : celui sélectionné, ou le dossier de la connexion sélectionnée.</summary>
    private Guid? CurrentFolderId() => SelectedNode switch
    {
        FolderNodeViewModel { Id: var id } => id,
        ConnectionNodeViewModel { Connection: var connection } => connection.FolderId,
        _ => null
    };

    /// <summary>Déplie chaque dossier depuis la racine jusqu'au dossier donné pour révéler un nouveau nœud.</summary>
    private void ExpandAncestors(Guid? folderId)
    {
        // Walks from the given folder up to the root, recording each id. Unlike the loop in
        // RevealConnection, an id missing from the snapshot is still recorded, and the walk stops
        // there.
        Dictionary<Guid, ConnectionFolder> folders = _catalog.Folders.ToDictionary(f => f.Id);
        Guid? current = folderId;
        while (current is { } id)
        {
            _expandedFolders.Add(id);
            current = folders.TryGetValue(id, out ConnectionFolder? folder) ? folder.ParentId : null;
        }
    }

    /// <summary>Exécute l'opération puis recharge et resélectionne le noeud concerné.</summary>
    private async Task RunAsync(Func<Task> operation, Guid? selectId = null)
    {
        // Captured before the operation because the reload recreates every node. An explicit id,
        // such as a new or moved entity, wins over the current selection.
        Guid? keepSelection = selectId ?? SelectedNode?.Id;

        // Known refusals show their own message; any other exception is logged and shown as a
        // generic database error. Both paths still go on to reload.
        try
        {
            await operation();
        }
        catch (Exception ex) when (ex is EntityNotFoundException or InvalidOperationException or ArgumentException)
        {
            _logger.LogWarning(ex, "Opération refusée");
            _dialogs.ShowError(_localizer["Error.Title"], ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'accès à la base de données");
            _dialogs.ShowError(_localizer["Error.Title"], _localizer["Error.Database"]);
        }

        // Reloads even after a failure, so the tree always reflects what the repository holds.
        await LoadAsync();

        // Les nœuds sont recréés : la sélection est restaurée par identité.
        if (keepSelection is { } id)
        {
            // Selecting the recreated node goes through its selection callback, which sets
            // SelectedNode again.
            TreeNodeViewModel? node = FindNode(Nodes, id);
            if (node is not null)
            {
                node.IsSelected = true;
            }
        }
    }

    /// <summary>
    /// Recalcule l'arborescence : la recherche multi-jeton se fait dans
    /// <see cref="ConnectionSearch"/>, puis, en filtrage, seuls les dossiers ayant un
    /// descendant visible sont conservés. Les favoris et les récents sont des listes à plat,
    /// sans placement dans l'arborescence.
    /// </summary>
    private void Rebuild()
    {
        // Skipped during construction, when the generated change handlers could otherwise fire
        // before the option lists and _initialized are ready.
        if (!_initialized)
        {
            return;
        }

        // While this is true, deselection and expansion events from old or new nodes are ignored.
        _rebuilding = true;
        try
        {
            // The selected id is kept before clearing, because the node objects are about to be
            // discarded.
            Guid? selectedId = SelectedNode?.Id;
            Nodes.Clear();
            // Cleared explicitly. Deselection callbacks from the removed nodes are ignored while
            // rebuilding, so they cannot do it themselves.
            SelectedNode = null;

            string? query = SearchText;
            // The search and protocol filter apply in every view mode. The mode only decides how
            // the matching connections are laid out.
            ProtocolType? protocol = SelectedProtocolFilter?.Protocol;
            List<ConnectionEntry> matches = _catalog.Connections
                .Where(c => ConnectionSearch.Matches(c, query, protocol))
                .ToList();

            // Favorites and Recent add flat lists of connection nodes with no folders. Only the
            // default mode builds the folder tree.
            switch (SelectedViewMode?.Mode ?? ExplorerViewMode.All)
            {
                case ExplorerViewMode.Favorites:
                    foreach (ConnectionEntry connection in matches
                        .Where(c => c.IsFavorite)
                        .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        Nodes.Add(CreateConnectionNode(connection));
                    }
                    break;

                case ExplorerViewMode.Recent:
                    // Newest first, limited to RecentLimit; connections never opened have no
                    // LastConnectedUtc and are left out.
                    foreach (ConnectionEntry connection in matches
                        .Where(c => c.LastConnectedUtc != null)
                        .OrderByDescending(c => c.LastConnectedUtc)
                        .Take(RecentLimit))
                    {
                        Nodes.Add(CreateConnectionNode(connection));
                    }
                    break;

                default:
                    BuildTree(matches);
                    break;
            }

            // Reflects the filtered result, not the catalog; EmptyMessage tells the two cases
            // apart.
            IsEmpty = Nodes.Count == 0;

            // Restores the previous selection only if the same id is still visible under the
            // current filters.
            if (selectedId is { } id)
            {
                TreeNodeViewModel? node = FindNode(Nodes, id);
                if (node is not null)
                {
                    node.IsSelected = true;
                }
            }
        }
        finally
        {
            // Reset in finally so a throwing rebuild cannot leave events suppressed. HasFolders
            // and IsAllExpanded depend on the new nodes and are notified here.
            _rebuilding = false;
            OnPropertyChanged(nameof(HasFolders));
            OnPropertyChanged(nameof(IsAllExpanded));
        }
    }

    private void BuildTree(List<ConnectionEntry> matches)
    {
        // A lookup returns an empty sequence for a missing key, and the null key holds root-level
        // folders and connections.
        bool filtering = IsFiltering;
        ILookup<Guid?, ConnectionEntry> connectionsByFolder = matches.ToLookup(c => c.FolderId);
        ILookup<Guid?, ConnectionFolder> foldersByParent = _catalog.Folders.ToLookup(f => f.ParentId);

        // Compté depuis l'intégralité du catalogue : le nombre ne dépend pas de la recherche.
        ILookup<Guid?, ConnectionEntry> allByFolder = _catalog.Connections.ToLookup(c => c.FolderId);
        // Counts every connection in the folder's subtree from the full catalog, ignoring filters.
        // Example: folder A holds 2 connections and child B holds 3, so A shows 5 and B shows 3.
        // It is recomputed for each folder node.
        int CountInFolder(Guid folderId) =>
            allByFolder[folderId].Count() +
            foldersByParent[folderId].Sum(child => CountInFolder(child.Id));

        // Subfolders are added before connections in each folder. The method returns null when
        // filtering leaves the folder with nothing to show.
        FolderNodeViewModel? CreateFolderNode(ConnectionFolder folder)
        {
            FolderNodeViewModel node = new(
                folder,
                CountInFolder(folder.Id),
                selectionChanged: OnNodeSelectionChanged,
                expansionChanged: OnFolderExpansionChanged);

            foreach (ConnectionFolder child in foldersByParent[folder.Id])
            {
                if (CreateFolderNode(child) is { } childNode)
                {
                    node.Children.Add(childNode);
                }
            }

            foreach (ConnectionEntry connection in connectionsByFolder[folder.Id])
            {
                node.Children.Add(CreateConnectionNode(connection));
            }

            // Without a search or protocol filter, empty folders are always kept. While filtering,
            // a folder survives only with a visible child or, when no protocol is chosen, a name
            // containing the search text.
            if (filtering && node.Children.Count == 0 && !FolderNameMatchesSearch(folder))
            {
                // Pas de descendant visible : le dossier est filtré et non seulement replié.
                return null;
            }

            // Filtering expands every kept folder; otherwise the saved choice applies. Expansion
            // events raised here come during the rebuild and do not change _expandedFolders.
            node.IsExpanded = filtering || _expandedFolders.Contains(folder.Id);
            return node;
        }

        // Root folders come first, then connections with no folder.
        foreach (ConnectionFolder folder in foldersByParent[null])
        {
            if (CreateFolderNode(folder) is { } node)
            {
                Nodes.Add(node);
            }
        }

        foreach (ConnectionEntry connection in connectionsByFolder[null])
        {
            Nodes.Add(CreateConnectionNode(connection));
        }
    }

    /// <summary>
    /// Vrai si, sans filtre de protocole, le nom du dossier correspond à la recherche : le
    /// dossier est alors conservé même sans descendant visible.
    /// </summary>
    private bool FolderNameMatchesSearch(ConnectionFolder folder) =>
        SelectedProtocolFilter.Protocol is null &&
        !string.IsNullOrWhiteSpace(SearchText) &&
        folder.Name.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// The availability flag feeds CanConnect and is computed once for each rebuild.
    /// </summary>
    private ConnectionNodeViewModel CreateConnectionNode(ConnectionEntry connection) =>
        new(connection, _factory.IsSupported(connection.Protocol), OnNodeSelectionChanged);

    /// <summary>
    /// Synchronise la sélection unique depuis les deux sens d'<see cref="TreeNodeViewModel.IsSelected"/>.
    /// La désélection n'efface <see cref="SelectedNode"/> que quand elle émane du nœud encore
    /// sélectionné et hors reconstruction : sans cela, chaque <c>Rebuild()</c> effacerait la
    /// sélection qu'il vient de restaurer via <see cref="FindNode"/>, et les nœuds décochés
    /// en masse concurremment écraseraient la sélection valide.
    /// </summary>
    private void OnNodeSelectionChanged(TreeNodeViewModel node, bool selected)
    {
        // A new selection always wins; the previous node's later deselection is then ignored by
        // the reference check.
        if (selected)
        {
            SelectedNode = node;
        }
        else if (ReferenceEquals(SelectedNode, node) && !_rebuilding)
        {
            // Cleared only when the deselected node is the current one and no rebuild is running.
            SelectedNode = null;
        }
    }

    /// <summary>Vrai quand une recherche ou un filtre de protocole restreint l'arborescence.</summary>
    private bool IsFiltering => !string.IsNullOrWhiteSpace(SearchText) || SelectedProtocolFilter?.Protocol is not null;

    /// <summary>
    /// Searches the displayed tree, so it is false when filters hide every folder or when the view
    /// mode is flat.
    /// </summary>
    public bool HasFolders => AllFolders(Nodes).Any();

    /// <summary>
    /// Also true when no folder is displayed, since All holds on an empty sequence.
    /// </summary>
    public bool IsAllExpanded => AllFolders(Nodes).All(f => f.IsExpanded);

    [RelayCommand]
    private void ToggleExpandAll()
    {
        // Collapses every folder if all are already expanded, otherwise expands them all. Each
        // change goes through OnFolderExpansionChanged, which saves it unless filtering.
        bool expand = !IsAllExpanded;
        foreach (FolderNodeViewModel folder in AllFolders(Nodes).ToList())
        {
            folder.IsExpanded = expand;
        }

        OnPropertyChanged(nameof(IsAllExpanded));
    }

    /// <summary>Parcourt récursivement l'arbre des dossiers.</summary>
    private static IEnumerable<FolderNodeViewModel> AllFolders(IEnumerable<TreeNodeViewModel> nodes)
    {
        // Pre-order traversal that only descends into folder nodes; connection nodes are neither
        // yielded nor searched for children.
        foreach (TreeNodeViewModel node in nodes)
        {
            if (node is FolderNodeViewModel folder)
            {
                yield return folder;
                foreach (FolderNodeViewModel descendant in AllFolders(folder.Children))
                {
                    yield return descendant;
                }
            }
        }
    }

    private void OnFolderExpansionChanged(FolderNodeViewModel folder, bool expanded)
    {
        // Notified for every change, including those made during a rebuild or a search, so the
        // expand-all state always follows the tree.
        OnPropertyChanged(nameof(IsAllExpanded));

        // Les dépliages émis par le rebuild et par la recherche ne sont pas interprétés
        // comme un choix de l'utilisateur.
        if (_rebuilding || IsFiltering)
        {
            return;
        }

        // Outside rebuild and filtering, the saved set follows the user's expand and collapse
        // actions by folder id.
        if (expanded)
        {
            _expandedFolders.Add(folder.Id);
        }
        else
        {
            _expandedFolders.Remove(folder.Id);
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first node with the id, or null.
    /// </summary>
    private static TreeNodeViewModel? FindNode(IEnumerable<TreeNodeViewModel> nodes, Guid id)
    {
        foreach (TreeNodeViewModel node in nodes)
        {
            if (node.Id == id)
            {
                return node;
            }

            if (FindNode(node.Children, id) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Every change of the text rebuilds the whole tree, which gives filtering as the user types.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Rebuild();

    partial void OnSelectedProtocolFilterChanged(ProtocolFilterOption value) => Rebuild();

    /// <summary>
    /// CanDragDrop depends on the mode, so it is notified before the tree is rebuilt.
    /// </summary>
    partial void OnSelectedViewModeChanged(ViewModeOption value)
    {
        OnPropertyChanged(nameof(CanDragDrop));
        Rebuild();
    }
}
